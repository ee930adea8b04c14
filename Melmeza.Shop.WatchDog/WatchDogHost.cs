/*
 * Runs the watchdog: it builds one ProcessSupervisor per configured app, each with its own
 * IntentState, AppLog and effective supervision settings, and routes pipe requests to the matching
 * one. Update checks from the timer, the pipes or a caller are serialised by one semaphore and
 * always try the watchdog first. If the watchdog has a newer verified package, a helper copy is
 * launched and shutdown is requested instead of updating apps. An app update stops its supervisor,
 * swaps files while keeping storage, then restores the earlier intent.
 */
using System.IO.Compression;
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Platform;
using Melmeza.Shop.WatchDog.Supervision;
using Melmeza.Shop.WatchDog.Updating;

namespace Melmeza.Shop.WatchDog;

/// <summary>
/// Il WatchDog in esecuzione: un supervisore per ogni app configurata (in <c>apps\{id}</c>, con lo
/// stato in <c>state\{id}</c> della cartella del WatchDog), le risposte alle richieste delle pipe e
/// gli aggiornamenti, prima del WatchDog stesso e poi delle app. Dispose ferma supervisione e
/// aggiornamenti ma lascia attive le app.
/// </summary>
public sealed class WatchDogHost : IDisposable
{
    /// <summary>
    /// Everything kept per app; Log is the same AppLog, built over the host logger for this id,
    /// that the supervisor receives.
    /// </summary>
    private sealed record Supervised(ManagedApp App, IntentState Intent, ProcessSupervisor Supervisor, IWatchDogLog Log);

    private readonly WatchDogConfig _config;
    private readonly string _baseDir;
    private readonly IWatchDogLog _logger;
    private readonly ISystemPort _system;
    private readonly TimeProvider _time;
    private readonly HttpClient _http;
    private readonly string _exeName;
    /// <summary>
    /// Filled only in the constructor, in config order. Handle looks up by Id with FirstOrDefault,
    /// so with duplicate ids only the first entry is reachable.
    /// </summary>
    private readonly List<Supervised> _apps = [];
    /// <summary>Un controllo aggiornamenti alla volta (timer, icona e pipe).</summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    /// <summary>
    /// Start replaces this with a source linked to the caller's token. StopSupervision cancels it,
    /// which ends supervision and the lock waits and downloads of checks holding that token.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private ITimer? _updateTimer;

    public WatchDogHost(WatchDogConfig config, string baseDir, IWatchDogLog logger, ISystemPort system, TimeProvider time, HttpClient http, string exeName)
    {
        _config = config;
        // Full path without a trailing separator: a trailing backslash would sit before the
        // closing quote of the helper's --target argument and escape it.
        _baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
        _logger = logger;
        _system = system;
        _time = time;
        _http = http;
        _exeName = exeName;

        // App files live under the resolved root, while state\{id} sits under the watchdog's own
        // folder, outside the app folder that Swap replaces.
        var appsDir = Path.Combine(config.ResolveRoot(_baseDir), "apps");
        var sessionStart = system.GetSessionStartUtc();
        foreach (var app in config.Apps)
        {
            // Per-app Supervision values are applied over the global settings; without them the
            // global object itself is used.
            var managed = new ManagedApp(app, Path.Combine(appsDir, app.Id),
                app.Supervision?.ApplyTo(config.Supervision) ?? config.Supervision);
            var intent = new IntentState(Path.Combine(_baseDir, "state", app.Id), sessionStart);
            var log = new AppLog(logger, app.Id);
            _apps.Add(new Supervised(managed, intent, new ProcessSupervisor(managed, intent, log, system, time), log));
        }
    }

    public IEnumerable<string> AppIds => _apps.Select(a => a.App.Id);

    /// <summary>Il WatchDog deve chiudersi (le app restano attive, salvo <see cref="ExitAsync"/> con stopApps).</summary>
    public event Action? ShutdownRequested;

