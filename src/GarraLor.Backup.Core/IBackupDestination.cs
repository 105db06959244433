using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarraLor.Backup.Core
{
    /// <summary>
    /// A place where finished backups can be stored. Local folder, Google Drive, …
    /// Any number may be enabled at once.
    /// </summary>
    public interface IBackupDestination
    {
        /// <summary>Human-readable name shown in the UI and on the cards.</summary>
        string DisplayName { get; }

        /// <summary>Copies the zip to the destination and returns its address there.</summary>
        Task<StoredBackup> UploadAsync(string localZipPath, IProgress<ProgressInfo> progress, CancellationToken cancellationToken);

        /// <summary>All backups in the destination, newest first.</summary>
        Task<IReadOnlyList<StoredBackup>> ListAsync(CancellationToken cancellationToken);

        /// <summary>
        /// What happens depends on the destination. The Google Drive one moves the file to the
        /// trash.
        /// </summary>
        Task DeleteAsync(StoredBackup backup, CancellationToken cancellationToken);

        /// <summary>Copies a stored backup into <paramref name="localFolder"/>, returning the local path.</summary>
        Task<string> DownloadAsync(StoredBackup backup, string localFolder, IProgress<ProgressInfo> progress,
            CancellationToken cancellationToken);
    }

    /// <summary>Which backups are deleted after the upload.</summary>
    public enum RetentionMode
    {
        /// <summary>
        /// RetentionPolicy maps these to and from text: all, last, count:N, days:N. KeepAll is the
        /// default value.
        /// </summary>
        KeepAll,        // only deleted manually
        KeepLast,       // "Only the last one"
        KeepCount,      // a set number of backups
        KeepDays        // "Delete after"
    }

    public enum ScheduleKind
    {
        Off,
        Daily,
        Monthly,
        /// <summary>Repeats every <see cref="JobSchedule.EveryHours"/> hours — e.g. every 5 hours.</summary>
        Hourly
    }

    public enum ProgressStage
    {
        Preparing,
        BackingUp,
        Verifying,
        Compressing,
        Extracting,
        SafetyBackup,
        Restoring,
        Uploading,
        Downloading,
        Retention,
        Done
    }
}
