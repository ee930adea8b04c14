/*
 * Runs the shop's local server: the window hosts an ASP.NET Core app (Kestrel, three SignalR hubs,
 * controllers and a speech endpoint) on the configured port, connects the cloud proxy with the
 * shop code, and drives two DispatcherTimers, one for data upload and ticket cleanup and one for
 * update checks. Updates arrive either from the periodic check, which acts only on a newer
 * mandatory version, or from the proxy's DoUpgrade push; both download
 * storage/download/server.zip, mark the watchdog intent as Updating and launch the external
 * updater through UpdateChecker.Apply. The shop code must be settled in Window_Loaded before
 * Connect, and closing runs a fixed sequence: stop timers, stop host, close proxy, save and
 * dispose the data context, dispose the watchdog, shut down.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melmeza.Business.Services;
using Melmeza.Business.Services.Impl;
using Melmeza.Business.SignalR;
using Melmeza.Shop.Business;
using Melmeza.Shop.Business.Automapper;
using Melmeza.Shop.Business.Config;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Console.Business;
using Melmeza.Shop.Console.Dialog;
using Melmeza.Shop.Console.Helpers;
using Melmeza.Shop.Console.SignalR;
using Melmeza.Shop.WatchDog.Client;
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.Service;
using shortid;
using shortid.Configuration;
using Microsoft.AspNetCore.Mvc;

namespace Melmeza.Shop.Console;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null whenever the web server is not running; StartServerCmd sets it and both stop methods
    /// clear it, so a second stop does nothing.
    /// </summary>
    private IHost? _host;
    private readonly Params _paramsConfig;
    private readonly CloudOptions _cloudConfig;
    private readonly IDataSync _dataSync;
    private readonly DispatcherTimer _uploadDataTimer;
    private readonly DispatcherTimer _checkUpdateTimer;
    private readonly DevicesContext _devicesContext;
    private readonly ServerHubProxy _proxy;
    private readonly ILogger _logger;
    private readonly IDatabaseContext _dataContext;
    private readonly WatchDogHostIntegration _watchDog;

    /// <summary>
    /// Only wires dependencies and creates the timers; nothing is started until Window_Loaded.
    /// </summary>
    public MainWindow(IDataSync dataSync, DevicesContext devicesContext, IDatabaseContext dataContext, Params paramsConfig, ServerHubProxy proxy, ILogger<MainWindow> logger, IOptions<CloudOptions> cloudConfig)
    {
        InitializeComponent();
        this.TrayIcon.ContextMenu = MainMenu;
        this.TrayIcon.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico"));
        TrayIcon.Visibility = Visibility.Visible;
        this._cloudConfig = cloudConfig.Value;

        _paramsConfig = paramsConfig;

        this._dataSync = dataSync;
        _devicesContext = devicesContext;
        _dataContext = dataContext;
        _logger = logger;

        // Watchdog callbacks are queued with Dispatcher.BeginInvoke, so they run on the UI thread.
        this._watchDog = new WatchDogHostIntegration(
            programName: "console",
            scheduler: action => Dispatcher.BeginInvoke(action),
            log: message => _logger.LogInformation("{Message}", message)
        );

        _proxy = proxy;
        // The async lambda's task is not awaited by Subscribe, so an exception escaping it would
        // go unobserved; it is caught here, and restarting the timer lets the periodic check take
        // over after a failed push.
        _proxy.DoUpgrade.Subscribe(async model =>
        {
            // Il gestore gira sul thread della connessione: un errore si registra qui e il
            // controllo periodico degli aggiornamenti riparte.
            try
            {
                await Upgrade();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore nella procedura di aggiornamento");
                _checkUpdateTimer.Start();
            }
        });

        // Each tick handler stops its timer while working and restarts it afterwards, so ticks
        // never overlap even if the work outlasts the interval.
        _uploadDataTimer = new DispatcherTimer(DispatcherPriority.Normal);
        _uploadDataTimer.Interval = TimeSpan.FromMinutes(5);
        _uploadDataTimer.Tick += UploadTimer_Elapsed;

        _checkUpdateTimer = new DispatcherTimer(DispatcherPriority.Normal);
        _checkUpdateTimer.Interval = _cloudConfig.UpdateCheckInterval;
        _checkUpdateTimer.Tick += CheckUpdateTimer_Elapsed;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded; watchdog start runs alongside the rest of loading.
        _ = _watchDog.StartAsync();
        _checkUpdateTimer.Start();

        // Same version computation as CheckUpdateTimer_Elapsed, so the shown version is the one
        // compared with the cloud; a missing FileVersion counts as 1.0.0.0.
        var vinfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()!.Location);
        var versione = new Version(vinfo.FileVersion ?? "1.0.0.0");
        ProgramVersion.Text = versione.ToString();
        this.Title = "Melmeza Server v." + versione.ToString();
        TrayIcon.ToolTipText = this.Title;



        // First run: an 8-character id with numbers and no special characters becomes the shop
        // code and is saved at once.
        if (string.IsNullOrWhiteSpace(_paramsConfig.ShopCode))
        {
            _paramsConfig.ShopCode = ShortId.Generate(new GenerationOptions(useNumbers: true, useSpecialCharacters: false, length: 8));
            // Il codice generato resta lo stesso ai riavvii (code.dat si scrive qui sotto).
            _paramsConfig.Save();
        }

        if (!string.IsNullOrWhiteSpace(_paramsConfig.ShopCode))
        {
            //In caso serve salvare il codice fornito in fase di inizializzazione

            var configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage/config");
            // Written only when absent here; UpdateServerCode overwrites it on a code change.
            // File.WriteAllText does not create storage/config, so that folder must already exist.
            if (!File.Exists(Path.Combine(configDir, "code.dat")))
            {
                File.WriteAllText(Path.Combine(configDir, "code.dat"), _paramsConfig.ShopCode);
            }
        }


        // A known shop name takes precedence over the code in the label.
        ServerCodeText.Text = _paramsConfig.ShopCode;
        if (!string.IsNullOrWhiteSpace(_paramsConfig.ShopName))
            ServerCodeText.Text = _paramsConfig.ShopName;

        // Proxy notifications may arrive off the UI thread, so each UI update goes through
        // Dispatcher.Invoke.
        _proxy.Message.Subscribe(s =>
        {
            Dispatcher.Invoke(() => MessageText.Text = s);
        });

        _proxy.ShopName.Subscribe(s =>
        {
            Dispatcher.Invoke(() =>
            {
                ServerCodeText.Text = s;
                _paramsConfig.ShopName = s;
                _paramsConfig.Save();
            });
        });

        // Ready sends the window to the tray by minimizing it; not ready brings it back to normal
        // size.
        _proxy.Ready.Subscribe(ready =>
        {
            Dispatcher.Invoke(() =>
            {
                if (ready)
                    this.WindowState = WindowState.Minimized;
                else
                    this.WindowState = WindowState.Normal;
            });

        });

        // Uses the code settled above, which is why generation and saving come first.
        _proxy.Connect(_paramsConfig.ShopCode);



        _uploadDataTimer.Start();


        // If Start throws, _host is already assigned and StopServerCmd stops and disposes it; if
        // building fails earlier, _host is null and the stop is a no-op.
        try
        {
            StartServerCmd();
        }
        catch (Exception ex)
        {
            StopServerCmd();
            MessageBox.Show(ex.Message);
        }


        _logger.LogError("APPLICAZIONE AVVIATA");
    }

    public void SignalPlannedShutdown(string reason)
    {
        _watchDog.SignalPlannedShutdown(reason);
    }

    /// <summary>
    /// Each shutdown step has its own try so a failure in one still lets the later ones run; the
    /// watchdog is told first that the exit is planned.
    /// </summary>
    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        SignalPlannedShutdown("chiusura finestra");
        this.WindowState = WindowState.Minimized;


        // Stop dei timer
        _uploadDataTimer?.Stop();
        _checkUpdateTimer?.Stop();

        // Stop server
        try
        {
            await StopServerCmdAsync(TimeSpan.FromSeconds(3)); // o il timeout che preferisci
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Errore durante l'arresto del server.");
        }

        try
        {
            await _proxy.Close();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Errore durante la chiusura del proxy.");
        }

        try
        {
            // se il contesto non è thread-safe, sposta nel Dispatcher
            await Task.Run(() =>
            {
                // Dispose sits in finally so the context is released even when SaveChanges throws;
                // Task.Run keeps the save off the UI thread.
                try { _dataContext.SaveChanges(); }
                finally { _dataContext.Dispose(); }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Errore durante il salvataggio/Dispose del data context.");
        }

        _watchDog.Dispose();
        Application.Current.Shutdown();
    }

    private void CheckUpdateTimer_Elapsed(object? sender, EventArgs e)
    {
        _checkUpdateTimer.Stop();

        try
        {
            var checker = new UpdateChecker(_cloudConfig, null);
            var outcome = checker.CheckUpdate();

            if (outcome != null)
            {
                var vinfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()!.Location);
                var cur = new Version(vinfo.FileVersion ?? "1.0.0.0");
                // A malformed version string throws here and ends in the silent catch, so the
                // check is simply retried next interval.
                var next = new Version(outcome.Version);

                if (next > cur && outcome.Mandatory)
                {
                    var downloadDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage/download");
                    if (!Directory.Exists(downloadDir))
                        Directory.CreateDirectory(downloadDir);

                    var targetFile = Path.Combine(downloadDir, "server.zip");
                    var ok = checker.Download(targetFile);
                    if (ok)
                    {
                        // Wait blocks the UI thread until the intent is recorded, so the watchdog
                        // knows before the updater starts.
                        _watchDog.SetIntentAsync(Intent.Updating, "aggiornamento").Wait();
                        // The updater gets 5000 ms as its graceful-close time and waits for this
                        // process id to exit.
                        checker.Apply(_paramsConfig.ShopCode!, targetFile, 5000);
                        return;
                    }
                }
            }
        }
        catch
        {
            // silenzio: ritenta al prossimo giro
        }

        _checkUpdateTimer.Start();
    }

    /// <summary>
    /// Unlike the periodic check, no version comparison is made: a push always downloads and
    /// applies. Work runs on the thread pool, and Close is marshalled to the Dispatcher because the
    /// window belongs to the UI thread; closing runs Window_Closing, which lets the process exit
    /// for the updater.
    /// </summary>
    private Task Upgrade()
    {
        _checkUpdateTimer?.Stop();
        return Task.Run(() =>
        {
            var checker = new UpdateChecker(_cloudConfig, null);


            var downloadDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage/download");
            if (!Directory.Exists(downloadDir))
                Directory.CreateDirectory(downloadDir);

            var targetFile = Path.Combine(downloadDir, "server.zip");
            var ok = checker.Download(targetFile);
            if (ok)
            {
                _watchDog.SetIntentAsync(Intent.Updating, "aggiornamento").Wait();
                checker.Apply(_paramsConfig.ShopCode!, targetFile, 5000);
                Dispatcher.Invoke(() =>
                {
                    Close();
                });
            }
            _checkUpdateTimer?.Start();
        });
    }

    private void StartServerCmd()
    {
        // Content root is the current working directory, not the executable folder.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions()
        {
            ApplicationName = typeof(App).Assembly.FullName,
            ContentRootPath = Directory.GetCurrentDirectory(),
            WebRootPath = "wwwroot",
            EnvironmentName = Environments.Development
        });

        builder.Services.Configure<HostOptions>(o =>
        {
            o.ShutdownTimeout = TimeSpan.FromSeconds(3); // o il timeout che preferisci
        });

        builder.WebHost.ConfigureKestrel((options) =>
        {
            options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(10);
            options.AddServerHeader = false;
            // Listens on every interface at the configured port.
            options.Listen(System.Net.IPAddress.Any, _paramsConfig.Port, listenOptions =>
            {
                listenOptions.Protocols = HttpProtocols.Http1AndHttp2; //aggiunto per Chrome (ERR_HTTP2_PROTOCOL_ERROR)
            });
        });

        // Scoped, so each scope builds a new MapperConfiguration with both profiles.
        builder.Services.AddScoped<IMapper>(provider =>
        {
            return new MapperConfiguration(cfg =>
            {
                cfg.AddProfile(new OutProfile());
                cfg.AddProfile(new InProfile());
            }).CreateMapper();
        });

        // Instances created outside the host are registered as singletons, so hubs and controllers
        // share the same device state, proxy, data context and params as the window.
        builder.Services.AddSingleton(_devicesContext);
        builder.Services.AddSingleton<IShiftManager, ShiftManager>();
        builder.Services.AddSingleton(_proxy);
        builder.Services.AddSingleton<IQueueAlgo, QueueAlgo>();
        builder.Services.AddSingleton<INotifyFactory, SpeechNotifyFactory>();
        builder.Services.AddControllers();
        builder.Services.AddSingleton(_dataContext);
        builder.Services.AddSingleton(_paramsConfig);

        builder.Services.AddSignalR(o =>
        {
            o.EnableDetailedErrors = true;
            // 4 × 1024 × 1024 = 4,194,304 bytes per incoming hub message.
            o.MaximumReceiveMessageSize = 4 * 1024 * 1024; // 4 MB
        });
        // Any origin is accepted through SetIsOriginAllowed, because ASP.NET Core CORS does not
        // allow AllowAnyOrigin together with AllowCredentials.
        builder.Services.AddCors(options => options.AddPolicy("CorsPolicy", builder => builder.AllowAnyHeader()
            .AllowAnyMethod()
            .SetIsOriginAllowed((host) => true)
            .AllowCredentials()));



        var app = builder.Build();
        app.UseWebSockets();
        app.UseRouting();

        app.MapHub<DeskHub>("/signalr/desk");
        app.MapHub<TotemHub>("/signalr/totem");
        app.MapHub<MonitorHub>("/signalr/monitor");


        app.UseCors("CorsPolicy");

        app.MapControllers();
        // Returns the WAV produced by the notify factory for the query text, offered as
        // ticket.wav.
        app.MapGet("/api/speak", ([FromQuery] string text, [FromServices] IDatabaseContext dataContext, [FromServices] INotifyFactory factory) =>
        {
            return Results.File(factory.GetNotify(text), "audio/vnd.wav", "ticket.wav");
        });



        // Start blocks until the server is listening, so startup errors surface in Window_Loaded's
        // catch.
        _host = app;
        _host.Start();
    }

    private void StopServerCmd()
    {
        // Blocking stop, used on the startup failure path where no timeout is needed.
        if (_host != null)
        {
            _host.StopAsync().Wait();
            _host.Dispose();
            _host = null;
        }
    }

    /// <summary>
    /// Default limit is 3 s; on timeout or error it still disposes, and _host is cleared in finally
    /// whatever happens.
    /// </summary>
    private async Task StopServerCmdAsync(TimeSpan? timeout = null)
    {
        if (_host == null)
            return;

        var limit = timeout ?? TimeSpan.FromSeconds(3);

        try
        {
            // StopAsync corretto: token con timeout, mai valore
            using (var cts = new CancellationTokenSource(limit))
            {
                await _host.StopAsync(cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Timeout raggiunto: non blocchiamo la chiusura, proseguiamo con il Dispose
            _logger.LogWarning("StopAsync ha superato il timeout di {Timeout}. Forzo il Dispose.", limit);
        }
        catch (Exception ex)
        {
            // Logga e prosegui comunque verso il Dispose
            _logger.LogError(ex, "Errore durante StopAsync.");
        }
        finally
        {
            // Dispose dell'host - preferisci il DisposeAsync se disponibile
            try
            {
                // The host assigned by StartServerCmd is a WebApplication, which implements
                // IAsyncDisposable, so this branch is the one normally taken.
                if (_host is IAsyncDisposable ad)
                {
                    await ad.DisposeAsync();
                }
                else
                {
                    _host.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore durante Dispose dell'host.");
            }
            finally
            {
                _host = null;
            }
        }
    }

    /// <summary>
    /// After the upload, tickets are deleted for shifts that are synced, closed and last touched
    /// more than two days ago; the shifts themselves stay. Example: at noon on day 10 the cutoff is
    /// noon on day 8, so a shift stamped 11:00 on day 8 loses its tickets.
    /// </summary>
    private void UploadTimer_Elapsed(object? sender, EventArgs e)
    {
        _uploadDataTimer.Stop();
        try
        {
            _dataSync.UploadData(_paramsConfig.ShopCode!);

            var last_date = DateTime.Now.AddDays(-2);

            var shifts = _dataContext.Shifts.Query().Where(s => s.Sync && s.EndDate != null && s.Timestamp < last_date).ToList();
            foreach (var s in shifts)
            {
                _dataContext.Tickets.DeleteMany(t => t.ShiftId == s.UniqueId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Errore nell'invio dei dati al Cloud o nella pulizia dei biglietti");
        }

        _uploadDataTimer.Start();
    }

    private async void ServerCodeButton_Click(object sender, RoutedEventArgs e)
    {
        await UpdateServerCode();
    }

    private async Task UpdateServerCode()
    {
        var dlg = new ChooseDesk
        {
            Owner = this,
            Code = _paramsConfig.ShopCode
        };
        dlg.ShowDialog();

        // An empty result or the unchanged code leaves settings, code.dat and the proxy untouched.
        if (string.IsNullOrWhiteSpace(dlg.Code))
            return;

        if (!dlg.Code.Equals(_paramsConfig.ShopCode))
        {
            ServerCodeText.Text = dlg.Code;

            // Saved settings and code.dat are updated before the proxy switches, so a restart
            // after a failed ChangeCode still uses the new code.
            _paramsConfig.ShopCode = dlg.Code;
            _paramsConfig.Save();

            var configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage/config");
            File.WriteAllText(Path.Combine(configDir, "code.dat"), dlg.Code);

            await _proxy.ChangeCode(dlg.Code);
        }
    }

    /// <summary>
    /// Goes through Window_Closing, so the full shutdown sequence runs.
    /// </summary>
    private void Esci_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
}
