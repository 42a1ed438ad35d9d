using System.Net;
using System.Text;
using Microsoft.Win32;

namespace ZenvaLix.Desktop.Tests;

public sealed class CredentialTests : IDisposable
{
    private static readonly string Machine = Environment.MachineName;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zl-cred-" + Guid.NewGuid().ToString("N"));
    private readonly ProtectedCredentialStore _store;

    public CredentialTests()
    {
        Directory.CreateDirectory(_dir);
        _store = new ProtectedCredentialStore(Path.Combine(_dir, "credential.bin"));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // --- ProtectedCredentialStore binding ---

    [Fact]
    public void SavedPasswordIsHandedOutForItsDestinationWithLocalhostAndMachineNameAsOneServer()
    {
        _store.Save("s3cret", " localhost ", "Infocaja", "torbezo_sync");

        Assert.Equal(("s3cret", (string?)null), _store.LoadFor(Machine, "infocaja", "TORBEZO_SYNC ", Machine));
        var (state, credential) = _store.Read();
        Assert.Equal(StoredCredentialState.Usable, state);
        Assert.Equal(new StoredCredential("torbezo_sync", "localhost", "Infocaja", null), credential);
    }

    [Theory]
    [InlineData("OTRO-SERVIDOR", "Infocaja", "torbezo_sync", false)]
    [InlineData("localhost", "OtraBase", "torbezo_sync", false)]
    [InlineData("localhost", "Infocaja", "sa", false)]
    [InlineData("localhost", "Infocaja", "torbezo_sync", true)]
    public void SavedPasswordIsWithheldForAnotherDestinationOrMachine(string server, string database, string login, bool otherMachine)
    {
        _store.Save("s3cret", "localhost", "Infocaja", "torbezo_sync");

        var (password, rejection) = _store.LoadFor(server, database, login, otherMachine ? "OTRA-CAJA" : Machine);

        Assert.Null(password);
        Assert.False(string.IsNullOrWhiteSpace(rejection));
    }

    [Fact]
    public void GarbageFileReadsAsUnreadableAndIsRejected()
    {
        File.WriteAllBytes(Path.Combine(_dir, "credential.bin"), [1, 2, 3, 4, 5, 6, 7, 8, 9]);

        Assert.Equal(StoredCredentialState.Unreadable, _store.Read().state);
        var (password, rejection) = _store.LoadFor("localhost", "Infocaja", "torbezo_sync", Machine);
        Assert.Null(password);
        Assert.NotNull(rejection);
    }

    [Fact]
    public void SaveEnrolledKeepsTheUnitId()
    {
        _store.SaveEnrolled(new PanelCredential("caja7", "pw", "localhost", "Infocaja", 42));

        Assert.Equal(42, _store.Read().credential?.UnitId);
        Assert.Equal("pw", _store.LoadFor("localhost", "Infocaja", "caja7", Machine).Password);
    }

    // --- RememberCredentialController ---

    [Fact]
    public void UntickingDeletesTheSavedCredentialAndTickingKeepsIt()
    {
        _store.Save("s3cret", "localhost", "Infocaja", "torbezo_sync");
        var putBack = new List<bool>();
        var controller = new RememberCredentialController(_store, putBack.Add);

        Assert.Null(controller.OnToggled(true));
        Assert.True(_store.HasSaved);
        Assert.Null(controller.OnToggled(false));
        Assert.False(_store.HasSaved);
        Assert.Equal(((string?)null, (string?)null), _store.LoadFor("localhost", "Infocaja", "torbezo_sync", Machine));
        Assert.Empty(putBack);
    }

    [Fact]
    public void SaveValidatedSavesAndReportsAFailedWrite()
    {
        var controller = new RememberCredentialController(_store, _ => { });

        Assert.Null(controller.SaveValidated("s3cret", "localhost", "Infocaja", "torbezo_sync"));
        Assert.Equal("s3cret", _store.LoadFor("localhost", "Infocaja", "torbezo_sync", Machine).Password);

        // The store's folder would have to be created under a plain file.
        var blocker = Path.Combine(_dir, "blocker");
        File.WriteAllText(blocker, "");
        var broken = new RememberCredentialController(new ProtectedCredentialStore(Path.Combine(blocker, "credential.bin")), _ => { });
        Assert.NotNull(broken.SaveValidated("s3cret", "localhost", "Infocaja", "torbezo_sync"));
    }

    // --- ArcCredentialEnrollment through a real ArcPanelClient ---

    private const string IssuedJson =
        """{"ok":true,"usuario":"caja7","password":"pw7","servidor":"localhost","base_datos":"Infocaja","unidad_id":7}""";

    private sealed class PanelStub(string json, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            });
        }
    }

    private ArcCredentialEnrollment Enrollment(PanelStub panel)
        => new(new ArcPanelClient(panel, new Uri("http://127.0.0.1/api/cajon/credencial")), _store);

    // The station's name, as a technician types it, while the panel issues "localhost".
    private static readonly ArcEnrollmentTarget Target = new(Machine, "Infocaja", Machine);

    private static Task<string?> Passes(PanelCredential _, CancellationToken __) => Task.FromResult<string?>(null);

    private static Task<string?> MustNotProbe(PanelCredential _, CancellationToken __)
        => throw new InvalidOperationException("probe called");

    private static void MustNotSave(PanelCredential _) => throw new InvalidOperationException("save called");

    [Fact]
    public async Task EnrollmentSavesAProbedCredentialForThisDestination()
    {
        var result = await Enrollment(new PanelStub(IssuedJson)).EnrollAsync(" ABC123 ", Target, Passes, _store.SaveEnrolled);

        Assert.True(result.Ok, result.Message);
        Assert.Equal(("caja7", "localhost", "Infocaja", (int?)7), (result.Login, result.Server, result.Database, result.UnitId));
        Assert.Equal(7, _store.Read().credential?.UnitId);
        // The form then loads the password for what its boxes show.
        Assert.Equal("pw7", _store.LoadFor(Machine, "Infocaja", "caja7", Machine).Password);
    }

    [Fact]
    public async Task EmptyCodeIsRefusedWithoutCallingThePanel()
    {
        var panel = new PanelStub(IssuedJson);

        var result = await Enrollment(panel).EnrollAsync("  ", Target, MustNotProbe, MustNotSave);

        Assert.False(result.Ok);
        Assert.Equal(0, panel.Calls);
    }

    [Fact]
    public async Task PanelErrorIsPassedThrough()
    {
        var panel = new PanelStub("""{"ok":false,"error":"Código vencido"}""", HttpStatusCode.Gone);

        var result = await Enrollment(panel).EnrollAsync("ABC123", Target, MustNotProbe, MustNotSave);

        Assert.False(result.Ok);
        Assert.Equal("Código vencido", result.Message);
        Assert.Equal(1, panel.Calls);
    }

    [Theory]
    [InlineData("OTRO-SERVIDOR", "Infocaja")]
    [InlineData("localhost", "OtraBase")]
    public async Task CredentialForAnotherServerOrBaseIsRefused(string server, string database)
    {
        var json = IssuedJson.Replace("\"localhost\"", $"\"{server}\"").Replace("\"Infocaja\"", $"\"{database}\"");

        var result = await Enrollment(new PanelStub(json)).EnrollAsync("ABC123", Target, MustNotProbe, MustNotSave);

        Assert.False(result.Ok);
        Assert.Contains(server + " / " + database, result.Message);
        Assert.False(_store.HasSaved);
    }

    [Fact]
    public async Task SavedCredentialForAnotherDestinationBlocksEnrollment()
    {
        _store.Save("old", "localhost", "Infocaja", "torbezo_sync");

        var result = await Enrollment(new PanelStub(IssuedJson)).EnrollAsync("ABC123", Target, MustNotProbe, MustNotSave);

        Assert.False(result.Ok);
        Assert.Contains("torbezo_sync", result.Message);
        Assert.Equal("old", _store.LoadFor("localhost", "Infocaja", "torbezo_sync", Machine).Password);
    }

    [Fact]
    public async Task CredentialThatFailsTheProbeIsNotSaved()
    {
        var result = await Enrollment(new PanelStub(IssuedJson)).EnrollAsync(
            "ABC123", Target, (_, _) => Task.FromResult<string?>("Login failed"), MustNotSave);

        Assert.False(result.Ok);
        Assert.Contains("Login failed", result.Message);
        Assert.False(_store.HasSaved);
    }

    // --- ArcSettingsStore ---

    [Fact]
    public void SettingsRoundTripThroughANewFolder()
    {
        var store = new ArcSettingsStore(Path.Combine(_dir, "sub", "settings.json"));
        var settings = store.Load() with
        {
            Server = @"CAJA\SQLEXPRESS",
            Database = "Infocaja",
            Login = "caja7",
            StartWithWindows = true,
            IdCaja = 3,
            ConfirmedPulseCommandHex = "1B700019FA",
            CheckUpdatesOnStartup = false,
        };

        store.Save(settings);

        Assert.Equal(settings, new ArcSettingsStore(Path.Combine(_dir, "sub", "settings.json")).Load());
    }

    [Fact]
    public void MissingOrCorruptSettingsLoadDefaults()
    {
        var path = Path.Combine(_dir, "settings.json");
        Assert.Equal(new ArcSettings(), new ArcSettingsStore(path).Load());

        File.WriteAllText(path, "{ \"Server\": ");
        Assert.Equal(new ArcSettings(), new ArcSettingsStore(path).Load());
    }

    // --- StartupRegistration (Mono keeps HKCU under ~/.mono/registry) ---

    [Fact]
    public void StartWithWindowsCanBeEnabledAndDisabled()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The highest key that does not exist yet is removed again afterwards.
        string? created = null;
        var parts = runKey.Split('\\');
        for (var i = 1; i <= parts.Length && created is null; i++)
        {
            var candidate = string.Join("\\", parts.Take(i));
            using var key = Registry.CurrentUser.OpenSubKey(candidate);
            if (key is null) created = candidate;
        }
        object? prior;
        using (var run = Registry.CurrentUser.OpenSubKey(runKey)) prior = run?.GetValue("ZenvaLix.Desktop");

        try
        {
            StartupRegistration.Enable("/opt/zen valix/ZenvaLix.Desktop.exe");
            Assert.True(StartupRegistration.IsEnabled());
            // Quoted, so a path with spaces still starts as one command.
            using (var run = Registry.CurrentUser.OpenSubKey(runKey))
                Assert.Equal("\"/opt/zen valix/ZenvaLix.Desktop.exe\"", run?.GetValue("ZenvaLix.Desktop"));
            StartupRegistration.Disable();
            Assert.False(StartupRegistration.IsEnabled());
            StartupRegistration.Disable();
        }
        finally
        {
            if (created is not null)
                Registry.CurrentUser.DeleteSubKeyTree(created, throwOnMissingSubKey: false);
            else if (prior is not null)
                using (var run = Registry.CurrentUser.CreateSubKey(runKey)) run.SetValue("ZenvaLix.Desktop", prior);
            else
                StartupRegistration.Disable();
        }
    }
}
