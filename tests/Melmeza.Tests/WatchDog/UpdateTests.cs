/*
 * Exercises WatchDogHost's update check against the cloud stub. App packages replace an app's
 * files, while bad packages and plain-HTTP URLs are refused. A newer WatchDog package is staged
 * for a helper copy that applies it after shutdown. Installed versions come from the fake port's
 * Versions table, and comparing them with the manifest version decides whether to download. The
 * stub's request list shows what was fetched.
 */
using System.Text.Json.Nodes;
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Tests.Helpers;

namespace Melmeza.Tests.WatchDog;

/// <summary>Aggiornamenti dal Cloud servito sul loopback: app, pacchetti rifiutati, WatchDog stesso.</summary>
public class UpdateTests : IAsyncLifetime
{
    private readonly HostEnv _env = new();
    private readonly CloudStub _cloud = new();

    public Task InitializeAsync()
    {
        // HostEnv's app URLs are relative, so they resolve against this loopback address.
        _env.Config.CloudUrl = _cloud.Url;
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        _env.Dispose();
    }

    /// <summary>
    /// manifestOf makes the manifest hash a different zip from the one served, which forces a
    /// SHA-256 mismatch.
    /// </summary>
    private void Publish(string prefix, string version, byte[] zip, byte[]? manifestOf = null)
    {
        _cloud.Json($"GET /{prefix}/version.json", Packages.Manifest(version, manifestOf ?? zip));
        _cloud.Bytes($"GET /{prefix}/base.zip", zip);
    }

