/*
 * Runs the monitor's DataSync against a local HTTP stub standing in for the Cloud, and checks what
 * it leaves in Params and on disk: the page, the media and the playlist files. Each test starts
 * from a cleaned pages folder that holds only the shipped template, with a fresh stub and a
 * temporary settings file. The stub records its requests, and counting them tells a download from
 * a skip.
 */
using System.Text;
using System.Text.Json;
using Melmeza.Shop.Monitor.Win.Business;
using Melmeza.Shop.Monitor.Win.Config;
using Melmeza.Shop.Monitor.Win.Options;
using Melmeza.Tests.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Melmeza.Tests.Monitor;

/// <summary>DataSync del monitor contro il Cloud servito dal test: pagina, media e playlist.</summary>
[Collection(PagesCollection.Name)]
public class MonitorDataSyncTests : IAsyncLifetime
{
    private readonly CloudStub _cloud = new();
    private readonly string _settings = Path.GetTempFileName();
    private Params _params = null!;
    private DataSync _sync = null!;
    // Le cartelle come le compone DataSync (con il separatore di Windows nel nome).
    private static readonly string Pages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\pages");

    public Task InitializeAsync()
    {
        // Cleaned before as well as after, so files left by an interrupted run can't look already
        // downloaded.
        PagesCollection.Clean();
        Directory.CreateDirectory(Pages);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "storage", "pages", "index.tpl.htm"), Path.Combine(Pages, "index.tpl.htm"), overwrite: true);
        _params = new Params(_settings) { Code = "M1" };
        _sync = new DataSync(_params, Options.Create(new CloudOptions { Url = _cloud.Url }), NullLogger<DataSync>.Instance);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        File.Delete(_settings);
        PagesCollection.Clean();
    }

    /// <summary>
    /// Sets the stub reply for code M1 only. Shop id 9 is what later assertions expect, and the
    /// template, result and status arguments each drive one branch.
    /// </summary>
    private void Identify(DateTime? stamp, string? template, string result = "OK", int status = 200) =>
        _cloud.Json("GET /api/monitor/M1/identify", JsonSerializer.Serialize(new
        {
            result, data = new { uniqueId = Guid.NewGuid(), shopId = 9, shopUniqueId = Guid.NewGuid(), template, timestamp = stamp }
        }), status);

    [Fact]
    public async Task SyncMonitorData_WritesTheTemplateIntoTheShippedPageAndSavesOnlyNewer()
    {
        // The template lands right after the body tag and the placeholder is gone. Params keeps
        // ShopId 9 but an empty Template, and the settings file is rewritten.
        var stamp = new DateTime(2026, 12, 1);
        Identify(stamp, "<div id=\"chiamate\"></div>");
        Assert.True(await _sync.SyncMonitorData("M1", default));
        var page = File.ReadAllText(Path.Combine(Pages, "index.htm"));
        Assert.Contains("<body>\n<div id=\"chiamate\"></div><script", page);
        Assert.Contains($"var cloudUrl = '{_cloud.Url}';", page);
        Assert.DoesNotContain("<template />", page);
        Assert.Equal((9, ""), (_params.Monitor!.ShopId, _params.Monitor.Template));
        Assert.Contains("\"ShopId\": 9", File.ReadAllText(_settings));

        // A reply one day older is refused and leaves the timestamp as it was; one day newer is
        // accepted even with a null template.
        Identify(stamp.AddDays(-1), "<p>vecchio</p>");
        Assert.False(await _sync.SyncMonitorData("M1", default));
        Assert.Equal(stamp, _params.Monitor.Timestamp);
        Identify(stamp.AddDays(1), null);
        Assert.True(await _sync.SyncMonitorData("M1", default));

        // A KO result and an unregistered code both give false, while a 503 throws instead. None
        // of them moves the stored timestamp off the last accepted value.
        Identify(stamp.AddDays(2), "<p>x</p>", result: "KO");
        Assert.False(await _sync.SyncMonitorData("M1", default));
        Assert.False(await _sync.SyncMonitorData("ALTRO", default));
        Identify(stamp.AddDays(2), "<p>x</p>", status: 503);
        await Assert.ThrowsAnyAsync<Exception>(() => _sync.SyncMonitorData("M1", default));
        Assert.Equal(stamp.AddDays(1), _params.Monitor.Timestamp);
    }

    [Fact]
    public async Task SyncAssets_DownloadsKeepsPrunesRefusesPathsOutsideAndStopsWhenCancelled()
    {
        // Each asset carries the Base64 MD5 of the served bytes. The third Uri climbs out of the
        // storage folder and must not be written.
        byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);
        object Asset(string uri, byte[] content) =>
            new { container = "media", blobName = Path.GetFileName(uri), uri, hash = PagesCollection.Md5(content) };
        void Serve(params object[] assets) => _cloud.Json("GET /api/asset", JsonSerializer.Serialize(new { result = "OK", data = assets }));
        var (a, b) = (Bytes("primo"), Bytes(new string('b', 1000)));
        _cloud.Bytes("GET /storage/a.png", a);
        _cloud.Bytes("GET /storage/b.mp4", b);
        _cloud.Bytes("GET /storage/sub/c.png", a);
        Serve(Asset("/storage/a.png", a), Asset("/storage/sub/c.png", a), Asset("/../fuori.png", a));

        Assert.True(await _sync.SyncAssets(9, default));
        Assert.Equal("primo", File.ReadAllText(Path.Combine(Pages, "storage", "a.png")));
        Assert.False(File.Exists(Path.Combine(Pages, "..", "fuori.png")));
        Assert.Equal("?PageSize=2000&shop=9", _cloud.Requests.First().Query);

        // Già presente con lo stesso hash, anche in una sottocartella dell'Uri: nulla da scaricare;
        // un file non più elencato si cancella.
        File.WriteAllText(Path.Combine(Pages, "storage", "vecchio.jpg"), "x");
        Assert.False(await _sync.SyncAssets(9, default));
        Assert.False(File.Exists(Path.Combine(Pages, "storage", "vecchio.jpg")));
        // Single over all requests so far proves the second pass fetched neither file again.
        Assert.Single(_cloud.Requests, r => r.Path == "/storage/a.png");
        Assert.Single(_cloud.Requests, r => r.Path == "/storage/sub/c.png");

        // Un errore del server sul download lascia la copia precedente.
        File.WriteAllText(Path.Combine(Pages, "storage", "a.png"), "locale");
        _cloud.Bytes("GET /storage/a.png", Bytes("errore"), 500);
        await _sync.SyncAssets(9, default);
        Assert.Equal("locale", File.ReadAllText(Path.Combine(Pages, "storage", "a.png")));

        // Annullata durante il primo download: la copia precedente resta e il secondo media non si scarica.
        File.Delete(Path.Combine(Pages, "storage", "a.png"));
        File.WriteAllText(Path.Combine(Pages, "storage", "b.mp4"), "vecchio");
        // b.mp4 comes first so the cancellation falls on its download. a.png, deleted just above
        // and still absent, shows the loop stops instead of moving on.
        Serve(Asset("/storage/b.mp4", b), Asset("/storage/a.png", a));
        using var cts = new CancellationTokenSource();
        await _sync.SyncAssets(9, cts.Token, new CancelOn(cts, " di "));
        Assert.Equal("vecchio", File.ReadAllText(Path.Combine(Pages, "storage", "b.mp4")));
        Assert.False(File.Exists(Path.Combine(Pages, "storage", "a.png")));
    }

    [Fact]
    public async Task SyncPlaylists_DownloadsNewNewerAndMissingFiles()
    {
        var id = Guid.NewGuid();
        // The path as DataSync composes it, backslashes included; on Linux they are part of one
        // folder name.
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\pages\\load", $"p_{id}.json");
        void Serve(DateTime stamp) => _cloud.Json("GET /api/playlist", JsonSerializer.Serialize(new
        {
            result = "OK", data = new[] { new { uniqueId = id, name = "Sala", lastChange = new DateTime(2026, 12, 1), timestamp = stamp } }
        }));
        // Counting requests to this route tells how many item downloads happened.
        _cloud.Json($"GET /api/playlist/{id}/active-items", """{"result":"OK","data":["uno"]}""");

        Serve(new DateTime(2026, 12, 1));
        Assert.True(await _sync.SyncPlaylists(9, default));
        Assert.Contains("uno", File.ReadAllText(file));
        Assert.Equal(id, _params.Playlists.Single().Id);
        Assert.False(await _sync.SyncPlaylists(9, default));

        // A missing file forces a download even with an unchanged timestamp, and a later timestamp
        // forces another: three item downloads in all. LastChange follows the timestamp field, not
        // the fixed lastChange that is sent.
        File.Delete(file);
        Assert.True(await _sync.SyncPlaylists(9, default));
        Assert.True(File.Exists(file));
        Serve(new DateTime(2026, 12, 3));
        Assert.True(await _sync.SyncPlaylists(9, default));
        Assert.Equal(new DateTime(2026, 12, 3), _params.Playlists.Single().LastChange);
        Assert.Equal(3, _cloud.Requests.Count(r => r.Path.EndsWith("active-items")));

        // Annullata durante il download delle voci: la data resta e la sincronizzazione seguente riscarica.
        Serve(new DateTime(2026, 12, 5));
        using var cts = new CancellationTokenSource();
        // The thrown cancellation is swallowed. LastChange stays at the earlier value, so the next
        // sync still sees the playlist as newer and downloads it.
        await Record.ExceptionAsync(() => _sync.SyncPlaylists(9, cts.Token, new CancelOn(cts, "Download playlist")));
        Assert.Equal(new DateTime(2026, 12, 3), _params.Playlists.Single().LastChange);
        Assert.True(await _sync.SyncPlaylists(9, default));
        Assert.Equal(new DateTime(2026, 12, 5), _params.Playlists.Single().LastChange);
    }
}
