/*
 * Runs the installer against a local cloud stub that serves a catalog of three apps, each with a
 * manifest and a zip, and against a source folder holding the WatchDog's files. The installer
 * works in a pc folder inside the HostEnv root and reaches the operating system only through the
 * fake port. Results are read from files on disk, the fake's flags and the returned outcome. A
 * test can replace a served response before calling the installer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Installing;
using Melmeza.Tests.Helpers;

namespace Melmeza.Tests.WatchDog;

/// <summary>Installer contro un catalogo servito dal test: installazione, rifiuti, ripristino, disinstallazione.</summary>
public class InstallerTests : IAsyncLifetime
{
    private readonly HostEnv _env = new();
    private readonly CloudStub _cloud = new();
    private readonly FakeWatchDogControl _control = new();
    /// <summary>
    /// The installer copies the watchdog folder's files from here; the check on the "wd" exe
    /// content proves it.
    /// </summary>
    private readonly string _source = Directory.CreateTempSubdirectory("melmeza-wdsrc-").FullName;
    private Installer _installer = null!;

    private string Root => Path.Combine(_env.Root, "pc");
    private string AppDir(string id) => Path.Combine(Root, "apps", id);

    public Task InitializeAsync()
    {
        HostEnv.Write(_source, (HostEnv.WatchDogExe, "wd"), ("watchdog.json", "{}"));
        // Fields are id, name, exclusive group and whether the web runtime is required. Totem and
        // monitor share the postazione group and exclude each other; sportello has no group.
        var apps = new[] { ("totem", "Totem", "postazione", true), ("monitor", "Monitor", "postazione", true), ("sportello", "Sportello", (string?)null, false) };
        _cloud.Json("GET /install/catalog.json", JsonSerializer.Serialize(new
        {
            watchDog = new { versionUrl = "watchdog/version.json", zipUrl = "watchdog/base.zip" },
            apps = apps.Select(a => new { id = a.Item1, name = a.Item2, exe = a.Item1 + ".exe", versionUrl = a.Item1 + "/version.json", zipUrl = a.Item1 + "/base.zip", exclusiveGroup = a.Item3, requiresWebView2 = a.Item4 })
        }));
        foreach (var (id, _, _, _) in apps)
        {
            // Each package points its production settings at another cloud, so the tests can see
            // the installer rewrite the URL.
            var zip = Packages.Zip((id + ".exe", "exe " + id), ("appsettings.Production.json", """{"Cloud":{"Url":"https://pacchetto/"}}"""));
            // The manifest carries the SHA-256 of this exact zip, so downloads pass the check
            // unless a test replaces the manifest.
            _cloud.Json($"GET /{id}/version.json", Packages.Manifest("2.0.0.0", zip));
            _cloud.Bytes($"GET /{id}/base.zip", zip);
        }
        _installer = new Installer(new InstallerOptions { Root = Root, CloudUrl = _cloud.Url, WatchDogSourceDir = _source },
            _env.Log, _env.System, _control, new HttpClient(), TimeProvider.System);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        _env.Dispose();
        Directory.Delete(_source, true);
    }

    [Fact]
    public async Task Install_DeploysTheSelectionAndRegistersTheWatchDog()
    {
        // The runtime starts out missing, so installing totem has to add it.
        _env.System.WebView2Installed = false;
        // The code has surrounding spaces so the test can check that it is trimmed. Its keys are
        // looked up ignoring case.
        var settings = new InstallSettings
        {
            DeviceCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["totem"] = " T1 " },
            ExitPassword = "segreta"
        };

        var outcome = await _installer.InstallAsync(["sportello", "totem"], settings);

        Assert.Null(outcome.Error);
        Assert.Equal(0, outcome.ExitCode);
        // The outcome lists apps in the requested order, not in catalog order.
        Assert.Equal([("sportello", AppChange.Installed), ("totem", AppChange.Installed)], outcome.Apps.Select(a => (a.Id, a.Change)));
        Assert.Equal("exe totem", File.ReadAllText(Path.Combine(AppDir("totem"), "totem.exe")));
        // Only apps given a code get storage/config/code.dat.
        Assert.Equal("T1", File.ReadAllText(Path.Combine(AppDir("totem"), "storage", "config", "code.dat")));
        Assert.False(File.Exists(Path.Combine(AppDir("sportello"), "storage", "config", "code.dat")));
        var production = JsonNode.Parse(File.ReadAllText(Path.Combine(AppDir("sportello"), "appsettings.Production.json")))!;
        // Cloud.Url in the production settings is replaced by the cloud the installer used.
        Assert.Equal(_cloud.Url, (string?)production["Cloud"]!["Url"]);
        var config = ConfigLoader.Load(Path.Combine(Root, "watchdog", "watchdog.json"));
        Assert.Equal(["sportello", "totem"], config.Apps.Select(a => a.Id));
        Assert.Equal("watchdog/base.zip", config.WatchDog!.ZipUrl);
        // The exit password is stored in watchdog.json in a form the tray can check. Only the same
        // text is accepted.
        Assert.True(config.Tray.AcceptsExitPassword("segreta"));
        Assert.False(config.Tray.AcceptsExitPassword("altra"));
        Assert.Equal("wd", File.ReadAllText(Path.Combine(Root, "watchdog", HostEnv.WatchDogExe)));
        // No temporary file is left beside watchdog.json once it is written.
        Assert.False(File.Exists(Path.Combine(Root, "watchdog", "watchdog.json.tmp")));
        Assert.True(_env.System.TaskRegistered);
        // The scheduled task is registered and started exactly once.
        Assert.Equal(1, _env.System.TaskStarts);
        Assert.True(_env.System.WebView2Installed);
        Assert.Equal(["Melmeza Sportello", "Melmeza Totem"], _env.System.Shortcuts.Order());

        // Selezioni rifiutate: nulla cambia.
        var conflict = await _installer.InstallAsync(["totem", "monitor"]);
        Assert.Contains("si escludono", conflict.Error);
        Assert.Equal(1, conflict.ExitCode);
        var unknown = await _installer.InstallAsync(["cassa"]);
        Assert.Contains("App sconosciuta: 'cassa'", unknown.Error);
        Assert.False(Directory.Exists(AppDir("monitor")));
        Assert.Equal(2, ConfigLoader.Load(Path.Combine(Root, "watchdog", "watchdog.json")).Apps.Count);

        // Il totem lascia il posto al monitor dello stesso gruppo: la sua cartella va in _removed.
        var swap = await _installer.InstallAsync(["sportello", "monitor"]);
        Assert.Equal([("sportello", AppChange.Unchanged), ("monitor", AppChange.Installed), ("totem", AppChange.Removed)],
            swap.Apps.Select(a => (a.Id, a.Change)));
        Assert.False(Directory.Exists(AppDir("totem")));
        // The removed app's folder is moved into apps/_removed under a name starting with its id.
        Assert.Single(Directory.GetDirectories(Path.Combine(Root, "apps", "_removed"), "totem-*"));
    }

    [Fact]
    public async Task Install_RefusesAPackageWithTheWrongSha256()
    {
        // The manifest now hashes a different zip while base.zip stays the same, so the downloaded
        // bytes can't match.
        _cloud.Json("GET /sportello/version.json", Packages.Manifest("2.0.0.0", Packages.Zip(("altro", ""))));

        var outcome = await _installer.InstallAsync(["sportello"]);

        Assert.Equal(AppChange.Failed, outcome.Apps.Single().Change);
        Assert.Contains("SHA-256", outcome.Apps.Single().Detail);
        Assert.NotEqual(0, outcome.ExitCode);
        // A failed package leaves no app folder and registers no task.
        Assert.False(Directory.Exists(AppDir("sportello")));
        Assert.False(_env.System.TaskRegistered);
    }

    [Fact]
    public async Task ResetUninstallAndReactivate()
    {
        await _installer.InstallAsync(["sportello"]);
        HostEnv.Write(AppDir("sportello"), ("storage/dati.txt", "dati"));

        // The callback receives the app and decides. Returning false cancels the reset and keeps
        // the data.
        var refused = await _installer.ResetAsync("sportello", _ => false);
        Assert.Contains("annullato", refused.Error);
        Assert.True(File.Exists(Path.Combine(AppDir("sportello"), "storage", "dati.txt")));

        // Reset moves the folder, data included, into _removed and installs a fresh copy from the
        // package.
        var reset = await _installer.ResetAsync("sportello", app => app.Id == "sportello");
        Assert.Equal(AppChange.Reset, reset.Apps.Single().Change);
        Assert.False(File.Exists(Path.Combine(AppDir("sportello"), "storage", "dati.txt")));
        Assert.True(File.Exists(Path.Combine(AppDir("sportello"), "sportello.exe")));
        var archived = Assert.Single(Directory.GetDirectories(Path.Combine(Root, "apps", "_removed")));
        Assert.Equal("dati", File.ReadAllText(Path.Combine(archived, "storage", "dati.txt")));

        // Uninstall removes the task and the shortcuts but keeps the app files. Its message holds
        // the command line to install again.
        var uninstall = _installer.Uninstall();
        Assert.Equal(AppChange.Uninstalled, uninstall.Apps.Single().Change);
        Assert.Contains("--install --apps sportello", uninstall.Message);
        Assert.False(_env.System.TaskRegistered);
        Assert.Empty(_env.System.Shortcuts);
        Assert.True(File.Exists(Path.Combine(AppDir("sportello"), "sportello.exe")));

        // Installing an app whose files are still present reports Reactivated and registers the
        // task again.
        var reactivated = await _installer.InstallAsync(["sportello"]);
        Assert.Equal(AppChange.Reactivated, reactivated.Apps.Single().Change);
        Assert.True(_env.System.TaskRegistered);
    }
}
