/*
 * Builds SQL Server connection strings from a server name and optional credentials, and opens
 * connections with them. A null or empty user name selects Windows authentication; otherwise the
 * user name and password are used. OpenAsync hands back only an opened connection, which the
 * caller must dispose.
 */
using Microsoft.Data.SqlClient;

namespace GarraLor.Backup.Core;

/// <summary>
/// SQL Server connection parameters - authentication (Windows or user name + password) is part of the configuration.
/// </summary>
public sealed record SqlServerConnection(string Server, string? UserName = null, string? Password = null)
{
    public bool UsesIntegratedSecurity => string.IsNullOrEmpty(UserName);

    public string BuildConnectionString(string database = "master")
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            InitialCatalog = database,
            ApplicationName = "GarraLor Backup",
            ConnectTimeout = 30,
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
            Pooling = false,
        };
        if (UsesIntegratedSecurity)
            builder.IntegratedSecurity = true;
        else
        {
            builder.UserID = UserName;
            // A null password is sent as an empty string rather than left unset.
            builder.Password = Password ?? string.Empty;
        }
        return builder.ConnectionString;
    }

    public async Task<SqlConnection> OpenAsync(CancellationToken cancellationToken, string database = "master")
    {
        var connection = new SqlConnection(BuildConnectionString(database));
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // Disposing before rethrowing means a failed open leaves no connection for the caller
            // to clean up.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Only the server and the user name appear here; the password is never included.
    /// </summary>
    public override string ToString() => UsesIntegratedSecurity ? $"{Server} (Windows)" : $"{Server} ({UserName})";
}
