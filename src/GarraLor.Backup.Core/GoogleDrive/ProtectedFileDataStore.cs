/*
 * Implements the Google library's token store as one file per type and key inside a single folder.
 * Each value is serialized to JSON and passed through SecretProtector before it is written and
 * after it is read.
 */
using Google.Apis.Json;
using Google.Apis.Util.Store;

namespace GarraLor.Backup.Core.GoogleDrive;

// Remembers one user at a time (the one granted the token), which is what the Windows
// service needs. Each value is encrypted where it is stored.
internal sealed class ProtectedFileDataStore : IDataStore
{
    private string folder;
    public ProtectedFileDataStore(string folder) => this.folder = folder;

    /// <summary>
    /// Before sanitizing, a TokenResponse stored under the key "user" is named
    /// "TokenResponse-user", and the file gets a .dat extension.
    /// </summary>
    private string PathFor<T>(string key)
        => Path.Combine(folder, BackupNaming.SanitizeFileName(typeof(T).Name + "-" + key, "token") + ".dat");

    public Task StoreAsync<T>(string key, T value)
    {
        Directory.CreateDirectory(folder);
        var json = NewtonsoftJsonSerializer.Instance.Serialize(value);
        File.WriteAllText(PathFor<T>(key), SecretProtector.Protect(json));
        return Task.CompletedTask;
    }

    public Task<T?> GetAsync<T>(string key)
    {
        var path = PathFor<T>(key);
        // A missing file yields default, which is null for reference types, rather than an error.
        if (!File.Exists(path)) return Task.FromResult<T?>(default);

        var json = SecretProtector.Unprotect(File.ReadAllText(path));
        return Task.FromResult(NewtonsoftJsonSerializer.Instance.Deserialize<T>(json));
    }

    public Task DeleteAsync<T>(string key)
    {
        File.Delete(PathFor<T>(key));
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        // Deleting the whole folder clears every value this store wrote.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}
