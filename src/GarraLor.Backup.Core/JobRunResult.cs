namespace GarraLor.Backup.Core;

/// <summary>Rezultat izvođenja jednog posla.</summary>
public sealed record JobRunResult(
    string JobName, bool Success, BackupResult? Backup,
    IReadOnlyList<DestinationResult> Destinations, string? Error, TimeSpan Duration);
