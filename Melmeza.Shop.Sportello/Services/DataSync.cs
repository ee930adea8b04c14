/*
 * Keeps a desk's local Params in step with a cloud REST API. SyncDeskData identifies the desk by
 * code, stores the returned server URL and unique id, applies cloud settings through
 * ApplySettings, and saves Params once if anything changed. When the cloud reports its settings as
 * uninitialized, SyncDeskData pushes the local ones back through MigrateLocalSettings and
 * SaveDeskSettings. SaveDeskSettings needs the unique id stored by an earlier identify; without
 * it, it returns NotFound and calls nothing. The methods share one Params instance, reading and
 * changing it.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Sportello.Config;
using Melmeza.Shop.Sportello.Options;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeza.Shop.Sportello.Services
{
  public class DataSync
  {
    /// <summary>
    /// Limit for the settings PUT only; identify uses the caller's timeout instead.
    /// </summary>
    const int SaveTimeoutSeconds = 5;

    /// <summary>
    /// Created once with the cloud base URL; each request gives a relative path.
    /// </summary>
    protected readonly RestClient _restClient;
    /// <summary>
    /// Shared desk state that both sync and save change and persist through Save.
    /// </summary>
    readonly Params _params;
    readonly ILogger _logger;
    /// <summary>
    /// Kept for log messages and for the host comparison in LogServerAddress.
    /// </summary>
    readonly string _cloudUrl;

    public DataSync(Params par, IOptions<CloudOptions> config, ILogger<DataSync> logger)
    {
      _params = par;
      _logger = logger;
      _cloudUrl = config.Value.Url;
      _restClient = new RestClient(config.Value.Url);
    }

    /// <summary>
    /// Returns DeskSyncResult.None on a non-200 or empty reply, an unusable payload, or
    /// cancellation noticed after the reply. Network failures and timeouts are logged and rethrown,
    /// exceptions raised after cancellation propagate unlogged, and malformed JSON throws from
    /// Deserialize.
    /// </summary>
    public async Task<DeskSyncResult> SyncDeskData(string code, int timeout, CancellationToken cancellationToken)
    {
      string rustId = string.Empty;
      // The optional ID file sits under storage beside the executable; when it is absent or blank,
      // no rust headers are sent.
      string rustInfoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage", "rust.info");
      if (File.Exists(rustInfoPath))
      {
        // Il file deve contenere unicamente l'ID RustDesk; eventuali spazi/a-capo accidentali vengono ignorati.
        rustId = (File.ReadAllText(rustInfoPath) ?? string.Empty).Trim();
      }

      var request = new RestRequest("/api/desk/{code}/identify")
        .AddUrlSegment("code", code);

      // timeout is in seconds, so 10 gives this single request a ten-second limit.
      request.Timeout = TimeSpan.FromSeconds(timeout);
      request.AddHeader("x-api-version", "3.0");
      var fileVersion = new Version(FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion ?? "1.0.0.0");
      request.AddHeader("sw-version", fileVersion.ToString());
      request.AddHeader("sw-platform", "windows");

      if (!String.IsNullOrWhiteSpace(rustId))
      {
        request.AddHeader("rust-id", rustId);
        request.AddHeader("rust-pwd", "<RUSTDESK_PASSWORD>");
      }

      _logger.LogInformation("Identificazione sportello {Code} sul Cloud {CloudUrl} (timeout {Timeout}s)", code, _cloudUrl, timeout);

      var stopwatch = Stopwatch.StartNew();
      RestResponse response;
      try
      {
        response = await _restClient.ExecuteGetAsync(request, cancellationToken);
        // An HTTP error reply reaches the status check below; network failures and timeouts
        // arrive as a non-Completed status without an HTTP status and are thrown here.
        if (response.ResponseStatus != ResponseStatus.Completed && response.StatusCode == 0)
          throw response.ErrorException ?? new System.Net.Http.HttpRequestException(response.ErrorMessage);
      }
      catch (Exception exc) when (!cancellationToken.IsCancellationRequested)
      {
        _logger.LogWarning(exc, "Identificazione sportello {Code} su {CloudUrl} fallita: {Reason}", code, _cloudUrl, exc.GetBaseException().Message);
        throw;
      }

      // A reply that arrives just as cancellation is requested is discarded rather than applied.
      if (cancellationToken.IsCancellationRequested)
      {
        return DeskSyncResult.None;
      }

      // Il body contiene la password RustDesk: mascherata e troncata anche a livello Trace.
      _logger.LogTrace("Risposta Cloud per sportello {Code}: HTTP {StatusCode} in {Elapsed} ms. Body: {Body}",
        code, (int)response.StatusCode, stopwatch.ElapsedMilliseconds, Truncate(Redact(response.Content), 4000));

      // An HTTP error such as 404 ends here as None rather than as an exception.
      if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
      {
        _logger.LogWarning(response.ErrorException, "Identificazione sportello {Code} su {CloudUrl} fallita: HTTP {StatusCode} ({ResponseStatus}) {Error}. Body: {Body}",
          code, _cloudUrl, (int)response.StatusCode, response.ResponseStatus, response.ErrorMessage ?? response.ErrorException?.GetBaseException().Message, Truncate(Redact(response.Content), 500));
        return DeskSyncResult.None;
      }

      var data = JsonSerializer.Deserialize<ApiResponse<DeskModel>>(response.Content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
      // A reply whose Result is "KO" is rejected even when Data is present.
      if (data == null || data.Data == null || data.Result == "KO")
      {
        _logger.LogWarning("Identificazione sportello {Code}: risposta del Cloud non valida o con esito negativo. Body: {Body}",
          code, Truncate(Redact(response.Content), 500));
        return DeskSyncResult.None;
      }

      // Plain ordinal comparison, so a differing trailing slash or letter case already counts as a
      // change.
      bool changed = data.Data.WebAppUrl != _params.Desk.ServerUrl;
      _logger.LogInformation("Sportello {Code} identificato: ServerUrl={ServerUrl}, UniqueId={UniqueId}{Changed}",
        code, data.Data.WebAppUrl, data.Data.UniqueId, changed ? " (prima era " + _params.Desk.ServerUrl + ")" : " (invariato)");
      LogServerAddress(code, data.Data);

      // Both fields are overwritten together when either differs, so they always come from the
      // same reply.
      bool idChanged = data.Data.UniqueId != _params.Desk.UniqueId;
      if (changed || idChanged)
      {
        _params.Desk.ServerUrl = data.Data.WebAppUrl;
        _params.Desk.UniqueId = data.Data.UniqueId;
      }

      // ApplySettings returns true whenever it applies an initialized configuration, even one
      // equal to the stored values, so Params is then saved on every identify.
      bool settingsChanged = ApplySettings(data.Data.Settings, data.Data.Services);
      if (changed || idChanged || settingsChanged)
      {
        _params.Save();
      }

      // Migrazione one-shot: sportelli preesistenti la cui configurazione non è ancora mai stata inizializzata sul Cloud
      // -> si inviano al Cloud le impostazioni locali.
      bool settingsMigrated = false;
      // Runs only when Settings is present with SettingsInitialized false; a missing Settings
      // object skips migration. UniqueId already holds the identified value here, which
      // SaveDeskSettings needs.
      if (data.Data.Settings is { SettingsInitialized: false })
      {
        settingsMigrated = await MigrateLocalSettings(cancellationToken);
      }

      // The first flag reflects only a server URL change; a unique id change alone reports false.
      return new DeskSyncResult(changed, settingsChanged || settingsMigrated);
    }

    /// <summary>Impostazioni correnti dello sportello (per inviarle al Cloud in Opzioni > ePad).</summary>
    public DeskSettingsUpdateModel CurrentSettings()
    {
      // Without local Settings, defaults fill in (speech on, Maxi off, Pix theme, local edit
      // allowed) and SettingsInitialized is sent as false; any existing Settings object sends
      // true.
      var settings = _params.Settings;
      return new DeskSettingsUpdateModel
      {
        Settings = new DeskSettingsModel
        {
          BeepMode = _params.CurrentBeepMode(),
          SpeakEnabled = settings?.SpeakEnabled ?? true,
          VoicePattern = _params.VoicePattern,
          MaxiMode = settings?.MaxiMode ?? false,
          MaxiTheme = settings?.MaxiTheme ?? DeskMaxiTheme.Pix,
          MaxiTitle = settings?.MaxiTitle ?? "ePad Maxi",
          AllowLocalEdit = settings?.AllowLocalEdit ?? true,
          SettingsInitialized = settings != null
        },
        Services = _params.Services
          .Select(s => new DeskServiceModel()
          {
            UniqueId = s.ServiceId,
            Enabled = s.Enabled,
            Notify = s.Notify,
            NoTicket = s.NoTicket,
            Speak = s.Speak,
            ShowInMaxi = s.ShowInMaxi
          })
          .ToList()
      };
    }

    /// <summary>
    /// Salva su Cloud le impostazioni dello sportello modificate dal PC e le applica localmente se accettate.
    /// </summary>
    public async Task<DeskSettingsSaveResult> SaveDeskSettings(DeskSettingsUpdateModel model, CancellationToken cancellationToken)
    {
      // A desk that was never identified has no UniqueId, so NotFound is returned without any
      // request.
      var uniqueId = _params.Desk.UniqueId;
      if (uniqueId == null)
      {
        _logger.LogWarning("Sportello {Code} non ancora identificato dal Cloud: configurazione non salvata", _params.Code);
        return DeskSettingsSaveResult.NotFound;
      }

      var request = new RestRequest("/api/desk/{uniqueId}/settings", Method.Put)
        .AddUrlSegment("uniqueId", uniqueId.Value.ToString())
        .AddJsonBody(model);
      request.Timeout = TimeSpan.FromSeconds(SaveTimeoutSeconds);
      request.AddHeader("x-api-version", "3.0");

      var response = await _restClient.ExecuteAsync(request, cancellationToken);
      // With ExecuteAsync, network failures and timeouts arrive here as a non-Completed status
      // without an HTTP status rather than as exceptions; an HTTP error reply is checked below.
      if (response.ResponseStatus != global::RestSharp.ResponseStatus.Completed && response.StatusCode == 0)
      {
        _logger.LogWarning(response.ErrorException, "Salvataggio configurazione sportello {Code} su {CloudUrl} fallito: {Error}",
          _params.Code, _cloudUrl, response.ErrorMessage ?? response.ResponseStatus.ToString());
        return DeskSettingsSaveResult.Unreachable;
      }
      if (response.StatusCode == HttpStatusCode.Forbidden)
      {
        _logger.LogWarning("Sportello {Code}: configurazione gestita da remoto, modifica dal PC rifiutata", _params.Code);
        return DeskSettingsSaveResult.Forbidden;
      }
      if (response.StatusCode == HttpStatusCode.NotFound)
      {
        _logger.LogWarning("Sportello {Code} ({UniqueId}) non trovato sul Cloud: configurazione non salvata", _params.Code, uniqueId);
        return DeskSettingsSaveResult.NotFound;
      }

      // Only a 200 with a body is parsed; any other status, such as 500, becomes Failed below.
      // Malformed JSON throws to the caller.
      var data = response.StatusCode == HttpStatusCode.OK && !string.IsNullOrWhiteSpace(response.Content)
        ? JsonSerializer.Deserialize<ApiResponse<DeskSettingsUpdateModel>>(response.Content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        : null;
      if (data?.Data?.Settings == null || data.Result == "KO")
      {
        _logger.LogWarning("Salvataggio configurazione sportello {Code}: risposta non valida, HTTP {StatusCode}. Body: {Body}",
          _params.Code, (int)response.StatusCode, Truncate(response.Content, 500));
        return DeskSettingsSaveResult.Failed;
      }

      // The cloud's reply, not the sent model, is applied. Its return value is ignored, so Saved
      // is returned and Params saved even when the reply carries SettingsInitialized false and
      // nothing changes.
      ApplySettings(data.Data.Settings, data.Data.Services);
      _params.Save();
      return DeskSettingsSaveResult.Saved;
    }

    // Invio delle impostazioni locali al Cloud (primo identify di uno sportello preesistente).
    async Task<bool> MigrateLocalSettings(CancellationToken cancellationToken)
    {
      // Sends the current local state, so the cloud gets SettingsInitialized true only if local
      // Settings exist.
      var model = CurrentSettings();
      _logger.LogInformation("Sportello {Code}: configurazione ePad non inizializzata sul Cloud, invio delle impostazioni locali (bip {BeepMode}, servizi abilitati {Enabled}/{Total})",
        _params.Code, model.Settings.BeepMode, model.Services.Count(s => s.Enabled), model.Services.Count);
      try
      {
        var result = await SaveDeskSettings(model, cancellationToken);
        // Any other result, such as Forbidden or Unreachable, reports false, and the next identify
        // tries again while the cloud still reports uninitialized settings.
        bool migrated = result == DeskSettingsSaveResult.Saved;
        if (!migrated)
        {
          _logger.LogWarning("Sportello {Code}: invio delle impostazioni locali non riuscito ({Result}), nuovo tentativo al prossimo identify", _params.Code, result);
        }
        return migrated;
      }
      catch (Exception exc) when (!cancellationToken.IsCancellationRequested)
      {
        // Errors such as malformed JSON are swallowed here, but once cancellation is requested
        // they propagate out of SyncDeskData.
        _logger.LogWarning(exc, "Sportello {Code}: invio delle impostazioni locali non riuscito, nuovo tentativo al prossimo identify", _params.Code);
        return false;
      }
    }

    // Applica le impostazioni ricevute dal Cloud; false se la configurazione non è ancora stata inizializzata sul Cloud
    // (sportello ancora mai salvato: restano i default e le voci locali).
    bool ApplySettings(DeskSettingsModel? settings, IList<DeskServiceModel>? services)
    {
      // A null settings object or SettingsInitialized false leaves Params untouched.
      if (settings is not { SettingsInitialized: true })
      {
        _logger.LogDebug("Sportello {Code}: configurazione ePad non inizializzata sul Cloud, uso le impostazioni locali", _params.Code);
        return false;
      }

      // Created on first use, so a desk without local settings can take the cloud values.
      _params.Settings ??= new Config.DeskSettingsConfiguration();
      _params.Settings.BeepMode = settings.BeepMode;
      _params.Settings.SpeakEnabled = settings.SpeakEnabled;
      _params.Settings.MaxiMode = settings.MaxiMode;
      _params.Settings.MaxiTheme = settings.MaxiTheme;
      // Blank cloud strings fall back to built-in defaults rather than clearing local values; the
      // default voice pattern carries {code} and {desk} placeholders.
      _params.Settings.MaxiTitle = string.IsNullOrWhiteSpace(settings.MaxiTitle) ? "ePad Maxi" : settings.MaxiTitle;
      _params.Settings.AllowLocalEdit = settings.AllowLocalEdit;
      _params.VoicePattern = string.IsNullOrWhiteSpace(settings.VoicePattern)
        ? "Serviamo il numero {code}, banco {desk}"
        : settings.VoicePattern;
      // Services are matched by ServiceId against the cloud UniqueId. Unknown ones are appended,
      // local services missing from the cloud list stay unchanged, and a null list changes no
      // service.
      foreach (var service in services ?? new List<DeskServiceModel>())
      {
        var localService = _params.Services.FirstOrDefault(s => s.ServiceId == service.UniqueId);
        if (localService == null)
        {
          localService = new ServiceConfiguration { ServiceId = service.UniqueId };
          _params.Services.Add(localService);
        }
        localService.Enabled = service.Enabled;
        localService.Notify = service.Notify;
        localService.NoTicket = service.NoTicket;
        localService.Speak = service.Speak;
        localService.ShowInMaxi = service.ShowInMaxi;
      }

      _logger.LogInformation("Sportello {Code}: configurazione ePad dal Cloud applicata (bip {BeepMode}, voce {SpeakEnabled}, Maxi {MaxiMode}, modifica locale {AllowLocalEdit}, servizi abilitati {Enabled}/{Total})",
        _params.Code, settings.BeepMode, settings.SpeakEnabled, settings.MaxiMode, settings.AllowLocalEdit,
        services?.Count(s => s.Enabled) ?? 0, services?.Count ?? 0);
      return true;
    }

    // Registra in modo esplicito se lo sportello deve usare il server esterno (Cloud) o quello interno sulla LAN.
    void LogServerAddress(string code, DeskModel data)
    {
      // An unparseable or relative URL only logs a warning; SyncDeskData still stores it
      // afterwards.
      if (!Uri.TryCreate(data.WebAppUrl, UriKind.Absolute, out var serverUri))
      {
        _logger.LogWarning("Sportello {Code}: indirizzo server non valido ricevuto dal Cloud: '{ServerUrl}'", code, data.WebAppUrl);
        return;
      }

      // Only hosts are compared, ignoring case, so the cloud host on another port or scheme still
      // counts as Cloud; an unparseable cloud URL yields internal.
      bool isCloud = Uri.TryCreate(_cloudUrl, UriKind.Absolute, out var cloudUri)
                     && string.Equals(serverUri.Host, cloudUri.Host, StringComparison.OrdinalIgnoreCase);
      _logger.LogDebug("Sportello {Code} (negozio {ShopId}/{ShopUniqueId}, n. {Number} {Name}): server {ServerType} {Scheme}://{Host}:{Port}{Path} - indirizzo completo {ServerUrl}",
        code, data.ShopId, data.ShopUniqueId, data.Number, data.Name,
        isCloud ? "Cloud" : "interno", serverUri.Scheme, serverUri.Host, serverUri.Port, serverUri.AbsolutePath, data.WebAppUrl);
    }

    // Maschera la password RustDesk (rustDeskPwd) prima di scrivere body/messaggi nel log.
    static string? Redact(string? json)
    {
      if (json == null)
      {
        return null;
      }
      // Replaces the string value of any rustDeskPwd property, with the key matched
      // case-insensitively, by ***, keeping the quotes: "rustDeskPwd": "x" becomes "rustDeskPwd":
      // "***".
      return Regex.Replace(json, "(\"rustDeskPwd\"\\s*:\\s*\")[^\"]*(\")", "$1***$2", RegexOptions.IgnoreCase);
    }

    static string? Truncate(string? value, int max)
    {
      // With 4500 characters and max 4000, this returns the first 4000 plus "...", 4003 in all;
      // null and shorter values pass through unchanged.
      if (value == null || value.Length <= max)
      {
        return value;
      }
      return value.Substring(0, max) + "...";
    }
  }
}
