/*
 * Runs one backup job end to end: it takes a per-job lock, asks `SqlBackupEngine` to write
 * archives into a fresh staging folder, uploads each archive to every configured destination and
 * then applies that destination's retention rule. `RunAsync` guards the lock and hands off to
 * `RunCoreAsync`. `RunCoreAsync` calls `StoreAsync` once per destination, and `StoreAsync` calls
 * `UploadWithRetryAsync` per archive, with `IsTransient` deciding which failures are retried. The
 * staging folder is deleted on every exit path, and expected failures become a `JobRunResult` or
 * `DestinationResult` instead of an exception.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace GarraLor.Backup.Core;

/// <summary>
/// Izvođenje jednog posla: backup, spremanje na sva odredišta, pa
/// zadržavanje.
/// </summary>
public sealed class BackupJobRunner
{
    private readonly Func<DestinationConfig, IBackupDestination> _destinationFactory;
    private readonly FileLog? _log;
    private readonly string _stagingRoot;

    /// <summary>
    /// Razmaci između ponovnih pokušaja prijenosa kod prolaznih grešaka.
    /// </summary>
    public IReadOnlyList<TimeSpan> UploadRetryDelays { get; init; } = new[]
    {
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
    };

    /// <summary>Radna mapa koja se predaje motoru backupa.</summary>
    private readonly string? _workRoot;

    public BackupJobRunner(FileLog? log = null,
        Func<DestinationConfig, IBackupDestination>? destinationFactory = null,
        string? stagingRoot = null,
        string? workRoot = null)
    {
        _log = log;
        // Destinations are built only through this delegate, so any factory passed in replaces
        // `CreateDestination` for every destination of every job.
        _destinationFactory = destinationFactory ?? CreateDestination;
        // Mapa u koju se privremeno piše kopija prije nego li se prenese.
        _stagingRoot = stagingRoot ?? AppPaths.StagingRoot;
        _workRoot = workRoot;
    }

    /// <summary>Izrađuje odredište prema njegovim postavkama (zadana tvornica odredišta).</summary>
    public static IBackupDestination CreateDestination(DestinationConfig config) => config.Type switch
    {
        DestinationConfig.LocalFolderType => new LocalFolderDestination(config.Path),
        DestinationConfig.GoogleDriveType => new GoogleDrive.GoogleDriveDestination(
            config.Account, config.Path, new GoogleDrive.GoogleAccounts()),
        _ => throw new BackupException(Lang.T($"Unknown destination type '{config.Type}'.", $"Nepoznata vrsta odredišta '{config.Type}'.")),
    };

    /// <summary>
    /// Napravi kopiju i pošalji je na sva odredišta posla. Ako se isti posao
    /// već izvodi, ovo izvođenje se preskače.
    /// </summary>
    public async Task<JobRunResult> RunAsync(BackupJob job,
        IProgress<ProgressInfo>? progress = null, CancellationToken cancellationToken = default)
    {
        // Isti posao ne smije se izvoditi dvaput istodobno.
        using var jobLock = JobMutex.Create(job.Id);
        // `WaitOne(0)` does not block: if the lock for this job id is already held, the run
        // returns a failed result at once with zero duration and no destinations.
        if (!jobLock.WaitOne(0))
        {
            _log?.Write(Lang.T($"[{job.Name}] Skipped: the job is already running", $"[{job.Name}] Preskočeno: posao se već izvodi"));
            return new JobRunResult(job.Name, false, null, Array.Empty<DestinationResult>(),
                Lang.T("The job is already running.", "Posao se već izvodi."), TimeSpan.Zero);
        }

        try
        {
            return await RunCoreAsync(job, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Release is reached only after the lock was acquired, because the early return above
            // happens before this try block.
            jobLock.Release();
        }
    }

    private async Task<JobRunResult> RunCoreAsync(BackupJob job,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        _log?.Write(Lang.T($"[{job.Name}] Backup started", $"[{job.Name}] Početak backupa"));

        var outputFolder = Path.Combine(
            _stagingRoot, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        BackupResult backup;
        try
        {
            job.Validate();
            var connection = job.CreateConnection();
            // With `AllDatabases`, the list comes from the server at run time and leaves out
            // system databases and any that are not online. Otherwise the job's fixed list is used
            // as is.
            var wanted = job.AllDatabases
                ? (await SqlServerInspector.ListDatabasesAsync(connection, cancellationToken).ConfigureAwait(false))
                    .Where(d => !d.IsSystem && d.IsOnline).Select(d => d.Name).ToList()
                : job.Databases;

            var request = new BackupRequest
            {
                Connection = connection,
                Databases = wanted,
                OutputFolder = outputFolder,
                JobName = job.Name,
                ZipPerDatabase = job.ZipPerDatabase,
                Verify = job.Verify,
                WorkRoot = _workRoot,
            };
            backup = await new SqlBackupEngine()
                .RunAsync(request, progress, cancellationToken).ConfigureAwait(false);

            _log?.Write(Lang.T($"[{job.Name}] Backup made: " + string.Join(", ", backup.Databases.Select(d => d.Name)), $"[{job.Name}] Backup napravljen: " + string.Join(", ", backup.Databases.Select(d => d.Name))));
        }
        catch (Exception ex) when (ex is BackupException or SqlException)
        {
            // A failed backup leaves no partial archives behind. Known backup and SQL errors
            // become a failed result with no destinations, and no upload is attempted.
            TryDeleteFolder(outputFolder);
            _log?.Write(Lang.T($"[{job.Name}] ERROR: {ex.Message}", $"[{job.Name}] GREŠKA: {ex.Message}"));
            return new JobRunResult(job.Name, false, null, Array.Empty<DestinationResult>(), ex.Message, watch.Elapsed);
        }
        catch
        {
            // Otkazano ili druga greška: ni tada ne ostaju napola gotove kopije.
            TryDeleteFolder(outputFolder);
            // Cancellation and unexpected errors still propagate to the caller after the staging
            // folder is removed.
            throw;
        }

        // The finally block below removes the staging folder only after every destination has been
        // processed, because the uploads read archives from it.
        try
        {
            // Prefiksi imena ovih arhiva: zadržavanje briše samo backupe s
            // istim prefiksima.
            var prefixes = backup.ArchivePaths.Select(p =>
                    BackupNaming.TryParse(p, out var prefix, out _) ? prefix : null)
                .OfType<string>().ToList();

            var results = new List<DestinationResult>();
            // Destinations are handled one after another in configuration order. `StoreAsync`
            // turns known errors into a failed `DestinationResult`, so one broken destination does
            // not stop the next.
            foreach (var destination in job.Destinations)
            {
                results.Add(await StoreAsync(job, destination, backup.ArchivePaths, prefixes, progress, cancellationToken).ConfigureAwait(false));
            }

            // `All` on an empty list is true, so a job with no destinations reports success.
            var success = results.All(r => r.Success);

            _log?.Write($"[{job.Name}] {(success ? Lang.T("Backup finished", "Backup završen") : Lang.T("Backup finished with errors", "Backup završen s greškama"))} ({watch.Elapsed:mm\\:ss})");
            return new JobRunResult(job.Name, success, backup, results,
                success ? null : Lang.T("Saving to some destinations failed.", "Spremanje na neka odredišta nije uspjelo."), watch.Elapsed);
        }
        finally
        {
            TryDeleteFolder(outputFolder);
        }
    }

    /// <summary>
    /// Šalje kopije na jedno odredište: prijenos, zatim brisanje starih
    /// backupa na tom odredištu prema pravilu zadržavanja.
    /// </summary>
    private async Task<DestinationResult> StoreAsync(BackupJob job, DestinationConfig config,
        IReadOnlyList<string> archives, IReadOnlyList<string> prefixes,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        var stored = new List<StoredBackup>();
        var deleted = new List<string>();
        // This starting name is what the error result shows if the factory itself throws before
        // `DisplayName` is known.
        var name = config.ToString();
        try
        {
            var destination = _destinationFactory(config);
            name = destination.DisplayName;
            foreach (var archive in archives)
            {
                var saved = await UploadWithRetryAsync(job, destination, archive, progress, cancellationToken).ConfigureAwait(false);
                stored.Add(saved);
                _log?.Write(Lang.T($"[{job.Name}] Saved: {destination.DisplayName} -> {saved.FileName}", $"[{job.Name}] Spremljeno: {destination.DisplayName} -> {saved.FileName}"));
            }

            var policy = config.Retention;
            // Retention runs only after every archive for this destination was uploaded. Any
            // upload exception jumps to the catch, so a failed upload never leads to deleting old
            // backups.
            if (policy.Mode != RetentionMode.KeepAll)
            {
                progress?.Report(new ProgressInfo(ProgressStage.Retention, Lang.T($"Removing old backups ({policy.Describe()})", $"Brisanje starih backupa ({policy.Describe()})"), null));
                var existing = await destination.ListAsync(cancellationToken).ConfigureAwait(false);

                // The planner receives the destination's current listing, the archive-name
                // prefixes from this run, the policy, the local time and the ids of the archives
                // just stored.
                var toDelete = RetentionPlanner.SelectForDeletion(
                    existing, prefixes, policy, DateTime.Now,
                    stored.Select(x => x.Id).ToList());

                foreach (var old in toDelete)
                {
                    // Deletions happen one at a time. If one fails, the catch still reports the
                    // names already deleted.
                    await destination.DeleteAsync(old, cancellationToken).ConfigureAwait(false);
                    deleted.Add(old.FileName);
                    _log?.Write(Lang.T($"[{job.Name}] Old backup removed: {destination.DisplayName} -> {old.FileName}", $"[{job.Name}] Obrisan stari backup: {destination.DisplayName} -> {old.FileName}"));
                }
            }

            return new DestinationResult(name, true, stored.Select(s => s.FileName).ToList(), deleted, null);
        }
        // Samo poznate greške; ostale se propuštaju dalje.
        catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException
            or Google.GoogleApiException or HttpRequestException or Google.Apis.Auth.OAuth2.Responses.TokenResponseException)
        {
            _log?.Write(Lang.T($"[{job.Name}] ERROR ({name}): {ex.Message}", $"[{job.Name}] GREŠKA ({name}): {ex.Message}"));
            // The partial lists are kept, so a failed result still shows which archives were
            // uploaded and which old backups were removed before the error.
            return new DestinationResult(name, false, stored.Select(s => s.FileName).ToList(), deleted, ex.Message);
        }
    }

    /// <summary>
    /// Prijenos jedne arhive s ponovnim pokušajima kod prolaznih grešaka
    /// (mreža, preopterećenost ili kvota kod Googlea). Trajne greške
    /// prosljeđuju se odmah.
    /// </summary>
    private async Task<StoredBackup> UploadWithRetryAsync(BackupJob job,
        IBackupDestination destination, string archive,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // The loop ends only by returning an upload or by an exception the filter rejects. With
        // the three default delays, an upload that keeps failing transiently gets four attempts,
        // waiting 30 s, 2 min and 5 min in between; the fourth failure has attempt 3, which is not
        // less than 3, so it propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await destination.UploadAsync(archive, progress, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < UploadRetryDelays.Count
                && IsTransient(ex, destination))
            {
                var delay = UploadRetryDelays[attempt];
                _log?.Write(Lang.T($"[{job.Name}] Saving to {destination.DisplayName} failed ({ex.Message}); retrying in {delay.TotalSeconds:0} s", $"[{job.Name}] Spremanje na {destination.DisplayName} nije uspjelo ({ex.Message}); novi pokušaj za {delay.TotalSeconds:0} s"));
                // Cancelling during the wait ends the delay with an exception that is not retried.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Je li greška prolazna — pa ima smisla čekati pa poslati opet.</summary>
    internal static bool IsTransient(Exception ex, IBackupDestination destination)
    {
        // For example, a Google 503 or 429 is retried, but a 403 is not. An `IOException` counts
        // as transient only when the destination folder starts with `\\`, such as a network share,
        // not a drive path like `D:\`. A `BackupException` is judged by its inner exception,
        // recursively.
        return ex switch
        {
            // Mrežne greške i istek vremena smatraju se prolaznima.
            HttpRequestException or TimeoutException => true,
            // Google: 5xx (preopterećenost) i 429 (kvota).
            Google.GoogleApiException gae => (int)gae.HttpStatusCode >= 500
                || gae.HttpStatusCode == System.Net.HttpStatusCode.TooManyRequests,
            // Mrežna mapa (UNC) može privremeno nestati; na lokalnom disku
            // greška se smatra trajnom.
            IOException when destination is LocalFolderDestination { Folder: { } f }
                && f.StartsWith(@"\\", StringComparison.Ordinal) => true,
            BackupException { InnerException: { } inner } => IsTransient(inner, destination),
            _ => false,
        };
    }

    private static void TryDeleteFolder(string path)
    {
        try
        {
            // Deletion is recursive. Any IO or access error is swallowed, because a leftover
            // staging folder does not change the job result.
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Privremena mapa ostaje; to ne sprječava posao.
        }
    }
}
