using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarraLor.Backup.Core;

/// <summary>
/// Raspored jednog zadatka. Čist model — u timeru se računaju točke, ovdje se samo
/// provjerava i opisuje.
/// </summary>
/// <remarks>
/// Dani u tjednu koriste <see cref="DayOfWeek"/> (nedjelja = 0); u opisu tjedan
/// počinje ponedjeljkom.
/// </remarks>
public sealed class JobSchedule
{
    /// <summary>Hrvatska kraća imena, redom prema ugrađenom <c>DayOfWeek</c>.</summary>
    private static readonly string[] DayNames = ["ned", "pon", "uto", "sri", "čet", "pet", "sub"];

    /// <summary>
    /// Indexed by (int)DayOfWeek, so both arrays must start with Sunday.
    /// </summary>
    private static readonly string[] DayNamesEn = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    /// <summary>Koliko se dana najviše traži unaprijed ili unatrag.</summary>
    private const int DayLimit = 400;

    public ScheduleKind Kind { get; set; }

    /// <summary>Vremena u danu (HH:mm).</summary>
    public List<string> Times { get; set; } = [];

    /// <summary>Dani u tjednu. Prazno = svaki dan.</summary>
    public List<DayOfWeek> Days { get; set; } = [];

    /// <summary>Dani u mjesecu (1–31), za <see cref="ScheduleKind.Monthly"/>.</summary>
    public List<int> DaysOfMonth { get; set; } = [];

    /// <summary>Od kada hourly broji točke (HH:mm).</summary>
    public string From { get; set; } = "00:00";

    /// <summary>Hourly: na koliko se sati ponavlja.</summary>
    public int EveryHours { get; set; }

    /// <summary>
    /// Kad je raspored zadnji put promijenjen (UTC). Točke do tog trenutka se ne pokreću.
    /// </summary>
    public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Provjerava raspored i podiže razumljivu grešku.</summary>
    public void Validate()
    {
        // Off returns before any time is parsed. Monthly with no times hits the time check before
        // the day check. Hourly needs no Times, because it counts from From.
        switch (Kind)
        {
            case ScheduleKind.Off:
                return;
            case ScheduleKind.Daily when Times.Count == 0:
            case ScheduleKind.Monthly when Times.Count == 0:
                throw new BackupException(Lang.T("The schedule has no time set.", "Raspored nema zadano vrijeme."));
            case ScheduleKind.Monthly when DaysOfMonth.Count == 0 || DaysOfMonth.Any(d => d < 1 || d > 31):
                throw new BackupException(Lang.T("Days of the month must be between 1 and 31.", "Dani u mjesecu moraju biti od 1 do 31."));
            case ScheduleKind.Hourly when EveryHours is < 1 or > 23:
                throw new BackupException(Lang.T("The interval must be between 1 and 23 hours.", "Interval mora biti od 1 do 23 sata."));
        }

        // From is parsed even for Daily and Monthly, so a malformed From fails every schedule that
        // is not Off.
        foreach (var time in Times.Append(From))
        {
            ParseTime(time);
        }
    }

    /// <summary>Parsira HH:mm; neispravno pada.</summary>
    public static TimeSpan ParseTime(string text)
    {
        // Accepts "9:00" and "09:00", with surrounding spaces trimmed. The one-day bound keeps
        // every slot inside its own date.
        if (TimeSpan.TryParseExact(text.Trim(), ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var t)
            && t < TimeSpan.FromDays(1))
            return t;

        throw new BackupException(Lang.T($"Invalid time '{text}'. Example: 22:00.", $"Neispravno vrijeme '{text}'. Primjer: 22:00."));
    }

    /// <summary>Sljedeća točka strogo poslije <paramref name="after"/>; null ako nema.</summary>
    public DateTime? Next(DateTime after)
    {
        if (Kind == ScheduleKind.Off)
            return null;

        // Searches at most DayLimit (400) days ahead. A schedule with no slot in that range, such
        // as Daily with no times, gives null.
        for (var day = after.Date; day <= after.Date.AddDays(DayLimit); day = day.AddDays(1))
        {
            // Strictly after, so Next(slot) returns the following slot rather than the same one.
            foreach (var slot in SlotsOn(day).Where(s => s > after).Order())
                return slot;
        }

        return null;
    }

