using System.Text.Json;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Platform;
using Melmeza.Shop.WatchDog.Updating;

namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>
/// Installazione delle app sul PC, in due passi: <see cref="ReadChoicesAsync"/>
/// legge il catalogo e lo stato presente per mostrare le scelte, <see cref="InstallAsync"/>
/// applica la selezione.
/// </summary>
public sealed class Installer
{
    /// <summary>
    /// Property names in the catalog are matched case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly InstallerOptions _options;
    private readonly IWatchDogLog _logger;
    private readonly ISystemPort _system;
    private readonly IWatchDogControl _watchDog;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public Installer(
        InstallerOptions options,
        IWatchDogLog logger,
        ISystemPort system,
        IWatchDogControl watchDog,
        HttpClient http,
        TimeProvider time)
    {
        _options = options;
        _logger = logger;
        _system = system;
        _watchDog = watchDog;
        _http = http;
        _time = time;
    }

    /// <summary>
    /// The root is made absolute so that paths in messages and comparisons do not depend on the
    /// current directory.
    /// </summary>
    private string Root => Path.GetFullPath(_options.Root);
    private string WatchDogDir => Path.Combine(Root, "watchdog");
    private string AppsDir => Path.Combine(Root, "apps");
    private string ConfigPath => Path.Combine(WatchDogDir, "watchdog.json");

    /// <summary>Scelte disponibili: catalogo corrente e app già installate (anche fuori dal catalogo).</summary>
    public async Task<InstallChoices> ReadChoicesAsync(CancellationToken ct = default)
    {
        var outcome = new InstallOutcome { RootDirectory = Root };
        var config = LoadOrCreateConfig(outcome);
        if (config is null)
            return new InstallChoices([], outcome.Error, false);
        if (await FetchCatalogAsync(config, outcome, ct).ConfigureAwait(false) is not { } catalog)
            return new InstallChoices([], outcome.Error, false);

        AppConfig? Installed(string id) =>
            config.Apps.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

        var fromCatalog = catalog.Apps.Select(a =>
            new AppChoice(a.Id, DisplayName(a.Name, a.Id), AppSelection.GroupOf(Installed(a.Id), a), Installed(a.Id) is not null));
        // Installed apps that are no longer in the catalog are still offered, always as installed,
        // with no catalog entry to group them by.
        var notInCatalog = config.Apps
            .Where(a => catalog.Apps.All(c => !string.Equals(c.Id, a.Id, StringComparison.OrdinalIgnoreCase)))
            .Select(a => new AppChoice(a.Id, DisplayName(a.Name, a.Id), AppSelection.GroupOf(a, null), true));
        return new InstallChoices(fromCatalog.Concat(notInCatalog).ToList(), null, config.Tray.RequiresExitPassword);
    }

