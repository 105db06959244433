using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Json;
using Google.Apis.Util.Store;
using System.Text.Json;

namespace GarraLor.Backup.Core.GoogleDrive;

// Google accounts linked to the service for connecting GarraLor Backup to Google
// Drive. Tokens and account records live under DataRoot\google, refresh tokens are
// stored encrypted by SecretProtector.
//
// drive.file - only files this service creates. Enough for uploads / listing its backups.
// drive.readonly - all files visible to the account, including shared folders.
//     Needed for restores/cleanup because backups may live in somebody else's folder.
//
// Example: `new GoogleAccounts("<data>/google")`
//     -> `<data>/google/` with client_secret.json, accounts.json and tokens/<id>/
public sealed partial class GoogleAccounts
{
    public static readonly string[] Scopes =
    {
        DriveService.Scope.DriveFile,      // files this service creates
        DriveService.Scope.DriveReadonly,  // visibility of files/folders shared from other accounts
    };

    // Client (OAuth 2.0 Client ID) shipped inside the installer, beside
    // the program. A project configured on every PC - set it up once, and every novice installs
    // on their PC and just doesn't know anything about the Google part.
    // After running `fmbackup drive setup --client-file *.json` on that PC, that file wins.
    public const string BundledClientFileName = "google-oauth-client.json";

    /// <summary>
    /// Either argument may be null. Root then falls back to DataRoot\google, and the bundled client
    /// file to the program folder.
    /// </summary>
    public GoogleAccounts(string? root = null, string? bundledClientFile = null)
    {
        Root = root ?? Path.Combine(AppPaths.DataRoot, "google");
        BundledClientFile = bundledClientFile ?? Path.Combine(AppContext.BaseDirectory, BundledClientFileName);
    }

    // Example: `C:/Backups/GarraLor/google`
    public string Root { get; }

    /// <summary>
    /// Written by `drive setup`. As soon as this file exists it replaces the bundled client, with
    /// no check on its contents.
    /// </summary>
    public string ClientSecretFile => Path.Combine(Root, "client_secret.json");

    // Sits next to the binaries, so it works in a read-only install folder.
    public string BundledClientFile { get; }

    // Each account has its own token folder, so one fixed user key is enough.
    private const string TokenUser = "user";

    /// <summary>
    /// Only checks that a file exists. The contents are first read when the secrets are loaded, so
    /// a malformed file fails there.
    /// </summary>
    public bool IsClientConfigured => File.Exists(ClientSecretFile) || File.Exists(BundledClientFile);

    // What the service will use: one configured with `drive setup` wins over the bundled one.
    public string ActiveClientFile => File.Exists(ClientSecretFile) ? ClientSecretFile : BundledClientFile;
}
