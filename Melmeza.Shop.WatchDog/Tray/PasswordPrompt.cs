/*
 * Builds a small modal dialog in code, with a message, a masked text box and OK/Annulla buttons.
 * It returns the typed text when OK is clicked or Enter is pressed. It returns null on Annulla,
 * Escape or closing the window. An empty box confirmed with OK returns an empty string, not null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Melmeza.Shop.WatchDog.Tray;

/// <summary>
/// Piccolo prompt password per la conferma dell'uscita dall'icona del vassoio, costruito in codice.
/// </summary>
internal static class PasswordPrompt
{
    /// <summary>La password inserita, oppure null se annullato.</summary>
    public static string? Ask(string caption, string message)
    {
        // The using disposes the form and its controls at the end of the method, after input.Text
        // has already been read for the return value.
        using var form = new Form
        {
            Text = caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = true,
            TopMost = true,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
        };

        var label = new Label { Text = message, AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
        var input = new TextBox { UseSystemPasswordChar = true, Width = 300 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 10, 0, 0),
        };
        // With right-to-left flow the first control added sits rightmost, so Annulla ends up to
        // the right of OK.
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(label);
        layout.Controls.Add(input);
        layout.Controls.Add(buttons);
        form.Controls.Add(layout);
        // These map Enter to OK and Escape to Annulla without extra key handling.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // The icon is disposed only when the method returns, after the dialog has closed.
        using var icon = TrayIcon.LoadIcon(SystemInformation.IconSize);
        form.Icon = icon;

        return form.ShowDialog() == DialogResult.OK ? input.Text : null;
    }
}
