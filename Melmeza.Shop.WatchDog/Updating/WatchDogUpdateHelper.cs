using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Platform;

namespace Melmeza.Shop.WatchDog.Updating;

/// <summary>
/// Helper che aggiorna i file del WatchDog: aspetta che il WatchDog si chiuda, sposta i file del pacchetto
/// attuale nella cartella di backup, copia i file dello staging e riavvia il WatchDog. Se il WatchDog non si
/// chiude in tempo o lo staging non contiene l'eseguibile, nessun file viene modificato e il WatchDog
/// riparte sulla versione attuale.
/// </summary>
public sealed class WatchDogUpdateHelper
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly string _watchDogDir;
    private readonly string _exeName;
    private readonly IWatchDogLog _logger;
    private readonly ISystemPort _system;
    private readonly TimeSpan _exitTimeout;

    public WatchDogUpdateHelper(string watchDogDir, string exeName, IWatchDogLog logger, ISystemPort system,
        TimeSpan exitTimeout)
    {
        // The full, separator-trimmed path is used so that the executable path built from it
        // matches the path the running process reports.
        _watchDogDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(watchDogDir));
        _exeName = exeName;
        _logger = logger;
        _system = system;
        _exitTimeout = exitTimeout;
    }

    /// <summary>Esito dello swap; in caso di errore i file vengono ripristinati nei limiti del possibile
    /// (file sostituiti tornano indietro, file aggiunti dalla release nuova vengono rimossi).</summary>
    public int Run()
    {
        var staging = WatchDogLayout.StagingDir(_watchDogDir);
        var backup = WatchDogLayout.BackupDir(_watchDogDir);
        _logger.Log($"[helper] Aggiornamento del WatchDog in {_watchDogDir} da {staging}.");

        // Nothing is moved until no process runs from this folder's executable. This way a timeout
        // leaves every file as it was.
        if (!WaitForWatchDogExit())
        {
            _logger.Log("[helper] Il WatchDog non si è chiuso in tempo: aggiornamento annullato, nessun file modificato.");
            StartWatchDog();
            return 1;
        }

        // The staging folder is checked before the backup is touched. Without an executable there,
        // the swap would leave a folder that cannot start.
        if (!File.Exists(Path.Combine(staging, _exeName)))
        {
            _logger.Log("[helper] Staging non valido (" + staging + "): aggiornamento annullato.");
            StartWatchDog();
            return 1;
        }

        // The current entries are listed once, before anything moves. The names are compared
        // case-insensitively, as Windows file names are.
        var deployedEntries = new HashSet<string>(
            PackageEntries(_watchDogDir).Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);
        // Only names that actually reached the backup are restored. A failure halfway through
        // leaves the rest of the originals in place.
        var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var exitCode = 0;
        try
        {
            // The previous backup is removed first: moving onto an existing name would fail.
            if (Directory.Exists(backup))
            {
                Directory.Delete(backup, recursive: true);
            }

            Directory.CreateDirectory(backup);
            foreach (var name in deployedEntries)
            {
                Move(Path.Combine(_watchDogDir, name), Path.Combine(backup, name));
                moved.Add(name);
            }

            WatchDogLayout.CopyPackageFiles(staging, _watchDogDir);
            _logger.Log("[helper] File del WatchDog sostituiti.");
        }
        catch (Exception exception)
        {
            exitCode = 1;
            _logger.Log("[helper] Sostituzione non riuscita: " + exception.Message);
            // The rollback runs before the restart, so the restart uses whatever the rollback
            // left.
            Rollback(backup, deployedEntries, moved);
        }

        // The restart happens on success and on failure alike.
        StartWatchDog();
        return exitCode;
    }

    private bool WaitForWatchDogExit()
    {
        var exePath = Path.Combine(_watchDogDir, _exeName);
        var deadline = DateTime.UtcNow + _exitTimeout;
        while (true)
        {
            if (_system.FindByExecutablePath(exePath).Count == 0)
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            // The check repeats every 250 ms. For example, a 10 s timeout allows about 40 checks.
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>Riporta la cartella allo stato della versione attuale; se non riesce, la copia dei file
    /// precedenti resta nel backup.</summary>
    private void Rollback(string backup, IReadOnlySet<string> originals, IReadOnlySet<string> moved)
    {
        try
        {
            foreach (var entry in PackageEntries(_watchDogDir))
            {
                var name = Path.GetFileName(entry);
                // An original that was never moved is still the current version's file and stays.
                // Everything else is new or overwrites a moved name, so it is removed.
                if (originals.Contains(name) && !moved.Contains(name))
                {
                    continue;
                }

                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }

            // The moved entries come back only after the folder is cleared, because a move onto an
            // existing name fails.
            foreach (var name in moved)
            {
                Move(Path.Combine(backup, name), Path.Combine(_watchDogDir, name));
            }

            _logger.Log("[helper] File precedenti ripristinati: riparte la versione di prima.");
        }
        catch (Exception exception)
        {
            // On failure the backup is left untouched, so the previous files can still be copied
            // back by hand.
            _logger.Log($"[helper] Ripristino dei file precedenti non riuscito: {exception.Message}. Copia completa in {backup}.");
        }
    }

    private void StartWatchDog()
    {
        try
        {
            _system.StartWatchDogTask();
            _logger.Log("[helper] Attività pianificata del WatchDog avviata.");
        }
        catch (Exception exception)
        {
            _logger.Log("[helper] Avvio dell'Attività pianificata non riuscito: " + exception.Message);
            // A failure here falls back to starting the executable directly.
            StartWatchDogProcess();
        }
    }

    /// <summary>Fallback senza Attività pianificata: avvia direttamente l'eseguibile del WatchDog.</summary>
    private void StartWatchDogProcess()
    {
        var exePath = Path.Combine(_watchDogDir, _exeName);
        try
        {
            using var watchDog = _system.Start(exePath, string.Empty, _watchDogDir);
            _logger.Log($"[helper] WatchDog avviato direttamente (PID {watchDog.Id}); dal prossimo logon lo riavvia l'Attività.");
        }
        catch (Exception exception)
        {
            _logger.Log("[helper] Avvio diretto del WatchDog non riuscito: " + exception.Message + ". Il WatchDog ripartirà al prossimo logon.");
        }
    }

    /// <summary>Voci del pacchetto deployato, esclusa l'area operativa locale del WatchDog.</summary>
    private static IEnumerable<string> PackageEntries(string directory)
        => Directory.EnumerateFileSystemEntries(directory)
            .Where(entry => !WatchDogLayout.IsLocalEntry(Path.GetFileName(entry)))
            .ToList();

    /// <summary>
    /// Entries can be folders or files, and each kind needs its own move call.
    /// </summary>
    internal static void Move(string source, string target)
    {
        if (Directory.Exists(source))
        {
            Directory.Move(source, target);
        }
        else
        {
            File.Move(source, target);
        }
    }
}
