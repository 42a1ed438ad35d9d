/*
 * A Windows Forms dialog that fetches an update catalog, lists its packages, then downloads, backs
 * up and launches an installer. CheckAsync stores `_catalog` and `_checkedEndpoint`, and
 * InstallAsync reads both, so a successful check must come first. Busy toggles the shared
 * CancellationTokenSource and which controls are enabled. InstallAsync polls the `_canInstall`
 * callback at several points, hashes the download and its backup copies with SHA-256, and launches
 * the installer elevated. An app package then closes the form and calls `_exit`. CheckAndCapture
 * is a static layout check that renders the form at two widths.
 */
using ZenvaLix.Desktop;
using System.Diagnostics;
using System.Text.Json;

namespace ZenvaLix.Desktop;

public sealed class UpdateForm : Form
{
    public UpdateForm(ArcSettingsStore settings, Func<bool> canInstall, Action exit, Action? persistSettings = null)
    {
        // `_canInstall` is polled before confirmation, after the download and just before launch.
        // `_persistSettings` is optional and runs after the download. `_exit` runs only once an
        // app installer has started.
        _settings = settings; _canInstall = canInstall; _exit = exit; _persistSettings = persistSettings;
        Text = "ARC Cajón — Actualizaciones y complementos";
        Font = new Font("Segoe UI", 10F);
        MinimumSize = new Size(560, 480);
        Size = new Size(760, 600);
        StartPosition = FormStartPosition.CenterParent;

        _url = new TextBox { Dock = DockStyle.Fill };
        _notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        _packages = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        _check = new Button { Text = "Buscar actualizaciones", AutoSize = true };
        _install = new Button { Text = "Actualizar", AutoSize = true, Enabled = false };
        _automatic = new CheckBox { Text = "Buscar al abrir ARC Cajón (solo aviso)", AutoSize = true };
        _cancel = new Button { Text = "Cancelar descarga", AutoSize = true, Enabled = false };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 9 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 5, which holds the notes, takes all remaining height. Every other row sizes to its
        // content, and rows 1 and 4 stay empty.
        for (var i = 0; i < 9; i++) layout.RowStyles.Add(new RowStyle(i == 5 ? SizeType.Percent : SizeType.AutoSize, i == 5 ? 100 : 0));
        layout.Controls.Add(new Label { Text = "Actualizaciones ARC · canal de pruebas", AutoSize = true }, 0, 0);
        _url.Visible = false;
        _url.ReadOnly = true;
        layout.Controls.Add(_automatic, 0, 2);
        layout.Controls.Add(_check, 0, 3);
        _packages.Visible = false;
        layout.Controls.Add(_notes, 0, 5);
        layout.Controls.Add(_install, 0, 6);
        var hint = new Label { Text = "No se instala mientras se observan cobros o hay una prueba de apertura. Cada complemento requiere confirmación.", AutoSize = true, Dock = DockStyle.Top };
        layout.Controls.Add(hint, 0, 7);
        // Caps the hint's width at the layout's inner width minus 12, with a floor of 100, so the
        // long label wraps instead of widening the form. A height of 0 means no height limit.
        layout.SizeChanged += (_, _) => hint.MaximumSize = new Size(Math.Max(100, layout.ClientSize.Width - layout.Padding.Horizontal - 12), 0);
        layout.Controls.Add(_cancel, 0, 8);
        Controls.Add(layout);

        var saved = settings.Load();
        _url.Text = "https://updates.example/pilot/catalog.json";
        _automatic.Checked = saved.CheckUpdatesOnStartup;
        _notes.Text = "Servidor ARC configurado. Pulsa Buscar para consultar la versión y sus novedades.\r\nNo se descarga ni se instala nada al abrir.";
        // Any text change drops the fetched catalog and the package list, so Install needs a fresh
        // check.
        _url.TextChanged += (_, _) => { _catalog = null; _install.Enabled = false; _packages.Items.Clear(); };
        _check.Click += async (_, _) => await CheckAsync();
        _install.Click += async (_, _) => await InstallAsync();
        _cancel.Click += (_, _) => _operation?.Cancel();
        // Reloads the settings before saving so that only this flag changes. A failed save is
        // shown in the notes instead of being thrown.
        _automatic.CheckedChanged += (_, _) => { try { _settings.Save(_settings.Load() with { CheckUpdatesOnStartup = _automatic.Checked }); } catch (Exception ex) { _notes.Text = "No se pudo guardar la preferencia: " + ex.Message; } };
        // While an operation runs, closing cancels it and keeps the form open. The user has to
        // close again once Busy(false) has run.
        FormClosing += (_, e) => { if (_busy) { _operation?.Cancel(); e.Cancel = true; } };
        FormClosed += (_, _) => _client.Dispose();
    }

