/*
 * Builds and runs the app's main window. The window observes payment events, either from a
 * SQL-backed source in Real mode or from a demo source. It can also send a cash-drawer opening
 * pulse through a printer queue or a direct network path. The constructor builds a sidebar, a
 * header, a footer and five pages held in a dictionary, loads saved settings, and defers
 * connection preparation, first-run setup and the update check to the Shown event. Observation
 * runs through an ObservationRunner whose callbacks may arrive off the UI thread. They are
 * marshalled back with BeginInvoke into the grid, the counters, a per-mode JSON-lines log and,
 * when automatic opening is armed, a pulse request. Shared flags (_setupBusy, _manualPulseBusy,
 * _runner, AutoPulseOn, _loadingSettings) decide which operations may start. A PulseGeneration
 * token lets any configuration change cancel pending pulses and void confirmations still in
 * flight. Closing the window hides it to the tray unless an exit was requested.
 */
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Text.Json;
using ZenvaLix.Desktop.Observation;
using Microsoft.Win32;

namespace ZenvaLix.Desktop;

public sealed class MainForm : Form
{
    private readonly Panel _content;
    private readonly Label _pageTitle;
    private readonly Label _pageSubtitle;
    private readonly Label _statusLabel;
    private readonly Panel _sidebar;
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Maps each sidebar button to its glyph and label. ApplyResponsiveLayout uses it to switch
    /// between glyph-only and full text, and ShowPage uses the label to highlight the button whose
    /// label equals PageTitle(page).
    /// </summary>
    private readonly Dictionary<Button, (string Glyph, string Label)> _navItems;
    /// <summary>
    /// Page panels keyed by the internal names "inicio", "preparacion", "cajon", "observacion" and
    /// "diagnostico". ShowPage ignores any name not in this dictionary, and the test helpers index
    /// it directly with these keys.
    /// </summary>
    private readonly Dictionary<string, Panel> _pages;
    /// <summary>
    /// Holds the sidebar labels hidden in compact layout, under the keys "brandName", "brandSub"
    /// and "session". ApplyResponsiveLayout indexes all three without checking, so BuildSidebar
    /// must have filled them before any layout pass runs.
    /// </summary>
    private readonly Dictionary<string, Label> _navLabels;
    private Label? _navSectionLabel;
    private Label? _sessionTitle;
    private TableLayoutPanel? _summary;
    private DataGridView? _eventsGrid;
    private EventsTableCard? _eventsCard;
    private Label? _obsState;
    private Label? _countAll, _countCash, _countCard, _countMixed, _countRefund, _countAmbiguous;
    private Label? _homeOdbc;
    private Label? _homeSql;
    private Label? _homeMode;
    private Label? _homePulse;
    private TextBox? _depsOutput;
    private TextBox? _manifestPath;
    private TextBox? _baselinePath;
    private TextBox? _validationOutput;
    private TextBox? _planOutput;
    private TextBox? _diagOutput;
    private TextBox? _serverBox;
    private TextBox? _databaseBox;
    private TextBox? _loginBox;
    private TextBox? _passwordBox;
    private TextBox? _discoveryOutput;
    private TextBox? _connectionOutput;
    private TextBox? _printerOutput;
    private ComboBox? _modeCombo;
    private ComboBox? _instanceCombo;
    private Button? _prepareButton;
    private Button? _savePlanButton;
    private Button? _startButton;
    private Button? _stopButton;
    private Button? _detectButton;
    private Button? _useDetectedButton;
    private Button? _testConnectionButton;
    private Button? _enrollCredentialButton;
    private Button? _printerButton;
    private CheckBox? _startWithWindowsCheck;
    private CheckBox? _rememberCredentialCheck;
    private Label? _connectionStatus;
    private Label? _obsModeLabel;
    private Label? _modePill;
    private Label? _safetyPill;
    /// <summary>
    /// Non-null exactly while an observation run is active. Setup, manual pulse tests, profile
    /// search and arming automatic opening all refuse to start while it is set.
    /// </summary>
    private ObservationRunner? _runner;
    private BackupValidation? _validation;
    private AccessPlan? _plan;
    /// <summary>
    /// Candidates from the most recent discovery. The entries in _instanceCombo are added in the
    /// same order, so a combo index is also an index into this list, and UseDetectedInstance checks
    /// both bounds before using it.
    /// </summary>
    private IReadOnlyList<SqlInstanceCandidate> _instances;
    private readonly ArcSettingsStore _settingsStore;
    private readonly ProtectedCredentialStore _credentialStore;
    private readonly DrawerPulseService _pulseService;
    /// <summary>
    /// Generation token shared by automatic pulses, manual tests and profile search. Stopping,
    /// disarming, closing and any pulse-field edit call CancelPending. Each operation captures
    /// Token at its start and checks it before acting on a result, so a change made mid-operation
    /// voids that result.
    /// </summary>
    private readonly PulseGeneration _pulseGeneration;
    /// <summary>
    /// True while a manual test or profile search is sending pulses. It blocks a second manual
    /// operation, starting observation, access setup and the update form.
    /// </summary>
    private bool _manualPulseBusy;
    private TableLayoutPanel? _topBar;
    private TableLayoutPanel? _titleBox;
    private FlowLayoutPanel? _topRight;
    private FlowLayoutPanel? _observationActions;
    private TableLayoutPanel? _mainArea;
    private readonly WmiPrinterHealthSource _healthSource;
    private readonly System.Windows.Forms.Timer _healthTimer;
    /// <summary>
    /// Created on the first alert and reused for every later one, then disposed in OnFormClosed.
    /// </summary>
    private PulseAlertForm? _alertForm;
    /// <summary>
    /// Set only for a Real-mode run. It lets AutoPulseToggled withdraw pulse eligibility from the
    /// running detector, and OnObservationEvent requires it before requesting a pulse.
    /// </summary>
    private ObservationDetector? _activeDetector;
    /// <summary>
    /// Prevents overlapping WMI reads when the 15-second timer and the "Revisar impresora" button
    /// fire close together.
    /// </summary>
    private bool _healthBusy;
    private TextBox? _pulseDirectBox;
    private Button? _pulseDirectButton;
    private Button? _pulseSearchButton;
    private Label? _pulseHealthLabel;
    private ComboBox? _pulseTargetCombo;
    private ComboBox? _pulseProfileCombo;
    private TextBox? _pulseCustomBox;
    private TextBox? _pulseCajaBox;
    private Button? _pulseTestButton;
    private Label? _pulseStatus;
    private CheckBox? _autoPulseCheck;
    private RememberCredentialController? _rememberController;
    /// <summary>
    /// While true, settings, pulse-field, remember and startup handlers return early. This lets the
    /// code set controls without re-saving, disarming or re-registering. Every place that sets it
    /// resets it right after the assignment it protects.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Makes AutoPrepareAsync run at most once, even if Shown were raised again.
    /// </summary>
    private bool _autoPrepared;
    // El inicio con Windows abre la aplicación, pero nunca comienza observación real.
    internal static bool AutoStartRealObservationForTest => false;
    /// <summary>
    /// Set by ExitApplication and ForceCloseForTest so that FormClosing lets the close proceed
    /// instead of hiding to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Tracks the visible page. The health timer polls the printer while this is "cajon" even when
    /// automatic opening is off, and the screenshot helpers restore it afterwards.
    /// </summary>
    private string _currentPage;
    private string _lastDependencyText;
    /// <summary>
    /// True for the whole of ConfigureLocalAccessAsync's backup and account setup. Closing,
    /// exiting, starting observation, pulse tests and arming automatic opening are all refused
    /// until it clears in that method's finally block.
    /// </summary>
    private bool _setupBusy;

