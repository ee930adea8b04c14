/*
 * Starts the ePad. It reads configuration from appsettings.json, which must exist, plus an
 * optional appsettings.Production.json, both from the current directory. It then registers the
 * settings loaded by LoadConfig, and that object's Desk, as singletons beside DataSync,
 * DeskHubProxy, options and file logging. After building the provider it logs the version, Cloud
 * URL and code, and shows the main window modally, so startup ends only when the window closes.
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
using Melmeza.Shop.Sportello.Config;
using Melmeza.Shop.Sportello.Options;
using Melmeza.Shop.Sportello.Service;
using Melmeza.Shop.Sportello.Services;

namespace Melmeza.Shop.Sportello
{
    /// <summary>
    /// Avvio dell'ePad: impostazioni, configurazione, log, servizi e finestra principale.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Assigned once in Application_Startup after all services are registered.
        /// </summary>
        public IServiceProvider ServiceProvider { get; private set; } = null!;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Configurazione (appsettings.json + override facoltativo appsettings.Production.json).
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile("appsettings.Production.json", optional: true, reloadOnChange: true)
                .Build();

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            // LoadConfig runs right here during registration, so the settings file is read or
            // created before the provider exists.
            services.AddSingleton(LoadConfig());
            // Il proxy riceve lo stesso oggetto Desk dei parametri: DataSync vi scrive server e id.
            services.AddSingleton(provider => provider.GetRequiredService<Params>().Desk);
            services.AddSingleton<DataSync>();
            services.AddSingleton<DeskHubProxy>();
            services.AddTransient<MainWindow>();
            services.Configure<CloudOptions>(configuration.GetSection("Cloud"));
            services.Configure<AppOptions>(configuration.GetSection("App"));
            // A missing Logging:Verbose reads as false, which keeps the minimum level at
            // Information.
            var verbose = configuration.GetValue<bool>("Logging:Verbose");
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.SetMinimumLevel(verbose ? LogLevel.Trace : LogLevel.Information);
                loggingBuilder.AddFile(configuration.GetSection("Logging"), fileOptions =>
                {
                    // Verbose also lowers the file provider's own minimum level, so trace lines
                    // reach the log file.
                    if (verbose) fileOptions.MinLevel = LogLevel.Trace;
                });
            });
            ServiceProvider = services.BuildServiceProvider();

            var logger = ServiceProvider.GetRequiredService<ILogger<App>>();
            logger.LogInformation("Avvio Melmeza ePad v.{Version} - Cloud={CloudUrl}, Codice={Code}",
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                ServiceProvider.GetRequiredService<IOptions<CloudOptions>>().Value.Url,
                ServiceProvider.GetRequiredService<Params>().Code);

            // MainWindow is transient, but it is resolved only once here.
            var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            // Spegnimento o disconnessione di Windows: arresto pianificato per il WatchDog.
            SessionEnding += (s, args) => mainWindow.SignalPlannedShutdown($"Windows {args.ReasonSessionEnding}");
            // ShowDialog blocks until the window closes, keeping Application_Startup running for
            // the app's whole life.
            mainWindow.ShowDialog();
        }

        /// <summary>
        /// Impostazioni in storage\config\settings.json. Se il file manca si migrano quelle della
        /// vecchia cartella Config, oppure il codice da code.dat; un file illeggibile viene
        /// cancellato e si recupera il solo codice.
        /// </summary>
        private static Params LoadConfig()
        {
            var oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            // Settings always live under the executable's folder, unlike appsettings, which is
            // read from the current directory.
            var storageDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\config");
            Directory.CreateDirectory(storageDir);
            var configPath = Path.Combine(storageDir, "settings.json");
            var codePath = Path.Combine(storageDir, "code.dat");

            // Save writes to the path passed in here.
            var param = new Params(configPath);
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
                    // The contents of code.dat become the code as they are.
                    param.Code = File.ReadAllText(codePath);
                }
                // Save runs whenever the file was missing, so the next start takes the reading
                // branch.
                param.Save();
            }
            else
            {
                try
                {
                    // PopulateObject fills the existing instance, so the path given to the
                    // constructor is kept.
                    JsonConvert.PopulateObject(File.ReadAllText(configPath), param);
                }
                catch (Exception)
                {
                    File.Delete(configPath);
                    // Without code.dat nothing is written, so the next start treats the settings
                    // file as missing.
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