    /// <summary>
    /// Zadnja točka na ili prije <paramref name="atOrBefore"/>; null ako je nema. Služi
    /// za otkrivanje propuštenih pokretanja.
    /// </summary>
    public DateTime? Previous(DateTime atOrBefore)
    {
        if (Kind == ScheduleKind.Off)
            return null;

        for (var day = atOrBefore.Date; day >= atOrBefore.Date.AddDays(-DayLimit); day = day.AddDays(-1))
        {
            // Inclusive, so a slot exactly at atOrBefore counts as already due.
            foreach (var slot in SlotsOn(day).Where(s => s <= atOrBefore).OrderDescending())
                return slot;
        }

        return null;
    }

    /// <summary>Točke tog dana (datum + vrijeme), poštujući dan u tjednu ili mjesecu.</summary>
    private IEnumerable<DateTime> SlotsOn(DateTime day)
    {
        switch (Kind)
        {
            // Daily on a day not in Days falls through to the empty result.
            case ScheduleKind.Daily when Days.Count == 0 || Days.Contains(day.DayOfWeek):
                return Times.Select(t => day + ParseTime(t));

            case ScheduleKind.Monthly:
                // Days that clamp to the same date, such as 30 and 31 in February, still yield one
                // set of times, because Any only decides whether the day qualifies.
                var last = DateTime.DaysInMonth(day.Year, day.Month);
                // Preko broja dana taj dan postane zadnji u mjesecu: veljača s 30. tako
                // punja 28., a ne preskače mjesec.
                if (!DaysOfMonth.Any(d => Math.Min(d, last) == day.Day))
                    return [];
                return Times.Select(t => day + ParseTime(t));

            // EveryHours must be positive, or the loop below would never advance. Example: From
            // 02:00 every 5 h gives 02:00, 07:00, 12:00, 17:00 and 22:00. The count never carries
            // past midnight; each day restarts at From.
            case ScheduleKind.Hourly when (Days.Count == 0 || Days.Contains(day.DayOfWeek)) && EveryHours > 0:
            {
                var slots = new List<DateTime>();
                for (var t = ParseTime(From); t < TimeSpan.FromDays(1); t += TimeSpan.FromHours(EveryHours))
                    slots.Add(day + t);
                return slots;
            }
        }

        return [];
    }

    /// <summary>Čitljiv opis rasporeda.</summary>
    public string Describe()
    {
        // Seven listed days is also described as every day.
        var everyDay = Days.Count is 0 or 7;
        var daysPart = everyDay
            ? Lang.T("every day", "svaki dan")
            : string.Join(", ", Days.OrderBy(d => ((int)d + 6) % 7).Select(d => (Lang.IsCroatian ? DayNames : DayNamesEn)[(int)d]));

        return Kind switch
        {
            ScheduleKind.Off => Lang.T("no schedule (manual only)", "bez rasporeda (samo ručno)"),
            ScheduleKind.Daily => Lang.T(daysPart + " at " + string.Join(", ", Times), daysPart + " u " + string.Join(", ", Times)),
            ScheduleKind.Monthly => Lang.T(
                "day " + string.Join(", ", DaysOfMonth.Order()) + " of the month at " + string.Join(", ", Times),
                string.Join(", ", DaysOfMonth.Order()) + ". dan u mjesecu u " + string.Join(", ", Times)),
            ScheduleKind.Hourly => Lang.T(
                $"every {EveryHours} h from {From}, {daysPart}",
                $"svakih {EveryHours} h od {From}, {daysPart}"),
            _ => string.Empty,
        };
    }

    /// <summary>Dan u tjednu iz imena. Prihvaća hrvatska i engleska kratica, bez
    /// razlike po velikim slovima.</summary>
    public static DayOfWeek ParseDay(string text) => text.Trim().ToLowerInvariant() switch
    {
        "pon" or "mon" => DayOfWeek.Monday,
        "uto" or "tue" => DayOfWeek.Tuesday,
        "sri" or "wed" => DayOfWeek.Wednesday,
        "cet" or "čet" or "thu" => DayOfWeek.Thursday,
        "pet" or "fri" => DayOfWeek.Friday,
        "sub" or "sat" => DayOfWeek.Saturday,
        "ned" or "sun" => DayOfWeek.Sunday,
        _ => throw new BackupException(Lang.T(
            $"Unknown day '{text}'. Use: mon, tue, wed, thu, fri, sat, sun.",
            $"Nepoznat dan '{text}'. Koristi: pon, uto, sri, cet, pet, sub, ned.")),
    };
}

