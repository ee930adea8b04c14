/*
 * Runs the desk's DeskHubProxy against a real DeskHub hosted by ShopServer on a local port,
 * collecting what its Connected, CurrentTicket, SportelloModel and TicketCall streams emit. The
 * test seeds a service, a desk, today's shift and one released ticket. It then connects, calls the
 * next ticket, stops the server and restarts it on the same port to check that the proxy
 * reconnects and subscribes again. BuildSentence is checked separately on its placeholder
 * replacement and number marking.
 */
using System.Collections.Concurrent;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Sportello.Config;
using Melmeza.Shop.Sportello.Service;
using Melmeza.Tests.Server;
using Microsoft.Extensions.Logging.Abstractions;

namespace Melmeza.Tests.Sportello;

/// <summary>DeskHubProxy dello sportello contro il DeskHub vero del server, servito su 127.0.0.1.</summary>
public class DeskHubProxyTests
{
    /// <summary>
    /// Until polls every 100 ms for up to the given seconds, then asserts once, so a timeout fails
    /// the test.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var i = 0; i < seconds * 10 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Proxy_SubscribesCallsAndReconnectsAfterTheServerDrops()
    {
        using var server = new ShopServer();
        var service = server.Db.AddService(server.Shop, "A");
        var desk = server.Db.AddDesk(server.Shop, 1, service.UniqueId);
        // Current opens today's shift, and one ticket is released into it, so the desk's queue
        // starts at 1.
        var shift = server.Shifts.Current(server.Db.Context, server.Shop)!.Value;
        var ticket = server.Queue.Release(server.Db.Context, Guid.NewGuid(), shift, service.UniqueId)!.Value;
        var app = await server.HostAsync();
        // The URL is kept so the restarted server can reuse its port.
        var url = app.Urls.First();

        var config = new DeskConfiguration { UniqueId = desk.UniqueId, ServerUrl = url + "/signalr/desk" };
        var proxy = new DeskHubProxy(config, NullLoggerFactory.Instance);
        var connected = false;
        // Concurrent queues are used because stream callbacks may arrive on other threads.
        var current = new ConcurrentQueue<TicketModel?>();
        var updates = new ConcurrentQueue<SportelloModel>();
        var calls = new ConcurrentQueue<TicketModel>();
        proxy.Connected.Subscribe(c => connected = c);
        proxy.CurrentTicket.Subscribe(current.Enqueue);
        proxy.SportelloModel.Subscribe(updates.Enqueue);
        proxy.TicketCall.Subscribe(calls.Enqueue);

        await proxy.Connect();
        await Until(() => connected && !current.IsEmpty && !updates.IsEmpty);
        // On connecting, the hub pushes the desk's current ticket, which is still null, and a desk
        // update showing one waiting ticket.
        Assert.Null(current.Single());
        Assert.Equal((desk.UniqueId, 1), (updates.Last().Id, updates.Last().Services.Single().Queue));

        // Calling with a null argument calls the next waiting ticket, which becomes the current
        // ticket and is also broadcast as a call from this desk.
        await proxy.Call_v2(null!);
        await Until(() => current.Count == 2 && !calls.IsEmpty);
        Assert.Equal((ticket, "A01"), (current.Last()!.Id, current.Last()!.Code));
        Assert.Equal(desk.UniqueId, calls.Single().DeskId);

        // Il server cade e torna sulla stessa porta: lo sportello si riconnette e si iscrive di nuovo.
        await app.StopAsync();
        await app.DisposeAsync();
        await Until(() => !connected);
        app = await server.HostAsync(new Uri(url).Port);
        // After reconnecting the hub pushes the current ticket again, so the called ticket appears
        // twice; the longer wait allows for reconnection delays.
        await Until(() => connected && current.Count(t => t?.Id == ticket) == 2, 30);
        await proxy.Close();
        await app.DisposeAsync();
    }

    [Fact]
    public void BuildSentence_MarksTheFirstNumberAndReplacesThePlaceholders()
    {
        const string pattern = "Serviamo il numero {code}, banco {desk}. {code}";
        // The first run of digits in the code is marked with "!", every {code} gets the same
        // marked value, and the desk name is rewritten as the expected "Qup".
        Assert.Equal("Serviamo il numero A!12B3, banco Qup. A!12B3",
            SpeechEngine.BuildSentence(pattern, new TicketModel { Code = "A12B3", DeskName = "CUP" }));
        // A missing code leaves an empty string in place of {code}.
        Assert.Equal("Serviamo il numero , banco 4. ", SpeechEngine.BuildSentence(pattern, new TicketModel { DeskName = "4" }));
        // Placeholder matching is case-sensitive: "{CODE}" stays as written.
        Assert.Equal("{CODE} A!07", SpeechEngine.BuildSentence("{CODE} {code}", new TicketModel { Code = "A07" }));
    }
}
