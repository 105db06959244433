namespace GarraLor.Backup.Core.GoogleDrive;

// Converts discovered Drive backups to the same grouping LAN/SFTP expose.
//
// Example:
//     zips: "garralor-2026-05-19_08-00.zip", "garralor-daily-2026-05-19_08-00.zip",
//           "garralor-monthly-2026-06-01_08-05-2.zip"
//     groups: garralor, garralor-daily, garralor-monthly
public static class DriveBackupCatalog
{
    // Collects backups across all connected accounts and groups them by prefix. The
    // same file can show up in both the account that created it and the one it was
    // shared with — the Drive id decides, so it shows up once.
    public static async Task<IReadOnlyList<DriveBackupGroup>> LoadAsync(
        IReadOnlyList<(GoogleAccount account, IDriveApi api)> sources,
        CancellationToken cancellationToken = default)
    {
        var found = new List<DriveBackup>();
        foreach (var (account, api) in sources)
        {
            IReadOnlyList<DriveFile> files;
            try
            {
                // Only Google API errors are wrapped with the account's email. Any failure here
                // stops the whole load, not just this account.
                files = await api.ListZipsAsync(null, cancellationToken).ConfigureAwait(false);
            }
            catch (Google.GoogleApiException error)
            {
                throw new BackupException($"Google Drive ({account.Email}): {error.Message}", error);
            }
            foreach (var file in files)
            {
                // Zips whose names BackupNaming.TryParse rejects are skipped and never shown.
                if (BackupNaming.TryParse(file.Name, out var prefix, out var timestamp, out var sequence))
                {
                    found.Add(new DriveBackup(account, file, prefix, timestamp, sequence));
                }
            }
        }
        return Group(found);
    }

    internal static IReadOnlyList<DriveBackupGroup> Group(IEnumerable<DriveBackup> backups)
        => backups.GroupBy(b => b.File.Id).Select(g => g.First()) // same file in several accounts -> once
                  .GroupBy(b => b.Prefix, StringComparer.OrdinalIgnoreCase)
                  .Select(g => new DriveBackupGroup(g.Key,
                      g.OrderByDescending(b => b.Timestamp).ThenByDescending(b => b.Sequence)
                       .ThenByDescending(b => b.File.CreatedUtc).ToList()))
                  .OrderByDescending(g => g.Latest.Timestamp).ToList();

    // Finds the file wherever it lives — it can be in another account than the one now
    // doing the restore.
    //
    // Example: `GarraLor.Backup.Core.GoogleDrive.DriveBackupCatalog.DownloadAsync(new List<(GoogleAccount account, IDriveApi api)> { (account1, api1), (account2, api2) }, "file-id-123", "C:/Backups", null, CancellationToken.None)` -> tries account1, then account2
    public static async Task<string> DownloadAsync(
        IReadOnlyList<(GoogleAccount account, IDriveApi api)> sources,
        string fileId,
        string localFolder,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken = default)
    {
        foreach (var (_, api) in sources)
        {
            // A null file means this account cannot see it. Accounts are tried in order; the first
            // one that sees it downloads, and an exception from any account ends the search.
            var file = await api.GetFileAsync(fileId, cancellationToken).ConfigureAwait(false);
            if (file is not null) return await DriveDownloader.DownloadAsync(
                api, file.Id, file.Name, file.SizeBytes, localFolder, progress, cancellationToken).ConfigureAwait(false);
        }
        throw new BackupException(Lang.T($"No linked Google account can see file '{fileId}'.",
                                          $"Nijedan povezani Google račun ne vidi datoteku '{fileId}'."));
    }
}

// A backup as it is seen from a specific linked account.
public sealed record DriveBackup(
    GoogleAccount Account,
    DriveFile File,
    string Prefix,
    DateTime Timestamp,
    int Sequence);

// Backups sharing one prefix, newest first.
public sealed record DriveBackupGroup(string Prefix, IReadOnlyList<DriveBackup> Backups)
{
    /// <summary>
    /// Group never creates an empty group and always sorts newest first, so index 0 exists and is
    /// the newest.
    /// </summary>
    public DriveBackup Latest => Backups[0];

    public long TotalBytes => Backups.Sum(b => b.File.SizeBytes);

    public IReadOnlyList<string> Owners
        => Backups.Select(b => b.File.OwnerEmail ?? "?")
                  .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
