// Stub: sostituisce Melmeza.Updater.exe, l'updater esterno che monitor (002), sportello (003),
// server (006) e totem (007) avviano da storage\updater con UpdateChecker.Apply. Attende --defer-ms,
// chiede a --pid di chiudere la finestra principale (e dopo --graceful-ms termina quel solo
// processo), copia --target in --backup, estrae --zip sopra --target mantenendo i file esistenti che
// corrispondono a --preserve (mai *.deps.json e *.runtimeconfig.json, che sono del pacchetto) e
// lasciando com'è la cartella dell'updater, riavvia --app. Scrive solo gli errori, su stderr.
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Melmeza.Updater;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            var options = ParseArguments(args);
            string Required(string name) => options.TryGetValue(name, out var v) && v.Length > 0
                ? v : throw new ArgumentException($"Argomento --{name} mancante");

            var app = Path.GetFullPath(Required("app"));
            var zip = Path.GetFullPath(Required("zip"));
            var target = Path.GetFullPath(Required("target"));
            var backup = options.TryGetValue("backup", out var b) ? Path.GetFullPath(b) : null;
            var preserve = (options.GetValueOrDefault("preserve") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(WildcardToRegex).ToList();

            Thread.Sleep(int.Parse(options.GetValueOrDefault("defer-ms") ?? "0"));
            if (options.TryGetValue("pid", out var pid))
                WaitForExit(int.Parse(pid), int.Parse(options.GetValueOrDefault("graceful-ms") ?? "5000"));

            if (backup != null)
            {
                if (Directory.Exists(backup))
                    Directory.Delete(backup, true);
                CopyDirectory(target, backup, skip: backup);
            }

            Extract(zip, target, preserve);
            Process.Start(new ProcessStartInfo(app) { WorkingDirectory = target, UseShellExecute = false })?.Dispose();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Aggiornamento non riuscito: {ex.Message}");
            return 1;
        }
    }

    /// <summary>Coppie "--nome valore"; le virgolette sono già tolte dalla riga di comando.</summary>
    internal static Dictionary<string, string> ParseArguments(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--"))
                throw new ArgumentException($"Argomento non riconosciuto: {args[i]}");
            var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            result[args[i][2..]] = hasValue ? args[++i] : "";
        }
        return result;
    }

    private static void WaitForExit(int pid, int gracefulMs)
    {
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; } // già chiuso
        using (process)
        {
            // Si chiude la finestra dell'app, poi, se serve, il suo solo processo (l'updater può essere suo figlio).
            process.CloseMainWindow();
            if (!process.WaitForExit(gracefulMs))
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    private static void CopyDirectory(string source, string destination, string skip)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
        foreach (var dir in Directory.GetDirectories(source))
        {
            if (!string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), skip.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)), skip);
        }
    }

    private static void Extract(string zip, string target, List<Regex> preserve)
    {
        using var archive = ZipFile.OpenRead(zip);
        var root = Path.GetFullPath(target + Path.DirectorySeparatorChar);
        var updaterDir = Path.GetFullPath(AppContext.BaseDirectory);
        foreach (var entry in archive.Entries)
        {
            var destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Percorso non valido nello ZIP: {entry.FullName}");
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            if (destination.StartsWith(updaterDir, StringComparison.OrdinalIgnoreCase))
                continue;
            if (File.Exists(destination) && preserve.Any(p => p.IsMatch(entry.Name)) && !IsPackageFile(entry.Name))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, true);
        }
    }

    /// <summary>deps.json e runtimeconfig.json descrivono la versione nuova: non si mantengono mai.</summary>
    private static bool IsPackageFile(string name) =>
        name.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase);

    private static Regex WildcardToRegex(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
}