    /// <summary>
    /// ToString(3) gives major.minor.build, such as 1.4.2. It falls back to 0.0.0 when the assembly
    /// has no version.
    /// </summary>
    public static string CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Passing true creates a new token source and passing false disposes it. Install is enabled
    /// only when idle and the fetched catalog's version is newer than the running one.
    /// </summary>
    void Busy(bool value)
    {
        if (value) _operation = new CancellationTokenSource();
        else { _operation?.Dispose(); _operation = null; }
        _cancel.Text = "Cancelar descarga";
        _cancel.Enabled = value;
        _busy = value;
        _check.Enabled = !value;
        _url.Enabled = !value;
        _packages.Enabled = !value;
        _automatic.Enabled = !value;
        _install.Enabled = !value && _catalog is not null && UpdatePolicy.IsNewer(_catalog.Version, CurrentVersion);
    }

    /// <summary>
    /// Builds the form over a throwaway settings file, with a `_canInstall` that returns false and
    /// an exit action that throws. It checks that four controls fit inside the client area at
    /// widths 760 and 560, saves a PNG for each width, then confirms that unchecking the startup
    /// box was saved. It returns the failure messages, which is an empty list when everything
    /// passes.
    /// </summary>
    internal static IReadOnlyList<string> CheckAndCapture(string directory)
    {
        var failures = new List<string>();
        var dataRoot = Path.Combine(Path.GetTempPath(), "cajon-update-ui-" + Guid.NewGuid().ToString("N"));
        try
        {
            var settings = new ArcSettingsStore(Path.Combine(dataRoot, "settings.json"));
            using var form = new UpdateForm(settings, () => false, () => throw new InvalidOperationException("No instalar en smoke."));
            form.Show();
            foreach (var width in new[] { 760, 560 })
            {
                form.Width = width;
                form.PerformLayout();
                Application.DoEvents();
                foreach (var required in new Control[] { form._check, form._install, form._cancel, form._notes })
                    if (!form.ClientRectangle.Contains(form.RectangleToClient(required.RectangleToScreen(required.ClientRectangle))))
                        failures.Add($"Actualizador recortado {width}: {required.GetType().Name}");
                using var bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                bitmap.Save(Path.Combine(directory, $"ui-actualizaciones-{width}.png"));
            }
            form._automatic.Checked = false;
            // Unchecking fires the CheckedChanged handler, which saves. Reading true back
            // therefore means the save did not take effect.
            if (settings.Load().CheckUpdatesOnStartup) failures.Add("No persistió desactivar búsqueda al inicio.");
            form.Close();
        }
        catch (Exception ex) { failures.Add("Actualizador UI: " + ex.Message); }
        finally { if (Directory.Exists(dataRoot)) Directory.Delete(dataRoot, true); }
        return failures;
    }

