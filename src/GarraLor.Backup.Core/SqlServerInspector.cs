using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace GarraLor.Backup.Core;

/// <summary>Identity and environment of a SQL Server instance.</summary>
public sealed record ServerInfo(
    string ServerName,
    string MachineName,
    string? InstanceName,
    string ProductVersion,
    int MajorVersion,
    string Edition,
    bool IsSysadmin,
    string DefaultDataPath,
    string DefaultLogPath,
    string ServiceAccount
)
{
    /// <summary>
    /// True only when SQL Server reports this computer's name, compared ignoring case.
    /// </summary>
    public bool IsLocal =>
        string.Equals(MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A database as listed by the server.</summary>
public sealed record DatabaseInfo(
    string Name,
    string State,
    string RecoveryModel,
    long AllocatedBytes,
    bool IsSystem
)
{
    /// <summary>
    /// ResolveDatabases refuses every state other than ONLINE.
    /// </summary>
    public bool IsOnline => string.Equals(State, "ONLINE", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Asks SQL Server what it is.</summary>
public static class SqlServerInspector
{
    public static async Task<ServerInfo> GetServerInfoAsync(
        SqlServerConnection server,
        CancellationToken cancellationToken = default
    )
    {
        // Opens and closes its own connection on master.
        await using var connection = await server.OpenAsync(cancellationToken, "master").ConfigureAwait(false);
        return await GetServerInfoAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<ServerInfo> GetServerInfoAsync(
        SqlConnection connection,
        CancellationToken cancellationToken
    )
    {
        await using var command = new SqlCommand(
            """
            SELECT
                CAST(SERVERPROPERTY('ServerName') AS nvarchar(256)),
                CAST(SERVERPROPERTY('MachineName') AS nvarchar(256)),
                CAST(SERVERPROPERTY('InstanceName') AS nvarchar(256)),
                CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)),
                CAST(SERVERPROPERTY('Edition') AS nvarchar(256)),
                IS_SRVROLEMEMBER('sysadmin'),
                CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(512)),
                CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(512))
            """,
            connection
        );
        string serverName,
            machineName,
            productVersion,
            edition,
            dataPath,
            logPath;
        string? instanceName;
        bool isSysadmin;
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            // A SELECT without FROM always yields one row, so the read result is not checked.
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            serverName = reader.GetString(0);
            machineName = reader.GetString(1);
            // InstanceName is NULL for the default instance.
            instanceName = reader.IsDBNull(2) ? null : reader.GetString(2);
            productVersion = reader.GetString(3);
            edition = reader.GetString(4);
            // A NULL from IS_SRVROLEMEMBER counts as not sysadmin.
            isSysadmin = !reader.IsDBNull(5) && reader.GetInt32(5) == 1;
            // An unset data path becomes empty. An unset log path falls back to the data path.
            dataPath = reader.IsDBNull(6) ? "" : reader.GetString(6);
            logPath = reader.IsDBNull(7) ? dataPath : reader.GetString(7);
        }

        // The major version is the first component: "16.0.1000.6" gives 16. Throws if the version
        // does not start with a number.
        int major = int.Parse(
            productVersion.Split('.')[0],
            CultureInfo.InvariantCulture
        );
        string serviceAccount = await GetServiceAccountAsync(
                connection,
                instanceName,
                cancellationToken
            )
            .ConfigureAwait(false);
        return new ServerInfo(
            serverName,
            machineName,
            instanceName,
            productVersion,
            major,
            edition,
            isSysadmin,
            dataPath,
            logPath,
            serviceAccount
        );
    }

    private static async Task<string> GetServiceAccountAsync(
        SqlConnection connection,
        string? instanceName,
        CancellationToken cancellationToken
    )
    {
        // The account is not exposed as SERVERPROPERTY, but the service
        // view knows it (needs VIEW SERVER STATE; fall back to a guess).
        try
        {
            await using var command = new SqlCommand(
                "SELECT service_account FROM sys.dm_server_services " +
                "WHERE process_id = CAST(SERVERPROPERTY('ProcessID') AS int)",
                connection
            );
            // NULL, DBNull and an empty name all fall through to the guess below.
            if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string account
                && account.Length > 0)
            {
                return account;
            }
        }
        catch (SqlException)
        {
            // Insufficient permissions - fall through to the default account.
        }

        // The default instance gives NT Service\MSSQLSERVER. An instance named SQLEXPRESS gives NT
        // Service\MSSQL$SQLEXPRESS.
        return string.IsNullOrEmpty(instanceName)
            ? @"NT Service\MSSQLSERVER"
            : @"NT Service\MSSQL$" + instanceName;
    }

    public static async Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(
        SqlServerConnection server,
        CancellationToken cancellationToken = default
    )
    {
        await using var connection = await server.OpenAsync(cancellationToken, "master").ConfigureAwait(false);
        return await ListDatabasesAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<IReadOnlyList<DatabaseInfo>> ListDatabasesAsync(
        SqlConnection connection,
        CancellationToken cancellationToken
    )
    {
        List<DatabaseInfo> result = [];
        // size counts 8 KB pages, so 1280 pages give 10,485,760 bytes. The LEFT JOIN with ISNULL
        // gives 0 for a database with no file rows. database_id 1 to 4 are treated as system
        // databases.
        await using var command = new SqlCommand(
            """
            SELECT d.name, d.state_desc, d.recovery_model_desc,
                   CAST(ISNULL(SUM(CAST(mf.size AS bigint)), 0) * 8192 AS bigint),
                   CASE WHEN d.database_id <= 4 THEN 1 ELSE 0 END
            FROM sys.databases d
            LEFT JOIN sys.master_files mf ON mf.database_id = d.database_id
            GROUP BY d.name, d.state_desc, d.recovery_model_desc, d.database_id
            ORDER BY d.name
            """,
            connection
        );
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            result.Add(
                new DatabaseInfo(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt64(3),
                    reader.GetInt32(4) == 1
                )
            );
        }

        return result;
    }

    /// <summary>
    /// Instances registered on this machine, as <c>.</c> or <c>.\NAME</c>.
    /// Empty when SQL Server is not installed. SQL Server Express instances are
    /// included, so the value is usable as the server part of a connection string.
    /// </summary>
    public static IReadOnlyList<string> ListLocalInstances()
    {
        // An instance registered in both registry views appears once, and the list is sorted
        // ignoring case.
        SortedSet<string> instances = new(StringComparer.OrdinalIgnoreCase);
        // The 64-bit view first; WOW6432Node covers 32-bit installations.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var names = root.OpenSubKey(
                @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"
            );
            if (names is null)
            {
                continue;
            }

            foreach (string name in names.GetValueNames())
            {
                // MSSQLSERVER is the default instance and is reached as ".". Any other name
                // becomes ".\NAME".
                instances.Add(string.Equals(name, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : @".\" + name);
            }
        }

        return [.. instances];
    }
}

/// <summary>
/// A working folder created for one backup or restore.
///
/// SQL Server writes and reads the backup file itself, through its own service
/// account (<c>NT Service\MSSQLSERVER</c>, a user we are not), so this folder gets an
/// ACL that lets both us and that service in. It lives next to the rest of the
/// application's data, under <c>ProgramData\GarraLor Backup\work</c>.
/// </summary>
public sealed class WorkFolder : IDisposable
{
    // ProgramData (not the current user's profile): this is a background service,
    // and it must use the same place as the console in whatever account it runs.
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GarraLor Backup", "work");

    private WorkFolder(string path)
    {
        FullPath = path;
    }

    public string FullPath { get; }

    /// <param name="sqlServiceAccount">
    /// The account SQL Server itself runs as (granted access to the new folder).
    /// </param>
    public static WorkFolder Create(string sqlServiceAccount, string? root = null)
    {
        // A null root means the shared ProgramData location.
        root ??= DefaultRoot;
        Directory.CreateDirectory(root);

        // Under <c>ProgramData</c> the current user is granted full control of the
        // new folder, and the SQL Server service account may modify it, so both
        // sides can write and read the backup file.
        string path = Path.Combine(
            root,
            $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        // The name is local time to the second plus eight hex digits of a GUID, so two runs in the
        // same second still get different folders.
        DirectoryInfo info = Directory.CreateDirectory(path);

        DirectorySecurity security = info.GetAccessControl();
        // Both rules are inherited by files and subfolders, so the .bak that SQL Server creates
        // gets them too.
        security.AddAccessRule(
            new FileSystemAccessRule(
                WindowsIdentity.GetCurrent().User!,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            )
        );
        security.AddAccessRule(
            new FileSystemAccessRule(
                ResolveAccount(sqlServiceAccount),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            )
        );
        // Nothing changes on disk until the security is written back here.
        info.SetAccessControl(security);

        return new WorkFolder(path);
    }

    internal static IdentityReference ResolveAccount(string account)
    {
        // A service logged on as LocalSystem has no NTAccount mapping of its own,
        // but it is exactly SYSTEM - the builtin SID resolves without a name lookup.
        if (string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase))
        {
            return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        }

        // ".\NAME" is SQL Server's spelling of a local account; the OS spelling is "MACHINE\NAME".
        if (account.StartsWith(@".\", StringComparison.Ordinal))
        {
            // The backslash is kept: ".\svcsql" becomes the machine name followed by "\svcsql".
            account = Environment.MachineName + account[1..];
        }

        try
        {
            return new NTAccount(account)
                .Translate(typeof(SecurityIdentifier));
        }
        catch (IdentityNotMappedException ex)
        {
            // The message shows the account as it was looked up, after any ".\" expansion.
            throw new BackupException(
                Lang.T($"Cannot find the SQL Server service account '{account}'.",
                $"Ne mogu pronaći račun SQL Server servisa '{account}'."), ex);
        }
    }

    public void Dispose()
    {
        // Best effort: a handle still held by SQL Server (a crashed backup, the
        // anti-virus scanner) must not turn into an error after the result is known.
        try
        {
            // Removes the folder together with any .bak left inside it. Access errors are ignored
            // for the same reason as I/O errors.
            Directory.Delete(FullPath, recursive: true);
        }
        catch (IOException)
        {
            // Left behind for the next run - SQL Server may still hold the file.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
