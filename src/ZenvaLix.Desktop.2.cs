using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenvaLix.Desktop.Observation;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace ZenvaLix.Desktop;

/// <summary>
/// Found is null whenever the search ends without a confirmed opening; Tried lists only profiles
/// whose command actually went out.
/// </summary>
public sealed record PulseSearchResult(DrawerProfile? Found, IReadOnlyList<string> Tried, string Summary);

/// <summary>
/// Orden de búsqueda del pulso. Recorre los perfiles de la impresora y se
/// detiene en el primero que abre: el solenoide no admite estado, y enviar
/// varios seguidos quemaría la bobina. Un 74xx, p. ej., acepta PIN 2, PIN 5,
/// 100 ms y 200 ms.
/// </summary>
public static class PulseProfileSearch
{
    /// <summary>
    /// El orden va ligado al fabricante: mandar el pulso ESC/POS a una Star
    /// —o el suyo a una Epson— no provoca daño, pero tampoco abre nada, y
    /// cada intento hace una espera de sincronía. Si el controlador no pudiera
    /// distinguirse, la lista completa sigue probándose.
    /// </summary>
    public static IReadOnlyList<DrawerProfile> Order(string driverName)
    {
        // A null driver name falls through to the generic order, the same as an unknown maker.
        var d = driverName ?? "";
        string[] ids =
            d.Contains("star", StringComparison.OrdinalIgnoreCase)
                ? StarOrder
            : d.Contains("epson", StringComparison.OrdinalIgnoreCase)
                ? EpsonOrder
            : GenericOrder;
        // First throws if an id in an order array is missing from DrawerProfiles.All, so every id
        // here must exist there.
        return ids.Select(id => DrawerProfiles.All.First(p => p.Id == id)).ToArray();
    }

    private static readonly string[] EpsonOrder =
        ["escpos-pin2", "escpos-tiempo-real", "escpos-pin5", "escpos-largo",
            "star-bel"];

    /// <summary>Una Star primero con su comando nativo, luego el ESC/POS.</summary>
    private static readonly string[] StarOrder =
        ["star-bel", "escpos-pin2", "escpos-largo", "escpos-pin5",
            "escpos-tiempo-real"];

    /// <summary>Fabricante desconocido: lo más común primero.</summary>
    private static readonly string[] GenericOrder =
        ["escpos-pin2", "escpos-largo", "escpos-pin5", "escpos-tiempo-real",
            "star-bel"];

    public const string HardwareAdvice =
        "Revise que el cable del cajón esté en el puerto DK o RJ11, que el " +
        "voltaje coincida (12 V o 24 V) y que la impresora esté encendida. Si " +
        "tiene el manual, pruebe su comando en Comando personalizado.";

    /// <summary>
    /// Recorre los perfiles y se detiene en el primero que abre.
    ///
    /// Se detiene también ante Indeterminate — aunque el comando haya salido,
    /// el cajón pudo haberse abierto sin poder confirmarlo, y enviar el
    /// siguiente sería arriesgar dos aperturas — y ante NotSent: sin impresora
    /// no hay nada que medir y la demora sería inútil.
    ///
    /// El diálogo se muestra ANTES de enviar y entre intentos hay una pausa.
    /// </summary>
    /// <remarks>
    /// <paramref name="send"/> envía E informa el resultado; sólo si salió y
    /// el operador respondió que no abrió pasa a la siguiente secuencia.
    /// </remarks>
    public static async Task<PulseSearchResult> RunAsync(
        string driverName,
        Func<DrawerProfile, int, int, Task<bool>> confirmSend,
        Func<DrawerProfile, Task<bool>> askOpened,
        Func<DrawerProfile, Task<PulseResult>> send,
        Func<Task> pause)
    {
        // Each order array holds five profiles, so the search sends at most five commands.
        IReadOnlyList<DrawerProfile> all = Order(driverName);
        var tried = new List<string>();
        for (var i = 0; i < all.Count; i++)
        {
            DrawerProfile profile = all[i];
            // The operator confirms before every send, with a 1-based position and the total, for
            // example 2 of 5; declining ends the search at once.
            if (!await confirmSend(profile, i + 1, all.Count))
                return new PulseSearchResult(null, tried,
                    $"Búsqueda cancelada. Se probaron {tried.Count} perfil(es).");
            // No pause before the first send, only between attempts.
            if (i > 0) await pause();
            PulseResult result = await send(profile);
            // NotSent returns before the profile is recorded, so Tried counts only commands that
            // left.
            if (result.Outcome == PulseOutcome.NotSent)
                return new PulseSearchResult(null, tried,
                    $"La búsqueda se detuvo: {result.Message}");
            // Recorded before the outcome checks, so an Indeterminate attempt still appears in
            // Tried.
            tried.Add(profile.Name);
            // Stopping here avoids a second send when the first may already have opened the
            // drawer.
            if (result.Outcome == PulseOutcome.Indeterminate)
                return new PulseSearchResult(null, tried,
                    "La búsqueda se detuvo porque no se sabe si el pulso llegó. " +
                    "Revise el cajón antes de seguir. " + result.Message);
            // Only a yes from the operator counts as success; a no moves on to the next profile.
            if (await askOpened(profile))
                return new PulseSearchResult(profile, tried,
                    $"Abrió con: {profile.Name}. Quedó guardado para esta " +
                    "impresora.");
        }
        // Reached only when every profile was sent and the operator denied each one.
        return new PulseSearchResult(null, tried,
            $"Ningún perfil abrió el cajón ({tried.Count} probados). {HardwareAdvice}");
    }
}

