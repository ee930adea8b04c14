using System.Text.Json;
using Melmeza.Shop.WatchDog.Client.Contracts;

namespace Melmeza.Shop.WatchDog.Supervision;

/// <summary>
/// Intent corrente del WatchDog, salvato in intent.json nella cartella di stato insieme all'istante di
/// inizio della sessione: un riavvio del WatchDog nella stessa sessione di Windows ritrova l'intent, mentre
/// un file di un'altra sessione viene ignorato e si riparte dal default.
/// </summary>
public sealed class IntentState
{
    /// <summary>
    /// Session start times that differ by less than this count as the same session. For example,
    /// 08:00:00 and 08:00:40 match, while 08:00:00 and 08:02:00 do not.
    /// </summary>
    private static readonly TimeSpan SameSessionTolerance = TimeSpan.FromMinutes(1);

    private readonly string _statePath;
    private readonly DateTimeOffset _sessionStartUtc;
    private readonly object _lock = new();
    private Intent _current;

    public IntentState(string stateDir, DateTimeOffset sessionStartUtc)
    {
        Directory.CreateDirectory(stateDir);
        _statePath = Path.Combine(stateDir, "intent.json");
        _sessionStartUtc = sessionStartUtc;
        // The saved intent is read once, here. Later changes come only through Set.
        _current = Load();
    }

    public Intent Current
    {
        get
        {
            lock (_lock)
            {
                return _current;
            }
        }
    }

    public void Set(Intent intent)
    {
        lock (_lock)
        {
            _current = intent;
            // Saving inside the lock writes the file in the same order as the in-memory changes.
            Save();
        }
    }

    private Intent Load()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                var data = JsonSerializer.Deserialize<StateData>(File.ReadAllText(_statePath));
                if (data is not null)
                {
                    // A file without a session start is treated as coming from another session.
                    var sameSession = data.SessionStartUtc.HasValue
                        && (data.SessionStartUtc.Value - _sessionStartUtc).Duration() < SameSessionTolerance;
                    if (sameSession)
                    {
                        return data.Intent;
                    }
                }
            }
        }
        catch
        {
            // stato non leggibile: si riparte dal default
        }

        return Intent.Normal;
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(new StateData { Intent = _current, SessionStartUtc = _sessionStartUtc });
            // A failed write is ignored, so after a restart the older file, or the default, may
            // come back.
            File.WriteAllText(_statePath, json);
        }
        catch
        {
            // best-effort: in memoria resta il valore corrente
        }
    }

    private sealed class StateData
    {
        public Intent Intent { get; set; }

        public DateTimeOffset? SessionStartUtc { get; set; }
    }
}
