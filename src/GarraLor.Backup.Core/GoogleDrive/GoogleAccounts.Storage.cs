/*
 * Removes linked accounts and manages the on-disk layout under Root: accounts.json holds the whole
 * account list, and each account's tokens live in their own folder under tokens. Saving rewrites
 * the full list, and removal drops the record before deleting that account's token folder.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using System.Text.Json;

namespace GarraLor.Backup.Core.GoogleDrive;

// removal (and accounts.json) + private storage (tokens, Google accounts).
public sealed partial class GoogleAccounts
{
    public bool Remove(string emailOrId)
    {
        var accounts = List().ToList();
        // The email match ignores case and the id must match exactly; only the first match is
        // removed.
        var account = accounts.FirstOrDefault(a => string.Equals(a.Email, emailOrId, StringComparison.OrdinalIgnoreCase)
                                                   || a.Id == emailOrId);
        if (account is null) return false;

        accounts.Remove(account);
        Save(accounts);
        // This runs after Save, so the record is already gone even if deleting the folder throws.
        DeleteTokens(account.Id);
        return true;
    }

    private ClientSecrets LoadClientSecrets()
    {
        if (!IsClientConfigured)
            throw new BackupException(Lang.T(
                "Google Drive is not set up yet. First: fmbackup drive setup --client-file <json from Google Cloud Console>",
                "Google Drive još nije postavljen. Prvo: fmbackup drive setup --client-file <json iz Google Cloud Consolea>"));

        return GoogleClientSecrets.FromFile(ActiveClientFile).Secrets;
    }

    private string AccountsFile => Path.Combine(Root, "accounts.json");

    private void Save(List<GoogleAccount> accounts)
    {
        Directory.CreateDirectory(Root);
        // Writing a temp file and then moving it over accounts.json keeps the previous list intact
        // if the write fails partway.
        var tempPath = AccountsFile + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(accounts, JsonOptions));
        File.Move(tempPath, AccountsFile, overwrite: true);
    }

    // One folder per account
    private string TokenFolder(string accountId) => Path.Combine(Root, "tokens", accountId);

    private void DeleteTokens(string accountId)
    {
        if (Directory.Exists(TokenFolder(accountId))) Directory.Delete(TokenFolder(accountId), true);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
