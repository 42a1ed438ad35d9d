/*
 * Tests the update client and its rules against an in-memory HTTP handler, so no network is used.
 * The handler serves a catalog at the fixed endpoint and installer bytes at the package URL. Each
 * package's SHA-256 and length are taken from the bytes. Single tests then swap in altered bytes,
 * packages or catalogs to bring about each refusal. Downloads go to a temporary folder for each
 * instance, which Dispose removes only if a test created it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenvaLix.Desktop.Tests;

public sealed class UpdateTests : IDisposable
{
    private const string Endpoint = "https://updates.example/pilot/catalog.json";
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zenvalix-updates-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>Answers each URL with its bytes; Content-Length is sent only when asked.</summary>
    private sealed class Server(Dictionary<string, byte[]> files, bool contentLength = true) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The absolute request URI is looked up exactly, and any other URL gets 404.
            if (!files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            HttpContent content = contentLength ? new ByteArrayContent(body) : new StreamContent(new MemoryStream(body));
            // StreamContent over a MemoryStream can still compute a length, so the header is
            // cleared to make the client handle an unknown size.
            if (!contentLength) content.Headers.ContentLength = null;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    private static UpdatePackage App(byte[] data, string url = "https://updates.example/pilot/ZenvaLix.Desktop-9.0.0.exe") =>
        new("app", "ZenvaLix.Desktop-9.0.0.exe", url, Convert.ToHexString(SHA256.HashData(data)), data.Length, "app");

    private static UpdateCatalog Catalog(params UpdatePackage[] packages) => new("ZenvaLix.Desktop", "9.0.0", "Novedades", packages);

    /// <summary>
    /// Serves the serialized catalog at the endpoint and the given bytes at the first package's
    /// URL. These bytes may differ from what that package's hash and size promise.
    /// </summary>
    private static Dictionary<string, byte[]> Files(UpdateCatalog catalog, byte[] installer) => new()
    {
        [Endpoint] = JsonSerializer.SerializeToUtf8Bytes(catalog),
        [catalog.Packages[0].Url] = installer,
    };

    [Fact]
    public async Task CheckFindsNewerVersionAndDownloadIsVerified()
    {
        using var client = new UpdateClient(new Server(Files(Catalog(App(Installer)), Installer)));
        var catalog = await client.CheckAsync(Endpoint);
        // Catalog version 9.0.0 must count as newer than the running version.
        Assert.True(UpdatePolicy.IsNewer(catalog.Version, UpdateForm.CurrentVersion));
        var path = await client.DownloadAsync(catalog, Endpoint, catalog.Packages[0], _root);
        // Downloads land in a subfolder named after the catalog version, under the package's own
        // file name.
        Assert.Equal(Path.Combine(_root, "9.0.0", "ZenvaLix.Desktop-9.0.0.exe"), path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Fact]
    public void EndpointAndCatalogRulesRefuseWhatCouldMisleadTheInstaller()
    {
        // Plain HTTP, credentials in the URL and a fragment are each refused as endpoints.
        foreach (var bad in new[] { "http://updates.example/c.json", "https://u:p@updates.example/c.json", "https://updates.example/c.json#x" })
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.Endpoint(bad));
        var origin = new Uri(Endpoint);
        var app = App(Installer);
        // The unmodified catalog passes. Each refused case below changes one thing: the product,
        // the package host, a path in the file name, a short hash, an unknown kind, or an added
        // second package.
        UpdatePolicy.Validate(Catalog(app), origin);
        var refused = new[]
        {
            Catalog(app) with { Product = "Otro" },
            Catalog(app with { Url = "https://other.example/pilot/a.exe" }),
            Catalog(app with { FileName = "../ZenvaLix.exe" }),
            Catalog(app with { Sha256 = "abc" }),
            Catalog(app with { Kind = "complemento" }),
            Catalog(app, app with { Id = "otra", FileName = "Otra.exe" }),
        };
        foreach (var catalog in refused)
            Assert.Throws<InvalidDataException>(() => UpdatePolicy.Validate(catalog, origin));
        Assert.False(UpdatePolicy.IsNewer("1.0", "1.0.0.0"));
        Assert.True(UpdatePolicy.IsNewer("1.0.1", "1.0.0.9"));
        Assert.False(UpdatePolicy.IsNewer("no", "1.0"));
    }

    [Fact]
    public async Task DownloadRefusalsLeaveNoFile()
    {
        var catalog = Catalog(App(Installer));
        var altered = Encoding.ASCII.GetBytes("installer bytez");
        // Each case pairs a client with a package and the text its refusal must contain. The cases
        // are one extra byte with a Content-Length, the same bytes without one, same-length
        // altered bytes, and a package that is not in the catalog.
        var cases = new (UpdateClient Client, UpdatePackage Package, string Message)[]
        {
            (new UpdateClient(new Server(Files(catalog, [.. Installer, 0]))), catalog.Packages[0], "Tamaño publicado"),
            (new UpdateClient(new Server(Files(catalog, [.. Installer, 0]), contentLength: false)), catalog.Packages[0], "supera"),
            (new UpdateClient(new Server(Files(catalog, altered))), catalog.Packages[0], "SHA-256"),
            (new UpdateClient(new Server(Files(catalog, Installer))), catalog.Packages[0] with { Id = "otro" }, "ajeno"),
        };
        foreach (var (client, package, message) in cases)
            using (client)
            {
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(catalog, Endpoint, package, _root));
                Assert.Contains(message, error.Message);
            }
        // Every refusal must leave no file behind, whether or not the folder was created.
        Assert.Empty(Directory.Exists(_root) ? Directory.GetFiles(_root, "*", SearchOption.AllDirectories) : []);
    }

    [Fact]
    public async Task OversizedCatalogIsRefused()
    {
        // 70000 characters of notes push the serialized catalog past the client's size limit.
        var big = Catalog(App(Installer)) with { Notes = new string('x', 70000) };
        using var client = new UpdateClient(new Server(new() { [Endpoint] = JsonSerializer.SerializeToUtf8Bytes(big) }));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckAsync(Endpoint));
        Assert.Contains("demasiado grande", error.Message);
    }

    [Fact]
    public void UpdateDialogFitsAndKeepsTheStartupPreference()
    {
        Directory.CreateDirectory(_root);
        // The dialog check must return an empty collection and leave its screenshot in the folder.
        Assert.Empty(UpdateForm.CheckAndCapture(_root));
        Assert.True(File.Exists(Path.Combine(_root, "ui-actualizaciones-560.png")));
    }
}
