/*
 * Tests the restart loop of ProcessSupervisor with HostEnv's fake clock and fake processes. The
 * supervisor acts only inside Tick, so Advance moves the clock first and then ticks once. Delays
 * are read back from the log lines that announce a scheduled restart. The settings make backoff
 * run from 1 to 4 seconds and let a heartbeat lapse after 30 seconds.
 */
using System.Text.RegularExpressions;
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.WatchDog.Config;
using Melmeza.Shop.WatchDog.Supervision;

namespace Melmeza.Tests.WatchDog;

/// <summary>ProcessSupervisor sull'orologio finto: backoff dei riavvii e blocco per heartbeat mancante.</summary>
public class SupervisorTests : IDisposable
{
    private readonly HostEnv _env = new();
    private readonly ManagedApp _app;
    private readonly IntentState _intent;
    private readonly ProcessSupervisor _supervisor;

    public SupervisorTests()
    {
        var config = _env.AddApp("totem");
        _app = new ManagedApp(config, _env.AppDir("totem"), new SupervisionSection
        {
            RestartMinBackoff = TimeSpan.FromSeconds(1),
            RestartMaxBackoff = TimeSpan.FromSeconds(4),
            HeartbeatTimeout = TimeSpan.FromSeconds(30),
            StartupGracePeriod = TimeSpan.FromSeconds(30)
        });
        // Intent is kept under state/totem in the watchdog folder. The session start comes from
        // the fake port.
        _intent = new IntentState(Path.Combine(_env.BaseDir, "state", "totem"), _env.System.GetSessionStartUtc());
        _supervisor = new ProcessSupervisor(_app, _intent, _env.Log, _env.System, _env.Time);
    }

    public void Dispose() => _env.Dispose();

    private void Advance(double seconds)
    {
        _env.Time.Advance(TimeSpan.FromSeconds(seconds));
        _supervisor.Tick();
    }

    /// <summary>
    /// Pulls the seconds out of each "Riavvio pianificato fra Ns" line, in log order.
    /// </summary>
    private List<int> Delays() => _env.Log.Lines
        .Select(l => Regex.Match(l, @"Riavvio pianificato fra (\d+)s")).Where(m => m.Success)
        .Select(m => int.Parse(m.Groups[1].Value)).ToList();

    [Fact]
    public void Restart_BackoffGrowsAcrossFailedStartsAndResetsAfterAStart()
    {
        // Without the exe every start fails. Attempts at 0, 1, 3 and 7 seconds schedule waits of
        // 1, 2, 4 and then 4 again, because the maximum is 4. The last 3.9 seconds stop short of
        // the next try at 11.
        File.Delete(_app.ExePath);
        _supervisor.Initialize();
        Advance(0.9);
        Advance(0.1);
        Advance(2);
        Advance(4);
        Advance(3.9);
        Assert.Equal([1, 2, 4, 4], Delays());
        Assert.Empty(_env.System.Starts);

        File.WriteAllText(_app.ExePath, "exe");
        // The extra 0.1 second reaches 11. The exe exists by then, so the start succeeds with the
        // app folder as working directory.
        Advance(0.1);
        var process = Assert.Single(_env.System.Processes);
        Assert.Equal((_app.ExePath, _app.Directory), (_env.System.Starts[0].Exe, _env.System.Starts[0].Dir));

        process.Exit(3);
        // Advance(0) ticks without moving the clock, so the exit is seen at once. After a
        // successful start the wait goes back to 1 second.
        Advance(0);
        Assert.Equal(1, Delays().Last());
        Advance(1);
        Assert.Equal(2, _env.System.Processes.Count);
        // Five restarts: the attempts at 1, 3, 7 and 11 seconds plus the one after the exit. The
        // first start in Initialize is not counted.
        Assert.Equal(5, _supervisor.GetStatus().RestartCount);
    }

    [Fact]
    public void Freeze_WithoutHeartbeatTheAppIsStoppedAndRestarted()
    {
        // AddApp wrote the exe, so Initialize starts the process at once.
        _supervisor.Initialize();
        var first = _env.System.Processes.Single();
        // The heartbeat comes at 20 seconds. At 40 seconds only 20 have passed since it, which is
        // under the 30-second timeout. At 71 seconds 51 have passed, so the process is stopped,
        // and a new one starts a second later at the minimum backoff.
        Advance(20);
        _supervisor.NotifyHeartbeat();
        Advance(20);
        Assert.Equal(0, first.Stops);
        Advance(31);
        Assert.Equal(1, first.Stops);
        Advance(1);
        var second = _env.System.Processes.Last();
        Assert.NotSame(first, second);

        // Con l'uscita pianificata non si controlla l'heartbeat e la chiusura non porta a un riavvio.
        _intent.Set(Intent.PlannedShutdown);
        Advance(120);
        Assert.Equal(0, second.Stops);
        second.Exit(0);
        Advance(60);
        Assert.Equal(2, _env.System.Processes.Count);
        // Going back to Normal after a planned exit does not start the app again on its own.
        _intent.Set(Intent.Normal);
        _supervisor.OnIntentChanged(Intent.Normal);
        Advance(60);
        Assert.Equal(2, _env.System.Processes.Count);
    }
}
