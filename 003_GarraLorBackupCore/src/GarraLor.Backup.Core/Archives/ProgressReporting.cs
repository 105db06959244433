namespace GarraLor.Backup.Core;

/// <summary>Stage of a backup / restore run, for progress display.</summary>
public enum ProgressStage
{
    CheckingServer,
    Backup,
    Compressing,
    ListingFiles,
    Uploading,
    Found,
    Restore,
    Extracting
}

/// <summary>
/// Progress information raised by the engine. <see cref="Percent"/> null = indeterminate.
/// <see cref="Database"/> identifies which database this report belongs to.
/// </summary>
public sealed record ProgressInfo(ProgressStage Stage, string Message, int? Percent = null,
    string? Database = null);
