/*
 * Tests the desk's DataSync against CloudStub, an HTTP stub whose routes and responses each test
 * sets, with Params persisted to a settings.json in a per-test temp folder. SyncDeskData calls the
 * identify route, stores the server URL and desk id, and saves them only when they change. When
 * the cloud's settings are uninitialized it PUTs the local settings once and applies the settings
 * returned. SaveDeskSettings turns each PUT outcome into a DeskSettingsSaveResult, and
 * UpdateChecker.Download keeps the package file only when the download succeeds. DisposeAsync
 * stops the stub and deletes the folder.
 */
using System.Text.Json;
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Sportello.Config;
using Melmeza.Shop.Sportello.Helpers;
using Melmeza.Shop.Sportello.Options;
using Melmeza.Shop.Sportello.Services;
using Melmeza.Tests.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Melmeza.Tests.Sportello;

/// <summary>DataSync dello sportello contro il Cloud servito dal test: identificazione e salvataggio impostazioni.</summary>
public class DeskDataSyncTests : IAsyncLifetime
{
    private readonly CloudStub _cloud = new();
    /// <summary>
    /// Each test instance gets its own folder, removed recursively in DisposeAsync.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("melmeza-desk-").FullName;
    private readonly Guid _desk = Guid.NewGuid();
    private readonly Guid _service = Guid.NewGuid();
    private Params _params = null!;
    private DataSync _sync = null!;

    private string SettingsFile => Path.Combine(_dir, "settings.json");

    public Task InitializeAsync()
    {
        // Code "S1" matches the identify route that the Identify helper registers.
        _params = new Params(SettingsFile) { Code = "S1" };
        _sync = NewSync(_cloud.Url);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// NewSync lets a test point a DataSync at another base URL, such as a stub that has already
    /// been disposed.
    /// </summary>
    private DataSync NewSync(string url) => new(_params, Options.Create(new CloudOptions { Url = url }), NullLogger<DataSync>.Instance);

    /// <summary>
    /// This registers a canned identify response. The result defaults to OK, and one service is
    /// listed with flags that differ from local defaults.
    /// </summary>
    private void Identify(object? settings, string result = "OK") =>
        _cloud.Json("GET /api/desk/S1/identify", JsonSerializer.Serialize(new
        {
            result,
            data = new { uniqueId = _desk, webAppUrl = "http://server:5000/signalr/desk", settings, services = new[] { new { uniqueId = _service, enabled = false, notify = true, noTicket = false, speak = true } } }
        }));

    /// <summary>
    /// Both variants carry the same values and differ only in the settingsInitialized flag.
    /// </summary>
    private static object CloudSettings(bool initialized) => new
    {
        settingsInitialized = initialized, beepMode = 2, speakEnabled = false, voicePattern = "", maxiMode = true, maxiTheme = 1, maxiTitle = " ", allowLocalEdit = false
    };

    [Fact]
    public async Task Identify_SavesTheNewServerAndIdOnce()
    {
        Identify(null);
        var first = await _sync.SyncDeskData("S1", 5, default);
        // The first identify changes the server. No settings are applied because the response
        // carries none.
        Assert.Equal((true, false), (first.ServerChanged, first.SettingsApplied));
        Assert.Equal(("http://server:5000/signalr/desk", (Guid?)_desk), (_params.Desk.ServerUrl, _params.Desk.UniqueId));
        // The new id has been written to the settings file.
        Assert.Contains(_desk.ToString(), File.ReadAllText(SettingsFile));
        var request = _cloud.Requests.Single();
        Assert.Equal(("3.0", "windows"), (request.Headers["x-api-version"], request.Headers["sw-platform"]));
        // A null settings object in the response leaves the local Settings null.
        Assert.Null(_params.Settings);

        File.Delete(SettingsFile);
        // The same data again reports no change, and the deleted file is not recreated, so the
        // file is saved only when something changes.
        var second = await _sync.SyncDeskData("S1", 5, default);
        Assert.False(second.ServerChanged || second.SettingsApplied);
        Assert.False(File.Exists(SettingsFile));

        // Risposte non valide: nessun cambiamento.
        Identify(null, result: "KO");
        // A KO result, an unregistered desk code and an HTTP 500 all return None without throwing.
        Assert.Equal(DeskSyncResult.None, await _sync.SyncDeskData("S1", 5, default));
        Assert.Equal(DeskSyncResult.None, await _sync.SyncDeskData("ALTRO", 5, default));
        _cloud.Json("GET /api/desk/S1/identify", "{}", 500);
        Assert.Equal(DeskSyncResult.None, await _sync.SyncDeskData("S1", 5, default));

        // Cloud non raggiungibile: l'errore arriva al chiamante, che usa il server salvato.
        var closed = new CloudStub();
        var url = closed.Url;
        await closed.DisposeAsync();
        // A stub that has been disposed cannot be reached; this error reaches the caller, unlike
        // the 500 above.
        await Assert.ThrowsAnyAsync<Exception>(() => NewSync(url).SyncDeskData("S1", 5, default));
    }

    [Fact]
    public async Task Identify_UninitialisedSettingsAreMigratedOnceThenAppliedFromTheCloud()
    {
        // Local beep and speak flags for the service are what the PUT must carry to the cloud.
        _params.Services.Add(new ServiceConfiguration { ServiceId = _service, Beep = true, Speak = true });
        Identify(CloudSettings(initialized: false));
        _cloud.Json($"PUT /api/desk/{_desk}/settings", JsonSerializer.Serialize(new
        {
            result = "OK",
            data = new { settings = CloudSettings(initialized: true), services = new[] { new { uniqueId = _service, enabled = false, notify = true, noTicket = true, speak = false, showInMaxi = true } } }
        }));

        var result = await _sync.SyncDeskData("S1", 5, default);

        Assert.True(result.SettingsApplied);
        // Uninitialized cloud settings cause exactly one PUT of the local configuration.
        var put = _cloud.Requests.Single(r => r.Method == "PUT");
        var sent = JsonDocument.Parse(put.Body).RootElement;
        // The local Beep flag becomes the Beep mode in the payload, which is still marked as not
        // initialized.
        Assert.Equal((int)DeskBeepMode.Beep, sent.GetProperty("settings").GetProperty("beepMode").GetInt32());
        Assert.False(sent.GetProperty("settings").GetProperty("settingsInitialized").GetBoolean());
        Assert.Equal(_service, sent.GetProperty("services")[0].GetProperty("uniqueId").GetGuid());
        // Il Cloud ha risposto con le impostazioni inizializzate: quelle valgono in locale.
        Assert.Equal((DeskBeepMode.NewTicket, DeskMaxiTheme.Ambra, "ePad Maxi", false), (_params.Settings!.BeepMode, _params.Settings.MaxiTheme, _params.Settings.MaxiTitle, _params.Settings.AllowLocalEdit));
        Assert.Equal("Serviamo il numero {code}, banco {desk}", _params.VoicePattern);
        var service = _params.Services.Single();
        // Service flags come from the PUT response and overwrite the local ones, including
        // ShowInMaxi.
        Assert.Equal((false, true, true, false, (bool?)true), (service.Enabled, service.Notify, service.NoTicket, service.Speak, service.ShowInMaxi));

        // Impostazioni già inizializzate sul Cloud: applicate senza altri invii.
        _params.Settings = null;
        Identify(CloudSettings(initialized: true));
        // Already-initialized settings are applied straight from identify; the single-PUT check
        // confirms no second send.
        Assert.True((await _sync.SyncDeskData("S1", 5, default)).SettingsApplied);
        Assert.True(_params.Settings!.MaxiMode);
        Assert.Single(_cloud.Requests, r => r.Method == "PUT");
    }

    [Fact]
    public void UpdateDownload_SavesThePackageOnlyOnSuccess()
    {
        var zip = Path.Combine(_dir, "sportello.zip");
        // UpdateUrl is relative and is resolved against the cloud Url.
        var checker = new UpdateChecker(new CloudOptions { Url = _cloud.Url, UpdateUrl = "update/sportello.zip" });
        _cloud.Bytes("GET /update/sportello.zip", [1, 2, 3]);
        Assert.True(checker.Download(zip));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(zip));

        _cloud.Bytes("GET /update/sportello.zip", "errore"u8.ToArray(), 404);
        Assert.False(checker.Download(zip));
        // A 404 returns false, and the package saved by the earlier success no longer exists
        // afterwards.
        Assert.False(File.Exists(zip));
    }

