/*
 * Wraps the Google Drive v3 client behind IDriveApi. It resolves or creates an app-marked folder
 * path, uploads and downloads zip files in 8 MiB chunks, pages through zip listings, fetches or
 * trashes single files, and maps each Drive file object to a DriveFile record. Every call goes
 * through the one DriveService built from the OAuth credential in the constructor. Callers first
 * get a folder id from EnsureFolderPathAsync and then pass it to UploadAsync and ListZipsAsync.
 * Upload and download failures that the client reports as a status are turned into
 * BackupException, with both message texts passed to Lang.T.
 */
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;

namespace GarraLor.Backup.Core.GoogleDrive;

/// <summary>
/// The real <see cref="IDriveApi"/>, over Google.Apis.Drive.v3. Everything
/// Drive-shaped in the app stops at this class. Uses resumable uploads and
/// chunked downloads, so large backups cope with flaky connections.
/// </summary>
internal sealed class GoogleDriveApi : IDriveApi
{
    internal const string FolderMimeType = "application/vnd.google-apps.folder";
    /// <summary>
    /// AppProperties key used as the app marker. Folders created here get the value "folder", and
    /// GoogleDriveDestination tags uploaded backups with "backup".
    /// </summary>
    internal const string AppMarkerKey = "fmbackup";
    /// <summary>
    /// Partial-response field list that limits the reply to what Map reads. Any field not listed
    /// comes back null, and Map supplies a default for it.
    /// </summary>
    private const string FileFields = "id,name,size,createdTime,ownedByMe,parents,owners(emailAddress,displayName)";

    private readonly DriveService _service;

