/*
 * Keeps one external application process running according to a shared intent state, and restarts
 * it with growing delays when it exits or stops sending heartbeats. Start links a cancellation
 * token, calls Initialize to adopt an already running instance or spawn one, and then runs a loop
 * that calls Tick about once a second. Tick checks for exit, then heartbeat timeout, then a due
 * scheduled restart, all under one lock that also guards the public status, heartbeat, intent,
 * stop and start methods. Restarts are scheduled only while the intent is Normal; any other intent
 * makes a stop count as voluntary.
 */
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Platform;

namespace Melmeza.Shop.WatchDog.Supervision;

public sealed class ProcessSupervisor : IDisposable
{
    private readonly ManagedApp _app;
    private readonly SupervisionSection _supervision;
    private readonly IntentState _intentState;
    private readonly IWatchDogLog _logger;
    private readonly ISystemPort _system;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards every mutable field below. Monitor locks are reentrant, so OnIntentChanged can call
    /// NotifyHeartbeat while it already holds the lock.
    /// </summary>
    private readonly object _lock = new();



    private readonly string _appPath;
    private readonly string _appDir;

    private IAppProcess? _process;
    private DateTimeOffset? _processStartedUtc;
    private DateTimeOffset _lastHeartbeatUtc;
    /// <summary>
    /// Null means no restart is pending. Once the clock reaches this value and no process is held,
    /// CheckScheduledRestart spawns the app.
    /// </summary>
    private DateTimeOffset? _restartAtUtc;
    /// <summary>
    /// Delay for the next scheduled restart. It starts at RestartMinBackoff and doubles each time a
    /// restart is scheduled, up to the maximum. For example, with min 5s and max 60s the delays are
    /// 5, 10, 20, 40, 60, 60.
    /// </summary>
    private TimeSpan _nextBackoff;
    /// <summary>
    /// Counts scheduled restarts for GetStatus. Nothing here ever resets it.
    /// </summary>
    private int _restartCount;
    private CancellationTokenSource? _cts;

    public ProcessSupervisor(ManagedApp app, IntentState intentState, IWatchDogLog logger, ISystemPort system, TimeProvider time)
    {
        _app = app;
        _supervision = app.Supervision;
        _intentState = intentState;
        _logger = logger;
        _system = system;
        _time = time;
        _appPath = app.ExePath;
        _appDir = app.Directory;
        _nextBackoff = _supervision.RestartMinBackoff;
        // Seeded with the construction time. SpawnApp and adoption overwrite it whenever a process
        // is actually held.
        _lastHeartbeatUtc = _time.GetUtcNow();
    }

    public WatchDogStatus GetStatus()
    {
        lock (_lock)
        {
            return new WatchDogStatus
            {
                Intent = _intentState.Current,
                LastHeartbeatUtc = _lastHeartbeatUtc,
                ProcessStartedUtc = _processStartedUtc,
                RestartCount = _restartCount
            };
        }
    }

    public void NotifyHeartbeat()
    {
        lock (_lock)
        {
            _lastHeartbeatUtc = _time.GetUtcNow();
        }
    }

    /// <summary>
    /// Only a switch to Normal does anything here. If no live process is held, it drops any pending
    /// restart and only tries to adopt an external instance; it does not spawn one.
    /// </summary>
    public void OnIntentChanged(Intent newIntent)
    {
        lock (_lock)
        {
            if (newIntent == Intent.Normal)
            {
                if (_process is null || _process.HasExited)
                {
                    _restartAtUtc = null;
                    if (!TryAdoptRunningProcess())
                    {
                        _logger.Log("Intent tornato a Normal ma nessun processo dell'app trovato: resto in attesa.");
                    }
                }
                // Restarts the heartbeat clock, so a process that was silent during an override is
                // not killed at once for an old timeout.
                NotifyHeartbeat();
            }
        }
    }

    public void Start(CancellationToken ct)
    {
        // Linked so that either the caller's token or Dispose can stop the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Initialize();
        _ = RunLoopAsync(_cts.Token);
    }

