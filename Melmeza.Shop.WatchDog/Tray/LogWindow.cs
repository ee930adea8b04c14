/*
 * Shows the last lines of the newest log file in a read-only text box and keeps them current.
 * Reload reads the newest file's path, length and last write time and compares them with the
 * snapshot last shown. The two-second timer calls it unforced, so it only rereads when something
 * changed. The Aggiorna button and the first display force a reload. OpenFile asks for the newest
 * file again and hands it to the shell.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Melmeza.Shop.WatchDog.Logging;

namespace Melmeza.Shop.WatchDog.Tray;

/// <summary>
/// Finestra del log del WatchDog aperta dall'icona: mostra le ultime righe del log più recente e le
/// ricarica ogni due secondi se il file è cambiato; permette di aggiornare a mano e di aprire il file.
/// </summary>
internal sealed class LogWindow : Form
{
    /// <summary>
    /// Cap on how many tail lines LogTail.Read returns, which keeps the text box small on large
    /// logs.
    /// </summary>
    private const int MaxLines = 500;

    private readonly string _logDir;
    private readonly TextBox _text;
    private readonly Label _file;
    /// <summary>
    /// Snapshot of the last file displayed. When no log exists it holds (null, 0, default), so an
    /// empty folder is not reread on every tick.
    /// </summary>
    private (string? Path, long Length, DateTime LastWriteUtc) _shown;
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };

    public LogWindow(string logDir, string title)
    {
        _logDir = logDir;
        Text = title;
        Icon = TrayIcon.LoadIcon(SystemInformation.IconSize);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1000, 600);
        MinimumSize = new Size(500, 300);

        _text = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 9f),
            BackColor = SystemColors.Window,
        };

        var reload = new Button { Text = "Aggiorna", AutoSize = true };
        reload.Click += (_, _) => Reload(true);
        var openFile = new Button { Text = "Apri file", AutoSize = true };
        openFile.Click += (_, _) => OpenFile();
        _file = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(8, 6, 0, 0) };

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        toolbar.Controls.AddRange(new Control[] { reload, openFile, _file });

        Controls.Add(_text);
        Controls.Add(toolbar);

        _refresh.Tick += (_, _) => Reload(false);
        // The timer starts only after the first forced load, so ticks never run before the window
        // has shown its content.
        Shown += (_, _) =>
        {
            Reload(true);
            _refresh.Start();
        };
        FormClosed += (_, _) => _refresh.Dispose();
    }

    private void Reload(bool force)
    {
        try
        {
            var path = LogTail.LatestFile(_logDir);
            var info = path is not null ? new FileInfo(path) : null;
            (string? Path, long Length, DateTime LastWriteUtc) current =
                (path, info?.Length ?? 0L, info?.LastWriteTimeUtc ?? default);
            // Tuple equality compares all three fields. A log that grows from 1200 to 1350 bytes,
            // or a newer file replacing the old path, differs and triggers a reread.
            if (!force && current == _shown)
            {
                return;
            }

            _shown = current;
            _file.Text = path ?? "Nessun log in " + _logDir;
            _text.Text = string.Join(Environment.NewLine, LogTail.Read(_logDir, MaxLines));
            // Putting the caret at the end and scrolling to it keeps the newest lines in view
            // after each reload.
            _text.SelectionStart = _text.TextLength;
            _text.ScrollToCaret();
        }
        catch (Exception exception)
        {
            // Read errors only change the label, and the text box is not cleared by this handler.
            _file.Text = "Log non leggibile: " + exception.Message;
        }
    }

    private void OpenFile()
    {
        var path = LogTail.LatestFile(_logDir);
        if (path is null)
        {
            return;
        }

        try
        {
            // UseShellExecute lets Windows open the log with the application associated with its
            // file type.
            var psi = new ProcessStartInfo(path) { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "File di log non apribile: " + exception.Message, TrayIcon.Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
