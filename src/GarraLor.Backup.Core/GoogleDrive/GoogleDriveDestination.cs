/*
 * Stores backup zips in one account's Drive folder path, connecting lazily and caching the Drive
 * client and folder id once each has been obtained. Upload, list, delete and download each start
 * with ConnectAsync, so the first of them triggers sign-in and folder lookup or creation, and
 * later calls reuse the cached values. Uploads pick a name not yet used in the folder (compared
 * case-insensitively), tag the file with marker, prefix, timestamp and machine properties, and
 * report progress only on whole-percent changes. Downloads go through DriveDownloader, which
 * writes a .partial file and renames it only after the transfer finishes.
 */
using System.Globalization;

namespace GarraLor.Backup.Core.GoogleDrive;

/// <summary>
/// Uploads backups to a folder path beneath My Drive, adopting or creating the
/// folders on first use (default "GarraLor Backup"). The Drive connection is
/// established on first use, so constructing the destination (job load, GUI
/// display names) stays offline and never opens a browser.
/// </summary>
public sealed class GoogleDriveDestination : IBackupDestination
{
    public const string DefaultRootFolder = "GarraLor Backup";

    /// <summary>
    /// Connection factory. It is called again on each use until one call succeeds and its result is
    /// cached in _api.
    /// </summary>
    private readonly Func<CancellationToken, Task<IDriveApi>> _connect;
    private IDriveApi? _api;
    private string? _folderId;

    public GoogleDriveDestination(string accountEmail, string folderPath, Func<CancellationToken, Task<IDriveApi>> connect)
    {
        AccountEmail = accountEmail;
        FolderPath = NormalizeFolder(folderPath);
        _connect = connect;
    }

    public GoogleDriveDestination(string accountEmail, string folderPath, GoogleAccounts accounts)
        : this(accountEmail, folderPath, ct => accounts.ConnectAsync(accounts.Require(accountEmail), ct))
    {
    }

    public string AccountEmail { get; }

    /// <summary>Slash separated path beneath My Drive.</summary>
    public string FolderPath { get; }

    public string DisplayName => "Google Drive " + AccountEmail + ": " + FolderPath;

    /// <summary>
    /// Example: "\Backups\ Daily /" becomes "Backups/Daily". An empty or slash-only path becomes
    /// DefaultRootFolder.
    /// </summary>
    public static string NormalizeFolder(string path)
    {
        var parts = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? DefaultRootFolder : string.Join('/', parts);
    }

    public async Task<StoredBackup> UploadAsync(string localZipPath, IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(localZipPath);
        // A name BackupNaming cannot parse is rejected before any network call.
        if (!BackupNaming.TryParse(name, out var prefix, out var timestamp))
        {
            throw new BackupException(Lang.T("Unexpected backup file name: " + name, "Neočekivano ime backup datoteke: " + name));
        }

        var (api, folderId) = await ConnectAsync(cancellationToken).ConfigureAwait(false);

        // Never overwrite an existing backup: restoring resolves a bare file
        // name back to the actual backup, so two different backups under one
        // name would restore the wrong data.
        var existingNames = (await api.ListZipsAsync(folderId, cancellationToken).ConfigureAwait(false))
            .Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The stem is rebuilt from the parsed prefix and timestamp, so the uploaded name follows
        // BackupNaming's format, not the local file's exact spelling.
        var stem = Path.GetFileNameWithoutExtension(BackupNaming.FileName(prefix, timestamp));
        var fileName = stem + ".zip";
        var duplicate = 2;
        // Example: if "x.zip" and "x_2.zip" exist, the loop tries "x_2.zip" and then settles on
        // "x_3.zip".
        while (existingNames.Contains(fileName))
        {
            fileName = $"{stem}_{duplicate}.zip";
            duplicate++;
        }

        var size = new FileInfo(localZipPath).Length;
        // Starts at -1 so that the first callback, even at 0 percent, always reports.
        var lastPercent = -1;
        var file = await api.UploadAsync(
            folderId,
            localZipPath,
            fileName,
            new Dictionary<string, string>
            {
                [GoogleDriveApi.AppMarkerKey] = "backup",
                ["prefix"] = prefix,
                ["timestamp"] = timestamp.ToString(BackupNaming.TimestampFormat, CultureInfo.InvariantCulture),
                ["machine"] = Environment.MachineName
            },
            sent =>
            {
                // Example: 50 MiB sent of 200 MiB gives 25. An empty file reports 100 rather than
                // dividing by zero.
                var percent = size > 0 ? (int)(sent * 100 / size) : 100;
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress?.Report(new ProgressInfo(
                        ProgressStage.Uploading,
                        Lang.T("Uploading to Google Drive (" + AccountEmail + ")", "Upload na Google Drive (" + AccountEmail + ")"),
                        percent));
                }
            },
            cancellationToken).ConfigureAwait(false);

