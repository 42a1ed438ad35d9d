namespace ZenvaLix.Desktop;

/// <summary>
/// The floating notice for the operator: on top, in the corner of the screen, without taking the
/// focus from the POS. Each alert key is shown once.
/// </summary>
public sealed class PulseAlertForm : Form
{
    private readonly HashSet<string> _shown = [];
    private readonly Label _title = new() { Dock = DockStyle.Top, AutoSize = true, Font = new Font("Segoe UI Semibold", 11f), ForeColor = Color.White, MaximumSize = new Size(396, 0) };
    private readonly Label _message = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f), ForeColor = Color.White, Padding = new Padding(0, 6, 0, 0) };

    public PulseAlertForm()
    {
        Text = "ARC Cajón — Aviso";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(420, 140);
        Padding = new Padding(12);
        Controls.Add(_message);
        Controls.Add(_title);
        // Closing by the operator only hides it, so MainForm can reuse the same window.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing && Visible)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>Shows the alert unless its key was already shown.</summary>
    public void ShowAlert(PulseAlert alert)
    {
        if (!_shown.Add(alert.Key)) return;
        BackColor = alert.Level switch
        {
            PulseAlertLevel.Error => Color.FromArgb(165, 52, 52),
            PulseAlertLevel.Warning => Color.FromArgb(176, 112, 20),
            _ => Color.FromArgb(53, 102, 181),
        };
        _title.Text = alert.Title;
        _message.Text = alert.Message;
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
        if (!Visible) Show();
    }
}
