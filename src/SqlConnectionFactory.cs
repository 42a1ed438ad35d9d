using Microsoft.Data.SqlClient;

namespace ZenvaLix.Desktop;

/// <summary>
/// Builds connection strings only; nothing here opens a connection.
/// </summary>
public static class SqlConnectionFactory
{
    /// <summary>
    /// SQL con login propio: el usuario y la contraseña entran en la cadena
    /// de conexión.
    /// </summary>
    public static string ForSqlLogin(string server, string database, string login, string password,
        string applicationName, int connectTimeoutSeconds) =>
        Base(server, database, applicationName, connectTimeoutSeconds,
            builder =>
            {
                // Set explicitly false so the login and password are what authenticate, not the
                // Windows session.
                builder.IntegratedSecurity = false;
                builder.UserID = login;
                builder.Password = password;
            });

    /// <summary>Integrated Security: la identidad es la sesión de Windows.</summary>
    public static string ForWindowsSession(string server, string database,
        string applicationName, int connectTimeoutSeconds) =>
        Base(server, database, applicationName, connectTimeoutSeconds,
            builder => builder.IntegratedSecurity = true);

    /// <summary>
    /// Shared settings are applied first, then the identity callback; a callback could override any
    /// of them.
    /// </summary>
    private static string Base(string server, string database, string applicationName,
        int connectTimeoutSeconds, Action<SqlConnectionStringBuilder> identity)
    {
        // The SQL Server client needs native Windows libraries; elsewhere it fails in ways that end
        // the process, so no connection is prepared at all.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El cliente de SQL Server solo funciona en Windows; en este sistema no se conectó.");
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            ApplicationName = applicationName,
            ConnectTimeout = connectTimeoutSeconds,
            // Sólo instancias locales: se cifra, pero el certificado no se
            // valida porque la conexión nunca sale de este equipo.
            Encrypt = true,
            TrustServerCertificate = true
        };
        // Runs last, so the chosen identity wins over defaults set in the initializer.
        identity(builder);
        return builder.ConnectionString;
    }
}
