namespace GarraLor.Backup.Core.GoogleDrive;

/// <summary>
/// A file as stored on Google Drive. <see cref="OwnerEmail"/> is the email of
/// the first owner.
/// </summary>
public sealed record DriveFile(
    string Id,
    string Name,
    long SizeBytes,
    DateTime CreatedUtc,
    string? OwnerEmail,
    string? OwnerName,
    bool OwnedByMe,
    IReadOnlyList<string> Parents);
