/*
 * Checks the client side without any WatchDog running: how app ids map to pipe names, and that
 * sending a request or signalling a planned shutdown returns quickly with a failure instead of
 * hanging.
 */
using System.Diagnostics;
using Melmeza.Shop.WatchDog.Client;
using Melmeza.Shop.WatchDog.Client.Contracts;

namespace Melmeza.Tests.WatchDogClientTests;

public class WatchDogClientTests
{
    [Fact]
    public void PipeName_ReplacesInvalidCharacters()
    {
        Assert.Equal("Melmeza.WatchDog.sportello", PipeProtocol.PipeNameFor("sportello"));
        // Spaces and slashes become underscores, while letters, dots, hyphens and underscores
        // stay.
        Assert.Equal("Melmeza.WatchDog.My_Shop_App", PipeProtocol.PipeNameFor("My Shop/App"));
        Assert.Equal("Melmeza.WatchDog.a.b-c_d", PipeProtocol.PipeNameFor("a.b-c_d"));
    }

    [Fact]
    public async Task SendAsync_NoWatchDog_FailsWithinTimeout()
    {
        var client = new WatchDogClient("nessuno-" + Guid.NewGuid().ToString("N"));
        var sw = Stopwatch.StartNew();
        var resp = await client.SendAsync(new WatchDogRequest { Type = WatchDogRequestType.Heartbeat }, TimeSpan.FromMilliseconds(300));
        Assert.False(resp.Success);
        Assert.NotNull(resp.Error);
        // The three-second bound leaves ample margin over the 300 ms timeout.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(3));
        Assert.False(client.SendSync(new WatchDogRequest(), TimeSpan.FromMilliseconds(100)).Success);
    }

    [Fact]
    public void HostIntegration_PlannedShutdownWithoutWatchDog_ReturnsAndLogs()
    {
        var log = new List<string>();
        using var wd = new WatchDogHostIntegration("nessuno-" + Guid.NewGuid().ToString("N"), a => a(), log.Add);
        var sw = Stopwatch.StartNew();
        // The second call must not log again, so exactly one "non confermato" entry is expected.
        wd.SignalPlannedShutdown("test");
        wd.SignalPlannedShutdown("di nuovo");
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5));
        Assert.Single(log, m => m.Contains("non confermato"));
    }
}
