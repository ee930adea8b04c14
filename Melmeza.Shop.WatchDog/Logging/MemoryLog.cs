namespace Melmeza.Shop.WatchDog.Logging;

/// <summary>
/// Log in memoria dell'installer: la cartella del WatchDog installato esiste solo alla fine, dove
/// le righe vengono ricopiate con <see cref="CopyTo"/>.
/// </summary>
public sealed class MemoryLog : IWatchDogLog
{
    private readonly List<string> _lines = [];

    public void Log(string message)
    {
        lock (_lines)
            _lines.Add(message);
    }

    public void CopyTo(IWatchDogLog target)
    {
        lock (_lines)
            foreach (var line in _lines)
                target.Log(line);
    }
}
