namespace GarraLor.Backup.Core;

/// <summary>
/// One backup task: which server, which databases, where the copies go, and into which
/// subfolder (job label) everything of this run is put.
/// </summary>
public sealed record BackupRequest
{
    /// <summary>SQL Server instance to back up.</summary>
    public required SqlServerConnection Connection { get; init; }

    /// <summary>Database names to back up.</summary>
    public required IReadOnlyList<string> Databases { get; init; }

    /// <summary>Root destination folder of the copies; it is required.</summary>
    public required string OutputFolder { get; init; }

    /// <summary>The job's name, used as the label of this run.</summary>
    public string? JobName { get; init; }

    /// <summary>Zip each database's copy instead of keeping the plain .bak file.</summary>
    public bool ZipPerDatabase { get; init; }

    /// <summary>Run <c>RESTORE VERIFYONLY</c> after each copy.</summary>
    public bool Verify { get; init; } = true;

    /// <summary>Working folder for the copy's temporary files.</summary>
    public string? WorkRoot { get; init; }
}
