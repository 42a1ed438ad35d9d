/*
 * Exercises the desktop preparation checks against files and values built inside each test. The
 * backup validator reads a manifest, a security baseline and their SHA-256 sidecars from a
 * temporary folder that belongs to one test instance. The SQL permission evaluator works on
 * hand-made permission snapshots. The SQL error policy, the local-setup and server policies,
 * endpoint matching and the read-only access plan are called directly. xUnit makes a new instance
 * for each test, so the constructor creates a unique folder and Dispose deletes it with everything
 * inside. The backup tests first write a valid set, then change exactly one piece, so each failing
 * check traces back to that one change.
 */
using System.Text.Json;

namespace ZenvaLix.Desktop.Tests;

public sealed class PreparationTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps separate or repeated runs from sharing files. Backup, Manifest
    /// and Baseline are fixed names inside this folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zenvalix-prep-" + Guid.NewGuid().ToString("N"));
    private string Backup => Path.Combine(_root, "Infocaja.bak");
    private string Manifest => Path.Combine(_root, "backup_manifest.json");
    private string Baseline => Path.Combine(_root, "security_baseline.json");

    public PreparationTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // Writes the file and its '<hash>  <name>' sidecar, as SelfTest does.
    private static void WriteSigned(string path, object content)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(content));
        // The sidecar holds the hex hash, two spaces and the bare file name. It is hashed after
        // the JSON is written, so a file rewritten through this helper keeps a matching sidecar. A
        // file rewritten any other way would not.
        File.WriteAllText(path + ".sha256", Sha256Util.HashFile(path) + "  " + Path.GetFileName(path));
    }

    private void WriteValidSet()
    {
        // Eight bytes, so that the manifest's size of 8 and the hash taken just below describe
        // exactly this content. The cases that change the backup depend on this pairing.
        File.WriteAllBytes(Backup, [1, 2, 3, 4, 5, 6, 7, 8]);
        // hash_sha256 and size come from the backup as it was just written. The manifest stays
        // consistent until a case changes the backup.
        WriteSigned(Manifest, new { verified = true, backup_path = Backup, hash_sha256 = Sha256Util.HashFile(Backup), size = 8L });
        WriteSigned(Baseline, new { sa_allowed = false });
    }

    /// <summary>
    /// The expected checks in their reported order. The tests compare the whole sequence, so
    /// renaming, dropping or reordering a check makes them fail.
    /// </summary>
    private static readonly string[] CheckNames =
        ["Integridad del manifiesto", "Integridad de la línea base", "Respaldo verificado", "Archivo de respaldo", "Línea base sin sa"];

    [Fact]
    public void BackupValidatorPassesFilesMadeAsSelfTestMakesThem()
    {
        WriteValidSet();
        var result = new BackupValidator().Validate(Manifest, Baseline);
        // The message lists every check with its detail, so a failure shows which check refused
        // the valid set.
        Assert.True(result.Ok, string.Join("\n", result.Checks.Select(c => c.Name + ": " + c.Detail)));
        Assert.Equal(CheckNames, result.Checks.Select(c => c.Name));
    }

    [Theory]
    [InlineData("manifest-sidecar-altered", "Integridad del manifiesto")]
    [InlineData("baseline-sidecar-missing", "Integridad de la línea base")]
    [InlineData("baseline-sidecar-no-hash", "Integridad de la línea base")]
    [InlineData("not-verified", "Respaldo verificado")]
    [InlineData("backup-missing", "Archivo de respaldo")]
    [InlineData("backup-wrong-size", "Archivo de respaldo")]
    [InlineData("backup-wrong-hash", "Archivo de respaldo")]
    [InlineData("size-not-a-number", "Archivo de respaldo")]
    [InlineData("sa-allowed", "Línea base sin sa")]
    public void BackupValidatorFailsOnlyTheBrokenCheckAndListsTheRest(string fault, string failing)
    {
        WriteValidSet();
        // Hash of the valid eight-byte backup. The cases that rewrite the manifest reuse it, so
        // only the field under test differs.
        var hash = Sha256Util.HashFile(Backup);
        switch (fault)
        {
            // Sixty-four zeros have the shape of a SHA-256 hex digest but do not match the
            // manifest. Only the manifest integrity check should fail.
            case "manifest-sidecar-altered": File.WriteAllText(Manifest + ".sha256", new string('0', 64) + "  backup_manifest.json"); break;
            case "baseline-sidecar-missing": File.Delete(Baseline + ".sha256"); break;
            // A sidecar whose hash part is not a full digest must fail the baseline check, exactly
            // as a missing sidecar does.
            case "baseline-sidecar-no-hash": File.WriteAllText(Baseline + ".sha256", "abc  security_baseline.json"); break;
            case "not-verified": WriteSigned(Manifest, new { verified = false, backup_path = Backup, hash_sha256 = hash, size = 8L }); break;
            case "backup-missing": File.Delete(Backup); break;
            // Three bytes against a manifest size of 8. The next case keeps eight bytes so that
            // only the hash differs. Both must land on the backup-file check.
            case "backup-wrong-size": File.WriteAllBytes(Backup, [9, 9, 9]); break;
            case "backup-wrong-hash": File.WriteAllBytes(Backup, [9, 9, 9, 9, 9, 9, 9, 9]); break;
            // A malformed manifest must yield a failing line, not an exception.
            case "size-not-a-number": WriteSigned(Manifest, new { verified = true, backup_path = Backup, hash_sha256 = hash, size = "8" }); break;
            case "sa-allowed": WriteSigned(Baseline, new { sa_allowed = true }); break;
        }

        var result = new BackupValidator().Validate(Manifest, Baseline);

        Assert.False(result.Ok);
        Assert.Equal(CheckNames, result.Checks.Select(c => c.Name));
        // The test asserts the full name list and then exactly one failing name. Together these
        // show that validation goes on past a failed check and reports every later check.
        Assert.Equal([failing], result.Checks.Where(c => !c.Ok).Select(c => c.Name));
    }

    [Fact]
    public void DependencyInspectorOffWindowsReportsEachEntryAsUncheckable()
    {
        var results = new DependencyInspector().Inspect();

        // Only the first word of each name is compared, so the rest of each name can change. The
        // test expects a host that is not Windows, where every entry must fail with the
        // uncheckable text instead of throwing.
        Assert.Equal(["Windows", "ODBC", "Servicio"], results.Select(r => r.Name.Split(' ')[0]));
        Assert.All(results, r => Assert.False(r.Ok));
        Assert.All(results, r => Assert.Contains("No se puede comprobar en este sistema", r.Detail));
    }

    /// <summary>
    /// Builds a snapshot for the login and database used across these tests, with every other
    /// positional flag false. By default SELECT is true on every required table and the write map
    /// is empty, which is the read-only case the evaluator should accept.
    /// </summary>
    private static SqlPermissionSnapshot Snapshot(bool sysAdmin = false, bool dataWriter = false,
        Dictionary<string, bool?>? select = null, Dictionary<string, bool>? write = null) =>
        new("arc_lector", "Infocaja", sysAdmin, false, false, false, false, dataWriter, false, false, false,
            select ?? AccessPlanBuilder.RequiredTables.ToDictionary(t => t, _ => (bool?)true),
            write ?? new Dictionary<string, bool>());

    [Fact]
    public void PermissionEvaluatorAcceptsReadOnlyLogin()
    {
        var r = SqlPermissionEvaluator.Evaluate(Snapshot(), AccessPlanBuilder.RequiredTables, true);

        Assert.True(r.Ok);
        Assert.True(r.ReadOnly);
        Assert.False(r.Elevated);
        Assert.All(r.Checks, c => Assert.True(c.Ok, c.Name));
        // There is one SELECT check per required table, named with the dbo schema prefix.
        Assert.Contains(r.Checks, c => c.Name == "SELECT dbo.Parametros");
        Assert.StartsWith("Conexión validada", r.Summary);
    }

    [Theory]
    [InlineData("sysadmin", "Sin rol de administrador del servidor")]
    [InlineData("db_datawriter", "Sin rol de escritura/DDL en la base")]
    public void PermissionEvaluatorRefusesElevatedAndWriterRolesAsElevated(string role, string failing)
    {
        var r = SqlPermissionEvaluator.Evaluate(
            Snapshot(sysAdmin: role == "sysadmin", dataWriter: role == "db_datawriter"), AccessPlanBuilder.RequiredTables, true);

        Assert.False(r.Ok);
        Assert.False(r.ReadOnly);
        Assert.True(r.Elevated);
        // Either role alone makes the login elevated and not read-only. The single failing check
        // names which kind of role was found.
        Assert.Equal([failing], r.Checks.Where(c => !c.Ok).Select(c => c.Name));
        Assert.StartsWith("El usuario tiene permisos elevados", r.Summary);
    }

    [Fact]
    public void PermissionEvaluatorTreatsUnknownOrDeniedSelectAsMissingButNotElevated()
    {
        var select = AccessPlanBuilder.RequiredTables.ToDictionary(t => t, _ => (bool?)true);
        // null marks a permission that could not be determined and false marks a denied one. Both
        // count as a missing SELECT, yet neither makes the login elevated, so ReadOnly stays true.
        select["Mesas"] = null;
        select["Pagos"] = false;

        var r = SqlPermissionEvaluator.Evaluate(Snapshot(select: select), AccessPlanBuilder.RequiredTables, true);

        Assert.False(r.Ok);
        Assert.True(r.ReadOnly);
        Assert.False(r.Elevated);
        // The names are sorted before comparing, so the order in which the evaluator lists tables
        // does not matter here.
        Assert.Equal(["SELECT dbo.Mesas", "SELECT dbo.Pagos"], r.Checks.Where(c => !c.Ok).Select(c => c.Name).OrderBy(n => n));
        Assert.StartsWith("Conexión no válida", r.Summary);
    }

    [Fact]
    public void PermissionEvaluatorReportsSchemaProblem()
    {
        // With an otherwise valid snapshot, the schema text becomes the detail of the single
        // failing check, and the summary reports a schema mismatch.
        var r = SqlPermissionEvaluator.Evaluate(Snapshot(), AccessPlanBuilder.RequiredTables, true, schemaProblem: "Falta Pagos.Importe");

        Assert.False(r.Ok);
        Assert.False(r.Elevated);
        var failed = Assert.Single(r.Checks, c => !c.Ok);
        Assert.Equal("Falta Pagos.Importe", failed.Detail);
        Assert.StartsWith("La base no coincide con el esquema", r.Summary);
    }

    [Fact]
    public void PermissionEvaluatorWithoutSnapshotCarriesOnlyTheFailure()
    {
        // A null snapshot gives one 'Conexión SQL' check that carries the given message, with no
        // per-table checks and ReadOnly false.
        var r = SqlPermissionEvaluator.Evaluate(null, AccessPlanBuilder.RequiredTables, true, "Tiempo de espera agotado");

        Assert.False(r.Ok);
        Assert.False(r.ReadOnly);
        var check = Assert.Single(r.Checks);
        Assert.Equal(("Conexión SQL", false, "Tiempo de espera agotado"), (check.Name, check.Ok, check.Detail));
    }

    [Fact]
    public void SqlErrorPolicySeparatesPermanentFromTransientAndNamesEachPermanentError()
    {
        // Describe must have a specific text for every permanent number (see IsPermanent's remarks).
        foreach (var n in new[] { -2146893007, 18456, 18486, 18487, 18488, 4060, 207, 208, 229 })
        {
            Assert.True(SqlErrorPolicy.IsPermanent(n), n.ToString());
            // A permanent number must get its own description, never the generic 'error SQL <n>'
            // form that the transient 1205 gets below.
            Assert.DoesNotContain("error SQL", SqlErrorPolicy.Describe(n));
        }
        Assert.False(SqlErrorPolicy.IsPermanent(-2)); // timeout
        Assert.False(SqlErrorPolicy.IsPermanent(1205)); // deadlock
        Assert.Equal("SQL rechazó el usuario o la contraseña", SqlErrorPolicy.Describe(18456));
        Assert.Equal("error SQL 1205", SqlErrorPolicy.Describe(1205));
    }

    [Fact]
    public void LocalSetupPolicyAcceptsOnlyThisMachineAndInfocaja()
    {
        // Both accepted forms: a dot-prefixed instance, and this machine's name in another letter
        // case with a port, spaces around it and a lower-case database name.
        LocalSetupPolicy.Validate(@".\SQLEXPRESS", "Infocaja", "CAJA01");
        LocalSetupPolicy.Validate(" caja01,1433 ", " infocaja ", "CAJA01");

        // A private-network address still counts as another machine for setup, although
        // LocalServerPolicy further down allows it.
        var remote = Assert.Throws<InvalidOperationException>(() => LocalSetupPolicy.Validate(@"192.168.1.20\SQLEXPRESS", "Infocaja", "CAJA01"));
        Assert.Contains("otro equipo", remote.Message);
        var database = Assert.Throws<InvalidOperationException>(() => LocalSetupPolicy.Validate("localhost", "Ventas", "CAJA01"));
        Assert.Contains("Infocaja", database.Message);
    }

    [Fact]
    public void LocalSetupPolicyQuotesIdentifiersAndMakesLongPasswords()
    {
        // The closing bracket inside the name is doubled and the whole name is wrapped in
        // brackets, so 'a]b' becomes '[a]]b]'.
        Assert.Equal("[a]]b]", LocalSetupPolicy.Identifier("a]b"));
        var password = LocalSetupPolicy.NewPassword();
        // 52 characters in total: 4 for the prefix and 48 after it. Two calls must give different
        // passwords.
        Assert.StartsWith("Arc!", password);
        Assert.Equal(52, password.Length);
        Assert.NotEqual(password, LocalSetupPolicy.NewPassword());
    }

    /// <summary>
    /// Allowed cases: the dot shorthand, IPv6 loopback, the private IPv4 blocks with and without a
    /// port or instance, IPv4 link-local, and bare or .local host names. Refused cases: an address
    /// just past the 172.16–172.31 block, a public address, an octet above 255, a fully qualified
    /// public name, IPv6 link-local and a blank name.
    /// </summary>
    [Theory]
    [InlineData(@".\SQLEXPRESS", true)]
    [InlineData("::1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("127.4.0.1", true)]
    [InlineData("192.168.1.20,1433", true)]
    [InlineData(@"172.16.0.5\SQLEXPRESS", true)]
    [InlineData("169.254.10.1", true)]
    [InlineData("caja.local", true)]
    [InlineData("CAJA01", true)]
    [InlineData("172.32.0.5", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("300.1.1.1", false)]
    [InlineData("sql.example.com", false)]
    [InlineData("fe80::1", false)]
    [InlineData(" ", false)]
    public void LocalServerPolicyAllowsOnlyLocalAndPrivateServers(string server, bool allowed) =>
        Assert.Equal(allowed, LocalServerPolicy.IsAllowed(server));

    [Theory]
    [InlineData("localhost", "CAJA01", true)]
    [InlineData(@".\SQLEXPRESS", @"caja01\sqlexpress", true)]
    [InlineData("(local),1433", @"127.0.0.1\MSSQLSERVER", true)]
    [InlineData(@"localhost\SQLEXPRESS", "localhost", false)]
    [InlineData(@"localhost\SQLEXPRESS,1433", @"localhost\SQLEXPRESS", false)]
    [InlineData("localhost,1500", "localhost", false)]
    [InlineData("OTRO", "localhost", false)]
    [InlineData(" ", " ", false)]
    [InlineData(null, "localhost", false)]
    public void SqlEndpointSameServerFoldsAliasesDefaultInstanceAndPort(string? a, string? b, bool same) =>
        Assert.Equal(same, SqlEndpoint.SameServer(a, b, "CAJA01"));

    [Fact]
    public void AccessPlanGrantsSelectOnTheSixTablesToTheLoginAndIsNeverApplied()
    {
        // Spaces around the login are trimmed. A blank login falls back to a placeholder name, as
        // the last assertion shows.
        var plan = new AccessPlanBuilder().Build(" arc_lector ");

        Assert.Equal("arc_lector", plan.Login);
        Assert.Equal(["Mesas", "Pagos", "FPagos", "Cajas", "Numeros", "Parametros"], plan.Tables);
        // Only lines starting with GRANT are compared, one per table in plan order, so the rest of
        // the preview text can change.
        var grants = plan.SqlPreview.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("GRANT"));
        Assert.Equal(plan.Tables.Select(t => $"GRANT SELECT ON [dbo].[{t}] TO [arc_lector];"), grants);
        // The plan is a preview only: it cannot be applied, uses no pulse transport and is marked
        // observation-only.
        Assert.False(plan.ApplyEnabled);
        Assert.False(plan.PulseTransport);
        Assert.True(plan.ObservationOnly);
        Assert.Equal("usuario_existente", new AccessPlanBuilder().Build("  ").Login);
    }
}
