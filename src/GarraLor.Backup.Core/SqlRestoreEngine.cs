using System.Diagnostics;
using Microsoft.Data.SqlClient;

namespace GarraLor.Backup.Core;

/// <summary>One file of a database as it lives on the server (<c>sys.master_files</c>).</summary>
public sealed record ExistingFile(long FileId, string TypeDesc, string PhysicalName);

/// <summary>
/// Restores a SQL Server database from a backup archive produced by
/// <see cref="BackupArchive"/>, replacing an existing database of the same name or creating a new one
/// with a chosen name.
///
/// The absolute paths of the <c>.mdf/.ndf/.ldf</c> files inside the backup are embedded in the backup -
/// restoring to another server or under another name would fail on the path already being taken, so
/// each file is explicitly relocated (<c>WITH MOVE</c>) into the folder with the server's data/log
/// files. If the target database still exists, reuse its own files.
/// </summary>
public sealed partial class SqlRestoreEngine
{
    private static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };

    /// <summary>Where a safety copy of an existing database is written before it is replaced.</summary>
    public static string DefaultSafetyBackupFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GarraLor Backup", "pre-restore");

    public async Task<RestoreResult> RunAsync(RestoreRequest request, IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        // Everything that can fail before we touch the server.
        var contents = BackupArchive.Read(request.ArchivePath);
        var source = PickDatabase(contents, request.SourceDatabase);
        var target = string.IsNullOrWhiteSpace(request.TargetDatabase)
            ? source.DatabaseName
            : request.TargetDatabase.Trim();
        ValidateTargetName(target);

        progress?.Report(new ProgressInfo(ProgressStage.Preparing, Lang.T($"Connecting to {request.Connection}", $"Spajanje na {request.Connection}")));
        await using var connection = await SqlBackupEngine.OpenAsync(request.Connection, cancellationToken).ConfigureAwait(false);
        var server = await SqlServerInspector.GetServerInfoAsync(connection, cancellationToken).ConfigureAwait(false);
        SqlBackupEngine.EnsureLocal(server);

        var databases = await SqlServerInspector.ListDatabasesAsync(connection, cancellationToken).ConfigureAwait(false);
        var existing = databases.FirstOrDefault(d => string.Equals(d.Name, target, StringComparison.OrdinalIgnoreCase));
        // Use the actual name of the existing database (case) for WITH REPLACE.
        if (existing != null)
        {
            target = existing.Name;
            if (!request.AllowReplace)
                throw new BackupException(Lang.T($"Database '{target}' already exists. Overwriting it must be allowed explicitly.",
                    $"Baza '{target}' već postoji. Za prepisivanje treba izričito dozvoliti zamjenu."));
        }

        // RESTORE reads the .bak under the SQL Server service's own identity, so the work folder
        // is created with that service account in mind.
        using var work = WorkFolder.Create(server.ServiceAccount, request.WorkRoot);
        // The extracted .bak needs about as much room as the source database's recorded size,
        // checked before anything is written.
        DiskSpace.Require(work.FullPath, source.SizeBytes, Lang.T("the extracted backup", "raspakirani backup"));
        var bakPath = Path.Combine(work.FullPath, "restore.bak");

        // Extraction happens outside the try, so only failures of the SQL steps below get the
        // "restore failed" wrapping.
        await BackupArchive.ExtractAsync(request.ArchivePath, source, bakPath, progress, cancellationToken).ConfigureAwait(false);

        try
        {
            // The header position picks the backup set within the file; the file list must be read
            // for that same set.
            var header = await ReadFullBackupHeaderAsync(connection, bakPath, server, cancellationToken).ConfigureAwait(false);
            var files = await SqlBackupCommands.ReadFileListAsync(connection, bakPath, header.Position, cancellationToken).ConfigureAwait(false);
            var existingFiles = existing == null
                ? null
                : await ReadExistingFilesAsync(connection, target, cancellationToken).ConfigureAwait(false);
            // A path counts as taken if any database on the server claims it, even when this
            // process cannot see the file on disk.
            var allFilesOnServer = await ReadAllPhysicalNamesAsync(connection, cancellationToken).ConfigureAwait(false);
            var moves = PlanFileMoves(files, target, existingFiles, server.DefaultDataPath, server.DefaultLogPath,
                p => allFilesOnServer.Contains(p) || File.Exists(p) || Directory.Exists(p));

            // When replacing, the restore reuses the existing database's files, so the free-space
            // check applies only to a new database.
            if (existing == null)
                DiskSpace.Require(server.DefaultDataPath, files.Sum(f => f.Size), Lang.T("the restored database", "vraćenu bazu"));

            // The existing database becomes a safety copy before we replace it - if the restore fails,
            // the previous version of the data is still available.
            string? safetyBackupPath = null;
            // The safety copy is made only after every check has passed, so a request that is
            // rejected never leaves a stray safety archive.
            if (existing != null && request.SafetyBackup)
            {
                progress?.Report(new ProgressInfo(ProgressStage.SafetyBackup, Lang.T($"Safety backup of the existing database {target}", $"Sigurnosna kopija postojeće baze {target}"), Database: target));
                var safety = await new SqlBackupEngine().RunAsync(new BackupRequest
                {
                    Connection = request.Connection,
                    Databases = new[] { target },
                    OutputFolder = request.SafetyBackupFolder ?? DefaultSafetyBackupFolder,
                    JobName = Lang.T($"{target}__before-restore", $"{target}__prije-restorea"),
                    Verify = false,
                    WorkRoot = request.WorkRoot,
                }, progress, cancellationToken).ConfigureAwait(false);
                // Only one database is requested, so its archive is the first entry.
                safetyBackupPath = safety.ArchivePaths[0];
            }

            progress?.Report(new ProgressInfo(ProgressStage.Restoring, Lang.T($"Restoring {target}", $"Vraćanje baze {target}"), 0, target));
            // The flag tells the restore that an existing database is being overwritten.
            await RestoreAsync(connection, target, bakPath, header, moves, existing != null,
                pct => progress?.Report(new ProgressInfo(ProgressStage.Restoring, Lang.T($"Restoring {target}", $"Vraćanje baze {target}"), pct, target)),
                cancellationToken).ConfigureAwait(false);

            progress?.Report(new ProgressInfo(ProgressStage.Done, Lang.T($"Database {target} restored.", $"Baza {target} je vraćena."), 100, target));
            return new RestoreResult(target, source.DatabaseName, existing != null, safetyBackupPath, stopwatch.Elapsed);
        }
        catch (SqlException ex)
        {
            // Only SqlException is wrapped; BackupException and cancellation pass through
            // unchanged.
            throw new BackupException(Lang.T($"Restore of {target} failed: {ex.Message}", $"Greška pri vraćanju baze {target}: {ex.Message}"), ex);
        }
    }

    private static ArchiveDatabase PickDatabase(ArchiveContents contents, string? wanted)
    {
        if (contents.Databases.Count == 0)
            throw new BackupException(Lang.T($"Archive '{Path.GetFileName(contents.Path)}' contains no database backup (.bak).",
                $"U arhivi '{Path.GetFileName(contents.Path)}' nema backupa baze (.bak)."));

        if (string.IsNullOrWhiteSpace(wanted))
        {
            // With no name given, the choice is made automatically only when the archive holds
            // exactly one database.
            if (contents.Databases.Count != 1)
                throw new BackupException(Lang.T("The archive holds several databases, choose one: ",
                        "Arhiva sadrži više baza, odaberi jednu: ") + string.Join(", ", contents.Databases.Select(d => d.DatabaseName)));
            return contents.Databases[0];
        }

        var db = contents.Databases.FirstOrDefault(d =>
            string.Equals(d.DatabaseName, wanted, StringComparison.OrdinalIgnoreCase));
        if (db == null)
            throw new BackupException(Lang.T($"The archive does not contain '{wanted}'. It contains: ",
                    $"Arhiva ne sadrži bazu '{wanted}'. Sadrži: ") + string.Join(", ", contents.Databases.Select(d => d.DatabaseName)));
        return db;
    }

    internal static void ValidateTargetName(string name)
    {
        // 128 is SQL Server's limit for identifier length; control characters are rejected as
        // well.
        if (name.Length is 0 or > 128 || name.Any(char.IsControl))
            throw new BackupException(Lang.T($"Invalid database name: '{name}'.", $"Neispravno ime baze: '{name}'."));
        // The check ignores case, so "Master" or "TEMPDB" are refused too.
        if (SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new BackupException(Lang.T($"System database '{name}' is not restored with this tool.",
                $"Sistemska baza '{name}' se ne vraća ovim alatom."));
    }

    private static async Task<BackupHeader> ReadFullBackupHeaderAsync(SqlConnection connection, string bakPath,
        ServerInfo server, CancellationToken cancellationToken)
    {
        // A .bak can hold the full backup plus log backups; we restore a full backup.
        var header = (await SqlBackupCommands.ReadHeadersAsync(connection, bakPath, cancellationToken).ConfigureAwait(false))
            .Where(h => h.BackupType == 1)
            .MaxBy(h => h.Position)
            ?? throw new BackupException(Lang.T("The file contains no full database backup.", "Datoteka ne sadrži puni backup baze."));

        // SQL Server cannot restore a backup from a newer major version, so this fails early with
        // a clear message rather than a server error.
        if (header.SoftwareVersionMajor > server.MajorVersion)
            throw new BackupException(Lang.T(
                $"The backup was made on a newer SQL Server (version {header.SoftwareVersionMajor}) and cannot be restored on this server (version {server.MajorVersion}).",
                $"Backup je napravljen na novijem SQL Serveru (verzija {header.SoftwareVersionMajor}) i ne može se vratiti na ovaj server (verzija {server.MajorVersion})."));

        return header;
    }

    private static async Task<IReadOnlyList<ExistingFile>> ReadExistingFilesAsync(SqlConnection connection,
        string database, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand(
            "SELECT file_id, type_desc, physical_name FROM sys.master_files WHERE database_id = DB_ID(@db) ORDER BY file_id", connection);
        command.Parameters.AddWithValue("@db", database);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<ExistingFile>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new ExistingFile(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
        return result;
    }

    private static async Task<HashSet<string>> ReadAllPhysicalNamesAsync(SqlConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new SqlCommand("SELECT physical_name FROM sys.master_files", connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Decides where each file of the backup goes. If the database with the target name already exists
    /// (<paramref name="existing"/> != null), we reuse its files (matched by type and file id; "D" -> ROWS, "L" -> LOG).
    /// If no file matches, or it is already assigned, a new name based on the target name is chosen
    /// in the server's data or log folder. All destinations are unique.
    /// </summary>
    internal static IReadOnlyList<FileMove> PlanFileMoves(IReadOnlyList<BackupFile> files, string target,
        IReadOnlyList<ExistingFile>? existing, string defaultDataPath, string defaultLogPath, Func<string, bool> isTaken)
    {
        var stem = BackupNaming.SanitizeFileName(target, "database");
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moves = new List<FileMove>();
        var firstLog = true;

        // Ordering by FileId makes file 1 the primary (.mdf) and makes the lowest-id log the one
        // named "_log".
        foreach (var file in files.OrderBy(f => f.FileId))
        {
            var ownFile = existing?.FirstOrDefault(e => e.FileId == file.FileId && TypeMatches(file.Type, e.TypeDesc));
            // If two backup files would map to the same existing file, only the first one gets it
            // and the rest fall through to new names.
            if (ownFile != null && used.Add(ownFile.PhysicalName))
            {
                moves.Add(new FileMove(file.LogicalName, ownFile.PhysicalName));
                continue;
            }

            var logical = BackupNaming.SanitizeFileName(file.LogicalName, $"file{file.FileId}");
            // Example for target "Sales": file 1 -> Sales.mdf, data file "Archive" ->
            // Sales_Archive.ndf, first log -> Sales_log.ldf, a later log -> Sales_<logical>.ldf.
            // Other types get no extension.
            var (folder, baseName, extension) = char.ToUpperInvariant(file.Type) switch
            {
                'D' when file.FileId == 1 => (defaultDataPath, stem, ".mdf"),
                'D' => (defaultDataPath, $"{stem}_{logical}", ".ndf"),
                'L' => (defaultLogPath, firstLog ? $"{stem}_log" : $"{stem}_{logical}", ".ldf"),
                _ => (defaultDataPath, $"{stem}_{logical}", string.Empty),
            };
            // firstLog stays true until the first log file has been named.
            firstLog &= char.ToUpperInvariant(file.Type) != 'L';

            var path = Path.Combine(folder, baseName + extension);
            var attempt = 2;
            // The replaced database's own files are not treated as taken, because the restore
            // overwrites them. A collision adds a suffix (Sales.mdf -> Sales_2.mdf, Sales_3.mdf,
            // ...), and the search gives up after _1000.
            while (used.Contains(path) || ((existing == null || !IsOwnFile(existing, path)) && isTaken(path)))
            {
                if (attempt > 1000)
                    throw new BackupException(Lang.T($"Cannot find a free file name for '{baseName}{extension}' in {folder}.",
                        $"Ne mogu naći slobodno ime datoteke za '{baseName}{extension}' u {folder}."));
                path = Path.Combine(folder, $"{baseName}_{attempt}{extension}");
                attempt++;
            }
            used.Add(path);
            moves.Add(new FileMove(file.LogicalName, path));
        }
        return moves;
    }

    private static bool IsOwnFile(IReadOnlyList<ExistingFile> existing, string path) =>
        existing.Any(e => string.Equals(e.PhysicalName, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Backup file type (D/L/S/F) vs. the file type on the server ("ROWS", "LOG", "FILESTREAM", "FULLTEXT").</summary>
    private static bool TypeMatches(char backupType, string typeDesc) => char.ToUpperInvariant(backupType) switch
    {
        'D' => typeDesc == "ROWS",
        'L' => typeDesc == "LOG",
        'S' => typeDesc == "FILESTREAM",
        'F' => typeDesc == "FULLTEXT",
        _ => false,
    };
}
