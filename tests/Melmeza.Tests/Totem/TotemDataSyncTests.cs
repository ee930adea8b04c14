/*
 * Tests the totem's DataSync against CloudStub. SyncTotemData accepts identify data only when its
 * timestamp is newer. SyncAssets downloads media under the storage\pages folder, checks it against
 * MD5 hashes, prunes files no longer listed and refuses paths that leave the folder. SyncPlaylists
 * writes each playlist's active items to a load file. The class belongs to PagesCollection, so
 * xUnit does not run it in parallel with other tests of that collection that share the pages
 * folder, and the folder is cleaned before and after each test.
 */
using System.Text;
using System.Text.Json;
using Melmeza.Shop.Totem.Config;
using Melmeza.Shop.Totem.Win.Config;
using Melmeza.Shop.Totem.Win.Services;
using Melmeza.Tests.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Melmeza.Tests.Totem;

/// <summary>DataSync del totem contro il Cloud servito dal test: identificazione, media e playlist.</summary>
[Collection(PagesCollection.Name)]
public class TotemDataSyncTests : IAsyncLifetime
{
    private readonly CloudStub _cloud = new();
    /// <summary>
    /// A temp file stands in for the totem's persisted settings and is deleted in DisposeAsync.
    /// </summary>
    private readonly string _settings = Path.GetTempFileName();
    private Params _params = null!;
    private DataSync _sync = null!;
    // Le cartelle come le compone DataSync (con il separatore di Windows nel nome).
    private static readonly string Pages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"storage\pages");

    public Task InitializeAsync()
    {
        PagesCollection.Clean();
        _params = new Params(_settings) { Code = "T1" };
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
    /// Only the timestamp, the web app URL, the result and the HTTP status vary between calls;
    /// everything else is fixed.
    /// </summary>
    private void Identify(DateTime? stamp, string url = "http://server/totem", string result = "OK", int status = 200) =>
        _cloud.Json("GET /api/totem/T1/identify", JsonSerializer.Serialize(new
        {
            result, data = new { uniqueId = Guid.Empty, shopId = 7, shopUniqueId = Guid.NewGuid(), name = "Ingresso", webAppUrl = url, timestamp = stamp }
        }), status);

    [Fact]
    public async Task SyncTotemData_PairsThenKeepsOnlyNewerCopies()
    {
        var stamp = new DateTime(2026, 12, 1, 10, 0, 0);
        Identify(stamp);
        // The first pairing is accepted and saved to the settings file.
        Assert.True(await _sync.SyncTotemData("T1", default));
        Assert.Equal((7, "http://server/totem"), (_params.Totem.ShopId, _params.Totem.WebAppUrl));
        Assert.Contains("http://server/totem", File.ReadAllText(_settings));

        Identify(stamp.AddDays(-1), url: "http://vecchio/totem");
        // An older timestamp is rejected and the stored URL is kept; a newer one replaces it.
        Assert.False(await _sync.SyncTotemData("T1", default));
        Assert.Equal("http://server/totem", _params.Totem.WebAppUrl);
        Identify(stamp.AddDays(1), url: "http://nuovo/totem");
        Assert.True(await _sync.SyncTotemData("T1", default));
        Assert.Equal("http://nuovo/totem", _params.Totem.WebAppUrl);

        Identify(stamp.AddDays(2), result: "KO");
        Assert.False(await _sync.SyncTotemData("T1", default));
        Identify(stamp.AddDays(2), status: 500);
        // A KO result returns false, while a 500 throws HttpRequestException; neither changes the
        // URL.
        await Assert.ThrowsAsync<HttpRequestException>(() => _sync.SyncTotemData("T1", default));
        Assert.Equal("http://nuovo/totem", _params.Totem.WebAppUrl);
    }

    [Fact]
    public async Task SyncAssets_DownloadsKeepsReplacesPrunesAndRefusesPathsOutside()
    {
        var logo = Encoding.UTF8.GetBytes("logo");
        var video = Encoding.UTF8.GetBytes("video");
        // Each listed asset's hash is the MD5 of its expected content, so a matching local file
        // needs no download.
        object Asset(string container, string blob, byte[] content) =>
            new { container, blobName = blob, uri = $"/{container}/{blob}", hash = PagesCollection.Md5(content) };
        void Serve(params object[] assets) => _cloud.Json("GET /api/asset", JsonSerializer.Serialize(new { result = "OK", data = assets }));
        _cloud.Bytes("GET /storage/logo.png", logo);
        _cloud.Bytes("GET /storage/video.mp4", video);
        // The third asset's container climbs out of the pages folder and must not be written.
        Serve(Asset("storage", "logo.png", logo), Asset("storage", "video.mp4", video), Asset("../..", "fuori.txt", logo));
        var progress = new List<string>();

        // SyncProgress records reports synchronously, so the list is complete when the await
        // returns. The "1/3" count includes the refused asset.
        Assert.True(await _sync.SyncAssets(7, default, new SyncProgress(progress)));
        Assert.Equal("logo", File.ReadAllText(Path.Combine(Pages, "storage", "logo.png")));
        Assert.Equal("video", File.ReadAllText(Path.Combine(Pages, "storage", "video.mp4")));
        Assert.False(File.Exists(Path.Combine(Pages, "..", "..", "fuori.txt")));
        Assert.Contains(progress, p => p.Contains("Download media 1/3"));
        Assert.Equal("?shop=7", _cloud.Requests.First().Query);

        // Stessi file: nulla da scaricare. Poi un file alterato si riscarica e uno non più elencato si cancella.
        Assert.False(await _sync.SyncAssets(7, default));
        File.WriteAllText(Path.Combine(Pages, "storage", "logo.png"), "rovinato");
        // The logo's local copy no longer matches its hash and is downloaded again; the video is
        // no longer listed and is deleted.
        Serve(Asset("storage", "logo.png", logo), new { container = (string?)null, blobName = "senza.png", uri = "/senza.png", hash = "" });
        Assert.True(await _sync.SyncAssets(7, default));
        Assert.Equal("logo", File.ReadAllText(Path.Combine(Pages, "storage", "logo.png")));
        Assert.False(File.Exists(Path.Combine(Pages, "storage", "video.mp4")));

        // Un errore del server sul download lascia la copia precedente e non è un cambiamento.
        File.WriteAllText(Path.Combine(Pages, "storage", "logo.png"), "locale");
        _cloud.Bytes("GET /storage/logo.png", Encoding.UTF8.GetBytes("errore"), 500);
        // A 500 on download keeps the local copy and reports no change.
        Assert.False(await _sync.SyncAssets(7, default));
        Assert.Equal("locale", File.ReadAllText(Path.Combine(Pages, "storage", "logo.png")));

        _cloud.Json("GET /api/asset", """{"result":"KO","data":null}""");
        // A KO asset listing throws instead of returning false.
        await Assert.ThrowsAnyAsync<Exception>(() => _sync.SyncAssets(7, default));
    }

    [Fact]
    public async Task SyncPlaylists_DownloadsNewNewerAndMissingPlaylists()
    {
        var id = Guid.NewGuid();
        var load = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"storage\pages\load");
        void Serve(DateTime? stamp) => _cloud.Json("GET /api/playlist", JsonSerializer.Serialize(new
        {
            result = "OK", data = new[] { new { uniqueId = id, name = "Vetrina", lastChange = (DateTime?)new DateTime(2026, 12, 1), timestamp = stamp } }
        }));
        // The items response is stored verbatim as the playlist's load file.
        _cloud.Json($"GET /api/playlist/{id}/active-items", """{"result":"OK","data":[1]}""");

        Serve(new DateTime(2026, 12, 1));
        Assert.True(await _sync.SyncPlaylists(7, default));
        Assert.Equal("""{"result":"OK","data":[1]}""", File.ReadAllText(Path.Combine(load, $"p_{id}.json")));
        // The playlist is stored in Params and saved to the settings file.
        Assert.Equal(("Vetrina", (DateTime?)new DateTime(2026, 12, 1)), (_params.Playlists.Single().Name, _params.Playlists.Single().LastChange));
        Assert.Contains(id.ToString(), File.ReadAllText(_settings));

        // The same timestamp with the file present downloads nothing.
        Assert.False(await _sync.SyncPlaylists(7, default));
        _cloud.Json($"GET /api/playlist/{id}/active-items", """{"result":"OK","data":[2]}""");
        Serve(new DateTime(2026, 12, 5));
        Assert.True(await _sync.SyncPlaylists(7, default));
        Assert.Contains("[2]", File.ReadAllText(Path.Combine(load, $"p_{id}.json")));
        // The stored LastChange takes the listing's timestamp, not its lastChange field.
        Assert.Equal(new DateTime(2026, 12, 5), _params.Playlists.Single().LastChange);

        // Dopo un Reset il file manca ma la data resta: la playlist si riscarica lo stesso.
        File.Delete(Path.Combine(load, $"p_{id}.json"));
        // Only the missing file triggers the download here, since the stored date already matches.
        Assert.True(await _sync.SyncPlaylists(7, default));
        Assert.Contains("[2]", File.ReadAllText(Path.Combine(load, $"p_{id}.json")));

        // Annullata durante il download delle voci: la data resta e la sincronizzazione seguente riscarica.
        _cloud.Json($"GET /api/playlist/{id}/active-items", """{"result":"OK","data":[3]}""");
        Serve(new DateTime(2026, 12, 9));
        using var cts = new CancellationTokenSource();
        // The token is cancelled during the item download. Whatever is thrown is captured, and
        // LastChange keeps its old value, so the next sync downloads again.
        await Record.ExceptionAsync(() => _sync.SyncPlaylists(7, cts.Token, new CancelOn(cts, "Download playlist")));
        Assert.Equal(new DateTime(2026, 12, 5), _params.Playlists.Single().LastChange);
        Assert.True(await _sync.SyncPlaylists(7, default));
        Assert.Contains("[3]", File.ReadAllText(Path.Combine(load, $"p_{id}.json")));
    }

    /// <summary>Progress sincrono: Progress&lt;T&gt; riporterebbe più tardi, sul pool.</summary>
    private sealed class SyncProgress(List<string> reports) : IProgress<string>
    {
        public void Report(string value) => reports.Add(value);
    }
}
