/*
 * Turns an already gathered permission snapshot of a SQL login into a pass/fail verdict for a
 * read-only observation connection, with one CheckResult line per requirement. Evaluate takes the
 * snapshot, the tables the observation reads, whether the ARC login was found locally, and
 * optional failure and schema messages. It builds the check list, combines the flags into an
 * overall result and picks one summary. It runs no SQL and changes nothing.
 */
namespace ZenvaLix.Desktop;

/// <summary>One OK/FALLA line shown to the user.</summary>
public sealed record CheckResult(string Name, bool Ok, string Detail);

/// <summary>
/// Estado efectivo de permisos de una conexión de observación.
/// </summary>
public sealed record SqlPermissionSnapshot(
    string Login,
    string Database,
    bool SysAdmin,
    bool SecurityAdmin,
    bool ControlServer,
    bool AlterAnyLogin,
    bool DbOwner,
    bool DbDataWriter,
    bool DbDdlAdmin,
    bool ControlDatabase,
    bool AlterAnyUser,
    IReadOnlyDictionary<string, bool?> SelectPermissions,
    IReadOnlyDictionary<string, bool> WritePermissions);

/// <summary>Conclusión y revelación mínima para la prueba de conexión.</summary>
public sealed record ConnectionProbeResult(
    bool Ok,
    bool LoginPresent,
    bool ReadOnly,
    string Summary,
    IReadOnlyList<CheckResult> Checks,
    bool Elevated = false);

/// <summary>
/// Evalúa solo estado plano. No ejecuta SQL, no recibe nombres de rol como argumento y nunca crea
/// un usuario ni otorga permisos.
/// </summary>
public static class SqlPermissionEvaluator
{
    /// <summary>
    /// A null snapshot means the connection failed. Otherwise ok needs the login present, SELECT on
    /// every required table, no elevated server or database role, no write on any required table,
    /// and no schema problem.
    /// </summary>
    public static ConnectionProbeResult Evaluate(
        SqlPermissionSnapshot? snapshot,
        IReadOnlyCollection<string> requiredTables,
        bool loginPresent,
        string? failure = null,
        string? schemaProblem = null)
    {
        var checks = new List<CheckResult>();

        if (snapshot is null)
        {
            // failure is only shown on this path; when none is passed, a generic message is used.
            checks.Add(new CheckResult("Conexión SQL", false, failure ?? "No se pudo conectar."));
            // ReadOnly is false here because nothing could be checked.
            return new ConnectionProbeResult(false, loginPresent, false, "Conexión no validada.", checks);
        }

        checks.Add(new CheckResult("Login conectado", true, snapshot.Login));
        checks.Add(new CheckResult(
            "Usuario SQL de ARC presente",
            loginPresent,
            loginPresent ? "Confirmado por inspección local." : "No confirmado; no se crea automáticamente."));

        // Server-level flags and database writer flags are kept apart so each gets its own check
        // line, but both count toward refusal below.
        bool elevated = snapshot.SysAdmin || snapshot.SecurityAdmin || snapshot.ControlServer || snapshot.AlterAnyLogin;
        bool writerRoles = snapshot.DbOwner || snapshot.DbDataWriter || snapshot.DbDdlAdmin
            || snapshot.ControlDatabase || snapshot.AlterAnyUser;

        checks.Add(new CheckResult("Sin rol de administrador del servidor", !elevated,
            elevated ? "El login tiene permisos elevados." : "Sin CONTROL SERVER/sysadmin/securityadmin."));
        checks.Add(new CheckResult("Sin rol de escritura/DDL en la base", !writerRoles,
            writerRoles ? "El login tiene db_owner, db_datawriter, db_ddladmin o CONTROL." : "Sin escritura/DDL efectiva."));

        bool allRequiredSelect = true;
        bool anyWrite = false;
        // Sorting case-insensitively gives a stable check order whatever the collection's order.
        // An empty collection leaves allRequiredSelect true.
        foreach (string table in requiredTables.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
        {
            // A null entry, false, or a missing key all count as no SELECT, so a table absent from
            // the dictionary fails this check.
            bool selectPermission = snapshot.SelectPermissions.TryGetValue(table, out var value) && value == true;
            bool writePermission = snapshot.WritePermissions.TryGetValue(table, out var writeValue) && writeValue;
            allRequiredSelect &= selectPermission;
            anyWrite |= writePermission;
            checks.Add(new CheckResult(
                $"SELECT dbo.{table}",
                selectPermission,
                selectPermission ? "Permiso efectivo de lectura." : "Falta SELECT o la tabla no existe."));
            checks.Add(new CheckResult(
                $"Sin escritura dbo.{table}",
                !writePermission,
                writePermission ? "Tiene INSERT/UPDATE/DELETE." : "Sin escritura efectiva."));
        }

        checks.Add(new CheckResult(
            "Columnas que usa la observación",
            schemaProblem == null,
            schemaProblem ?? "La consulta de observación es compatible con esta base."));

        // Only the required tables' write flags feed anyWrite; extra entries in WritePermissions
        // are ignored.
        bool permissionsOk = !elevated && !writerRoles && !anyWrite;
        bool ok = loginPresent && allRequiredSelect && permissionsOk && schemaProblem == null;
        bool elevatedRefused = elevated || writerRoles;

        // Elevation is tested before the schema, so a login with db_datawriter and a schema
        // problem gets the elevated message.
        string summary = ok
            ? "Conexión validada: login presente, SELECT en las tablas requeridas y sin permisos efectivos de escritura."
            : elevatedRefused
                ? "El usuario tiene permisos elevados. No se usará para observación real sin corregir sus permisos; no se modificó nada."
                : schemaProblem != null
                    ? "La base no coincide con el esquema que espera la observación. No se iniciará; no se modificó nada."
                    : "Conexión no válida para observación de solo lectura. Revise los permisos; no se creó ningún usuario.";

        // ReadOnly carries permissionsOk, which ignores SELECT and the login, so it can be true
        // when ok is false.
        return new ConnectionProbeResult(ok, loginPresent, permissionsOk, summary, checks, elevatedRefused);
    }
}
