/*
 * Hosts a kiosk web page in a WebView2 control and keeps it in step with cloud data. On load it
 * makes sure a pairing code exists and sets up the ticket printer and the browser. It then either
 * syncs and opens the saved page address, or shows the code and polls the cloud until the totem is
 * paired. Three one-shot System.Timers.Timer instances (pairing poll, ten-minute sync, hourly
 * update check) restart themselves at the end of their handler, so a handler never overlaps its
 * own next run; they fire off the UI thread, so page and message changes go through Dispatcher.
 * The printer and the Program object are exposed to page script, and Program's upgrade, reset and
 * reload signals call back into Upgrade, Reset, and Sync followed by Run. Requests to the hub path
 * are watched to log which server the page talks to, when it stops answering and when its HTTP
 * status changes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Melmeza.Shop.Totem.Business;
using Melmeza.Shop.Totem.Config;
using Melmeza.Shop.Totem.Dialog;
using Melmeza.Shop.Totem.Win.Config;
using Melmeza.Shop.Totem.Win.Helper;
using Melmeza.Shop.Totem.Win.Services;
using Melmeza.Shop.WatchDog.Client;
using Melmeza.Shop.WatchDog.Client.Contracts;
using shortid;
using shortid.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace Melmeza.Shop.Totem.Win
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True only when the last navigation completed with HTTP 200; Run reloads instead of
        /// navigating only while this holds, and ChangeCode_Click clears it.
        /// </summary>
        private bool _loaded = false;
        /// <summary>
        /// Null until Window_Loaded builds it, and still null if construction throws there;
        /// replaced by Printer_Click and disposed in OnClosed.
        /// </summary>
        private IPrinter _printer;
        /// <summary>
        /// Each timer field is replaced by its own start method (WaitDataFromCloud, StaySync,
        /// CheckUpdate), which stops and disposes the previous timer first.
        /// </summary>
        private System.Timers.Timer _waitDataTimer;
        private System.Timers.Timer _staySyncTimer;
        private System.Timers.Timer _checkUpdateTimer;
        private CloudOptions _cloudOptions;
        private AppOptions _appOptions;
        private Params _params;
        private Program _program;
        private DataSync _dataSync;
        /// <summary>
        /// Guard that lets at most one Sync run at a time; it is set and cleared only inside Sync.
        /// </summary>
        private bool _isSyncing = false;
        /// <summary>
        /// One token passed to every DataSync call and cancelled in OnClosed.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new();
        private ILogger<MainWindow> _logger;
        private TicketLog _ticketLog;
        private readonly WatchDogHostIntegration _watchDog;
        /// <summary>
        /// Hub diagnostics state, written only by the two WebResource handlers: the last detected
        /// server base URL, its last logged HTTP status (null means none logged yet for this
        /// server), whether a hub request is still waiting for a response, and whether the
        /// unreachable warning was already written for the current outage.
        /// </summary>
        private string? _serverUrl;
        private int? _serverStatus;
        private bool _awaitingServerResponse;
        private bool _serverUnreachableLogged;

        /// <summary>
        /// Stores the injected options and services, then wires the watchdog, the Program signals
        /// and the tray icon; browser and printer are left for Window_Loaded. The watchdog gets one
        /// callback that queues actions on this window's Dispatcher and one that forwards its
        /// messages to the log.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public MainWindow(Params parameters, IOptions<CloudOptions> cloudOptions, DataSync dataSync, TicketLog ticketLog, ILogger<MainWindow> logger, IOptions<AppOptions> appOptions)
        {
            InitializeComponent();

            _params = parameters;
            _cloudOptions = cloudOptions.Value;
            _appOptions = appOptions.Value;
            _logger = logger;
            _dataSync = dataSync;
            _ticketLog = ticketLog;

            _watchDog = new WatchDogHostIntegration(
                "totem",
                action => Dispatcher.BeginInvoke(action),
                message => _logger.LogInformation("{Message}", message));

            // Program is later exposed to page script as "program". Each signal's work is pushed
            // to the thread pool so the caller is not blocked. A reload syncs silently and reopens
            // the page only when Sync reports a change; Sync also returns false when another sync
            // is already running.
            _program = new Program();
            _program.DoUpgrade.Subscribe(model =>
            {
                Task.Run(() => Upgrade());
            });
            _program.DoReset.Subscribe(model =>
            {
                Task.Run(async () => await Reset());
            });
            _program.DoReload.Subscribe(model =>
            {
                Task.Run(async () =>
                {
                    if (await Sync(true))
                    {
                        Run();
                    }
                });
            });

            // The tray icon reuses the window's MainMenu as its context menu and loads icon.ico
            // from the application folder.
            TrayIcon.ContextMenu = MainMenu;
            TrayIcon.Icon = new System.Drawing.Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico"));
            TrayIcon.Visibility = Visibility.Visible;
            TrayIcon.ToolTip = new System.Windows.Forms.ToolTip();
        }

        /// <summary>
        /// Must run before EnsureCoreWebView2Async. The creation properties (profile folder under
        /// storage\browser, extra browser arguments, fixed runtime folder) and the
        /// InitializationCompleted handler only take effect when set before the core is created.
        /// </summary>
        private void InitializeBrowser()
        {
            Browser.CreationProperties = new CoreWebView2CreationProperties();
            Browser.CreationProperties.UserDataFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "browser");
            Browser.CreationProperties.AdditionalBrowserArguments = App.BrowserArguments;
            _logger.LogInformation("WebView2: argomenti aggiuntivi del browser {BrowserArguments}", App.BrowserArguments);

            // Runtime fisso incluso nell'installazione
            foreach (var runtimeFolder in Directory.EnumerateDirectories(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.WebView2.FixedVersionRuntime*"))
            {
                // Only the first folder matching Microsoft.WebView2.FixedVersionRuntime* is used
                // as the runtime. With no match BrowserExecutableFolder stays unset, and WebView2
                // looks for an installed runtime instead.
                if (!Directory.Exists(runtimeFolder))
                {
                    break;
                }
                Browser.CreationProperties.BrowserExecutableFolder = runtimeFolder;
                break;
            }

            Browser.CoreWebView2InitializationCompleted += (s, e) =>
            {
                // On failure the error is logged and shown, and none of the settings, host objects
                // or request hooks below are installed.
                if (e.InitializationException != null)
                {
                    _logger.LogError(e.InitializationException, "Inizializzazione WebView2 fallita");
                    MessageBox.Show(this, e.InitializationException.Message, "Errore");
                    return;
                }

                // Stored browsing data of the profile is cleared at each initialization, so the
                // page does not start from a previous session's cookies or cache.
                if (Browser.CoreWebView2.Profile != null)
                {
                    Browser.CoreWebView2.Profile.ClearBrowsingDataAsync();
                }

                Browser.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                Browser.CoreWebView2.Settings.IsSwipeNavigationEnabled = false;
                Browser.CoreWebView2.Settings.IsZoomControlEnabled = false;

                // Page script reaches the printer and Program through these names; Printer_Click
                // later swaps the "printer" object under the same name.
                Browser.CoreWebView2.AddHostObjectToScript("printer", _printer);
                Browser.CoreWebView2.AddHostObjectToScript("program", _program);

                // Right-click menus appear only when Debug is on; browser shortcut keys are
                // switched off below.
                Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = _appOptions.Debug;

                // Traccia ogni richiesta/risposta verso l'hub per diagnosticare il collegamento col server
                Browser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                // The filter matches every request. The handlers keep only hub calls, plus
                // failures of the configured page address.
                Browser.CoreWebView2.WebResourceRequested += CoreWebView2_WebResourceRequested;
                Browser.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;

                Browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            };

            Browser.NavigationCompleted += (s, e) =>
            {
                // Any status other than 200 leaves _loaded false, so the next Run navigates again
                // rather than reloading.
                _loaded = e.HttpStatusCode == 200;
                if (_loaded)
                {
                    _logger.LogInformation("Pagina totem caricata: {Url} (HTTP {StatusCode})", Browser.Source, e.HttpStatusCode);
                }
                else
                {
                    _logger.LogWarning("Caricamento pagina totem fallito: {Url} (HTTP {StatusCode}, esito {WebErrorStatus})", Browser.Source, e.HttpStatusCode, e.WebErrorStatus);
                }

                // The message panel is hidden and the page shown whatever the outcome, so an error
                // page returned by the server is displayed too.
                Dispatcher.Invoke(() =>
                {
                    this.MessagePanel.Visibility = Visibility.Hidden;
                    this.BrowserPanel.Visibility = Visibility.Visible;
                    this.BrowserPanel.InvalidateVisual();
                });
            };
        }

        /// <summary>
        /// Se la URL è una chiamata all'hub del totem, restituisce il server ricavando host e porta dalla richiesta
        /// </summary>
        private static bool TryGetTotemServer(string? requestUri, [NotNullWhen(true)] out Uri? server)
        {
            server = null;
            if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var uri))
            {
                return false;
            }

            var marker = uri.AbsolutePath.IndexOf("/signalr/totem", StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
            {
                return false;
            }

            // GetLeftPart(Authority) keeps the scheme, the host and any non-default port. The path
            // before the marker is kept as the server's base path, dropping the hub segment and
            // any query.
            server = new Uri(uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.Substring(0, marker));
            return true;
        }

        private bool IsCloudServer(Uri server)
        {
            // Only host names are compared, ignoring case. Scheme, port and path play no part, and
            // an unset or relative cloud Url makes every server count as local.
            return Uri.TryCreate(_cloudOptions.Url, UriKind.Absolute, out var cloud)
                && string.Equals(server.Host, cloud.Host, StringComparison.OrdinalIgnoreCase);
        }

        private void CoreWebView2_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (!TryGetTotemServer(e.Request.Uri, out var server))
            {
                return;
            }

            var url = server.ToString().TrimEnd('/');
            if (!string.Equals(url, _serverUrl, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Totem {Code}: server {ServerType} rilevato {ServerUrl} (host {Host}, porta {Port}){Previous}",
                    _params.Code, IsCloudServer(server) ? "Cloud" : "locale", url, server.Host, server.Port,
                    _serverUrl == null ? string.Empty : ", prima era " + _serverUrl);

                _serverUrl = url;
                _serverStatus = null;
                _awaitingServerResponse = false;
                _serverUnreachableLogged = false;
            }
            else if (_awaitingServerResponse && !_serverUnreachableLogged)
            {
                // Una nuova richiesta arriva senza che la precedente abbia ricevuto risposta: il server non raggiungibile
                _logger.LogWarning("Totem {Code}: nessuna risposta dal server {ServerUrl}, la pagina ritenta la connessione", _params.Code, _serverUrl);
                _serverUnreachableLogged = true;
                _serverStatus = null;
            }

            // Every hub request marks a response as pending, and the response handler clears it.
            // Two requests in a row with no response in between trigger the warning above, once
            // per outage.
            _awaitingServerResponse = true;
            _logger.LogTrace("Richiesta hub totem: {Method} {Uri}", e.Request.Method, e.Request.Uri);
        }

        private async void CoreWebView2_WebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // Non-hub responses are reported only when they carry status 400 or above for exactly
            // the configured page address.
            if (!TryGetTotemServer(e.Request.Uri, out var server))
            {
                // Pagina del totem o asset dal server locale, niente diagnostica di collegamento hub
                if (e.Response.StatusCode >= 400 && string.Equals(e.Request.Uri, _params.Totem?.WebAppUrl, StringComparison.OrdinalIgnoreCase))
                {
                    await LogWebResourceFailureAsync("Caricamento pagina totem", e);
                }
                return;
            }

            // A hub response of any status shows the server is reachable again.
            _awaitingServerResponse = false;

            var status = e.Response.StatusCode;
            if (_serverUnreachableLogged)
            {
                _logger.LogInformation("Totem {Code}: server {ServerUrl} di nuovo raggiungibile", _params.Code, _serverUrl);
                _serverUnreachableLogged = false;
            }

            // Log informativo al primo stato e ad ogni cambio di stato del server
            if (status != _serverStatus)
            {
                // 2xx is logged as information and anything else as a warning. Example: 200 then
                // 404 logs twice, and a further 404 logs nothing because _serverStatus already
                // holds 404.
                _logger.Log(status is >= 200 and < 300 ? LogLevel.Information : LogLevel.Warning,
                    "Totem {Code}: il server {ServerUrl} risponde HTTP {StatusCode} {Reason} ({Uri})",
                    _params.Code, _serverUrl, status, e.Response.ReasonPhrase, e.Request.Uri);
                _serverStatus = status;

                if (status >= 400)
                {
                    // Cambio di stato verso un errore (es. 404 dell'endpoint): richiesta, stato e risposta completa nei log
                    await LogWebResourceFailureAsync("Chiamata hub totem al server " + _serverUrl, e);
                    // The failure log already includes the body, so the trace dump below is
                    // skipped for this response.
                    return;
                }
            }

            // Bodies are read only when trace logging is on, which avoids an extra stream read on
            // every hub response.
            if (!_logger.IsEnabled(LogLevel.Trace))
            {
                return;
            }

            try
            {
                using var stream = await e.Response.GetContentAsync();
                if (stream == null)
                {
                    return;
                }
                using var reader = new StreamReader(stream);
                var body = await reader.ReadToEndAsync();
                // Bodies longer than 2000 characters are cut to their first 2000 characters
                // followed by "...".
                _logger.LogTrace("Risposta hub totem {Uri}: HTTP {StatusCode}. Body: {Body}", e.Request.Uri, status, body.Length > 2000 ? body.Substring(0, 2000) + "..." : body);
            }
            catch (Exception error)
            {
                // A body that cannot be read is noted only at trace level and leaves the
                // diagnostics state as already updated.
                _logger.LogTrace(error, "Impossibile leggere la risposta di {Uri}", e.Request.Uri);
            }
        }

        /// <summary>
        /// Logga di una richiesta fallita (es. un 404): url, request e response header e body della response
        /// </summary>
        private async Task LogWebResourceFailureAsync(string operation, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            string responseBody;
            try
            {
                // The Content-Type header chooses how the body is logged: with no stream, <vuoto>;
                // for non-text content, only the type and the byte length; for text, the body
                // read, passed through HttpLog.Redact, then HttpLog.Truncate with 4000. A missing
                // header yields a default pair, so IsTextContent receives null.
                var contentType = e.Response.Headers.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value;
                using var stream = await e.Response.GetContentAsync();
                if (stream == null)
                {
                    responseBody = "<vuoto>";
                }
                else if (!HttpLog.IsTextContent(contentType))
                {
                    responseBody = $"<{contentType}, {stream.Length} byte>";
                }
                else
                {
                    using var reader = new StreamReader(stream);
                    responseBody = HttpLog.Truncate(HttpLog.Redact(await reader.ReadToEndAsync()), 4000) ?? string.Empty;
                }
            }
            catch (Exception error)
            {
                // Any read failure becomes a body placeholder carrying the innermost exception
                // message, so the warning below is written in every case.
                responseBody = "<impossibile leggere il corpo: " + error.GetBaseException().Message + ">";
            }

            // One warning carries method, URL, both header sets, status and body, so a single log
            // line holds the whole failed exchange.
            _logger.LogWarning(
                "{Operation} fallita. Richiesta: {Method} {Url} Header: [{RequestHeaders}]. Risposta: HTTP {StatusCode} {Reason}. Header: [{ResponseHeaders}]. Body: {Body}",
                operation,
                e.Request.Method,
                e.Request.Uri,
                HttpLog.FormatHeaders(e.Request.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value))),
                e.Response.StatusCode,
                e.Response.ReasonPhrase,
                HttpLog.FormatHeaders(e.Response.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value))),
                responseBody);
        }

        /// <summary>
        /// Startup order matters. The code and code.dat come first, then the printer, which
        /// InitializeBrowser exposes as a host object. Next come the browser core and the ticket
        /// log, and only then the first sync or the pairing poll, either of which may navigate the
        /// browser.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Invia la presenza al watchdog del PC
            _ = _watchDog.StartAsync();

            // A missing code is replaced by a random 8-character code of letters and digits, saved
            // at once so it persists.
            if (String.IsNullOrEmpty(_params.Code))
            {
                _params.Code = ShortId.Generate(new GenerationOptions(useSpecialCharacters: false, useNumbers: true, length: 8));
                _params.Save();
            }

            // Copia del codice nella directory IO per il supporto
            var configDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "config");
            // code.dat is written only when absent; ChangeCode_Click overwrites it when the code
            // changes.
            if (!System.IO.File.Exists(System.IO.Path.Combine(configDirectory, "code.dat")))
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(configDirectory, "code.dat"), _params.Code);
            }

            var version = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion ?? "1.0.0.0");
            Title = "Melmeza Totem v." + version.ToString();
            TrayIcon.ToolTipText = Title;

            // Configura stampante
            try
            {
                // The printer setting "Serial" selects the serial printer with its saved
                // parameters, or defaults. Any other value is used as the Windows printer name,
                // with null becoming an empty name. A failure only shows a message, and startup
                // goes on.
                _printer = _params.Printer != "Serial"
                    ? new WinPrinter(_params.Printer ?? string.Empty, _ticketLog.Logger)
                    : new SerialPrinter(_params.Serial ?? new SerialParams(), _ticketLog.Logger);
                _printer?.Prepare();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Impossibile aprire comunicazione con la stampante\n" + error.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Aggancia il browser integrato
            InitializeBrowser();
            // EnsureCoreWebView2Async creates the core with the properties set above; the ticket
            // log can attach only once CoreWebView2 exists.
            await Browser.EnsureCoreWebView2Async();
            await _ticketLog.AttachAsync(Browser.CoreWebView2);

            // Avvio
            if (_params.Totem != null)
            {
                // Il totem è già associato a un punto vendita => parte subito come configurato
                MessagePanel.Visibility = Visibility.Visible;
                Message.Text = "Verifica aggiornamenti in corso..";

                // Sync(false) shows its progress text in the message panel. Its result is ignored
                // because Run is called anyway to open the saved address, and StaySync then starts
                // the ten-minute cycle.
                await Sync(false);
                Run();
                StaySync();
            }
            else
            {
                // Mostra il codice di associazione e attende il server dal Cloud
                MessagePanel.Visibility = Visibility.Visible;
                // The code is shown as stored, then in upper case on the next line, e.g. ab12cd34
                // and (AB12CD34).
                Message.Text = _params.Code + "\n(" + _params.Code.ToUpper() + ")";

                WaitDataFromCloud();
            }

            // The hourly update check starts in both branches, paired or not.
            CheckUpdate();
        }

        /// <summary>
        /// Attesa associazione dal Cloud: quando il server arriva la pagina parte
        /// </summary>
        public void WaitDataFromCloud()
        {
            // Azzero il timer
            if (_waitDataTimer != null)
            {
                _waitDataTimer.Stop();
                _waitDataTimer.Dispose();
            }

            // The first tick comes after 10 ms, so the first check runs almost at once but on a
            // thread-pool thread; later tries are 5 s apart.
            _waitDataTimer = new System.Timers.Timer();
            _waitDataTimer.Enabled = false;
            _waitDataTimer.AutoReset = false;
            _waitDataTimer.Interval = TimeSpan.FromMilliseconds(10).TotalMilliseconds;
            _waitDataTimer.Elapsed += (object? sender, ElapsedEventArgs e) =>
            {
                _waitDataTimer.Stop();

                var paired = false;
                try
                {
                    // The handler blocks its thread until SyncTotemData returns, and any exception
                    // counts as not paired.
                    paired = Task.Run(async () => await _dataSync.SyncTotemData(_params.Code, _cancellationTokenSource.Token)).Result;
                }
                catch { paired = false; }

                if (paired)
                {
                    // Totem associato dal Cloud => avvio
                    _logger.LogInformation("Totem {Code} associato dal Cloud, avvio", _params.Code);
                    // On pairing, the content is cleared and fully resynced (the handler waits for
                    // Reset), then the page is opened and periodic sync starts. The timer is not
                    // restarted, so polling ends here.
                    Task.Run(() => Reset()).Wait();
                    Run();
                    StaySync();
                }
                else
                {
                    _logger.LogWarning("Totem {Code} non ancora associato o Cloud non raggiungibile, nuovo tentativo tra 5 s", _params.Code);
                    // Retries every 5 s until pairing succeeds or WaitDataFromCloud is called
                    // again, which replaces this timer.
                    _waitDataTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
                    _waitDataTimer.Start();
                }
            };

            _waitDataTimer.Start();
        }

        /// <summary>
        /// Mantieni la sincronizzazione
        /// </summary>
        public void StaySync()
        {
            // Azzero il timer
            if (_staySyncTimer != null)
            {
                _staySyncTimer.Stop();
                _staySyncTimer.Dispose();
            }

            // Avvia il timer
            _staySyncTimer = new System.Timers.Timer();
            // One-shot and restarted at the end of each run, so ten minutes pass between the end
            // of one sync and the start of the next; calling StaySync again replaces the running
            // timer.
            _staySyncTimer.Enabled = false;
            _staySyncTimer.AutoReset = false;
            _staySyncTimer.Interval = TimeSpan.FromMinutes(10).TotalMilliseconds; //10 minuti
            _staySyncTimer.Elapsed += (object? sender, ElapsedEventArgs e) =>
            {
                _staySyncTimer.Stop();

                var changed = false;
                // Silent sync. An exception and a sync already in progress both count as unchanged
                // and leave the page alone; only a reported change makes Run reload or
                // re-navigate.
                try { changed = Task.Run(async () => await Sync(true)).Result; }
                catch { changed = false; }

                if (changed)
                {
                    Run();
                }

                _staySyncTimer.Start();
            };
            _staySyncTimer.Start();
        }

        /// <summary>
        /// Esegui verifiche di aggiornamento
        /// </summary>
        public void CheckUpdate()
        {
            // Azzero il timer
            if (_checkUpdateTimer != null)
            {
                _checkUpdateTimer.Stop();
                _checkUpdateTimer.Dispose();
            }

            // Avvia il timer
            _checkUpdateTimer = new System.Timers.Timer();
            // Hourly, one-shot, and restarted after each check like the other timers.
            _checkUpdateTimer.Enabled = false;
            _checkUpdateTimer.AutoReset = false;
            _checkUpdateTimer.Interval = TimeSpan.FromHours(1).TotalMilliseconds; //1 ora
            _checkUpdateTimer.Elapsed += (object? sender, ElapsedEventArgs e) =>
            {
                _checkUpdateTimer.Stop();
                try
                {
                    // Only a newer version flagged Mandatory is downloaded and applied here;
                    // Upgrade applies whatever the download returns without this version test.
                    var updateChecker = new UpdateChecker(_cloudOptions, null, _logger);
                    var latest = updateChecker.CheckUpdate();

                    if (latest != null)
                    {
                        var installed = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion ?? "1.0.0.0");
                        if (new Version(latest.Version ?? String.Empty) > installed && latest.Mandatory == true)
                        {
                            var downloadFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "download");
                            if (!Directory.Exists(downloadFolder))
                            {
                                Directory.CreateDirectory(downloadFolder);
                            }

                            var installFile = System.IO.Path.Combine(downloadFolder, "monitor.zip");
                            if (updateChecker.Download(installFile))
                            {
                                // Applica l'aggiornamento
                                _watchDog.SetIntentAsync(Intent.Updating, "aggiornamento").Wait();
                                updateChecker.Apply(_params.Code, installFile, 5000);
                                return;
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    _logger.LogError(error, "Errore nella procedura di aggiornamento");

                }

                // Reached when there is no newer mandatory version, the download fails or an error
                // is caught; the next check follows in one hour.
                _checkUpdateTimer.Start();
            };
            _checkUpdateTimer.Start();
        }

        /// <summary>
        /// Applica aggiornamenti
        /// </summary>
        public void Upgrade()
        {
            // The hourly timer is stopped so a check cannot start during this download; it is
            // restarted only if the download fails.
            if (_checkUpdateTimer != null)
            {
                _checkUpdateTimer.Stop();
            }

            var updateChecker = new UpdateChecker(_cloudOptions, null, _logger);

            var downloadFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "download");
            if (!Directory.Exists(downloadFolder))
            {
                Directory.CreateDirectory(downloadFolder);
            }

            // Downloads to totem.zip in storage\download, which is created on demand; Apply
            // receives the code, the file and 5000, as in CheckUpdate.
            var installFile = System.IO.Path.Combine(downloadFolder, "totem.zip");
            if (updateChecker.Download(installFile))
            {
                // Applica l'aggiornamento
                _watchDog.SetIntentAsync(Intent.Updating, "aggiornamento").Wait();
                updateChecker.Apply(_params.Code, installFile, 5000);
            }
            else if (_checkUpdateTimer != null)
            {
                // Fallita scarico, riprova il ciclo
                _checkUpdateTimer.Start();
            }
        }

        /// <summary>
        /// Effettua la pulizia dei contenuti
        /// </summary>
        public void Clean()
        {
            // Pulisce la cartella di pagine caricate
            if (Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "pages", "load")))
            {
                // Both folders are deleted recursively with their contents, and a missing folder
                // is skipped; Sync fills them again with assets and playlists.
                Directory.Delete(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "pages", "load"), true);
            }

            // Pulisce la cartella di deploy dello storage cache
            if (Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "pages", "storage")))
            {
                Directory.Delete(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "pages", "storage"), true);
            }
        }

        /// <summary>
        /// Effettua la pulizia dei contenuti e riscarica tutti i dati
        /// </summary>
        public async Task Reset()
        {
            // Sync(false) shows progress text. With no saved totem data, Sync returns at once, so
            // only the cleanup happens.
            Clean();
            await Sync(false);
        }

        /// <summary>
        /// Sincronizza col cloud
        /// </summary>
        /// <returns>true in caso di modifica</returns>
        public async Task<bool> Sync(bool silent)
        {
            // Without saved totem data there is no shop to sync, so the result is false.
            if (_params.Totem == null)
            {
                return false;
            }
            // A call made while another sync runs returns false right away instead of waiting, so
            // its caller treats it as "nothing changed". The flag is tested and set in one step, so
            // two calls on different threads cannot both start.
            if (Interlocked.CompareExchange(ref _isSyncing, true, false))
            {
                return false;
            }
            var completed = false;
            var changed = false;

            // Progress text reaches the message panel through the Dispatcher, and only for
            // non-silent calls.
            var progress = new Progress<string>(s => { if (!silent) { Dispatcher.Invoke<string>(() => Message.Text = s); } });
            do
            {
                try
                {
                    var previous = changed;
                    var currentChanged = await _dataSync.SyncTotemData(_params.Code, _cancellationTokenSource.Token);

                    // changed ORs the three results (totem data, shop assets, playlists), so any
                    // one true makes the whole sync count as changed.
                    changed = previous || currentChanged;
                    // Media e playlist del negozio del totem, nelle cartelle che Clean svuota.
                    changed |= await _dataSync.SyncAssets(_params.Totem.ShopId, _cancellationTokenSource.Token, progress);
                    changed |= await _dataSync.SyncPlaylists(_params.Totem.ShopId, _cancellationTokenSource.Token, progress);
                    completed = true;
                }
                catch
                {
                    // On any failure while Totem is null, the loop sleeps 5 s and retries.
                    // Otherwise the sync ends, keeping any change recorded before the failure, and
                    // the page keeps using the saved WebAppUrl.
                    if (_params.Totem == null)
                    {
                        _logger.LogWarning("Cloud non raggiungibile e totem non associato, nuovo tentativo tra 5 s");
                        completed = false;
                        System.Threading.Thread.Sleep(5000);
                        continue;
                    }

                    _logger.LogWarning("Cloud non raggiungibile, uso l'ultimo server salvato: {WebAppUrl}", _params.Totem.WebAppUrl);
                    completed = true;
                }
            } while (!completed);

            // Cleared only after the loop ends, so the guard covers the whole retry period.
            _isSyncing = false;

            return changed;
        }

        /// <summary>
        /// Apre o ricarica la pagina del totem
        /// </summary>
        public void Run()
        {
            // _loaded means the last navigation returned HTTP 200. In that case the page is
            // reloaded, unless the saved address changed; otherwise it navigates to the saved
            // address again.
            if (_loaded && Dispatcher.Invoke(() => Browser.Source?.ToString()) == _params.Totem?.WebAppUrl)
            {
                // Run is called from timer and thread-pool threads, so every read of Browser and
                // every UI change goes through Dispatcher.Invoke.
                _logger.LogInformation("Ricaricamento pagina totem {Url}", _params.Totem?.WebAppUrl);
                Dispatcher.Invoke(() =>
                {
                    Browser.Reload();
                });
            }
            else
            {
                // With no address, as when unpaired or after a code change, the pairing code is
                // shown and nothing is loaded.
                if (string.IsNullOrWhiteSpace(_params.Totem?.WebAppUrl))
                {
                    _logger.LogWarning("Nessun indirizzo server per il totem {Code}, in attesa di associazione", _params.Code);
                    Dispatcher.Invoke(() =>
                    {
                        Message.Text = _params.Code + "\n(" + _params.Code.ToUpper() + ")";
                    });
                    return;
                }

                _logger.LogInformation("Apertura pagina totem {Url}", _params.Totem.WebAppUrl);
                Dispatcher.Invoke(() =>
                {
                    // Visualizza la pagina
                    Message.Text = "Avvio grafica in corso..";
                    // Setting Source starts navigation; NavigationCompleted then sets _loaded and
                    // swaps the message panel for the page.
                    Browser.Source = new Uri(_params.Totem.WebAppUrl);
                });
            }
        }

        /// <summary>Annuncia al watchdog del PC uno spegnimento volontario (es. riavvio del Win, arresto dell'app) che non deve scattare nessun allarme</summary>
        public void SignalPlannedShutdown(string reason)
        {
            // Delegates to the watchdog client; OnClosed calls this first.
            _watchDog.SignalPlannedShutdown(reason);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The planned shutdown is announced first. Then the printer is released, running syncs
            // are cancelled, and browser and watchdog are disposed before the base Closed
            // handling.
            SignalPlannedShutdown("chiusura finestra");
            if (_printer != null)
            {
                _printer.Dispose();
            }
            _cancellationTokenSource.Cancel();
            Browser.Dispose();
            _watchDog.Dispose();
            base.OnClosed(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // F11 per passare tra schermo intero e finestra
            if (e.Key == Key.F11)
            {
                // From a bordered window: maximized, borderless and not resizable, hidden and
                // shown again around the style change, then activated. Going back restores border
                // and resizing but leaves the window maximized.
                if (this.WindowStyle == WindowStyle.SingleBorderWindow)
                {
                    this.WindowState = WindowState.Maximized;
                    this.Visibility = Visibility.Collapsed;
                    this.WindowStyle = WindowStyle.None;
                    this.ResizeMode = ResizeMode.NoResize;
                    this.Visibility = Visibility.Visible;
                    this.Activate();
                }
                else
                {
                    this.WindowStyle = WindowStyle.SingleBorderWindow;
                    this.ResizeMode = ResizeMode.CanResize;
                }
            }
        }

        /// <summary>
        /// The dialog starts with the current code; an empty result or the same code changes
        /// nothing.
        /// </summary>
        private void ChangeCode_Click(object sender, RoutedEventArgs e)
        {
            // Codice diverso, resetta anche il punto vendita e segnalo il nuovo codice
            var dialog = new ChooseDesk();
            dialog.Owner = this;
            dialog.Code = _params.Code;
            dialog.ShowDialog();

            if (String.IsNullOrWhiteSpace(dialog.Code))
            {
                return;
            }

            if (!dialog.Code.Equals(_params.Code))
            {
                // Salva nuovo codice
                _params.Code = dialog.Code;
                // Clearing Totem unpairs the window. Sync returns false and Run shows the code
                // until the cloud pairs it again, while the ten-minute timer keeps running.
                _params.Totem = null;
                _params.Save();

                // Salva anche su file codice in caso di cambiamento (per diagnostica)
                System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "config", "code.dat"), dialog.Code);
                Clean();
                Message.Text = _params.Code + "\n(" + _params.Code.ToUpper() + ")";
                MessagePanel.Visibility = Visibility.Visible;
                BrowserPanel.Visibility = Visibility.Hidden;

                // Cleared so the first Run after pairing navigates to the new address instead of
                // reloading the old one.
                _loaded = false;

                // Polling restarts for the new code; WaitDataFromCloud replaces any earlier poll
                // timer.
                WaitDataFromCloud();
            }
        }

        private void Printer_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ChoosePrinter();
            dialog.Owner = this;
            // The dialog edits the shared _params directly, and the printer is rebuilt afterwards
            // whatever the dialog result.
            dialog.Params = _params;
            dialog.ShowDialog();

            // La stampante vecchia si rilascia prima, così una porta seriale che tiene si può riaprire.
            _printer?.Dispose();
            try
            {
                _printer = _params.Printer != "Serial"
                        ? new WinPrinter(_params.Printer ?? string.Empty, _ticketLog.Logger)
                        : new SerialPrinter(_params.Serial ?? new SerialParams(), _ticketLog.Logger);
                _printer?.Prepare();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Impossibile aprire comunicazione con la stampante\n" + error.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // La pagina riceve la nuova stampante con lo stesso nome e si ricarica per usarla.
            if (Browser.CoreWebView2 != null)
            {
                // If the core does not exist yet, only the field changes, and the
                // InitializationCompleted handler exposes the current _printer later.
                Browser.CoreWebView2.RemoveHostObjectFromScript("printer");
                Browser.CoreWebView2.AddHostObjectToScript("printer", _printer);
                Browser.Reload();
            }
        }

        private void Esci_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application with exit code 0.
            Application.Current.Shutdown(0);
        }
    }
}
