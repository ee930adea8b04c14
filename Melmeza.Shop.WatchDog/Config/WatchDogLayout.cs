namespace Melmeza.Shop.WatchDog.Config;

/// <summary>
/// Layout rules for the WatchDog package folder and how the updater applies it.
/// </summary>
public static class WatchDogLayout
{
    public const string ExeName = "Melmeza.Shop.WatchDog.exe";

    /// <summary>Top-level package entries that are never replaced in place.</summary>
    public static readonly IReadOnlyList<string> LocalEntries =
        ["watchdog.json", "logs", "state", "download"];

    /// <summary>
    /// Case-insensitive like Windows file names, so "Logs" is kept as well.
    /// </summary>
    public static bool IsLocalEntry(string name) =>
        LocalEntries.Contains(name, StringComparer.OrdinalIgnoreCase);

    public static string DownloadDir(string watchDogDir) =>
        Path.Combine(watchDogDir, "download");

    /// <summary>
    /// Staging, helper and backup all sit under download, a local entry, so package copies never
    /// overwrite them.
    /// </summary>
    public static string StagingDir(string watchDogDir) =>
        Path.Combine(DownloadDir(watchDogDir), "watchdog-staging");

    public static string HelperDir(string watchDogDir) =>
        Path.Combine(DownloadDir(watchDogDir), "helper");

    public static string BackupDir(string watchDogDir) =>
        Path.Combine(DownloadDir(watchDogDir), "watchdog-backup");

    /// <summary>Copy <paramref name="source"/> into <paramref name="target"/>, skipping local entries at top level.</summary>
    public static void CopyPackageFiles(string source, string target) => Copy(source, target, true);

    private static void Copy(string source, string target, bool topLevel)
    {
        // Each target level is created before copying; existing files are overwritten and extra
        // target files stay.
        Directory.CreateDirectory(target);

        foreach (var file in Directory.EnumerateFiles(source))
        {
            var name = Path.GetFileName(file);
            // Skipping applies only at the top level; a nested "logs" folder is still copied.
            if (topLevel && IsLocalEntry(name))
                continue;
            File.Copy(file, Path.Combine(target, name), true);
        }

        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            var name = Path.GetFileName(dir);
            if (topLevel && IsLocalEntry(name))
                continue;
            Copy(dir, Path.Combine(target, name), false);
        }
    }
}
