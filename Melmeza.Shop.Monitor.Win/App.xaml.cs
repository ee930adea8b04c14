/*
 * Starts the monitor application. It ends other processes with the same executable name, reads
 * configuration from two JSON files that must both exist, and passes the WebView2 command-line
 * switches through an environment variable. It then registers configuration, options, services,
 * file logging and the persisted parameters in a DI container, logs startup details, hooks
 * handlers that log unhandled exceptions, and shows the main window modally. The parameters come
 * from LoadConfig, which reads storage\config\settings.json or creates it from a settings file in
 * the old Config folder or from code.dat.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NReco.Logging.File;
using Newtonsoft.Json;
using Melmeza.Shop.Monitor.Win.Business;
using Melmeza.Shop.Monitor.Win.Config;
using Melmeza.Shop.Monitor.Win.Options;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Melmeza.Shop.Monitor.Win
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Argomenti passati al motore WebView2 (autoplay, contenuti misti).</summary>
        public static string BrowserArguments { get; private set; } = string.Empty;

        /// <summary>
        /// Assigned once in Application_Startup, so it is null until startup has built the
        /// container.
        /// </summary>
        public IServiceProvider ServiceProvider { get; private set; }



        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Runs before configuration, logging and the window are set up, so other instances are
            // already ended when this one starts its own.
            AvoidMultipleInstances();

            // Configurazione (appsettings.json + override appsettings.Production.json).
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile("appsettings.Production.json", optional: false, reloadOnChange: true)
                .Build();

            // WebView2 abilita l'autoplay dei media senza interazione dell'utente e tollera
            // contenuti HTTP misti; la pagina locale (file://) legge i file scaricati accanto a sé.
            // --disable-features=... evita il model
            // download AI e l'enumerazione WebUSB; --disable-usb-keyboard-detect disattiva anche
            // la detect della tastiera USB.
            var browserArguments = "--autoplay-policy=no-user-gesture-required --disable-features=OptimizationGuideModelExecution,msEdgeModelExecution,EdgeModelExecutionManager,OptimizationGuideOnDeviceModel,WebUSB --disable-usb-keyboard-detect --allow-running-insecure-content --allow-file-access-from-files";
            // Kept in a static property as well, so code can read exactly the arguments passed to
            // the browser engine.
            BrowserArguments = browserArguments;
            // Set before MainWindow is resolved and shown, so the WebView2 environment created for
            // the window picks up these switches.
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", browserArguments);

            // Avvio DI (configurazione, finestra principale, servizi, opzioni e logging).
            var serviceCollection = new ServiceCollection();
            serviceCollection.AddSingleton<IConfiguration>(configuration);
            // Transient registration means each resolve builds a new window; this method resolves
            // only one.
            serviceCollection.AddTransient(typeof(MainWindow));
            serviceCollection.AddSingleton<DataSync>();
            serviceCollection.AddSingleton<BrowserDiagnostics>();
            // LoadConfig runs here, before the container is built, and this single Params instance
            // is shared by DataSync and by every other consumer.
            serviceCollection.AddSingleton<Params>(LoadConfig());
            serviceCollection.Configure<CloudOptions>(configuration.GetSection("Cloud"));
            serviceCollection.Configure<AppOptions>(configuration.GetSection("App"));
            // A missing or empty Logging:Verbose key reads as false.
            var verbose = configuration.GetValue<bool>("Logging:Verbose");
            serviceCollection.AddLogging(loggingBuilder =>
            {
                var loggingSection = configuration.GetSection("Logging");
                // With Verbose true, both the global minimum and the file logger's minimum drop to
                // Trace; otherwise the global minimum is Information.
                loggingBuilder.SetMinimumLevel(verbose ? LogLevel.Trace : LogLevel.Information);
                loggingBuilder.AddFile(loggingSection, fileOptions =>
                {
                    if (verbose) fileOptions.MinLevel = LogLevel.Trace;
                });
            });
            ServiceProvider = serviceCollection.BuildServiceProvider();

            // Diagnostica avvio: versione e parametri cloud chiariscono quali binari/impostazioni
            // vengono realmente eseguiti sul monitor (es. reinstallazioni o URL non aggiornato).
            var startupLogger = ServiceProvider.GetRequiredService<ILogger<App>>();
            // Value binds the Cloud section when it is first read, here at startup.
            var cloudOptions = ServiceProvider.GetRequiredService<IOptions<CloudOptions>>().Value;
            var monitorConfig = ServiceProvider.GetRequiredService<Params>();
            // Paired is true when the loaded parameters already hold a stored monitor record.
            startupLogger.LogInformation("Avvio Melmeza Monitor v.{Version} - Cloud={CloudUrl}, Codice={Code}, Associato={Paired}, Verbose={Verbose}",
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion, cloudOptions.Url, monitorConfig.Code, monitorConfig.Monitor != null, verbose);
            // These handlers are hooked only after the container exists, so exceptions thrown
            // earlier in startup do not reach them.
            RegisterUnhandledExceptionLogging(startupLogger);

            var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();

            // Shutdown/riavvio pianificato che arriva tramite messaggio di sessione Windows
            // (Spegni/Riavvia).
            SessionEnding += (s, args) =>
            {
                // ReasonSessionEnding tells a logoff apart from a shutdown or restart, and that
                // reason is passed on to the window.
                mainWindow.SignalPlannedShutdown($"Windows {args.ReasonSessionEnding}");
            };
            // ShowDialog blocks this handler until the main window closes.
            mainWindow.ShowDialog();
        }

        private void RegisterUnhandledExceptionLogging(ILogger logger)
        {
            // Handled is not set, so after logging, the exception keeps its default behaviour on
            // the UI thread.
            DispatcherUnhandledException += (s, args) =>
            {
                logger.LogError(args.Exception, "Eccezione non gestita sul thread UI");
            };
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject is not always an Exception; in that case the cast gives null and
                // only the message is logged.
                logger.LogCritical(args.ExceptionObject as Exception, "Eccezione non gestita (IsTerminating={IsTerminating})", args.IsTerminating);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                // The exception is only logged and is not marked as observed.
                logger.LogError(args.Exception, "Eccezione non osservata in un Task");
            };
        }

        private void AvoidMultipleInstances()
        {
            // Terminate any other running instance
            string processName = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            int currentProcessId = Process.GetCurrentProcess().Id;
            // Processes are matched only by file name without extension, so a same-named
            // executable in another folder is ended too. Kill(true) ends the whole process tree,
            // and errors such as access denied or an already exited process are ignored.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)))
            {
                try
                {
                    if (process.Id != currentProcessId)
                    {
                        process.Kill(true);
                    }
                }
                catch (Exception ex)
                {
                    // ignore
                }
            }
        }

        private Params LoadConfig()
        {
            string oldPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            var storageDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\config");
            if (!System.IO.Directory.Exists(storageDir))
            {
                System.IO.Directory.CreateDirectory(storageDir);
            }
            string configPath = System.IO.Path.Combine(storageDir, "settings.json");

            Params param = new Params(configPath);
            // When no settings file exists, its values come from the old Config folder, from
            // code.dat or from the defaults. The Save below writes the file in every case; in the
            // code.dat case it writes twice.
            if (!System.IO.File.Exists(configPath))
            {
                var legacy = System.IO.Path.Combine(oldPath, "settings.json");
                if (System.IO.File.Exists(legacy))
                {
                    // Archivio precedente nella cartella Config\: leggi e rimuovi la cartella; se non si
                    // legge, la cartella resta.
                    try { JsonConvert.PopulateObject(System.IO.File.ReadAllText(legacy), param); System.IO.Directory.Delete(oldPath, true); } catch (Exception ex) { }
                }
                else if (System.IO.File.Exists(System.IO.Path.Combine(storageDir, "code.dat")))
                {
                    // The code is taken as read, without trimming.
                    var monitorCode = System.IO.File.ReadAllText(System.IO.Path.Combine(storageDir, "code.dat"));
                    param.Code = monitorCode;
                    param.Save();
                }
                param.Save();
            }
            else
            {
                try
                {
                    JsonConvert.PopulateObject(System.IO.File.ReadAllText(configPath), param);
                }
                catch (Exception ex)
                {
                    // An unreadable settings file is deleted. Without code.dat, nothing is saved
                    // here and the defaults are returned.
                    System.IO.File.Delete(configPath);
                    if (System.IO.File.Exists(System.IO.Path.Combine(storageDir, "code.dat")))
                    {
                        var monitorCode = System.IO.File.ReadAllText(System.IO.Path.Combine(storageDir, "code.dat"));
                        param.Code = monitorCode;
                        param.Save();
                    }
                }
            }

            return param;
        }
    }
}