        // Uses the id, name and size Drive returned for the created file.
        return StoredBackup.FromFileName(file.Id, file.Name, file.SizeBytes);
    }

    public async Task<IReadOnlyList<StoredBackup>> ListAsync(CancellationToken cancellationToken)
    {
        var (api, folderId) = await ConnectAsync(cancellationToken).ConfigureAwait(false);
        var files = await api.ListZipsAsync(folderId, cancellationToken).ConfigureAwait(false);
        // OfType drops the null results for names FromFileName does not accept. The rest are
        // ordered newest first, with Sequence breaking ties within one timestamp.
        return files.Select(f => StoredBackup.FromFileName(f.Id, f.Name, f.SizeBytes))
            .OfType<StoredBackup>()
            .OrderByDescending(b => b.Timestamp)
            .ThenByDescending(b => b.Sequence)
            .ToList();
    }

    public async Task DeleteAsync(StoredBackup backup, CancellationToken cancellationToken)
    {
        var (api, _) = await ConnectAsync(cancellationToken).ConfigureAwait(false);
        // Moves the backup to the Drive trash instead of deleting it permanently.
        await api.TrashAsync(backup.Id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> DownloadAsync(StoredBackup backup, string localFolder, IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        var (api, _) = await ConnectAsync(cancellationToken).ConfigureAwait(false);
        return await DriveDownloader.DownloadAsync(api, backup.Id, backup.FileName, backup.SizeBytes, localFolder, progress, cancellationToken).ConfigureAwait(false);
    }

    private async Task<(IDriveApi Api, string FolderId)> ConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The client and folder id are cached separately. If folder resolution fails, the
            // client is kept and only the folder step runs again on the next call.
            _api ??= await _connect(cancellationToken).ConfigureAwait(false);
            _folderId ??= await _api.EnsureFolderPathAsync(FolderPath, cancellationToken).ConfigureAwait(false);
            return (_api, _folderId);
        }
        catch (Google.GoogleApiException ex)
        {
            throw new BackupException("Google Drive (" + AccountEmail + "): " + ex.Message, ex);
        }
    }
}

/// <summary>Downloads a Drive file into a local folder through a .partial file.</summary>
internal static class DriveDownloader
{
    public static async Task<string> DownloadAsync(
        IDriveApi api,
        string fileId,
        string fileName,
        long size,
        string localFolder,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(localFolder);
        // Free space for the whole backup is checked before the partial file is created.
        DiskSpace.Require(localFolder, size, Lang.T("the downloaded backup", "preuzeti backup"));
        // The Drive name is sanitized before being used as a local path, falling back to
        // "backup.zip".
        var target = Path.Combine(localFolder, BackupNaming.SanitizeFileName(fileName, "backup.zip"));
        var partial = target + ".partial";
        var lastPercent = -1;
        try
        {
            // The stream is opened with FileShare.None and closed at the end of this block. The
            // move below happens only after the handle is released.
            await using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, useAsync: true))
            {
                await api.DownloadAsync(fileId, stream, received =>
                {
                    var percent = size > 0 ? (int)(received * 100 / size) : 100;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(new ProgressInfo(ProgressStage.Downloading, Lang.T("Downloading " + fileName, "Preuzimanje " + fileName), percent));
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            // Overwrite replaces any earlier download with the same name. The target only appears
            // once the data is complete.
            File.Move(partial, target, overwrite: true);
            return target;
        }
        catch (Google.GoogleApiException ex)
        {
            // Removes the partial file so a failed download leaves no half-written zip behind.
            File.Delete(partial);
            throw new BackupException(
                Lang.T("Download from Google Drive failed: " + ex.Message, "Preuzimanje s Google Drivea nije uspjelo: " + ex.Message), ex);
        }
        catch
        {
            File.Delete(partial);
            throw;
        }
    }
}
