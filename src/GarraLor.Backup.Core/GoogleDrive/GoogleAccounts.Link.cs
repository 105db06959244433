using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Json;
using Google.Apis.Util.Store;
using System.Text.Json;

namespace GarraLor.Backup.Core.GoogleDrive;

// adding/linking an account, loading saved ones, configuring OAuth client.
public sealed partial class GoogleAccounts
{
    private const string ClosePage = "<html><head><meta charset=\"utf-8\"><title>GarraLor Backup</title></head>\r\n" +
                                     "<body style=\"font-family:Segoe UI,sans-serif;margin:3em\">\r\n" +
                                     "<h2>Google račun je povezan s GarraLor Backupom.</h2>\r\n" +
                                     "<p>Možeš zatvoriti ovu karticu.</p>\r\n</body></html>";

    private const string ClosePageEn = "<html><head><meta charset=\"utf-8\"><title>GarraLor Backup</title></head>\r\n" +
                                       "<body style=\"font-family:Segoe UI,sans-serif;margin:3em\">\r\n" +
                                       "<h2>Your Google account is now linked to GarraLor Backup.</h2>\r\n" +
                                       "<p>You can close this tab.</p>\r\n</body></html>";

    // Copies the OAuth file downloaded from Google Cloud Console. The client must be
    // of the "Desktop app" type.
    public void ConfigureClient(string downloadedJsonPath)
    {
        ClientSecrets secrets;
        try
        {
            // Only these exception types are turned into a readable message; any other type
            // reaches the caller unchanged.
            secrets = GoogleClientSecrets.FromFile(downloadedJsonPath).Secrets;
        }
        catch (Exception error) when (error is IOException or Newtonsoft.Json.JsonException or InvalidOperationException or ArgumentException)
        {
            throw new BackupException(Lang.T(
                $"'{downloadedJsonPath}' is not a valid OAuth file from Google Cloud Console: {error.Message}",
                $"'{downloadedJsonPath}' nije ispravna OAuth datoteka iz Google Cloud Consolea: {error.Message}"), error);
        }
        // A file that parses but has no client id is rejected before the copy, so it never
        // replaces a client that was already configured.
        if (string.IsNullOrEmpty(secrets?.ClientId))
            throw new BackupException(Lang.T("The file has no OAuth client. The client must be of type \"Desktop app\".",
                                             "U datoteci nema OAuth klijenta. Klijent mora biti tipa \"Desktop app\"."));

        Directory.CreateDirectory(Root);
        // Overwrites the client already configured; every later sign-in and connection uses the
        // new one.
        File.Copy(downloadedJsonPath, ClientSecretFile, overwrite: true);
    }

    public IReadOnlyList<GoogleAccount> List()
    {
        // No accounts file means no linked accounts. A JSON null also gives an empty list.
        if (!File.Exists(AccountsFile)) return Array.Empty<GoogleAccount>();
        using var file = File.OpenRead(AccountsFile);
        return JsonSerializer.Deserialize<List<GoogleAccount>>(file, JsonOptions) ?? new List<GoogleAccount>();
    }

    public GoogleAccount? Find(string emailOrId)
        => List().FirstOrDefault(a => string.Equals(a.Email, emailOrId, StringComparison.OrdinalIgnoreCase)
                                      || a.Id == emailOrId);

    // Example: `Require("missing@example.com")`
    //     -> throws BackupException("Google account 'missing@example.com' is not linked. Link it with: fmbackup drive add")
    public GoogleAccount Require(string emailOrId)
        => Find(emailOrId) ?? throw new BackupException(Lang.T(
            $"Google account '{emailOrId}' is not linked. Link it with: fmbackup drive add",
            $"Google račun '{emailOrId}' nije povezan. Poveži ga s: fmbackup drive add"));

    // `drive add`. Opens the browser, the user picks a Google account, agrees to the
    // scopes, and we store its encrypted token. Linking the same account twice
    // replaces the token, so a lost connection requires just re-adding it.
    //
    // Example: `var added = await accounts.LinkAsync(cancellationToken);`
    //     -> browser opens; added.Email is the account the user picked
    public async Task<GoogleAccount> LinkAsync(CancellationToken cancellationToken)
    {
        var config = LoadClientSecrets();
        // The new id is created before sign-in, and the token goes into that id's own folder.
        var id = Guid.NewGuid().ToString("N");
        var store = new ProtectedFileDataStore(TokenFolder(id));

        UserCredential credential;
        try
        {
            credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                config, Scopes, TokenUser, cancellationToken, store,
                new LocalServerCodeReceiver(Lang.T(ClosePageEn, ClosePage))).ConfigureAwait(false);
        }
        catch (TokenResponseException error)
        {
            // A failed sign-in removes the token folder for the new id, so no half-linked token
            // remains.
            DeleteTokens(id);
            throw new BackupException(Lang.T(
                $"Google sign-in failed: {error.Error?.ErrorDescription ?? error.Message}",
                $"Google prijava nije uspjela: {error.Error?.ErrorDescription ?? error.Message}"), error);
        }

        // The email reported by Google, not anything the user typed, decides which account this
        // is.
        var (email, displayName) = await new GoogleDriveApi(credential).GetAccountAsync(cancellationToken).ConfigureAwait(false);

        var accounts = List().ToList();
        // Relinking an email drops the old entry and its tokens; the account keeps the new id from
        // this sign-in.
        var existing = accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            accounts.Remove(existing);
            DeleteTokens(existing.Id); // its token may just be expired
        }

        var account = new GoogleAccount(id, email, displayName, DateTime.UtcNow);
        accounts.Add(account);
        // The account list is written only after sign-in and the account lookup both succeeded.
        Save(accounts);
        return account;
    }

    // Uses the stored token; it is refreshed silently when the API is called. Without a
    // stored token the account has to be linked again.
    //
    // Example: `var api = await accounts.ConnectAsync(account, cancellationToken);`
    //     -> api.ListZipsAsync() lists only that account's zips
    public async Task<IDriveApi> ConnectAsync(GoogleAccount account, CancellationToken cancellationToken = default)
    {
        var store = new ProtectedFileDataStore(TokenFolder(account.Id));
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = LoadClientSecrets(),
            Scopes = Scopes,
            DataStore = store,
        });
        // A null token means nothing is stored for this id. The user is told to link again instead
        // of getting an API error later.
        var token = await flow.LoadTokenAsync(TokenUser, cancellationToken).ConfigureAwait(false)
                    ?? throw new BackupException(Lang.T(
                        $"Google account {account.Email} needs to be linked again (fmbackup drive add).",
                        $"Google račun {account.Email} treba ponovno povezati (fmbackup drive add)."));

        return new GoogleDriveApi(new UserCredential(flow, TokenUser, token));
    }

    public async Task<IReadOnlyList<(GoogleAccount account, IDriveApi api)>> ConnectAllAsync(
        CancellationToken cancellationToken = default)
    {
        var result = new List<(GoogleAccount, IDriveApi)>();
        // Accounts connect one at a time; the first failure stops the whole list.
        foreach (var account in List())
            result.Add((account, await ConnectAsync(account, cancellationToken).ConfigureAwait(false)));
        return result;
    }
}
