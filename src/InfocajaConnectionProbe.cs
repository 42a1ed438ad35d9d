/*
 * Checks whether a SQL Server login is visible to the current Windows session, then connects as
 * that login with a password to read its server, database and per-table permissions. Both steps
 * refuse servers that LocalServerPolicy does not classify as local. TestLoginAsync runs the
 * presence check first; its Exists value is passed on whenever the later connection is refused or
 * fails, and true is passed once that connection opens. The permission reads and the observation
 * schema check share one open connection, and each outcome is passed through
 * SqlPermissionEvaluator.Evaluate. Failures are turned into messages rather than thrown.
 */
using Microsoft.Data.SqlClient;
using ZenvaLix.Desktop.Observation;

namespace ZenvaLix.Desktop;

/// <summary>Whether the login exists; null when the check itself failed.</summary>
public sealed record LoginPresenceResult(bool? Exists, string Detail);

public sealed class InfocajaConnectionProbe
{
    private const int ConnectTimeoutSeconds = 5;
    private const int QueryTimeoutSeconds = 8;

    public async Task<LoginPresenceResult> CheckLoginPresenceAsync(
        string server,
        string login,
        CancellationToken cancellationToken)
    {
        // Non-local servers are rejected before any connection is opened, with Exists left null
        // because nothing was checked.
        if (!LocalServerPolicy.IsLocal(server))
            return new LoginPresenceResult(null, "El servidor no es de esta máquina ni de la red privada; no se inspecciona.");

        try
        {
            using var conn = new SqlConnection(
                SqlConnectionFactory.ForWindowsSession(server, "master", "ZenvaLix-ReadOnly-Check", ConnectTimeoutSeconds));
            await conn.OpenAsync(cancellationToken);
            // SUSER_ID returns NULL when the login is not visible to the Windows session. The
            // login is passed as a parameter, not spliced into the SQL.
            using var cmd = new SqlCommand("SELECT SUSER_ID(@login);", conn) { CommandTimeout = QueryTimeoutSeconds };
            cmd.Parameters.AddWithValue("@login", login);
            var value = await cmd.ExecuteScalarAsync(cancellationToken);
            // A null or DBNull scalar maps to false. Any returned id maps to true.
            return value is null or DBNull
                ? new LoginPresenceResult(
                    false,
                    $"El login {login} no es visible con esta sesión de Windows; puede faltar o no tener permiso para verlo. Lo decide la autenticación. No se crea automáticamente.")
                : new LoginPresenceResult(true, $"El login {login} existe; no se crea ni modifica.");
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is reported with Exists null, meaning unknown
            // rather than absent.
            return new LoginPresenceResult(
                null,
                $"No se pudo verificar la presencia del login con la sesión de Windows: {SafeMessage(ex)} No se creó ningún login.");
        }
    }

    public async Task<ConnectionProbeResult> TestLoginAsync(
        string server,
        string database,
        string login,
        string password,
        CancellationToken cancellationToken,
        bool pooling = true)
    {
        // For non-local servers this returns without connecting, so presence.Exists is null there
        // and becomes false below.
        var presence = await CheckLoginPresenceAsync(server, login, cancellationToken);
        if (!LocalServerPolicy.IsLocal(server))
            return SqlPermissionEvaluator.Evaluate(null, AccessPlanBuilder.RequiredTables, presence.Exists ?? false,
                "Solo se permiten servidores SQL de esta máquina o de la red privada.");
        // A blank password is rejected before any connection attempt.
        if (string.IsNullOrWhiteSpace(password))
            return SqlPermissionEvaluator.Evaluate(null, AccessPlanBuilder.RequiredTables, presence.Exists ?? false,
                "Falta la contraseña de la sesión actual; no se guarda.");

        try
        {
            // The pooling flag lets a caller force a fresh physical connection instead of reusing
            // a pooled one.
            var builder = new SqlConnectionStringBuilder(
                SqlConnectionFactory.ForSqlLogin(server, database, login, password, "ZenvaLix-ReadOnly-Check", ConnectTimeoutSeconds)) {
                    Pooling = pooling
                };
            using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(cancellationToken);
            var snapshot = await ReadPermissionsAsync(conn, login, database, cancellationToken);
            // The schema check runs after the permission reads on the same connection. Its
            // message, or null, is passed as schemaProblem.
            var schemaIssue = await CheckObservationSchemaAsync(conn, cancellationToken);
            // Login existence is passed as true because the connection just opened as that login.
            return SqlPermissionEvaluator.Evaluate(
                snapshot, AccessPlanBuilder.RequiredTables, true, schemaProblem: schemaIssue);
        }
        catch (Exception ex)
        {
            return SqlPermissionEvaluator.Evaluate(
                null,
                AccessPlanBuilder.RequiredTables,
                presence.Exists ?? false,
                $"No se pudo conectar como login de solo lectura: {SafeMessage(ex)}");
        }
    }

    /// <summary>
    /// Returns null when the schema query executes and the SQL message when it raises SqlException.
    /// Other exceptions reach the catch in TestLoginAsync.
    /// </summary>
    private static async Task<string?> CheckObservationSchemaAsync(
        SqlConnection conn, CancellationToken token)
    {
        try
        {
            using var cmd = new SqlCommand(SqlInfocajaSource.SchemaCheckQuery, conn) { CommandTimeout = QueryTimeoutSeconds };
            using var reader = await cmd.ExecuteReaderAsync(token);
            return null;
        }
        catch (SqlException ex)
        {
            return SafeMessage(ex);
        }
    }

