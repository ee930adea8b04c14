namespace Melmeza.Shop.WatchDog.Platform;

/// <summary>
/// Both commands return a bool, so callers must check the outcome.
/// </summary>
public interface IWatchDogControl
{
    bool IsRunning { get; }

    /// <summary>Stop one managed app.</summary>
    bool StopApp(string appId);

    /// <summary>Graceful shutdown of the whole supervision.</summary>
    bool Shutdown();
}
