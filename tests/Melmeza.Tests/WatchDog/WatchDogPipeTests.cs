/*
 * Runs the WatchDog end to end over real named pipes. A ControlPipeServer passes each request to a
 * host built from HostEnv, which has a fake clock and fake processes. Clients send the requests
 * through WatchDogHostIntegration, WatchDogClient or PipeWatchDogControl. Pipe names come from
 * Guid-based ids, so concurrent tests never share a pipe. Requests sent one after another are
 * spaced with Pause.
 */
using Melmeza.Shop.WatchDog.Client;
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.WatchDog.Ipc;

namespace Melmeza.Tests.WatchDog;

/// <summary>Un'app parla con il WatchDog: WatchDogClient → ControlPipeServer → WatchDogHost → ProcessSupervisor.</summary>
public class WatchDogPipeTests
{
    /// <summary>
    /// Su Linux la pipe a istanza singola è un socket che il server chiude e riapre dopo ogni
    /// risposta: un client che si collega in quell'istante resta senza risposta. Su Windows il client
    /// attende l'istanza libera; qui le richieste in sequenza si distanziano.
    /// </summary>
    private static Task Pause() => Task.Delay(150);

    /// <summary>
    /// Polls up to 100 times at 50 ms (about 5 seconds), then asserts once more so that a timeout
    /// fails the test.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task AppRequests_ReachTheSupervisorThroughThePipe()
    {
        using var env = new HostEnv();
        var id = "t" + Guid.NewGuid().ToString("N")[..8];
        env.AddApp(id);
        using var host = env.NewHost();
        host.Start(CancellationToken.None);
        var exe = Path.Combine(env.AppDir(id), id + ".exe");
        var first = env.System.Running(exe)!;
        // Every request on the app's pipe is handled with this app's id.
        using var server = new ControlPipeServer(PipeProtocol.PipeNameFor(id), r => host.Handle(id, r), env.Log);
        server.Start();

        // A five-minute interval keeps automatic heartbeats out of the test, which sends its own.
        // The a => a() argument runs the integration's callbacks inline.
        using var wd = new WatchDogHostIntegration(id, a => a()) { HeartbeatInterval = TimeSpan.FromMinutes(5) };
        await wd.StartAsync();
        Assert.True(wd.IsConnected);

        // Heartbeat: l'ora dell'ultimo heartbeat segue l'orologio del WatchDog.
        env.Time.Advance(TimeSpan.FromSeconds(20));
        await Pause();
        var heartbeat = await new WatchDogClient(id).SendAsync(new WatchDogRequest { Type = WatchDogRequestType.Heartbeat }, TimeSpan.FromSeconds(3));
        Assert.True(heartbeat.Success);
        await Pause();
        Assert.Equal(env.Time.GetUtcNow(), (await wd.GetStatusAsync()).Status!.LastHeartbeatUtc);

        // Intent: uscita pianificata salvata nello stato dell'app e nessun riavvio alla chiusura.
        await Pause();
        Assert.True((await wd.SetIntentAsync(Intent.PlannedShutdown, "test")).Success);
        await Pause();
        Assert.Equal(Intent.PlannedShutdown, (await wd.GetStatusAsync()).Status!.Intent);
        // The intent is stored in state/<id>/intent.json, with PlannedShutdown written as 1.
        Assert.Contains("\"Intent\":1", File.ReadAllText(Path.Combine(env.BaseDir, "state", id, "intent.json")));
        first.Exit(0);
        env.Time.Advance(TimeSpan.FromSeconds(5));
        await Eventually(() => env.Log.Has("Non riavvio l'app"));
        // Only the initial start happened, so the planned exit was not followed by a restart.
        Assert.Single(env.System.Starts);

        // Riavvio richiesto: riparte un nuovo processo.
        await Pause();
        Assert.True((await wd.SetIntentAsync(Intent.Normal)).Success);
        await Pause();
        Assert.True((await wd.RestartAppAsync("test")).Success);
        await Eventually(() => env.System.Starts.Count == 2);
        var second = env.System.Running(exe)!;

        // StopApp (installer) attende l'arresto e non riavvia.
        await Pause();
        // StopApp returns only after the process received exactly one stop.
        Assert.True(new PipeWatchDogControl().StopApp(id));
        Assert.Equal(1, second.Stops);
        // Advancing a minute and waiting shows that no restart follows the stop.
        env.Time.Advance(TimeSpan.FromMinutes(1));
        await Task.Delay(200);
        Assert.Equal(2, env.System.Starts.Count);
        // A bare SetIntent request is expected to fail here.
        Assert.False((await new WatchDogClient(id).SendAsync(new WatchDogRequest { Type = WatchDogRequestType.SetIntent }, TimeSpan.FromSeconds(3))).Success);
    }

    [Fact]
    public async Task WatchDogPipe_ShutdownFromTheInstallerRaisesShutdownRequested()
    {
        using var env = new HostEnv();
        env.AddApp("sportello");
        using var host = env.NewHost();
        var requested = false;
        host.ShutdownRequested += () => requested = true;
        // This server listens on the WatchDog's own pipe and routes requests to HandleWatchDog.
        using var server = new ControlPipeServer(PipeProtocol.WatchDogPipeName, host.HandleWatchDog, env.Log);
        server.Start();

        Assert.True(new PipeWatchDogControl().Shutdown());
        // The event has already fired when Shutdown returns.
        Assert.True(requested);
        await Pause();
        // StopApp sent to the WatchDog pipe without an app is expected to fail.
        Assert.False((await WatchDogClient.ForWatchDog().SendAsync(new WatchDogRequest { Type = WatchDogRequestType.StopApp }, TimeSpan.FromSeconds(3))).Success);
    }

    [Fact]
    public async Task HostIntegration_ConnectsWhenTheWatchDogAppearsAndStopsRetryingOnDispose()
    {
        var log = new ListLog();
        var name = "r" + Guid.NewGuid().ToString("N")[..8];
        var connected = new TaskCompletionSource();
        using var wd = new WatchDogHostIntegration(name, a => a())
        {
            ReconnectInterval = TimeSpan.FromMilliseconds(50),
            RequestTimeout = TimeSpan.FromMilliseconds(300)
        };
        wd.WdConnected += (_, _) => connected.TrySetResult();
        await wd.StartAsync();
        // StartAsync returns without a server present, leaving the integration disconnected and
        // retrying.
        Assert.False(wd.IsConnected);
        using (var server = new ControlPipeServer(PipeProtocol.PipeNameFor(name), _ => WatchDogResponse.Ok(), log))
        {
            server.Start();
            // The server appears only now, and the retry loop must connect within 10 seconds.
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(wd.IsConnected);
        }

        // Dopo Dispose il ciclo di riconnessione finisce: nessuna richiesta raggiunge il server.
        var other = "d" + Guid.NewGuid().ToString("N")[..8];
        var requests = 0;
        var disposed = new WatchDogHostIntegration(other, a => a())
        {
            ReconnectInterval = TimeSpan.FromMilliseconds(50),
            RequestTimeout = TimeSpan.FromMilliseconds(100)
        };
        await disposed.StartAsync();
        // Dispose follows StartAsync at once. The server started 300 ms later must get no request
        // in the next 600 ms.
        disposed.Dispose();
        await Task.Delay(300);
        using var late = new ControlPipeServer(PipeProtocol.PipeNameFor(other), _ => { Interlocked.Increment(ref requests); return WatchDogResponse.Ok(); }, log);
        late.Start();
        await Task.Delay(600);
        Assert.Equal(0, requests);
        Assert.False(disposed.IsConnected);
    }
}
