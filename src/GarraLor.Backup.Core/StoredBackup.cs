namespace GarraLor.Backup.Core;

/// <summary>
/// Backup file that already exists on a destination. Id is a string only because it is a local path
/// for a folder and a file ID for Drive; otherwise it has nothing to do with a database id. All that
/// retention requires is in the file name, so listing does not need to open the files.
/// </summary>
public sealed record StoredBackup(string Id, string FileName, string Prefix, DateTime Timestamp, int Sequence, long SizeBytes)
{
    /// <summary>Returns null for a file that is not in the backup set (so it must not be touched either).</summary>
    public static StoredBackup? FromFileName(string id, string fileName, long sizeBytes)
        => BackupNaming.TryParse(fileName, out var prefix, out var timestamp, out var sequence)
            ? new StoredBackup(id, fileName, prefix, timestamp, sequence, sizeBytes)
            : null;
}
