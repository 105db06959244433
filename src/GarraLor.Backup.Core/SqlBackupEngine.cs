/*
 * Runs a SQL Server backup job from start to finish. It opens a connection to master, refuses
 * servers on other machines and matches the requested databases against the server's online list.
 * Each database is written to a .bak in a temporary work folder, and the .bak files are packed
 * into zip archives in the output folder. RunAsync drives the whole sequence over one shared
 * connection: BackupOneAsync produces archive items and WriteArchiveAsync turns them into finished
 * zips. Free disk space is checked once for the .bak files and again before each zip, and progress
 * goes to an optional IProgress as bilingual messages.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Data.SqlClient;

namespace GarraLor.Backup.Core;

/// <summary>
/// ArchivePaths lists the zips in the order they were written, and Databases concatenates the
/// manifest entries returned for each of those archives.
/// </summary>
public sealed record BackupResult(
    IReadOnlyList<string> ArchivePaths,
    IReadOnlyList<ManifestDatabase> Databases,
    TimeSpan Duration);

/// <summary>
/// Holds no instance state, so one engine can run several jobs, each RunAsync call owning its own
/// connection and work folder.
/// </summary>
public sealed class SqlBackupEngine
{
    /// <summary>Version of the app written into the backup manifest, without the build metadata suffix.</summary>
    internal static string AppVersion { get; } =
        (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]) ?? "0.0.0";

    /// <summary>
    /// Throws BackupException for an empty selection, a connection failure, a remote server,
    /// unknown, offline or tempdb databases, or a failed SQL backup command.
    /// </summary>
    public async Task<BackupResult> RunAsync(
        BackupRequest request,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (request.Databases.Count == 0)
            throw new BackupException(Lang.T("No database selected.", "Nije odabrana nijedna baza."));

        var stopwatch = Stopwatch.StartNew();
        progress?.Report(new ProgressInfo(ProgressStage.Preparing,
            Lang.T($"Connecting to {request.Connection}",
                $"Spajanje na {request.Connection}")));

        // The connection is disposed when RunAsync returns or throws, after every backup and
        // header read on it has finished.
        await using var connection = await OpenAsync(request.Connection, cancellationToken).ConfigureAwait(false);

        var server = await SqlServerInspector.GetServerInfoAsync(connection, cancellationToken).ConfigureAwait(false);
        // Checked before anything is written, because the server writes the .bak into a local work
        // folder path chosen here.
        EnsureLocal(server);

        // Which databases actually exist and are online?
        var available = await SqlServerInspector.ListDatabasesAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // Fails the whole job before any backup starts if even one requested name is invalid.
        var databases = ResolveDatabases(request.Databases, available);

        Directory.CreateDirectory(request.OutputFolder);

        // SQL Server writes the .bak files itself, so create a work folder for its service account
        // (see WorkFolder) and delete it again at the end.
        using var work = WorkFolder.Create(server.ServiceAccount, request.WorkRoot);

        // Make sure there is room — a multi-GB backup on a full disk fails halfway through otherwise.
        long required = request.ZipPerDatabase
            ? databases.Max(d => d.AllocatedBytes)
            : databases.Sum(d => d.AllocatedBytes);
        // With one zip per database, each .bak is deleted after packing, so only the largest must
        // fit. With sizes 2, 5 and 1 GB the check needs 5 GB per database but 8 GB for a single
        // zip.
        DiskSpace.Require(work.FullPath, required,
            Lang.T("temporary backup files", "privremene backup datoteke"));

        // One header instance is passed to every archive, so all zips of a run carry the same
        // CreatedUtc and server details.
        var header = new BackupManifest
        {
            CreatedUtc = DateTime.UtcNow,
            AppVersion = AppVersion,
            JobName = request.JobName,
            Server = server.ServerName,
            Machine = server.MachineName,
            SqlVersion = server.ProductVersion,
        };

        // Taken once so that every archive of this run is named with the same local timestamp.
        var startedLocal = DateTime.Now;

        var archives = new List<string>();
        var manifestDatabases = new List<ManifestDatabase>();
        // Stays empty when ZipPerDatabase is set, which skips the combined archive below.
        var pending = new List<BackupArchive.Item>();

        // One zip per database: pack each .bak right away and delete it. Otherwise collect the .bak files
        // and pack them all into one zip afterwards.
        foreach (var database in databases)
        {
            var item = await BackupOneAsync(connection, database.Name, work.FullPath,
                request.Verify, progress, cancellationToken).ConfigureAwait(false);

            if (request.ZipPerDatabase)
            {
                var (path, manifest) = await WriteArchiveAsync(request.OutputFolder, database.Name,
                    startedLocal, header, new[] { item }, progress, cancellationToken).ConfigureAwait(false);
                archives.Add(path);
                manifestDatabases.AddRange(manifest.Databases);
                // Deleting straight after zipping keeps at most one .bak in the work folder, which
                // is what the Max-based space check assumes.
                File.Delete(item.BakPath);
            }
            else
            {
                pending.Add(item);
            }
        }

        if (pending.Count > 0)
        {
            // Without a job name, one database gives e.g. "Sales" as prefix, and two or more give
            // "backup".
            string prefix = request.JobName ?? (pending.Count == 1 ? pending[0].DatabaseName : "backup");
            var (path, manifest) = await WriteArchiveAsync(request.OutputFolder, prefix, startedLocal, header,
                pending, progress, cancellationToken).ConfigureAwait(false);
            archives.Add(path);
            manifestDatabases.AddRange(manifest.Databases);
        }

        progress?.Report(new ProgressInfo(ProgressStage.Done, Lang.T("Backup finished.", "Backup završen."), 100));
        // Duration covers the whole run, including connecting, backing up, verifying and zipping.
        return new BackupResult(archives, manifestDatabases, stopwatch.Elapsed);
    }

    private static async Task<BackupArchive.Item> BackupOneAsync(
        SqlConnection connection, string database, string workPath,
        bool verify, IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // The fallback "database" is passed in case sanitizing leaves nothing usable of the name.
        string bakPath = Path.Combine(workPath, BackupNaming.SanitizeFileName(database, "database") + ".bak");

        progress?.Report(new ProgressInfo(ProgressStage.BackingUp,
            Lang.T("Backing up " + database, "Backup baze " + database), Percent: 0, Database: database));

        try
        {
            // Each percent reported by the server is forwarded as a BackingUp progress update for
            // this database.
            await SqlBackupCommands.BackupDatabaseAsync(connection, database, bakPath,
                percent => progress?.Report(new ProgressInfo(ProgressStage.BackingUp,
                    Lang.T("Backing up " + database, "Backup baze " + database),
                    percent, database)), cancellationToken).ConfigureAwait(false);

            if (verify)
            {
                progress?.Report(new ProgressInfo(ProgressStage.Verifying,
                    Lang.T("Verifying backup of " + database, "Provjera backupa " + database),
                    Database: database));
                // Runs on the same connection after the backup, so a damaged .bak fails here
                // before it is zipped.
                await SqlBackupCommands.VerifyAsync(connection, bakPath, withChecksum: true, cancellationToken)
                    .ConfigureAwait(false);
            }

            // A .bak holds one backup set per backup ever written into it; read the date of the newest one.
            var headers = await SqlBackupCommands.ReadHeadersAsync(connection, bakPath, cancellationToken)
                .ConfigureAwait(false);

            // headers[^1] is the newest backup set; with no sets the finish date is null.
            return new BackupArchive.Item(database, bakPath, headers.Count > 0 ? headers[^1].BackupFinishDate : null);
        }
        catch (SqlException exception)
        {
            // Only SqlException is wrapped; cancellation and I/O errors propagate unchanged.
            throw new BackupException(
                Lang.T($"Backup of {database} failed: {exception.Message}",
                    $"Greška pri backupu baze {database}: {exception.Message}"), exception);
        }
    }

    private static async Task<(string Path, BackupManifest Manifest)> WriteArchiveAsync(
        string outputFolder, string prefix, DateTime timestamp, BackupManifest header,
        IReadOnlyList<BackupArchive.Item> items, IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        string finalPath = BackupNaming.UniquePath(outputFolder, prefix, timestamp);
        // Zips are built under a .partial name so an interrupted run never leaves a file with the
        // final name. The space check then reserves half the .bak total, e.g. 3 GB for .bak files
        // of 4 and 2 GB.
        string partialPath = finalPath + ".partial";

        // Reserve half the size of the .bak files for the zip archive.
        DiskSpace.Require(outputFolder, items.Sum(i => new FileInfo(i.BakPath).Length) / 2,
            Lang.T("the zip archive", "zip arhivu"));

        try
        {
            BackupManifest manifest = await BackupArchive
                .CreateAsync(partialPath, header, items, progress, cancellationToken)
                .ConfigureAwait(false);
            // Renamed only after CreateAsync has completed the archive.
            File.Move(partialPath, finalPath);
            return (finalPath, manifest);
        }
        catch
        {
            // Removes the incomplete archive on any failure, including cancellation, then rethrows
            // the original exception.
            File.Delete(partialPath);
            throw;
        }
    }

    /// <summary>Validates the selection and resolves it to live database entries, keeping the order asked for.</summary>
    internal static IReadOnlyList<DatabaseInfo> ResolveDatabases(
        IReadOnlyList<string> requested, IReadOnlyList<DatabaseInfo> available)
    {
        var result = new List<DatabaseInfo>();

        // Duplicates differing only in case collapse to their first occurrence, so
        // ["Sales","sales","HR"] yields Sales then HR.
        foreach (var name in requested.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The returned entry carries the server's spelling of the name, which later steps use.
            var info = available.FirstOrDefault(d =>
                           string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
                       ?? throw new BackupException(
                           Lang.T($"Database '{name}' does not exist on the server.",
                               $"Baza '{name}' ne postoji na serveru."));

            // Compared after resolving, so "TempDB" is rejected too.
            if (string.Equals(info.Name, "tempdb", StringComparison.OrdinalIgnoreCase))
                throw new BackupException(Lang.T("tempdb cannot be backed up.",
                    "Baza tempdb se ne može backupirati."));

            // The reported State tells the user why the database cannot be backed up.
            if (!info.IsOnline)
                throw new BackupException(
                    Lang.T($"Database '{info.Name}' is not available (state: {info.State}).",
                        $"Baza '{info.Name}' nije dostupna (stanje: {info.State})."));

            result.Add(info);
        }

        return result;
    }

    internal static void EnsureLocal(ServerInfo server)
    {
        if (!server.IsLocal)
        {
            throw new BackupException(Lang.T(
                $"SQL Server '{server.ServerName}' runs on another computer ({server.MachineName}). " +
                "Only servers on this computer are supported for now.",
                $"SQL Server '{server.ServerName}' radi na drugom računalu ({server.MachineName}). " +
                "Za sada su podržani samo serveri na ovom računalu."));
        }
    }

    /// <summary>
    /// Connects to master so that opening the connection does not depend on any selected database;
    /// a SqlException becomes a BackupException naming the server.
    /// </summary>
    internal static async Task<SqlConnection> OpenAsync(SqlServerConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            // master is always safe to connect to and always exists.
            return await connection.OpenAsync(cancellationToken, "master").ConfigureAwait(false);
        }
        catch (SqlException exception)
        {
            throw new BackupException(
                Lang.T($"Cannot connect to SQL Server {connection}: {exception.Message}",
                    $"Ne mogu se spojiti na SQL Server {connection}: {exception.Message}"), exception);
        }
    }
}