public static class SelfTest
{
    /// <summary>
    /// Returns 0 when all checks pass and 1 on the first failure; both cases try to write the JSON
    /// report, and checks keeps the names passed so far.
    /// </summary>
    public static int Run(string? outputPath = null)
    {
        var checks = new List<string>();
        try
        {
            // A fresh GUID folder per run keeps parallel or earlier runs from sharing files.
            var root = Path.Combine(Path.GetTempPath(), $"zenvalix-self-test-{Guid.NewGuid():N}");
            Directory.CreateDirectory(root);
            var backup = Path.Combine(root, "Infocaja.bak");
            File.WriteAllBytes(backup, [1, 2, 3, 4, 5, 6, 7, 8]);
            var hash = Sha256Util.HashFile(backup);
            var manifestPath = Path.Combine(root, "backup_manifest.json");
            var manifest = JsonSerializer.Serialize(
                new
                {
                    verified = true,
                    backup_path = backup,
                    hash_sha256 = hash,
                    size = new FileInfo(backup).Length
                },
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(manifestPath, manifest);
            // Sidecar format is the hash, two spaces, then the file name, which is the format
            // ReadSidecarHash parses.
            File.WriteAllText(manifestPath + ".sha256",
                Sha256Util.HashFile(manifestPath) +
                "  backup_manifest.json");
            var baselinePath = Path.Combine(root, "security_baseline.json");
            File.WriteAllText(baselinePath,
                JsonSerializer.Serialize(new { sa_allowed = false }));
            File.WriteAllText(baselinePath + ".sha256",
                Sha256Util.HashFile(baselinePath) +
                "  security_baseline.json");
            // The untouched files must validate; this is the positive case.
            var validation = new BackupValidator().Validate(manifestPath, baselinePath);
            if (!validation.Ok) throw new InvalidOperationException("La validación válida falló.");
            checks.Add("validación de manifiesto y baseline");
            // The backup is overwritten after the manifest was hashed, so validation must now fail
            // on the hash mismatch.
            File.WriteAllBytes(backup, [9, 9, 9]);
            if (new BackupValidator().Validate(manifestPath, baselinePath).Ok)
                throw new InvalidOperationException("La validación no detectó un .bak alterado.");
            checks.Add("detección de .bak alterado");
            var plan = new AccessPlanBuilder().Build("usuario_existente");
            // The plan must cover exactly six tables, with apply and pulse transport both off.
            if (plan.Tables.Count != 6 || plan.ApplyEnabled || plan.PulseTransport)
                throw new InvalidOperationException("Plan de acceso inválido.");
            checks.Add("plan de solo lectura, sin pulsos");
            if (MainForm.AutoStartRealObservationForTest)
                throw new InvalidOperationException("La observación real no debe iniciarse automáticamente.");
            checks.Add("observación real no se inicia automáticamente");
            // Every discovered instance must pass LocalServerPolicy.IsLocal; one remote server
            // fails the whole run.
            if (new InfocajaDiscovery().Discover(true).Instances.Any(i => !LocalServerPolicy.IsLocal(i.Server)))
                throw new InvalidOperationException("La detección propuso un servidor no local.");
            checks.Add("detección de Infocaja limitada a SQL local");
            // Only checks that reading the inventory does not throw.
            new PrinterInventory().Read();
            checks.Add("inventario de impresoras de solo lectura sin cambios");
            var source = new DemoInfocajaSource();
            // The first batch is the baseline and must yield no events; later batches must yield
            // the five kinds in exactly this order.
            var detector = new ObservationDetector(null, 0, 0, 0d, 30d, 5d, 10d);
            var baseline = source.ReadBatchAsync(CancellationToken.None).GetAwaiter().GetResult();
            if (detector.Process(baseline, source.ModeLabel).Count != 0)
                throw new InvalidOperationException("La línea base de demostración generó eventos.");
            var observed = new List<ObservationKind>();
            // Reads until the demo source is drained, so the expected list depends on its fixed
            // content.
            while (source.Remaining > 0)
            {
                var batch = source.ReadBatchAsync(CancellationToken.None).GetAwaiter().GetResult();
                observed.AddRange(detector.Process(batch, source.ModeLabel)
                    .Select(e => e.Kind));
            }
            ObservationKind[] expected =
            [
                ObservationKind.Efectivo, ObservationKind.Tarjeta,
                ObservationKind.Mixto, ObservationKind.Devolucion,
                ObservationKind.Ambiguo
            ];
            // SequenceEqual is order-sensitive, so a right set of kinds in a different order still
            // fails.
            if (!observed.SequenceEqual(expected))
                throw new InvalidOperationException("La demostración no reprodujo los cinco tipos.");
            checks.Add("demostración efectivo/tarjeta/mixto/devolución/ambiguo");
            // The temp folder is removed only on success; a failure leaves it in place.
            Directory.Delete(root, recursive: true);
            var result = new SelfTestResult
            {
                Ok = true,
                Version = typeof(SelfTest).Assembly.GetName().Version?.ToString() ?? "desconocida",
                Checks = checks
            };
            // Without an output path the report goes to a fixed name in the temp folder,
            // overwriting the previous run.
            File.WriteAllText(string.IsNullOrWhiteSpace(outputPath)
                    ? Path.Combine(Path.GetTempPath(), "zenvalix-self-test.json")
                    : Path.GetFullPath(outputPath),
                JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception ex)
        {
            // Error keeps only the exception message, and Checks shows how far the run got.
            var result = new SelfTestResult
            {
                Ok = false,
                Version = typeof(SelfTest).Assembly.GetName().Version?.ToString() ?? "desconocida",
                Checks = checks,
                Error = ex.Message
            };
            // A failure writing the report is swallowed so the exit code 1 still comes back.
            try
            {
                File.WriteAllText(string.IsNullOrWhiteSpace(outputPath)
                        ? Path.Combine(Path.GetTempPath(), "zenvalix-self-test.json")
                        : Path.GetFullPath(outputPath),
                    JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
            return 1;
        }
    }
}

internal static class Sha256Util
{
    public static string HashFile(string path)
    {
        // Streams the file instead of loading it whole, so large backups hash without a full copy
        // in memory.
        using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Lowercase hex, 64 characters, the same form ReadSidecarHash returns, so the two compare
        // directly.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Lee el hash de un sidecar con el formato '&lt;hash&gt;  &lt;archivo&gt;'.
    /// Acepta mayúsculas y lo devuelve en minúsculas; si no hay hash, null.
    /// </summary>
    public static string? ReadSidecarHash(string path)
    {
        if (!File.Exists(path)) return null;
        // Trim removes leading whitespace, and the regex is anchored at the start, so indented
        // content still matches.
        var firstLine = File.ReadAllText(path, Encoding.UTF8).Trim();
        // At least one whitespace character must follow the hash; a bare hash with nothing after
        // it gives null.
        var match = Regex.Match(firstLine, @"^([0-9a-fA-F]{64})\s+");
        return !match.Success ? null : match.Groups[1].Value.ToLowerInvariant();
    }
}
