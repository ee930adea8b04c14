namespace Melmeza.Shop.WatchDog.Logging;

/// <summary>
/// Log su file giornaliero <c>watchdog-yyyyMMdd.log</c>, con i file più vecchi della conservazione
/// cancellati. Ogni riga è aperta e chiusa in append con condivisione, così più processi (WatchDog,
/// installer, helper di aggiornamento) scrivono nella stessa cartella; non solleva mai eccezioni.
/// </summary>
public sealed class FileLogger : IWatchDogLog
{
    internal const string Prefix = "watchdog-";
    private readonly string _logDir;
    private readonly int _retentionDays;
    private readonly object _lock = new();
    private DateTime _cleanedOn;

    public FileLogger(string logDir, int retentionDays)
    {
        _logDir = logDir;
        _retentionDays = retentionDays;
    }

    public void Log(string message)
    {
        var now = DateTime.Now;
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_logDir);
                if (_cleanedOn != now.Date)
                {
                    _cleanedOn = now.Date;
                    DeleteOldFiles(now);
                }
                using var stream = new FileStream(Path.Combine(_logDir, $"{Prefix}{now:yyyyMMdd}.log"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var writer = new StreamWriter(stream);
                writer.WriteLine($"[{now:yyyy-MM-dd HH:mm:ss}] {message}");
            }
            catch
            {
                // il log non deve mai fermare il WatchDog
            }
        }
    }

    private void DeleteOldFiles(DateTime now)
    {
        if (_retentionDays <= 0)
            return;
        foreach (var file in Directory.EnumerateFiles(_logDir, Prefix + "*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(file) < now.Date.AddDays(-_retentionDays))
                    File.Delete(file);
            }
            catch
            {
                // file in uso da un altro processo: si riprova domani
            }
        }
    }
}
