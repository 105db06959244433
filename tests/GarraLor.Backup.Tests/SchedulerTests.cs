/*
 * Covers the scheduler's tick and the runner's retry rule. A fake clock puts the tick one minute
 * after a daily slot. The job run, state store and file log all write into a temp folder.
 */
using System.Net;
using GarraLor.Backup.Core;

namespace GarraLor.Backup.Tests;

public sealed class SchedulerTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Tick_runs_a_due_job_once_and_records_its_slot_and_result()
    {
        // Local time; the test expects the recorded LastSlot to equal this value, not a UTC form.
        var slot = new DateTime(2026, 6, 15, 22, 0, 0);
        var jobs = new JobStore(_temp.File("jobs.json"));
        var job = new BackupJob
        {
            Name = "Nightly",
            Server = "127.0.0.1,1",
            Databases = ["Sales"],
            Destinations = [new DestinationConfig { Path = _temp.Path }],
            Schedule = new JobSchedule { Kind = ScheduleKind.Daily, Times = ["22:00"], ChangedUtc = slot.AddDays(-1).ToUniversalTime() },
        };
        jobs.Add(job);
        var states = new JobStateStore(_temp.File("state.json"));
        var log = new FileLog(Path.Combine(_temp.Path, "logs"));
        var scheduler = new BackupScheduler(jobs, states, new BackupJobRunner(log, stagingRoot: _temp.Path), log)
        {
            Clock = () => slot.AddMinutes(1),
        };

        // No SQL Server here: the run fails, and that is recorded too.
        var result = Assert.Single(await scheduler.TickAsync(CancellationToken.None));
        Assert.Equal("Nightly", result.JobName);
        Assert.False(result.Success);
        var state = states.Get(job.Id);
        // A failed run still records the slot it claimed, so the slot is not retried.
        Assert.Equal((slot, false), (state.LastSlot, state.LastSuccess));
        Assert.Equal(result.Error, state.LastError);
        Assert.Contains("[Nightly]", File.ReadAllText(log.CurrentFile));

        // A second tick at the same clock time finds the slot already recorded and runs nothing.
        Assert.Empty(await scheduler.TickAsync(CancellationToken.None));
    }

    [Fact]
    public void Only_passing_upload_errors_are_retried()
    {
        var local = new LocalFolderDestination(_temp.Path);

        // Network failures and Google 503/429 responses count as passing errors; a 403 does not.
        Assert.True(BackupJobRunner.IsTransient(new HttpRequestException(), local));
        Assert.True(BackupJobRunner.IsTransient(new Google.GoogleApiException("drive") { HttpStatusCode = HttpStatusCode.ServiceUnavailable }, local));
        Assert.True(BackupJobRunner.IsTransient(new Google.GoogleApiException("drive") { HttpStatusCode = HttpStatusCode.TooManyRequests }, local));
        Assert.False(BackupJobRunner.IsTransient(new Google.GoogleApiException("drive") { HttpStatusCode = HttpStatusCode.Forbidden }, local));
        // A BackupException counts as transient only through a transient inner exception, here a
        // timeout.
        Assert.True(BackupJobRunner.IsTransient(new BackupException("wrapped", new TimeoutException()), local));
        Assert.False(BackupJobRunner.IsTransient(new BackupException("disk full"), local));
        Assert.False(BackupJobRunner.IsTransient(new IOException(), local));
    }
}
