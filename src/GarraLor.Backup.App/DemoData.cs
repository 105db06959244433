/*
 * Builds fake Drive backups for the Restore tab when the program was started with --demo, so the
 * tab can be shown without a Google account.
 */
using GarraLor.Backup.Core;
using GarraLor.Backup.Core.GoogleDrive;

namespace GarraLor.Backup.App;

/// <summary>Started with --demo: the Restore tab shows made-up Drive backups instead of asking Google.</summary>
public static class DemoData
{
    /// <summary>
    /// Read once, when the class is first used; each argument must match as a whole, ignoring case.
    /// </summary>
    public static bool IsOn { get; } = Environment.GetCommandLineArgs().Contains("--demo", StringComparer.OrdinalIgnoreCase);

    public static List<DriveBackupGroup> DriveGroups()
    {
        var account = new GoogleAccount("demo", "backup@example.com", "Backup", DateTime.UtcNow);
        return new[] { ("Shop", 1), ("Office", 5), ("Warehouse", 40) }.Select(client =>
            new DriveBackupGroup(client.Item1, Enumerable.Range(0, 3).Select(i =>
            {
                // Three backups per client at 22:00 on consecutive days, starting its offset back
                // from today; Office, for example, gets 5, 6 and 7 days ago.
                var timestamp = DateTime.Today.AddDays(-client.Item2 - i).AddHours(22);
                var name = BackupNaming.FileName(client.Item1, timestamp);
                var file = new DriveFile($"demo-{name}", name, 25_000_000 + i * 100_000, timestamp.ToUniversalTime(),
                    account.Email, account.DisplayName, true, ["demo"]);
                return new DriveBackup(account, file, client.Item1, timestamp, 1);
            }).ToList())).ToList();
    }
}
