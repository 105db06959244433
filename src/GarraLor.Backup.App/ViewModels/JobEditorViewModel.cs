/*
 * Backs the dialog that creates or edits one backup job. The constructor reads the linked Google
 * account emails and local SQL Server instances, builds the weekday choices, and then either picks
 * a default server for a new job or copies a saved job into the bindable properties. The schedule
 * fields are free text that BuildSchedule turns into a JobSchedule. Both the live ScheduleSummary
 * and Build use it; Build assembles the BackupJob, validates it, and returns null with Error set
 * when something is wrong. Loading databases runs as a command that connects with the current
 * login fields, and renaming the job updates the suggested Drive folder of destinations that still
 * follow the name.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarraLor.Backup.Core;
using GarraLor.Backup.Core.GoogleDrive;

namespace GarraLor.Backup.App.ViewModels;

/// <summary>
/// Editor za jedan posao: ime, izvor, odredišta i raspored. Odredište se predlaže po nazivu, a spoj na SQL Server
/// i učitavanje baza idu u pozadini.
/// </summary>
public partial class JobEditorViewModel : ObservableObject
{
    /// <summary>Vrste rasporeda, redom kao u ScheduleKind.</summary>
    public static readonly string[] ScheduleKinds = Lang.IsCroatian
        ? ["Bez rasporeda (samo ručno)", "Dnevno, u zadano vrijeme", "Mjesečno, zadanih dana", "Više puta dnevno, svakih N sati"]
        : ["No schedule (manual only)", "Daily, at set times", "Monthly, on set days", "Several times a day, every N hours"];

    /// <summary>
    /// The job being edited, or null for a new one; Build takes the Id, the stored protected
    /// password and the schedule change time from it.
    /// </summary>
    private readonly BackupJob? _original;

    /// <summary>
    /// Read once in the constructor and shared by HasDriveAccounts, AddDrive and every
    /// DestinationRow, so accounts linked while the editor is open are not offered.
    /// </summary>
    private readonly IReadOnlyList<string> _driveAccounts;

    public string Title { get; }

    /// <summary>Lokalne SQL Server instance.</summary>
    public ObservableCollection<string> Servers { get; } = [];

    /// <summary>Baze na serveru, s oznakom odabranih.</summary>
    public ObservableCollection<DatabaseChoice> Databases { get; } = [];

    /// <summary>
    /// Build converts each row with ToConfig, keeping this order.
    /// </summary>
    public ObservableCollection<DestinationRow> Destinations { get; } = [];

    /// <summary>
    /// Seven choices, Monday to Sunday, filled in the constructor; BuildSchedule reads their
    /// IsSelected only for Daily and Hourly.
    /// </summary>
    public ObservableCollection<DayChoice> Days { get; }

    /// <summary>Ime posla; iz njega se predlaže mapa na Google Driveu.</summary>
    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty] public partial string Server { get; set; } = string.Empty;

    [ObservableProperty] public partial bool UseSqlLogin { get; set; }

    [ObservableProperty] public partial string UserName { get; set; } = string.Empty;

    /// <summary>SQL-lozinka, samo kad se ponovo upisuje; prazna ostavlja spremljenu.</summary>
    public string Password { get; set; } = string.Empty;

    [ObservableProperty] public partial bool AllDatabases { get; set; }

    [ObservableProperty] public partial bool ZipPerDatabase { get; set; }

    [ObservableProperty] public partial bool Verify { get; set; } = true;

    [ObservableProperty] public partial string? DatabaseMessage { get; set; }

    [ObservableProperty] public partial bool IsLoading { get; set; }

    [ObservableProperty] public partial string? Error { get; set; }

    /// <summary>Ima li povezanih Google računa.</summary>
    public bool HasDriveAccounts => _driveAccounts.Count > 0;

    /// <summary>Vrsta rasporeda, kao indeks u sučelju.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDaily))]
    [NotifyPropertyChangedFor(nameof(IsMonthly))]
    [NotifyPropertyChangedFor(nameof(IsHourly))]
    [NotifyPropertyChangedFor(nameof(HasTimes))]
    [NotifyPropertyChangedFor(nameof(HasDays))]
    [NotifyPropertyChangedFor(nameof(ScheduleSummary))]
    private int _scheduleKind;

    /// <summary>
    /// The UI index is compared with the enum's integer value.
    /// </summary>
    public bool IsDaily => ScheduleKind == (int)Core.ScheduleKind.Daily;

    public bool IsMonthly => ScheduleKind == (int)Core.ScheduleKind.Monthly;

    public bool IsHourly => ScheduleKind == (int)Core.ScheduleKind.Hourly;

    /// <summary>Dnevno i mjesečno rade o određenim vremenima.</summary>
    public bool HasTimes => IsDaily || IsMonthly;

    /// <summary>Dnevno i satno rade samo određenih dana u tjednu.</summary>
    public bool HasDays => IsDaily || IsHourly;

    /// <summary>
    /// Split by Split, so "06:00, 22:00" or "06:00 22:00" gives two entries; used only for Daily
    /// and Monthly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleSummary))]
    public partial string Times { get; set; } = "22:00";

    /// <summary>
    /// Each entry loses a trailing dot before parsing, so "1., 15" gives 1 and 15; an entry that
    /// does not parse becomes 0 and goes on to schedule validation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleSummary))]
    public partial string DaysOfMonth { get; set; } = "1";

    /// <summary>
    /// Text that does not parse as an integer becomes 0 in the built schedule.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleSummary))]
    public partial string EveryHours { get; set; } = "4";

    /// <summary>
    /// Start time for Hourly; every other kind stores "00:00".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleSummary))]
    public partial string From { get; set; } = "06:00";

    public JobEditorViewModel(BackupJob? job)
    {
        _original = job;

        // Account and instance listing run synchronously while the editor is constructed.
        var accounts = new GoogleAccounts();
        _driveAccounts = accounts.List().Select(a => a.Email).ToList();

        foreach (var server in SqlServerInspector.ListLocalInstances())
            Servers.Add(server);

        // Labels are the English short names, or Croatian abbreviations when Lang picks Croatian.
        Days = new ObservableCollection<DayChoice>(new[]
        {
            ("Mon", DayOfWeek.Monday), ("Tue", DayOfWeek.Tuesday), ("Wed", DayOfWeek.Wednesday),
            ("Thu", DayOfWeek.Thursday), ("Fri", DayOfWeek.Friday), ("Sat", DayOfWeek.Saturday),
            ("Sun", DayOfWeek.Sunday),
        }.Select(d => new DayChoice { Label = Lang.T(d.Item1, d.Item1 == "Mon" ? "pon" : d.Item1 == "Tue" ? "uto" :
                d.Item1 == "Wed" ? "sri" : d.Item1 == "Thu" ? "čet" : d.Item1 == "Fri" ? "pet" : d.Item1 == "Sat" ? "sub" : "ned"),
            Day = d.Item2 }));

        if (job is null)
        {
            Title = Lang.T("New job", "Novi posao");
            // Prefers an instance whose name contains SQLEXPRESS, then the first listed instance,
            // then ".\SQLEXPRESS" when none were found.
            Server = Servers.FirstOrDefault(s => s.Contains("SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                     ?? Servers.FirstOrDefault() ?? ".\\SQLEXPRESS";
            // A new job keeps the property defaults; the schedule index stays 0, the first entry
            // of ScheduleKinds.
            return;
        }

        Title = Lang.T($"Edit job: {job.Name}", $"Uredi posao: {job.Name}");
        Name = job.Name;
        Server = job.Server;
        // SQL login is inferred from a stored user name. The password is not loaded, so Password
        // stays empty and Build and CreateConnection fall back to the stored protected password.
        UseSqlLogin = !string.IsNullOrEmpty(job.UserName);
        UserName = job.UserName ?? string.Empty;
        AllDatabases = job.AllDatabases;
        ZipPerDatabase = job.ZipPerDatabase;
        Verify = job.Verify;

        // Saved names appear as selected but without sizes until LoadDatabasesAsync replaces the
        // list.
        foreach (var name in job.Databases)
            Databases.Add(new DatabaseChoice { Name = name, IsSelected = true });

        foreach (var destination in job.Destinations)
            Destinations.Add(DestinationRow.From(destination, _driveAccounts));

        var schedule = job.Schedule;
        ScheduleKind = (int)schedule.Kind;
        Times = string.Join(", ", schedule.Times);
        DaysOfMonth = string.Join(", ", schedule.DaysOfMonth);
        // A stored value of 0 or less shows the default of 4.
        EveryHours = schedule.EveryHours > 0 ? schedule.EveryHours.ToString() : "4";
        From = schedule.From;
        // Selects each weekday that appears in the saved schedule.
        foreach (var day in Days)
            day.IsSelected = schedule.Days.Contains(day.Day);
    }

    /// <summary>Raspored raspisan u ljudski jezik, uz sljedeći termin kad se moze izračunat.</summary>
    public string ScheduleSummary
    {
        // The schedule is rebuilt on every read, which the schedule fields and DayChanged trigger
        // through property notifications.
        get
        {
            try
            {
                var schedule = BuildSchedule();
                // A validation failure raises BackupException, whose message becomes the summary
                // text.
                schedule.Validate();
                // When no next run can be computed, only the description is shown.
                var next = schedule.Next(DateTime.Now);
                return next is not null
                    ? Lang.T($"{schedule.Describe()}. Next backup: {Lang.When(next.Value)}",
                        $"{schedule.Describe()}. Sljedeći backup: {Lang.When(next.Value)}")
                    : schedule.Describe();
            }
            catch (BackupException exception)
            {
                return exception.Message;
            }
        }
    }

    /// <summary>View zove kad se promijeni odabir dana, da se sažetak osvježi.</summary>
    public void DayChanged() => OnPropertyChanged(nameof(ScheduleSummary));

    partial void OnNameChanged(string value)
    {
        // Only Drive rows with FollowsJobName get the new path; AddDrive sets that flag.
        foreach (var destination in Destinations.Where(d => d.IsDrive && d.FollowsJobName))
            destination.SuggestPath(SuggestedDriveFolder());
    }

    [RelayCommand]
    private async Task LoadDatabasesAsync()
    {
        // IsLoading is reset in finally whether loading succeeds or fails.
        IsLoading = true;
        DatabaseMessage = Lang.T("Loading databases...", "Učitavam baze...");

        try
        {
            var connection = CreateConnection();
            // Task.Run moves the call, including any synchronous part before its first await, off
            // the UI thread; the collection updates below run after the await resumes.
            var databases = await Task.Run(() => SqlServerInspector.ListDatabasesAsync(connection));

            // Selected names are captured case-insensitively before clearing, so a saved "Sales"
            // stays ticked when the server reports "SALES".
            var selected = Databases.Where(d => d.IsSelected).Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Databases.Clear();
            // System databases are skipped; a database that is not online shows its state in
            // parentheses after the size.
            foreach (var database in databases.Where(d => !d.IsSystem))
            {
                Databases.Add(new DatabaseChoice
                {
                    Name = database.Name,
                    Size = Lang.Size(database.AllocatedBytes) + (database.IsOnline ? string.Empty : $" ({database.State})"),
                    IsSelected = selected.Contains(database.Name),
                });
            }

            DatabaseMessage = Lang.T($"{Databases.Count} databases on {Server}.", $"{Databases.Count} baza na {Server}.");
        }
        catch (Exception exception) when (exception is BackupException or SqlException)
        {
            // Only BackupException and SqlException are reported here; other exceptions propagate
            // out of the command.
            DatabaseMessage = Lang.T("Cannot load databases: " + exception.Message, "Ne mogu učitati baze: " + exception.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Lang.T("Folder for backups", "Mapa za backupe") };
        // ShowDialog returns a nullable bool, so only an explicit true adds a row; a local folder
        // starts with KeepMode 3 and KeepNumber "30".
        if (dialog.ShowDialog() == true)
            Destinations.Add(new DestinationRow { Type = DestinationConfig.LocalFolderType, Path = dialog.FolderName, KeepMode = 3, KeepNumber = "30" });
    }

    [RelayCommand]
    private void AddDrive()
    {
        // Without linked accounts, an information message is shown and no row is added.
        if (_driveAccounts.Count == 0)
        {
            Dialogs.Info(Lang.T("No linked Google accounts. Link one on the Google Drive tab.", "Nema povezanih Google računa. Poveži račun na kartici Google Drive."));
            return;
        }

        // Preselects the first linked account, with KeepMode 2 and KeepNumber "14".
        var destination = new DestinationRow
        {
            Type = DestinationConfig.GoogleDriveType,
            Accounts = _driveAccounts,
            Account = _driveAccounts[0],
            KeepMode = 2,
            KeepNumber = "14",
        };
        destination.SuggestPath(SuggestedDriveFolder());
        // Marks the row so that later renames in OnNameChanged keep updating its path.
        destination.FollowsJobName = true;
        Destinations.Add(destination);
    }

    /// <summary>
    /// For example, "  Sales  " gives "GarraLor Backup/Sales", and a blank name gives "GarraLor
    /// Backup/Backup".
    /// </summary>
    private string SuggestedDriveFolder() => "GarraLor Backup/" +
        (string.IsNullOrWhiteSpace(Name) ? "Backup" : Name.Trim());

    [RelayCommand]
    private void RemoveDestination(DestinationRow? row)
    {
        // A null command parameter is ignored.
        if (row is not null)
            Destinations.Remove(row);
    }

    /// <summary>Posao, ili razlog zašto nije ispravan.</summary>
    public BackupJob? Build()
    {
        try
        {
            // BuildSchedule fills only the fields that belong to the selected kind and leaves the
            // rest empty or 0, with From set to "00:00". Values hidden by a kind switch therefore
            // do not enter the job or the SameSchedule comparison.
            var schedule = BuildSchedule();

            // Without SQL login both the user and the password are null. A newly typed password is
            // protected, and an empty one keeps the stored protected password, which is null for a
            // new job. Databases stays empty when AllDatabases is set.
            var job = new BackupJob
            {
                Id = _original?.Id ?? Guid.NewGuid(),
                Name = Name.Trim(),
                Server = Server.Trim(),
                UserName = UseSqlLogin ? UserName.Trim() : null,
                ProtectedPassword = !UseSqlLogin ? null
                    : Password.Length > 0 ? SecretProtector.Protect(Password) : _original?.ProtectedPassword,
                AllDatabases = AllDatabases,
                Databases = AllDatabases ? [] : Databases.Where(d => d.IsSelected).Select(d => d.Name).ToList(),
                ZipPerDatabase = ZipPerDatabase,
                Verify = Verify,
                Destinations = Destinations.Select(d => d.ToConfig()).ToList(),
                Schedule = schedule,
            };

            // Vrijeme promjene rasporeda ostaje staro kad se raspored nije promijenio.
            schedule.ChangedUtc = _original is not null && SameSchedule(_original.Schedule, schedule)
                ? _original.Schedule.ChangedUtc : DateTime.UtcNow;

            // Checked on the trimmed value, so a user name of only spaces is rejected.
            if (UseSqlLogin && string.IsNullOrEmpty(job.UserName))
                throw new BackupException(Lang.T("Enter the SQL user or choose Windows sign-in.", "Upiši SQL korisnika ili odaberi Windows prijavu."));
            // Reached when SQL login is chosen but no password was typed and none was stored.
            if (UseSqlLogin && job.ProtectedPassword is null)
                throw new BackupException(Lang.T("Enter the SQL user's password.", "Upiši lozinku SQL korisnika."));

            // Error is cleared only after every check and job validation pass.
            job.Validate();
            Error = null;
            return job;
        }
        catch (BackupException exception)
        {
            // Any BackupException, from the checks or from validation, ends here; the caller gets
            // null and the message is exposed through Error.
            Error = exception.Message;
            return null;
        }
    }

    /// <summary>Raspored kakvog prikazuje sučelje.</summary>
    private JobSchedule BuildSchedule() => new()
    {
        Kind = (ScheduleKind)ScheduleKind,
        Times = ((ScheduleKind)ScheduleKind is Core.ScheduleKind.Daily or Core.ScheduleKind.Monthly) ? Split(Times) : [],
        Days = (ScheduleKind)ScheduleKind is Core.ScheduleKind.Daily or Core.ScheduleKind.Hourly
            ? Days.Where(d => d.IsSelected).Select(d => d.Day).ToList() : [],
        DaysOfMonth = (ScheduleKind)ScheduleKind == Core.ScheduleKind.Monthly
            ? Split(DaysOfMonth).Select(d => int.TryParse(d.TrimEnd('.'), out var day) ? day : 0).ToList() : [],
        EveryHours = (ScheduleKind)ScheduleKind == Core.ScheduleKind.Hourly
            && int.TryParse(EveryHours, out var hours) ? hours : 0,
        From = (ScheduleKind)ScheduleKind == Core.ScheduleKind.Hourly ? From.Trim() : "00:00",
    };

    /// <summary>Je li raspored isti, bez obzira na redoslijed dana.</summary>
    private static bool SameSchedule(JobSchedule a, JobSchedule b) =>
        a.Kind == b.Kind && a.Times.SequenceEqual(b.Times)
        && a.Days.Order().SequenceEqual(b.Days.Order())
        && a.DaysOfMonth.Order().SequenceEqual(b.DaysOfMonth.Order())
        && a.EveryHours == b.EveryHours && a.From == b.From;

    /// <summary>
    /// Uses the unsaved values on screen. The typed password wins; otherwise the stored one is
    /// unprotected, and an empty string is used when neither exists. Windows sign-in passes only
    /// the server.
    /// </summary>
    private SqlServerConnection CreateConnection() =>
        UseSqlLogin
            ? new SqlServerConnection(Server.Trim(), UserName.Trim(),
                Password.Length > 0 ? Password
                    : _original?.ProtectedPassword is { } protectedPassword ? SecretProtector.Unprotect(protectedPassword) : string.Empty)
            : new SqlServerConnection(Server.Trim());

    /// <summary>Dijeli po zarezima, točka-zarezima i razmacima.</summary>
    internal static List<string> Split(string text) =>
        text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).ToList();
}
