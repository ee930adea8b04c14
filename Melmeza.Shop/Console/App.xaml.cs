/*
 * Starts the WPF shop console. On startup it ends every other running process with the same
 * executable name, builds configuration from JSON files and registers services in a DI container.
 * It then shows the main window modally. ConfigureServices opens the LiteDB database and loads the
 * settings object before the provider is built, so both are registered as ready instances.
 * LoadConfig reads storage\config\settings.json. When that file is absent, it fills the settings
 * from a settings.json in the Config folder or takes the shop code from code.dat.
 */
using AutoMapper;
using LiteDB;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Melmeza.Business.Services;
using Melmeza.Business.Services.Impl;
using Melmeza.Business.SignalR;
using Melmeza.Shop.Business;
using Melmeza.Shop.Business.Automapper;
using Melmeza.Shop.Business.Config;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Business.Impl;
using Melmeza.Shop.Console.Helpers;
using Melmeza.Shop.Service;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Melmeza.Shop.Console
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until Application_Startup builds the container.
        /// </summary>
        public IServiceProvider ServiceProvider { get; private set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            
            var process = Process.GetCurrentProcess();
            // If MainModule is null, the lookup runs with an empty name.
            var executableName = Path.GetFileNameWithoutExtension(process.MainModule?.FileName ?? "");
            var currentProcessId = process.Id;
            var processes = Process.GetProcessesByName(executableName);
            foreach (var proc in processes)
            {
                try
                {
                    // The running process also matches its own name, so it is skipped by id.
                    if (proc.Id == currentProcessId) continue;
                    // The argument true ends each process's whole tree of child processes.
                    // Failures, such as a process that has already exited or access being denied,
                    // are ignored so that startup goes on.
                    proc.Kill(true);
                }
                catch (Exception)
                {
                }
            }

            // Building the configuration throws if appsettings.json is missing. The Production
            // file is optional and, being added later, overrides keys it shares with the first.
            // The base path is the working directory, while the storage paths below use the
            // application's base directory.
            var configurationBuilder = new ConfigurationBuilder()
               .SetBasePath(Directory.GetCurrentDirectory())
               .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
               .AddJsonFile("appsettings.Production.json", optional: true, reloadOnChange: true);

            var configuration = configurationBuilder.Build();

            var services = new ServiceCollection();

            services.AddSingleton<IConfiguration>(configuration);

            // This call opens the database file and reads the settings before the provider exists.
            ConfigureServices(services);

            services.Configure<CloudOptions>(configuration.GetSection("Cloud"));

            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.ClearProviders();
                loggingBuilder.AddLog4Net("storage\\config\\log4net.config");
            });

            ServiceProvider = services.BuildServiceProvider();

            var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
            this.MainWindow = mainWindow;
            // On logoff or system shutdown, the reason is passed to the main window as a planned
            // shutdown.
            this.SessionEnding += (s, args) =>
            {
                mainWindow.SignalPlannedShutdown($"Windows {args.ReasonSessionEnding}");
            };
            
            // Blocks until the main window closes.
            mainWindow.ShowDialog();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // Each scope that resolves the mapper builds a new MapperConfiguration containing both
            // profiles.
            services.AddScoped(provider =>
            {
                var mapperConfig = new MapperConfiguration(cfg =>
                {
                    cfg.AddProfile(new OutProfile());
                    cfg.AddProfile(new InProfile());
                });
                return mapperConfig.CreateMapper();
            });

            services.AddSingleton<DevicesContext>();
            services.AddSingleton<ServerHubProxy>();
            services.AddSingleton<IShiftManager, ShiftManager>();
            services.AddSingleton<IQueueAlgo, QueueAlgo>();

            services.AddTransient(typeof(MainWindow));
            services.AddTransient<IDataSync, DataSync>();

            // The storage folder must exist before the database file inside it is opened.
            var storagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage");
            if (!Directory.Exists(storagePath))
            {
                Directory.CreateDirectory(storagePath);
            }

            var factory = new LiteDatabaseFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage/data.db"));
            // The database is opened immediately, and that one instance serves the whole
            // application.
            var databaseContext = factory.Open();
            services.AddSingleton<IDatabaseContext>(databaseContext);

            var configFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");

            if (!Directory.Exists(configFolder))
            {
                Directory.CreateDirectory(configFolder);
            }

            services.AddSingleton<Params>(LoadConfig());
        }


        private Params LoadConfig()
        {
            var configFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            var storageConfigFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\config");
            if (!Directory.Exists(storageConfigFolder))
            {
                Directory.CreateDirectory(storageConfigFolder);
            }
            var settingsFile = Path.Combine(storageConfigFolder, "settings.json");
            var settings = new Params(settingsFile);

            // Without a settings file, values come from the Config folder's settings.json, from
            // code.dat, or from the defaults.
            if (!File.Exists(settingsFile))
            {
                var oldSettingsFile = Path.Combine(configFolder, "settings.json");
                if (File.Exists(oldSettingsFile))
                {
                    // The old folder is removed once its file is read; a file that cannot be parsed
                    // stays there. The migration runs only once either way, since the settings are
                    // saved below.
                    try
                    {
                        JsonConvert.PopulateObject(File.ReadAllText(oldSettingsFile), settings);
                        Directory.Delete(configFolder, true);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (File.Exists(Path.Combine(storageConfigFolder, "code.dat")))
                {
                    var code = File.ReadAllText(Path.Combine(storageConfigFolder, "code.dat"));
                    settings.ShopCode = code;
                    settings.Save();
                }
                // This save runs in all three cases, so the file exists afterwards and this branch
                // is not taken again. In the code.dat case the settings are saved twice.
                settings.Save();
            }
            else
            {
                try
                {
                    var json = File.ReadAllText(settingsFile);
                    JsonConvert.PopulateObject(json, settings);
                }
                catch (Exception ex)
                {
                    // The broken file is deleted. It is rewritten only if code.dat exists.
                    // Otherwise the returned settings keep their defaults plus whatever
                    // PopulateObject filled in before it failed, and the next start takes the
                    // first-run path.
                    File.Delete(settingsFile);
                    if (File.Exists(Path.Combine(storageConfigFolder, "code.dat")))
                    {
                        var code = File.ReadAllText(Path.Combine(storageConfigFolder, "code.dat"));
                        settings.ShopCode = code;
                        settings.Save();
                    }
                }
            }
            // The instance is returned even when reading failed.
            return settings;
        }
    }

}