    /// <summary>Avvia i supervisori (aggancio o avvio delle app) e il controllo periodico degli aggiornamenti.</summary>
    public void Start(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        foreach (var app in _apps)
            app.Supervisor.Start(_cts.Token);
        // A PollInterval of zero or less disables repetition. For example, with an interval of
        // 00:00 and a 30 s CheckOnStartupDelay, there is one check 30 s after Start and no more.
        var period = _config.Updates.PollInterval > TimeSpan.Zero ? _config.Updates.PollInterval : Timeout.InfiniteTimeSpan;
        // The callback discards the task; the semaphore inside the check makes a tick that
        // overlaps a running check wait instead of running in parallel.
        _updateTimer = _time.CreateTimer(_ => _ = CheckAllForUpdatesAsync("controllo periodico"), null,
            _config.Updates.CheckOnStartupDelay, period);
    }

    /// <summary>Richiesta sulla pipe di un'app. Risponde subito, tranne StopApp che attende l'arresto.</summary>
    public WatchDogResponse Handle(string appId, WatchDogRequest request)
    {
        // Lookup is by exact, case-sensitive Id; an unknown id gets a Fail response, not an
        // exception.
        var app = _apps.FirstOrDefault(a => a.App.Id == appId);
        if (app is null)
            return WatchDogResponse.Fail($"App sconosciuta: {appId}");

        switch (request.Type)
        {
            case WatchDogRequestType.Heartbeat:
                app.Supervisor.NotifyHeartbeat();
                return WatchDogResponse.Ok();
            case WatchDogRequestType.SetIntent:
                // A missing intent is refused before anything is logged. Otherwise the intent is
                // stored in IntentState before the supervisor is told to react.
                if (request.Intent is not { } intent)
                    return WatchDogResponse.Fail("Intent mancante");
                app.Log.Log($"Intent {intent} ({request.Reason}).");
                app.Intent.Set(intent);
                app.Supervisor.OnIntentChanged(intent);
                return WatchDogResponse.Ok();
            case WatchDogRequestType.RequestRestart:
                app.Log.Log($"Riavvio richiesto ({request.Reason}).");
                // Runs on the thread pool so the pipe gets its Ok before the restart finishes;
                // failures of that task never reach the caller.
                _ = Task.Run(() => app.Supervisor.RequestRestartAsync(request.Reason ?? "richiesta dell'app"));
                return WatchDogResponse.Ok();
            case WatchDogRequestType.RequestUpdateCheck:
                // Fire-and-forget: Ok only acknowledges the request, and the check waits its turn
                // on the update lock.
                _ = CheckAllForUpdatesAsync($"richiesta di {appId}");
                return WatchDogResponse.Ok();
            case WatchDogRequestType.GetStatus:
                return WatchDogResponse.Ok(app.Supervisor.GetStatus());
            case WatchDogRequestType.StopApp:
                // GetAwaiter().GetResult() blocks this thread and rethrows an exception from
                // StopAsync unwrapped, so the caller gets that exception instead of a Fail
                // response.
                app.Supervisor.StopAsync(request.Reason ?? "richiesta di arresto").GetAwaiter().GetResult();
                return WatchDogResponse.Ok();
            default:
                return WatchDogResponse.Fail($"Richiesta {request.Type} non ammessa sulla pipe dell'app");
        }
    }

    /// <summary>Richiesta sulla pipe del WatchDog: Shutdown (dall'installer), ping e controllo aggiornamenti.</summary>
    public WatchDogResponse HandleWatchDog(WatchDogRequest request)
    {
        switch (request.Type)
        {
            case WatchDogRequestType.Shutdown:
                // Only the event is raised; supervision is not stopped here.
                _logger.Log($"Chiusura del WatchDog richiesta ({request.Reason}): le app restano attive.");
                ShutdownRequested?.Invoke();
                return WatchDogResponse.Ok();
            // Bare Ok: on this pipe these requests only confirm that the watchdog answers.
            case WatchDogRequestType.Heartbeat or WatchDogRequestType.GetStatus:
                return WatchDogResponse.Ok();
            case WatchDogRequestType.RequestUpdateCheck:
                _ = CheckAllForUpdatesAsync("richiesta sulla pipe del WatchDog");
                return WatchDogResponse.Ok();
            default:
                return WatchDogResponse.Fail($"Richiesta {request.Type} senza app sulla pipe del WatchDog");
        }
    }

