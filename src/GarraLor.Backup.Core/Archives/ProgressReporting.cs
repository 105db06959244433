namespace GarraLor.Backup.Core;

/// <summary>
/// Progress information raised by the engine. <see cref="Percent"/> null = indeterminate.
/// <see cref="Database"/> identifies which database this report belongs to.
/// </summary>
public sealed record ProgressInfo(ProgressStage Stage, string Message, int? Percent = null,
    string? Database = null);
