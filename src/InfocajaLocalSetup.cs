/*
 * Checks that access setup targets the Infocaja database on this machine, and produces a random
 * login name, password and bracket-quoted identifier for it.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;
using Microsoft.Data.SqlClient;

namespace ZenvaLix.Desktop;

public sealed record LocalSetupResult(string Login, string AuditDirectory);
public static class LocalSetupPolicy
{
    public static void Validate(string server, string database, string machine)
    {
        // The host is the part before any backslash or comma, and it must be a loopback alias or
        // the given machine name.
        var host = server.Trim().Split('\\')[0].Split(',')[0];
        if (!new[] { ".", "localhost", "(local)", "127.0.0.1", machine }.Contains(host, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Configure el acceso en el servidor de Infocaja. No se crean cuentas automáticamente en otro equipo.");
        if (!string.Equals(database.Trim(), "Infocaja", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Confirme la base Infocaja antes de preparar el acceso.");
    }
    public static string NewLogin() => "zenvalix_" + Guid.NewGuid().ToString("N");
    public static string NewPassword() => "Arc!" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(36));
    /// <summary>
    /// Closing brackets are doubled, so "a]b" becomes "[a]]b]".
    /// </summary>
    public static string Identifier(string value) => "[" + value.Replace("]", "]]") + "]";
}
