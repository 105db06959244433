/*
 * Restores a SQL Server database from a backup zip that is either picked on disk or downloaded
 * from Google Drive. LoadDriveAsync fills `_allGroups`, which ApplyFilter narrows by Search into
 * Clients, and picking a client fills Backups. PrepareAsync then downloads the chosen backup if
 * needed and lists the archive's databases. RestoreAsync sends the prepared archive and chosen
 * database to SqlRestoreEngine. ClearPrepared resets that state and deletes any download folder,
 * so it runs before each prepare, after a successful restore and on a prepare failure.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarraLor.Backup.Core;
using GarraLor.Backup.Core.GoogleDrive;
using Microsoft.Win32;

namespace GarraLor.Backup.App.ViewModels;

/// <summary>Vraćanje baze iz zip datoteke ili s Google Drivea.</summary>
public partial class RestoreViewModel : ObservableObject
{
    /// <summary>
    /// Unfiltered Drive catalogue; ApplyFilter rebuilds Clients from it without changing it.
    /// </summary>
    private List<DriveBackupGroup> _allGroups = [];
    /// <summary>
    /// Staging folder of the current Drive download; stays null for a local file, so ClearPrepared
    /// never deletes a user's own zip.
    /// </summary>
    private string? _downloadFolder;

    public ObservableCollection<string> Servers { get; } = [];
    public ObservableCollection<ClientRow> Clients { get; } = [];
    public ObservableCollection<DriveBackupRow> Backups { get; } = [];
    public ObservableCollection<ArchiveDatabase> ArchiveDatabases { get; } = [];
    public ProgressState Progress { get; } = new();

    /// <summary>
    /// Drive is the default source; SourceIsFile is derived from this, so it is notified too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceIsFile))]
    private bool _sourceIsDrive = true;

    [ObservableProperty] private string _filePath = string.Empty;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private string? _driveMessage;

    [ObservableProperty] private ClientRow? _selectedClient;
    [ObservableProperty] private DriveBackupRow? _selectedBackup;

    /// <summary>
    /// Null means no archive is prepared; IsPrepared is derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrepared))]
    private string? _preparedPath;

    [ObservableProperty] private string? _preparedInfo;
    [ObservableProperty] private ArchiveDatabase? _selectedDatabase;

    [ObservableProperty] private string _server = string.Empty;
    [ObservableProperty] private string _targetName = string.Empty;
    [ObservableProperty] private bool _replaceExisting;
    [ObservableProperty] private bool _safetyBackup = true;

    /// <summary>
    /// The setter writes the inverse, so setting either property flips both.
    /// </summary>
    public bool SourceIsFile
    {
        get => !SourceIsDrive;
        set => SourceIsDrive = !value;
    }

    public bool IsPrepared => PreparedPath is not null;

    /// <summary>
    /// Not generated, so ApplyFilter raises its change by hand after rebuilding Clients.
    /// </summary>
    public bool HasNoClients => Clients.Count == 0;

    public void RefreshServers()
    {
        // Only the first call enumerates instances; later calls keep the list and the current
        // Server.
        if (Servers.Count > 0)
        {
            return;
        }

        foreach (var instance in SqlServerInspector.ListLocalInstances())
        {
            Servers.Add(instance);
        }

        // Prefers an instance whose name contains SQLEXPRESS, then any instance, then the default.
        // For example, with instances "PC" and "PC\SQLEXPRESS", the second is chosen.
        Server = Servers.FirstOrDefault(s => s.Contains("SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                 ?? Servers.FirstOrDefault()
                 ?? @".\SQLEXPRESS";
    }

    [RelayCommand]
    private async Task LoadDriveAsync()
    {
        // Demo mode uses built-in groups and needs no linked accounts.
        if (DemoData.IsOn)
        {
            _allGroups = DemoData.DriveGroups();
            DriveMessage = Lang.T(
                $"{_allGroups.Count} clients, {_allGroups.Sum(g => g.Backups.Count)} backups (backup@example.com).",
                $"{_allGroups.Count} klijenata, {_allGroups.Sum(g => g.Backups.Count)} backupa (backup@example.com).");
            ApplyFilter();
            return;
        }

        var accounts = new GoogleAccounts();
        // Returns before Progress.Start, so no Stop is needed on this path.
        if (accounts.List().Count == 0)
        {
            DriveMessage = Lang.T("No linked Google accounts. Link one on the Google Drive tab.",
                "Nema povezanih Google računa. Poveži račun na kartici Google Drive.");
            return;
        }

        Progress.Start(Lang.T("Searching Google Drive...", "Pretražujem Google Drive..."));
        try
        {
            // Connects every linked account and loads the catalogue off the calling thread;
            // Task.Run unwraps the async lambda's result.
            var groups = await Task.Run(async () => await DriveBackupCatalog.LoadAsync(await accounts.ConnectAllAsync()));

            _allGroups = groups.ToList();
            var count = _allGroups.Sum(g => g.Backups.Count);
            var emails = string.Join(", ", accounts.List().Select(a => a.Email));
            DriveMessage = Lang.T($"{_allGroups.Count} clients, {count} backups ({emails}).",
                $"{_allGroups.Count} klijenata, {count} backupa ({emails}).");
            ApplyFilter();
        }
        catch (Exception e) when (e is BackupException or Google.GoogleApiException or HttpRequestException)
        {
            // Only these three exception types are shown as a message; any other exception
            // propagates after the finally block.
            DriveMessage = "Google Drive: " + e.Message;
        }
        finally
        {
            Progress.Stop();
        }
    }

    [RelayCommand]
    private void BrowseFile()
    {
        var dialog = new OpenFileDialog { Filter = "Backup (*.zip)|*.zip", Title = Lang.T("Choose a backup", "Odaberi backup") };
        // ShowDialog returns a nullable bool, so cancel and null both leave the state unchanged.
        if (dialog.ShowDialog() == true)
        {
            FilePath = dialog.FileName;
            SourceIsDrive = false;
        }
    }

    [RelayCommand]
    private async Task PrepareAsync()
    {
        // Clears the previous archive first, so an early return or a failure leaves nothing
        // prepared and the old download folder is removed.
        ClearPrepared();

        try
        {
            string? clientName = null;
            string archivePath;

            if (SourceIsDrive)
            {
                if (SelectedBackup is null)
                {
                    Dialogs.Info(Lang.T("Choose a client and a backup from the list.", "Odaberi klijenta i backup s popisa."));
                    return;
                }

                Progress.Start(Lang.T("Downloading the backup from Google Drive...", "Preuzimam backup s Google Drivea..."));
                // Each download gets its own folder, named "download-" plus the first eight hex
                // digits of a GUID in N format.
                _downloadFolder = Path.Combine(AppPaths.StagingRoot, "download-" + Guid.NewGuid().ToString("N")[..8]);

                var backup = SelectedBackup.Backup;
                clientName = backup.Prefix;
                var accounts = new GoogleAccounts();
                // Read before Task.Run so the background lambda uses this captured reporter.
                var reporter = Progress.Reporter;

                archivePath = await Task.Run(async () =>
                {
                    var connected = await accounts.ConnectAsync(backup.Account);
                    // Passes only the backup's own account and its connection, as a single-item
                    // list.
                    return await DriveBackupCatalog.DownloadAsync([(backup.Account, connected)], backup.File.Id!, _downloadFolder, reporter);
                });
            }
            else
            {
                if (!File.Exists(FilePath))
                {
                    Dialogs.Info(Lang.T("Choose a zip file with a backup.", "Odaberi zip datoteku s backupom."));
                    return;
                }

                // The chosen file is read in place and is not copied.
                archivePath = FilePath;
            }

            // Reading the archive may throw; the catch below then clears any partial state.
            var contents = BackupArchive.Read(archivePath);
            PreparedPath = archivePath;
            // With a manifest, shows its creation time in local time and its server. Otherwise it
            // labels the zip as a Cloud Backup Robot backup or a plain zip backup.
            PreparedInfo = contents.Manifest is { } manifest
                ? $"{Path.GetFileName(archivePath)}: GarraLor Backup, {Lang.When(manifest.CreatedUtc.ToLocalTime())}, {manifest.Server}"
                : Path.GetFileName(archivePath) + ": " + (contents.IsCloudBackupRobot ? "Cloud Backup Robot" : "zip") + " backup";

            foreach (var db in contents.Databases)
            {
                ArchiveDatabases.Add(db);
            }

            SelectedDatabase = ArchiveDatabases.FirstOrDefault();
            // Runs after SelectedDatabase is set, because OnSelectedDatabaseChanged would
            // otherwise overwrite TargetName with the database name. The client-based name is
            // suggested only for a Drive backup holding exactly one database.
            if (clientName is not null && ArchiveDatabases.Count == 1)
            {
                TargetName = BackupNaming.SanitizeFileName(clientName, SelectedDatabase!.DatabaseName);
            }
        }
        catch (Exception e) when (e is BackupException or Google.GoogleApiException or HttpRequestException or IOException)
        {
            // Also deletes a partly downloaded folder.
            ClearPrepared();
            Dialogs.Error(e.Message);
        }
        finally
        {
            Progress.Stop();
        }
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        // Nothing to restore until PrepareAsync has succeeded and a database is selected.
        if (PreparedPath is null || SelectedDatabase is null)
        {
            return;
        }

        // A blank target falls back to the archive's database name; otherwise the name is trimmed.
        var target = string.IsNullOrWhiteSpace(TargetName) ? SelectedDatabase.DatabaseName : TargetName.Trim();

        // Confirmation is asked only when overwriting is allowed; the text reflects whether a
        // safety backup will be made.
        if (ReplaceExisting)
        {
            var confirmed = Dialogs.Confirm(
                Lang.T($"If database '{target}' exists on {Server}, it will be OVERWRITTEN with the backup.",
                    $"Ako baza '{target}' na {Server} postoji, bit će PREPISANA sadržajem backupa.") +
                (SafetyBackup
                    ? Lang.T("\nA safety backup of it is made first.", "\nPrije toga se sprema njezina sigurnosna kopija.")
                    : Lang.T("\nThe safety backup is turned off!", "\nSigurnosna kopija je isključena!")) +
                Lang.T("\n\nEveryone using that database will be disconnected. Continue?",
                    "\n\nSvi korisnici te baze bit će odspojeni. Nastaviti?"),
                "GarraLor Backup");
            if (!confirmed)
            {
                return;
            }
        }

        // Started after the confirmation, so cancelling leaves no progress shown.
        Progress.Start(Lang.T("Restoring " + target + "...", "Vraćam bazu " + target + "..."));

        try
        {
            var request = new RestoreRequest
            {
                Connection = new SqlServerConnection(Server.Trim()),
                ArchivePath = PreparedPath,
                SourceDatabase = SelectedDatabase.DatabaseName,
                TargetDatabase = target,
                AllowReplace = ReplaceExisting,
                SafetyBackup = SafetyBackup
            };
            var reporter = Progress.Reporter;

            var result = await Task.Run(() => new SqlRestoreEngine().RunAsync(request, reporter));
            // The log entry is written only after the engine returns a result.
            new FileLog().Write(Lang.T(
                $"Restore: database '{result.SourceDatabase}' restored as '{result.TargetDatabase}' on {Server} from {Path.GetFileName(PreparedPath)}",
                $"Restore: baza '{result.SourceDatabase}' vraćena kao '{result.TargetDatabase}' na {Server} iz {Path.GetFileName(PreparedPath)}"));

            Dialogs.Info(Lang.T($"Database '{result.SourceDatabase}' was restored as '{result.TargetDatabase}'",
                             $"Baza '{result.SourceDatabase}' je vraćena kao '{result.TargetDatabase}'") +
                         (result.ReplacedExisting ? Lang.T(" (replaced the existing one).", " (prepisana postojeća).") : ".") +
                         (result.SafetyBackupPath is null
                             ? string.Empty
                             : Lang.T("\n\nSafety backup of the old database:\n" + result.SafetyBackupPath,
                                 "\n\nSigurnosna kopija stare baze:\n" + result.SafetyBackupPath)));

            // Only a successful restore clears the prepared archive. After a BackupException it
            // stays prepared, so the user can change options and retry.
            ClearPrepared();
        }
        catch (BackupException e)
        {
            Dialogs.Error(e.Message);
        }
        finally
        {
            Progress.Stop();
        }
    }

    private void ApplyFilter()
    {
        // An empty term matches every group; otherwise it is a case-insensitive substring match on
        // Prefix.
        var term = Search.Trim();

        Clients.Clear();
        foreach (var group in _allGroups.Where(g => term.Length == 0 || g.Prefix.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            Clients.Add(new ClientRow(group));
        }

        // Changing SelectedClient triggers OnSelectedClientChanged, which refills Backups for the
        // new first client.
        SelectedClient = Clients.FirstOrDefault();
        OnPropertyChanged(nameof(HasNoClients));
    }

    private void ClearPrepared()
    {
        PreparedPath = null;
        PreparedInfo = null;
        ArchiveDatabases.Clear();
        SelectedDatabase = null;

        if (_downloadFolder is not null && Directory.Exists(_downloadFolder))
        {
            try { Directory.Delete(_downloadFolder, true); } catch (IOException) { /* zaostali */ }
        }

        // Reset even when deletion failed, so a leftover folder is no longer tracked.
        _downloadFolder = null;
    }

    /// <summary>
    /// Every edit of Search rebuilds the client list and resets the selection.
    /// </summary>
    partial void OnSearchChanged(string value) => ApplyFilter();

    /// <summary>
    /// A null client leaves Backups empty and SelectedBackup null.
    /// </summary>
    partial void OnSelectedClientChanged(ClientRow? value)
    {
        Backups.Clear();
        foreach (var backup in value?.Group.Backups ?? [])
        {
            Backups.Add(new DriveBackupRow(backup));
        }

        SelectedBackup = Backups.FirstOrDefault();
    }

    /// <summary>
    /// Each new database selection replaces TargetName with its name, discarding any typed name.
    /// </summary>
    partial void OnSelectedDatabaseChanged(ArchiveDatabase? value) => TargetName = value?.DatabaseName ?? string.Empty;
}
