namespace ZenvaLix.Desktop;

/// <summary>
/// Asks for the SQL password before a plan is prepared. The password is never shown or saved.
/// </summary>
public sealed class PasswordPromptForm : Form
{
    private readonly TextBox _password = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };

    public string Password => _password.Text;

    public PasswordPromptForm()
    {
        Text = "Contraseña SQL";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(420, 150);
        Font = new Font("Segoe UI", 9f);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 3 };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        panel.Controls.Add(new Label
        {
            Text = "Escriba la contraseña del usuario SQL de ARC. Solo se pide para preparar el plan; no se guarda.",
            AutoSize = true,
            MaximumSize = new Size(390, 0),
            Margin = new Padding(0, 0, 0, 8),
        }, 0, 0);
        panel.Controls.Add(_password, 0, 1);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "Aceptar", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons, 0, 2);

        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
