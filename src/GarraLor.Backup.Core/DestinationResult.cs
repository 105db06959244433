namespace GarraLor.Backup.Core;

/// <summary>
/// What happened to one destination.
/// </summary>
public sealed record DestinationResult(
    string Destination,
    bool Success,
    IReadOnlyList<string> StoredFiles,
    IReadOnlyList<string> DeletedFiles,
    string? Error);