    /// <summary>Uscita dall'icona: ferma supervisione e aggiornamenti, con stopApps chiude anche le app.</summary>
    public async Task ExitAsync(bool stopApps, string reason)
    {
        _logger.Log(stopApps ? $"Chiusura del WatchDog e delle app ({reason})." : $"Chiusura del solo WatchDog ({reason}): le app restano aperte.");
        // Timer, token and supervisors are shut down first. With stopApps, every app's StopAsync
        // then runs in parallel, and all of them are awaited before ShutdownRequested fires.
        StopSupervision();
        if (stopApps)
            await Task.WhenAll(_apps.Select(a => a.Supervisor.StopAsync("chiusura del WatchDog"))).ConfigureAwait(false);
        ShutdownRequested?.Invoke();
    }

    /// <summary>
    /// Aggiornamenti: prima il WatchDog (se c'è una versione nuova si aggiorna e chiude), poi ogni app.
    /// Gli errori finiscono solo nel log.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAllForUpdatesAsync(string reason)
    {
        // If the wait is cancelled it throws before the try, so Release is correctly skipped for a
        // lock that was never taken.
        var ct = _cts.Token;
        await _updateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _logger.Log($"Controllo aggiornamenti ({reason}).");
            try
            {
                // True means the helper was launched and shutdown requested, so apps are left
                // alone. A thrown error is logged and falls through to the app updates.
                if (await UpdateWatchDogAsync(ct).ConfigureAwait(false))
                    return new UpdateCheckResult(true, []);
            }
            catch (Exception ex)
            {
                _logger.Log($"Aggiornamento del WatchDog non riuscito: {ex.Message}");
            }

            var updated = new List<string>();
            // Apps update one after another in config order. A failure is logged to that app's log
            // and the loop continues; the result lists display names, not ids.
            foreach (var app in _apps)
            {
                try
                {
                    if (await UpdateAppAsync(app, ct).ConfigureAwait(false))
                        updated.Add(app.App.Name);
                }
                catch (Exception ex)
                {
                    app.Log.Log($"Aggiornamento non riuscito: {ex.Message}");
                }
            }
            return new UpdateCheckResult(false, updated);
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>Manifest e versione più recente di quella installata, o null.</summary>
    private async Task<(string ZipUrl, VersionManifest Manifest)?> NewerPackageAsync(string? versionUrl, string? zipUrl, string exePath, IWatchDogLog log, CancellationToken ct)
    {
        // If either URL resolves to null, the component has no update source and returns without
        // logging.
        versionUrl = _config.ResolveUrl(versionUrl);
        zipUrl = _config.ResolveUrl(zipUrl);
        if (versionUrl is null || zipUrl is null)
            return null;
        if (!PackageIntegrity.IsAllowedUrl(versionUrl) || !PackageIntegrity.IsAllowedUrl(zipUrl))
        {
            log.Log($"Aggiornamento rifiutato: URL non sicuri ({versionUrl}, {zipUrl}). È ammesso solo HTTPS (HTTP solo su localhost).");
            return null;
        }
        var manifest = await VersionManifest.FetchAsync(_http, versionUrl, log, ct).ConfigureAwait(false);
        // A manifest that was not fetched or has no Version ends the check; its Sha256 is checked
        // later, by the downloader.
        if (manifest?.Version is null)
            return null;
        var current = _system.GetFileVersion(exePath);
        if (current is not null && manifest.Version <= current)
            return null;
        log.Log($"Nuova versione {manifest.Version} (installata {current?.ToString() ?? "nessuna"}).");
        return (zipUrl, manifest);
    }

    private async Task<bool> UpdateWatchDogAsync(CancellationToken ct)
    {
        // Without a WatchDog section the watchdog never updates itself.
        var section = _config.WatchDog;
        if (section is null)
            return false;
        var package = await NewerPackageAsync(section.VersionUrl, section.ZipUrl, Path.Combine(_baseDir, _exeName), _logger, ct).ConfigureAwait(false);
        if (package is not { } p)
            return false;

        var zip = Path.Combine(WatchDogLayout.DownloadDir(_baseDir), "watchdog.zip");
        if (!await StageAsync(p, zip, WatchDogLayout.StagingDir(_baseDir), _exeName, _logger, ct).ConfigureAwait(false))
            return false;

        // L'helper gira da una copia dei file attuali, così quelli della cartella si possono sostituire.
        var helper = WatchDogLayout.HelperDir(_baseDir);
        // The helper folder is wiped and refilled from the running installation, so no files from
        // an earlier helper copy remain.
        if (Directory.Exists(helper))
            Directory.Delete(helper, true);
        WatchDogLayout.CopyPackageFiles(_baseDir, helper);
        // The returned handle is disposed at once; the host does not wait for the helper.
        using (_system.Start(Path.Combine(helper, _exeName), $"--apply-update --target \"{_baseDir}\"", helper)) { }
        _logger.Log($"WatchDog {p.Manifest.Version} pronto: parte l'helper di aggiornamento e il WatchDog si chiude.");
        // Raised while still holding the update lock; the caller then gets WatchDogUpdating =
        // true.
        ShutdownRequested?.Invoke();
        return true;
    }

    private async Task<bool> UpdateAppAsync(Supervised app, CancellationToken ct)
    {
        var package = await NewerPackageAsync(app.App.Config.VersionUrl, app.App.Config.ZipUrl, app.App.ExePath, app.Log, ct).ConfigureAwait(false);
        if (package is not { } p)
            return false;

        // Each app has its own work folder under the download directory, holding update.zip,
        // staging and previous.
        var work = Path.Combine(WatchDogLayout.DownloadDir(_baseDir), app.App.Id);
        var staging = Path.Combine(work, "staging");
        if (!await StageAsync(p, Path.Combine(work, "update.zip"), staging, app.App.Config.Exe, app.Log, ct).ConfigureAwait(false))
            return false;

        // L'intento dell'app torna com'era: un'app chiusa di proposito resta chiusa.
        var intent = app.Intent.Current;
        // The finally below runs even when Swap throws, and StartNow is called only when the saved
        // intent is Normal.
        app.Intent.Set(Intent.Updating);
        await app.Supervisor.StopAsync($"aggiornamento alla versione {p.Manifest.Version}").ConfigureAwait(false);
        try
        {
            Swap(app, staging, Path.Combine(work, "previous"));
            // Written after the swap because the package's own appsettings.Production.json
            // replaces the old one. SetCloudUrl returns false when the file is missing or already
            // holds the URL, and then nothing is logged.
            if (!string.IsNullOrWhiteSpace(_config.CloudUrl) && AppPackage.SetCloudUrl(app.App.Directory, _config.CloudUrl))
                app.Log.Log($"Cloud impostato a {_config.CloudUrl} in {AppPackage.ProductionSettings}.");
            app.Log.Log($"Aggiornata alla versione {p.Manifest.Version}.");
            return true;
        }
        finally
        {
            app.Intent.Set(intent);
            if (intent == Intent.Normal)
                app.Supervisor.StartNow("dopo l'aggiornamento");
        }
    }

    /// <summary>
    /// Sostituisce i file dell'app con quelli nuovi lasciando al suo posto la sua <c>storage</c>
    /// (del pacchetto entrano solo i file che lì mancano); se una voce non si sposta, tornano i file
    /// di prima.
    /// </summary>
    private static void Swap(Supervised app, string staging, string previous)
    {
        var appDir = app.App.Directory;
        // Package storage is only seed content: CopyMissing adds files the app lacks without
        // overwriting, and the folder is then removed from staging so the moves below never place
        // a second storage entry.
        var packageStorage = Path.Combine(staging, "storage");
        if (Directory.Exists(packageStorage))
        {
            CopyMissing(packageStorage, Path.Combine(appDir, "storage"));
            Directory.Delete(packageStorage, true);
        }
        // Emptied every time, so previous holds only the version replaced by this update.
        if (Directory.Exists(previous))
            Directory.Delete(previous, true);
        Directory.CreateDirectory(previous);

        var moved = new List<string>();
        var added = new List<string>();
        try
        {
            // ToList is called before moving because the loops change the folders being listed.
            // Storage is skipped, so the app's data never moves.
            foreach (var entry in Directory.EnumerateFileSystemEntries(appDir).Select(e => Path.GetFileName(e)).Where(n => n != "storage").ToList())
            {
                WatchDogUpdateHelper.Move(Path.Combine(appDir, entry), Path.Combine(previous, entry));
                moved.Add(entry);
            }
            // Every old entry goes out before any new one comes in; the moved and added lists
            // record exactly what the rollback must undo.
            foreach (var entry in Directory.EnumerateFileSystemEntries(staging).Select(e => Path.GetFileName(e)).ToList())
            {
                WatchDogUpdateHelper.Move(Path.Combine(staging, entry), Path.Combine(appDir, entry));
                added.Add(entry);
            }
        }
        catch (Exception ex)
        {
            app.Log.Log($"Sostituzione dei file non riuscita ({ex.Message}): ripristino la versione precedente.");
            // The rollback deletes what was added, then moves back what was moved. Rethrowing lets
            // UpdateAppAsync's finally restore the intent and the caller log the failure.
            foreach (var entry in added.Select(n => Path.Combine(appDir, n)))
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
            foreach (var entry in moved)
                WatchDogUpdateHelper.Move(Path.Combine(previous, entry), Path.Combine(appDir, entry));
            throw;
        }
    }

    private static void CopyMissing(string source, string target)
    {
        // Recursive, and existing files always win. For example, if the package has a.txt and
        // sub\b.txt and the app already has a.txt, only sub\b.txt is copied, creating sub.
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var destination = Path.Combine(target, Path.GetFileName(file));
            if (!File.Exists(destination))
                File.Copy(file, destination);
        }
        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyMissing(dir, Path.Combine(target, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Scarica il pacchetto verificandone l'SHA-256, lo estrae in <paramref name="staging"/> e
    /// controlla che contenga l'eseguibile al primo livello.
    /// </summary>
    private async Task<bool> StageAsync((string ZipUrl, VersionManifest Manifest) package, string zip, string staging, string exe, IWatchDogLog log, CancellationToken ct)
    {
        // A failed or mismatched download returns false before anything is extracted, so an
        // existing staging folder is left untouched.
        if (!await new PackageDownloader(log, _http).DownloadVerifiedAsync(package.ZipUrl, package.Manifest.Sha256, zip, ct).ConfigureAwait(false))
            return false;
        // Staging is recreated so that files from an earlier extraction cannot mix with the new
        // package.
        if (Directory.Exists(staging))
            Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(zip, staging);
        // The zip is deleted only after a successful extraction; if extraction throws, the zip
        // stays and the exception reaches the caller's catch.
        File.Delete(zip);
        // Only the top level is checked, so an archive that wraps everything in a folder is
        // refused.
        if (File.Exists(Path.Combine(staging, exe)))
            return true;
        log.Log($"Pacchetto rifiutato: non contiene {exe}.");
        return false;
    }

    private void StopSupervision()
    {
        // Order: the timer first so no new tick starts, then the token is cancelled, then every
        // supervisor is disposed.
        _updateTimer?.Dispose();
        _cts.Cancel();
        foreach (var app in _apps)
            app.Supervisor.Dispose();
    }

    public void Dispose()
    {
        StopSupervision();
        // Only Dispose releases the token source; ExitAsync stops supervision but leaves the
        // source undisposed.
        _cts.Dispose();
    }
}
