/*
 * Each instance owns a unique directory under the system temp path. File builds paths inside it,
 * optionally writing content, and Dispose deletes the whole tree.
 */
namespace GarraLor.Backup.Tests;

/// <summary>A fresh folder for one test, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The N-format GUID keeps folders from separate tests apart.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garralor-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// With null content, only the path is returned and nothing is created.
    /// </summary>
    public string File(string name, string? content = null)
    {
        var path = System.IO.Path.Combine(Path, name);
        if (content != null)
            System.IO.File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