/// <summary>Povijest rasporeda jednog zadatka i zadnji ishod.</summary>
public sealed class JobState
{
    /// <summary>Zadnja točka rasporeda koja je već pokrenuta, da se ne pokrene dvaput.</summary>
    public DateTime? LastSlot { get; set; }

    /// <summary>Kad je zadnji pokušaj počeo (UTC).</summary>
    public DateTime? LastStartedUtc { get; set; }

    /// <summary>Kad je zadnji pokušaj završio (UTC), i kod kvara.</summary>
    public DateTime? LastFinishedUtc { get; set; }

    /// <summary>Je li zadnji pokušaj uspio.</summary>
    public bool? LastSuccess { get; set; }

    /// <summary>Zadnja greška ili null.</summary>
    public string? LastError { get; set; }

    /// <summary>Kad je zadnji put sve uspjelo (UTC).</summary>
    public DateTime? LastSuccessUtc { get; set; }
}

/// <summary>Čuva povijest rasporeda u datoteku pored konfiguracije.</summary>
public sealed class JobStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Serialises callers of this instance. The per-process temp name in Save keeps separate
    /// processes off one temp file.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Stvara spremište na zadanoj ili standardnoj putanji.</summary>
    public JobStateStore(string? path = null)
    {
        FilePath = path ?? Path.Combine(AppPaths.DataRoot, "state.json");
    }

    /// <summary>Puna putanja datoteke stanja.</summary>
    public string FilePath { get; }

    /// <summary>Sve poznato stanje.</summary>
    public Dictionary<Guid, JobState> Load()
    {
        // Update and Remove call Load while holding this lock. Monitor is reentrant, so that does
        // not deadlock.
        lock (_lock)
        {
            try
            {
                if (!File.Exists(FilePath))
                    return [];

                using var stream = File.OpenRead(FilePath);
                // A file containing JSON null deserialises to null and is treated as empty.
                return JsonSerializer.Deserialize<Dictionary<Guid, JobState>>(stream, JsonOptions) ?? [];
            }
            catch (JsonException)
            {
                // Nije kritično: oštećeno stanje se zanemaruje.
                return [];
            }
            catch (IOException ex)
            {
                // Zaključana datoteka (netko upravo piše) javlja se kao greška backupa.
                throw new BackupException(Lang.T($"The job state file cannot be read: {ex.Message}", $"Datoteka stanja poslova se ne može pročitati: {ex.Message}"), ex);
            }
        }
    }

    /// <summary>Upisuje ishod pokretanja.</summary>
    public void Record(Guid jobId, JobRunResult result)
    {
        Update(jobId, s =>
        {
            s.LastFinishedUtc = DateTime.UtcNow;
            s.LastSuccess = result.Success;
            // The job-level error wins. Otherwise the failing destinations' errors are joined,
            // e.g. "A; B".
            s.LastError = result.Success
                ? null
                : result.Error ?? string.Join("; ", result.Destinations.Where(d => !d.Success).Select(d => d.Error));

            // Zadnji *uspješan* kraj bilježi se posebno.
            if (result.Success)
                s.LastSuccessUtc = DateTime.UtcNow;
        });
    }

    /// <summary>Stanje jednog zadatka; prazno ako je nema.</summary>
    public JobState Get(Guid jobId) => Load().TryGetValue(jobId, out var s) ? s : new JobState();

    /// <summary>Skida stanje zadatka koji je obrisan.</summary>
    public void Remove(Guid jobId)
    {
        lock (_lock)
        {
            var all = Load();
            if (all.Remove(jobId))
                Save(all);
        }
    }

    /// <summary>Mijenja stanje zadatka i sprema.</summary>
    public void Update(Guid jobId, Action<JobState> change)
    {
        lock (_lock)
        {
            var all = Load();
            if (!all.TryGetValue(jobId, out var state))
                all[jobId] = state = new JobState();

            change(state);
            Save(all);
        }
    }

    /// <summary>Upisuje sve natrag na disk preko privremene datoteke.</summary>
    private void Save(Dictionary<Guid, JobState> all)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

            // Writing a temp file and then moving it over the target means a reader never sees
            // half-written JSON.
            var temp = FilePath + $".{Environment.ProcessId}.tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all, JsonOptions));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Stanje nije kritično; greška pri spremanju tiho se zanemaruje.
        }
    }
}
