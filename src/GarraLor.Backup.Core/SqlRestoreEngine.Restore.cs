using Microsoft.Data.SqlClient;

namespace GarraLor.Backup.Core;

/// <summary>One file move of a database restore: the logical file name → the path the data goes to now.</summary>
public sealed record FileMove(string LogicalName, string PhysicalPath);

/// <summary>
/// A restore from a GarraLor zip or a bare .bak. Only Connection and ArchivePath must be given.
/// </summary>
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

public sealed partial class SqlRestoreEngine
{
    /// <summary>
    /// <c>RESTORE DATABASE</c> of the backup set at the header's position, each file moved to its planned path.
    /// Replacing an existing database first disconnects its users, and opens it to everyone again afterwards,
    /// also when the restore fails.
    /// </summary>
    private static async Task RestoreAsync(SqlConnection connection, string target, string bakPath, BackupHeader header,
        IReadOnlyList<FileMove> moves, bool replace, Action<int> onPercent, CancellationToken cancellationToken)
    {
        // ALTER DATABASE cannot take the name as a parameter, so it is quoted into the text. There
        // is no timeout, because rolling back other sessions can take long.
        async Task AlterAsync(string option, CancellationToken token)
        {
            await using var alter = new SqlCommand($"ALTER DATABASE {SqlBackupCommands.QuoteName(target)} SET {option}", connection)
            {
                CommandTimeout = 0
            };
            await alter.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }

        // Rolls back and disconnects every other session first. This runs outside the try, so if
        // it fails the restore and MULTI_USER are both skipped.
        if (replace)
            await AlterAsync("SINGLE_USER WITH ROLLBACK IMMEDIATE", cancellationToken).ConfigureAwait(false);
        try
        {
            // One MOVE clause per planned file, numbered to match the @logical/@physical
            // parameters added below. REPLACE is added only when overwriting.
            await using var command = new SqlCommand(
                "RESTORE DATABASE @db FROM DISK = @path WITH FILE = @position, STATS = 5"
                + string.Concat(moves.Select((_, i) => $", MOVE @logical{i} TO @physical{i}"))
                + (replace ? ", REPLACE" : string.Empty), connection)
            {
                CommandTimeout = 0   // big databases take hours
            };
            command.Parameters.AddWithValue("@db", target);
            command.Parameters.AddWithValue("@path", bakPath);
            // Picks which backup set inside the .bak is restored.
            command.Parameters.AddWithValue("@position", header.Position);
            for (var i = 0; i < moves.Count; i++)
            {
                command.Parameters.AddWithValue($"@logical{i}", moves[i].LogicalName);
                command.Parameters.AddWithValue($"@physical{i}", moves[i].PhysicalPath);
            }

            await SqlBackupCommands.ExecuteWithProgressAsync(connection, command, onPercent, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Not cancelled: the database must not stay closed to its users.
            if (replace)
                await AlterAsync("MULTI_USER", CancellationToken.None).ConfigureAwait(false);
        }
    }
}
