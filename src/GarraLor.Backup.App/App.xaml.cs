/*
 * Runs a single-instance tray application. The first process holds a named mutex and waits on a
 * named event, so a second launch only signals that event and exits, and the running instance then
 * shows its window. If no service named GarraLorBackup is found, this process runs the backup
 * scheduler itself on a pool thread until exit. A 20-second dispatcher timer reads job states from
 * disk, shows a balloon for each newly finished backup, and refreshes the log while the window is
 * visible.
 */
using System.Windows;
using GarraLor.Backup.App.ViewModels;
using GarraLor.Backup.Core;
using System.Windows.Forms;
using System.Threading;

namespace GarraLor.Backup.App;

public partial class App : System.Windows.Application
{
    const string InstanceName = "DrameLix.App";
    Mutex _instance;
    EventWaitHandle _showSignal;
    NotifyIcon _tray;
    CancellationTokenSource _scheduler;
    System.Windows.Threading.DispatcherTimer _notifier;
    MainViewModel _model;
    /// <summary>
    /// Holds the last LastFinishedUtc seen for each job id; a stored value that differs from this
    /// one produces one balloon and is then recorded here.
    /// </summary>
    Dictionary<Guid, DateTime?> _lastSeen = new Dictionary<Guid, DateTime?>();

    /// <summary>
    /// True only when this process started its own scheduler because the service was not found; it
    /// selects the hide message and the exit confirmation.
    /// </summary>
    public static bool RunsScheduler { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The Local\ prefix scopes the single-instance check to the current session; first is
        // false when another process already owns the mutex.
        _instance = new Mutex(true, @"Local\" + InstanceName, out bool first);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + InstanceName + ".Show");
        if (!first)
        {
            _showSignal.Set();
            Shutdown();
            return;
        }
        // Passing false for executeOnlyOnce keeps the wait registered, so every later launch's Set
        // is handled; -1 waits with no timeout, and the callback runs on a pool thread, so
        // ShowMain is marshalled to the UI dispatcher.
        ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) => Dispatcher.BeginInvoke((Action)ShowMain), null, -1, false);

        _model = new MainViewModel();
        MainWindow = new MainWindow { DataContext = _model, Icon = AppIcon.ImageSource };
        CreateTray();

        if (!IsServiceInstalled())
        {
            StartScheduler();
        }
        // Set after StartScheduler so the view model sees the final value.
        _model.Service.SchedulerInApp = RunsScheduler;
        _model.RefreshAll();
        // Seeding from disk means backups that finished before startup are not announced; if the
        // store is locked the dictionary stays empty, and the first tick reports every job that
        // has a finish time.
        try { _lastSeen = new JobStateStore().Load().ToDictionary(kv => kv.Key, kv => kv.Value.LastFinishedUtc); }
        catch (BackupException) { } // zakljucan tkogod pise

        // prati zavrsetak backupa (s diska, ne iz VM-a) i javi rezultat balonom
        _notifier = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _notifier.Tick += (_, _) =>
        {
            NotifyFinishedJobs();
            // i u glavnom biti log dok je otvoren
            if (MainWindow.IsVisible)
                _model.Service.RefreshLogCommand.Execute(null);
        };
        _notifier.Start();

