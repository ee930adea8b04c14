/*
 * Starts the application: ends other copies of this executable, reads the JSON configuration, sets
 * the WebView2 browser arguments, registers services and file logging, loads or migrates the saved
 * settings, hooks global exception logging and then shows the main window modally. Settings are
 * loaded while services are registered, before the provider exists, and that single Params
 * instance is the one later injected into MainWindow. Startup stays inside the handler until the
 * window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using NReco.Logging.File;
using Melmeza.Shop.Totem.Config;
using Melmeza.Shop.Totem.Win.Config;
using Melmeza.Shop.Totem.Win.Services;

namespace Melmeza.Shop.Totem.Win
{
    /// <summary>
    /// Avvio del totem: una sola istanza, configurazione, impostazioni, log, servizi e finestra.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Argomenti passati al motore WebView2 (autoplay, contenuti misti).</summary>
        public static string BrowserArguments { get; private set; } = string.Empty;

        public IServiceProvider ServiceProvider { get; private set; } = null!;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // This runs first, so other copies are ended before this process reads settings or
            // starts its browser.
            AvoidMultipleInstances();

            // Configurazione (appsettings.json + override facoltativo appsettings.Production.json).
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile("appsettings.Production.json", optional: true, reloadOnChange: true)
                .Build();

            // Gli stessi argomenti del monitor: autoplay senza interazione e contenuti misti.
            BrowserArguments = "--autoplay-policy=no-user-gesture-required --disable-features=OptimizationGuideModelExecution,msEdgeModelExecution,EdgeModelExecutionManager,OptimizationGuideOnDeviceModel,WebUSB --disable-usb-keyboard-detect --allow-running-insecure-content --disable-web-security";
            // The same string also reaches InitializeBrowser through BrowserArguments, so the
            // engine receives it by both routes.
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", BrowserArguments);

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddTransient<MainWindow>();
            services.AddSingleton<DataSync>();
            services.AddSingleton<TicketLog>();
            // LoadConfig runs now, at registration, not when Params is first requested.
            services.AddSingleton(LoadConfig());
            services.Configure<CloudOptions>(configuration.GetSection("Cloud"));
            services.Configure<AppOptions>(configuration.GetSection("App"));
            // A missing key reads as false, so the default level is Information.
            var verbose = configuration.GetValue<bool>("Logging:Verbose");
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.SetMinimumLevel(verbose ? LogLevel.Trace : LogLevel.Information);
                loggingBuilder.AddFile(configuration.GetSection("Logging"), fileOptions =>
                {
                    // The file provider's own minimum is raised only in verbose mode; otherwise it
                    // keeps what the Logging section sets.
                    if (verbose) fileOptions.MinLevel = LogLevel.Trace;
                });
            });
            ServiceProvider = services.BuildServiceProvider();

            var logger = ServiceProvider.GetRequiredService<ILogger<App>>();
            var parameters = ServiceProvider.GetRequiredService<Params>();
            logger.LogInformation("Avvio Melmeza Totem v.{Version} - Cloud={CloudUrl}, Codice={Code}, Associato={Paired}, Verbose={Verbose}",
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                ServiceProvider.GetRequiredService<IOptions<CloudOptions>>().Value.Url, parameters.Code, parameters.Totem != null, verbose);
            // Both handlers only log: Handled is not set, so an unhandled exception on the UI
            // thread still ends the application.
            DispatcherUnhandledException += (s, args) => logger.LogError(args.Exception, "Eccezione non gestita sul thread UI");
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
                logger.LogCritical(args.ExceptionObject as Exception, "Eccezione non gestita (IsTerminating={IsTerminating})", args.IsTerminating);

            var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
            // Spegnimento o disconnessione di Windows: arresto pianificato per il WatchDog.
            SessionEnding += (s, args) => mainWindow.SignalPlannedShutdown($"Windows {args.ReasonSessionEnding}");
            // ShowDialog blocks until the window closes, so Application_Startup returns only then.
            mainWindow.ShowDialog();
        }

        private static void AvoidMultipleInstances()
        {
            // Termina le altre istanze dello stesso eseguibile.
            using var current = Process.GetCurrentProcess();
            var name = Path.GetFileNameWithoutExtension(current.MainModule?.FileName ?? string.Empty);
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    // Kill(true) also ends that process's child processes.
                    if (process.Id != current.Id)
                        process.Kill(true);
                }
                catch (Exception)
                {
                    // già chiusa o non terminabile
                }
            }
        }

        /// <summary>
        /// Impostazioni in storage\config\settings.json. Se il file manca si migrano quelle della
        /// vecchia cartella Config, oppure il codice da code.dat; un file illeggibile viene
        /// cancellato e si recupera il solo codice.
        /// </summary>
        private static Params LoadConfig()
        {
            // These paths are relative to the executable's folder, while appsettings.json is read
            // from the current directory.
            var oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            var storageDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\config");
            Directory.CreateDirectory(storageDir);
            var configPath = Path.Combine(storageDir, "settings.json");
            var codePath = Path.Combine(storageDir, "code.dat");

            var param = new Params(configPath);
            // With no settings file, one is always written below: migrated legacy settings, the
            // code from code.dat or just the defaults.
            if (!File.Exists(configPath))
            {
                var legacy = Path.Combine(oldPath, "settings.json");
                if (File.Exists(legacy))
                {
                    // La cartella Config\ si rimuove solo se il file si legge; altrimenti resta.
                    try { JsonConvert.PopulateObject(File.ReadAllText(legacy), param); Directory.Delete(oldPath, true); } catch (Exception) { }
                }
                else if (File.Exists(codePath))
                {
                    param.Code = File.ReadAllText(codePath);
                }
                param.Save();
            }
            else
            {
                try
                {
                    // PopulateObject fills the existing instance, so _jsonPath is kept and
                    // properties missing from the JSON keep their defaults.
                    JsonConvert.PopulateObject(File.ReadAllText(configPath), param);
                }
                catch (Exception)
                {
                    // An unreadable file is removed; if code.dat exists, a new file holding only
                    // the code is written, otherwise none exists until a later Save.
                    File.Delete(configPath);
                    if (File.Exists(codePath))
                    {
                        param.Code = File.ReadAllText(codePath);
                        param.Save();
                    }
                }
            }
            return param;
        }
    }
}
