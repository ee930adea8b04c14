namespace Melmeza.Shop.WatchDog.Logging;

/// <summary>Log di una singola app: ogni riga porta il prefisso <c>[id]</c>.</summary>
public sealed class AppLog : IWatchDogLog
{
    private readonly IWatchDogLog _inner;
    private readonly string _appId;

    public AppLog(IWatchDogLog inner, string appId)
    {
        _inner = inner;
        _appId = appId;
    }

    public void Log(string message) => _inner.Log($"[{_appId}] {message}");
}