    async Task CheckAsync()
    {
        // Guards against a second check while an operation is still running.
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(_url.Text)) _url.Text = "https://updates.example/pilot/catalog.json";
        Busy(true);
        try
        {
            // The normalized absolute URI is what gets saved and is later passed to DownloadAsync.
            var endpoint = UpdatePolicy.Endpoint(_url.Text.Trim()).AbsoluteUri;
            var catalog = await _client.CheckAsync(endpoint, _operation!.Token);
            _catalog = catalog; _checkedEndpoint = endpoint;
            // Settings are saved only after the catalog was fetched successfully.
            _settings.Save(_settings.Load() with
            {
                UpdateCatalogUrl = endpoint,
                CheckUpdatesOnStartup = _automatic.Checked
            });
            _packages.Items.Clear();
            foreach (var package in catalog.Packages)
                _packages.Items.Add($"{package.Kind}: {package.Id} — {package.FileName} ({package.Size / 1024 / 1024} MB)");
            // Preselects the app package. FindIndex returns -1 when there is none, which leaves
            // nothing selected, so InstallAsync returns at once.
            _packages.SelectedIndex = Array.FindIndex(catalog.Packages, p => p.Kind == "app");
            _notes.Text = $"Instalada: {CurrentVersion}    Disponible: {catalog.Version}\r\n" + (UpdatePolicy.IsNewer(catalog.Version, CurrentVersion) ? "Nueva versión disponible." : "No hay una versión posterior de la aplicación.") + "\r\n\r\nQué tiene de nuevo\r\n" + catalog.Notes;
        }
        catch (Exception ex) { _catalog = null; _notes.Text = "No se pudo consultar el catálogo. No se instaló nada.\r\n" + ex.Message; }
        finally { Busy(false); }
    }

    async Task InstallAsync()
    {
        // Requires an idle form, a fetched catalog and a selected package.
        if (_busy || _catalog is null || _packages.SelectedIndex < 0) return;
        var catalog = _catalog;
        var package = catalog.Packages[_packages.SelectedIndex];
        if (!_canInstall()) { MessageBox.Show(this, "Detenga la observación y cualquier prueba de apertura antes de actualizar."); return; }
        // App packages must be strictly newer than the running version. Add-on packages skip this
        // check.
        if (package.Kind == "app" && !UpdatePolicy.IsNewer(catalog.Version, CurrentVersion)) { MessageBox.Show(this, "No se permite instalar una versión igual o anterior desde el actualizador."); return; }
        var warning = $"¿Descargar e instalar {package.FileName} desde el servidor configurado?\r\n" +
                      "Windows puede pedir elevación. Se respaldará esta aplicación y su configuración antes de iniciar el instalador.";
        // The default button is No, so pressing Enter does not confirm.
        if (MessageBox.Show(this, warning, "Confirmar actualización", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        Busy(true);
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvaLix", "updates");
            _notes.Text += "\r\nDescargando y verificando SHA-256...";
            var path = await _client.DownloadAsync(catalog, _checkedEndpoint, package, root, _operation!.Token);
            // Checked again because the operating state may have changed during the download.
            if (!_canInstall()) throw new InvalidOperationException("Cambió el estado de operación. Instalación cancelada.");
            _persistSettings?.Invoke();
            // The timestamp plus a GUID keeps two backups made in the same second in separate
            // folders.
            var backup = Path.Combine(root, "rollback", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            var source = Environment.ProcessPath;
            if (source is null || !source.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("No se identificó el EXE instalado; no se iniciará el instalador.");
            var verified = new List<object>();
            // Hashes the source, copies it, then hashes the copy, and a mismatch aborts the
            // install. File.Copy without overwrite throws if the name already exists in the
            // folder.
            static void Copy(string src, string name, string backupDir, List<object> manifest)
            {
                var hash = Sha256Util.HashFile(src); var destination = Path.Combine(backupDir, name);
                File.Copy(src, destination);
                if (!Sha256Util.HashFile(destination).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El respaldo no pasó la verificación; instalación cancelada.");
                manifest.Add(new { name, size = new FileInfo(destination).Length, sha256 = hash });
            }
            Copy(source, "ZenvaLix.Desktop.exe", backup, verified);
            // The parent of root is LocalApplicationData\ZenvaLix. Only the files directly in it
            // are copied, each with a user- prefix, and subfolders are skipped.
            foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(root)!))
                Copy(file, "user-" + Path.GetFileName(file), backup, verified);
            // Writes the name, size and hash of every copied file, with the EXE first.
            File.WriteAllText(Path.Combine(backup, "SHA256-MANIFEST.json"), JsonSerializer.Serialize(verified));
            File.WriteAllText(Path.Combine(backup, "LEEME.txt"), "Respaldo previo de ARC Cajón " + CurrentVersion + "\r\nEXE de origen: " + source + "\r\nConservar configuración protegida bajo esta misma cuenta. No iniciar dos versiones. Restauración instalada: cerrar ARC y usar instalador previo autorizado; copia portátil conservada aquí.");
            // Hashes the download again against the catalog value right before launch, to catch a
            // change after the download.
            if (!Sha256Util.HashFile(path).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cambió el paquete descargado; no se ejecutará.");
            _operation!.Token.ThrowIfCancellationRequested();
            if (!_canInstall()) throw new InvalidOperationException("Estado ocupado; instalación cancelada.");
            // With the shell and the runas verb, Windows asks for elevation. Process.Start can
            // return null, which is turned into an error.
            var psi = new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" };
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Windows no inició el instalador.");
            _cancel.Enabled = false; _cancel.Text = "Instalador en ejecución";
            _notes.Text += "\r\nInstalador iniciado. Respaldo: " + backup + "\r\nUse la ventana del instalador para continuar o cancelar.";
            // The app installer is left running while this process exits. An add-on is awaited
            // instead, and its exit code is reported.
            if (package.Kind == "app") { Busy(false); Close(); _exit(); return; }
            await process.WaitForExitAsync();
            _notes.Text += "\r\nComplemento terminó con código " + process.ExitCode;
        }
        catch (Exception ex) { _notes.Text += "\r\nActualización detenida: " + ex.Message; }
        finally { Busy(false); }
    }

    readonly ArcSettingsStore _settings;
    readonly Func<bool> _canInstall;
    readonly Action? _persistSettings;
    readonly Action _exit;
    readonly UpdateClient _client = new();
    readonly TextBox _url, _notes;
    readonly ComboBox _packages;
    readonly Button _check, _install, _cancel;
    readonly CheckBox _automatic;
    /// <summary>
    /// Set only by a successful check and cleared on a failed one or a URL change.
    /// </summary>
    UpdateCatalog? _catalog;
    /// <summary>
    /// The endpoint the current catalog came from, which the download uses.
    /// </summary>
    string _checkedEndpoint = "";
    bool _busy;
    /// <summary>
    /// Exists only between Busy(true) and Busy(false).
    /// </summary>
    CancellationTokenSource? _operation;
}
