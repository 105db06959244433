using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GarraLor.Backup.Core.GoogleDrive
{
    /// <summary>The Drive operations the destination needs — a seam so it can be tested without Google.</summary>
    public interface IDriveApi
    {
        /// <summary>Who is connected — used by the "connected as …" line and the re-linking check.</summary>
        Task<(string Email, string DisplayName)> GetAccountAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Returns the folder at <paramref name="path"/> under My Drive, creating missing levels.
        /// Slash-separated; an empty path is My Drive itself. The backup zips never leave this folder.
        /// </summary>
        Task<string> EnsureFolderPathAsync(string path, CancellationToken cancellationToken);

        /// <param name="onBytesSent">Confirmed bytes going up — drives the upload bar.</param>
        Task<DriveFile> UploadAsync(string folderId, string localPath, string fileName,
            IReadOnlyDictionary<string, string> appProperties, Action<long> onBytesSent, CancellationToken cancellationToken);

        /// <summary>Every backup zip in the folder — only ours, found via the tag they carry.</summary>
        Task<IReadOnlyList<DriveFile>> ListZipsAsync(string folderId, CancellationToken cancellationToken);

        /// <summary>Existence check only — metadata, nothing downloaded. "File has been deleted" lands here.</summary>
        Task<DriveFile> GetFileAsync(string fileId, CancellationToken cancellationToken);

        /// <summary>To the recycle bin, recoverable for 30 days at drive.google.com/drive/trash.</summary>
        Task TrashAsync(string fileId, CancellationToken cancellationToken);

        /// <param name="onBytesReceived">Confirmed bytes coming down — drives the download bar.</param>
        Task DownloadAsync(string fileId, Stream target, Action<long> onBytesReceived, CancellationToken cancellationToken);
    }
}
