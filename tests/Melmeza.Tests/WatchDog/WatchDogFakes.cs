/*
 * In-memory doubles for the WatchDog's log, processes, operating system and control channel, plus
 * helpers that build zip packages and their manifests. FakeSystemPort creates FakeProcess objects
 * and records each start. Tests end a process with Exit or see Stop calls through its counter.
 * Process and version lookups go through full paths, so relative and absolute forms of the same
 * path match.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Platform;

namespace Melmeza.Tests.WatchDog;

/// <summary>Log in memoria per i test.</summary>
public sealed class ListLog : IWatchDogLog
{
    /// <summary>
    /// Every access locks the list so writes and reads from several threads don't overlap. Lines
    /// returns a copy, so callers can enumerate it while logging goes on.
    /// </summary>
    private readonly List<string> _lines = [];
    public void Log(string message) { lock (_lines) _lines.Add(message); }
    public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }
    public bool Has(string part) => Lines.Any(l => l.Contains(part));
}

public sealed class FakeProcess : IAppProcess
{
    /// <summary>
    /// The counter is shared by all instances, so ids start at 1001 and are unique within a run.
    /// </summary>
    private static int _nextId = 1000;
    public FakeProcess(string exePath) => ExePath = exePath;
    public string ExePath { get; }
    public int Id { get; } = Interlocked.Increment(ref _nextId);
    public bool HasExited { get; private set; }
    public int ExitCode { get; private set; }
    public int Stops { get; private set; }
    public void Exit(int code) { ExitCode = code; HasExited = true; }
    /// <summary>
    /// Stop counts the call and ends the process at once with code 0. The timeout is ignored.
    /// </summary>
    public void Stop(TimeSpan timeout) { Stops++; Exit(0); }
    public void Dispose() { }
}

/// <summary>Il sistema operativo dietro ISystemPort, in memoria.</summary>
public sealed class FakeSystemPort : ISystemPort
{
    public List<FakeProcess> Processes { get; } = [];
    public List<(string Exe, string Args, string Dir)> Starts { get; } = [];
    /// <summary>
    /// Version lookup ignores case, while the process lookup compares full paths exactly.
    /// </summary>
    public Dictionary<string, Version> Versions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Shortcuts { get; } = [];
    public bool TaskRegistered { get; set; }
    public int TaskStarts { get; private set; }
    public bool WebView2Installed { get; set; } = true;

    public IAppProcess Start(string exePath, string args, string workingDirectory)
    {
        lock (Processes)
        {
            // The process keeps the full path so FindByExecutablePath can match it; Starts keeps
            // the path as given.
            var p = new FakeProcess(Path.GetFullPath(exePath));
            Processes.Add(p);
            Starts.Add((exePath, args, workingDirectory));
            return p;
        }
    }

    public IReadOnlyList<IAppProcess> FindByExecutablePath(string exePath)
    {
        lock (Processes)
            return Processes.Where(p => !p.HasExited && p.ExePath == Path.GetFullPath(exePath)).ToList<IAppProcess>();
    }

    /// <summary>
    /// The cast holds because every process here comes from Start.
    /// </summary>
    public FakeProcess? Running(string exePath) => (FakeProcess?)FindByExecutablePath(exePath).FirstOrDefault();
    /// <summary>
    /// Null when the test has set no version for the path.
    /// </summary>
    public Version? GetFileVersion(string exePath) => Versions.GetValueOrDefault(Path.GetFullPath(exePath));
    /// <summary>
    /// A fixed session start, one hour before the HostEnv clock's starting instant.
    /// </summary>
    public DateTimeOffset GetSessionStartUtc() => new(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);
    public void GrantModifyToAllUsers(string directory) { }
    public bool IsWebView2RuntimeInstalled() => WebView2Installed;
    public void InstallWebView2Runtime() => WebView2Installed = true;
    /// <summary>
    /// Shortcuts are tracked by name only; the target is ignored.
    /// </summary>
    public void CreatePublicDesktopShortcut(string name, string targetExePath) => Shortcuts.Add(name);
    public void DeletePublicDesktopShortcut(string name) => Shortcuts.Remove(name);
    public void RegisterWatchDogTask(string watchDogExePath) => TaskRegistered = true;
    public void StartWatchDogTask() => TaskStarts++;
    public bool IsWatchDogTaskRegistered() => TaskRegistered;
    public void UnregisterWatchDogTask() => TaskRegistered = false;
}

public sealed class FakeWatchDogControl : IWatchDogControl
{
    public bool IsRunning { get; set; }
    public List<string> Stopped { get; } = [];
    /// <summary>
    /// Records the app id and reports success.
    /// </summary>
    public bool StopApp(string appId) { Stopped.Add(appId); return true; }
    public bool Shutdown() { IsRunning = false; return true; }
}

public static class Packages
{
    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing the
        // archive first writes the zip's central directory, so ToArray returns a complete file.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, content) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(content);
        return memory.ToArray();
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex; Manifest lowercases it.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, while {{ }} interpolates values.
    /// </summary>
    public static string Manifest(string version, byte[] zip) =>
        $$"""{"version":"{{version}}","sha256":"{{Sha256(zip).ToLowerInvariant()}}"}""";
}