    private static async Task<SqlPermissionSnapshot> ReadPermissionsAsync(
        SqlConnection conn,
        string login,
        string database,
        CancellationToken token)
    {
        var serverFlags = new Dictionary<string, int?>();
        using (var cmd = new SqlCommand("""
SELECT SUSER_SNAME(),
       IS_SRVROLEMEMBER('sysadmin'),
       IS_SRVROLEMEMBER('securityadmin'),
       HAS_PERMS_BY_NAME(NULL, NULL, 'CONTROL SERVER'),
       HAS_PERMS_BY_NAME(NULL, NULL, 'ALTER ANY LOGIN');
""", conn) { CommandTimeout = QueryTimeoutSeconds })
        using (var reader = await cmd.ExecuteReaderAsync(token))
        {
            // A SELECT without FROM yields one row, so the result of ReadAsync is not checked.
            await reader.ReadAsync(token);
            // Starts at 1 to skip the SUSER_SNAME column: c1 sysadmin, c2 securityadmin, c3
            // CONTROL SERVER, c4 ALTER ANY LOGIN.
            for (var i = 1; i < 5; i++)
                serverFlags[$"c{i}"] = reader.IsDBNull(i) ? null : Convert.ToInt32(reader.GetValue(i));
        }

        var databaseFlags = new Dictionary<string, int?>();
        using (var cmd = new SqlCommand("""
SELECT IS_ROLEMEMBER('db_owner'),
       IS_ROLEMEMBER('db_datawriter'),
       IS_ROLEMEMBER('db_ddladmin'),
       HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'CONTROL'),
       HAS_PERMS_BY_NAME(DB_NAME(), 'DATABASE', 'ALTER ANY USER');
""", conn) { CommandTimeout = QueryTimeoutSeconds })
        using (var reader = await cmd.ExecuteReaderAsync(token))
        {
            await reader.ReadAsync(token);
            // d0 db_owner, d1 db_datawriter, d2 db_ddladmin, d3 CONTROL, d4 ALTER ANY USER, all in
            // the connected database.
            for (var i = 0; i < 5; i++)
                databaseFlags[$"d{i}"] = reader.IsDBNull(i) ? null : Convert.ToInt32(reader.GetValue(i));
        }

        // Keys are compared case-insensitively, so lookups by table name ignore casing.
        var select = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        var hasWrite = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in AccessPlanBuilder.RequiredTables)
        {
            // Each required table is checked in the dbo schema only.
            var objectName = $"dbo.{table}";
            using var cmd = new SqlCommand("""
SELECT HAS_PERMS_BY_NAME(@objectName, 'OBJECT', 'SELECT'),
       HAS_PERMS_BY_NAME(@objectName, 'OBJECT', 'INSERT'),
       HAS_PERMS_BY_NAME(@objectName, 'OBJECT', 'UPDATE'),
       HAS_PERMS_BY_NAME(@objectName, 'OBJECT', 'DELETE'),
       HAS_PERMS_BY_NAME(@objectName, 'OBJECT', 'ALTER'),
       HAS_PERMS_BY_NAME(@objectName, 'OBJECT', 'CONTROL');
""", conn) { CommandTimeout = QueryTimeoutSeconds };
            cmd.Parameters.AddWithValue("@objectName", objectName);
            using var reader = await cmd.ExecuteReaderAsync(token);
            await reader.ReadAsync(token);
            // A NULL from HAS_PERMS_BY_NAME stays null, so it is kept apart from an explicit
            // false.
            select[table] = reader.IsDBNull(0) ? null : Convert.ToInt32(reader.GetValue(0)) == 1;
            var anyWrite = false;
            // Columns 1 to 5 are INSERT, UPDATE, DELETE, ALTER and CONTROL. A single 1 marks the
            // table writable, so 0,1,0,0,0 gives true. NULL counts as no permission.
            for (var i = 1; i < 6; i++)
                anyWrite |= !reader.IsDBNull(i) && Convert.ToInt32(reader.GetValue(i)) == 1;
            hasWrite[table] = anyWrite;
        }

        // The argument order must match the snapshot's constructor: c1 to c4, then d0 to d4, then
        // the two table maps.
        return new SqlPermissionSnapshot(
            login, database,
            IsTrue(serverFlags, "c1"), IsTrue(serverFlags, "c2"), IsTrue(serverFlags, "c3"), IsTrue(serverFlags, "c4"),
            IsTrue(databaseFlags, "d0"), IsTrue(databaseFlags, "d1"), IsTrue(databaseFlags, "d2"),
            IsTrue(databaseFlags, "d3"), IsTrue(databaseFlags, "d4"), select, hasWrite);
    }

    /// <summary>
    /// A missing key, a null value or any value other than 1 gives false.
    /// </summary>
    private static bool IsTrue(IReadOnlyDictionary<string, int?> values, string key) =>
        values.TryGetValue(key, out var value) && value == 1;

    /// <summary>
    /// SqlException messages carry the server error number. Other exceptions use their plain
    /// message.
    /// </summary>
    private static string SafeMessage(Exception ex) =>
        ex is SqlException sql ? $"SQL error {sql.Number}: {sql.Message}" : ex.Message;
}
