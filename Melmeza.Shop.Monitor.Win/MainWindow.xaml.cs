/*
 * Runs the full-screen monitor. On load it makes sure a pairing code is stored, starts WebView2
 * with its profile under storage\browser, and then does one of two things: if Params.Monitor is
 * set it syncs and shows the stored page, otherwise it shows the code and polls the Cloud until
 * the monitor is paired. Three one-shot System.Timers timers drive the background work: the
 * pairing poll, the 10-minute resync and the hourly update check. Each timer starts itself again
 * only after its handler finishes, so no timer ever runs two handlers at once. Handlers run on
 * pool threads, which is why every UI change goes through Dispatcher.Invoke.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Web.WebView2.Wpf;
using Melmeza.Shop.Monitor.Win.Business;
using Melmeza.Shop.Monitor.Win.Config;
using Melmeza.Shop.Monitor.Win.Helpers;
using Melmeza.Shop.Monitor.Win.Options;
using Melmeza.Shop.WatchDog.Client;
using Melmeza.Shop.WatchDog.Client.Contracts;
using shortid;
using shortid.Configuration;
using Timer = System.Timers.Timer;

namespace Melmeza.Shop.Monitor.Win
{
    /// <summary>
    /// Monitor a schermo intero: mostra il codice di associazione finché il Cloud non associa il
    /// monitor, poi sincronizza pagina, media e playlist e mostra storage\pages\index.htm.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Params _params;
        private readonly CloudOptions _cloudOptions;
        private readonly AppOptions _appOptions;
        private readonly DataSync _dataSync;
        private readonly BrowserDiagnostics _diagnostics;
        private readonly ILogger<MainWindow> _logger;
        private readonly WatchDogHostIntegration _watchDog;
        /// <summary>
        /// Passed to every DataSync call and cancelled in OnClosed.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        private Timer? _waitDataTimer;
        private Timer? _staySyncTimer;
        private Timer? _checkUpdateTimer;
        /// <summary>
        /// Set by Sync when it starts and cleared in its finally block, so a resync that fires
        /// during a pairing sync returns false instead of running alongside it.
        /// </summary>
        private bool _isSyncing;

        public MainWindow(Params parameters, IOptions<CloudOptions> cloudOptions, IOptions<AppOptions> appOptions, DataSync dataSync, BrowserDiagnostics diagnostics, ILogger<MainWindow> logger)
        {
            InitializeComponent();
            _params = parameters;
            _cloudOptions = cloudOptions.Value;
            _appOptions = appOptions.Value;
            _dataSync = dataSync;
            _diagnostics = diagnostics;
            _logger = logger;
            // The second argument posts actions to the UI thread without waiting for them; the
            // third writes WatchDog messages to the log.
            _watchDog = new WatchDogHostIntegration(
                "monitor",
                action => Dispatcher.BeginInvoke(action),
                message => _logger.LogInformation("{Message}", message));
        }

        /// <summary>
        /// Run checks whether this file exists to decide between showing the page and falling back
        /// to the code.
        /// </summary>
        private static string PagePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "pages", "index.htm");

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The task is discarded, so loading the window never waits for the WatchDog.
            _ = _watchDog.StartAsync();

            // Il codice di associazione si crea una volta sola e resta salvato.
            if (string.IsNullOrEmpty(_params.Code))
            {
                // An 8-character code of letters and digits, saved at once so every restart shows
                // the same code.
                _params.Code = ShortId.Generate(new GenerationOptions(useNumbers: true, useSpecialCharacters: false, length: 8));
                _params.Save();
            }
            var codePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "config", "code.dat");
            // code.dat is written only when it is missing, so once written it keeps that code.
            if (!File.Exists(codePath))
                File.WriteAllText(codePath, _params.Code);

            var version = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()!.Location).FileVersion ?? "1.0.0.0");
            Title = "Melmeza Monitor v." + version;

            // This must be set before EnsureCoreWebView2Async, because the profile folder and
            // arguments are fixed at initialization.
            Browser.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "browser"),
                AdditionalBrowserArguments = App.BrowserArguments
            };
            _diagnostics.Attach(Browser);
            try
            {
                await Browser.EnsureCoreWebView2Async();
                Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = _appOptions.Debug;
            }
            catch (Exception error)
            {
                // A failed initialization is only shown to the user; loading goes on, so syncing
                // and update checks still start.
                MessageBox.Show(this, error.Message, "Errore");
            }

            // A non-null Monitor means a previous run already paired this monitor; Sync is awaited
            // before Run so the first page shown reflects the latest content.
            if (_params.Monitor != null)
            {
                ShowMessage("Sincronizzazione in corso..");
                await Sync(false);
                Run();
                StaySync();
            }
            else
            {
                ShowCode();
                WaitDataFromCloud();
            }
            // The update check starts in both branches, paired or not.
            CheckUpdate();
        }

        /// <summary>
        /// Called from timer threads, so it marshals to the UI thread; the message panel replaces
        /// the browser until Run swaps them back.
        /// </summary>
        private void ShowMessage(string text) => Dispatcher.Invoke(() =>
        {
            Message.Text = text;
            MessagePanel.Visibility = Visibility.Visible;
            BrowserPanel.Visibility = Visibility.Hidden;
        });

        /// <summary>
        /// A code of aB3xK9pQ shows "aB3xK9pQ" and then "(AB3XK9PQ)" on the next line.
        /// </summary>
        private void ShowCode() => ShowMessage(_params.Code + "\n(" + _params.Code.ToUpper() + ")");

        /// <summary>Attesa dell'associazione dal Cloud: subito, poi ogni 5 secondi.</summary>
        private void WaitDataFromCloud()
        {
            _waitDataTimer?.Dispose();
            // The first poll fires after 10 ms, almost at once; AutoReset is false, so the handler
            // decides whether to poll again.
            _waitDataTimer = new Timer { AutoReset = false, Interval = 10 };
            _waitDataTimer.Elapsed += async (_, _) =>
            {
                var paired = false;
                // An exception counts as not paired, so polling simply continues.
                try { paired = await _dataSync.SyncMonitorData(_params.Code, _cancellationTokenSource.Token); }
                catch (Exception) { paired = false; }

                if (paired)
                {
                    _logger.LogInformation("Monitor {Code} associato dal Cloud, avvio", _params.Code);
                    // Content folders left from an earlier pairing are removed before the first
                    // full sync.
                    Clean();
                    await Sync(false);
                    Run();
                    // The timer is not started again here, so polling stops once the monitor is
                    // paired.
                    StaySync();
                }
                else
                {
                    // Every later poll comes 5000 ms after the previous one ended.
                    _waitDataTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                    _waitDataTimer.Start();
                }
            };
            _waitDataTimer.Start();
        }

        /// <summary>Nuova sincronizzazione 10 minuti dopo la fine della precedente; la pagina si ricarica se è cambiato qualcosa.</summary>
        private void StaySync()
        {
            _staySyncTimer?.Dispose();
            // 600000 ms; because the handler restarts the timer only after Sync returns, the 10
            // minutes are counted from the end of the previous sync.
            _staySyncTimer = new Timer { AutoReset = false, Interval = TimeSpan.FromMinutes(10).TotalMilliseconds };
            _staySyncTimer.Elapsed += async (_, _) =>
            {
                // silent is true, so progress text does not cover the page on screen; the page is
                // reloaded only when something changed.
                if (await Sync(true))
                    Run();
                _staySyncTimer.Start();
            };
            _staySyncTimer.Start();
        }

        /// <summary>
        /// Pagina, media e playlist del negozio del monitor; true se qualcosa è cambiato. Con il
        /// Cloud non raggiungibile resta il contenuto salvato.
        /// </summary>
        private async Task<bool> Sync(bool silent)
        {
            // Returns false, meaning no change, when a sync is already running or the monitor is
            // not paired.
            if (_isSyncing || _params.Monitor == null)
                return false;
            _isSyncing = true;
            var progress = new Progress<string>(s => { if (!silent) ShowMessage(s); });
            var changed = false;
            try
            {
                changed = await _dataSync.SyncMonitorData(_params.Code, _cancellationTokenSource.Token);
                // With |=, any step that reports a change makes the result true; if monitor data
                // reports true and SyncAssets then throws, Sync still returns true.
                changed |= await _dataSync.SyncAssets(_params.Monitor.ShopId, _cancellationTokenSource.Token, progress);
                changed |= await _dataSync.SyncPlaylists(_params.Monitor.ShopId, _cancellationTokenSource.Token, progress);
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "Sincronizzazione non riuscita, resta il contenuto salvato");
            }
            finally
            {
                // The guard is cleared even when a step fails, so later syncs are not blocked.
                _isSyncing = false;
            }
            return changed;
        }

        /// <summary>Svuota le cartelle dei contenuti scaricati.</summary>
        private static void Clean()
        {
            // Only storage\pages\load and storage\pages\storage are deleted, with their contents;
            // index.htm in storage\pages itself stays.
            foreach (var folder in new[] { "load", "storage" })
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "pages", folder);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
        }

        /// <summary>Mostra (o ricarica) la pagina del monitor; senza pagina torna il codice.</summary>
        private void Run()
        {
            // Without a page the monitor shows its code again.
            if (!File.Exists(PagePath))
            {
                ShowCode();
                return;
            }
            Dispatcher.Invoke(() =>
            {
                var page = new Uri(PagePath);
                // When the page is already the source it is reloaded, so changed files are read
                // again; otherwise the browser navigates to it.
                if (Browser.Source == page)
                    Browser.Reload();
                else
                    Browser.Source = page;
                MessagePanel.Visibility = Visibility.Hidden;
                BrowserPanel.Visibility = Visibility.Visible;
            });
        }

        /// <summary>Ogni ora: una versione più recente e obbligatoria si scarica e si applica con l'updater.</summary>
        private void CheckUpdate()
        {
            _checkUpdateTimer?.Dispose();
            // Fires once after 3600000 ms; the handler starts it again unless an update is being
            // applied.
            _checkUpdateTimer = new Timer { AutoReset = false, Interval = TimeSpan.FromHours(1).TotalMilliseconds };
            _checkUpdateTimer.Elapsed += (_, _) =>
            {
                try
                {
                    var updateChecker = new UpdateChecker(_cloudOptions, null, _logger);
                    var latest = updateChecker.CheckUpdate();
                    var current = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()!.Location).FileVersion ?? "1.0.0.0");
                    if (latest != null && new Version(latest.Version ?? string.Empty) > current && latest.Mandatory)
                    {
                        var downloadFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "download");
                        Directory.CreateDirectory(downloadFolder);
                        var installFile = Path.Combine(downloadFolder, "monitor.zip");
                        if (updateChecker.Download(installFile))
                        {
                            // The WatchDog is told an update is under way before the updater
                            // starts; Wait blocks this timer thread until the WatchDog call
                            // completes.
                            _watchDog.SetIntentAsync(Intent.Updating, "aggiornamento").Wait();
                            updateChecker.Apply(_params.Code, installFile, 5000);
                            // The timer is not started again, because the updater receives this
                            // process id and a 5000 ms grace period to close it.
                            return;
                        }
                    }
                }
                catch (Exception error)
                {
                    _logger.LogError(error, "Errore nella procedura di aggiornamento");
                }
                // Reached when there is no update, the download fails or an error occurs.
                _checkUpdateTimer.Start();
            };
            _checkUpdateTimer.Start();
        }

        /// <summary>Annuncia al WatchDog uno spegnimento voluto, che non deve far ripartire l'app.</summary>
        public void SignalPlannedShutdown(string reason) => _watchDog.SignalPlannedShutdown(reason);

        protected override void OnClosed(EventArgs e)
        {
            // The planned shutdown is signalled first, then the token is cancelled so syncs in
            // progress are asked to stop, and only then are the timers and browser disposed.
            SignalPlannedShutdown("chiusura finestra");
            _cancellationTokenSource.Cancel();
            _waitDataTimer?.Dispose();
            _staySyncTimer?.Dispose();
            _checkUpdateTimer?.Dispose();
            Browser.Dispose();
            _watchDog.Dispose();
            base.OnClosed(e);
        }
    }
}
