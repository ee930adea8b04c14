/*
 * Chooses one of three modes from the command line: applying a self-update into a target folder,
 * running the installer (relaunching elevated if needed), or running as the resident supervisor.
 * In supervisor mode it loads the JSON config and takes a machine-wide single-instance lock. It
 * then starts the host, one control pipe server per app plus one for the WatchDog itself, and an
 * optional tray icon, and waits until Ctrl+C, process exit or a host shutdown request cancels the
 * token. Installer mode runs uninstall, reset, install or an interactive menu, copies its
 * in-memory log into the installed WatchDog's logs and prints the outcome. The static baseDir and
 * exeName are set at the top of Main and read by ApplyUpdate, RunInstallerAsync and
 * ResolveDefaultRoot.
 */
namespace Melmeza.Shop.WatchDog;

using System.Security.Principal;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Installing;
using Melmeza.Shop.WatchDog.Ipc;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Platform;
using Melmeza.Shop.WatchDog.Supervision;
using Melmeza.Shop.WatchDog.Tray;
using Melmeza.Shop.WatchDog.Updating;

internal class Program
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    internal static extern IntPtr GetConsoleWindow();

    /// <summary>
    /// Returns how many processes share the console, filling at most processCount ids;
    /// HasOwnConsole only needs that count.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    internal static extern uint GetConsoleProcessList(uint[] processList, uint processCount);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Empty until Main assigns it; BaseDirectory ends with a directory separator, which
    /// ResolveDefaultRoot trims.
    /// </summary>
    private static string baseDir = "";
    private static string exeName = "";

    private static async Task<int> Main(string[] args)
    {
        baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Falls back to the layout's default name when Environment.ProcessPath is null.
        exeName = Path.GetFileName(Environment.ProcessPath) ?? WatchDogLayout.ExeName;
        // Exits with 1 before any mode runs, since every mode relies on kernel32/user32 calls or
        // Windows identity.
        if (!OperatingSystem.IsWindows())
            return 1;

        // The update flag is matched anywhere in args, ignoring case, and takes precedence over
        // installer mode.
        if (args.Contains("--apply-update", StringComparer.OrdinalIgnoreCase))
            return ApplyUpdate(args);

        if (InstallCommandLine.IsInstallerMode(args))
            return await RunInstallerAsync(args);

        // The override is honoured only as the very first argument, exact case, with a value after
        // it: "--config D:\w.json" uses D:\w.json, while "--verbose --config D:\w.json" falls back
        // to watchdog.json beside the exe.
        string configPath = args.Length > 1 && args[0] == "--config" ? args[1] : Path.Combine(baseDir, "watchdog.json");
        HideConsoleWindow();
        WatchDogConfig config;
        try
        {
            config = ConfigLoader.Load(configPath);
        }
        catch (Exception ex)
        {
            // No FileLogger exists yet because its retention comes from the config, so load
            // failures are appended to a fixed file in baseDir.
            File.AppendAllText(Path.Combine(baseDir, "watchdog-startup-error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n");
            return 1;
        }

        var logger = new FileLogger(Path.Combine(baseDir, "logs"), config.Logging.RetentionDays);
        logger.Log("========================================");

        // The lock is held until Main returns; a second instance logs and exits with 0, not as an
        // error.
        using var singleInstance = new SingleInstance(SingleInstance.MachineWideName);
        if (!singleInstance.TryAcquire())
        {
            logger.Log("Un altro WatchDog è già attivo su questo PC: esco.");
            return 0;
        }

        logger.Log($"WatchDog avviato per {string.Join(", ", config.Apps.Select(a => a.Id))} (config: {configPath}).");

        var ports = new WindowsSystemPort();

        // The 20-minute timeout applies to every request the host makes through this shared
        // client.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        using var host = new WatchDogHost(config, baseDir, logger, ports, TimeProvider.System, http, exeName);

        // Un server per app, più quello del WatchDog stesso.
        List<ControlPipeServer> pipeServers = host.AppIds.Select(appId =>
            new ControlPipeServer(
                Melmeza.Shop.WatchDog.Client.Contracts.PipeProtocol.PipeNameFor(appId),
                request => host.Handle(appId, request),
                logger))
            .Concat([new ControlPipeServer(Melmeza.Shop.WatchDog.Client.Contracts.PipeProtocol.WatchDogPipeName, host.HandleWatchDog, logger)])
            .ToList();

        using var cts = new CancellationTokenSource();
        // After a normal shutdown the token is already cancelled and disposed when ProcessExit fires.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (!cts.IsCancellationRequested) cts.Cancel(); };
        // Setting e.Cancel stops Ctrl+C from killing the process outright, so the shutdown code
        // after the wait still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        // A host shutdown request ends the wait 500 ms later rather than at once.
        host.ShutdownRequested += () => cts.CancelAfter(TimeSpan.FromMilliseconds(500));

        // The host is started before any pipe server begins accepting requests that it will
        // handle.
        host.Start(cts.Token);
        pipeServers.ForEach(server => server.Start());

        // A null FileVersion concatenates as an empty string, leaving the caption with a trailing
        // space.
        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(baseDir, exeName)).FileVersion;
        // The tray re-reads its section from disk through ReadTray on each call, so edits to the
        // config file reach it without a restart; exit and update-check actions go through the
        // host tagged with the current user name.
        TrayIcon? tray = config.Tray.Enabled
            ? TrayIcon.Start(TrayIcon.Caption + " " + version,
                () => ReadTray(configPath, config.Tray),
                Path.Combine(baseDir, "logs"),
                stopApps => host.ExitAsync(stopApps, "menu dell'icona, utente " + Environment.UserName),
                () => host.CheckAllForUpdatesAsync("menu dell'icona, utente " + Environment.UserName),
                logger)
            : null;

        // Blocks until the token is cancelled; the cancellation exception is the normal way out.
        try { await Task.Delay(Timeout.InfiniteTimeSpan, cts.Token); }
        catch (OperationCanceledException) { }

        logger.Log("WatchDog in chiusura.");
        // Tray and pipe servers are disposed here; cts, host, http and the lock are disposed by
        // their using declarations when Main returns.
        tray?.Dispose();
        pipeServers.ForEach(server => server.Dispose());
        return 0;
    }

    /// <summary>
    /// Rilettura delle impostazioni del tray dal file di configurazione; se non si riesce a leggerlo
    /// vale la sezione letta all'avvio.
    /// </summary>
    internal static TraySection ReadTray(string configPath, TraySection atStartup)
    {
        // Any failure, whether a missing, locked or invalid file, falls back to the startup
        // section.
        try { return ConfigLoader.Load(configPath).Tray; }
        catch { return atStartup; }
    }

    /// <summary>
    /// Lettura mascherata della password: a ogni tasto stampato scrive '*'; con stdin reindirizzato legge
    /// semplicemente una riga.
    /// </summary>
    internal static string? ReadSecret()
    {
        // This path can return null at end of input; the interactive loop never does.
        if (Console.IsInputRedirected)
            return Console.ReadLine();

        var text = new System.Text.StringBuilder();
        while (true)
        {
            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return text.ToString();
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                if (text.Length > 0)
                {
                    text.Length--;
                    // Moves back, overwrites the asterisk with a space and moves back again.
                    Console.Write("\b \b");
                }
                continue;
            }
            // Keys with a control character, such as Tab or Escape, are ignored; arrow keys carry
            // '\0' and are skipped too.
            if (!char.IsControl(key.KeyChar))
            {
                text.Append(key.KeyChar);
                Console.Write('*');
            }
        }
    }

    internal static bool ConfirmReset(Config.AppConfig app)
    {
        Console.WriteLine();
        Console.WriteLine($"RIPRISTINO DI {app.Name.ToUpperInvariant()} ({app.Id})");
        Console.WriteLine($"{app.Name} verrà fermata e la sua cartella (programma e dati, incluso il codice dispositivo) spostata in apps\\_removed;");
        Console.WriteLine("poi verrà reinstallata alla versione corrente e ripartirà dalla richiesta del codice. Le altre app non vengono toccate.");
        Console.Write("Per confermare scrivi il nome dell'app (" + app.Id + "): ");
        var answer = Console.ReadLine()?.Trim();
        // The trimmed answer may match either the id or the display name, ignoring case; a null
        // answer at end of input is a refusal.
        return string.Equals(answer, app.Id, StringComparison.OrdinalIgnoreCase)
               || string.Equals(answer, app.Name, StringComparison.OrdinalIgnoreCase);
    }

    internal static void PrintOutcome(InstallOutcome outcome)
    {
        Console.WriteLine();
        Console.WriteLine("Radice: " + outcome.RootDirectory);
        foreach (AppOutcome app in outcome.Apps)
        {
            // Any other change value prints as "invariata".
            string label = app.Change switch
            {
                AppChange.Installed => "INSTALLATA",
                AppChange.Removed => "RIMOSSA",
                AppChange.Reset => "RIPRISTINATA",
                AppChange.Uninstalled => "DISINSTALLATA",
                AppChange.Reactivated => "RIATTIVATA",
                AppChange.Failed => "ERRORE",
                _ => "invariata"
            };
            // Id is left-aligned in 12 columns and the label in 13, keeping the detail column
            // aligned.
            Console.WriteLine($"  {app.Id,-12} {label,-13} {app.Detail}");
        }
        foreach (string problem in outcome.Problems)
            Console.WriteLine("  ATTENZIONE: " + problem);
        if (outcome.Message != null)
            Console.WriteLine(outcome.Message);
        // The "no changes" line is printed only with no error, exit code 0, no changes and no
        // message of its own.
        if (outcome.Error != null)
            Console.Error.WriteLine("ERRORE: " + outcome.Error);
        else if (outcome.ExitCode == 0 && !outcome.HasChanges && outcome.Message == null)
            Console.WriteLine("Nessuna modifica: le app selezionate sono già installate.");
    }

    internal static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Under UAC an unelevated administrator token is not in the role, so RunInstallerAsync
        // goes on to Elevate.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Nasconde la finestra della console, se il processo ne ha una.</summary>
    internal static void HideConsoleWindow()
    {
        IntPtr consoleWindow = GetConsoleWindow();
        if (consoleWindow != IntPtr.Zero)
            ShowWindow(consoleWindow, 0);
    }

    /// <summary>
    /// A buffer of two is enough: a count of 1 means no other process, such as a command prompt, is
    /// attached to this console, so the window closes when the process ends.
    /// </summary>
    internal static bool HasOwnConsole() => GetConsoleProcessList(new uint[2], 2) == 1;


    internal static int ApplyUpdate(string[] args)
    {
        HideConsoleWindow();
        int index = Array.FindIndex(args, a => string.Equals(a, "--target", StringComparison.OrdinalIgnoreCase));
        // A missing "--target" or one with no value after it returns 2 without touching anything.
        if (index < 0 || index + 1 >= args.Length)
            return 2;

        string targetDir = args[index + 1];
        var helper = new WatchDogUpdateHelper(
            targetDir,
            exeName,
            new FileLogger(Path.Combine(targetDir, "logs"), 30),
            new WindowsSystemPort(),
            TimeSpan.FromMinutes(1));
        return helper.Run();
    }

    private static async Task<int> RunInstallerAsync(string[] args)
    {
        // Parsing happens before the elevation check, so bad arguments fail without a UAC prompt.
        InstallCommandLine? commandLine = InstallCommandLine.Parse(args, out string? error);
        if (commandLine == null)
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        if (!IsAdministrator())
            return Elevate(args);

        string root = commandLine.Root ?? ResolveDefaultRoot();

        var log = new MemoryLog();
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        var installer = new Installer(
            new InstallerOptions { Root = root, CloudUrl = commandLine.CloudUrl, WatchDogSourceDir = baseDir, WatchDogExeName = exeName },
            log,
            new WindowsSystemPort(),
            new PipeWatchDogControl(),
            http,
            TimeProvider.System);

        InstallOutcome outcome;
        // Precedence is uninstall, then reset, then an explicit app list, then the interactive
        // menu.
        if (commandLine.Uninstall)
            outcome = installer.Uninstall();
        else if (commandLine.ResetApp != null)
            outcome = await installer.ResetAsync(commandLine.ResetApp, ConfirmReset);
        else if (commandLine.Apps != null)
            outcome = await installer.InstallAsync(commandLine.Apps);
        else
            outcome = await RunInteractiveAsync(installer, root);

        // Il log dell'installazione va nei log del WatchDog installato.
        string? target = outcome.RootDirectory ?? root;
        string watchDogDir = Path.Combine(target, "watchdog");
        // The log is copied only when the installed WatchDog folder exists.
        if (Directory.Exists(watchDogDir))
            log.CopyTo(new FileLogger(Path.Combine(watchDogDir, "logs"), 30));

        PrintOutcome(outcome);
        // Pauses when relaunched elevated or alone on its console, so the printed outcome stays
        // readable before the window closes.
        if (commandLine.Elevated || HasOwnConsole())
        {
            Console.WriteLine();
            Console.WriteLine("Premi Invio per chiudere.");
            Console.ReadLine();
        }
        return outcome.ExitCode;
    }

    /// <summary>Menu interattivo basato sul catalogo letto dal Cloud.</summary>
    internal static async Task<InstallOutcome> RunInteractiveAsync(Installer installer, string root)
    {
        Console.WriteLine("Lettura del catalogo dal Cloud...");
        InstallChoices choices = await installer.ReadChoicesAsync();
        // A catalog error returns a failed outcome without showing the menu.
        if (choices.Error != null)
            return new InstallOutcome { RootDirectory = root }.Fail(choices.Error);

        var menu = new InstallMenu(
            choices.Apps,
            Console.In,
            Console.Out,
            choices.ExitPasswordSet,
            ReadSecret);

        // Leaving the menu yields a no-change outcome with a message, which PrintOutcome prints
        // instead of its "no changes" line.
        return menu.Run(root) switch
        {
            MenuAction.Install install => await installer.InstallAsync(install.AppIds, install.Settings),
            MenuAction.Reset reset => await installer.ResetAsync(reset.AppId, ConfirmReset),
            MenuAction.Uninstall => installer.Uninstall(),
            _ => new InstallOutcome { RootDirectory = root, Message = "Uscita dal menu: nessuna modifica." }
        };
    }

    /// <summary>
    /// Se l'eseguibile sta nella cartella watchdog di un'installazione esistente, la radice è la cartella
    /// superiore; altrimenti C:\Melmeza.
    /// </summary>
    internal static string ResolveDefaultRoot()
    {
        // Without trimming the trailing separator, DirectoryInfo.Name would be empty. Example:
        // C:\Melmeza\watchdog\ with C:\Melmeza\apps present gives C:\Melmeza.
        var here = new DirectoryInfo(baseDir.TrimEnd(Path.DirectorySeparatorChar));
        if (string.Equals(here.Name, "watchdog", StringComparison.OrdinalIgnoreCase)
            && here.Parent != null
            && Directory.Exists(Path.Combine(here.Parent.FullName, "apps")))
            return here.Parent.FullName;

        return InstallerOptions.DefaultRoot;
    }

    internal static int Elevate(string[] args)
    {
        // The elevated flag lets the child know it was relaunched, so it pauses at the end;
        // arguments containing spaces are quoted, e.g. C:\My Shop becomes "C:\My Shop".
        string arguments = string.Join(" ", args.Append(InstallCommandLine.ElevatedFlag)
            .Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));

        // ShellExecute with the "runas" verb shows the UAC prompt.
        var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, arguments)
        {
            UseShellExecute = true,
            Verb = "runas"
        };

        try
        {
            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(psi);
            if (process == null)
                return 1;
            // Waits for the elevated child and passes its exit code back to the caller.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Console.Error.WriteLine("L'installazione richiede i privilegi di amministratore (elevazione annullata).");
            return 1;
        }
    }
}
