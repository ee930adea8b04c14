/*
 * Operating-system operations behind one interface: starting and finding processes, file versions,
 * session start time, folder permissions, the WebView2 runtime, public desktop shortcuts and the
 * WatchDog scheduled task.
 */
namespace Melmeza.Shop.WatchDog.Platform;

public interface ISystemPort
{
    /// <summary>Start an app process.</summary>
    IAppProcess Start(string exePath, string args, string workingDirectory);

    /// <summary>
    /// Returns a list because several processes may run from the same executable path.
    /// </summary>
    IReadOnlyList<IAppProcess> FindByExecutablePath(string exePath);

    /// <summary>
    /// Nullable, so callers must handle a file whose version is missing.
    /// </summary>
    Version? GetFileVersion(string exePath);

    /// <summary>Start time of the current user's session.</summary>
    DateTimeOffset GetSessionStartUtc();

    /// <summary>Let Users modify a directory.</summary>
    void GrantModifyToAllUsers(string directory);

    bool IsWebView2RuntimeInstalled();

    void InstallWebView2Runtime();

    void CreatePublicDesktopShortcut(string name, string targetExePath);
    void DeletePublicDesktopShortcut(string name);
    void RegisterWatchDogTask(string watchDogExePath);
    void StartWatchDogTask();
    bool IsWatchDogTaskRegistered();
    void UnregisterWatchDogTask();
}
