/*
 * Gathers candidate SQL Server connections for Infocaja without connecting to any of them, and
 * decides which server names count as local. Discover fills one case-insensitive dictionary in a
 * fixed order: installed instances from the local registry, then ODBC DSNs mentioning Infocaja,
 * then, optionally, replies to a UDP broadcast. Each source uses its own key shape, earlier
 * entries are kept, and later sources skip servers already present. LocalServerPolicy narrows DSN
 * and network servers to loopback, private IPv4 ranges, ".local" names and single-label host
 * names. Every source swallows its own failures, so a blocked registry or network yields fewer
 * candidates rather than an exception.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Management;

namespace ZenvaLix.Desktop;
public sealed record SqlInstanceCandidate(
    string InstanceName,
    string Server,
    string Version,
    string Edition,
    string DataRoot,
    IReadOnlyList<string> DatabaseFiles,
    string Source = "Registro local",
    string ProposedDatabaseName = "")
{
    /// <summary>
    /// With no explicit name, picks the first data file starting with "Infocaja" (the list is
    /// sorted, so "Infocaja" precedes "Infocaja2") and falls back to the literal "Infocaja".
    /// </summary>
    public string ProposedDatabase => string.IsNullOrWhiteSpace(ProposedDatabaseName) ? DatabaseFiles.FirstOrDefault(f => f.StartsWith("Infocaja", StringComparison.OrdinalIgnoreCase)) ?? "Infocaja" : ProposedDatabaseName;
    public string Label => $"{Server}  ·  {Version} {Edition}  ·  {Source}".Trim();
}

public sealed record InfocajaDiscoveryResult(IReadOnlyList<SqlInstanceCandidate> Instances, string Message)
{
    public bool Found => Instances.Count > 0;
}

public sealed class InfocajaDiscovery
{
    public InfocajaDiscoveryResult Discover(bool includeNetwork = true)
    {
        if (!OperatingSystem.IsWindows()) return new([], "La detección de SQL solo está disponible en Windows.");

        var found = new Dictionary<string, SqlInstanceCandidate>(StringComparer.OrdinalIgnoreCase);
        AddLocalRegistryInstances(found);
        AddOdbcInfocajaDsns(found);
        if (includeNetwork) AddVisibleNetworkInstances(found);

        // DSN entries come first, then the default instance ".", then the rest by server name; for
        // example a DSN on "SRV", then ".", then ".\SQLEXPRESS".
        var instances = found.Values
            .OrderBy(i => i.Source.Contains("DSN", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(i => i.Server.Equals(".", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(i => i.Server, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var message = instances.Length == 0
            ? "No se encontraron instancias SQL registradas ni DSN de Infocaja. Se consultó el registro local y la red local visible; no se conectó a ningún servidor."
            : $"Se encontraron {instances.Length} candidato(s). Se consultó registro local, DSN ODBC de Infocaja y red local visible. Confirme servidor y base; no se conectó a ningún servidor.";
        return new(instances, message);
    }

    /// <summary>
    /// Reads only installed instances from the registry, skipping the DSN and network steps of
    /// Discover.
    /// </summary>
    internal static IReadOnlyList<SqlInstanceCandidate> ReadLocalInstances()
    {
        var found = new Dictionary<string, SqlInstanceCandidate>(StringComparer.OrdinalIgnoreCase);
        AddLocalRegistryInstances(found);
        return found.Values.ToArray();
    }

    /// <summary>
    /// True only for a parseable version with major 12, minor 0 and build below 2271: "12.0.2000.8"
    /// qualifies, while "12.0.4100.1" and an empty or unparsable version do not.
    /// </summary>
    internal static bool RequiresTlsUpdate(SqlInstanceCandidate instance)
        => Version.TryParse(instance.Version, out var version)
           && version.Major == 12 && version.Minor == 0 && version.Build < 2271;

    private static void AddLocalRegistryInstances(Dictionary<string, SqlInstanceCandidate> found)
    {
        // The 64-bit view is read first, and because the server key is checked before adding, its
        // entry wins when both views list the same instance.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var sqlInstances = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                if (sqlInstances is null) continue;

                foreach (var instanceName in sqlInstances.GetValueNames())
                {
                    if (sqlInstances.GetValue(instanceName) is not string internalName || string.IsNullOrWhiteSpace(internalName)) continue;
                    // The default instance is addressed as "." and named instances as ".\NAME";
                    // this string is also the dictionary key.
                    var server = string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : $@".\{instanceName}";
                    if (found.ContainsKey(server)) continue;

                    using var setup = hklm.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{internalName}\Setup");
                    // PatchLevel is preferred over Version when both exist.
                    var version = setup?.GetValue("PatchLevel") as string ?? setup?.GetValue("Version") as string ?? "";
                    var edition = setup?.GetValue("Edition") as string ?? "";
                    var dataRoot = setup?.GetValue("SQLDataRoot") as string ?? "";
                    found[server] = new(instanceName, server, version, edition, dataRoot, ReadDatabaseFiles(dataRoot));
                }
            }
            catch
            {
                // WOW64 or restricted registry access must not interrupt discovery.
            }
        }
    }

    private static void AddOdbcInfocajaDsns(Dictionary<string, SqlInstanceCandidate> found)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var odbc = baseKey.OpenSubKey(@"SOFTWARE\ODBC\ODBC.INI");
                if (odbc is null) continue;
                foreach (var name in odbc.GetSubKeyNames())
                {
                    using var dsn = odbc.OpenSubKey(name);
                    if (dsn is null) continue;
                    var driver = dsn.GetValue("Driver")?.ToString() ?? "";
                    // A DSN qualifies when either its key name or its Driver value contains
                    // "infocaja", ignoring case.
                    if (!name.Contains("infocaja", StringComparison.OrdinalIgnoreCase) && !driver.Contains("infocaja", StringComparison.OrdinalIgnoreCase)) continue;
                    var server = dsn.GetValue("Server")?.ToString() ?? "";
                    var database = dsn.GetValue("Database")?.ToString() ?? "";
                    // DSNs without a server, or pointing outside the allowed local range, are
                    // dropped.
                    if (string.IsNullOrWhiteSpace(server) || !LocalServerPolicy.IsAllowed(server)) continue;
                    // Keyed by DSN name, so the same DSN seen in several hives or views is
                    // overwritten rather than duplicated, and the copy from the last pass
                    // (LocalMachine, 32-bit view) wins.
                    var key = $"DSN:{name}";
                    found[key] = new(name, server, "DSN ODBC", "", "", [], "DSN ODBC Infocaja", database);
                }
            }
            catch
            {
                // Access may be denied depending on Windows version, privileges or registry hive.
            }
        }
    }

    private static void AddVisibleNetworkInstances(Dictionary<string, SqlInstanceCandidate> found)
    {
        try
        {
            using var udp = new UdpClient { EnableBroadcast = true };
            // Each Receive waits at most 700 ms, and a timeout raises SocketException, which ends
            // the loop; the one-second deadline caps the total time spent collecting replies.
            udp.Client.ReceiveTimeout = 700;
            var request = new byte[] { 0x02 };
            udp.Send(request, request.Length, new IPEndPoint(IPAddress.Broadcast, 1434));
            var deadline = DateTime.UtcNow.AddSeconds(1);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    IPEndPoint? remote = null;
                    var response = udp.Receive(ref remote);
                    // Control characters are trimmed from the ends before matching, and one reply
                    // may list several instances, each matched separately.
                    var text = Encoding.ASCII.GetString(response).Trim('\0','\u0005','\r','\n');
                    foreach (Match m in Regex.Matches(text, @"ServerName;([^;]+);InstanceName;([^;]*)", RegexOptions.IgnoreCase))
                    {
                        var machine = m.Groups[1].Value.Trim();
                        var instance = m.Groups[2].Value.Trim();
                        if (string.IsNullOrWhiteSpace(machine)) continue;
                        // An empty instance name means the default instance, so the machine name
                        // alone is the server; otherwise "PC1" and "SQLEXPRESS" become
                        // "PC1\SQLEXPRESS".
                        var server = string.IsNullOrWhiteSpace(instance) ? machine : $"{machine}\\{instance}";
                        if (!LocalServerPolicy.IsAllowed(server)) continue;
                        var key = $"NET:{server}";
                        // Skipped when any earlier source already holds the same server string, so
                        // registry and DSN entries take precedence over broadcast replies.
                        if (!found.ContainsKey(key) && !found.Values.Any(i => string.Equals(i.Server, server, StringComparison.OrdinalIgnoreCase)))
                            found[key] = new(instance, server, "Red local visible", "", "", [], "Red local visible");
                    }
                }
                catch (SocketException) { break; }
            }
        }
        catch
        {
            // UDP discovery disabled/blocked; installed-instance discovery still remains available.
        }
    }

    private static IReadOnlyList<string> ReadDatabaseFiles(string dataRoot)
    {
        // A missing or blank data root gives an empty list, as does any error while enumerating.
        if (string.IsNullOrWhiteSpace(dataRoot) || !Directory.Exists(dataRoot)) return [];
        try
        {
            // Lists only .mdf files directly inside the data root, by file name without extension,
            // with master, model, msdb and tempdb removed, sorted case-insensitively.
            return Directory.EnumerateFiles(dataRoot, "*.mdf", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrWhiteSpace(n) && !new[] { "master", "model", "msdb", "tempdb" }.Contains(n, StringComparer.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray()!;
        }
        catch { return []; }
    }
}

/// <summary>Allows visible local SQL instances while blocking browsing of external networks.</summary>
public static class LocalServerPolicy
{
    /// <summary>
    /// Matches only the dotted four-number shape; octets above 255 are rejected further down.
    /// </summary>
    private static readonly Regex Ipv4 = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.Compiled);

    public static bool IsAllowed(string server)
    {
        if (string.IsNullOrWhiteSpace(server)) return false;
        var s = server.Trim();
        var slash = s.IndexOf('\\'); if (slash >= 0) s = s[..slash];
        var comma = s.IndexOf(','); if (comma >= 0) s = s[..comma];
        if (s is "." or "(local)" or "localhost" or "127.0.0.1" or "::1") return true;
        // Any other host containing a colon, such as an IPv6 address other than ::1, is rejected.
        if (s.Contains(':') && s != "::1") return false;
        if (Ipv4.IsMatch(s))
        {
            var parts = s.Split('.').Select(p => int.TryParse(p, out var n) ? n : -1).ToArray();
            if (parts.Any(p => p < 0 || p > 255)) return false;
            if (parts[0] == 10) return true;
            if (parts[0] == 127) return true;
            if (parts[0] == 192 && parts[1] == 168) return true;
            if (parts[0] == 172 && parts[1] is >= 16 and <= 31) return true;
            if (parts[0] == 169 && parts[1] == 254) return true;
            return false;
        }
        // Names ending in ".local" are accepted, any other dotted name such as a fully qualified
        // domain is refused, and a single-label host like "SERVIDOR" is allowed.
        if (s.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Contains('.')) return false;
        return s.Length > 0;
    }

    public static bool IsLocal(string server) => IsAllowed(server);
}