    public GoogleDriveApi(UserCredential credential)
    {
        _service = new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "GarraLor Backup"
        });
    }

    public async Task<(string Email, string DisplayName)> GetAccountAsync(CancellationToken cancellationToken)
    {
        var request = _service.About.Get();
        // Asks only for the signed-in user's email and display name, so About returns nothing
        // else.
        request.Fields = "user(emailAddress,displayName)";
        var about = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return (about.User.EmailAddress, about.User.DisplayName);
    }

    /// <remarks>
    /// Only folders this app created are adopted (AppProperties are visible to
    /// this OAuth client only). Without that rule a pre-existing folder with a
    /// common name would silently become the parent of new backups, and if its
    /// owner later moved it into the trash, uploads would start failing with
    /// <c>parentNotWritable</c>. A user folder with the same path is left
    /// untouched and a new one is created next to it.
    /// </remarks>
    public async Task<string> EnsureFolderPathAsync(string path, CancellationToken cancellationToken)
    {
        // "root" is Drive's alias for the top of My Drive. A path with no segments returns "root"
        // itself.
        var parent = "root";
        // Example: " A / /B " yields the segments "A" and "B". "A" is looked up under root, and
        // "B" is looked up under A's id.
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var query = _service.Files.List();
            // The query matches only non-trashed folders directly under the current parent that
            // carry the marker, so a user's own folder with the same name never matches. The name
            // is escaped because it sits inside a single-quoted query literal.
            query.Q = $"mimeType = '{FolderMimeType}' and name = '{Escape(name)}' and '{parent}' in parents and trashed = false " +
                      $"and appProperties has {{ key='{AppMarkerKey}' and value='folder' }}";
            query.Fields = "files(id)";
            query.Spaces = "drive";
            var found = await query.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            if (found.Files.Count > 0)
            {
                // If several marked folders match, the first one returned is used and the walk
                // continues from it.
                parent = found.Files[0].Id;
                continue;
            }
            // The new folder gets the marker so that the query above finds it on later runs
            // instead of creating another.
            var folder = new Google.Apis.Drive.v3.Data.File
            {
                Name = name,
                MimeType = FolderMimeType,
                Parents = new List<string> { parent },
                AppProperties = new Dictionary<string, string> { [AppMarkerKey] = "folder" }
            };
            var create = _service.Files.Create(folder);
            create.Fields = "id";
            var created = await create.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            parent = created.Id;
        }
        return parent;
    }

    public async Task<DriveFile> UploadAsync(
        string folderId,
        string localPath,
        string fileName,
        IReadOnlyDictionary<string, string> appProperties,
        Action<long>? onBytesSent,
        CancellationToken cancellationToken)
    {
        var metadata = new Google.Apis.Drive.v3.Data.File
        {
            Name = fileName,
            Parents = new List<string> { folderId },
            Description = "GarraLor Backup",
            AppProperties = appProperties.ToDictionary(p => p.Key, p => p.Value)
        };

        // Opens the zip read-only with a 1 MiB buffer and FileShare.Read, so other readers can
        // still open it during the upload. The stream lives until the method returns.
        await using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, useAsync: true);
        var request = _service.Files.Create(metadata, stream, "application/zip");
        request.Fields = FileFields;
        request.SupportsAllDrives = true;
        request.ChunkSize = 8 * 1024 * 1024; // 8 MiB
        // BytesSent is cumulative, so the callback receives a running total rather than a
        // per-chunk amount.
        request.ProgressChanged += p => onBytesSent?.Invoke(p.BytesSent);

        var result = await request.UploadAsync(cancellationToken).ConfigureAwait(false);
        // A failed upload comes back as a status rather than an exception, so it has to be checked
        // here. The client's own exception, which may be null, is kept as the inner exception.
        if (result.Status != UploadStatus.Completed)
        {
            throw new BackupException(Lang.T(
                "Upload to Google Drive failed: " + result.Exception?.Message,
                "Upload na Google Drive nije uspio: " + result.Exception?.Message), result.Exception);
        }
        // After a completed upload, ResponseBody holds the created file with the FileFields
        // fields.
        return Map(request.ResponseBody);
    }

    public async Task<IReadOnlyList<DriveFile>> ListZipsAsync(string? folderId, CancellationToken cancellationToken)
    {
        var result = new List<DriveFile>();
        string? pageToken = null;
        do
        {
            var request = _service.Files.List();
            request.Q = "mimeType = 'application/zip' and trashed = false"
                        + (folderId == null ? string.Empty : " and '" + folderId + "' in parents");
            request.Fields = "nextPageToken, files(id,name,size,createdTime,ownedByMe,parents,owners(emailAddress,displayName))";
            // Default 100 would silently drop older backups once an account
            // has 100+ zips in the folder.
            request.PageSize = 1000;
            // Pages are fetched until Drive stops returning a nextPageToken.
            request.PageToken = pageToken;
            request.Spaces = "drive";
            request.Corpora = "user";
            request.SupportsAllDrives = true;
            request.IncludeItemsFromAllDrives = true;
            var response = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            result.AddRange(response.Files.Select(Map));
            pageToken = response.NextPageToken;
        } while (pageToken != null);
        return result;
    }

    public async Task<DriveFile?> GetFileAsync(string fileId, CancellationToken cancellationToken)
    {
        try
        {
            var request = _service.Files.Get(fileId);
            request.Fields = FileFields;
            request.SupportsAllDrives = true;
            var file = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            return Map(file);
        }
        catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task TrashAsync(string fileId, CancellationToken cancellationToken)
    {
        // Updating with only Trashed set moves the file to the trash rather than deleting it
        // permanently.
        var request = _service.Files.Update(new Google.Apis.Drive.v3.Data.File { Trashed = true }, fileId);
        request.SupportsAllDrives = true;
        await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadAsync(string fileId, Stream target, Action<long>? onBytesReceived, CancellationToken cancellationToken)
    {
        var request = _service.Files.Get(fileId);
        request.SupportsAllDrives = true;
        request.MediaDownloader.ChunkSize = 8 * 1024 * 1024;
        request.MediaDownloader.ProgressChanged += p => onBytesReceived?.Invoke(p.BytesDownloaded);
        // Bytes are written into the caller's stream, which is neither rewound nor closed here.
        var progress = await request.DownloadAsync(target, cancellationToken).ConfigureAwait(false);
        if (progress.Status != Google.Apis.Download.DownloadStatus.Completed)
        {
            throw new BackupException(Lang.T(
                "Download from Google Drive failed: " + progress.Exception?.Message,
                "Preuzimanje s Google Drivea nije uspjelo: " + progress.Exception?.Message), progress.Exception);
        }
    }

    /// <summary>
    /// Missing values get defaults: size 0, created time DateTime.MinValue, owner fields from the
    /// first owner or null, OwnedByMe false, and an empty parent list.
    /// </summary>
    private static DriveFile Map(Google.Apis.Drive.v3.Data.File file) => new(
        file.Id,
        file.Name,
        file.Size ?? 0,
        file.CreatedTimeDateTimeOffset?.UtcDateTime ?? DateTime.MinValue,
        file.Owners?.FirstOrDefault()?.EmailAddress,
        file.Owners?.FirstOrDefault()?.DisplayName,
        file.OwnedByMe ?? false,
        file.Parents?.ToList() ?? new List<string>());

    /// <summary>
    /// Backslashes are doubled first. If quotes were escaped first, the backslash added before each
    /// quote would then be doubled. Example: O'Brien becomes O\'Brien.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal)
                                                        .Replace("'", "\\'", StringComparison.Ordinal);
}