    [Fact]
    public async Task AppUpdate_SwapsTheFilesKeepsStorageSetsTheCloudAndRestartsOnlyARunningApp()
    {
        // The old install has files the package replaces, a file only it has, user data in storage
        // and production settings pointing at another cloud.
        _env.AddApp("totem", ("lib.dll", "old"), ("old-only.txt", "x"), ("storage/config/settings.json", "mio"),
            ("appsettings.Production.json", """{"Cloud":{"Url":"https://vecchio/"}}"""));
        var dir = _env.AppDir("totem");
        // Version 1.0 is installed and 1.2 is published, so an update is due.
        _env.System.Versions[Path.Combine(dir, "totem.exe")] = new Version(1, 0, 0, 0);
        Publish("totem", "1.2.0.0", Packages.Zip(("totem.exe", "new"), ("lib.dll", "new"),
            ("appsettings.Production.json", """{"Cloud":{"Url":"https://pacchetto/"},"App":{"Debug":false}}"""),
            ("storage/config/settings.json", "pacchetto"), ("storage/audio/notifica_1.wav", "wav")));
        using var host = _env.NewHost();
        // Start launches the app, so the update has a running process to stop.
        host.Start(CancellationToken.None);
        var before = _env.System.Running(Path.Combine(dir, "totem.exe"))!;

        var result = await host.CheckAllForUpdatesAsync("test");

        Assert.False(result.WatchDogUpdating);
        Assert.Equal(["App totem"], result.UpdatedApps);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "totem.exe")));
        // Files missing from the package are deleted, so outside storage the folder matches the
        // package.
        Assert.False(File.Exists(Path.Combine(dir, "old-only.txt")));
        Assert.Equal("mio", File.ReadAllText(Path.Combine(dir, "storage/config/settings.json")));
        // In storage, existing files keep their local content; only files missing locally come
        // from the package.
        Assert.Equal("wav", File.ReadAllText(Path.Combine(dir, "storage/audio/notifica_1.wav")));
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.Production.json")))!;
        // Cloud.Url is set to the host's cloud, while the package's other keys are kept.
        Assert.Equal(_cloud.Url, (string?)settings["Cloud"]!["Url"]);
        Assert.False((bool)settings["App"]!["Debug"]!);
        Assert.Equal(1, before.Stops);
        Assert.NotNull(_env.System.Running(Path.Combine(dir, "totem.exe")));
        // Two starts in all: the one from Start and the restart after the single stop.
        Assert.Equal(2, _env.System.Starts.Count);
        // The intent file stores the intent as a number: 0 here, 1 after the PlannedShutdown
        // request below.
        Assert.Contains("\"Intent\":0", File.ReadAllText(Path.Combine(_env.BaseDir, "state", "totem", "intent.json")));

        // Stessa versione già installata: nessun nuovo download.
        _env.System.Versions[Path.Combine(dir, "totem.exe")] = new Version(1, 2, 0, 0);
        // An equal version means no download, so base.zip has been requested only once in the
        // whole test.
        Assert.Empty((await host.CheckAllForUpdatesAsync("di nuovo")).UpdatedApps);
        Assert.Single(_cloud.Requests, r => r.Path == "/totem/base.zip");

        // App chiusa di proposito: l'aggiornamento ne cambia i file ma non la riavvia.
        host.Handle("totem", new WatchDogRequest { Type = WatchDogRequestType.SetIntent, Intent = Intent.PlannedShutdown });
        _env.System.Running(Path.Combine(dir, "totem.exe"))!.Exit(0);
        Publish("totem", "1.3.0.0", Packages.Zip(("totem.exe", "newer")));
        Assert.Equal(["App totem"], (await host.CheckAllForUpdatesAsync("app chiusa")).UpdatedApps);
        Assert.Equal("newer", File.ReadAllText(Path.Combine(dir, "totem.exe")));
        // The start count doesn't change, so the closed app stays closed and its intent stays at
        // planned shutdown.
        Assert.Equal(2, _env.System.Starts.Count);
        Assert.Contains("\"Intent\":1", File.ReadAllText(Path.Combine(_env.BaseDir, "state", "totem", "intent.json")));
    }

    [Fact]
    public async Task AppUpdate_RefusesAWrongSha256AndAnInsecureUrl()
    {
        _env.AddApp("totem");
        var insecure = _env.AddApp("monitor");
        insecure.VersionUrl = "http://aggiornamenti.example/monitor/version.json";
        // The manifest describes another zip, so the downloaded package fails the hash check.
        Publish("totem", "9.0.0.0", Packages.Zip(("totem.exe", "new")), manifestOf: Packages.Zip(("totem.exe", "altro")));
        using var host = _env.NewHost();
        host.Start(CancellationToken.None);

        var result = await host.CheckAllForUpdatesAsync("test");

        Assert.Empty(result.UpdatedApps);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_env.AppDir("totem"), "totem.exe")));
        Assert.All(_env.System.Processes, p => Assert.Equal(0, p.Stops));
        Assert.True(_env.Log.Has("[totem] Pacchetto rifiutato: SHA-256"));
        Assert.True(_env.Log.Has("[monitor] Aggiornamento rifiutato: URL non sicuri"));
        Assert.DoesNotContain(_cloud.Requests, r => r.Path.StartsWith("/monitor"));
        // The rejected download isn't left in the download folder.
        Assert.False(File.Exists(Path.Combine(_env.BaseDir, "download", "totem", "update.zip")));
    }

    [Fact]
    public async Task SelfUpdate_StagesThePackageStartsTheHelperAndRequestsShutdown()
    {
        _env.AddApp("totem");
        // With a WatchDog section, the host checks its own package as well as the apps' packages.
        _env.Config.WatchDog = new PackageSection { VersionUrl = "watchdog/version.json", ZipUrl = "watchdog/base.zip" };
        // A config file and a logs folder sit in the watchdog folder, so the test can see what the
        // helper copy takes.
        HostEnv.Write(_env.BaseDir, ("watchdog.json", "{}"), ("logs/watchdog-20261214.log", "riga"), ("lib.dll", "old"));
        _env.System.Versions[Path.Combine(_env.BaseDir, HostEnv.WatchDogExe)] = new Version(1, 0, 0, 0);
        Publish("watchdog", "1.0.1.0", Packages.Zip((HostEnv.WatchDogExe, "wd2"), ("lib.dll", "new")));
        Publish("totem", "9.0.0.0", Packages.Zip(("totem.exe", "new")));
        // The host isn't started, so the only recorded process start is the helper.
        using var host = _env.NewHost();
        var shutdown = false;
        host.ShutdownRequested += () => shutdown = true;

        var result = await host.CheckAllForUpdatesAsync("test");

        // When a self-update is due, the host raises ShutdownRequested.
        Assert.True(result.WatchDogUpdating);
        Assert.True(shutdown);
        var helper = Path.Combine(_env.BaseDir, "download", "helper");
        var start = _env.System.Starts.Single();
        // The helper runs from download/helper with --apply-update and the quoted target folder,
        // using its own folder as working directory.
        Assert.Equal((Path.Combine(helper, HostEnv.WatchDogExe), $"--apply-update --target \"{_env.BaseDir}\"", helper), start);
        // The helper is a copy of the current WatchDog ("wd"), not the new one, and has no logs
        // folder. The new package is unpacked in download/watchdog-staging.
        Assert.Equal("wd", File.ReadAllText(Path.Combine(helper, HostEnv.WatchDogExe)));
        Assert.False(Directory.Exists(Path.Combine(helper, "logs")));
        Assert.Equal("wd2", File.ReadAllText(Path.Combine(_env.BaseDir, "download", "watchdog-staging", HostEnv.WatchDogExe)));
        // Totem's newer package is not applied in this check, so its exe is unchanged.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_env.AppDir("totem"), "totem.exe")));
    }
}
