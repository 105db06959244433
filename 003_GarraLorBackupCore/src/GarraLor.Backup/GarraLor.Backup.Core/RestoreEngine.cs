using Microsoft.Data.SqlClient;

namespace GarraLor.Backup.Core;

/// <summary>One file move of a database restore: the logical file name → the path the data goes to now.</summary>
public sealed record FileMove(string LogicalName, string PhysicalPath);

public sealed record RestoreRequest
{
    public required SqlServerConnection Connection { get; init; }

    /// <summary>The .zip GarraLor backup, or a .bak file directly.</summary>
    public required string ArchivePath { get; init; }

    /// <summary>Database inside the backup; null = the single/only one available.</summary>
    public string? SourceDatabase { get; init; }

    /// <summary>Name after restore; null = the original name as recorded in the backup.</summary>
    public string? TargetDatabase { get; init; }

    /// <summary>Overwrite an existing database of that name (required when it already exists).</summary>
    public bool AllowReplace { get; init; }

    /// <summary>Back up the existing database before overwriting it — default on.</summary>
    public bool SafetyBackup { get; init; } = true;

    /// <summary>Where the safety backup goes; null = next to the archive being restored.</summary>
    public string? SafetyBackupFolder { get; init; }

    public string? WorkRoot { get; init; }
}

public sealed record RestoreResult(
    string TargetDatabase,
    string SourceDatabase,
    bool ReplacedExisting,
    string? SafetyBackupPath,
    TimeSpan Duration);
