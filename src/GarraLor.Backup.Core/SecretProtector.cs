using System.Security.Cryptography;

namespace GarraLor.Backup.Core;

/// <summary>
/// DPAPI protection of the saved SQL Server password. LocalMachine scope, therefore decryptable also
/// by the SYSTEM account that will run backups, and tied to one specific computer.
///
/// User secrets would be decryptable only to the same Windows user. LocalMachine avoids that and is
/// the right trade-off here: the secret is protected against reading on disk (plain text backup, copying
/// a disk and profile), not against a process running on the same machine.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// These bytes must never change: any other value makes every saved password unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "GarraLor Backup v1"u8.ToArray();

    public static string Protect(string secret)
        => Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine));

    public static string Unprotect(string protectedSecret)
    {
        try
        {
            // Text that is not Base64, or was protected on another machine or with other entropy,
            // fails here. Both failures become a single message asking for the password again.
            return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            throw new BackupException(
                Lang.T("The saved password cannot be read (the job may have been copied from another computer). Enter it again.", "Spremljena lozinka se ne može pročitati (posao je možda kopiran s drugog računala). Upiši je ponovno."), ex);
        }
    }
}
