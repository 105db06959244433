namespace GarraLor.Backup.Core.GoogleDrive;

// One linked Google account. Kept in a file beside the encrypted token because there
// is no reason to query the Google account itself just to display a settings page.
public sealed record GoogleAccount(string Id, string Email, string DisplayName, DateTime AddedUtc);
