namespace GarraLor.Backup.Core;

/// <summary>
/// Keeps backups in a folder. The most local destination, and the one you choose when you do not want
/// a connection to a third party. Also dead simple: a backup stays where the BACKUP job put it, all
/// that remains is to delete the old ones and to copy somewhere the file that may be needed.
/// </summary>
public sealed class LocalFolderDestination : IBackupDestination
{
    private const int BufferSize = 1024 * 1024;

    public LocalFolderDestination(string folder)
    {
        Folder = Path.GetFullPath(folder);
    }

    public string Folder { get; }

    public string DisplayName => Lang.T($"Folder {Folder}", $"Mapa {Folder}");

    /// <summary>
    /// Copies it to .partial and then moves it. If the copy is interrupted by a power outage, a
    /// network break or a full disk, only a .partial remains in the folder, which makes it
    /// distinguishable from a real backup and is cleaned up with the others.
    /// </summary>
    public async Task<StoredBackup> UploadAsync(string localZipPath, IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(localZipPath);

        // The prefix and timestamp are needed to build another name if this one is taken.
        if (!BackupNaming.TryParse(fileName, out var prefix, out var timestamp))
            throw new BackupException(Lang.T($"Unexpected backup file name: {fileName}", $"Neočekivano ime backup datoteke: {fileName}"));

        try
        {
            Directory.CreateDirectory(Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new BackupException(
                Lang.T($"Cannot open folder {Folder}: {ex.Message}", $"Ne mogu otvoriti mapu {Folder}: {ex.Message}"), ex);
        }

        var target = Path.Combine(Folder, fileName);

        // A leftover .partial also counts as taken, because CreateNew below would fail on it.
        if (File.Exists(target) || File.Exists(target + ".partial"))
            target = BackupNaming.UniquePath(Folder, prefix, timestamp);

        var source = new FileInfo(localZipPath);

        // And only now, when there is a target location for sure: what belongs to another destination
        // does not take this destination's places.
        DiskSpace.Require(Folder, source.Length, Lang.T("the backup in the folder", "backup u mapi"));

        var partial = target + ".partial";

        try
        {
            await using (var input = new FileStream(localZipPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                var buffer = new byte[BufferSize];
                long copied = 0;
                int lastPercent = -1;

                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);

                    if (read == 0) break;

                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

                    copied += read;
                    // For example, 30 MB copied of 120 MB gives 25. An empty source reports 100 at
                    // once.
                    var percent = source.Length > 0 ? (int)(copied * 100 / source.Length) : 100;

                    // Reporting only on change caps the reports at 101 however large the file is.
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(new ProgressInfo(ProgressStage.Uploading, Lang.T($"Saving to {Folder}", $"Spremanje u {Folder}"), Percent: percent));
                    }
                }
            }

            // The move does not overwrite, so a target that appeared meanwhile fails here and the
            // .partial is removed.
            File.Move(partial, target);
        }
        catch (Exception ex)
        {
            // The .partial is removed on every failure, cancellation included. Only I/O and access
            // errors become BackupException; everything else is rethrown as is.
            TryDelete(partial);

            if (ex is IOException or UnauthorizedAccessException)
                throw new BackupException(
                    Lang.T($"Saving to folder {Folder} failed: {ex.Message}", $"Spremanje u mapu {Folder} nije uspjelo: {ex.Message}"), ex);
            throw;
        }

        return StoredBackup.FromFileName(target, Path.GetFileName(target), source.Length)!;
    }

    public Task<IReadOnlyList<StoredBackup>> ListAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(Folder))
            return Task.FromResult<IReadOnlyList<StoredBackup>>(Array.Empty<StoredBackup>());

        // Only top-level .zip files are listed, so .partial files are never returned. Names that
        // do not parse are dropped. Newest comes first, with the sequence deciding within one
        // timestamp.
        var backups = new DirectoryInfo(Folder).EnumerateFiles("*.zip", SearchOption.TopDirectoryOnly)
            .Select(f => StoredBackup.FromFileName(f.FullName, f.Name, f.Length))
            .OfType<StoredBackup>()
            .OrderByDescending(b => b.Timestamp)
            .ThenByDescending(b => b.Sequence)
            .ToList();

        return Task.FromResult<IReadOnlyList<StoredBackup>>(backups);
    }

    public Task DeleteAsync(StoredBackup backup, CancellationToken cancellationToken)
    {
        // Refuse the path that does not belong here, so a wrong id can never be deleted blindly.
        var target = Path.GetFullPath(backup.Id);
        var directory = Path.GetDirectoryName(target);

        // GetDirectoryName returns no trailing separator, so one is trimmed from Folder. Only the
        // direct parent matches, so files in subfolders are refused as well.
        if (!string.Equals(directory, Folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new BackupException(Lang.T($"Refused to delete a file outside folder {Folder}: {target}", $"Odbijeno brisanje datoteke izvan mape {Folder}: {target}"));

        File.Delete(target);
        return Task.CompletedTask;
    }

    public Task<string> DownloadAsync(StoredBackup backup, string localFolder, IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
        // The file is already local, there is no point copying it only to get a second copy of it.
        => Task.FromResult(backup.Id);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
