/*
 * Fetches a JSON update catalog over HTTPS, checks it against fixed rules, and saves a chosen
 * package to disk only once its byte count and SHA-256 match the catalog. UpdatePolicy holds the
 * checks, and UpdateClient does the network and file work. UpdateClient runs Validate after
 * fetching a catalog and again on whatever catalog DownloadAsync receives, checked against the
 * endpoint passed in.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZenvaLix.Desktop;
public sealed record UpdateCatalog(string Product, string Version, string Notes, UpdatePackage[] Packages);
public static class UpdatePolicy
{
    /// <summary>
    /// 350 MiB, or 367,001,600 bytes. A package Size above this fails Validate.
    /// </summary>
    public const long MaxPackageBytes = 350L * 1024 * 1024;
    /// <summary>
    /// Accepts only an absolute https URI with no user info and no fragment, and throws for
    /// anything else. It is used for the catalog address and for every package Url.
    /// </summary>
    public static Uri Endpoint(string value) { if (!Uri.TryCreate(value, UriKind.Absolute, out var u) || u.Scheme != "https" || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Fragment)) throw new InvalidDataException("Use un catálogo HTTPS sin usuario ni contraseña en la URL."); return u; }
    public static bool IsNewer(string proposed, string current) => Version.TryParse(proposed, out var p) && Version.TryParse(current, out var c) && NormalizeVersion(p) > NormalizeVersion(c);
    private static Version NormalizeVersion(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
    public static void Validate(UpdateCatalog catalog, Uri origin)
    {
        if (catalog.Product != "ZenvaLix.Desktop" || !Version.TryParse(catalog.Version, out _) || catalog.Notes is null || catalog.Notes.Length > 20000 || catalog.Packages is null || catalog.Packages.Length is < 1 or > 10) throw new InvalidDataException("Catálogo de ARC Cajón no válido.");
        // Ids and file names must be unique across packages, ignoring case, so "Setup.exe" and
        // "setup.EXE" collide.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in catalog.Packages)
        {
            // GetLeftPart(Authority) keeps scheme, host and port, so a package on a different host
            // or port from the catalog is rejected.
            if (Endpoint(p.Url).GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority)) throw new InvalidDataException("El paquete debe estar en el mismo servidor HTTPS del catálogo.");
            // A file name must start with a letter or digit, have 1 to 111 characters before a
            // .exe or .msi extension, and contain no path separators. Sha256 must be exactly 64
            // hex digits.
            if (string.IsNullOrWhiteSpace(p.Id) || !ids.Add(p.Id) || string.IsNullOrWhiteSpace(p.FileName) || !names.Add(p.FileName) || !Regex.IsMatch(p.FileName ?? "", @"^[A-Za-z0-9][A-Za-z0-9._-]{0,110}\.(exe|msi)$", RegexOptions.IgnoreCase) || p.Kind is not ("app" or "complemento") || p.Size is <= 0 or > MaxPackageBytes || !Regex.IsMatch(p.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))throw new InvalidDataException("Paquete inválido: nombre, tamaño, tipo o SHA-256.");
        }
        // Exactly one package may have kind "app". The remaining packages, up to the ten-package
        // cap, are "complemento".
        if (catalog.Packages.Count(p => p.Kind is "app") != 1) throw new InvalidDataException("El catálogo debe incluir un solo instalador de ARC Cajón.");
    }
}
public sealed class UpdateClient(HttpMessageHandler? handler = null) : IDisposable
{
    /// <summary>
    /// With the default handler, redirects are not followed, so a 3xx reply fails
    /// EnsureSuccessStatusCode.
    /// </summary>
    private readonly HttpClient _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    public async Task<UpdateCatalog> CheckAsync(string endpoint, CancellationToken token = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // This 30-second limit is linked to the caller's token, so either one cancels the request.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        token = deadline.Token;
        var origin = UpdatePolicy.Endpoint(endpoint);
        using var r = await _http.GetAsync(origin, HttpCompletionOption.ResponseHeadersRead, token);
        r.EnsureSuccessStatusCode();
        using var stream = await r.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192]; int read;
        // The limit is checked before each write, so exactly 65,536 bytes pass and one more byte
        // throws. With 8,192-byte reads, eight full chunks fit.
        while ((read = await stream.ReadAsync(chunk, token)) > 0) { if (buffer.Length + read > 65536) throw new InvalidDataException("Catálogo demasiado grande."); buffer.Write(chunk, 0, read); }
        var catalog = System.Text.Json.JsonSerializer.Deserialize<UpdateCatalog>(buffer.ToArray(), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Catálogo vacío.");
        UpdatePolicy.Validate(catalog, origin); return catalog;
    }
    public async Task<string> DownloadAsync(UpdateCatalog catalog, string endpoint, UpdatePackage package, string root, CancellationToken token = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(5));
        token = deadline.Token;
        UpdatePolicy.Validate(catalog, UpdatePolicy.Endpoint(endpoint));
        if (!catalog.Packages.Contains(package)) throw new InvalidDataException("Paquete ajeno al catálogo.");
        // Files go under a folder named after the catalog version, for example
        // root/1.4.0/Setup.exe.
        var dir = Path.Combine(root, catalog.Version); Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, package.FileName);
        // Data is written first to a uniquely named .partial file beside the target, so a failed
        // or cancelled download never leaves a partial file at the final path.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var r = await _http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, token);
            r.EnsureSuccessStatusCode();
            // When Content-Length is present it must equal Size. Without it, the running total
            // below is the only size check.
            if (r.Content.Headers.ContentLength is { } len && len != package.Size) throw new InvalidDataException("Tamaño publicado diferente.");
            using var input = await r.Content.ReadAsStreamAsync(token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            // CreateNew throws if the temp name already exists. The stream closes before the hash
            // is checked and the file is moved.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var chunk = new byte[65536]; int read;
                while ((read = await input.ReadAsync(chunk, token)) > 0)
                {
                    total += read; if (total > package.Size) throw new InvalidDataException("Descarga supera el tamaño publicado.");
                    hash.AppendData(chunk, 0, read);
                    await output.WriteAsync(chunk.AsMemory(0, read), token);
                }
            }
            // ToHexString returns uppercase hex, which is why the comparison with the catalog
            // value ignores case.
            if (total != package.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Descarga rechazada: tamaño o SHA-256 no coincide.");
            // This overwrites any existing file at the path. After the move the temp file is gone,
            // so the finally block removes only leftovers from a failed attempt.
            File.Move(temp, path, true);
            return path;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void Dispose() => _http.Dispose();
}
