using System.Text.Json;

namespace ZenvaLix.Desktop;

/// <summary>The verdict on a backup manifest and security baseline, with one line per check.</summary>
public sealed record BackupValidation(bool Ok, IReadOnlyList<CheckResult> Checks);

/// <summary>
/// Validates a backup manifest and a security baseline, each against its .sha256 sidecar, and the
/// backup the manifest names. Reads only.
/// </summary>
public sealed class BackupValidator
{
    public BackupValidation Validate(string manifestPath, string baselinePath)
    {
        var checks = new List<CheckResult>
        {
            Sidecar("Integridad del manifiesto", manifestPath),
            Sidecar("Integridad de la línea base", baselinePath),
        };
        var manifest = ReadJson(manifestPath);
        var verified = manifest is { } m && m.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True;
        checks.Add(new CheckResult("Respaldo verificado", verified,
            verified ? "El manifiesto indica verified = true." : "El manifiesto no indica verified = true."));
        checks.Add(Backup(manifest));
        var baseline = ReadJson(baselinePath);
        var saAllowed = baseline is { } b && b.TryGetProperty("sa_allowed", out var sa) ? sa.ValueKind : JsonValueKind.Undefined;
        checks.Add(new CheckResult("Línea base sin sa", saAllowed == JsonValueKind.False,
            saAllowed switch
            {
                JsonValueKind.False => "sa_allowed = false.",
                JsonValueKind.True => "La línea base permite sa.",
                _ => "La línea base no indica sa_allowed."
            }));
        return new BackupValidation(checks.All(c => c.Ok), checks);
    }

    private static CheckResult Sidecar(string name, string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new CheckResult(name, false, "No existe el archivo: " + path);
        var expected = Sha256Util.ReadSidecarHash(path + ".sha256");
        if (expected is null)
            return new CheckResult(name, false, "Falta el archivo .sha256 o no tiene un hash válido.");
        var actual = Sha256Util.HashFile(path);
        return new CheckResult(name, actual == expected,
            actual == expected ? "SHA-256 " + actual : $"SHA-256 {actual} no coincide con {expected}.");
    }

    private static CheckResult Backup(JsonElement? manifest)
    {
        const string name = "Archivo de respaldo";
        if (manifest is not { } m || !m.TryGetProperty("backup_path", out var p) || p.ValueKind != JsonValueKind.String
            || !m.TryGetProperty("hash_sha256", out var h) || h.ValueKind != JsonValueKind.String
            || !m.TryGetProperty("size", out var s) || s.ValueKind != JsonValueKind.Number || !s.TryGetInt64(out var size))
            return new CheckResult(name, false, "El manifiesto no indica ruta, tamaño y SHA-256 del respaldo.");
        var path = p.GetString()!;
        if (!File.Exists(path))
            return new CheckResult(name, false, "No existe el respaldo " + path);
        var length = new FileInfo(path).Length;
        if (length != size)
            return new CheckResult(name, false, $"El respaldo mide {length} bytes; el manifiesto dice {size}.");
        var hash = Sha256Util.HashFile(path);
        return string.Equals(hash, h.GetString(), StringComparison.OrdinalIgnoreCase)
            ? new CheckResult(name, true, $"{path}: {size} bytes, SHA-256 {hash}")
            : new CheckResult(name, false, $"SHA-256 del respaldo {hash} no coincide con el manifiesto.");
    }

    private static JsonElement? ReadJson(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
