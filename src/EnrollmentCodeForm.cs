/*
 * A modal dialog that collects a one-time authorization code and closes with OK or Cancel. The
 * caller reads Code after the dialog returns OK; the value is trimmed and upper-cased.
 */
using System.Drawing;
using System.Windows.Forms;
using ZenvaLix.Desktop;

namespace ZenvaLix.Desktop;

/// <summary>
/// La ventana del código temporal de autorización.
/// </summary>
public sealed class EnrollmentCodeForm : Form
{
    /// <summary>
    /// CharacterCasing.Upper converts typed and pasted letters to upper case, so Code never returns
    /// lower-case letters.
    /// </summary>
    private readonly TextBox _code = new() { Dock = DockStyle.Fill, CharacterCasing = CharacterCasing.Upper, Font = new Font("Consolas", 12f) };

    /// <summary>Lo que se escribió, sin las orillas blancas que sobran al pegar.</summary>
    public string Code => _code.Text.Trim();

    public EnrollmentCodeForm()
    {
        Text = "Obtener credencial del sistema";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // Dpi scaling enlarges the 520x220 client size on high-DPI screens so the wrapped label
        // still fits.
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 220);
        Font = new Font("Segoe UI", 9f);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 3 };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The third row takes all remaining height, so the button strip sits below the auto-sized
        // label and text box.
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        panel.Controls.Add(new Label
        {
            Text = "Esta ventana pide un código de autorización, no la contraseña SQL. El código permite recuperar la credencial ARC de esta unidad y guardarla protegida en Windows.\r\n\r\nSi el panel aún no ofrece ese código, cancele y use la contraseña ARC existente. Sirve una vez y vence en 15 minutos.",
            AutoSize = true,
            MaximumSize = new Size(490, 0),
            Margin = new Padding(0, 0, 0, 8),
        }, 0, 0);
        panel.Controls.Add(_code, 0, 1);

        // RightToLeft places the first-added button, Obtener, at the right edge, with Cancelar to
        // its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "Obtener", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons, 0, 2);

        Controls.Add(panel);
        // Enter triggers Obtener and Escape triggers Cancelar; each button's DialogResult sets the
        // form's result and closes it.
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
