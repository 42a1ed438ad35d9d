/*
 * Builds a read-only SQL grant script for one login and returns it as a preview record that is
 * never applied. Build cleans up the login, adds one GRANT SELECT line per table in
 * RequiredTables, and copies that list into the record.
 */
namespace ZenvaLix.Desktop;

/// <summary>A read-only access plan: a preview that is never applied.</summary>
public sealed record AccessPlan
{
    public string Login { get; init; } = "";
    public List<string> Tables { get; init; } = [];
    public bool ApplyEnabled { get; init; }
    public bool ObservationOnly { get; init; }
    public bool PulseTransport { get; init; }
    public string SqlPreview { get; init; } = "";
}

public sealed class AccessPlanBuilder
{
    public static readonly string[] RequiredTables = ["Mesas", "Pagos", "FPagos", "Cajas", "Numeros", "Parametros"];

    public AccessPlan Build(string login = "usuario_existente")
    {
        // A null, empty or blank login becomes "usuario_existente"; any other login is trimmed, so
        // "  caja1 " becomes "caja1" in both the header and every GRANT.
        var l = string.IsNullOrWhiteSpace(login) ? "usuario_existente" : login.Trim();
        var sql = new System.Text.StringBuilder();
        sql.AppendLine("-- Plan de acceso de solo lectura (referencia; no se ejecuta).");
        sql.AppendLine($"-- Usa el login indicado: [{l}]");
        sql.AppendLine("-- Si el login ya existe, NO se crea ni se modifican permisos.");
        sql.AppendLine("USE [Infocaja];");
        foreach (var t in RequiredTables)
            sql.AppendLine($"GRANT SELECT ON [dbo].[{t}] TO [{l}];");
        sql.AppendLine("-- Sin roles, sin escritura, sin DSN, sin pulsos.");
        // The flags here are fixed constants, whatever login is passed in. ToList gives each plan
        // its own copy, so changing Tables leaves RequiredTables as it was.
        return new AccessPlan
        {
            Login = l,
            Tables = RequiredTables.ToList(),
            ApplyEnabled = false,
            ObservationOnly = true,
            PulseTransport = false,
            SqlPreview = sql.ToString()
        };
    }
}