    /// <summary>
    /// checkUpdatesOnStartup controls the catalog check after the window is shown. initialSetup
    /// makes the Shown handler open Preparación and run automatic access configuration.
    /// </summary>
    public MainForm(bool checkUpdatesOnStartup = true, bool initialSetup = false)
    {
        _content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(244, 246, 249) };
        _pageTitle = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 21f), ForeColor = Color.FromArgb(29, 35, 43), Margin = new Padding(0) };
        _pageSubtitle = new Label { AutoSize = false, AutoEllipsis = true, Height = 22, Font = new Font("Segoe UI", 10f), ForeColor = Color.FromArgb(105, 114, 126), Margin = new Padding(1, 3, 0, 0) };
        _statusLabel = new Label { AutoSize = true, ForeColor = Color.FromArgb(95, 104, 116) };
        _sidebar = new Panel { Dock = DockStyle.Left, Width = 238, BackColor = Color.FromArgb(29, 35, 43) };
        _navItems = [];
        _pages = [];
        _navLabels = [];
        _instances = [];
        _settingsStore = new ArcSettingsStore();
        _credentialStore = new ProtectedCredentialStore();
        // The pulse service gets its own WmiPrinterHealthSource instance, separate from
        // _healthSource, which feeds the "Estado" label and alerts.
        _pulseService = new DrawerPulseService(health: new WmiPrinterHealthSource());
        _pulseGeneration = new PulseGeneration();
        _healthSource = new WmiPrinterHealthSource();
        // Printer health is polled every 15000 ms, that is every 15 seconds, for as long as the
        // form lives. The Tick handler decides whether each tick actually reads anything.
        _healthTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        _currentPage = "observacion";
        _lastDependencyText = string.Empty;
        Text = "ARC Cajón";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 640);
        ClientSize = new Size(1160, 780);
        BackColor = Color.FromArgb(244, 246, 249);
        Font = new Font("Segoe UI", 9f);
        // With Dpi scaling, CurrentAutoScaleDimensions reflects the screen DPI, and the DeviceDpi
        // property further down relies on that.
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = LoadAppIcon();

        // Fills _sidebar, _navItems and _navLabels. The panel it returns is the same _sidebar
        // field added to Controls below.
        BuildSidebar();
        // One column and three rows: the header sized to content, the page host taking all
        // remaining height, and the footer sized to content.
        var mainArea = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.FromArgb(244, 246, 249)
        };
        mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        mainArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        mainArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _mainArea = mainArea;
        mainArea.Controls.Add(BuildTopBar(), 0, 0);
        mainArea.Controls.Add(_content, 0, 1);
        mainArea.Controls.Add(BuildFooter(), 0, 2);
        // mainArea is added before the sidebar. WinForms docks controls from the last one added
        // backwards, so the sidebar claims the left edge first and the Fill area takes what
        // remains.
        Controls.Add(mainArea);
        Controls.Add(_sidebar);

        // Each builder assigns the control fields for its page. All five must run before
        // LoadSettings, which writes into text boxes and combos from both the Preparación and
        // Cajón pages.
        _pages["inicio"] = BuildHomePage();
        _pages["preparacion"] = BuildPreparationPage();
        _pages["cajon"] = BuildDrawerPage();
        _pages["observacion"] = BuildObservationPage();
        _pages["diagnostico"] = BuildDiagnosticsPage();

        // Every page is hidden and placed in the same host. ShowPage then makes exactly one
        // visible.
        foreach (var page in _pages.Values)
        {
            page.Visible = false;
            _content.Controls.Add(page);
        }

        // LoadSettings runs with _loadingSettings set, so filling the fields does not trigger
        // saves or disarm automatic opening.
        LoadSettings();
        ShowPage("observacion");

        // The tray icon is visible from the start, and its menu offers only restore and a real
        // exit. The Resize and FormClosing handlers below call HideToTray, which needs _tray, so
        // they are attached after it exists.
        _tray = new NotifyIcon { Icon = LoadAppIcon(), Text = "ARC Cajón — Observación", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Mostrar ARC Cajón", null, (_, _) => ShowFromTray());
        menu.Items.Add("Salir", null, (_, _) => ExitApplication());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowFromTray();
        // Every resize recomputes the responsive layout. Minimizing sends the window to the tray
        // instead of the taskbar.
        Resize += (_, _) =>
        {
            ApplyResponsiveLayout();
            if (WindowState == FormWindowState.Minimized)
            {
                HideToTray();
            }
        };

        // Ordinary closes hide the window to the tray, so observation and automatic opening keep
        // running. Settings are saved on every close attempt, including the ones that only hide.
        FormClosing += (_, e) =>
        {
            // A close during access setup is cancelled outright, so the backup and account
            // creation in LocalSqlSetup are never cut short by the window going away.
            if (_setupBusy)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Espere a que termine el respaldo y la configuración de acceso.");
                return;
            }

            SaveSettings();
            // Windows shutting down or the user logging off closes the program as an exit does.
            if (_exitRequested || e.CloseReason == CloseReason.WindowsShutDown)
            {
                return;
            }
            e.Cancel = true;
            HideToTray();
        };

        // This does nothing while the handle has not been created yet. The real first pass comes
        // from the Resize events raised once the window exists.
        ApplyResponsiveLayout();

        // Runs once the window is on screen. Printer targets are refreshed before
        // AutoPrepareAsync, and first-run setup happens before the update check, so a long setup
        // delays that check.
        Shown += async (_, _) =>
        {
            await RefreshPulseTargetsAsync();
            await AutoPrepareAsync();
            if (initialSetup)
            {
                ShowPage("preparacion");
                // A detected instance is applied automatically only when no server is configured
                // yet and every candidate names the same server as the first. UseDetectedInstance
                // still asks the user to confirm.
                if (string.IsNullOrWhiteSpace(_serverBox!.Text) && _instances.Count > 0 &&
                    _instances.All(i => SqlEndpoint.SameServer(i.Server, _instances[0].Server, Environment.MachineName)))
                {
                    UseDetectedInstance();
                }

                // ConfigureLocalAccessAsync re-validates the server and database and asks for
                // confirmation itself, so it can also stop here without changing anything.
                await ConfigureLocalAccessAsync();
            }

            if (checkUpdatesOnStartup)
            {
                await CheckUpdatesOnStartupAsync();
            }
        };

        // Async void handler: if an earlier read is still running, RefreshPrinterHealthAsync drops
        // the tick through _healthBusy rather than queueing it.
        _healthTimer.Tick += async (_, _) =>
        {
            if (IsDisposed)
            {
                return;
            }
            // The printer is only polled when it matters: while automatic opening is armed, so
            // health alerts can pop up, or while the Cajón page is showing its status.
            if (AutoPulseOn || _currentPage == "cajon")
            {
                await RefreshPrinterHealthAsync();
            }
        };
        _healthTimer.Start();
    }

    /// <summary>
    /// On startup, either re-validates a saved connection or offers discovery results. It never
    /// writes discovered values into the connection fields.
    /// </summary>
    private async Task AutoPrepareAsync()
    {
        if (_autoPrepared)
        {
            return;
        }

        _autoPrepared = true;
        // All three saved values must be present, otherwise this takes the discovery path. For
        // example, a saved server and database with an empty login still leads to discovery.
        if (!string.IsNullOrWhiteSpace(_serverBox!.Text) &&
            !string.IsNullOrWhiteSpace(_databaseBox!.Text) &&
            !string.IsNullOrWhiteSpace(_loginBox!.Text))
        {
            _connectionStatus!.Text = "Configuración recuperada. ";
            // A stored credential for a different server, database, login or machine stops here
            // with its reason shown in red, before any probe runs.
            if (RejectMismatchedCredential())
            {
                return;
            }

            // The connection is probed automatically only when a protected credential exists and
            // resolves for the current fields. At startup the password box is empty, so
            // EffectivePassword comes from the store.
            if (_credentialStore.HasSaved && !string.IsNullOrWhiteSpace(EffectivePassword()))
            {
                _connectionStatus.Text += "Validando conexión y permisos...";
                await TestConnectionAsync();
            }
            else
            {
                _connectionStatus.Text += "No hay credencial protegida disponible para este destino. Introduzca la contraseña ARC o solicite el código del panel.";
            }
            return;
        }

        try
        {
            // Discovery runs on a thread-pool thread so the UI stays responsive. The awaited
            // continuation returns to the UI thread before the combo is touched.
            var result = await Task.Run(() => new InfocajaDiscovery().Discover());
            _instances = result.Instances;
            _instanceCombo!.Items.Clear();
            foreach (var instance in _instances)
            {
                _instanceCombo.Items.Add(instance.Label);
            }

            // "Usar detección" stays disabled when nothing was found, so UseDetectedInstance
            // cannot be reached with an empty list from this path.
            _useDetectedButton!.Enabled = _instances.Count > 0;
            if (_instances.Count > 0)
            {
                _instanceCombo.SelectedIndex = 0;
                _discoveryOutput!.Text = result.Message + "\r\n\r\n" +
                    string.Join("\r\n", _instances.Select(i => i.Server + " / " + i.ProposedDatabase)) +
                    "\r\n\r\nDetección automática; confirme o corrija la configuración.";
                _discoveryOutput.Visible = true;
                _connectionStatus!.Text = "Detección automática lista. Confirme servidor/base.";
            }
        }
        catch
        {
            // La conexión manual sigue disponible; no interrumpimos el arranque.
        }
    }

    /// <summary>
    /// Reads the settings file fresh rather than using in-memory state. It only reports through the
    /// footer, and any failure, including network errors, becomes a one-line status message.
    /// </summary>
    private async Task CheckUpdatesOnStartupAsync()
    {
        var settings = _settingsStore.Load();
        if (!settings.CheckUpdatesOnStartup || string.IsNullOrWhiteSpace(settings.UpdateCatalogUrl))
        {
            return;
        }

        try
        {
            using var client = new UpdateClient();
            var catalog = await client.CheckAsync(settings.UpdateCatalogUrl);
            // The result is ignored if the form was disposed during the await. Nothing is reported
            // when the catalog version is not newer than UpdateForm.CurrentVersion.
            if (!IsDisposed && UpdatePolicy.IsNewer(catalog.Version, UpdateForm.CurrentVersion))
            {
                _statusLabel.Text = $"ARC Cajón {catalog.Version} disponible. Vea Diagnóstico → Actualizaciones y novedades.";
            }
        }
        catch
        {
            if (!IsDisposed)
            {
                _statusLabel.Text = "No se pudo comprobar actualizaciones; revise Diagnóstico.";
            }
        }
    }

    /// <summary>
    /// Three docked regions: brand on top, navigation under it, and the session box at the bottom.
    /// </summary>
    private Panel BuildSidebar()
    {
        var brand = new Panel { Dock = DockStyle.Top, Height = 104, Padding = new Padding(16, 15, 12, 8) };
        var icon = new PictureBox { Image = LoadEmbeddedImage("ZenvaLix.Desktop.Assets.zenvalix-logo.png"), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(58, 58), Location = new Point(16, 17) };
        var brandName = new Label { Text = "ARC Cajón", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 17f), AutoSize = true, Margin = new Padding(0, 0, 0, 3) };
        var brandSub = new Label { Text = "ARC POS · Caja", ForeColor = Color.FromArgb(174, 184, 198), Font = new Font("Segoe UI", 8.5f), AutoSize = true, Margin = new Padding(0) };
        _navLabels["brandName"] = brandName;
        _navLabels["brandSub"] = brandSub;
        brand.Controls.Add(icon);
        var brandText = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Location = new Point(84, 23) };
        brandText.Controls.Add(brandName);
        brandText.Controls.Add(brandSub);
        brand.Controls.Add(brandText);

        _sidebar.Controls.Add(brand);

        var nav = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 300, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10, 12, 10, 8) };
        _navSectionLabel = new Label { Text = "OPERACIÓN", ForeColor = Color.FromArgb(135, 148, 163), Font = new Font("Segoe UI Semibold", 7.5f), AutoSize = true, Margin = new Padding(10, 6, 0, 7) };
        nav.Controls.Add(_navSectionLabel);
        nav.Controls.Add(CreateNavButton("⌂", "Inicio", "inicio"));
        nav.Controls.Add(CreateNavButton("⚙", "Preparación", "preparacion"));
        nav.Controls.Add(CreateNavButton("▤", "Cajón", "cajon"));
        nav.Controls.Add(CreateNavButton("◉", "Observación", "observacion"));
        nav.Controls.Add(CreateNavButton("▣", "Diagnóstico", "diagnostico"));

        _sidebar.Controls.Add(nav);
        // Moving the brand panel to the last child index makes it dock first, so it sits above the
        // navigation panel even though it was added earlier.
        _sidebar.Controls.SetChildIndex(brand, _sidebar.Controls.Count - 1);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(14, 8, 14, 12) };
        var sessionBox = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(31, 56, 57), Padding = new Padding(11, 9, 9, 8) };
        var sessionTitle = new Label { Text = "●  Sesión local", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 8.5f), AutoSize = true, Location = new Point(11, 10) };
        var sessionText = new Label { Text = "Registro de eventos", ForeColor = Color.FromArgb(177, 188, 202), Font = new Font("Segoe UI", 8f), AutoSize = true, Location = new Point(11, 32) };
        // The session text and title are kept so compact layout can hide them, leaving only the
        // coloured box.
        _navLabels["session"] = sessionText;
        _sessionTitle = sessionTitle;
        sessionBox.Controls.Add(sessionTitle);
        sessionBox.Controls.Add(sessionText);
        footer.Controls.Add(sessionBox);
        _sidebar.Controls.Add(footer);

        return _sidebar;
    }

    /// <summary>
    /// The label given here must match PageTitle for the target page, or ShowPage will never
    /// highlight this button.
    /// </summary>
    private Button CreateNavButton(string glyph, string label, string page)
    {
        var button = new Button
        {
            Text = glyph + "  " + label,
            TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(201, 211, 222),
            BackColor = Color.Transparent,
            Height = 42,
            Width = 214,
            Font = new Font("Segoe UI", 10.5f),
            Padding = new Padding(10, 0, 0, 0),
            Margin = new Padding(0, 2, 0, 2),
            Tag = label
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => ShowPage(page);
        // The tooltip still names the page when compact layout reduces the button to its glyph.
        new ToolTip().SetToolTip(button, label);
        _navItems[button] = (glyph, label);

        return button;
    }

    /// <summary>
    /// Two-by-two grid. Cell (0,0) holds the title block and cell (1,0) the pill row. The second
    /// row is used only after ArrangeHeader stacks the pills under the title.
    /// </summary>
    private Panel BuildTopBar()
    {
        var topBar = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, Height = 84, BackColor = Color.White, Padding = new Padding(24, 9, 24, 6), ColumnCount = 2, RowCount = 2 };
        topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        topBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        topBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        topBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var titleBox = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = false, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
        titleBox.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        titleBox.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _pageTitle.Dock = DockStyle.Top;
        _pageSubtitle.Dock = DockStyle.Top;
        // An initial guess made before the bar has a real size. The Resize handler below replaces
        // it with the title box's actual width.
        _pageSubtitle.Width = Math.Max(200, topBar.ClientSize.Width - 420);
        // Keeps the subtitle exactly as wide as its cell, never less than 200 pixels, so
        // AutoEllipsis cuts long text instead of letting it overflow under the pills.
        titleBox.Resize += (_, _) => _pageSubtitle.Width = Math.Max(200, titleBox.ClientSize.Width - 4);
        titleBox.Controls.Add(_pageTitle, 0, 0);
        titleBox.Controls.Add(_pageSubtitle, 0, 1);
        topBar.Controls.Add(titleBox, 0, 0);

        var right = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 12, 0, 0) };
        _safetyPill = CreatePill("Apertura automática apagada", Color.FromArgb(255, 245, 229), Color.FromArgb(138, 90, 19), Color.FromArgb(241, 211, 160));
        _modePill = CreatePill("Demostración", Color.FromArgb(244, 246, 249), Color.FromArgb(89, 101, 115), Color.FromArgb(226, 231, 238));
        right.Controls.Add(_safetyPill);
        right.Controls.Add(_modePill);
        var version = new Label { Text = "v" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0"), ForeColor = Color.FromArgb(113, 123, 136), AutoSize = true, Margin = new Padding(8, 9, 0, 0) };
        right.Controls.Add(version);
        topBar.Controls.Add(right, 1, 0);

        _topBar = topBar;
        _titleBox = titleBox;
        _topRight = right;

        return topBar;
    }

    /// <summary>
    /// Pill text starts with "●  ". UpdateModeUi and OnObservationState rebuild that prefix
    /// whenever they replace the text.
    /// </summary>
    private static Label CreatePill(string text, Color back, Color fore, Color border) =>
        new()
        {
            Text = "●  " + text,
            AutoSize = true,
            BackColor = back,
            ForeColor = fore,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI Semibold", 8.5f),
            Padding = new Padding(9, 6, 9, 6),
            Margin = new Padding(4, 0, 4, 0)
        };

    /// <summary>
    /// Two auto-sized rows: a fixed caption and the shared _statusLabel that most operations write
    /// to.
    /// </summary>
    private Panel BuildFooter()
    {
        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2, BackColor = Color.White, Padding = new Padding(24, 4, 24, 3) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var caption = new Label { Text = "Registro local de eventos", ForeColor = Color.FromArgb(120, 130, 143), AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty };
        _statusLabel.Text = "Listo";
        _statusLabel.Dock = DockStyle.Top;
        _statusLabel.Margin = Padding.Empty;
        footer.Controls.Add(caption, 0, 0);
        footer.Controls.Add(_statusLabel, 0, 1);
        // Caps both labels at the footer's inner width so long messages wrap onto more lines. For
        // example, a client width of 900 minus 48 of horizontal padding gives 852; the minimum is
        // 1.
        footer.SizeChanged += (_, _) =>
        {
            var width = Math.Max(1, footer.ClientSize.Width - footer.Padding.Horizontal);
            caption.MaximumSize = new Size(width, 0);
            _statusLabel.MaximumSize = new Size(width, 0);
        };
        return footer;
    }
    /// <summary>
    /// Four summary cards whose value labels come back through out parameters. CheckDependencies
    /// later fills the ODBC and SQL cards, and the observation state handlers fill the mode card.
    /// </summary>
    private Panel BuildHomePage()
    {
        var page = NewPage();
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(28, 24, 28, 20) };
        layout.Controls.Add(new Label { Text = "Bienvenido a ARC Cajón", Font = new Font("Segoe UI Semibold", 19f), AutoSize = true, ForeColor = Color.FromArgb(29, 35, 43) });
        layout.Controls.Add(new Label { Text = "Observación de caja en modo demostración o real de solo lectura. La apertura del cajón solo ocurre si se prueba y se activa.", ForeColor = Color.FromArgb(105, 114, 126), AutoSize = true, Margin = new Padding(0, 5, 0, 17) });

        var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 2, AutoSize = true };
        for (var index = 0; index < 2; index++)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        }

        grid.Controls.Add(CreateCard("ODBC 18.6", "Sin comprobar", Color.FromArgb(74, 144, 226), out _homeOdbc), 0, 0);
        grid.Controls.Add(CreateCard("SQL EXPRESS", "Sin comprobar", Color.FromArgb(74, 144, 226), out _homeSql), 1, 0);
        grid.Controls.Add(CreateCard("MODO", "Detenido", Color.FromArgb(227, 154, 47), out _homeMode), 0, 1);
        grid.Controls.Add(CreateCard("PULSOS", "Deshabilitados", Color.FromArgb(74, 155, 105), out _homePulse), 1, 1);

        layout.Controls.Add(grid);
        var quickActions = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 18, 0, 0) };
        quickActions.Controls.Add(ActionButton("Ir a Observación", primary: true, (_, _) => ShowPage("observacion")));
        quickActions.Controls.Add(ActionButton("Preparación", primary: false, (_, _) => ShowPage("preparacion")));
        quickActions.Controls.Add(ActionButton("Diagnóstico", primary: false, (_, _) => ShowPage("diagnostico")));
        layout.Controls.Add(quickActions);
        page.Controls.Add(layout);
        return page;
    }
    /// <summary>
    /// One scrolling column holding dependency checks, the connection form, credential actions, the
    /// printer inventory, the backup/baseline selection and the read-only plan.
    /// </summary>
    private Panel BuildPreparationPage()
    {
        var page = NewPage();
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(28, 22, 28, 20) };
        layout.Controls.Add(Section("Dependencias del sistema", "Comprueba Windows, ODBC 18.6 y servicios SQL Server registrados. No instala ni inicia servicios."));
        var checkButton = ActionButton("Comprobar dependencias", primary: true, (_, _) => CheckDependencies());
        checkButton.Margin = new Padding(0, 8, 0, 8);
        layout.Controls.Add(checkButton);
        // Output boxes stay hidden until their first result, so an empty page does not show blank
        // frames.
        _depsOutput = OutputBox(100);
        _depsOutput.Visible = false;
        layout.Controls.Add(_depsOutput);

        layout.Controls.Add(Section("Conexión Infocaja", "Detecta el servidor, confirma el destino y conecta con la credencial ARC de esta unidad.", new Padding(0, 14, 0, 4)));

        var connectionGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 6,
            Margin = new Padding(0, 4, 0, 4),
            BackColor = Color.FromArgb(246, 248, 250),
            Padding = new Padding(16)
        };
        connectionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 152f));
        connectionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        connectionGrid.Controls.Add(new Label { Text = "Servidor", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        // The action buttons are created here next to their fields but added to the
        // credentialActions row further down.
        _serverBox = new TextBox { Dock = DockStyle.Fill };
        _detectButton = ActionButton("Detectar Infocaja", false, async (_, _) => await DetectInfocajaAsync());
        connectionGrid.Controls.Add(_serverBox, 1, 0);
        connectionGrid.Controls.Add(new Label { Text = "Base", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        _databaseBox = new TextBox { Dock = DockStyle.Fill };
        _testConnectionButton = ActionButton("Probar conexión", true, async (_, _) => await TestConnectionAsync());
        connectionGrid.Controls.Add(_databaseBox, 1, 1);
        connectionGrid.Controls.Add(new Label { Text = "Usuario SQL de ARC", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        // The login box starts with a fixed default. LoadSettings overwrites it with the saved
        // login before the window is shown.
        _loginBox = new TextBox { Dock = DockStyle.Fill, Text = "torbezo_sync" };
        connectionGrid.Controls.Add(_loginBox, 1, 2);
        connectionGrid.Controls.Add(new Label { Text = "Instancia detectada", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
        _instanceCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        connectionGrid.Controls.Add(_instanceCombo, 1, 3);
        _useDetectedButton = ActionButton("Usar detección", false, (_, _) => UseDetectedInstance());
        _useDetectedButton.Enabled = false;
        connectionGrid.Controls.Add(new Label { Text = "Contraseña", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 4);
        _passwordBox = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        connectionGrid.Controls.Add(_passwordBox, 1, 4);
        _connectionStatus = new Label { Text = "Conexión pendiente · usa la credencial ARC existente. La contraseña permanece protegida.", AutoSize = true, ForeColor = Color.FromArgb(120, 130, 143), Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 0) };
        connectionGrid.Controls.Add(_connectionStatus, 0, 5);
        connectionGrid.SetColumnSpan(_connectionStatus, 2);
        // These three fields identify the connection. Leaving one saves settings, and any edit
        // disarms automatic opening, because CurrentPulseConfig builds the pulse identity key from
        // them.
        foreach (var input in new[] { _serverBox, _databaseBox, _loginBox })
        {
            input.Leave += (_, _) => SaveSettings();
            input.TextChanged += (_, _) => DisarmAutoPulse();
        }
        layout.Controls.Add(connectionGrid);
        var credentialActions = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 3, 0, 2) };
        _enrollCredentialButton = ActionButton("Vincular desde panel (opcional)...", false, async (_, _) => await EnrollCredentialAsync());
        credentialActions.Dock = DockStyle.Top;
        credentialActions.WrapContents = true;
        credentialActions.Controls.Add(ActionButton("Configurar acceso automático", true, async (_, _) => await ConfigureLocalAccessAsync()));
        credentialActions.Controls.Add(_detectButton);
        credentialActions.Controls.Add(_useDetectedButton);
        credentialActions.Controls.Add(_testConnectionButton);
        credentialActions.Controls.Add(_enrollCredentialButton);
        layout.Controls.Add(credentialActions);
        // Caps the button row and the status label at the usable page width, minus padding and a
        // vertical scrollbar, so they wrap before a horizontal scrollbar appears. For example, 900
        // - 56 - 17 = 827 for the buttons and 827 - 32 = 795 for the status text.
        page.SizeChanged += (_, _) =>
        {
            var usableWidth = Math.Max(1,
                page.ClientSize.Width - layout.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            credentialActions.MaximumSize = new Size(usableWidth, 0);
            _connectionStatus.MaximumSize = new Size(
                Math.Max(1, usableWidth - connectionGrid.Padding.Horizontal), 0);
        };
        _discoveryOutput = OutputBox(82);
        _discoveryOutput.Visible = false;
        layout.Controls.Add(_discoveryOutput);
        _connectionOutput = OutputBox(92);
        _connectionOutput.Visible = false;
        layout.Controls.Add(_connectionOutput);
        // The checkbox mirrors the startup registration itself. ToggleStartWithWindows changes it,
        // and LoadSettings reads its state back from StartupRegistration.
        _startWithWindowsCheck = new CheckBox { Text = "Iniciar ARC Cajón con Windows (solo abre la aplicación; no inicia observación real)", AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
        _startWithWindowsCheck.CheckedChanged += (_, _) => ToggleStartWithWindows();
        layout.Controls.Add(_startWithWindowsCheck);
        // Toggling this goes through RememberCredentialController. The password is stored only by
        // SaveCredentialIfRequested, after a successful probe.
        _rememberCredentialCheck = new CheckBox { Text = "Guardar credencial con protección de Windows (DPAPI; opcional)", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        _rememberCredentialCheck.CheckedChanged += (_, _) => ToggleRememberCredential();
        layout.Controls.Add(_rememberCredentialCheck);

        layout.Controls.Add(Section("Impresoras", "Inventario de cola, driver y puerto. No cambia la predeterminada, no imprime y no envía pulsos.", new Padding(0, 14, 0, 4)));
        _printerButton = ActionButton("Inventariar impresoras (solo lectura)", false, (_, _) => ShowPrinters());
        layout.Controls.Add(_printerButton);
        _printerOutput = OutputBox(96);
        _printerOutput.Visible = false;
        layout.Controls.Add(_printerOutput);

        layout.Controls.Add(Section("Respaldo y línea base", "Selecciona los archivos. No se usa una ruta fija.", new Padding(0, 14, 0, 4)));
        // Fixed height for two rows of label, path box and browse button. The path column takes
        // the remaining width.
        var paths = new TableLayoutPanel { Dock = DockStyle.Top, Height = 82, ColumnCount = 3, RowCount = 2 };
        paths.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        paths.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        paths.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        paths.Controls.Add(new Label { Text = "Manifiesto", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        _manifestPath = new TextBox { Dock = DockStyle.Fill };
        paths.Controls.Add(_manifestPath, 1, 0);
        var browseManifest = ActionButton("Examinar", false, (_, _) => BrowseFile(_manifestPath, "Manifiesto (*.json)|*.json"));
        paths.Controls.Add(browseManifest, 2, 0);
        paths.Controls.Add(new Label { Text = "Línea base", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        _baselinePath = new TextBox { Dock = DockStyle.Fill };
        paths.Controls.Add(_baselinePath, 1, 1);
        var browseBaseline = ActionButton("Examinar", false, (_, _) => BrowseFile(_baselinePath, "Línea base (*.json)|*.json"));
        paths.Controls.Add(browseBaseline, 2, 1);
        layout.Controls.Add(paths);

        // Validation decides whether "Preparar plan..." is enabled, so a plan can only be prepared
        // after the files pass.
        var validateButton = ActionButton("Validar respaldo y línea base", primary: true, (_, _) => ValidateBackup());
        validateButton.Margin = new Padding(0, 10, 0, 8);
        layout.Controls.Add(validateButton);
        _validationOutput = OutputBox(96);
        _validationOutput.Visible = false;
        layout.Controls.Add(_validationOutput);

        layout.Controls.Add(Section("Plan de acceso de solo lectura", "Se muestra antes de cualquier cambio. Este candidato no crea login, usuario ni DSN.", new Padding(0, 14, 0, 4)));
        // The plan shows as an SQL preview in a fixed-width font so statement alignment is
        // preserved.
        _planOutput = OutputBox(128);
        _planOutput.Visible = false;
        _planOutput.Font = new Font("Consolas", 9f);
        layout.Controls.Add(_planOutput);

        var planButtons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        // Both plan buttons start disabled. ValidateBackup enables the first, and a successful
        // PreparePlan enables the second.
        _prepareButton = ActionButton("Preparar plan...", primary: true, (_, _) => PreparePlan());
        _prepareButton.Enabled = false;
        _savePlanButton = ActionButton("Guardar plan...", primary: false, (_, _) => SavePlan());
        _savePlanButton.Enabled = false;
        planButtons.Controls.Add(_prepareButton);
        planButtons.Controls.Add(_savePlanButton);
        layout.Controls.Add(planButtons);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Four rows: the action bar, the 3x2 counter grid, the events table that takes the leftover
    /// height, and a one-line state label.
    /// </summary>
    private Panel BuildObservationPage()
    {
        var page = NewPage();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(28, 20, 28, 20) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        _observationActions = actions;
        _modeCombo = new ComboBox { Width = 185, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 12, 0) };
        _modeCombo.Items.Add("Demostración");
        _modeCombo.Items.Add("Real (solo lectura)");
        _modeCombo.SelectedIndex = 0;
        // Index 1 is Real mode and index 0 is demo. Switching away from Real disarms automatic
        // opening, since pulses are only allowed in Real mode.
        _modeCombo.SelectedIndexChanged += (_, _) =>
        {
            UpdateModeUi();
            if (_modeCombo.SelectedIndex != 1)
            {
                DisarmAutoPulse();
            }
        };
        _startButton = ActionButton("Iniciar observación", primary: true, async (_, _) => await StartObservationAsync());
        _stopButton = ActionButton("Detener", primary: false, async (_, _) => await StopObservationAsync());
        // Stop stays disabled until a run starts. UpdateActionButtons keeps the two buttons in
        // opposite states from then on.
        _stopButton.Enabled = false;
        actions.Controls.Add(new Label { Text = "Modo", AutoSize = true, Margin = new Padding(0, 10, 6, 0), ForeColor = Color.FromArgb(105, 114, 126) });
        actions.Controls.Add(_modeCombo);
        actions.Controls.Add(_startButton);
        actions.Controls.Add(_stopButton);
        _obsModeLabel = new Label { Text = "Demostración · sin conexión SQL", ForeColor = Color.FromArgb(125, 135, 147), AutoSize = true, Margin = new Padding(14, 10, 0, 0) };
        actions.Controls.Add(_obsModeLabel);
        layout.Controls.Add(actions, 0, 0);

        // The cards fill a fixed 3x2 grid that ApplyResponsiveLayout and the test helpers both
        // expect.
        _summary = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 170), ColumnCount = 3, RowCount = 2 };
        for (var index = 0; index < 3; index++) _summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        _summary.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        _summary.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        _summary.Controls.Add(CreateCard("EVENTOS", "0", Color.FromArgb(227, 154, 47), out _countAll), 0, 0);
        _summary.Controls.Add(CreateCard("EFECTIVO", "0", Color.FromArgb(69, 145, 92), out _countCash), 1, 0);
        _summary.Controls.Add(CreateCard("TARJETA", "0", Color.FromArgb(75, 127, 214), out _countCard), 2, 0);
        _summary.Controls.Add(CreateCard("MIXTO", "0", Color.FromArgb(122, 104, 178), out _countMixed), 0, 1);
        _summary.Controls.Add(CreateCard("DEVOLUCIÓN", "0", Color.FromArgb(196, 87, 87), out _countRefund), 1, 1);
        _summary.Controls.Add(CreateCard("AMBIGUO", "0", Color.FromArgb(155, 140, 99), out _countAmbiguous), 2, 1);
        layout.Controls.Add(_summary, 0, 1);

        _eventsCard = new EventsTableCard(1d);
        // The grid inside the card is kept separately because OnObservationEvent adds rows to it
        // and counts them.
        _eventsGrid = _eventsCard.Grid;
        _eventsCard.SizeColumns();
        layout.Controls.Add(_eventsCard, 0, 2);

        _obsState = new Label { Text = "Detenido. Elija modo y pulse Iniciar observación.", ForeColor = Color.FromArgb(105, 114, 126), AutoSize = true, Anchor = AnchorStyles.Left };
        layout.Controls.Add(_obsState, 0, 3);
        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Holds the printer health status, pulse target and profile fields, the manual test and search
    /// buttons, and the automatic-opening switch.
    /// </summary>
    private Panel BuildDrawerPage()
    {
        var page = NewPage();
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(28, 22, 28, 20)
        };

        layout.Controls.Add(Section("Estado", "Lo que Windows reporta de la impresora. Muchas térmicas por USB no reportan papel ni tapa."));
        _pulseHealthLabel = new Label
        {
            Text = "Sin revisar.",
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Margin = new Padding(0, 4, 0, 6)
        };
        layout.Controls.Add(_pulseHealthLabel);
        var checkButton = ActionButton("Revisar impresora", false,
            async (_, _) => await RefreshPrinterHealthAsync());
        checkButton.Margin = new Padding(0, 0, 0, 8);
        layout.Controls.Add(checkButton);

        layout.Controls.Add(Section("Impresora y comando", "Pruebe el perfil que abre este cajón. La prueba manda un pulso real.", new Padding(0, 14, 0, 6)));
        var pulseGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 5,
            Margin = new Padding(0, 4, 0, 4)
        };
        pulseGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        pulseGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        pulseGrid.Controls.Add(new Label { Text = "Impresora", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        // DropDown rather than DropDownList, so a network target such as tcp:IP:9100 can be typed
        // in addition to choosing a listed queue.
        _pulseTargetCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown };
        _pulseTargetCombo.TextChanged += (_, _) => PulseFieldsChanged();
        pulseGrid.Controls.Add(_pulseTargetCombo, 1, 0);
        // The buttons are added to this row as they are created below. The row goes into the
        // layout after pulseGrid, so it appears under the fields.
        var targetRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 8, 0, 4) };
        targetRow.Controls.Add(ActionButton("Actualizar impresoras", false, async (_, _) => await RefreshPulseTargetsAsync()));
        pulseGrid.Controls.Add(new Label { Text = "Perfil", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        _pulseProfileCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        // Items follow DrawerProfiles.All exactly, followed by one custom entry. Index All.Count
        // therefore means the custom command, which SelectedProfileId and LoadSettings both rely
        // on.
        foreach (var profile in DrawerProfiles.All)
        {
            _pulseProfileCombo.Items.Add(profile.Name);
        }
        _pulseProfileCombo.Items.Add("Comando personalizado");
        _pulseProfileCombo.SelectedIndex = 0;
        _pulseProfileCombo.SelectedIndexChanged += (_, _) => PulseFieldsChanged();
        pulseGrid.Controls.Add(_pulseProfileCombo, 1, 1);
        _pulseTestButton = ActionButton("Probar apertura...", false, async (_, _) => await TestPulseAsync(direct: false));
        targetRow.Controls.Add(_pulseTestButton);
        pulseGrid.Controls.Add(new Label { Text = "Comando (hex)", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        // Enabled only while the custom entry is selected; PulseFieldsChanged and LoadSettings set
        // this.
        _pulseCustomBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Enabled = false,
            AccessibleDescription = "1B 70 00 19 FA"
        };
        _pulseCustomBox.TextChanged += (_, _) => PulseFieldsChanged();
        pulseGrid.Controls.Add(_pulseCustomBox, 1, 2);
        pulseGrid.Controls.Add(new Label { Text = "Caja de cobro", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
        // Parsed by ParsedIdCaja. Anything that is not a positive integer counts as 0.
        _pulseCajaBox = new TextBox { Dock = DockStyle.Fill };
        _pulseCajaBox.TextChanged += (_, _) => PulseFieldsChanged();
        pulseGrid.Controls.Add(_pulseCajaBox, 1, 3);
        pulseGrid.Controls.Add(new Label { Text = "Ruta directa (red)", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 4);
        _pulseDirectBox = new TextBox { Dock = DockStyle.Fill, AccessibleDescription = "Opcional · tcp:IP:9100" };
        _pulseDirectBox.TextChanged += (_, _) => PulseFieldsChanged();
        pulseGrid.Controls.Add(_pulseDirectBox, 1, 4);
        // UpdatePulseUi enables this button only when the direct-route box holds something
        // DrawerTransport.IsDirect accepts.
        _pulseDirectButton = ActionButton("Probar ruta directa...", false,
            async (_, _) => await TestPulseAsync(direct: true));
        targetRow.Controls.Add(_pulseDirectButton);
        layout.Controls.Add(pulseGrid);
        _pulseSearchButton = ActionButton("Buscar perfil que abre...", true,
            async (_, _) => await SearchPulseProfileAsync());
        _pulseSearchButton.Margin = new Padding(0, 8, 0, 4);
        targetRow.Controls.Add(_pulseSearchButton);
        layout.Controls.Add(targetRow);

        _pulseStatus = new Label
        {
            Text = "Sin prueba manual confirmada.",
            ForeColor = Color.FromArgb(120, 130, 143),
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Margin = new Padding(0, 4, 0, 4)
        };
        layout.Controls.Add(_pulseStatus);

        layout.Controls.Add(Section("Apertura automática", "Solo en modo Real, con efectivo de esta caja. Un cobro abre una vez y un aviso flotante dice por qué no abrió.", new Padding(0, 14, 0, 6)));
        // Starts disabled. UpdatePulseUi enables it only when CurrentPulseConfig reports no block
        // reason, or while it is already checked so it can be turned off.
        _autoPulseCheck = new CheckBox
        {
            Text = "Abrir el cajón automáticamente (se apaga al salir de la aplicación)",
            AutoSize = true,
            Enabled = false
        };
        _autoPulseCheck.CheckedChanged += (_, _) => AutoPulseToggled();
        layout.Controls.Add(_autoPulseCheck);

        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// A mostly read-only page: dependency checks, the update dialog, a dry pulse simulation, and
    /// one shared output box.
    /// </summary>
    private Panel BuildDiagnosticsPage()
    {
        var page = NewPage();
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(28, 22, 28, 20) };
        layout.Controls.Add(new Label { Text = "Diagnóstico", Font = new Font("Segoe UI Semibold", 18f), AutoSize = true });
        layout.Controls.Add(new Label { Text = "Estado de dependencias y configuración de la sesión. Solo lectura.", ForeColor = Color.FromArgb(105, 114, 126), AutoSize = true, Margin = new Padding(0, 4, 0, 12) });
        var diagnosticButton = ActionButton("Actualizar diagnóstico", true, (_, _) => CheckDependencies());
        diagnosticButton.Margin = new Padding(0, 0, 0, 8);
        layout.Controls.Add(diagnosticButton);
        layout.Controls.Add(ActionButton("Actualizaciones y novedades", false, (_, _) =>
        {
            // The update form gets a predicate that is true only with no setup, no observation
            // run, no manual pulse and automatic opening off. It also gets PersistSettings, which
            // lets save errors propagate, instead of SaveSettings, which swallows them.
            using var form = new UpdateForm(_settingsStore,
                () => !_setupBusy && _runner == null && !_manualPulseBusy && !AutoPulseOn,
                ExitApplication, PersistSettings);
            form.ShowDialog(this);
        }));
        var simulateButton = ActionButton("Simular pulso (sin enviar)", false, (_, _) =>
        {
            // Builds a synthetic cash event with zero amounts and no detail list, and passes it
            // only to PulseSimulator. The text reports what it would request and send.
            var simulation = PulseSimulator.Simulate(new ObservationEvent(
                DateTime.Now, "Simulación", 0, 0, ObservationKind.Efectivo,
                0m, 0m, 0, "prueba seca", [], true, ""));
            _diagOutput!.Text = $"SIMULACIÓN SECA\r\nSolicitado: {simulation.Requested}\r\n" +
                $"Enviado: {simulation.Sent}\r\n{simulation.Detail}\r\n\r\n" +
                "No se usó spooler, impresora ni cajón.";
        });
        simulateButton.Margin = new Padding(0, 0, 0, 8);
        layout.Controls.Add(simulateButton);
        _diagOutput = OutputBox(260);
        layout.Controls.Add(_diagOutput);
        page.Controls.Add(layout);
        return page;
    }
    /// <summary>
    /// Pages are created hidden and sized to the host panel, with their own scrolling.
    /// </summary>
    private Panel NewPage() => new()
    {
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(244, 246, 249),
        AutoScroll = true,
        Visible = false
    };

    /// <summary>
    /// Title over a grey detail line. The detail wraps at 760 pixels, and the default margin
    /// applies when none is given.
    /// </summary>
    private static Control Section(string title, string detail, Padding? margin = null)
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 2, Margin = margin ?? new Padding(0, 4, 0, 4) };
        layout.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Color.FromArgb(45, 53, 64), AutoSize = true, Margin = new Padding(0, 0, 0, 1) }, 0, 0);
        layout.Controls.Add(new Label { Text = detail, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(105, 114, 126), AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(0, 0, 0, 2) }, 0, 1);
        return layout;
    }
    private static TextBox OutputBox(int height) => new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Height = height,
        Dock = DockStyle.Top,
        BackColor = Color.White,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Consolas", 8.5f),
        Margin = new Padding(0, 4, 0, 4)
    };
    /// <summary>
    /// Primary buttons are amber without a border; secondary buttons are white with a one-pixel
    /// grey border.
    /// </summary>
    private static Button ActionButton(string text, bool primary, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 36, Padding = new Padding(14, 4, 14, 4) };
        button.FlatStyle = FlatStyle.Flat;
        button.Font = new Font("Segoe UI Semibold", 9f);
        button.ForeColor = primary ? Color.FromArgb(29, 35, 43) : Color.FromArgb(55, 65, 78);
        button.BackColor = primary ? Color.FromArgb(227, 154, 47) : Color.White;
        button.Margin = new Padding(0, 0, 8, 0);
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(224, 229, 236);
        button.Click += click;
        return button;
    }
    /// <summary>
    /// Card with a title, a large value label returned through valueLabel, and a 3-pixel accent
    /// stripe redrawn on the left edge at every paint.
    /// </summary>
    private static Panel CreateCard(string title, string value, Color accent, out Label valueLabel)
    {
        var card = new Panel { Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, 78), BackColor = Color.White, Margin = new Padding(5), Padding = new Padding(14, 9, 12, 8), BorderStyle = BorderStyle.FixedSingle };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(accent, 3f);
            e.Graphics.DrawLine(pen, 0, 0, 0, card.Height);
        };
        card.Controls.Add(new Label { Text = title, ForeColor = Color.FromArgb(110, 120, 133), Font = new Font("Segoe UI Semibold", 8f), AutoSize = true, Location = new Point(14, 9) });
        valueLabel = new Label { Text = value, ForeColor = Color.FromArgb(29, 35, 43), Font = new Font("Segoe UI Semibold", 18f), AutoSize = true, Location = new Point(14, 27) };
        var cardValue = valueLabel;
        // The value label wraps to the card's inner width so long text such as "Desconectado"
        // stays inside narrow cards.
        card.SizeChanged += (_, _) => cardValue.MaximumSize = new Size(Math.Max(1, card.ClientSize.Width - card.Padding.Horizontal), 0);
        card.Controls.Add(valueLabel);
        return card;
    }
    /// <summary>
    /// Switching pages only changes visibility and header text. Page content and running operations
    /// are untouched.
    /// </summary>
    private void ShowPage(string page)
    {
        if (!_pages.ContainsKey(page))
        {
            return;
        }

        _currentPage = page;
        foreach (var item in _pages)
        {
            item.Value.Visible = item.Key == page;
        }

        foreach (var item in _navItems)
        {
            // The button is matched by label text, so PageTitle must return "Cajón" for "cajon"
            // even though the page header reads "Cajón de dinero".
            var active = item.Value.Label == PageTitle(page);
            item.Key.BackColor = active ? Color.FromArgb(37, 75, 72) : Color.Transparent;
            item.Key.ForeColor = active ? Color.White : Color.FromArgb(201, 211, 222);
            item.Key.FlatAppearance.BorderSize = 0;
            item.Key.FlatAppearance.BorderColor = Color.FromArgb(227, 154, 47);
        }
        (_pageTitle.Text, _pageSubtitle.Text) = page switch
        {
            "inicio" => ("Inicio", "Resumen de la sesión."),
            "preparacion" => ("Preparación", "Conexión, permisos y respaldo."),
            "diagnostico" => ("Diagnóstico", "Estado técnico. Solo lectura."),
            "cajon" => ("Cajón de dinero", "Impresora, pruebas, apertura automática y avisos."),
            _ => ("Observación de cobros", "Eventos de cobro")
        };
    }

    /// <summary>
    /// Unknown names fall through to "Observación", matching the default arm of ShowPage's title
    /// switch.
    /// </summary>
    private static string PageTitle(string page) => page switch
    {
        "inicio" => "Inicio",
        "preparacion" => "Preparación",
        "diagnostico" => "Diagnóstico",
        "cajon" => "Cajón",
        _ => "Observación"
    };

    /// <summary>
    /// Recomputes sidebar width, nav text and header arrangement for the current size and DPI. It
    /// is called on every resize and by the test helpers.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        if (!IsHandleCreated)
        {
            return;
        }
        var compact = LayoutMetrics.IsCompact(ClientSize.Width, DeviceDpi);
        // Sidebar width is 78 logical pixels in compact mode and 238 otherwise, scaled by the
        // DPI-based property below.
        _sidebar.Width = LayoutMetrics.Scale(compact ? 78 : 238, DeviceDpi);

        foreach (var item in _navItems)
        {
            item.Key.Text = compact ? item.Value.Glyph : item.Value.Glyph + "   " + item.Value.Label;
        }
        foreach (var item in _navItems)
        {
            item.Key.Width = LayoutMetrics.Scale(compact ? 58 : 214, DeviceDpi);
        }

        _navLabels["brandName"].Visible = !compact;
        _navLabels["brandSub"].Visible = !compact;
        _navLabels["session"].Visible = !compact;
        if (_navSectionLabel != null)
        {
            _navSectionLabel.Visible = !compact;
        }
        if (_sessionTitle != null)
        {
            _sessionTitle.Visible = !compact;
        }
        // Resets the counter grid to 3x2 on every pass. The navigation and layout test helpers
        // check exactly this shape.
        if (_summary != null)
        {
            _summary.ColumnCount = 3;
            _summary.RowCount = 2;
        }
        ApplyHeaderLayout();
        SizeObservationColumns();
    }

    /// <summary>
    /// Tries the single-row header first, and stacks it only if the pills would overflow the right
    /// edge or overlap the title.
    /// </summary>
    private void ApplyHeaderLayout()
    {
        var contentWidth = _topBar!.ClientSize.Width - _topBar.Padding.Horizontal;
        ArrangeHeader(stacked: false);
        var visibleRight = _topBar.ClientSize.Width - _topBar.Padding.Right;
        // The title's preferred width plus a 16-pixel scaled gap marks where the pills may begin,
        // so a title cut by ellipsis still counts at full length.
        var titleSafeRight = _titleBox!.Left + _pageTitle.PreferredWidth + LayoutMetrics.Scale(16, DeviceDpi);
        // Max and Min need at least one control. BuildTopBar always puts the two pills and the
        // version label in this panel.
        var controls = _topRight!.Controls.Cast<Control>().ToList();
        var singleFits = _topRight.Left + controls.Max(c => c.Right) <= visibleRight &&
                         _topRight.Left + controls.Min(c => c.Left) >= titleSafeRight;
        if (!singleFits)
        {
            ArrangeHeader(stacked: true);
        }
        // When stacked, the bar grows by the pill row's preferred height at full content width.
        // For example, a pill row that prefers 30 pixels gives Scale(84) + 30.
        _topBar.Height = LayoutMetrics.Scale(84, DeviceDpi) +
                         (singleFits ? 0 : _topRight.GetPreferredSize(new Size(Math.Max(contentWidth, 1), 0)).Height);
        _topBar.PerformLayout();
    }

    /// <summary>
    /// Layout is suspended so span and position changes apply in one pass. When stacked, the title
    /// spans both columns and the wrapping pill row moves to row 1, spanning both.
    /// </summary>
    private void ArrangeHeader(bool stacked)
    {
        _topBar!.SuspendLayout();
        _topRight!.WrapContents = stacked;
        _topBar.SetColumnSpan(_titleBox!, stacked ? 2 : 1);
        _topBar.SetCellPosition(_topRight, new TableLayoutPanelCellPosition(stacked ? 0 : 1, stacked ? 1 : 0));
        _topBar.SetColumnSpan(_topRight, stacked ? 2 : 1);
        _topBar.ResumeLayout(true);
    }
    private void SizeObservationColumns() => _eventsCard?.SizeColumns();

    /// <summary>
    /// Runs the inspector synchronously on the UI thread, then writes the same formatted report to
    /// the Preparación box, the Diagnóstico box, the Home cards and the footer.
    /// </summary>
    private void CheckDependencies()
    {
        var results = new DependencyInspector().Inspect();
        // Each result becomes two lines, for example "OK  name" followed by the indented detail,
        // with results separated by a single line break.
        var text = string.Join("\r\n", results.Select(i => $"{(i.Ok ? "OK" : "PENDIENTE")}  {i.Name}\r\n    {i.Detail}"));
        _lastDependencyText = text;
        if (_depsOutput != null)
        {
            _depsOutput.Text = text;
            _depsOutput.Visible = true;
        }

        if (_diagOutput != null)
        {
            _diagOutput.Text = text + "\r\n\r\nModo: " + (_modeCombo!.SelectedIndex == 1 ? "Real (solo lectura)" : "Demostración") +
                "\r\nObservación: " + (_runner?.ModeLabel ?? "detenida") +
                "\r\nApertura automática: " + (AutoPulseOn ? "activa" : "apagada") +
                "\r\nEventos registrados: " + _eventsGrid!.Rows.Count;
        }

        // First throws if no result name starts with "ODBC" or "Servicio". The inspector must
        // always report both for this method to finish.
        var odbc = results.First(i => i.Name.StartsWith("ODBC"));
        var instance = results.First(i => i.Name.StartsWith("Servicio"));
        if (_homeOdbc != null)
        {
            _homeOdbc.Text = odbc.Ok ? "18.6 OK" : "Pendiente";
            _homeOdbc.ForeColor = odbc.Ok ? Color.FromArgb(29, 35, 43) : Color.Firebrick;
        }
        if (_homeSql != null)
        {
            _homeSql.Text = instance.Ok ? "Registrado" : "Pendiente";
            _homeSql.ForeColor = instance.Ok ? Color.FromArgb(29, 35, 43) : Color.Firebrick;
        }
        _statusLabel.Text = results.All(i => i.Ok) ? "Dependencias verificadas." : "Hay dependencias pendientes.";
    }

    private static void BrowseFile(TextBox target, string filter)
    {
        using var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            target.Text = dialog.FileName;
        }
    }
    /// <summary>
    /// Rebuilds the validation report from scratch each time. A failing revalidation disables
    /// "Preparar plan..." again.
    /// </summary>
    private void ValidateBackup()
    {
        _validationOutput!.Clear();
        _validationOutput.Visible = true;
        // Both paths are trimmed first. An empty path goes to the validator as an empty string.
        _validation = new BackupValidator().Validate(_manifestPath!.Text.Trim(), _baselinePath!.Text.Trim());
        foreach (var item in _validation.Checks)
        {
            _validationOutput.AppendText($"{(item.Ok ? "OK" : "FALLA")}  {item.Name}\r\n    {item.Detail}\r\n\r\n");
        }
        _prepareButton!.Enabled = _validation.Ok;
        _statusLabel.Text = _validation.Ok ? "Respaldo y línea base válidos." : "Respaldo o línea base inválidos.";
    }

    /// <summary>
    /// Requires a passed validation, then a non-blank entry in the password prompt and a login.
    /// Only the trimmed login is passed to AccessPlanBuilder.
    /// </summary>
    private void PreparePlan()
    {
        if (_validation == null || !_validation.Ok)
        {
            MessageBox.Show(this, "Valide primero el respaldo y la línea base.", "ARC Cajón", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var prompt = new PasswordPromptForm();
        if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.Password))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(_loginBox!.Text))
        {
            MessageBox.Show(this, "Indique el usuario SQL de ARC existente.", "ARC Cajón", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _plan = new AccessPlanBuilder().Build(_loginBox!.Text.Trim());
        _planOutput!.Text = _plan.SqlPreview;
        _planOutput.Visible = true;
        _savePlanButton!.Enabled = true;
        _statusLabel.Text = "Plan preparado. No se creó login ni DSN.";
    }

    /// <summary>
    /// Writes the current plan as indented JSON to a file the user chooses. The status text states
    /// that nothing was executed.
    /// </summary>
    private void SavePlan()
    {
        if (_plan == null)
        {
            return;
        }
        using var dialog = new SaveFileDialog { Filter = "Plan JSON (*.json)|*.json", FileName = "zenvalix_plan.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(_plan, new JsonSerializerOptions { WriteIndented = true }));
        _statusLabel.Text = "Plan guardado. No se ejecutó ningún cambio.";
    }

    /// <summary>
    /// Start is refused during setup or a manual pulse operation, and any existing run is stopped
    /// before a new one is built.
    /// </summary>
    private async Task StartObservationAsync()
    {
        if (_setupBusy)
        {
            MessageBox.Show(this, "Espere a que termine la configuración de acceso.");
            return;
        }
        if (_manualPulseBusy)
        {
            MessageBox.Show(this,
                "Hay una prueba de apertura en curso. Termínela antes de iniciar la observación.",
                "Observación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await StopObservationAsync();
        // Re-checked after the await, because another start can finish while this call waits for
        // the stop.
        if (_runner != null)
        {
            return;
        }

        var real = _modeCombo!.SelectedIndex == 1;
        ObservationDetector detector;
        IInfocajaSource source;
        if (real)
        {
            // Start and mode controls stay locked during the async validation, so the mode cannot
            // change under a pending Real start.
            _startButton!.Enabled = false;
            _modeCombo.Enabled = false;
            _obsState!.Text = "Validando conexión real de solo lectura...";
            SaveSettings();
            if (!await ValidateRealConnectionAsync())
            {
                _startButton.Enabled = true;
                _modeCombo.Enabled = true;
                _obsState.Text = "Detenido: la conexión real no fue validada.";
                return;
            }
            try
            {
                source = new SqlInfocajaSource(
                    _serverBox!.Text.Trim(), _databaseBox!.Text.Trim(), _loginBox!.Text.Trim(), EffectivePassword());
                // The detector state file lives under LocalApplicationData\ZenvaLix, with a name
                // derived from the server and database, so each destination keeps its own state.
                var statePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenvaLix",
                    ObservationLabels.DetectorStateFileName(_serverBox.Text, _databaseBox.Text));
                // ParsedIdCaja passes 0 when the caja box does not hold a positive integer.
                detector = new ObservationDetector(statePath, ParsedIdCaja(), 0, 2d);
            }
            catch (Exception ex)
            {
                _startButton.Enabled = true;
                _modeCombo.Enabled = true;
                MessageBox.Show(this, "No se pudo preparar la conexión real: " + ex.Message, "ARC Cajón",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _obsState.Text = "Detenido: conexión no preparada.";
                return;
            }
        }
        else
        {
            source = new DemoInfocajaSource();
            // Demo runs get no state file and no caja number, so they cannot affect the Real
            // destination's saved state.
            detector = new ObservationDetector(null, 0, 0, 0d);
        }
        // Each start clears the table and counters, so counts always describe the current run
        // only.
        _eventsGrid!.Rows.Clear();
        ResetCounts();
        // Only a Real run exposes its detector, and pulse eligibility is fixed from AutoPulseOn at
        // this moment. AutoPulseToggled refuses to arm while a run exists, so arming requires
        // stop, enable, restart.
        _activeDetector = real ? detector : null;
        detector.DeclarePulseEligibility = real && AutoPulseOn;
        // PulseStatus is a lambda, so the runner gets the current state each time it asks, not the
        // state at start.
        _runner = new ObservationRunner(source, detector)
        {
            PulseStatus = () => AutoPulseOn
                ? "Apertura automática activa."
                : "Sin pulsos."
        };
        _runner.EventRecorded += OnObservationEvent;
        _runner.StatusChanged += OnObservationStatus;
        _runner.StateChanged += OnObservationState;
        // The interval is 5 seconds in Real mode and 1.2 seconds in demo.
        _runner.Start(real ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(1.2));
        _startButton!.Enabled = false;
        _stopButton!.Enabled = true;
        _modeCombo.Enabled = false;
        _obsModeLabel!.Text = real ? "Real · solo lectura" : "Demostración · sin conexión SQL";
        _obsState!.Text = "Creando línea base.";
    }
    /// <summary>
    /// Safe to call with no run. Pending pulses are cancelled first in every case, so a queued
    /// automatic pulse cannot fire after stop.
    /// </summary>
    private async Task StopObservationAsync()
    {
        _pulseGeneration.CancelPending();

        if (_runner == null)
        {
            UpdateActionButtons(true);
            _modeCombo!.Enabled = true;
            _obsState!.Text = "Detenido. Elija modo y pulse Iniciar observación.";
            UpdateModeUi();
            return;
        }
        // _runner is cleared and the handlers removed before awaiting StopAsync. Late events from
        // the stopping runner then no longer reach the grid or trigger pulses, and a re-entrant
        // call sees no runner.
        var runner = _runner;
        _runner = null;
        _activeDetector = null;
        runner.EventRecorded -= OnObservationEvent;
        runner.StatusChanged -= OnObservationStatus;
        runner.StateChanged -= OnObservationState;
        await runner.StopAsync();
        runner.Dispose();
        UpdateActionButtons(idle: true);
        _modeCombo!.Enabled = true;
        _obsState!.Text = "Detenido.";
        _homeMode!.Text = "Detenido";
        UpdateModeUi();
    }
    // La contraseña ARC escrita manualmente manda sobre la guardada.
    private string EffectivePassword()
    {
        if (string.IsNullOrWhiteSpace(_passwordBox!.Text))
        {
            // The stored password is looked up by the current server, database and login text plus
            // the machine name. A mismatch yields an empty string, which callers treat as a
            // missing password.
            var loaded = _credentialStore.LoadFor(_serverBox!.Text, _databaseBox!.Text, _loginBox!.Text, Environment.MachineName);
            if (loaded.Password == null)
            {
                return "";
            }
            return loaded.Password;
        }
        return _passwordBox.Text;
    }

    /// <summary>
    /// Either re-tests an existing usable credential or, after confirmation, backs up the database
    /// and creates a dedicated SELECT-only account through LocalSqlSetup, storing its password
    /// protected.
    /// </summary>
    private async Task ConfigureLocalAccessAsync()
    {
        if (_setupBusy || _runner != null || _manualPulseBusy || AutoPulseOn)
        {
            MessageBox.Show(this, "Detenga la observación y las pruebas de apertura antes de configurar el acceso.");
            return;
        }

        var server = _serverBox!.Text.Trim();
        var database = _databaseBox!.Text.Trim();
        try
        {
            // LocalSetupPolicy rejects targets it does not accept for this machine, and its
            // message is shown as is.
            LocalSetupPolicy.Validate(server, database, Environment.MachineName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Confirme el servidor y la base");
            return;
        }

        // A matching local instance that needs a TLS 1.2 update stops the process with a status
        // message and no dialog.
        var local = InfocajaDiscovery.ReadLocalInstances().FirstOrDefault(
            instance => SqlEndpoint.SameServer(instance.Server, server, Environment.MachineName));
        if (local != null && InfocajaDiscovery.RequiresTlsUpdate(local))
        {
            _connectionStatus!.Text = $"SQL Server 2014 ({local.Version}) requiere una actualización para TLS 1.2. Después de aplicarla, vuelva a comprobar la conexión.";
            return;
        }

        // With a usable stored credential, no new account is created. The credential is either
        // rejected as belonging to another destination or simply re-tested.
        if (_credentialStore.Read().state == StoredCredentialState.Usable)
        {
            if (RejectMismatchedCredential())
            {
                MessageBox.Show(this, "Hay una credencial protegida de otro destino. Se conserva; revise la configuración antes de crear otra cuenta.");
                return;
            }
            await TestConnectionAsync();
            return;
        }

        if (MessageBox.Show(this,
                $"Preparar acceso en {server} / {database} con la cuenta Windows actual.\n\n" +
                "Se respaldará y verificará Infocaja; después se creará una cuenta exclusiva con solo SELECT. " +
                "Su contraseña se genera y guarda protegida automáticamente. No cambia torbezo_sync ni sus permisos.\n\n" +
                "Requiere permiso sysadmin en SQL. Puede tardar varios minutos. ¿Continuar?",
                "Configuración inicial de ARC Cajón", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _setupBusy = true;
        // Records each input's previous Enabled state so the finally block restores exactly that,
        // instead of enabling everything.
        var restore = new Dictionary<Control, bool>();
        foreach (var control in new Control[]
                 {
                     _serverBox!, _databaseBox!, _loginBox!, _passwordBox!,
                     _detectButton!, _useDetectedButton!, _testConnectionButton!, _enrollCredentialButton!
                 })
        {
            restore[control] = control.Enabled;
            control.Enabled = false;
        }

        try
        {
            // Progress<T> posts its callback to the UI context it was created on, so setup
            // messages can update both labels while setup runs elsewhere.
            var progress = new Progress<string>(message =>
            {
                _connectionStatus!.Text = message;
                _statusLabel.Text = message;
            });
            var result = await new LocalSqlSetup().ConfigureAsync(server, database, _credentialStore, progress);
            _loginBox!.Text = result.Login;
            // The password box is cleared so EffectivePassword falls back to the protected
            // credential the setup just stored.
            _passwordBox!.Clear();
            // _loadingSettings brackets the assignment so ToggleRememberCredential does not react
            // to the checkbox being set here.
            _loadingSettings = true;
            _rememberCredentialCheck!.Checked = true;
            _loadingSettings = false;
            SaveSettings();
            _connectionStatus!.Text = "Acceso preparado. Contraseña protegida en Windows; no necesita escribirla.";
            _statusLabel.Text = "Respaldo y auditoría: " + result.AuditDirectory;
            await TestConnectionAsync();
        }
        catch (Exception ex)
        {
            // SQL errors with number -2146893007 get the TLS message shown in the code; other SQL
            // errors report their number and state that nothing was retried; anything else shows
            // its own message.
            var detail = ex is Microsoft.Data.SqlClient.SqlException sql
                ? sql.Number == -2146893007
                    ? "Windows y SQL Server no encontraron un algoritmo de cifrado compatible (0x80090331). Revise la versión de SQL Server y su configuración TLS."
                    : $"SQL no permitió completar la preparación (código {sql.Number}). No se reintentó."
                : ex.Message;
            _connectionStatus!.Text = "Configuración incompleta: " + detail;
            MessageBox.Show(this, detail, "Configuración inicial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Always runs, so a failed setup never leaves close, exit or pulse tests blocked.
            _setupBusy = false;
            foreach (var item in restore)
            {
                item.Key.Enabled = item.Value;
            }
        }
    }

    /// <summary>
    /// Exchanges a code entered by the user for a credential. The credential is probed and saved
    /// through the credential store, and it is never shown.
    /// </summary>
    private async Task EnrollCredentialAsync()
    {
        using var prompt = new EnrollmentCodeForm();
        if (prompt.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _enrollCredentialButton!.Enabled = false;
        _connectionStatus!.Text = "Pidiendo la credencial al sistema...";
        try
        {
            // The callback probes the delivered credential with pooling off and returns null on
            // success or the probe summary as the rejection. _credentialStore.SaveEnrolled is the
            // save step.
            var result = await new ArcCredentialEnrollment().EnrollAsync(
                prompt.Code,
                new ArcEnrollmentTarget(_serverBox!.Text.Trim(), _databaseBox!.Text.Trim(), Environment.MachineName),
                async (credential, cancellation) =>
                {
                    var probe = await new InfocajaConnectionProbe().TestLoginAsync(
                        credential.Server,
                        credential.Database,
                        credential.Login,
                        credential.Password,
                        cancellation,
                        pooling: false);
                    ShowProbeResult(probe);
                    return probe.Ok ? null : probe.Summary;
                },
                _credentialStore.SaveEnrolled);

            _connectionStatus.Text = result.Message;
            _connectionStatus.ForeColor = result.Ok ? Color.FromArgb(52, 121, 78) : Color.Firebrick;
            if (result.Ok)
            {
                // Each field takes the value returned with the credential, keeping the current
                // text when that value is null.
                _serverBox!.Text = result.Server ?? _serverBox.Text;
                _databaseBox!.Text = result.Database ?? _databaseBox.Text;
                _loginBox!.Text = result.Login ?? _loginBox.Text;
                SaveSettings();
                _loadingSettings = true;
                _rememberCredentialCheck!.Checked = true;
                _loadingSettings = false;
                _passwordBox!.Clear();
                _statusLabel.Text = "Credencial del sistema guardada con DPAPI; no se mostró.";
            }
            else
            {
                MessageBox.Show(this, result.Message, "Credencial del sistema", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            _enrollCredentialButton.Enabled = true;
        }
    }

    // Sin contraseña escrita se usaría la guardada: devuelve el motivo si no corresponde
    // a este servidor, base y usuario.
    private string? SavedCredentialMismatch()
    {
        // A typed password overrides the stored one, so only an empty box can produce a mismatch.
        if (string.IsNullOrWhiteSpace(_passwordBox!.Text))
        {
            return _credentialStore.LoadFor(_serverBox!.Text, _databaseBox!.Text, _loginBox!.Text, Environment.MachineName).rejection;
        }
        return null;
    }

    /// <summary>
    /// Returns true when the caller must stop, after putting the rejection in the status label in
    /// red.
    /// </summary>
    private bool RejectMismatchedCredential()
    {
        var rejection = SavedCredentialMismatch();
        if (rejection == null)
        {
            return false;
        }
        _connectionStatus!.Text = rejection;
        _connectionStatus.ForeColor = Color.Firebrick;
        return true;
    }

    /// <summary>
    /// Gate for starting Real observation: credential match, required fields, login presence, then
    /// a login test. A login reported as elevated is refused even when the probe succeeds.
    /// </summary>
    private async Task<bool> ValidateRealConnectionAsync()
    {
        if (RejectMismatchedCredential())
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_serverBox!.Text) ||
            string.IsNullOrWhiteSpace(_databaseBox!.Text) ||
            string.IsNullOrWhiteSpace(_loginBox!.Text) ||
            string.IsNullOrWhiteSpace(EffectivePassword()))
        {
            MessageBox.Show(this, "Indique servidor, base, usuario SQL existente y contraseña. La contraseña solo se guarda si activa DPAPI.", "Conexión real", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var probe = new InfocajaConnectionProbe();
        var presence = await probe.CheckLoginPresenceAsync(_serverBox.Text.Trim(), _loginBox.Text.Trim(), CancellationToken.None);
        _connectionOutput!.Visible = true;
        _connectionOutput.AppendText("PRESENCIA  " + presence.Detail + "\r\n");
        // The final argument is in the position the enrollment probe names pooling.
        var probeResult = await probe.TestLoginAsync(
            _serverBox.Text.Trim(),
            _databaseBox.Text.Trim(),
            _loginBox.Text.Trim(),
            EffectivePassword(),
            CancellationToken.None,
            true);
        // ShowProbeResult resets the output box, so the presence line written just above is
        // replaced by the probe's checks.
        ShowProbeResult(probeResult);
        if (probeResult.Elevated)
        {
            MessageBox.Show(this, "El usuario SQL tiene permisos elevados. No se iniciará observación real con ese usuario. No se modificaron permisos ni datos.", "Permisos elevados", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // A typed password is stored only after it passed the probe, and only if the remember box
        // is checked.
        if (probeResult.Ok)
        {
            SaveCredentialIfRequested();
        }
        return probeResult.Ok;
    }

    /// <summary>
    /// Manual or startup connection test. Unlike ValidateRealConnectionAsync, an elevated login is
    /// only reported in the footer, not refused.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        if (string.IsNullOrWhiteSpace(_serverBox!.Text) || string.IsNullOrWhiteSpace(_databaseBox!.Text) || string.IsNullOrWhiteSpace(_loginBox!.Text))
        {
            MessageBox.Show(this, "Indique servidor, base y usuario SQL de ARC.", "ARC Cajón", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (RejectMismatchedCredential())
        {
            return;
        }

        _testConnectionButton!.Enabled = false;
        // Settings are saved before probing, so the tested destination is what persists even if
        // the probe fails.
        SaveSettings();
        try
        {
            var probe = new InfocajaConnectionProbe();
            var presence = await probe.CheckLoginPresenceAsync(_serverBox.Text.Trim(), _loginBox.Text.Trim(), CancellationToken.None);
            _connectionOutput!.Visible = true;
            _connectionOutput.Text = "PRESENCIA  " + presence.Detail + "\r\n";
            _connectionStatus!.Text = presence.Detail;
            var result = await probe.TestLoginAsync(
                _serverBox.Text.Trim(),
                _databaseBox.Text.Trim(),
                _loginBox.Text.Trim(),
                EffectivePassword(),
                CancellationToken.None,
                true);
            ShowProbeResult(result);
            if (result.Ok)
            {
                SaveCredentialIfRequested();
            }
        }
        finally
        {
            _testConnectionButton.Enabled = true;
        }
    }

    /// <summary>
    /// Lists each check as OK or FALLA followed by the summary. The footer wording gives priority
    /// to elevated, then success, then failure.
    /// </summary>
    private void ShowProbeResult(ConnectionProbeResult result)
    {
        _connectionOutput!.Visible = true;
        _connectionOutput.Text = "";
        foreach (var item in result.Checks)
        {
            _connectionOutput.AppendText($"{(item.Ok ? "OK" : "FALLA")}  {item.Name}\r\n    {item.Detail}\r\n");
        }
        _connectionOutput.AppendText("\r\n" + result.Summary);
        _connectionStatus!.Text = result.Summary;
        _connectionStatus.ForeColor = result.Ok ? Color.FromArgb(52, 121, 78) : Color.Firebrick;
        _statusLabel.Text = result.Elevated
            ? "Usuario con permisos elevados: no se usará para observación."
            : result.Ok
                ? "Conexión de solo lectura validada."
                : "Conexión no validada; no se modificó nada.";
    }

    /// <summary>
    /// Manual discovery: same thread-pool call as AutoPrepareAsync, but with a detailed report of
    /// each candidate's version, files and proposed server/database.
    /// </summary>
    private async Task DetectInfocajaAsync()
    {
        _detectButton!.Enabled = false;
        try
        {
            var result = await Task.Run(() => new InfocajaDiscovery().Discover());
            _instances = result.Instances;
            _instanceCombo!.Items.Clear();
            foreach (var instance in _instances)
            {
                _instanceCombo.Items.Add(instance.Label);
            }
            _useDetectedButton!.Enabled = _instances.Count > 0;
            var text = result.Message + "\r\n\r\n";
            foreach (var instance in _instances)
            {
                text += "SERVIDOR  " + instance.Server + "\r\n";
                text += $"VERSIÓN   {instance.Version} {instance.Edition}\r\n";
                // An instance with no database files shows "(sin MDF visible)" instead of an empty
                // list.
                text += "ARCHIVOS  " + (instance.DatabaseFiles.Count == 0 ? "(sin MDF visible)" : string.Join(", ", instance.DatabaseFiles)) + "\r\n";
                text += $"PROPUESTA  {instance.Server} / {instance.ProposedDatabase}\r\n\r\n";
            }
            _discoveryOutput!.Text = text;
            _discoveryOutput.Visible = true;
            if (_instances.Count > 0)
            {
                _instanceCombo.SelectedIndex = 0;
                _connectionStatus!.Text = "Detección lista. Revise y confirme con Usar detección.";
            }
        }
        finally
        {
            _detectButton.Enabled = true;
        }
    }

    /// <summary>
    /// Copies the selected candidate into the server and database boxes only after confirmation.
    /// The TextChanged handlers on those boxes disarm automatic opening.
    /// </summary>
    private void UseDetectedInstance()
    {
        if (_instanceCombo!.SelectedIndex < 0 || _instanceCombo.SelectedIndex >= _instances.Count)
        {
            return;
        }
        var instance = _instances[_instanceCombo.SelectedIndex];
        if (MessageBox.Show(this,
                $"¿Usar {instance.Server} y la base {instance.ProposedDatabase}?\r\n\r\nSolo se usará esta configuración; no se extraerán contraseñas.",
                "Confirmar instancia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        _serverBox!.Text = instance.Server;
        _databaseBox!.Text = instance.ProposedDatabase;
        SaveSettings();
        _connectionStatus!.Text = "Instancia confirmada. Falta probar la conexión.";
        _statusLabel.Text = "Servidor y base confirmados.";
    }

    /// <summary>
    /// Rebuilds the printer list while keeping whatever target was already typed or selected.
    /// </summary>
    private async Task RefreshPulseTargetsAsync()
    {
        var current = _pulseTargetCombo!.Text;
        var printers = await Task.Run(() => new PrinterInventory().Read());
        if (IsDisposed)
        {
            return;
        }
        _pulseTargetCombo.Items.Clear();
        // Queue names are de-duplicated case-insensitively, so "POS" and "pos" appear once,
        // keeping the first spelling seen.
        foreach (var name in printers.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _pulseTargetCombo.Items.Add(name);
        }
        _pulseTargetCombo.Text = current;
        _pulseStatus!.Text = _pulseTargetCombo.Items.Count == 0
            ? "No se encontraron colas. Para una impresora de red sin cola escriba tcp:IP:9100."
            : $"{_pulseTargetCombo.Items.Count} cola(s). Elija una, o escriba tcp:IP:9100 para una impresora de red.";
    }

    /// <summary>
    /// An index within DrawerProfiles.All maps to that profile's Id. The trailing custom entry, or
    /// no selection (-1), maps to CustomId.
    /// </summary>
    private string SelectedProfileId() =>
        _pulseProfileCombo!.SelectedIndex >= 0 && _pulseProfileCombo.SelectedIndex < DrawerProfiles.All.Count
            ? DrawerProfiles.All[_pulseProfileCombo.SelectedIndex].Id
            : DrawerProfiles.CustomId;

    /// <summary>
    /// For example " 12 " gives 12, while "0", "-3" or "abc" all give 0.
    /// </summary>
    private int ParsedIdCaja() =>
        int.TryParse(_pulseCajaBox!.Text.Trim(), out var value) && value > 0 ? value : 0;

    /// <summary>
    /// Combines the live pulse fields with the last confirmed values read fresh from the settings
    /// file, plus an identity key built from server, database, login and the stored credential's
    /// unit id. Arguments are positional, so their order must match PulseConfig.
    /// </summary>
    private PulseConfig CurrentPulseConfig()
    {
        var settings = _settingsStore.Load();
        return new PulseConfig(
            _pulseTargetCombo!.Text.Trim(),
            SelectedProfileId(),
            _pulseCustomBox!.Text,
            settings.ConfirmedPulseTarget,
            settings.ConfirmedPulseCommandHex,
            ParsedIdCaja(),
            AutoPulseOn,
            PulseIdentity.Key(
                _serverBox!.Text, _databaseBox!.Text, _loginBox!.Text,
                _credentialStore.Read().credential?.UnitId),
            settings.ConfirmedPulseDestination,
            settings.ConfirmedPulseIdCaja,
            _pulseDirectBox!.Text.Trim(),
            settings.ConfirmedPulseDirect);
    }

    /// <summary>
    /// Also false before the Cajón page has created the checkbox.
    /// </summary>
    private bool AutoPulseOn => _autoPulseCheck is { Checked: true };

    // Mono's WinForms has no Control.DeviceDpi; with AutoScaleMode.Dpi this is the screen's dpi.
    private new int DeviceDpi => (int)CurrentAutoScaleDimensions.Width;

    /// <summary>
    /// Alerts that are null, or that arrive after disposal, are dropped.
    /// </summary>
    private void ShowPulseAlert(PulseAlert? alert)
    {
        if (alert == null || IsDisposed)
        {
            return;
        }
        _alertForm ??= new PulseAlertForm();
        _alertForm.ShowAlert(alert);
    }

    /// <summary>
    /// Arming needs no setup in progress, no observation run, no block reason from the config, and
    /// a Yes on the warning, whose default button is No. Disarming always succeeds and cancels
    /// pending pulses.
    /// </summary>
    private void AutoPulseToggled()
    {
        if (_setupBusy && _autoPulseCheck!.Checked)
        {
            _autoPulseCheck.Checked = false;
            return;
        }
        if (!_autoPulseCheck!.Checked)
        {
            _pulseGeneration.CancelPending();
        }
        if (_autoPulseCheck.Checked)
        {
            var config = CurrentPulseConfig();
            // While a run exists, arming is refused with a stop-and-restart message, because the
            // running detector's eligibility was fixed at start.
            var blocked = _runner != null
                ? "Detenga la observación, active la apertura y vuelva a iniciar."
                : config.AutoBlockReason;
            if (_runner != null)
            {
                _pulseStatus!.Text = blocked;
            }
            if (blocked != null || MessageBox.Show(this,
                    "Con esto el cajón se abrirá solo en los cobros con efectivo de esta caja, en modo Real. " +
                    "Actívelo solo con autorización. ¿Continuar?",
                    "Apertura automática", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                // Unchecking here re-enters this handler, which then takes the disarm path and
                // cancels pending pulses.
                _autoPulseCheck.Checked = false;
                return;
            }
        }
        // Only a running Real detector is updated. Disarming during a run withdraws eligibility
        // immediately.
        if (_activeDetector != null)
        {
            _activeDetector.DeclarePulseEligibility = AutoPulseOn;
        }
        UpdatePulseUi();
    }

    /// <summary>
    /// Turns automatic opening off after any change to connection or pulse fields. It is a no-op
    /// while settings load or before the checkbox exists.
    /// </summary>
    private void DisarmAutoPulse()
    {
        if (_loadingSettings || _autoPulseCheck == null)
        {
            return;
        }
        _pulseGeneration.CancelPending();
        if (_autoPulseCheck.Checked)
        {
            _autoPulseCheck.Checked = false;
        }
        UpdatePulseUi();
    }

    /// <summary>
    /// Reads queue health through WMI for the chosen target. Empty targets and direct network
    /// targets get a fixed message, since Windows reports nothing for them.
    /// </summary>
    private async Task RefreshPrinterHealthAsync()
    {
        if (_healthBusy || _pulseTargetCombo == null)
        {
            return;
        }
        var target = _pulseTargetCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(target) || DrawerTransport.IsDirect(target))
        {
            _pulseHealthLabel!.Text = string.IsNullOrWhiteSpace(target)
                ? "Sin impresora elegida."
                : "Impresora de red directa: Windows no reporta su estado.";
            return;
        }
        _healthBusy = true;
        try
        {
            var health = await _healthSource.ReadAsync(target);
            if (IsDisposed)
            {
                return;
            }
            _pulseHealthLabel!.Text = health.Summary;
            // The text turns red only when the state is known and lists problems. An unknown state
            // stays green.
            _pulseHealthLabel.ForeColor = health.Known && health.Problems.Count > 0
                ? Color.Firebrick
                : Color.FromArgb(52, 121, 78);
            if (AutoPulseOn)
            {
                ShowPulseAlert(PulseAlerts.ForHealth(health, target));
            }
        }
        finally
        {
            _healthBusy = false;
        }
    }

    /// <summary>
    /// Shared by every pulse field: enables the custom hex box for the custom profile, saves, and
    /// disarms, so a confirmed setup must be re-armed after any edit.
    /// </summary>
    private void PulseFieldsChanged()
    {
        if (_loadingSettings)
        {
            return;
        }
        _pulseCustomBox!.Enabled = SelectedProfileId() == DrawerProfiles.CustomId;
        SaveSettings();
        DisarmAutoPulse();
    }

    /// <summary>
    /// After this runs, a checked box always means there is no block reason. A blocked but checked
    /// box stays enabled just long enough to be unchecked here.
    /// </summary>
    private void UpdatePulseUi()
    {
        var config = CurrentPulseConfig();
        var blocked = config.AutoBlockReason;
        _autoPulseCheck!.Enabled = blocked == null || _autoPulseCheck.Checked;
        if (blocked != null && _autoPulseCheck.Checked)
        {
            _autoPulseCheck.Checked = false;
        }
        _pulseStatus!.Text = blocked ?? "Prueba manual confirmada para esta impresora, comando, destino y caja.";
        _pulseDirectButton!.Enabled = DrawerTransport.IsDirect(_pulseDirectBox!.Text.Trim());
        _safetyPill!.Text = AutoPulseOn ? "Apertura automática ACTIVA" : "Apertura automática apagada";
    }

    /// <summary>
    /// Sends the candidate profiles one at a time with a confirmation before each pulse and asks
    /// whether the drawer opened. The first confirmed profile is saved as the confirmed setup.
    /// </summary>
    private async Task SearchPulseProfileAsync()
    {
        if (_setupBusy)
        {
            MessageBox.Show(this, "Espere a que termine la configuración de acceso.");
            return;
        }
        if (_manualPulseBusy)
        {
            return;
        }
        var target = _pulseTargetCombo!.Text.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            MessageBox.Show(this,
                "Elija primero la impresora. Pulse Actualizar lista, o escriba tcp:IP:9100.",
                "Buscar perfil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_runner != null)
        {
            MessageBox.Show(this, "Detenga la observación antes de buscar el perfil.",
                "Buscar perfil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DisarmAutoPulse();
        // The config is read once, so every candidate is sent to the same target and caja even if
        // the fields change later, which cancels the token instead.
        var baseConfig = CurrentPulseConfig();
        // The token is read only after DisarmAutoPulse has made its CancelPending call.
        var operationToken = _pulseGeneration.Token;
        _pulseSearchButton!.Enabled = false;
        _pulseTestButton!.Enabled = false;
        _manualPulseBusy = true;
        try
        {
            // Queue targets look up their driver name, presumably to order or filter candidates.
            // Direct targets pass null.
            var driver = DrawerTransport.IsDirect(target)
                ? null : (await Task.Run(() => new PrinterInventory().Read())).FirstOrDefault(p =>
                    string.Equals(p.Name, target, StringComparison.OrdinalIgnoreCase))?.DriverName;
            if (operationToken.IsCancellationRequested)
            {
                return;
            }
            // Callbacks in order: ask before each pulse (false once cancelled), ask whether it
            // opened, send that profile with custom hex cleared, and wait 3200 ms between
            // attempts.
            var result = await PulseProfileSearch.RunAsync(
                driver,
                (profile, position, total) => Task.FromResult(!operationToken.IsCancellationRequested && MessageBox.Show(this,
                    $"Prueba {position} de {total}: {profile.Name}\r\nImpresora: {target}\r\n\r\n" +
                    "Se enviará un pulso real y el cajón puede abrirse. " +
                    "Continúe solo con autorización y con un operador frente al cajón. ¿Continuar?",
                    "Buscar perfil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes),
                profile => Task.FromResult(MessageBox.Show(this,
                    $"¿Se abrió el cajón a la vista?\r\n{profile.Name}",
                    "Buscar perfil", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes),
                profile => _pulseService.SendManualAsync(
                    baseConfig with { ProfileId = profile.Id, CustomHex = null },
                    operationToken),
                () => Task.Delay(3200));
            if (operationToken.IsCancellationRequested)
            {
                _pulseStatus!.Text = "Cambió la configuración; prueba invalidada. No se confirmó otro destino.";
                return;
            }
            if (result.Found is { } profileFound)
            {
                // Selecting the profile goes through PulseFieldsChanged and saves it. The Load on
                // the next line then includes that profile before the confirmed fields are added.
                _pulseProfileCombo!.SelectedIndex = DrawerProfiles.All.ToList().FindIndex(p => p.Id == profileFound.Id);
                _settingsStore.Save(_settingsStore.Load() with
                {
                    ConfirmedPulseTarget = baseConfig.Target,
                    ConfirmedPulseCommandHex = Convert.ToHexString(profileFound.Command),
                    ConfirmedPulseDestination = baseConfig.DestinationKey,
                    ConfirmedPulseIdCaja = baseConfig.IdCaja
                });
                UpdatePulseUi();
            }
            MessageBox.Show(this, result.Summary, "Buscar perfil", MessageBoxButtons.OK, result.Found == null ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            if (result.Found == null)
            {
                _pulseStatus!.Text = result.Summary;
            }
        }
        finally
        {
            _manualPulseBusy = false;
            _pulseSearchButton!.Enabled = true;
            _pulseTestButton!.Enabled = true;
        }
    }

    /// <summary>
    /// Sends one real pulse to the selected queue, or to the direct route when direct is true, then
    /// records whether the operator saw the drawer open.
    /// </summary>
    private async Task TestPulseAsync(bool direct)
    {
        if (_setupBusy)
        {
            MessageBox.Show(this, "Espere a que termine la configuración de acceso.");
            return;
        }
        if (_manualPulseBusy)
        {
            return;
        }
        if (_runner != null)
        {
            MessageBox.Show(this, "Detenga la observación antes de probar la apertura.",
                "Probar apertura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DisarmAutoPulse();
        var operationToken = _pulseGeneration.Token;
        var config = CurrentPulseConfig();
        if (direct)
        {
            // The direct test replaces only the target; profile, command and caja stay the same as
            // for the queue test.
            config = config with { Target = config.DirectTarget ?? "" };
        }
        // A null Command means the profile did not produce bytes, for example an unreadable custom
        // hex string.
        if (string.IsNullOrWhiteSpace(config.Target) || config.Command == null)
        {
            MessageBox.Show(this, "Elija impresora y perfil. Un comando personalizado va como 1B 70 00 19 FA.",
                "Probar apertura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show(this,
                $"Se enviará un pulso real a:\r\n{config.Target}\r\n\r\n" +
                "El cajón puede abrirse. Continúe solo con autorización y con un operador frente al cajón. ¿Continuar?",
                "Probar apertura", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        _pulseTestButton!.Enabled = false;
        _pulseDirectButton!.Enabled = false;
        _manualPulseBusy = true;
        try
        {
            var result = await _pulseService.SendManualAsync(config, operationToken);
            if (!result.Sent)
            {
                _pulseStatus!.Text = result.Message;
                _pulseStatus.ForeColor = Color.Firebrick;
                return;
            }
            var confirmed = MessageBox.Show(this, "¿Se abrió el cajón a la vista?",
                "Probar apertura", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            // A field edit during the eye-confirmation dialog cancels the token, and the answer is
            // then thrown away.
            if (operationToken.IsCancellationRequested)
            {
                _pulseStatus!.Text = "Cambió la configuración; no se guarda la confirmación de apertura.";
                return;
            }
            var current = _settingsStore.Load();
            // A No answer clears any earlier confirmation for that route, so a failed retest
            // revokes auto-opening eligibility. The queue route clears four fields, with caja
            // reset to 0.
            _settingsStore.Save(direct
                ? current with { ConfirmedPulseDirect = confirmed ? PulseConfig.DirectStamp(config.Target, config.Command) : null }
                : current with
                {
                    ConfirmedPulseTarget = confirmed ? config.Target : null,
                    ConfirmedPulseCommandHex = confirmed ? Convert.ToHexString(config.Command!) : null,
                    ConfirmedPulseDestination = confirmed ? config.DestinationKey : null,
                    ConfirmedPulseIdCaja = confirmed ? config.IdCaja : 0
                });
            _pulseStatus!.ForeColor = confirmed ? Color.FromArgb(52, 121, 78) : Color.FromArgb(120, 130, 143);
            UpdatePulseUi();
            if (!confirmed)
            {
                _pulseStatus.Text = "No se confirmó la apertura. Pruebe otro perfil.";
            }
        }
        finally
        {
            _manualPulseBusy = false;
            _pulseTestButton.Enabled = true;
            // The direct button is re-enabled only if the current direct text is still a valid
            // direct target.
            _pulseDirectButton!.Enabled = DrawerTransport.IsDirect(_pulseDirectBox!.Text.Trim());
        }
    }
    /// <summary>
    /// Synchronous inventory on the UI thread. It lists each queue with driver, port and source,
    /// and marks the default queue.
    /// </summary>
    private void ShowPrinters()
    {
        var printers = new PrinterInventory().Read();
        if (printers.Count == 0)
        {
            _printerOutput!.Visible = true;
            _printerOutput.Text = "No se encontraron colas de impresora. No se modificó nada.";
            return;
        }
        _printerOutput!.Visible = true;
        _printerOutput.Text = string.Join("\r\n\r\n", printers.Select(p =>
            $"{(p.IsDefault ? "PREDETERMINADA  " : "COLA            ")}{p.Name}\r\n" +
            $"  Driver: {p.DriverName}\r\n  Puerto: {p.PortName}\r\n  Fuente: {p.Source}"));
        _printerOutput.AppendText("\r\n\r\nInventario de solo lectura. No se imprimió ni se envió ningún pulso.");
    }

    /// <summary>
    /// The registration is the source of truth. On failure the checkbox is reset to the real state
    /// with _loadingSettings set, so this handler does not run again.
    /// </summary>
    private void ToggleStartWithWindows()
    {
        if (_loadingSettings)
        {
            return;
        }

        try
        {
            if (_startWithWindowsCheck!.Checked)
            {
                StartupRegistration.Enable(Application.ExecutablePath);
                _statusLabel.Text = "Inicio con Windows activado. No inicia observación real.";
            }
            else
            {
                StartupRegistration.Disable();
                _statusLabel.Text = "Inicio con Windows desactivado.";
            }

            SaveSettings();
        }
        catch (Exception ex)
        {
            _loadingSettings = true;
            _startWithWindowsCheck!.Checked = StartupRegistration.IsEnabled();
            _loadingSettings = false;
            MessageBox.Show(this, "No se pudo cambiar el inicio con Windows: " + ex.Message, "ARC Cajón", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The controller can refuse the change and set the checkbox back through the callback given in
    /// RememberController. Its reason goes to the footer.
    /// </summary>
    private void ToggleRememberCredential()
    {
        if (_loadingSettings)
        {
            return;
        }
        var rejection = RememberController().OnToggled(_rememberCredentialCheck!.Checked);
        if (rejection != null)
        {
            _statusLabel.Text = rejection;
        }
    }

    /// <summary>
    /// Created lazily, with a setter callback so the controller can change the checkbox itself.
    /// </summary>
    private RememberCredentialController RememberController()
    {
        return _rememberController ??= new RememberCredentialController(
            _credentialStore, value => _rememberCredentialCheck!.Checked = value);
    }

    /// <summary>
    /// Only a typed password is stored. A password already loaded from the store is never re-saved
    /// here.
    /// </summary>
    private void SaveCredentialIfRequested()
    {
        if (!_rememberCredentialCheck!.Checked || string.IsNullOrWhiteSpace(_passwordBox!.Text))
        {
            return;
        }
        var problem = RememberController().SaveValidated(
            _passwordBox.Text, _serverBox!.Text, _databaseBox!.Text, _loginBox!.Text);
        if (problem != null)
        {
            MessageBox.Show(this, "No se pudo guardar la credencial DPAPI: " + problem + " Se conservó la que ya estaba guardada, si había una.",
                "ARC Cajón", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// The startup and remember checkboxes reflect the registry and the credential store, not
    /// values in the settings file.
    /// </summary>
    private void LoadSettings()
    {
        var settings = _settingsStore.Load();
        _loadingSettings = true;
        _serverBox!.Text = settings.Server;
        _databaseBox!.Text = settings.Database;
        _loginBox!.Text = settings.Login;
        _startWithWindowsCheck!.Checked = StartupRegistration.IsEnabled();
        _pulseTargetCombo!.Text = settings.PrinterTarget;
        var profileIndex = DrawerProfiles.All.ToList().FindIndex(p => p.Id == settings.PulseProfileId);
        // An unknown or custom profile id selects the trailing custom entry (index All.Count) and
        // enables the hex box.
        _pulseProfileCombo!.SelectedIndex = profileIndex >= 0 ? profileIndex : DrawerProfiles.All.Count;
        _pulseCustomBox!.Text = settings.PulseCustomHex;
        _pulseCustomBox.Enabled = profileIndex < 0;
        // A saved caja of 0 shows an empty box, which ParsedIdCaja turns back into 0.
        _pulseCajaBox!.Text = settings.IdCaja > 0 ? settings.IdCaja.ToString() : "";
        _pulseDirectBox!.Text = settings.PulseDirectTarget;
        _rememberCredentialCheck!.Checked = _credentialStore.Read().state == StoredCredentialState.Usable;
        _loadingSettings = false;
        // Runs after loading ends, so the initial block reason and mode pill reflect the loaded
        // values.
        UpdatePulseUi();
        UpdateModeUi();
    }

    /// <summary>
    /// Used from focus changes, close and observation paths, so a failed write is swallowed rather
    /// than shown.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            PersistSettings();
        }
        catch
        {
            // La configuración local nunca interrumpe la medición.
        }
    }

    private void PersistSettings()
    {
        // Load-then-with keeps every field not listed here, such as the confirmed pulse values and
        // update settings, as they already are on disk.
        _settingsStore.Save(_settingsStore.Load() with
        {
            PrinterTarget = _pulseTargetCombo!.Text.Trim(),
            PulseProfileId = SelectedProfileId(),
            PulseCustomHex = _pulseCustomBox!.Text.Trim(),
            PulseDirectTarget = _pulseDirectBox!.Text.Trim(),
            IdCaja = ParsedIdCaja(),
            Server = _serverBox!.Text.Trim(),
            Database = _databaseBox!.Text.Trim(),
            Login = _loginBox!.Text.Trim(),
            StartWithWindows = StartupRegistration.IsEnabled()
        });
    }

    /// <summary>
    /// Reflects the selected mode in the pill and the observation label. The Home mode card is
    /// changed only when no run is active.
    /// </summary>
    private void UpdateModeUi()
    {
        if (_modeCombo == null)
        {
            return;
        }
        var real = _modeCombo.SelectedIndex == 1;
        if (_modePill != null)
        {
            _modePill.Text = "●  " + (real ? "Real · solo lectura" : "Demostración");
            _modePill.BackColor = real ? Color.FromArgb(234, 241, 252) : Color.FromArgb(244, 246, 249);
            _modePill.ForeColor = real ? Color.FromArgb(53, 102, 181) : Color.FromArgb(89, 101, 115);
        }
        if (_obsModeLabel != null)
        {
            _obsModeLabel.Text = real ? "Real · solo lectura" : "Demostración · sin conexión SQL";
        }
        if (_homeMode != null && _runner == null)
        {
            _homeMode.Text = real ? "Real (detenido)" : "Demostración (detenido)";
        }
    }
    /// <summary>
    /// Runner callbacks may come from another thread. They are re-posted to the UI thread, and they
    /// are dropped once the form is disposed.
    /// </summary>
    private void OnObservationState(ObservationState state, string message)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(() => OnObservationState(state, message));
            return;
        }

        _obsState!.Text = message;
        if (AutoPulseOn)
        {
            ShowPulseAlert(PulseAlerts.ForObservation(state, message));
        }
        // Any state not listed, including Detenido, shows "Detenido". The pill and tray text reuse
        // this label.
        _homeMode!.Text = state switch
        {
            ObservationState.CreandoLineaBase => "Creando línea base",
            ObservationState.Observando => "Observando",
            ObservationState.Desconectado => "Desconectado",
            ObservationState.LecturaAmbigua => "Lectura ambigua",
            ObservationState.EstadoNoGuardado => "Estado no guardado",
            _ => "Detenido"
        };
        _modePill!.Text = "●  " + (state == ObservationState.Detenido ? "Detenido" : _homeMode.Text);
        // Buttons and the mode combo unlock only for Detenido, so the mode cannot change mid-run.
        UpdateActionButtons(state == ObservationState.Detenido);
        _modeCombo!.Enabled = state == ObservationState.Detenido;
        _tray.Text = "ARC Cajón — " + _homeMode.Text;
    }

    /// <summary>
    /// Keeps Start and Stop in opposite states, with the amber colour on whichever one is active.
    /// </summary>
    private void UpdateActionButtons(bool idle)
    {
        if (_startButton == null || _stopButton == null)
        {
            return;
        }

        _startButton.Enabled = idle;
        _stopButton.Enabled = !idle;
        _startButton.BackColor = idle ? Color.FromArgb(227, 154, 47) : Color.FromArgb(236, 239, 243);
        _startButton.ForeColor = idle ? Color.FromArgb(29, 35, 43) : Color.FromArgb(134, 143, 154);
        _stopButton.BackColor = idle ? Color.White : Color.FromArgb(227, 154, 47);
        _stopButton.ForeColor = Color.FromArgb(29, 35, 43);
    }

    private void OnObservationStatus(string message)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(() => OnObservationStatus(message));
            return;
        }
        _obsState!.Text = message;
    }
    private void ResetCounts()
    {
        SetCount(_countAll, 0);
        SetCount(_countCash, 0);
        SetCount(_countCard, 0);
        SetCount(_countMixed, 0);
        SetCount(_countRefund, 0);
        SetCount(_countAmbiguous, 0);
    }

    private static void SetCount(Label? label, int value)
    {
        if (label != null)
        {
            label.Text = value.ToString();
        }
    }

    /// <summary>
    /// Adds the event as a row, updates the counters and footer, appends it to the log, and may
    /// request an automatic pulse.
    /// </summary>
    private void OnObservationEvent(ObservationEvent evt)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(() => OnObservationEvent(evt));
            return;
        }

        var label = evt.Kind switch
        {
            ObservationKind.Efectivo => "Efectivo",
            ObservationKind.Tarjeta => "Tarjeta",
            ObservationKind.Mixto => "Mixto",
            ObservationKind.Devolucion => "Devolución",
            ObservationKind.Modificacion => "Modificación",
            ObservationKind.Cancelacion => "Cancelación",
            ObservationKind.Reapertura => "Reapertura",
            ObservationKind.CuentaDesaparecida => "Cuenta desaparecida",
            ObservationKind.ObservadoConGap => "Observado con gap",
            ObservationKind.ObservadoConRetraso => "Observado con retraso",
            ObservationKind.ReferenciaTardia => "Referencia tardía",
            ObservationKind.AmbiguoLectura => "Ambiguo de lectura",
            _ => "Ambiguo"
        };
        // Zero amounts show as "—". Non-zero amounts use the current culture, so 125.5 prints as
        // "$ 125.50", or "$ 125,50" in a comma-decimal culture.
        var index = _eventsGrid!.Rows.Add(
            evt.ObservedAt.ToString("HH:mm:ss"),
            "M-" + evt.IdMesa,
            label,
            evt.CashNet == 0 ? "—" : "$ " + evt.CashNet.ToString("0.00"),
            evt.CardNet == 0 ? "—" : "$ " + evt.CardNet.ToString("0.00"),
            evt.CashCajas == 0 ? "—" : evt.CashCajas.ToString(),
            evt.Detail);
        // The kind is stored in the row tag so the counters below can be recomputed from the rows.
        _eventsGrid.Rows[index].Tag = evt.Kind;
        var cell = _eventsGrid.Rows[index].Cells[2];
        switch (evt.Kind)
        {
            case ObservationKind.Efectivo:
                cell.Style.BackColor = Color.FromArgb(234, 246, 238);
                cell.Style.ForeColor = Color.FromArgb(52, 121, 78);
                break;
            case ObservationKind.Tarjeta:
                cell.Style.BackColor = Color.FromArgb(234, 241, 252);
                cell.Style.ForeColor = Color.FromArgb(53, 102, 181);
                break;
            case ObservationKind.Mixto:
                cell.Style.BackColor = Color.FromArgb(240, 236, 250);
                cell.Style.ForeColor = Color.FromArgb(101, 80, 159);
                break;
            case ObservationKind.Devolucion:
                cell.Style.BackColor = Color.FromArgb(251, 237, 237);
                cell.Style.ForeColor = Color.FromArgb(165, 66, 66);
                break;
            default:
                cell.Style.BackColor = Color.FromArgb(247, 242, 229);
                cell.Style.ForeColor = Color.FromArgb(128, 103, 46);
                break;
        }

        // Every event rescans all rows for each counter. Ambiguo and AmbiguoLectura share one
        // card, and kinds without a card count only in the total.
        SetCount(_countAll, _eventsGrid.Rows.Count);
        SetCount(_countCash, _eventsGrid.Rows.Cast<DataGridViewRow>().Count(r => r.Tag is ObservationKind kind && kind == ObservationKind.Efectivo));
        SetCount(_countCard, _eventsGrid.Rows.Cast<DataGridViewRow>().Count(r => r.Tag is ObservationKind kind && kind == ObservationKind.Tarjeta));
        SetCount(_countMixed, _eventsGrid.Rows.Cast<DataGridViewRow>().Count(r => r.Tag is ObservationKind kind && kind == ObservationKind.Mixto));
        SetCount(_countRefund, _eventsGrid.Rows.Cast<DataGridViewRow>().Count(r => r.Tag is ObservationKind kind && kind == ObservationKind.Devolucion));
        SetCount(_countAmbiguous, _eventsGrid.Rows.Cast<DataGridViewRow>().Count(r => r.Tag is ObservationKind kind && kind is ObservationKind.Ambiguo or ObservationKind.AmbiguoLectura));
        var real = _modeCombo!.SelectedIndex == 1;
        _obsState!.Text = ObservationLabels.EventCount(real, _eventsGrid.Rows.Count, AutoPulseOn);

        try
        {
            // One JSON line per event, in a file named from the mode and the current time. Write
            // errors are ignored so logging never blocks observation.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenvaLix");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, ObservationLabels.LogFileName(real, DateTime.Now)),
                JsonSerializer.Serialize(evt) + Environment.NewLine);
        }
        catch
        {
            // El estado visible es el respaldo operativo; el registro local no debe bloquear la medición.
        }

        // Apertura automática: un cobro con efectivo dispara un único pulso.
        if (real && AutoPulseOn && _activeDetector != null)
        {
            // Fire and forget: HandlePulseAsync catches its own errors, and the UI thread does not
            // wait for the printer.
            _ = HandlePulseAsync(evt);
        }
    }

    private async Task HandlePulseAsync(ObservationEvent evt)
    {
        // The token is captured first, so a disarm or stop during the send is visible to the pulse
        // service.
        var operationToken = _pulseGeneration.Token;
        try
        {
            var config = CurrentPulseConfig();
            // El aviso explica también los cobros que no abrieron y por qué.
            var decision = PulsePolicy.Decide(evt, config, true);
            var result = await _pulseService.HandleEventAsync(evt, config, true, operationToken);
            if (IsDisposed)
            {
                return;
            }
            if (result != null)
            {
                _statusLabel.Text = $"M-{evt.IdMesa}: {result.Message}";
            }
            ShowPulseAlert(PulseAlerts.ForEvent(evt, decision, result));
        }
        catch (Exception ex)
        {
            if (IsDisposed)
            {
                return;
            }
            // When sending throws, the alert says the outcome is unknown. Its id is "cobro-" plus
            // the table number.
            ShowPulseAlert(new PulseAlert($"cobro-{evt.IdMesa}", PulseAlertLevel.Error,
                $"Cobro M-{evt.IdMesa}: no se sabe si abrió", ex.Message));
        }
    }

    /// <summary>
    /// The balloon reminds the user that the app is still running, and whether automatic opening is
    /// still armed.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;
        _tray.Visible = true;
        _tray.ShowBalloonTip(1500, "ARC Cajón", AutoPulseOn
            ? "Sigue activo en la bandeja. Apertura automática activa."
            : "Sigue activo en la bandeja.", ToolTipIcon.Info);
    }

    private void ShowFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The only path that really quits. It sets _exitRequested so FormClosing lets the close
    /// through, which still saves settings. The runner is disposed without awaiting StopAsync.
    /// </summary>
    private void ExitApplication()
    {
        if (_setupBusy)
        {
            MessageBox.Show(this, "Espere a que termine la configuración de acceso.");
            return;
        }

        _exitRequested = true;
        _tray.Visible = false;
        _runner?.Dispose();
        Close();
        Application.Exit();
    }
    /// <summary>
    /// Same as ExitApplication, but without the setup check and without Application.Exit, so a test
    /// process keeps its message loop.
    /// </summary>
    internal void ForceCloseForTest()
    {
        _exitRequested = true;
        _tray.Visible = false;
        _runner?.Dispose();
        Close();
    }

    internal bool TrayVisibleForTest => _tray.Visible;

    internal bool HiddenForTest => !Visible && !ShowInTaskbar;

    /// <summary>
    /// Shows each page in turn, pumping messages so visibility applies, and fails on the first page
    /// not shown. It ends on Observación with the 3x2 counter grid checked.
    /// </summary>
    internal bool ExerciseNavigationForTest()
    {
        foreach (var page in new[] { "inicio", "preparacion", "cajon", "observacion", "diagnostico" })
        {
            ShowPage(page);
            Application.DoEvents();
            if (!_pages[page].Visible)
            {
                return false;
            }
        }
        ShowPage("observacion");
        return _summary!.ColumnCount == 3 && _summary.RowCount == 2;
    }

    /// <summary>
    /// At 900x640 the sidebar must take its compact scaled width. After restoring the original size
    /// it must return to 238 scaled.
    /// </summary>
    internal bool ExerciseCompactLayoutForTest()
    {
        var original = ClientSize;
        ClientSize = new Size(900, 640);
        ApplyResponsiveLayout();
        Application.DoEvents();
        var compactOk = _sidebar.Width == LayoutMetrics.Scale(78, DeviceDpi) && _summary!.ColumnCount == 3 && _summary.RowCount == 2;

        // Una ventana no debe quedar estrecha cuando se restaura a tamaño normal.
        ClientSize = original;
        ApplyResponsiveLayout();
        Application.DoEvents();
        return compactOk && _sidebar.Width == LayoutMetrics.Scale(238, DeviceDpi);
    }

    /// <summary>
    /// Restores and then maximizes, checks for the full sidebar and 3x2 counters, and finally
    /// restores the earlier window state and size.
    /// </summary>
    internal bool ExerciseMaximizedLayoutForTest()
    {
        var state = WindowState;
        var original = ClientSize;
        // Primero se restaura la ventana; después se maximiza y se vuelve a calcular.
        WindowState = FormWindowState.Normal;
        WindowState = FormWindowState.Maximized;
        Application.DoEvents();
        ApplyResponsiveLayout();
        var maximizedOk = _summary!.ColumnCount == 3 && _summary.RowCount == 2 &&
                          _sidebar.Width == LayoutMetrics.Scale(238, DeviceDpi);
        WindowState = state;
        if (state == FormWindowState.Normal)
        {
            ClientSize = original;
        }
        ApplyResponsiveLayout();
        Application.DoEvents();
        return maximizedOk;
    }

    /// <summary>
    /// Selects demo mode and starts without awaiting, so the caller must pump messages to see the
    /// run begin.
    /// </summary>
    internal void StartDemoForTest()
    {
        _modeCombo!.SelectedIndex = 0;
        _ = StartObservationAsync();
    }

    /// <summary>
    /// Runs the same checks at normal, compact, narrow (MinimumSize removed) and maximized sizes.
    /// It returns every problem prefixed with the size name and restores the window afterwards.
    /// </summary>
    internal IReadOnlyList<string> LayoutProblemsForTest(string directory)
    {
        var problems = new List<string>();

        void Check(string name)
        {
            ApplyResponsiveLayout();
            Application.DoEvents();
            ShowPage("observacion");
            Application.DoEvents();
            foreach (var problem in _eventsCard!.LayoutProblems())
            {
                problems.Add($"ventana {name}: {problem}");
            }
            foreach (var problem in ActionBoundsProblems())
            {
                problems.Add($"ventana {name}: {problem}");
            }

            // Cualquier línea añadida al pie debe seguir contenida con su altura de texto.
            var original = _statusLabel.Text;
            // Tries a short status and a long one, so wrapping in the footer is checked as well as
            // the single-line case.
            foreach (var text in new[] { "Listo", "Apertura detenida: cambió el destino o la impresora. Revise la configuración antes de continuar." })
            {
                _statusLabel.Text = text;
                _statusLabel.Parent!.PerformLayout();
                _mainArea!.PerformLayout();
                Application.DoEvents();
                foreach (var problem in LayoutMetrics.BoundsProblems(
                             InForm(_mainArea),
                             new[] { ("estado del pie", InForm(_statusLabel)) }))
                {
                    problems.Add($"ventana {name}: {problem}");
                }
                // A label shorter than its preferred height means wrapped lines are being clipped.
                if (_statusLabel.Height < _statusLabel.PreferredSize.Height)
                {
                    problems.Add($"ventana {name}: texto del estado del pie recortado");
                }
            }
            _statusLabel.Text = original;
            _statusLabel.Parent!.PerformLayout();

            // Toda página debe conservar su propio título y los indicadores de la cabecera visibles.
            foreach (var page in _pages.Keys)
            {
                ShowPage(page);
                ApplyResponsiveLayout();
                Application.DoEvents();
                foreach (var problem in HeaderBoundsProblems())
                {
                    problems.Add($"ventana {name}, {page}: {problem}");
                }
            }
            ShowPage("observacion");
        }

        var originalPage = _currentPage;
        var state = WindowState;
        var original = ClientSize;
        var minimum = MinimumSize;
        WindowState = FormWindowState.Normal;
        ClientSize = new Size(1160, 780);
        Check("normal");

        ClientSize = new Size(900, 640);
        Check("compacta");

        // Sin el mínimo, la ventana puede quedar más angosta que el diseño compacto.
        MinimumSize = Size.Empty;
        ClientSize = new Size(640, 640);
        Check("angosta");
        SaveScreenshot(Path.Combine(directory, "ui-angosta.png"));
        MinimumSize = minimum;

        WindowState = FormWindowState.Maximized;
        Application.DoEvents();
        Check("maximizada");

        WindowState = state;
        ClientSize = original;
        ShowPage(originalPage);
        ApplyResponsiveLayout();
        Application.DoEvents();

        return problems;
    }

    /// <summary>
    /// Converts a control's client area to form client coordinates, so bounds from different
    /// parents can be compared.
    /// </summary>
    private Rectangle InForm(Control control) =>
        RectangleToClient(control.RectangleToScreen(control.ClientRectangle));

    private IReadOnlyList<string> HeaderBoundsProblems()
    {
        // The title is checked at its preferred size, not its actual bounds, so a title cut by
        // ellipsis still counts as overlapping.
        var title = InForm(_pageTitle);
        var items = new List<(string Name, Rectangle Bounds)>
        {
            ("título", new Rectangle(title.Location, _pageTitle.PreferredSize))
        };
        foreach (Control control in _topRight!.Controls)
        {
            items.Add((control.Text.Trim(), InForm(control)));
        }
        var problems = LayoutMetrics.BoundsProblems(InForm(_mainArea!), items).ToList();
        if (problems.Count > 0)
        {
            // Adds one line with the raw panel, bar and title bounds to help diagnose the problems
            // listed above.
            problems.Add($"panel {_topRight.Bounds}, barra {_topBar!.Bounds}, título {_titleBox!.Bounds}");
        }
        return problems;
    }

    private IReadOnlyList<string> ActionBoundsProblems() => LayoutMetrics.BoundsProblems(
        InForm(_mainArea!),
        _observationActions!.Controls.Cast<Control>().Select(control =>
            (control.Text.Trim(), InForm(control))).ToList());

    /// <summary>
    /// Renders the whole form into a PNG of its current outer size.
    /// </summary>
    internal void SaveScreenshot(string path)
    {
        using var bitmap = new Bitmap(Width, Height);
        DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// Shows the enrollment dialog without a modal loop just long enough to render it, then closes
    /// it.
    /// </summary>
    internal static void SaveEnrollmentDialogScreenshot(string path)
    {
        using var dialog = new EnrollmentCodeForm();
        dialog.Show();
        Application.DoEvents();
        using var bitmap = new Bitmap(dialog.Width, dialog.Height);
        dialog.DrawToBitmap(bitmap, new Rectangle(0, 0, dialog.Width, dialog.Height));
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        dialog.Close();
    }

    /// <summary>
    /// Captures the Cajón page and a sample error alert, then returns to the page that was showing.
    /// </summary>
    internal void SaveDrawerScreenshots(string directory)
    {
        var original = _currentPage;
        ShowPage("cajon");
        Application.DoEvents();
        SaveScreenshot(Path.Combine(directory, "ui-cajon.png"));
        ShowPage(original);
        Application.DoEvents();

        using var alert = new PulseAlertForm();
        alert.ShowAlert(new PulseAlert("captura", PulseAlertLevel.Error,
            "Cobro M-1001: el cajón no abrió",
            "No se envió el pulso: la cola no puede entregarlo: Hay 1 impresión(es) atorada(s) en la cola."));
        Application.DoEvents();
        using var bitmap = new Bitmap(alert.Width, alert.Height);
        alert.DrawToBitmap(bitmap, new Rectangle(0, 0, alert.Width, alert.Height));
        bitmap.Save(Path.Combine(directory, "ui-aviso.png"), System.Drawing.Imaging.ImageFormat.Png);
        alert.Close();
    }

    internal void SavePreparationScreenshot(string path)
    {
        var original = _currentPage;
        ShowPage("preparacion");
        Application.DoEvents();
        SaveScreenshot(path);
        ShowPage(original);
        Application.DoEvents();
    }
    /// <summary>
    /// Writes normal, maximized and compact captures next to observationPath, then restores the
    /// window state and size.
    /// </summary>
    internal void SaveLayoutScreenshots(string observationPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(observationPath))!;
        var state = WindowState;
        var original = ClientSize;
        WindowState = FormWindowState.Normal;
        ClientSize = new Size(1160, 780);
        ApplyResponsiveLayout();
        Application.DoEvents();
        SaveScreenshot(observationPath);

        WindowState = FormWindowState.Maximized;
        Application.DoEvents();
        ApplyResponsiveLayout();
        SaveScreenshot(Path.Combine(directory, "ui-maximized.png"));

        WindowState = FormWindowState.Normal;
        ClientSize = new Size(900, 640);
        ApplyResponsiveLayout();
        Application.DoEvents();
        SaveScreenshot(Path.Combine(directory, "ui-compact.png"));

        WindowState = state;
        ClientSize = original;
        ApplyResponsiveLayout();
        Application.DoEvents();
    }
    private static Image? LoadEmbeddedImage(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null)
        {
            return null;
        }

        // The image is copied into a new Bitmap because an image from Image.FromStream needs its
        // stream open, and the stream is disposed when this method returns.
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    private static Icon LoadAppIcon()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ZenvaLix.Desktop.Assets.zenvalix.ico");

        // A missing resource falls back to the system application icon instead of failing.
        return stream == null ? SystemIcons.Application : new Icon(stream);
    }

    /// <summary>
    /// Pending pulses are cancelled before the runner is disposed, so none are sent during
    /// teardown. The typed password is cleared from memory.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _pulseGeneration.CancelPending();
        _runner?.Dispose();
        _healthTimer.Dispose();
        _alertForm?.Dispose();
        _passwordBox?.Clear();
        _tray.Dispose();
        base.OnFormClosed(e);
    }
}
