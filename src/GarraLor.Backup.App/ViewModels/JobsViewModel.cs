/*
 * Shows saved backup jobs in a grid, pairing each job from JobStore with its last recorded result
 * from JobStateStore. JobsViewModel opens the editor for new and changed jobs, deletes jobs
 * together with their state, and runs the selected job in the background while ProgressState
 * tracks it. Changes go through Save, which shows a BackupException in a dialog and then calls
 * Refresh; Refresh rebuilds the rows sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarraLor.Backup.Core;

namespace GarraLor.Backup.App.ViewModels;

/// <summary>
/// A job row for the grid – model + last result, with the texts shown for it.
/// </summary>
public sealed class JobRow
{
    public JobRow(BackupJob job, JobState? state)
    {
        Job = job;
        _state = state;
    }

    public BackupJob Job { get; }
    private readonly JobState? _state;

    public string Name => Job.Name;

    public string Databases => Job.AllDatabases
        ? Lang.T("all user databases", "sve korisničke baze")
        : string.Join(", ", Job.Databases);

    public string Destinations => string.Join("\n", Job.Destinations.Select(d =>
        d.Type == DestinationConfig.GoogleDriveType
            ? $"Google Drive ({d.Account}): {d.Path}"
            : d.Path));

    public string Schedule => Job.Schedule.Describe();

    /// <summary>
    /// Destination kinds are deduplicated, so two folder targets add "folder" once; with no
    /// destinations nothing follows the schedule.
    /// </summary>
    public string Summary =>
        Databases + " · " + Schedule +
        (Job.Destinations.Count > 0
            ? " · " + string.Join(", ", Job.Destinations.Select(d =>
                d.Type == DestinationConfig.GoogleDriveType ? "Google Drive" : Lang.T("folder", "mapa")).Distinct())
            : string.Empty);

    /// <summary>
    /// A null from Schedule.Next marks a job that runs only by hand.
    /// </summary>
    public string Next => Job.Schedule.Next(DateTime.Now) is { } next
        ? Lang.When(next)
        : Lang.T("manual only", "samo ručno");

    /// <summary>
    /// Null means the job has never finished, which is different from a recorded success or
    /// failure.
    /// </summary>
    public bool? LastOk => _state?.LastFinishedUtc is null ? null : _state.LastSuccess;

    /// <summary>
    /// The stored UTC finish time is shown in local time; anything but an explicit true LastSuccess
    /// reads as failed.
    /// </summary>
    public string Last => _state?.LastFinishedUtc is { } utc
        ? $"{Lang.When(utc.ToLocalTime())} {(_state.LastSuccess == true ? Lang.T("succeeded", "uspješno") : Lang.T("failed", "greška"))}"
        : Lang.T("not run yet", "još nije rađen");

    /// <summary>
    /// Error text appears only for an explicit failure.
    /// </summary>
    public string? LastError => _state?.LastSuccess == false ? _state.LastError : null;
}

/// <summary>Backup jobs: list + add/edit/delete + run now.</summary>
public partial class JobsViewModel : ObservableObject
{
    private readonly JobStore _store = new();
    private readonly JobStateStore _states = new();

    public ObservableCollection<JobRow> Rows { get; } = new();
    public ProgressState Progress { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(RunNowCommand), nameof(DeleteCommand))]
    private JobRow? _selected;

    [ObservableProperty] private string? _error;

    public bool HasNoJobs => Rows.Count == 0;

    /// <summary>Back from another panel and from the editor.</summary>
    public void Refresh()
    {
        try
        {
            // The selected job is taken by Id before the rows are rebuilt, so it is selected again
            // even if a rename moved it; otherwise the first row is selected.
            var selectedId = Selected?.Job.Id;
            var states = _states.Load();
            Rows.Clear();
            foreach (var job in _store.Load().OrderBy(j => j.Name, StringComparer.CurrentCultureIgnoreCase))
                Rows.Add(new JobRow(job, states.GetValueOrDefault(job.Id)));
            Selected = Rows.FirstOrDefault(r => r.Job.Id == selectedId) ?? Rows.FirstOrDefault();
            Error = null;
        }
        catch (BackupException ex) { Error = ex.Message; }
        // HasNoJobs is computed from Rows, so its change is raised by hand, also after a failed
        // load.
        OnPropertyChanged(nameof(HasNoJobs));
    }

    [RelayCommand]
    private void New()
    {
        // Passing null makes the editor start a new job; the job is saved only when the dialog is
        // confirmed and returns a Result.
        var window = new JobEditorWindow(new JobEditorViewModel(null)) { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() == true && window.Result is { } job) Save(() => _store.Add(job));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Edit()
    {
        var window = new JobEditorWindow(new JobEditorViewModel(Selected!.Job)) { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() == true && window.Result is { } job) Save(() => _store.Replace(job));
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunNowAsync()
    {
        var job = Selected!.Job;
        // IsBusy turns true before the notification, so CanRun disables the command and no second
        // run can start until finally resets it.
        Progress.Start("Backup: " + job.Name);
        RunNowCommand.NotifyCanExecuteChanged();
        try
        {
            // The job runs on a thread-pool thread, so the window stays responsive during the
            // backup.
            var result = await Task.Run(() => new BackupJobRunner(new FileLog(), null, null, null).RunAsync(job, Progress.Reporter));
            // The result is recorded before Refresh, so the rebuilt row shows this run.
            _states.Record(job.Id, result);
            Refresh();
            if (result.Success)
                Dialogs.Info($"{Lang.T($"Backup '{job.Name}' finished.\n\n", $"Backup '{job.Name}' je završen.\n\n")}{Summary(result)}");
            else
                Dialogs.Error($"{Lang.T($"Backup '{job.Name}' failed.\n\n{result.Error}\n\n", $"Backup '{job.Name}' nije uspio.\n\n{result.Error}\n\n")}{Summary(result)}");
        }
        finally
        {
            Progress.Stop();
            RunNowCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Delete()
    {
        var job = Selected!.Job;
        if (!Dialogs.Confirm(Lang.T($"Delete job '{job.Name}'?\n\nExisting backups in folders and on Google Drive stay.", $"Obrisati posao '{job.Name}'?\n\nPostojeći backupi u mapama i na Google Driveu ostaju."), "GarraLor Backup")) return;
        Save(() =>
        {
            // The job is removed from the store by name and its state by Id.
            _store.Remove(job.Name);
            _states.Remove(job.Id);
        });
    }

    private bool HasSelection() => Selected is not null;
    private bool CanRun() => Selected is not null && !Progress.IsBusy;

    private void Save(Action action)
    {
        // Refresh runs whether or not the action threw, so the grid shows what was actually
        // stored, even after a partial delete.
        try { action(); }
        catch (BackupException ex) { Dialogs.Error(ex.Message); }
        Refresh();
    }

    /// <summary>
    /// Writes one line per destination with the stored files or the error; when old backups were
    /// deleted, an indented line follows, e.g. "old backups removed: 2".
    /// </summary>
    private static string Summary(JobRunResult result) =>
        string.Join("\n", result.Destinations.Select(d =>
            $"{d.Destination}: {(d.Success ? Lang.T("saved ", "spremljeno ") + string.Join(", ", d.StoredFiles) : Lang.T("ERROR ", "GREŠKA ") + d.Error)}" +
            (d.DeletedFiles.Count > 0 ? Lang.T($"\n   old backups removed: {d.DeletedFiles.Count}", $"\n   obrisano starih: {d.DeletedFiles.Count}") : string.Empty)));
}
