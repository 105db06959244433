using GarraLor.Backup.Core;

using Microsoft.Extensions.Hosting;

/// <summary>
/// Pozadinskom servisu pokreće raspored backupa (isti <see cref="BackupScheduler"/> kao GUI).
/// </summary>
internal sealed class SchedulerWorker : BackgroundService
{
	protected override Task ExecuteAsync(CancellationToken stoppingToken)
	{
		FileLog log = new();
		BackupScheduler scheduler = new(new JobStore(), new JobStateStore(), new BackupJobRunner(log), log);
		// The host's stopping token is passed through, so service shutdown reaches the scheduler's
		// run.
		return scheduler.RunAsync(stoppingToken);
	}
}