    [Fact]
    public async Task SaveDeskSettings_ReportsEachOutcome()
    {
        var model = _sync.CurrentSettings();
        // Without a desk id no request is made and the result is NotFound.
        Assert.Equal(DeskSettingsSaveResult.NotFound, await _sync.SaveDeskSettings(model, default));
        Assert.Empty(_cloud.Requests);

        _params.Desk.UniqueId = _desk;
        var route = $"PUT /api/desk/{_desk}/settings";
        _cloud.Json(route, """{"result":"OK","data":{"settings":{"settingsInitialized":true,"beepMode":1},"services":[]}}""");
        Assert.Equal(DeskSettingsSaveResult.Saved, await _sync.SaveDeskSettings(model, default));
        // The returned beepMode 1 is applied locally as NewQueue.
        Assert.Equal(DeskBeepMode.NewQueue, _params.Settings!.BeepMode);
        _cloud.Json(route, "{}", 403);
        // Status 403 maps to Forbidden, 404 to NotFound, a KO body or a 500 to Failed.
        Assert.Equal(DeskSettingsSaveResult.Forbidden, await _sync.SaveDeskSettings(model, default));
        _cloud.Json(route, "{}", 404);
        Assert.Equal(DeskSettingsSaveResult.NotFound, await _sync.SaveDeskSettings(model, default));
        _cloud.Json(route, """{"result":"KO","data":null}""");
        Assert.Equal(DeskSettingsSaveResult.Failed, await _sync.SaveDeskSettings(model, default));
        _cloud.Json(route, "{}", 500);
        Assert.Equal(DeskSettingsSaveResult.Failed, await _sync.SaveDeskSettings(model, default));

        var closed = new CloudStub();
        var url = closed.Url;
        await closed.DisposeAsync();
        // Unlike SyncDeskData, an unreachable cloud returns Unreachable instead of throwing.
        Assert.Equal(DeskSettingsSaveResult.Unreachable, await NewSync(url).SaveDeskSettings(model, default));
    }
}
