/*
 * Drives the desk, totem and monitor hubs in-process through ShopServer, whose per-connection
 * recorders capture every message, and checks which connection got what and in which order. The
 * constructor seeds service A with priority 1 and service B with the default priority. Desk 1
 * serves both services and desk 2 serves only B. Each hub call builds a fresh hub over shared
 * state.
 */
using Melmeza.Business.Services;
using Melmeza.Business.Services.Impl;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Tests.Server;

/// <summary>Hub degli sportelli, dei totem e dei monitor del server.</summary>
public class HubTests : IDisposable
{
    private readonly ShopServer _server = new();
    private readonly Service _a, _b;
    private readonly Desk _d1, _d2;

    public HubTests()
    {
        _a = _server.Db.AddService(_server.Shop, "A", priority: 1);
        _b = _server.Db.AddService(_server.Shop, "B");
        _d1 = _server.Db.AddDesk(_server.Shop, 1, _a.UniqueId, _b.UniqueId);
        _d2 = _server.Db.AddDesk(_server.Shop, 2, _b.UniqueId);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Message names in send order, for exact sequence checks.
    /// </summary>
    private static IEnumerable<string> Methods(Helpers.RecordingClientProxy client) => client.Sent.Select(s => s.Method);

    /// <summary>
    /// Releases a ticket directly through the queue class and skips the totem hub; it assumes a
    /// shift and a ticket both come back.
    /// </summary>
    private Guid Release(Service service) =>
        _server.Queue.Release(_server.Db.Context, Guid.NewGuid(), _server.Shifts.Current(_server.Db.Context, _server.Shop)!.Value, service.UniqueId)!.Value;

    [Fact]
    public async Task DeskSubscribe_SendsItsQueuesAndItsCurrentTicketOrEmpty()
    {
        // With no tickets, desk 1 gets its queues and then Empty, and its connection is registered
        // in Devices.
        await _server.Desk("c1").Subscribe(_d1.UniqueId);
        Assert.Equal(["Update", "Empty"], Methods(_server.Client("c1")));
        Assert.Equal(_d1.UniqueId, _server.Client("c1").Last<SportelloModel>("Update").Id);
        Assert.Equal(_d1.UniqueId, _server.Devices.Desks["c1"].UniqueId);

        // Un secondo Subscribe sulla stessa connessione non invia nulla; uno sportello ignoto non si registra.
        await _server.Desk("c1").Subscribe(_d1.UniqueId);
        Assert.Equal(2, _server.Client("c1").Sent.Count);
        await _server.Desk("x").Subscribe(Guid.NewGuid());
        Assert.False(_server.Devices.Desks.ContainsKey("x"));

        // A ticket called by desk 2 before it subscribes is still its current ticket on subscribe.
        // Reload repeats the same Update, CurrentTicket pair.
        var ticket = Release(_a);
        _server.Queue.Call(_server.Db.Context, ticket, _d2.UniqueId);
        await _server.Desk("c2").Subscribe(_d2.UniqueId);
        Assert.Equal(ticket, _server.Client("c2").Last<TicketModel>("CurrentTicket").Id);
        _server.Desk("c2").Reload();
        Assert.Equal(["Update", "CurrentTicket", "Update", "CurrentTicket"], Methods(_server.Client("c2")));
    }

    [Fact]
    public async Task DeskCall_EachDeskGetsItsOwnUpdateAndTheCallerItsTicket()
    {
        await _server.Desk("c1").Subscribe(_d1.UniqueId);
        await _server.Desk("c2").Subscribe(_d2.UniqueId);
        _server.Db.Context.Monitors.Insert(new Shop.Data.Entities.Monitor { UniqueId = Guid.NewGuid(), ShopId = _server.Shop });
        await _server.Monitor("m").Subscribe(_server.Db.Context.Monitors.FindAll().Single().UniqueId);
        // B is released first but A has priority 1, so desk 1's call with null services gets a1.
        // Clearing the recorders leaves only the call's output.
        var b1 = Release(_b);
        var a1 = Release(_a);
        foreach (var c in new[] { "c1", "c2", "m" }) _server.Client(c).Sent.Clear();

        _server.Desk("c1").Call_v2(null!);

        // Desk 2 gets an Update with b1 still queued and a TicketCall, but no CurrentTicket. The
        // monitor sees a1 with desk "1", the desk number as text.
        Assert.Equal(a1, _server.Client("c1").Last<TicketModel>("CurrentTicket").Id);
        Assert.Equal(_d1.UniqueId, _server.Client("c1").Last<SportelloModel>("Update").Id);
        Assert.Equal(_d2.UniqueId, _server.Client("c2").Last<SportelloModel>("Update").Id);
        Assert.Equal(1, _server.Client("c2").Last<SportelloModel>("Update").Services.Single().Queue);
        Assert.Equal(["Update", "TicketCall"], Methods(_server.Client("c2")));
        Assert.Equal((a1, "1"), (_server.Client("m").Last<TicketModel>("TicketCall").Id, _server.Client("m").Last<TicketModel>("TicketCall").Desk));

        // Solo i servizi chiesti; un elenco vuoto non chiama; uno sportello non iscritto è rifiutato.
        _server.Desk("c2").Call(_b.UniqueId);
        Assert.Equal(b1, _server.Client("c2").Last<TicketModel>("CurrentTicket").Id);
        var sent = _server.Client("c1").Sent.Count;
        _server.Desk("c1").Call_v2([]);
        // With both tickets called, nothing is left for desk 1 and not even Empty is sent.
        _server.Desk("c1").Call_v2(null!);
        Assert.Equal(sent, _server.Client("c1").Sent.Count);
        Assert.Equal("Desk non connesso", Assert.Throws<Exception>(() => _server.Desk("nuovo").Call(null)).Message);
    }

    [Fact]
    public async Task DeskRecallAndCancel_ReachEveryDeskAndGiveTheCallerItsPreviousTicket()
    {
        await _server.Desk("c1").Subscribe(_d1.UniqueId);
        await _server.Desk("c2").Subscribe(_d2.UniqueId);
        // The short sleeps give the two releases and the two calls distinct times. Desk 1 calls
        // both and ends up holding second.
        var first = Release(_a);
        Thread.Sleep(2);
        var second = Release(_a);
        _server.Desk("c1").Call(null);
        Thread.Sleep(2);
        _server.Desk("c1").Call(null);
        foreach (var c in new[] { "c1", "c2" }) _server.Client(c).Sent.Clear();

        _server.Desk("c2").Recall(second);
        Assert.All(new[] { "c1", "c2" }, c => Assert.Equal(second, _server.Client(c).Last<TicketModel>("TicketRecall").Id));

        // Cancelling second makes desk 2 get TicketCancel and an Update, while desk 1 falls back
        // to first as its current ticket.
        _server.Desk("c1").Cancel(second);
        Assert.Equal(second, _server.Client("c2").Last<TicketModel>("TicketCancel").Id);
        Assert.Equal(_d2.UniqueId, _server.Client("c2").Last<SportelloModel>("Update").Id);
        Assert.Equal(_d1.UniqueId, _server.Client("c1").Last<SportelloModel>("Update").Id);
        Assert.Equal(1, _server.Client("c1").Last<SportelloModel>("Update").Services.First().Queue);
        Assert.Equal(first, _server.Client("c1").Last<TicketModel>("CurrentTicket").Id);

        _server.Desk("c1").Cancel(first);
        Assert.Equal("Empty", Methods(_server.Client("c1")).Last());
    }

    [Fact]
    public async Task TotemRelease_IssuesTicketsAndEnforcesTheParentService()
    {
        // C has B as parent. Desk 2 serves B, so it is notified of B releases.
        var child = _server.Db.AddService(_server.Shop, "C", parent: _b.UniqueId);
        var totem = new Cloud.Data.Entities.Totem { UniqueId = Guid.NewGuid(), ShopId = _server.Shop };
        _server.Db.Context.Totems.Insert(totem);
        await _server.Totem("t").Subscribe(totem.UniqueId);
        await _server.Desk("c2").Subscribe(_d2.UniqueId);

        // Polled for up to two seconds because the totem's reply may arrive after Release returns.
        _server.Totem("t").Release(_b.UniqueId);
        SpinWait.SpinUntil(() => _server.Client("t").Sent.Any(s => s.Method == "TicketReleased"), 2000);
        var released = _server.Client("t").Last<TicketModel>("TicketReleased");
        // The code is the service code plus the two-digit number; the queue position is 1 and the
        // shop name comes from the seeded shop.
        Assert.Equal(("B01", 1, "Negozio"), (released.Code, released.Queue, released.ShopName));
        Assert.Equal(released.Id, _server.Client("c2").Last<TicketModel>("TicketReleased").Id);
        Assert.Equal(1, _server.Client("c2").Last<SportelloModel>("Update").Services.Single().Queue);

        // Il servizio figlio si prenota solo dopo la chiamata del padre.
        _server.Totem("t").Release(child.UniqueId);
        // While B's ticket waits, C is refused with an Error.
        SpinWait.SpinUntil(() => _server.Client("t").Sent.Any(s => s.Method == "Error"), 2000);
        Assert.Equal("090", _server.Client("t").Last<ErrorModel>("Error").Code);
        // Once desk 2 calls B's ticket, C can be booked as C01; the wait is for a second release.
        _server.Desk("c2").Call(null);
        _server.Totem("t").Release(child.UniqueId);
        SpinWait.SpinUntil(() => _server.Client("t").Sent.Count(s => s.Method == "TicketReleased") == 2, 2000);
        Assert.Equal("C01", _server.Client("t").Last<TicketModel>("TicketReleased").Code);

        // Swapping Shifts works mid-test because every Totem call builds a new hub that reads the
        // property.
        Assert.Throws<Exception>(() => _server.Totem("t").Release(Guid.NewGuid()));
        Assert.Equal("Totem non connesso", Assert.Throws<Exception>(() => _server.Totem("altro").Release(_b.UniqueId)).Message);
        _server.Shifts = new NoShift();
        Assert.Equal("Turno non trovato", Assert.Throws<Exception>(() => _server.Totem("t").Release(_b.UniqueId)).Message);
    }

    [Fact]
    public async Task MonitorSubscribe_SendsTheCallsOfTheCurrentShift()
    {
        var monitor = new Shop.Data.Entities.Monitor { UniqueId = Guid.NewGuid(), ShopId = _server.Shop };
        _server.Db.Context.Monitors.Insert(monitor);
        // The monitor's Update lists only the called ticket, with the desk's name; the uncalled B
        // ticket is left out.
        var called = Release(_a);
        Release(_b);
        _server.Queue.Call(_server.Db.Context, called, _d1.UniqueId);

        await _server.Monitor("m").Subscribe(monitor.UniqueId);

        var calls = _server.Client("m").Last<List<TicketModel>>("Update");
        Assert.Equal((called, "Banco 1"), (calls.Single().Id, calls.Single().DeskName));
        Assert.Single(_server.Devices.Monitors);
    }

    /// <summary>
    /// Finds no current shift, to reach the no-shift error.
    /// </summary>
    private sealed class NoShift : IShiftManager
    {
        public Guid? Current(IDatabaseContext uow, Guid idShop) => null;
    }
}
