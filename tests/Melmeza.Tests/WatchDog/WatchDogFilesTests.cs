/*
 * Tests the WatchDog's file-based parts: loading, validating and saving watchdog.json, hashing the
 * tray exit password, the daily file log with retention and tail reading, and the update helper
 * that swaps in a staged package. Each test works inside the temporary directories of its own
 * HostEnv. The update tests also use HostEnv's fake system, which records process starts.
 */
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Updating;

namespace Melmeza.Tests.WatchDog;

/// <summary>watchdog.json, password di uscita, log su file e helper di aggiornamento del WatchDog.</summary>
public class WatchDogFilesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets a fresh HostEnv
    /// and cannot see another test's files.
    /// </summary>
    private readonly HostEnv _env = new();
    public void Dispose() => _env.Dispose();

    [Fact]
    public void Config_SampleLoadsAndSaveWritesWhatLoadReads()
    {
        // The sample watchdog.json is read from the test output folder and is expected to list the
        // apps "console" and "sportello" in that order.
        var sample = ConfigLoader.Load(Path.Combine(AppContext.BaseDirectory, "watchdog.json"));
        Assert.Equal(["console", "sportello"], sample.Apps.Select(a => a.Id));
        // ApplyTo merges the first app's supervision overrides onto the global section, and the
        // merged heartbeat timeout for the sample must be 45 seconds.
        Assert.Equal(TimeSpan.FromSeconds(45), sample.Apps[0].Supervision!.ApplyTo(sample.Supervision).HeartbeatTimeout);

        // The password is set before saving so that the round trip also checks that the hash is
        // persisted.
        sample.Tray.SetExitPassword("tecnico");
        // The "nuova" folder does not exist yet, so Save has to create the missing directory.
        var path = Path.Combine(_env.Root, "nuova", "watchdog.json");
        ConfigLoader.Save(sample, path);
        var loaded = ConfigLoader.Load(path);
        Assert.Equal(sample.Tray.ExitPasswordHash, loaded.Tray.ExitPasswordHash);
        // RequiresExitPassword must not appear in the saved JSON; only the hash is written.
        Assert.DoesNotContain("RequiresExitPassword", File.ReadAllText(path));
        Assert.Equal(TimeSpan.FromHours(1), loaded.Updates.PollInterval);
    }

    /// <summary>
    /// The cases are an empty app list, an Id starting with a hyphen, an Exe given with a folder,
    /// and two Ids that differ only in case, which still count as duplicates.
    /// </summary>
    [Theory]
    [InlineData("""{"Apps":[]}""", "Nessuna app configurata")]
    [InlineData("""{"Apps":[{"Id":"-x","Exe":"x.exe"}]}""", "Id app non valido")]
    [InlineData("""{"Apps":[{"Id":"pos","Exe":"bin/x.exe"}]}""", "Exe mancante o non valido")]
    [InlineData("""{"Apps":[{"Id":"pos","Exe":"a.exe"},{"Id":"POS","Exe":"b.exe"}]}""", "Id app duplicato")]
    public void Config_InvalidFilesThrow(string json, string error)
    {
        var path = Path.Combine(_env.Root, "watchdog.json");
        File.WriteAllText(path, json);
        // Only part of the message is checked, so any exception type passes.
        var ex = Assert.ThrowsAny<Exception>(() => ConfigLoader.Load(path));
        Assert.Contains(error, ex.Message);
        // Il tray riletto a ogni uscita ripiega sulla sezione letta all'avvio.
        var atStartup = new TraySection();
        // Assert.Same requires the very instance passed in to come back, not an equal copy.
        Assert.Same(atStartup, Melmeza.Shop.WatchDog.Program.ReadTray(path, atStartup));
    }

    [Fact]
    public void ExitPassword_HashVerifiesOnlyTheRightPassword()
    {
        var tray = new TraySection();
        // A fresh TraySection has no password, so an empty entry is accepted.
        Assert.True(tray.AcceptsExitPassword(""));
        tray.SetExitPassword("Tecnico!1");
        Assert.StartsWith("pbkdf2-sha256$", tray.ExitPasswordHash);
        // Hashing the same password again gives a different string, so checks must go through
        // Verify and not compare strings.
        Assert.NotEqual(tray.ExitPasswordHash, PasswordHash.Create("Tecnico!1"));
        Assert.True(tray.AcceptsExitPassword("Tecnico!1"));
        // Verification is case-sensitive.
        Assert.False(tray.AcceptsExitPassword("tecnico!1"));
        // A malformed hash and an unknown scheme both give false instead of an exception.
        Assert.False(PasswordHash.Verify("x", "pbkdf2-sha256$1000$@@$@@"));
        Assert.False(PasswordHash.Verify("x", "md5$x"));
        // Setting an empty password clears the requirement.
        tray.SetExitPassword("");
        Assert.False(tray.RequiresExitPassword);
    }

    [Fact]
    public void Logs_DailyFileWithRetentionAndTailOfTheLatest()
    {
        var dir = Path.Combine(_env.Root, "logs");
        HostEnv.Write(dir, ("watchdog-20260101.log", "vecchio"), ("watchdog-20261213.log", "ieri"));
        // With the 30-day retention given at construction, the file written 40 days ago must be
        // deleted and the one from a day ago kept.
        File.SetLastWriteTime(Path.Combine(dir, "watchdog-20260101.log"), DateTime.Now.AddDays(-40));
        File.SetLastWriteTime(Path.Combine(dir, "watchdog-20261213.log"), DateTime.Now.AddDays(-1));
        var memory = new MemoryLog();
        // Twenty lines are logged in parallel, so MemoryLog must accept concurrent writes. CopyTo
        // then replays them into the file logger.
        Parallel.For(0, 20, i => memory.Log($"riga {i}"));
        var logger = new FileLogger(dir, 30);
        memory.CopyTo(logger);
        logger.Log("ultima");

        Assert.False(File.Exists(Path.Combine(dir, "watchdog-20260101.log")));
        Assert.True(File.Exists(Path.Combine(dir, "watchdog-20261213.log")));
        var today = Path.Combine(dir, $"watchdog-{DateTime.Now:yyyyMMdd}.log");
        Assert.Equal(today, LogTail.LatestFile(dir));
        // 20 replayed lines plus "ultima" make 21 lines in today's file.
        Assert.Equal(21, File.ReadAllLines(today).Length);
        var tail = LogTail.Read(dir, 2).ToList();
        Assert.Equal(2, tail.Count);
        // Each line is prefixed with a "[yyyy-MM-dd HH:mm:ss] " timestamp, and the last line read
        // by the tail is the newest one.
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] ultima$", tail[1]);
        // A missing log directory yields null and an empty sequence, not an exception.
        Assert.Null(LogTail.LatestFile(Path.Combine(_env.Root, "assente")));
        Assert.Empty(LogTail.Read(Path.Combine(_env.Root, "assente"), 10));
    }

    /// <summary>
    /// The folder from which the update helper takes the new package.
    /// </summary>
    private string Staging => Path.Combine(_env.BaseDir, "download", "watchdog-staging");

    [Fact]
    public void UpdateHelper_SwapsThePackageAndKeepsTheLocalEntries()
    {
        // The current install holds a library, the local config, a log folder and a library that
        // is not in the package.
        HostEnv.Write(_env.BaseDir, ("lib.dll", "old"), ("watchdog.json", "conf"), ("logs/x.log", "log"), ("obsoleto.dll", "x"));
        HostEnv.Write(Staging, (HostEnv.WatchDogExe, "wd2"), ("lib.dll", "new"), ("plugins/p.dll", "p"), ("watchdog.json", "pacchetto"));

        // The trailing slash on the base directory must be tolerated. The one-second TimeSpan
        // limits how long Run waits for the WatchDog. The returned value is an exit code, and 0
        // means success.
        var exit = new WatchDogUpdateHelper(_env.BaseDir + "/", HostEnv.WatchDogExe, _env.Log, _env.System, TimeSpan.FromSeconds(1)).Run();

        Assert.Equal(0, exit);
        Assert.Equal("wd2", File.ReadAllText(Path.Combine(_env.BaseDir, HostEnv.WatchDogExe)));
        Assert.Equal("p", File.ReadAllText(Path.Combine(_env.BaseDir, "plugins", "p.dll")));
        // The local watchdog.json survives, and the copy shipped in the package is ignored. The
        // logs folder is kept, and files missing from the package are removed.
        Assert.Equal("conf", File.ReadAllText(Path.Combine(_env.BaseDir, "watchdog.json")));
        Assert.True(File.Exists(Path.Combine(_env.BaseDir, "logs", "x.log")));
        Assert.False(File.Exists(Path.Combine(_env.BaseDir, "obsoleto.dll")));
        // Replaced files are kept under download/watchdog-backup.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_env.BaseDir, "download", "watchdog-backup", "lib.dll")));
        // After the swap the WatchDog is started once.
        Assert.Equal(1, _env.System.TaskStarts);
    }

    [Fact]
    public void UpdateHelper_RollsBackWhenACopyFailsAndWaitsForTheWatchDog()
    {
        HostEnv.Write(_env.BaseDir, ("lib.dll", "old"));
        HostEnv.Write(Staging, (HostEnv.WatchDogExe, "wd2"), ("a.dll", "new"));
        // A symbolic link to a missing target makes the copy fail partway through the update.
        File.CreateSymbolicLink(Path.Combine(Staging, "z-rotto.dll"), Path.Combine(_env.Root, "non-esiste"));

        Assert.Equal(1, new WatchDogUpdateHelper(_env.BaseDir, HostEnv.WatchDogExe, _env.Log, _env.System, TimeSpan.FromSeconds(1)).Run());
        // The executable is back to the content it had before the update.
        Assert.Equal("wd", File.ReadAllText(Path.Combine(_env.BaseDir, HostEnv.WatchDogExe)));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_env.BaseDir, "lib.dll")));
        Assert.False(File.Exists(Path.Combine(_env.BaseDir, "a.dll")));
        Assert.True(_env.Log.Has("File precedenti ripristinati"));

        // Un WatchDog che non si chiude: nessun file toccato, riparte la versione attuale.
        _env.System.Start(Path.Combine(_env.BaseDir, HostEnv.WatchDogExe), "", _env.BaseDir);
        Assert.Equal(1, new WatchDogUpdateHelper(_env.BaseDir, HostEnv.WatchDogExe, _env.Log, _env.System, TimeSpan.FromMilliseconds(300)).Run());
        Assert.Equal("old", File.ReadAllText(Path.Combine(_env.BaseDir, "lib.dll")));
        Assert.Equal(2, _env.System.TaskStarts);
    }
}
