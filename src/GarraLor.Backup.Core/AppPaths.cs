namespace GarraLor.Backup.Core;

/// <summary>
/// Where state that is not backup data but belongs to the program itself lives.
/// Global because the installation is the same for all users and backups run as SYSTEM rather than
/// in the directory of the user running the configuration.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// A non-empty environment variable overrides the root. An empty value counts as unset and
    /// falls back to the common application data folder.
    /// </summary>
    public static string DataRoot { get; } = Environment.GetEnvironmentVariable("FMBACKUP_DATA_DIR") is { Length: > 0 } env
        ? env
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarraLor Backup");

    public static string JobsFile => Path.Combine(DataRoot, "jobs.json");

    public static string LogFolder => Path.Combine(DataRoot, "logs");

    public static string StagingRoot => Path.Combine(DataRoot, "staging");

    /// <summary>
    /// Temporary folders that remained from runs which did not get to delete themselves (a process
    /// that is killed gets no time for finally). Folders untouched for more than a day are removed,
    /// because the names are random and no earlier name is remembered.
    /// </summary>
    public static void CleanStaleTemporaryFolders()
    {
        foreach (var folder in new[] { StagingRoot, WorkFolder.DefaultRoot })
        {
            if (!Directory.Exists(folder)) continue;

            // Only top-level folders are judged, and only by their own last write time, so a run
            // whose folder was created over a day ago can be removed mid-run.
            foreach (var directory in new DirectoryInfo(folder).EnumerateDirectories().Where(d => d.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)))
            {
                // A locked or denied folder is skipped and tried again on a later cleanup.
                try { directory.Delete(recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
