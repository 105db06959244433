using System.Text.Json.Serialization;

namespace GarraLor.Backup.Core;

/// <summary>
/// Which databases on one SQL Server and where their backup ZIPs are kept.
/// On run the backup is created once and the same file is copied to the destination.
/// </summary>
public sealed class DestinationConfig
{
    public const string LocalFolderType = "local";

    public const string GoogleDriveType = "gdrive";

    // Path is the local folder for local, and the folder in My Drive for gdrive.
    public string Type { get; set; } = LocalFolderType;

    public string Path { get; set; } = string.Empty;

    // For a Google drive, which account the connection belongs to (the address under which sign-in is done).
    public string? Account { get; set; }

    /// <summary>
    /// Keep is stored as text and parsed again on every read of Retention, so a bad value only
    /// shows when Retention is touched.
    /// </summary>
    public string Keep { get; set; } = "all";

    /// <summary>
    /// Only Keep is written to the job file; the parsed policy is rebuilt from it on each read.
    /// </summary>
    [JsonIgnore]
    public RetentionPolicy Retention => RetentionPolicy.Parse(Keep);

    public override string ToString()
    {
        return Type switch
        {
            LocalFolderType => Lang.T($"Folder {Path} ({Retention.Describe()})", $"Mapa {Path} ({Retention.Describe()})"),
            GoogleDriveType => $"Google Drive {Account}: {Path} ({Retention.Describe()})",
            _ => $"{Type} {Path}",
        };
    }
}

public sealed class BackupJob
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string Server { get; set; } = ".\\SQLEXPRESS";

    // Optional: empty/null uses Windows authentication, otherwise SQL Server authentication.
    public string? UserName { get; set; }

    // DPAPI-protected with machine scope, so the service can decrypt it too.
    public string? ProtectedPassword { get; set; }

    public List<string> Databases { get; set; } = new();

    public bool AllDatabases { get; set; }

    public bool Verify { get; set; } = true;

    public List<DestinationConfig> Destinations { get; set; } = new();

    public JobSchedule Schedule { get; set; } = new();

    /// <summary>
    /// How databases are packed into the ZIPs created for the destinations. If false, one single ZIP
    /// holds all selected databases; if true, each database goes into its own ZIP, which makes
    /// restoring easier (if necessary, each database can be taken from one file).
    /// </summary>
    public bool ZipPerDatabase { get; set; }

    /// <summary>
    /// The password is decrypted only when a user name is set. With no user name, any stored
    /// password is ignored and Windows authentication is used.
    /// </summary>
    public SqlServerConnection CreateConnection()
        => string.IsNullOrEmpty(UserName)
            ? new SqlServerConnection(Server, null, null)
            : new SqlServerConnection(Server, UserName, ProtectedPassword is null ? null : SecretProtector.Unprotect(ProtectedPassword));

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
            throw new BackupException(Lang.T("The job needs a name.", "Posao mora imati ime."));

        // With AllDatabases an empty Databases list is accepted, because the list is read from the
        // server at run time.
        if (!AllDatabases && Databases.Count == 0)
            throw new BackupException(Lang.T($"Job '{Name}' has no databases selected.", $"Posao '{Name}' nema odabranih baza."));

        if (Destinations.Count == 0)
            throw new BackupException(Lang.T($"Job '{Name}' has no destination.", $"Posao '{Name}' nema odredište."));

        Schedule.Validate();

        foreach (var destination in Destinations)
        {
            // Retention is read only so RetentionPolicy.Parse runs on each Keep value here, before
            // any backup is made.
            _ = destination.Retention;

            if (destination.Type == DestinationConfig.LocalFolderType && string.IsNullOrWhiteSpace(destination.Path))
                throw new BackupException(Lang.T($"Job '{Name}': the destination folder is not set.", $"Posao '{Name}': odredišna mapa nije zadana."));

            if (destination.Type == DestinationConfig.GoogleDriveType && string.IsNullOrWhiteSpace(destination.Account))
                throw new BackupException(Lang.T($"Job '{Name}': no Google account set for Google Drive.", $"Posao '{Name}': za Google Drive nije zadan račun."));

            // This check comes after the per-type checks. An unknown type matches neither of them,
            // so it always reaches this throw.
            if (destination.Type is not (DestinationConfig.LocalFolderType or DestinationConfig.GoogleDriveType))
                throw new BackupException(Lang.T($"Job '{Name}': unknown destination type '{destination.Type}'.", $"Posao '{Name}': nepoznata vrsta odredišta '{destination.Type}'."));
        }
    }
}
