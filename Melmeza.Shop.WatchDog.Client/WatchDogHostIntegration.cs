/*
 * Keeps a host app linked to its watchdog pipe. It finds a pipe that answers, sends periodic
 * heartbeats, and falls back to a background retry loop whenever the link drops. StartAsync makes
 * the first attempt; after that, TryConnectAsync, ReconnectLoopAsync and SendHeartbeatAsync hand
 * control among themselves, sharing the chosen client, the timer and the volatile flags.
 * SignalPlannedShutdown and Dispose end this cycle.
 */
using Melmeza.Shop.WatchDog.Client.Contracts;

namespace Melmeza.Shop.WatchDog.Client;

/// <summary>
/// Aggancio WatchDog per un host (WPF/MAUI): heartbeat 10s, reconnect 10s,
/// intent PlannedShutdown, restart/update, riconnessione, segnale di spegnimento pulito.
/// Il heartbeat viene inviato tramite <paramref name="scheduler"/>.
/// </summary>
public sealed class WatchDogHostIntegration : IDisposable
{
    /// <summary>
    /// Pipes are tried in order, the current name first and the legacy name second; the first to
    /// accept the start handshake wins.
    /// </summary>
    private readonly WatchDogClient[] _candidates;
    private readonly Action<Action> _scheduler;
    private readonly Action<string>? _log;
    private WatchDogClient _client;
    private Timer? _heartbeatTimer;
    private CancellationTokenSource? _lifetimeCts;
    /// <summary>
    /// Volatile because timer callbacks, pool continuations and the caller's thread all read these
    /// flags.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _shuttingDown;

    public WatchDogHostIntegration(string programName, Action<Action> scheduler, Action<string>? log = null, string? legacyProgramName = null)
    {
        _candidates = legacyProgramName == null
            ? new[] { new WatchDogClient(programName) }
            : new[] { new WatchDogClient(programName), new WatchDogClient(legacyProgramName) };
        _client = _candidates[0];
        _scheduler = scheduler;
        _log = log;
    }

    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan ReconnectInterval { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Applies to each attempt, so with a legacy name one failed connect round can take about 2 × 3
    /// s before the 10 s wait.
    /// </summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(3);

    public bool IsConnected => _connected;

    public event EventHandler? WdConnected;
    public event EventHandler? WdDisconnected;

    /// <summary>Tenta di agganciarsi al WatchDog; se non risponde entro il primo tentativo,
    /// resta in retry leggero ogni <see cref="ReconnectInterval"/> anche dopo l'avvio.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        _lifetimeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var connectedNow = await TryConnectAsync().ConfigureAwait(false);
        if (!connectedNow)
            _ = ReconnectLoopAsync(_lifetimeCts.Token);
    }

    private async Task<bool> TryConnectAsync()
    {
        foreach (var c in _candidates)
        {
            // A SetIntent Normal request doubles as the handshake; a success selects that client
            // and starts heartbeats.
            var resp = await c.SendAsync(new WatchDogRequest { Type = WatchDogRequestType.SetIntent, Intent = Intent.Normal, Reason = "app-start" }, RequestTimeout).ConfigureAwait(false);
            if (resp.Success)
            {
                _client = c;
                SetConnected(true);
                StartHeartbeatTimer();
                return true;
            }
        }
        return false;
    }

    private async Task ReconnectLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_shuttingDown)
        {
            // Waits before each attempt because the caller has just failed one; cancellation ends
            // the loop quietly.
            try { await Task.Delay(ReconnectInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            if (await TryConnectAsync().ConfigureAwait(false))
                return;
        }
    }

    private void StartHeartbeatTimer()
    {
        _heartbeatTimer?.Dispose();
        // The first tick comes after one full interval, and the callback only hands the send to
        // the scheduler without awaiting it.
        _heartbeatTimer = new Timer(_ => _scheduler(() => _ = SendHeartbeatAsync()), null, HeartbeatInterval, HeartbeatInterval);
    }

    private async Task SendHeartbeatAsync()
    {
        if (_shuttingDown) return;
        var resp = await _client.SendAsync(new WatchDogRequest { Type = WatchDogRequestType.Heartbeat }, RequestTimeout).ConfigureAwait(false);
        // A failure while connected stops heartbeats and restarts the retry loop. Once the pipe
        // answers again, the loop restarts the timer through TryConnectAsync.
        if (!resp.Success && _connected)
        {
            // WatchDog perso: la app continua normalmente
            SetConnected(false);
            _heartbeatTimer?.Dispose();
            if (_lifetimeCts is not null && !_lifetimeCts.IsCancellationRequested)
                _ = ReconnectLoopAsync(_lifetimeCts.Token);
        }
        else if (resp.Success && !_connected)
        {
            SetConnected(true);
        }
    }

    private void SetConnected(bool connected)
    {
        // Events and the log fire only on a real change, so repeated failures raise a single
        // WdDisconnected.
        if (_connected == connected) return;
        _connected = connected;
        _log?.Invoke(connected ? "WatchDog: connesso" : "WatchDog: disconnesso");
        var handler = connected ? WdConnected : WdDisconnected;
        handler?.Invoke(this, EventArgs.Empty);
    }

    public Task<WatchDogResponse> SetIntentAsync(Intent intent, string? reason = null) =>
        _client.SendAsync(new WatchDogRequest { Type = WatchDogRequestType.SetIntent, Intent = intent, Reason = reason }, RequestTimeout);

    /// <summary>Chiede al WatchDog di riavviare l'app.</summary>
    public Task<WatchDogResponse> RestartAppAsync(string? reason = null) =>
        _client.SendAsync(new WatchDogRequest { Type = WatchDogRequestType.RequestRestart, Reason = reason }, RequestTimeout);

    /// <summary>Chiede al WatchDog una verifica degli aggiornamenti.</summary>
    public Task<WatchDogResponse> RequestUpdateCheckAsync() =>
        _client.SendAsync(new WatchDogRequest { Type = WatchDogRequestType.RequestUpdateCheck }, RequestTimeout);

    /// <summary>Legge lo stato di sessione dal WatchDog sulla pipe dell'app.</summary>
    public Task<WatchDogResponse> GetStatusAsync() =>
        _client.SendAsync(new WatchDogRequest { Type = WatchDogRequestType.GetStatus }, RequestTimeout);

    /// <summary>Da chiamare nel percorso di chiusura volontaria (Closing), prima del processo chiuso,
    /// perche' altrimenti non c'e' tempo per comunicare col WatchDog.</summary>
    public void SignalPlannedShutdown(string reason)
    {
        // Runs at most once, and setting the flag first also stops pending heartbeats and any
        // retry loop at its next check.
        if (_shuttingDown) return;
        _shuttingDown = true;
        // The timer is stopped before the blocking send, so no further ticks start heartbeats.
        _heartbeatTimer?.Dispose();
        // Synchronous with a 2 s cap because a closing host cannot await; a failure is only
        // logged.
        var resp = _client.SendSync(new WatchDogRequest { Type = WatchDogRequestType.SetIntent, Intent = Intent.PlannedShutdown, Reason = reason }, TimeSpan.FromSeconds(2));
        if (!resp.Success)
            _log?.Invoke($"WatchDog: SignalPlannedShutdown non confermato ({resp.Error})");
    }

    public void Dispose()
    {
        _heartbeatTimer?.Dispose();
        // Cancelling ends a pending retry delay; no shutdown intent is sent here.
        _lifetimeCts?.Cancel();
        _lifetimeCts?.Dispose();
    }
}