        // With --tray the app starts with only the tray icon until the user opens the window.
        if (!e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase))
            ShowMain();
    }

    void CreateTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Lang.T("Open GarraLor Backup", "Otvori GarraLor Backup"), null, (_, _) => ShowMain());
        menu.Items.Add(Lang.T("User guide", "Upute za korištenje"), null, (_, _) => OpenGuide());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Lang.T("Exit", "Izlaz"), null, (_, _) => ExitApp());

        _tray = new NotifyIcon
        {
            Icon = AppIcon.Icon,
            Text = "GarraLor Backup",
            Visible = true,
            ContextMenuStrip = menu
        };
        _tray.DoubleClick += (_, _) => ShowMain();
        _tray.BalloonTipClicked += (_, _) => ShowMain();
    }

    public void ShowMain()
    {
        _model?.RefreshAll();
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized)
            MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    public void HideToTray(bool firstTime)
    {
        MainWindow.Hide();
        if (firstTime)
            _tray?.ShowBalloonTip(4000, "GarraLor Backup",
                RunsScheduler ? Lang.T("The program keeps running in the background and runs scheduled backups. To exit: right-click the icon.", "Program radi u pozadini i pokreće zakazane backupe. Izlaz: desni klik na ikonu.")
                              : Lang.T("The program is in the notification area. The service runs the backups.", "Program je u traci obavijesti. Backupe pokreće servis."),
                ToolTipIcon.Info);
    }

    internal static void OpenGuide() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Lang.GuideUrl) { UseShellExecute = true });

    public void ExitApp()
    {
        // Asks only when this process runs the scheduler, since exiting stops scheduled backups;
        // answering no keeps the app running.
        if (RunsScheduler && !Dialogs.Confirm(Lang.T("While the program is not running, scheduled backups will not be made (the service is not installed).\n\nExit?", "Dok program nije pokrenut, zakazani backupi se neće raditi (servis nije instaliran).\n\nIzaći?"), "GarraLor Backup"))
            return;
        _scheduler?.Cancel();
        _notifier?.Stop();
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        Shutdown();
    }

    void StartScheduler()
    {
        RunsScheduler = true;
        _scheduler = new CancellationTokenSource();
        var log = new FileLog();
        var scheduler = new BackupScheduler(new JobStore(), new JobStateStore(), new BackupJobRunner(log), log);
        // The task is not awaited; ExitApp stops the scheduler by cancelling this token.
        _ = Task.Run(() => scheduler.RunAsync(_scheduler.Token));
    }

    /// <summary>
    /// Any InvalidOperationException while listing services counts as not installed, so the app
    /// then runs the scheduler itself.
    /// </summary>
    internal static bool IsServiceInstalled()
    {
        try
        {
            return System.ServiceProcess.ServiceController.GetServices()
                .Any(s => s.ServiceName == "GarraLorBackup");
        }
        catch (InvalidOperationException) { return false; }
    }

    // smiren backup ostavlja stanje s disk; svaki novi dovrsetak javi balonom
    void NotifyFinishedJobs()
    {
        Dictionary<Guid, JobState> states;
        List<BackupJob> jobs;
        try
        {
            states = new JobStateStore().Load();
            jobs = new JobStore().Load();
        }
        catch (BackupException) { return; } // zakljucan tkogod pise

        bool changed = false;
        foreach (var (id, st) in states)
        {
            _lastSeen.TryGetValue(id, out var seen);
            // A job missing from _lastSeen has a null seen value, so any finish time counts as
            // new. Example: seen is 10:00 and disk says 10:05, so a balloon shows and 10:05 is
            // recorded; on the next tick both are 10:05 and the job is skipped.
            if (st.LastFinishedUtc == null || st.LastFinishedUtc == seen) continue;

            _lastSeen[id] = st.LastFinishedUtc;
            changed = true;
            // Falls back to "Backup" when no job matches the state's id.
            var name = jobs.FirstOrDefault(j => j.Id == id)?.Name ?? "Backup";
            // Only true counts as success; false or null shows the error balloon for 10 seconds.
            if (st.LastSuccess == true)
                _tray?.ShowBalloonTip(4000, name, Lang.T("Backup finished successfully.", "Backup je uspješno završen."), ToolTipIcon.Info);
            else
                _tray?.ShowBalloonTip(10000, name, Lang.T("Backup failed: " + st.LastError, "Backup nije uspio: " + st.LastError), ToolTipIcon.Error);
        }
        // The jobs list is reloaded only when at least one new finish was found.
        if (changed) _model?.Jobs.Refresh();
    }
}
