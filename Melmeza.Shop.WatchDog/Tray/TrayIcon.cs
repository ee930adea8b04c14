using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Logging;

namespace Melmeza.Shop.WatchDog.Tray;

/// <summary>
/// Icona nell'area di notifica, su un thread STA dedicato con il proprio message loop, separato dal lavoro
/// di supervisione. Il menu mostra il log, apre la cartella dei log, controlla gli aggiornamenti ed esce;
/// il doppio clic apre (o porta in primo piano) la finestra del log. L'uscita chiede la password del
/// tecnico se richiesta e poi se chiudere anche le app, quindi chiude il WatchDog da un thread di lavoro.
/// Se la shell non è disponibile il WatchDog continua senza icona.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    public const string Caption = "Melmeza WatchDog";

    private readonly string _title;
    private readonly Func<TraySection> _settings;
    private readonly string _logDir;
    private readonly Func<bool, Task> _exit;
    private readonly Func<Task<UpdateCheckResult>> _checkUpdates;
    private readonly IWatchDogLog _logger;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private SynchronizationContext? _ui;
    private ApplicationContext? _context;
    private NotifyIcon? _notifyIcon;
    private LogWindow? _logWindow;
    private ToolStripMenuItem? _updatesItem;
    private bool _exiting;

    private TrayIcon(string title, Func<TraySection> settings, string logDir, Func<bool, Task> exit,
        Func<Task<UpdateCheckResult>> checkUpdates, IWatchDogLog logger)
    {
        _title = title;
        _settings = settings;
        _logDir = logDir;
        _exit = exit;
        _checkUpdates = checkUpdates;
        _logger = logger;
        // A background thread does not keep the process alive. The STA state is needed by Windows
        // Forms and the shell.
        _thread = new Thread(Run) { IsBackground = true, Name = "WatchDog tray" };
        _thread.SetApartmentState(ApartmentState.STA);
    }

    public static TrayIcon Start(string title, Func<TraySection> settings, string logDir, Func<bool, Task> exit,
        Func<Task<UpdateCheckResult>> checkUpdates, IWatchDogLog logger)
    {
        var tray = new TrayIcon(title, settings, logDir, exit, checkUpdates, logger);
        // After 10 s without a signal, the tray is returned anyway. _ui may then still be null,
        // and Dispose does nothing.
        tray._thread.Start();

        // Il timeout serve a non ritardare il resto del WatchDog se la shell non risponde.
        tray._ready.Wait(TimeSpan.FromSeconds(10));
        return tray;
    }

    internal static Icon LoadIcon(Size size)
    {
        using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream("watchdog.ico")
            ?? throw new InvalidOperationException("Icona watchdog.ico non incorporata");

        return new Icon(stream, size);
    }

    private void Run()
    {
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With this context, awaits in the menu handlers resume on this thread. _ui lets
            // Dispose post work here.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _ui = SynchronizationContext.Current;

            // La voce in grassetto è quella del doppio clic sull'icona.
            var menu = new ContextMenuStrip();
            var header = new ToolStripMenuItem(_title) { Enabled = false };
            header.Font = new Font(header.Font, FontStyle.Bold);
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Mostra log", null, (_, _) => ShowLog()) { Font = new Font(menu.Font, FontStyle.Bold) });
            menu.Items.Add(new ToolStripMenuItem("Apri cartella log", null, (_, _) => OpenLogFolder()));
            menu.Items.Add(new ToolStripSeparator());
            // These async handlers catch their own exceptions, so none escape into the message
            // loop.
            _updatesItem = new ToolStripMenuItem("Controlla aggiornamenti", null, async (_, _) => await CheckUpdatesAsync());
            menu.Items.Add(_updatesItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Esci…", null, async (_, _) => await ExitAsync()));

            using var icon = LoadIcon(SystemInformation.SmallIconSize);
            _notifyIcon = new NotifyIcon
            {
                Icon = icon,
                Text = _title.Length > 127 ? _title[..127] : _title,
                ContextMenuStrip = menu,
                Visible = true,
            };

            // Il doppio clic sull'icona e il clic sul balloon mostrano il log.
            _notifyIcon.DoubleClick += (_, _) => ShowLog();
            _notifyIcon.BalloonTipClicked += (_, _) => ShowLog();

            _context = new ApplicationContext();
            // Start is released only once the icon is visible and just before the loop runs.
            _ready.Set();
            Application.Run(_context);

            // The icon is hidden before disposal so it leaves the tray at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            menu.Dispose();
        }
        catch (Exception exception)
        {
            _logger.Log("Icona nell'area di notifica non disponibile: " + exception.Message);
        }
        finally
        {
            _ready.Set(); // niente attesa nello Start se la creazione dell'icona è fallita
        }
    }

    private void ShowLog()
    {
        // One window is reused. A new one is created only after the user has closed the previous
        // one (disposed).
        if (_logWindow is null || _logWindow.IsDisposed)
        {
            _logWindow = new LogWindow(_logDir, _title + " - log");
            _logWindow.Show();
        }

        if (_logWindow.WindowState == FormWindowState.Minimized)
        {
            _logWindow.WindowState = FormWindowState.Normal;
        }

        _logWindow.Activate();
    }

    private void OpenLogFolder()
    {
        try
        {
            var psi = new ProcessStartInfo(_logDir) { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception exception)
        {
            MessageBox.Show("Cartella dei log non apribile: " + exception.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Controllo immediato degli aggiornamenti; mentre è in corso, o se l'uscita è già avviata,
    /// non ne parte un altro.</summary>
    private async Task CheckUpdatesAsync()
    {
        // The disabled item is the guard against a second check. Everything here runs on the tray
        // thread, so no lock is needed.
        if (_exiting || _updatesItem is null || !_updatesItem.Enabled)
        {
            return;
        }

        _updatesItem.Enabled = false;
        _updatesItem.Text = "Controllo aggiornamenti in corso…";
        try
        {
            // The check runs on a worker thread. The await brings execution back to the tray
            // thread before the menu item is touched.
            var result = await Task.Run(_checkUpdates);
            if (result.WatchDogUpdating)
            {
                Notify("Nuova versione del WatchDog: si aggiorna e si riavvia da solo.", ToolTipIcon.Info);
            }
            else if (result.UpdatedApps.Count > 0)
            {
                Notify("Aggiornate: " + string.Join(", ", result.UpdatedApps) + ".", ToolTipIcon.Info);
            }
            else
            {
                Notify("Nessun aggiornamento installato. Dettagli nel log.", ToolTipIcon.None);
            }
        }
        catch (Exception exception)
        {
            _logger.Log("Controllo aggiornamenti dall'icona non riuscito: " + exception.Message);
            Notify("Controllo aggiornamenti non riuscito: " + exception.Message, ToolTipIcon.Error);
        }
        finally
        {
            _updatesItem.Text = "Controlla aggiornamenti";
            _updatesItem.Enabled = true;
        }
    }

    /// <summary>Balloon nel vassoio; senza icona non viene mostrato nulla.</summary>
    private void Notify(string text, ToolTipIcon icon)
    {
        _notifyIcon?.ShowBalloonTip(5000, Caption, text, icon);
    }

    /// <summary>Prima di chiudere: password del tecnico se richiesta dalle impostazioni, poi la scelta se
    /// chiudere anche le app.</summary>
    private async Task ExitAsync()
    {
        if (_exiting)
        {
            return; // doppio clic sulla voce: l'uscita è già in corso
        }

        // The settings are read on each exit, so a changed password applies without a restart.
        var settings = _settings();
        if (settings.RequiresExitPassword)
        {
            var typed = PasswordPrompt.Ask(Caption, "Password del tecnico per chiudere il WatchDog:");
            if (typed is null)
            {
                return;
            }

            if (!settings.AcceptsExitPassword(typed))
            {
                _logger.Log($"Uscita dall'icona rifiutata: password errata (utente {Environment.UserName}).");
                MessageBox.Show("Password errata: il WatchDog resta attivo.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        var stopApps = ExitPrompt.Ask();
        if (stopApps is null)
        {
            return;
        }

        // The flag is set only after both prompts, so cancelling either one leaves exit and update
        // checks available.
        _exiting = true;
        if (_notifyIcon is not null)
        {
            _notifyIcon.Text = Caption + ": chiusura in corso…";
        }

        try
        {
            await Task.Run(() => _exit(stopApps.Value));
        }
        catch (Exception exception)
        {
            // A failed exit clears the flag so the user can try again.
            _exiting = false;
            _logger.Log("Uscita dall'icona non riuscita: " + exception.Message);
            MessageBox.Show("Chiusura non riuscita: " + exception.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public void Dispose()
    {
        var ui = _ui;
        var context = _context;
        if (ui is not null && context is not null)
        {
            // ExitThread must run on the tray thread, so it is posted there. The Join waits at
            // most 5 s.
            ui.Post(_ => context.ExitThread(), null);
            _thread.Join(TimeSpan.FromSeconds(5));
        }

        _ready.Dispose();
    }
}
