namespace GarraLor.Backup.Core;

/// <summary>
/// Zadatak koji treba pokrenuti.
/// </summary>
/// <param name="Job">Zadatak.</param>
/// <param name="Slot">Točka koja dospijeva.</param>
/// <param name="Missed">Je li <paramref name="Slot"/> stariji od dopuštenog prozora, tj.
/// propušten.</param>
public sealed record DueJob(BackupJob Job, DateTime Slot, bool Missed);

/// <summary>Čist planer rasporeda, bez diranja diska i časovnika.</summary>
public static class SchedulePlanner
{
    /// <summary>
    /// Što je dospjelo. Točka starija od prozora (zadano 5 minuta) označava se kao
    /// propuštena; svaka se točka pokreće samo jednom.
    /// </summary>
    public static IReadOnlyList<DueJob> Due(
        IEnumerable<BackupJob> jobs,
        IReadOnlyDictionary<Guid, JobState> states,
        DateTime now,
        TimeSpan? onTimeWindow = null)
    {
        var window = onTimeWindow ?? TimeSpan.FromMinutes(5);
        var due = new List<DueJob>();

        foreach (var job in jobs)
        {
            var schedule = job.Schedule;
            if (schedule.Kind == ScheduleKind.Off)
                continue;

            // Zadnja točka koja je vec dospjela.
            var last = schedule.Previous(now);
            if (last is null)
                continue;

            // Only the latest slot per job is considered, so a job yields at most one entry
            // however many slots have passed.
            var slot = last.Value;

            // Točka prije zadnje promjene rasporeda se ne pokreće.
            var changed = schedule.ChangedUtc.ToLocalTime();

            // Točka koja je već pokrenuta ne pokreće se ponovno.
            DateTime? already = null;
            if (states.TryGetValue(job.Id, out var state))
                already = state.LastSlot;

            // && binds tighter than ||, so the LastSlot check applies only when a state exists. A
            // slot equal to the change time or to LastSlot is skipped.
            if (slot <= changed || already is not null && slot <= already)
                continue;

            // A gap of exactly the window is on time: slot 10:00, now 10:05 is not missed, but
            // 10:05:01 is.
            due.Add(new DueJob(job, slot, Missed: now - slot > window));
        }

        // OrderBy is stable, so jobs sharing a slot keep their input order.
        return due.OrderBy(d => d.Slot).ToList();
    }
}