    /// <summary>
    /// Applica le app scelte: le sconosciute vengono installate dal catalogo, quelle
    /// installate e non più scelte vengono rimosse (archiviate), gli esclusivi
    /// rispettano le regole di gruppo. Senza modifiche salva solo l'eventuale password.
    /// <paramref name="settings"/> porta la password per chiudere il WatchDog.
    /// </summary>
    public async Task<InstallOutcome> InstallAsync(
        IEnumerable<string>? appIds, InstallSettings? settings = null, CancellationToken ct = default)
    {
        settings ??= InstallSettings.None;
        var outcome = new InstallOutcome { RootDirectory = Root };
        var config = LoadOrCreateConfig(outcome);
        if (config is null)
            return outcome;
        var passwordChanged = ApplyExitPassword(config, settings.ExitPassword, outcome);
        // This is read before the catalog fetch and before any change. Apps that are configured
        // but have no logon task, as after Uninstall, force a full pass even when the selection is
        // unchanged.
        var reactivate = config.Apps.Count > 0 && !IsWatchDogTaskRegistered();

        if (await FetchCatalogAsync(config, outcome, ct).ConfigureAwait(false) is not { } catalog)
            return outcome;
        var selected = AppSelection.Validate(appIds, catalog, config.Apps, out var error);
        if (selected is null)
            return outcome.Fail(error!);

        var toRemove = config.Apps
            .Where(a => !selected.Contains(a.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        // Every selected id that is not installed must be in the catalog, or First throws. All id
        // comparisons ignore case.
        var toAdd = selected
            .Where(id => config.Apps.All(a => !string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)))
            .Select(id => catalog.Apps.First(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // When reactivating, no "unchanged" entries are recorded here. ReactivateApps writes a
        // "reactivated" entry for every configured app instead.
        if (!reactivate)
            foreach (var app in config.Apps.Except(toRemove))
                outcome.Add(app.Id, AppChange.Unchanged, DescribeInstalled(app) + ", non modificata");

        // The catalog has already been fetched here, but nothing is written except the exit
        // password, and only if it changed.
        if (toRemove.Count == 0 && toAdd.Count == 0 && !reactivate)
        {
            _logger.Log("Le app selezionate sono già quelle installate: nessuna modifica alle app.");
            if (passwordChanged)
                SaveConfig(config);
            return outcome;
        }
        _logger.Log($"Installazione in {Root}: aggiungo [{string.Join(", ", toAdd.Select(a => a.Id))}], " +
                    $"rimuovo [{string.Join(", ", toRemove.Select(a => a.Id))}].");

        var added = new List<AppConfig>();
        foreach (var entry in toAdd)
        {
            settings.DeviceCodes.TryGetValue(entry.Id, out var deviceCode);
            if (await InstallAppAsync(entry, config, deviceCode?.Trim(), outcome, ct).ConfigureAwait(false) is { } installed)
                added.Add(installed);
        }

        // Removals are decided only after the installs. An exclusive replacement that failed must
        // not take its predecessor with it.
        var effectiveRemove = ChooseRemovals(toRemove, toAdd, added, config, catalog, outcome);
        // Nothing was installed, removed or reactivated. A PC with no apps gets neither a
        // configuration file nor a logon task, and a password change alone is still saved.
        if (added.Count == 0 && effectiveRemove.Count == 0 && !reactivate)
        {
            if (config.Apps.Count == 0)
                return outcome.Fail("Nessuna app installata: configurazione e Attività pianificata non create.");
            _logger.Log("Nessuna modifica applicata alle app: l'installazione esistente resta com'è.");
            if (passwordChanged)
                SaveConfig(config);
            return outcome;
        }

        // Only the apps being removed are stopped through the WatchDog. The WatchDog itself is
        // shut down because CopyWatchDogFiles below may overwrite its files.
        if (!StopRunningWatchDog(effectiveRemove))
            outcome.Problems.Add("Il WatchDog in esecuzione non si è chiuso: riavvia il PC per applicare le modifiche.");
        foreach (var app in effectiveRemove)
            RemoveApp(app, config, outcome);
        // This runs after the removals and before the new apps are appended. Removed apps are not
        // reactivated, and new apps, which already got a shortcut in Deploy, are not touched.
        if (reactivate)
            ReactivateApps(config, outcome);
        foreach (var app in added)
        {
            // New apps join the configuration only now. Until here config.Apps is the pre-install
            // set that ChooseRemovals counts from.
            config.Apps.Add(app);
            ResetIntent(app.Id);
        }

        // Il prerequisito vale comunque, anche quando le modifiche sono solo a livello
        // di WatchDog (riattivazione e ricreazione della registrazione di logon).
        EnsureWebView2(config, outcome);
        CopyWatchDogFiles(outcome);
        if (catalog.WatchDog is { } remote)
            config.WatchDog = remote;
        // The configuration is saved before the task is registered and started, so the WatchDog
        // starts with the final app list.
        SaveConfig(config);
        RegisterAndStartWatchDog(outcome);
        return outcome;
    }

    /// <summary>
    /// Disinstallazione dell'esercizio: ferma le app, rimuove l'Attività pianificata e i
    /// collegamenti sul desktop, lasciando cartelle, configurazione e dati al loro posto.
    /// Il comando di riattivazione, con le stesse app, è nel messaggio.
    /// </summary>
    public InstallOutcome Uninstall()
    {
        var outcome = new InstallOutcome { RootDirectory = Root };
        if (!File.Exists(ConfigPath))
            return outcome.Fail($"Nessuna installazione in {Root}: niente da disinstallare.");
        var config = LoadConfig(outcome);
        if (config is null)
            return outcome;
        _logger.Log($"Disinstallazione da {Root} di [{string.Join(", ", config.Apps.Select(a => a.Id))}].");
        // Apps are stopped through the WatchDog before the task is removed. An app it does not
        // confirm is still closed by StopUnsupervised in the loop below.
        var stopped = StopRunningWatchDog(config.Apps);
        try
        {
            _system.UnregisterWatchDogTask();
            _logger.Log("Attività pianificata rimossa.");
        }
        catch (Exception ex)
        {
            _logger.Log($"Rimozione dell'Attività pianificata non riuscita: {ex.Message}");
            outcome.Problems.Add($"Attività pianificata non rimossa, il WatchDog ripartirà al prossimo logon: {ex.Message}");
        }

        // This is reported only if the WatchDog is still up after the unregistration attempt.
        if (!stopped && _watchDog.IsRunning)
            outcome.Problems.Add("Il WatchDog in esecuzione non si è chiuso: riavvia il PC per fermarlo.");

        foreach (var app in config.Apps)
        {
            var appDir = Path.Combine(AppsDir, app.Id);
            try
            {
                // The supervisor may already be gone, so leftover processes are found by
                // executable path instead.
                StopUnsupervised(app, Path.Combine(appDir, app.Exe));
                ResetIntent(app.Id);
                _system.DeletePublicDesktopShortcut(ShortcutName(app.Name, app.Id));
                _logger.Log($"[{app.Id}] Disinstallata: cartella e dati restano in {appDir}.");
                outcome.Add(app.Id, AppChange.Uninstalled, $"fermata e collegamento rimosso; cartella e dati restano in {appDir}");
            }
            catch (Exception ex)
            {
                _logger.Log($"[{app.Id}] Disinstallazione non riuscita: {ex.Message}");
                outcome.Add(app.Id, AppChange.Failed, $"disinstallazione non riuscita: {ex.Message}");
            }
        }

        outcome.Message = $"Cartelle, configurazione e dati restano in {Root}: nulla è stato cancellato. " +
                          $"Per riattivare: --install --apps {string.Join(",", config.Apps.Select(a => a.Id))}";
        return outcome;
    }

    /// <summary>
    /// Riattiva le app installate quando manca l'Attività pianificata (ad esempio dopo una
    /// disinstallazione): azzera lo stato, ricrea il collegamento e sostituisce l'esito
    /// "non modificata". Un'app senza eseguibile va ripristinata con <c>--reset</c>.
    /// </summary>
    private void ReactivateApps(WatchDogConfig config, InstallOutcome outcome)
    {
        foreach (var app in config.Apps)
        {
            // An "unchanged" entry can still exist here, added by ChooseRemovals for a removal
            // that was held back. Its detail is carried into the reactivation message.
            var unchanged = outcome.Apps.FirstOrDefault(a =>
                a.Id == app.Id && a.Change == AppChange.Unchanged);
            if (unchanged is not null)
                outcome.Apps.Remove(unchanged);
            var exePath = Path.Combine(AppsDir, app.Id, app.Exe);
            // The state is reset even for an app whose executable is missing, so a later --reset
            // starts from a clean state.
            ResetIntent(app.Id);
            if (!File.Exists(exePath))
            {
                _logger.Log($"[{app.Id}] Non riattivata: {exePath} assente.");
                outcome.Add(app.Id, AppChange.Failed, $"non riattivata: {exePath} assente, ripristinala con --reset {app.Id}");
                continue;
            }
            CreateShortcut(app, exePath, outcome);
            _logger.Log($"[{app.Id}] Riattivata.");
            outcome.Add(app.Id, AppChange.Reactivated, $"riattivata dopo la disinstallazione{(unchanged is null ? "" : $" ({unchanged.Detail})")}");
        }
    }

    /// <summary>Se c'è almeno un'app, la registrazione di logon serve: senza, il PC resta senza supervisore.</summary>
    private bool IsWatchDogTaskRegistered()
    {
        try { return _system.IsWatchDogTaskRegistered(); }
        catch (Exception ex)
        {
            _logger.Log($"Verifica dell'Attività pianificata non riuscita: {ex.Message}");
            // If the check fails, the task counts as registered. An unreadable state therefore
            // never triggers a reactivation.
            return true;
        }
    }

    /// <summary>Configurazione esistente o nuova, con il CloudUrl impostato.</summary>
    private WatchDogConfig? LoadOrCreateConfig(InstallOutcome outcome)
    {
        var config = File.Exists(ConfigPath) ? LoadConfig(outcome) : new WatchDogConfig();
        if (config is not null)
            config.CloudUrl = _options.CloudUrl ?? config.CloudUrl ?? InstallerOptions.DefaultCloudUrl;
        return config;
    }

    private WatchDogConfig? LoadConfig(InstallOutcome outcome)
    {
        try
        {
            return ConfigLoader.Load(ConfigPath);
        }
        catch (Exception ex)
        {
            outcome.Fail($"Configurazione esistente non leggibile ({ConfigPath}): {ex.Message}");
            return null;
        }
    }

    private async Task<Catalog?> FetchCatalogAsync(WatchDogConfig config, InstallOutcome outcome, CancellationToken ct)
    {
        var url = config.ResolveUrl(Catalog.RelativeUrl);
        // The catalog URL is checked before any request is made.
        if (!PackageIntegrity.IsAllowedUrl(url))
        {
            outcome.Fail($"Cloud non sicuro: {url}. È ammesso solo HTTPS (HTTP solo su localhost).");
            return null;
        }
        try
        {
            var json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
            var catalog = JsonSerializer.Deserialize<Catalog>(json, JsonOptions);
            // A catalog with no apps is treated as a failure, so the selection is never validated
            // against an empty list.
            if (catalog is null || catalog.Apps.Count == 0)
            {
                outcome.Fail($"Catalogo vuoto o non valido: {url}");
                return null;
            }
            return catalog;
        }
        catch (Exception ex)
        {
            outcome.Fail($"Catalogo non disponibile ({url}): {ex.Message}");
            return null;
        }
    }

    private bool StopRunningWatchDog(IReadOnlyList<AppConfig> appsToStop)
    {
        if (!_watchDog.IsRunning)
            return true;
        // 1) Fermo prima le app, così il WatchDog non rilancia nulla mentre scambio le
        //    cartelle. 2) Poi il WatchDog stesso, i cui file vanno eventualmente sostituiti.
        foreach (var app in appsToStop)
            if (_watchDog.StopApp(app.Id))
                _logger.Log($"[{app.Id}] Fermata tramite il WatchDog.");
            else
                _logger.Log($"[{app.Id}] Il WatchDog non ha confermato l'arresto dell'app.");
        _logger.Log("Chiusura del WatchDog in esecuzione (le app restano attive).");
        if (_watchDog.Shutdown())
            return true;
        _logger.Log("Il WatchDog in esecuzione non si è chiuso entro il tempo previsto.");
        return false;
    }

    /// <summary>
    /// Le app rimosse per far posto a un esclusivo vanno rimosse davvero solo se
    /// l'esclusivo è stato installato; altrimenti restano e si dice perché. Se nessuna
    /// app resterebbe installata, non se ne rimuove nessuna.
    /// </summary>
    private List<AppConfig> ChooseRemovals(
        List<AppConfig> toRemove, List<CatalogApp> toAdd, List<AppConfig> added, WatchDogConfig config,
        Catalog catalog, InstallOutcome outcome)
    {
        // Gruppi esclusivi delle app che non si sono installate.
        var installedGroups = toAdd
            .Where(entry => added.All(a => a.Id != entry.Id) && !string.IsNullOrWhiteSpace(entry.ExclusiveGroup))
            .Select(entry => entry.ExclusiveGroup!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var effective = new List<AppConfig>();
        foreach (var app in toRemove)
        {
            // An installed entry may carry no group of its own, so the catalog entry's group is
            // the fallback. An app missing from both is always removed.
            var group = app.ExclusiveGroup ?? catalog.Apps
                .FirstOrDefault(c => string.Equals(c.Id, app.Id, StringComparison.OrdinalIgnoreCase))?.ExclusiveGroup;
            if (group is not null && installedGroups.Contains(group))
                outcome.Add(app.Id, AppChange.Unchanged,
                    "non rimossa: l'app che doveva sostituirla non è stata installata");
            else
                effective.Add(app);
        }
        // config.Apps does not yet hold the new apps, so this counts what would be left: installed
        // minus removed plus added. With 2 installed, 2 to remove and 0 added, the result is 0, so
        // nothing is removed. With 1 added, the result is 1 and the removals go ahead.
        if (effective.Count > 0 && config.Apps.Count - effective.Count + added.Count == 0)
        {
            foreach (var app in effective)
                outcome.Add(app.Id, AppChange.Unchanged,
                    "non rimossa: nessuna delle app selezionate è stata installata");
            effective.Clear();
        }
        return effective;
    }

    /// <summary>
    /// Rimozione di un'app: la ferma, archivia la cartella, la toglie dalla configurazione
    /// e cancella il collegamento. La cartella è spostata, non cancellata.
    /// </summary>
    private void RemoveApp(AppConfig app, WatchDogConfig config, InstallOutcome outcome)
    {
        var appDir = Path.Combine(AppsDir, app.Id);
        try
        {
            StopUnsupervised(app, Path.Combine(appDir, app.Exe));
            // If the move throws, the app is not taken out of the configuration and stays
            // installed. Only its supervisor state is reset in the catch.
            var archived = Directory.Exists(appDir) ? Archive(appDir, app.Id) : null;
            config.Apps.Remove(app);
            ResetIntent(app.Id);
            _system.DeletePublicDesktopShortcut(ShortcutName(app.Name, app.Id));
            _logger.Log($"[{app.Id}] Rimossa{(archived is not null ? ", cartella archiviata in " + archived : "")}.");
            outcome.Add(app.Id, AppChange.Removed, archived is not null ? $"cartella archiviata in {archived}" : "cartella non presente");
        }
        catch (Exception ex)
        {
            // The supervisor state is reset even when the removal fails, so the app restarts from
            // its normal starting point.
            ResetIntent(app.Id);
            _logger.Log($"[{app.Id}] Rimozione non riuscita: {ex.Message}");
            outcome.Add(app.Id, AppChange.Failed, $"rimozione non riuscita, l'app resta installata: {ex.Message}");
        }
    }

    /// <summary>App rimasta senza supervisore: non c'è un Job a contenerla.</summary>
    private void StopUnsupervised(AppConfig app, string exePath)
    {
        foreach (var process in _system.FindByExecutablePath(exePath))
            using (process)
            {
                _logger.Log($"[{app.Id}] Chiusura dell'app ancora in esecuzione (PID {process.Id}).");
                // Each matching process gets up to 10 seconds to stop and is disposed afterwards.
                process.Stop(TimeSpan.FromSeconds(10));
            }
    }

    /// <summary>
    /// Scarica, verifica (SHA-256 dal manifest del cloud) e installa una app.
    /// <paramref name="deviceCode"/> viene scritto sul data path dell'app appena
    /// installata: l'app lo legge da lì, senza chiederlo all'utente.
    /// </summary>
    private async Task<AppConfig?> InstallAppAsync(
        CatalogApp entry, WatchDogConfig config, string? deviceCode, InstallOutcome outcome, CancellationToken ct)
    {
        var appConfig = entry.ToAppConfig();
        var log = new AppLog(_logger, entry.Id);
        var verified = await DownloadPackageAsync(appConfig, config, log, outcome, ct).ConfigureAwait(false);
        if (verified is null)
            return null;

        var appDir = Path.Combine(AppsDir, entry.Id);
        try
        {
            // ExtractToDirectory without overwrite throws when a file already exists, so an
            // existing folder is moved aside first.
            if (Directory.Exists(appDir))
                log.Log($"Cartella già presente, archiviata in {Archive(appDir, entry.Id)}.");
            Deploy(appConfig, verified, appDir, config.CloudUrl, outcome);
            var deviceWritten = WriteDeviceCode(appDir, entry.Id, deviceCode, outcome);
            log.Log($"Installata la versione {verified.Version} in {appDir}.");
            outcome.Add(entry.Id, AppChange.Installed,
                $"versione {verified.Version} in {appDir}" + (deviceWritten ? $", codice {deviceCode}" : ""));
            return appConfig;
        }
        catch (Exception ex)
        {
            log.Log($"Installazione non riuscita: {ex.Message}");
            outcome.Add(entry.Id, AppChange.Failed, $"installazione non riuscita: {ex.Message}");
            return null;
        }
        finally
        {
            // The downloaded zip is a working file and is deleted whether the deploy succeeded or
            // not.
            verified.Delete();
        }
    }

    /// <summary>
    /// Porta una app allo stato originale dell'installazione: riscarica (sempre
    /// verificato), ferma l'app, archivia la cartella ed esegue un'installazione pulita.
    /// </summary>
    /// <param name="confirm">Conferma dell'utente sull'app da riportare allo stato iniziale.</param>
    public async Task<InstallOutcome> ResetAsync(string appId, Func<AppConfig, bool> confirm, CancellationToken ct = default)
    {
        var outcome = new InstallOutcome { RootDirectory = Root };
        if (!File.Exists(ConfigPath))
            return outcome.Fail($"Nessuna installazione in {Root}: impossibile ripristinare '{appId}'.");
        var config = LoadConfig(outcome);
        if (config is null)
            return outcome;
        var app = config.Apps.FirstOrDefault(a => string.Equals(a.Id, appId, StringComparison.OrdinalIgnoreCase));
        if (app is null)
            return outcome.Fail($"L'app '{appId}' non è installata su questo PC " +
                                $"(installate: {string.Join(", ", config.Apps.Select(a => a.Id))}).");
        if (!confirm(app))
            return outcome.Fail($"Ripristino di {app.Name} annullato: nessuna modifica.");

        var log = new AppLog(_logger, app.Id);
        log.Log("Ripristino allo stato iniziale richiesto.");
        var verified = await DownloadPackageAsync(app, config, log, outcome, ct).ConfigureAwait(false);
        if (verified is null)
            return outcome;

        var appDir = Path.Combine(AppsDir, app.Id);
        string? archived = null;
        try
        {
            // The WatchDog is stopped first so it cannot relaunch the app while its folder is
            // swapped.
            if (!StopRunningWatchDog([app]))
                outcome.Problems.Add($"Il WatchDog in esecuzione non si è chiuso: {app.Name} ripartirà solo al riavvio del PC.");
            StopUnsupervised(app, Path.Combine(appDir, app.Exe));
            if (Directory.Exists(appDir))
                archived = Archive(appDir, app.Id);
            Deploy(app, verified, appDir, config.CloudUrl, outcome);
            var detail = $"versione {verified.Version} in {appDir}" + (archived is not null ? $", cartella precedente archiviata in {archived}" : "");
            log.Log($"Ripristinata: {detail}.");
            outcome.Add(app.Id, AppChange.Reset, detail);
        }
        catch (Exception ex)
        {
            var problem = $"ripristino non riuscito: {ex.Message}";
            // The previous folder is put back only if it was actually moved. A failure before
            // archiving leaves it in place.
            if (archived is not null)
                problem += "; " + RestoreArchived(app.Id, appDir, archived);
            log.Log(problem);
            outcome.Add(app.Id, AppChange.Failed, problem);
        }
        finally
        {
            verified.Delete();
            // La cartella è stata sostituita: il supervisore riparte dal via normale.
            ResetIntent(app.Id);
        }
        // The WatchDog was shut down above, so the task is registered and started again whatever
        // the outcome.
        EnsureWebView2(config, outcome);
        RegisterAndStartWatchDog(outcome);
        return outcome;
    }

    /// <summary>
    /// Se la cartella pulita non si è potuta allestire, si rimette al suo posto quella
    /// precedente: l'app resta come prima anziché senza file.
    /// </summary>
    private string RestoreArchived(string appId, string appDir, string archived)
    {
        try
        {
            // Directory.Move fails if the destination exists, so a partial extraction is archived
            // out of the way first.
            var partial = Directory.Exists(appDir) ? Archive(appDir, appId) : null;
            Directory.Move(archived, appDir);
            return "cartella precedente ripristinata" +
                   (partial is not null ? $" (estrazione parziale archiviata in {partial})" : "");
        }
        catch (Exception ex)
        {
            return $"cartella precedente rimasta in {archived}: {ex.Message}";
        }
    }

    private sealed record VerifiedPackage(string ZipPath, Version? Version)
    {
        public void Delete()
        {
            try { File.Delete(ZipPath); }
            catch { /* file di lavoro già rimosso o non cancellabile */ }
        }
    }

    /// <summary>
    /// Manifest di versione e pacchetto dagli URL della configurazione, con verifica
    /// SHA-256. Null se il pacchetto non è sicuro (URL, hash mancante o non
    /// corrispondente, eseguibile assente); l'esito dice perché.
    /// </summary>
    private async Task<VerifiedPackage?> DownloadPackageAsync(
        AppConfig app, WatchDogConfig config, IWatchDogLog log, InstallOutcome outcome, CancellationToken ct)
    {
        var versionUrl = config.ResolveUrl(app.VersionUrl);
        var zipUrl = config.ResolveUrl(app.ZipUrl);
        // Both URLs are checked before any download, so a rejected package leaves nothing on disk.
        if (!PackageIntegrity.IsAllowedUrl(versionUrl) || !PackageIntegrity.IsAllowedUrl(zipUrl))
        {
            log.Log($"Pacchetto rifiutato: URL mancanti o non sicuri ({versionUrl}, {zipUrl}).");
            outcome.Add(app.Id, AppChange.Failed, "URL del pacchetto mancanti o non sicuri (ammesso solo HTTPS)");
            return null;
        }
        var manifest = await VersionManifest.FetchAsync(_http, versionUrl, log, ct).ConfigureAwait(false);
        if (manifest is null)
        {
            outcome.Add(app.Id, AppChange.Failed, "manifest di versione non disponibile");
            return null;
        }

        // Each app has its own download path, so parallel or leftover downloads of different apps
        // do not collide.
        var zipPath = Path.Combine(WatchDogDir, "download", app.Id, "install.zip");
        var downloader = new PackageDownloader(log, _http);
        if (!await downloader.DownloadVerifiedAsync(zipUrl, manifest.Sha256, zipPath, ct).ConfigureAwait(false))
        {
            outcome.Add(app.Id, AppChange.Failed, "pacchetto rifiutato: SHA-256 mancante o non corrispondente, oppure download non riuscito");
            return null;
        }

        // The record is created before the exe check so that both rejection paths below delete the
        // zip.
        var verified = new VerifiedPackage(zipPath, manifest.Version);
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            // I separatori dei percorsi nello zip possono essere '/' o '\\': si normalizza entrambi i lati.
            var hasExe = archive.Entries.Any(entry =>
                string.Equals(entry.FullName.Replace('\\', '/'), app.Exe.Replace('\\', '/'),
                    StringComparison.OrdinalIgnoreCase));
            if (hasExe)
                return verified;
            log.Log($"Pacchetto rifiutato: non contiene {app.Exe}.");
            outcome.Add(app.Id, AppChange.Failed, $"il pacchetto non contiene {app.Exe}");
        }
        catch (Exception ex)
        {
            log.Log($"Pacchetto rifiutato: archivio non leggibile: {ex.Message}");
            outcome.Add(app.Id, AppChange.Failed, $"pacchetto non leggibile: {ex.Message}");
        }
        verified.Delete();
        return null;
    }

    /// <summary>
    /// Estrazione sulla destinazione finale e allestimento dell'app: CloudUrl, permessi
    /// e collegamento sul desktop. Una cartella già presente va archiviata prima
    /// (<see cref="Archive"/>).
    /// </summary>
    private void Deploy(AppConfig app, VerifiedPackage package, string appDir, string? cloudUrl, InstallOutcome outcome)
    {
        System.IO.Compression.ZipFile.ExtractToDirectory(package.ZipPath, appDir);
        ApplyCloudUrl(app.Id, appDir, cloudUrl, outcome);
        PrepareStorage(appDir, app.Id, outcome);
        CreateShortcut(app, Path.Combine(appDir, app.Exe), outcome);
    }

    /// <summary>
    /// Se il cloud ha assegnato un codice al dispositivo, lo si scrive sul data path
    /// dell'app, così l'utente non inserisce nulla. Ritorna true se il codice è stato scritto.
    /// </summary>
    private bool WriteDeviceCode(string appDir, string appId, string? deviceCode, InstallOutcome outcome)
    {
        // A missing or blank code is not an error; no file is written.
        if (string.IsNullOrWhiteSpace(deviceCode))
            return false;
        try
        {
            var configDir = Path.Combine(appDir, "storage", "config");
            Directory.CreateDirectory(configDir);
            File.WriteAllText(Path.Combine(configDir, "code.dat"), deviceCode);
            _logger.Log($"[{appId}] Codice dispositivo {deviceCode} scritto in storage\\config\\code.dat.");
            return true;
        }
        catch (Exception ex)
        {
            // Failing to write the code does not fail the install; the code is only reported.
            outcome.Problems.Add($"{appId}: codice {deviceCode} non scritto, l'app lo chiederà al primo avvio: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Password per chiudere il WatchDog dall'icona. Null lascia com'è (riesecuzione
    /// senza <c>--exit-password</c>); non vuota la imposta; vuota la toglie, ma solo se
    /// era impostata. Ritorna true se la configurazione è cambiata e va risalvata.
    /// </summary>
    private bool ApplyExitPassword(WatchDogConfig config, string? password, InstallOutcome outcome)
    {
        if (password is null)
            return false;
        // An empty password when none is set is not a change, and no message is produced.
        if (password.Length == 0 && !config.Tray.RequiresExitPassword)
            return false;
        // An empty string clears the password and any other value sets it; in both cases the
        // caller must save the configuration.
        config.Tray.SetExitPassword(password);
        var verb = password.Length == 0 ? "tolta" : "impostata";
        _logger.Log($"Password di uscita del WatchDog {verb}.");
        outcome.Message = $"Password per chiudere il WatchDog dall'icona {verb}.";
        return true;
    }

    private void SaveConfig(WatchDogConfig config)
    {
        ConfigLoader.Save(config, ConfigPath);
        _logger.Log($"Configurazione scritta in {ConfigPath}.");
    }

    /// <summary>
    /// Il cloud in <c>appsettings.Production.json</c> del pacchetto. Null lascia il valore
    /// del pacchetto; un fallimento finisce tra i problemi dell'esito.
    /// </summary>
    private void ApplyCloudUrl(string appId, string appDir, string? cloudUrl, InstallOutcome outcome)
    {
        if (string.IsNullOrWhiteSpace(cloudUrl))
            return;
        try
        {
            if (AppPackage.SetCloudUrl(appDir, cloudUrl))
                _logger.Log($"[{appId}] Cloud impostato a {cloudUrl} in appsettings.Production.json.");
        }
        catch (Exception ex)
        {
            _logger.Log($"[{appId}] Cloud non impostato in appsettings.Production.json: {ex.Message}");
            outcome.Problems.Add($"{appId}: Cloud {cloudUrl} non impostato in appsettings.Production.json, " +
                                $"l'app usa quello del pacchetto: {ex.Message}");
        }
    }

    /// <summary>
    /// Cartella di stato dell'app: gli utenti operativi ci devono scrivere, quindi
    /// riceve il permesso di modifica per tutti gli utenti.
    /// </summary>
    private void PrepareStorage(string appDir, string appId, InstallOutcome outcome)
    {
        var storage = Path.Combine(appDir, "storage");
        Directory.CreateDirectory(storage);
        try
        {
            // Failure is reported but the install goes on, and the app may then be unable to write
            // its state as an ordinary user.
            _system.GrantModifyToAllUsers(storage);
        }
        catch (Exception ex)
        {
            outcome.Problems.Add($"{appId}: permessi su {storage} non concessi: {ex.Message}");
        }
    }

    /// <summary>Collegamento sul desktop pubblico.</summary>
    private void CreateShortcut(AppConfig app, string exePath, InstallOutcome outcome)
    {
        try
        {
            _system.CreatePublicDesktopShortcut(ShortcutName(app.Name, app.Id), exePath);
        }
        catch (Exception ex)
        {
            outcome.Problems.Add($"{app.Id}: collegamento sul desktop non creato: {ex.Message}");
        }
    }

    /// <summary>
    /// Runtime WebView2, installato in modo silenzioso se un'app lo richiede
    /// (<see cref="AppConfig.RequiresWebView2"/>) e non è già presente.
    /// </summary>
    private void EnsureWebView2(WatchDogConfig config, InstallOutcome outcome)
    {
        if (!config.Apps.Any(a => a.RequiresWebView2))
            return;
        if (_system.IsWebView2RuntimeInstalled())
            return;
        try
        {
            _logger.Log("Runtime WebView2 assente: installazione silenziosa.");
            _system.InstallWebView2Runtime();
            _logger.Log("Runtime WebView2 installato.");
        }
        catch (Exception ex)
        {
            _logger.Log($"Installazione del runtime WebView2 non riuscita: {ex.Message}");
            outcome.Problems.Add($"Runtime WebView2 non installato: {ex.Message}");
        }
    }

    /// <summary>
    /// Copia il WatchDog nella cartella dell'installazione (nulla se è già lì).
    /// Un fallimento non fa fallire l'installazione: finisce tra i problemi dell'esito.
    /// </summary>
    private void CopyWatchDogFiles(InstallOutcome outcome)
    {
        // The trailing separator is trimmed so that a source given with a trailing backslash still
        // matches WatchDogDir. Paths are compared case-insensitively as on Windows.
        var source = Path.GetFullPath(_options.WatchDogSourceDir).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(source, WatchDogDir, StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            WatchDogLayout.CopyPackageFiles(source, WatchDogDir);
            _logger.Log($"WatchDog copiato da {source} in {WatchDogDir}.");
        }
        catch (Exception ex)
        {
            _logger.Log($"Copia del WatchDog non riuscita: {ex.Message}");
            outcome.Problems.Add($"WatchDog non copiato in {WatchDogDir}: {ex.Message}");
        }
    }

    private void RegisterAndStartWatchDog(InstallOutcome outcome)
    {
        var wdExe = Path.Combine(WatchDogDir, _options.WatchDogExeName);
        try
        {
            _system.RegisterWatchDogTask(wdExe);
            _system.StartWatchDogTask();
            _logger.Log($"Attività pianificata registrata e avviata ({wdExe}).");
        }
        catch (Exception ex)
        {
            _logger.Log($"Registrazione o avvio dell'Attività pianificata non riusciti: {ex.Message}");
            outcome.Problems.Add($"Attività pianificata non registrata o non avviata: {ex.Message}");
        }
    }

    /// <summary>
    /// Sposta una cartella in <c>apps\_removed\{id}-{data}</c>, disambiguando se esiste
    /// già. Spostare, non cancellare: la cartella contiene anche i dati dell'app.
    /// </summary>
    private string Archive(string directory, string appId)
    {
        // The archive sits under AppsDir, on the same volume as the app folders, so Directory.Move
        // can rename rather than copy.
        var parent = Path.Combine(AppsDir, "_removed");
        Directory.CreateDirectory(parent);
        // The suffix is the local date as yyyyMMdd, so archives made on the same day share a base
        // name.
        var stamp = $"{appId}-{_time.GetLocalNow():yyyyMMdd}";
        var target = Path.Combine(parent, stamp);
        // The first repeat of the same day is suffixed "-2", then "-3", until a free name is
        // found.
        for (var attempt = 2; Directory.Exists(target); attempt++)
            target = Path.Combine(parent, $"{stamp}-{attempt}");
        Directory.Move(directory, target);
        return target;
    }

    /// <summary>
    /// Stato del supervisore per l'app (<c>watchdog\state\id</c>): azzerato a ogni
    /// azione amministrativa, così l'app riparte dal via normale.
    /// </summary>
    private void ResetIntent(string appId)
    {
        var state = Path.Combine(WatchDogDir, "state", appId);
        try
        {
            if (Directory.Exists(state))
                Directory.Delete(state, true);
        }
        catch (Exception ex)
        {
            _logger.Log($"[{appId}] Stato del WatchDog non azzerato: {ex.Message}");
        }
    }

    /// <summary>Versione e percorso di un'app presente, letti dall'eseguibile installato.</summary>
    private string DescribeInstalled(AppConfig app)
    {
        var appDir = Path.Combine(AppsDir, app.Id);
        var version = _system.GetFileVersion(Path.Combine(appDir, app.Exe));
        return version is null ? $"in {appDir}" : $"versione {version} in {appDir}";
    }

    private static string DisplayName(string? name, string id) =>
        string.IsNullOrWhiteSpace(name) ? id : name!;

    /// <summary>
    /// Every shortcut name carries the same prefix, and both creation and deletion go through this
    /// method, so they always match.
    /// </summary>
    private static string ShortcutName(string? name, string id) => "Melmeza " + DisplayName(name, id);
}
