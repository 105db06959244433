namespace GarraLor.Backup.Core;

/// <summary>
/// Free space check before creating a .bak copy. A copy may be several GB, so a full
/// destination drive is reported with a clear error beforehand.
/// </summary>
internal static class DiskSpace
{
    /// <summary>
    /// Throws when the local drive of <paramref name="path"/> has less free space than needed.
    /// Network (UNC) paths are not checked.
    /// </summary>
    public static void Require(string path, long bytesNeeded, string purpose)
    {
        // GetFullPath resolves a relative path first, so a drive root can be found.
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        // DriveInfo does not accept UNC roots.
        if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return;
        }

        var free = new DriveInfo(root).AvailableFreeSpace;

        if (free < bytesNeeded)
        {
            throw new BackupException(Lang.T(
                $"Not enough space on drive {root} for {purpose}: about {Mb(bytesNeeded)} MB needed, {Mb(free)} MB free.",
                $"Nema dovoljno mjesta na disku {root} za {purpose}: treba oko {Mb(bytesNeeded)} MB, slobodno {Mb(free)} MB."));
        }
    }

    /// <summary>
    /// Integer division rounds down, e.g. 1,572,864 bytes gives 1 MB.
    /// </summary>
    private static long Mb(long bytes) => bytes / (1024 * 1024);
}
