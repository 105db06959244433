/*
 * Keeps Drive files in memory: metadata in a list, content by id, and the trash as a list of ids.
 * Every file sits in one folder, whatever path is asked for, and the account is always the same
 * fixed one.
 */
using GarraLor.Backup.Core.GoogleDrive;

namespace GarraLor.Backup.Tests;

/// <summary>Drive in memory, behind the IDriveApi seam: one backup folder per account.</summary>
public sealed class FakeDriveApi : IDriveApi
{
    public const string FolderId = "folder";

    public List<DriveFile> Files { get; } = [];

    public Dictionary<string, string> Contents { get; } = [];

    public List<string> Trashed { get; } = [];

    public string? DownloadedInto { get; private set; }

    public DriveFile Add(string id, string name, string content = "zip", string owner = "me@example.com")
    {
        // Size is the content's length in characters; the owner serves as both email and display
        // name.
        var file = new DriveFile(id, name, content.Length, DateTime.UtcNow, owner, owner, true, [FolderId]);
        Files.Add(file);
        Contents[id] = content;
        return file;
    }

    public Task<(string Email, string DisplayName)> GetAccountAsync(CancellationToken cancellationToken) =>
        Task.FromResult(("me@example.com", "Me"));

    public Task<string> EnsureFolderPathAsync(string path, CancellationToken cancellationToken) => Task.FromResult(FolderId);

    public Task<DriveFile> UploadAsync(string folderId, string localPath, string fileName,
        IReadOnlyDictionary<string, string> appProperties, Action<long> onBytesSent, CancellationToken cancellationToken)
    {
        var content = File.ReadAllText(localPath);
        onBytesSent(content.Length);
        // Reports all bytes in one call and takes the next id from the count, so with two files
        // the new id is id2; names may repeat.
        return Task.FromResult(Add("id" + Files.Count, fileName, content));
    }

    /// <summary>
    /// Any untrashed file counts, whatever its extension, and a null folder id lists all of them.
    /// </summary>
    public Task<IReadOnlyList<DriveFile>> ListZipsAsync(string folderId, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<DriveFile>>(Files.Where(f => !Trashed.Contains(f.Id)
            && (folderId == null || f.Parents.Contains(folderId))).ToList());

    /// <summary>
    /// An unknown id gives null.
    /// </summary>
    public Task<DriveFile> GetFileAsync(string fileId, CancellationToken cancellationToken) =>
        Task.FromResult(Files.FirstOrDefault(f => f.Id == fileId)!);

    public Task TrashAsync(string fileId, CancellationToken cancellationToken)
    {
        Trashed.Add(fileId);
        return Task.CompletedTask;
    }

    public async Task DownloadAsync(string fileId, Stream target, Action<long> onBytesReceived, CancellationToken cancellationToken)
    {
        // Records the FileStream's path so tests can see the .partial name; any other stream type
        // throws on this cast.
        DownloadedInto = ((FileStream)target).Name;
        await target.WriteAsync(System.Text.Encoding.UTF8.GetBytes(Contents[fileId]), cancellationToken);
        onBytesReceived(Contents[fileId].Length);
    }
}
