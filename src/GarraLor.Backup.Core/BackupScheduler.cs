namespace GarraLor.Backup.Core;

/// <summary>
/// Unattended scheduler.
/// Every cycle (<see cref="PollInterval"/>) it asks <see cref="SchedulePlanner"/> which
/// jobs are due and runs their backups one at a time; a failing job never stops the rest.
/// </summary>
public sealed class BackupScheduler
{
    private readonly JobStore jobs;
    private readonly JobStateStore states;
    private readonly BackupJobRunner runner;
    private readonly FileLog log;

    public BackupScheduler(JobStore jobs, JobStateStore states, BackupJobRunner runner, FileLog log)
    {
        this.jobs = jobs;
        this.states = states;
        this.runner = runner;
        this.log = log;
        PollInterval = TimeSpan.FromSeconds(30);
        // Due slots are judged against local time, not UTC.
        Clock = static () => DateTime.Now;
    }

    /// <summary>How often the schedule is checked.</summary>
    public TimeSpan PollInterval { get; init; }

    /// <summary>Local clock; injected so tests can jump forward in time.</summary>
    public Func<DateTime> Clock { get; init; }

    /// <summary>
    /// Run schedule cycles until the token is cancelled. Cancellation is the normal way
    /// out and is not an error.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        log.Write(Lang.T(
            $"Scheduler started (GarraLor Backup {SqlBackupEngine.AppVersion}, " +
            $"user {Environment.UserDomainName}\\{Environment.UserName})",
            $"Raspored pokrenut (GarraLor Backup {SqlBackupEngine.AppVersion}, " +
            $"korisnik {Environment.UserDomainName}\\{Environment.UserName})"));
        // Cleanup runs once at startup, before the first cycle.
        AppPaths.CleanStaleTemporaryFolders();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The check runs before the delay, so the first cycle happens as soon as the
                // scheduler starts.
                await TickAsync(cancellationToken).ConfigureAwait(false);
                // Cancellation during the delay throws. The filter below swallows it only when
                // this token asked for the stop.
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // normal stop
        }
        finally
        {
            log.Write(Lang.T("Scheduler stopped", "Raspored zaustavljen"));
        }
    }

    /// <summary>
    /// One schedule cycle: run every due job in turn and record its result. Exposed
    /// separately so tests can drive the schedule while jumping the clock.
    /// </summary>
    public async Task<IReadOnlyList<JobRunResult>> TickAsync(CancellationToken cancellationToken)
    {
        List<BackupJob> configured;
        // An unreadable job file skips this cycle only; the next cycle tries again.
        try { configured = jobs.Load(); }
        catch (BackupException ex)
        {
            log.Write(Lang.T("ERROR: " + ex.Message, "GREŠKA: " + ex.Message));
            return Array.Empty<JobRunResult>();
        }
        var results = new List<JobRunResult>();
        foreach (var due in SchedulePlanner.Due(configured, states.Load(), Clock()))
        {
            // Cancellation is checked between jobs; a running job sees the token through the
            // runner.
            cancellationToken.ThrowIfCancellationRequested();
            // The slot and start time are stored before the run, so they persist even if the run
            // throws or the process stops midway.
            states.Update(due.Job.Id, s =>
            {
                s.LastSlot = due.Slot;
                s.LastStartedUtc = DateTime.UtcNow;
            });
            if (due.Missed)
                log.Write(Lang.T(
                    $"[{due.Job.Name}] Catching up the missed backup from {Lang.When(due.Slot)}",
                    $"[{due.Job.Name}] Nadoknada propuštenog backupa iz {Lang.When(due.Slot)}"));
            JobRunResult result;
            // Failures other than cancellation become a failed result, so later jobs still run.
            // Cancellation ends the cycle without recording a result for this job.
            try { result = await runner.RunAsync(due.Job, null, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.Write(Lang.T("[" + due.Job.Name + "] ERROR: " + ex.Message, "[" + due.Job.Name + "] GREŠKA: " + ex.Message));
                result = new JobRunResult(due.Job.Name, false, Backup: null, Array.Empty<DestinationResult>(), ex.Message, TimeSpan.Zero);
            }
            states.Record(due.Job.Id, result);
            results.Add(result);
        }
        return results;
    }
}
