/*
 * Builds a throwaway installation in a temporary folder for the WatchDog tests: a root, one folder
 * per app under apps, and a watchdog folder holding a placeholder executable. It also holds the
 * fake system, fake clock, in-memory log and configuration that NewHost passes to each
 * WatchDogHost. Tests change state through these properties before or after creating a host.
 */
using Melmeza.Shop.WatchDog;
using Melmeza.Shop.WatchDog.Config;
using Microsoft.Extensions.Time.Testing;

namespace Melmeza.Tests.WatchDog;

/// <summary>Installazione di prova in una cartella temporanea: radice, apps\{id} e cartella del WatchDog.</summary>
public sealed class HostEnv : IDisposable
{
    public const string WatchDogExe = "Melmeza.Shop.WatchDog.exe";
    /// <summary>
    /// Each instance gets its own uniquely named folder, so test classes don't share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("melmeza-wd-").FullName;
    public string BaseDir => Path.Combine(Root, "watchdog");
    public FakeSystemPort System { get; } = new();
    /// <summary>
    /// The fake clock moves only when a test advances it.
    /// </summary>
    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero));
    public ListLog Log { get; } = new();
    public WatchDogConfig Config { get; } = new();

    public HostEnv()
    {
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(Path.Combine(BaseDir, WatchDogExe), "wd");
    }

    public string AppDir(string id) => Path.Combine(Root, "apps", id);

    /// <summary>Aggiunge alla configurazione un'app installata con i file dati.</summary>
    public AppConfig AddApp(string id, params (string Name, string Content)[] files)
    {
        // URLs are relative, id/version.json and id/base.zip, so they resolve against the
        // configured cloud and match the paths the cloud stub serves.
        var app = new AppConfig { Id = id, Name = "App " + id, Exe = id + ".exe", VersionUrl = id + "/version.json", ZipUrl = id + "/base.zip" };
        Config.Apps.Add(app);
        // The exe is written with the content "old" so update tests can tell whether it was
        // replaced.
        Write(AppDir(id), [(app.Exe, "old"), .. files]);
        return app;
    }

    public static void Write(string dir, params (string Name, string Content)[] files)
    {
        foreach (var (name, content) in files)
        {
            var path = Path.Combine(dir, name);
            // Creates parent folders so nested names such as storage/config/settings.json can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
    }

    public WatchDogHost NewHost(HttpClient? http = null) => new(Config, BaseDir, Log, System, Time, http ?? new HttpClient(), WatchDogExe);

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so leftover locked files don't fail the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
