using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace GarraLor.Backup.Core;

/// <summary>One <c>RESTORE HEADERONLY</c> row, trimmed to the fields a backup set is identified by.</summary>
public sealed record BackupHeader(
    int Position,
    int BackupType,            // 1 = database, 2 = log, 5 = differential
    string DatabaseName,
    int SoftwareVersionMajor,  // SQL Server 2019 = 15, 2022 = 16
    DateTime BackupFinishDate,
    bool HasChecksums,
    long BackupSize);

/// <summary>One <c>RESTORE FILELISTONLY</c> row.</summary>
public sealed record BackupFile(
    string LogicalName,
    string PhysicalName,
    char Type,      // 'D' = data, 'L' = log
    long FileId,
    long Size);     // bytes

/// <summary>
/// T-SQL commands used by the backup steps.
/// </summary>
internal static partial class SqlBackupCommands
{
    /// <summary>
    /// Number of the informational message that carries the percentage while
    /// <c>BACKUP DATABASE … STATS = 5</c> runs: "…0 percent processed."
    /// </summary>
    private const int PercentProcessedMessage = 3211;

    /// <summary>
    /// Brackets an identifier against injection, identifying a database like [YourDatabase].
    /// </summary>
    public static string QuoteName(string name)
        => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Copy-only full backup to a single .bak file, reporting the percentage through
    /// <paramref name="onPercent"/> (<c>STATS = 5</c>). The database, the file path and
    /// the backup set name are passed as parameters.
    /// </summary>
    public static async Task BackupDatabaseAsync(
        SqlConnection connection, string database, string bakPath,
        Action<int>? onPercent, CancellationToken cancellationToken)
    {
        // Values go in as SqlParameters so they never become part of the T-SQL text.
        await using var command = new SqlCommand(
            @"BACKUP DATABASE @db TO DISK = @path
WITH COPY_ONLY, CHECKSUM, INIT, FORMAT, STATS = 5,
     NAME = @name, DESCRIPTION = N'GarraLor Backup'", connection)
        {
            CommandTimeout = 0   // big databases take hours
        };
        command.Parameters.AddWithValue("@db", database);
        command.Parameters.AddWithValue("@path", bakPath);
        // The backup set name is the database name plus a fixed suffix, so "Sales" becomes "Sales
        // full copy-only".
        command.Parameters.AddWithValue("@name", database + " full copy-only");

        await ExecuteWithProgressAsync(connection, command, onPercent, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Read the backup set back (<c>RESTORE VERIFYONLY</c>), checking page checksums when
    /// <paramref name="withChecksum"/> is set.
    /// Returns normally on success; SQL Server raises a <c>SqlException</c> if anything is wrong with the file.
    /// </summary>
    public static async Task VerifyAsync(
        SqlConnection connection, string bakPath, bool withChecksum, CancellationToken cancellationToken)
    {
        // WITH CHECKSUM is added only when the caller asks for it.
        var sql = withChecksum
            ? "RESTORE VERIFYONLY FROM DISK = @path WITH CHECKSUM"
            : "RESTORE VERIFYONLY FROM DISK = @path";
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        command.Parameters.AddWithValue("@path", bakPath);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Backup-set header of the .bak file (<c>RESTORE HEADERONLY</c>).</summary>
    public static async Task<IReadOnlyList<BackupHeader>> ReadHeadersAsync(
        SqlConnection connection, string bakPath, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand("RESTORE HEADERONLY FROM DISK = @path", connection)
        {
            CommandTimeout = 0
        };
        command.Parameters.AddWithValue("@path", bakPath);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        // A file with no backup sets yields an empty list, not an error.
        var result = new List<BackupHeader>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column names must match the RESTORE HEADERONLY result set. A NULL in a numeric or
            // date column makes Convert throw InvalidCastException.
            result.Add(new BackupHeader(
                Convert.ToInt32(reader["Position"]),
                Convert.ToInt32(reader["BackupType"]),
                Convert.ToString(reader["DatabaseName"]) ?? string.Empty,
                Convert.ToInt32(reader["SoftwareVersionMajor"]),
                Convert.ToDateTime(reader["BackupFinishDate"]),
                Convert.ToBoolean(reader["HasBackupChecksums"]),
                Convert.ToInt64(reader["BackupSize"])));
        }
        return result;
    }

    /// <summary>Data and log file list (<c>RESTORE FILELISTONLY</c>) of the backup set at <paramref name="position"/>.</summary>
    public static async Task<IReadOnlyList<BackupFile>> ReadFileListAsync(
        SqlConnection connection, string bakPath, int position, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            "RESTORE FILELISTONLY FROM DISK = @path WITH FILE = @position", connection)
        {
            CommandTimeout = 0
        };
        command.Parameters.AddWithValue("@path", bakPath);
        // The position is a backup set's Position from RESTORE HEADERONLY. It selects which set in
        // the file is listed.
        command.Parameters.AddWithValue("@position", position);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var result = new List<BackupFile>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Only the first character of Type is kept, which gives 'D' for data or 'L' for log.
            result.Add(new BackupFile(
                Convert.ToString(reader["LogicalName"]) ?? string.Empty,
                Convert.ToString(reader["PhysicalName"]) ?? string.Empty,
                (Convert.ToString(reader["Type"]) ?? "D")[0],
                Convert.ToInt64(reader["FileId"]),
                Convert.ToInt64(reader["Size"])));
        }
        return result;
    }

    /// <summary>
    /// Run a command while harvesting progress messages from the connection's
    /// <see cref="SqlConnection.InfoMessage"/>, which fires with informational messages
    /// (such as the BACKUP progress report) during execution.
    /// </summary>
    public static async Task ExecuteWithProgressAsync(
        SqlConnection connection, SqlCommand command, Action<int>? onPercent,
        CancellationToken cancellationToken)
    {
        void OnInfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError error in e.Errors)
            {
                // Every other informational message in the batch is ignored, so only the progress
                // message can reach onPercent.
                if (error.Number != PercentProcessedMessage)
                    continue;
                // The first run of digits is the percentage: "10 percent processed." gives 10.
                // With STATS = 5 this arrives once per 5 percent step.
                var match = FirstNumber().Match(error.Message);
                if (match.Success)
                    onPercent?.Invoke(int.Parse(match.Value,
                        System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // The handler must be attached before execution starts, because the progress messages
        // arrive while the command is still running.
        connection.InfoMessage += OnInfoMessage;
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Unsubscribing in finally also runs on failure or cancellation, so later commands on
            // the same connection never report into this onPercent.
            connection.InfoMessage -= OnInfoMessage;
        }
    }

    [GeneratedRegex(@"\d+")]
    private static partial Regex FirstNumber();
}