    /// <summary>
    /// Adotta un processo già vivo o ne avvia uno nuovo. Da chiamare prima del loop se
    /// ci si vuole assicurare che esista subito un'istanza dell'app.
    /// </summary>
    public void Initialize()
    {
        lock (_lock)
        {
            if (TryAdoptRunningProcess())
            {
                return;
            }

            if (_intentState.Current == Intent.Normal)
            {
                SpawnApp("avvio WatchDog");
            }
        }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Waits through the injected TimeProvider, so a fake clock can drive the ticks.
                await Task.Delay(TimeSpan.FromSeconds(1), _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop without running a final Tick.
                break;
            }
            Tick();
        }
    }

    /// <summary>
    /// The exit check runs first, so the heartbeat check only sees live processes. A restart
    /// scheduled by the first two checks fires in this same Tick only if the backoff is zero.
    /// </summary>
    public void Tick()
    {
        lock (_lock)
        {
            CheckProcessExited();
            CheckHeartbeatTimeout();
            CheckScheduledRestart();
        }
    }

    private void CheckProcessExited()
    {
        if (_process is null)
        {
            return;
        }

        if (!_process.HasExited)
        {
            return;
        }

        // ExitCode is read before the handle is disposed below.
        int exitCode = _process.ExitCode;
        _logger.Log($"App terminata (PID {_process.Id}, ExitCode {exitCode}).");
        _process.Dispose();
        _process = null;
        _processStartedUtc = null;

        // The process is restarted only if the intent is still Normal.
        HandleUnexpectedStopIfNeeded("terminazione processo");
    }

    private void CheckHeartbeatTimeout()
    {
        if (_process is null || _process.HasExited)
        {
            return;
        }

        if (_intentState.Current != Intent.Normal)
        {
            // In override o in shutdown pianificato non ci aspettiamo heartbeat.
            return;
        }

        if (_processStartedUtc is null)
        {
            return;
        }

        if (_supervision.HeartbeatTimeout <= TimeSpan.Zero)
        {
            // Soglia disabilitata.
            return;
        }

        // Example: with a 30s grace period and a process started 10s ago, the method returns
        // without looking at heartbeats.
        if (_time.GetUtcNow() - _processStartedUtc.Value < _supervision.StartupGracePeriod)
        {
            // Siamo dentro il periodo di tolleranza iniziale che evita falsi positivi sui
            // "nessun heartbeat" durante l'avvio dell'app.
            return;
        }

        // Example: with a 60s timeout and the last heartbeat 75s ago, elapsed is 75s, which is at
        // least 60s, so the process is stopped.
        TimeSpan elapsed = _time.GetUtcNow() - _lastHeartbeatUtc;
        if (elapsed < _supervision.HeartbeatTimeout)
        {
            return;
        }

        _logger.Log($"Nessun heartbeat da {elapsed.TotalSeconds:F0}s (soglia {_supervision.HeartbeatTimeout.TotalSeconds:F0}s): app considerata bloccata, forzo il riavvio (PID {_process.Id}).");
        KillProcess(_process, "freeze rilevato");
        _process.Dispose();
        _process = null;
        _processStartedUtc = null;

        // The intent may change to PlannedShutdown while Stop blocks. Forcing it back to Normal
        // makes the call below schedule a restart instead of treating the stop as voluntary.
        if (_intentState.Current == Intent.PlannedShutdown)
        {
            _logger.Log("PlannedShutdown dichiarato durante la chiusura per freeze: ignorato, l'app va riavviata.");
            _intentState.Set(Intent.Normal);
        }

        HandleUnexpectedStopIfNeeded("freeze rilevato");
    }

    private void CheckScheduledRestart()
    {
        if (_process is not null)
        {
            return;
        }

        if (_restartAtUtc is null)
        {
            return;
        }

        if (_time.GetUtcNow() < _restartAtUtc.Value)
        {
            return;
        }

        _restartAtUtc = null;
        SpawnApp("riavvio programmato dopo backoff");
    }

    /// <summary>
    /// For a non-Normal intent, no restart is scheduled and the backoff drops back to the minimum.
    /// The next unexpected stop after returning to Normal then waits the shortest delay.
    /// </summary>
    private void HandleUnexpectedStopIfNeeded(string reason)
    {
        Intent current = _intentState.Current;
        if (current != Intent.Normal)
        {
            // L'app ha dichiarato un'uscita volontaria (override o shutdown pianificato): non andiamo a riavviare.
            _logger.Log($"Non riavvio l'app: intento corrente = {current} (causa arresto: {reason}). In attesa che l'app torni a dichiararsi Normal.");
            ResetBackoff();
            return;
        }

        ScheduleRestart(reason);
    }

    private void ScheduleRestart(string reason)
    {
        _restartCount++;
        // Uses the current delay first and only then grows it, so the first retry waits
        // RestartMinBackoff.
        _restartAtUtc = _time.GetUtcNow() + _nextBackoff;
        _logger.Log($"Riavvio pianificato fra {_nextBackoff.TotalSeconds:F0}s (causa: {reason}, tentativo #{_restartCount}).");
        BumpBackoff();
    }

    private void BumpBackoff()
    {
        // Doubles the delay and clamps it to RestartMaxBackoff.
        TimeSpan next = _nextBackoff * 2;
        _nextBackoff = next > _supervision.RestartMaxBackoff ? _supervision.RestartMaxBackoff : next;
    }

    private void ResetBackoff()
    {
        _nextBackoff = _supervision.RestartMinBackoff;
    }

    /// <summary>
    /// Adopting first avoids starting a second instance next to one launched elsewhere. A missing
    /// executable or a failing start schedules a retry with backoff, and a successful start resets
    /// the backoff.
    /// </summary>
    private void SpawnApp(string reason)
    {
        if (TryAdoptRunningProcess())
        {
            return;
        }

        try
        {
            if (!File.Exists(_appPath))
            {
                _logger.Log("Impossibile avviare l'app: eseguibile non trovato in " + _appPath);
                ScheduleRestart("eseguibile non trovato");
                return;
            }

            _process = _system.Start(_appPath, _app.Args, _appDir);
            _processStartedUtc = _time.GetUtcNow();
            _lastHeartbeatUtc = _time.GetUtcNow();
            _logger.Log($"App avviata (PID {_process.Id}). Motivo: {reason}.");
            ResetBackoff();
        }
        catch (Exception ex)
        {
            _logger.Log("Errore durante l'avvio dell'app: " + ex.Message);
            ScheduleRestart("errore di avvio");
        }
    }

    /// <summary>
    /// Takes the first live process with the same executable path and disposes every other
    /// candidate. On success it replaces the held handle, resets the backoff and restarts both
    /// clocks, so the grace period counts from adoption. Errors are logged and reported as false.
    /// </summary>
    private bool TryAdoptRunningProcess()
    {
        try
        {
            IReadOnlyList<IAppProcess> candidates = _system.FindByExecutablePath(_appPath);
            IAppProcess? running = candidates.FirstOrDefault(p => !p.HasExited);

            // Dispose degli altri candidati morti o duplicati.
            foreach (IAppProcess candidate in candidates)
            {
                if (!ReferenceEquals(candidate, running))
                {
                    candidate.Dispose();
                }
            }

            if (running is not null)
            {
                _process?.Dispose();
                _process = running;
                ResetBackoff();
                _processStartedUtc = _time.GetUtcNow();
                _lastHeartbeatUtc = _time.GetUtcNow();
                _logger.Log($"Agganciato a processo già in esecuzione (PID {running.Id}).");
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Log("Errore durante la ricerca di un processo esistente: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Always returns true. StartNow may adopt a running instance instead of spawning one.
    /// </summary>
    public async Task<bool> RequestRestartAsync(string reason)
    {
        await StopAsync(reason).ConfigureAwait(false);
        StartNow("riavvio richiesto: " + reason);
        return true;
    }

    /// <summary>
    /// The lock is released while the process is stopped, so Tick and status calls are not blocked
    /// for the graceful timeout. During that time Tick may see the exit and schedule a restart; the
    /// final block clears it and disposes whatever process is held.
    /// </summary>
    public async Task StopAsync(string reason)
    {
        IAppProcess? current;
        lock (_lock)
        {
            current = _process;
        }

        if (current is not null && !current.HasExited)
        {
            await Task.Run(() => KillProcess(current, reason)).ConfigureAwait(false);
        }

        lock (_lock)
        {
            _process?.Dispose();
            _process = null;
            _processStartedUtc = null;
            _restartAtUtc = null;
        }
    }

    /// <summary>
    /// Resets the backoff before spawning, so a failed start retries after the minimum delay.
    /// </summary>
    public void StartNow(string reason)
    {
        lock (_lock)
        {
            ResetBackoff();
            SpawnApp(reason);
        }
    }

    private void KillProcess(IAppProcess process, string reason)
    {
        try
        {
            _logger.Log($"Arresto app (PID {process.Id}). Motivo: {reason}.");
            // Errors are only logged, so callers still go on to clear their state.
            process.Stop(_supervision.GracefulShutdownTimeout);
        }
        catch (Exception ex)
        {
            _logger.Log("Errore durante l'arresto del processo: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Exchange lets only one caller cancel and dispose the source. This stops the loop but
        // leaves the app process running.
        CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        cts?.Dispose();
    }
}
