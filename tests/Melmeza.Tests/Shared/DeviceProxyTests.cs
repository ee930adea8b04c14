/*
 * Tests check what the desk, monitor and totem SignalR proxies push to a recording client, using a
 * fresh in-memory shop database for each test. Each test seeds services, desks and tickets, calls
 * one proxy method with the database context and a shift id, then reads back the last message
 * recorded under a method name. Tickets from another shift, tickets already called, and unknown
 * ids are seeded next to the real data to show they are left out or produce no message at all.
 */
using Melmeza.Business.SignalR.Desk;
using Melmeza.Business.SignalR.Monitor;
using Melmeza.Business.SignalR.Totem;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Tests.Helpers;

namespace Melmeza.Tests.Shared;

public class DeviceProxyTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own database
    /// and recorder, and Dispose releases the database afterwards.
    /// </summary>
    private readonly ShopDb _db = new();
    private readonly RecordingClientProxy _client = new();
    private readonly Guid _shop = Guid.NewGuid();
    private readonly Guid _shift = Guid.NewGuid();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void DeskUpdate_ReportsQueueAndWaitingTimePerDeskService()
    {
        var a = _db.AddService(_shop, "A");
        var b = _db.AddService(_shop, "B");
        var c = _db.AddService(_shop, "C");
        // Desk 3 serves only A and B, so service C's older waiting ticket must not appear in its
        // model.
        var desk = _db.AddDesk(_shop, 3, a.UniqueId, b.UniqueId);
        // The expected A entry (2 waiting, 12 minutes) comes from tickets 1 and 2: ticket 3 is
        // already called, and 12.8 minutes on the oldest waiting ticket reads as 12 whole minutes.
        _db.AddTicket(_shift, a, 1, DateTime.Now.AddMinutes(-12.8));
        _db.AddTicket(_shift, a, 2, DateTime.Now.AddMinutes(-3));
        _db.AddTicket(_shift, a, 3, DateTime.Now.AddMinutes(-30), called: DateTime.Now, desk: desk.UniqueId);
        _db.AddTicket(_shift, c, 1, DateTime.Now.AddMinutes(-50));
        // This B ticket belongs to another shift, so B reports a queue of 0 and a waiting time of
        // 0.
        _db.AddTicket(Guid.NewGuid(), b, 1, DateTime.Now.AddMinutes(-50));

        new DeskProxy(_client).Update(_db.Context, desk.UniqueId, _shift, default);

        // Last returns the most recent message recorded under the given method name, cast to the
        // model type.
        var model = _client.Last<SportelloModel>("Update");
        Assert.Equal((desk.UniqueId, "Banco 3"), (model.Id, model.Name));
        Assert.Equal([(a.UniqueId, "A", 2, 12), (b.UniqueId, "B", 0, 0)],
            model.Services.Select(s => (s.Id, s.Codice!, s.Queue!.Value, s.WaitingTime!.Value)));

        // Senza turno le code sono vuote; uno sportello sconosciuto non riceve nulla.
        new DeskProxy(_client).Update(_db.Context, desk.UniqueId, null, default);
        // With no shift an update is still sent, but every queue is zero.
        Assert.All(_client.Last<SportelloModel>("Update").Services, s => Assert.Equal(0, s.Queue));
        new DeskProxy(_client).Update(_db.Context, Guid.NewGuid(), _shift, default);
        // The unknown desk sends nothing, so only the two earlier updates are recorded.
        Assert.Equal(2, _client.Sent.Count);
    }

    [Fact]
    public void DeskTicketEvents_CarryDeskAndServiceAndSkipUnknownTickets()
    {
        var a = _db.AddService(_shop, "A");
        var desk = _db.AddDesk(_shop, 4, a.UniqueId);
        var t = _db.AddTicket(_shift, a, 5, DateTime.Now.AddMinutes(-1), called: DateTime.Now, desk: desk.UniqueId);
        var proxy = new DeskProxy(_client);

        proxy.TicketCall(_db.Context, t.UniqueId, default);
        // An unknown ticket sends nothing, which is why exactly one message is recorded below.
        proxy.TicketCall(_db.Context, Guid.NewGuid(), default);
        var call = _client.Last<TicketModel>("TicketCall");
        // The code pads the number to two digits (5 becomes "A05"). Desk carries the bare desk
        // number, and DeskName carries the composed name.
        Assert.Equal((t.UniqueId, "A05", desk.UniqueId, "Banco 4", "4", a.UniqueId, "A", "Servizio A"),
            (call.Id, call.Code, call.DeskId, call.DeskName, call.Desk, call.ServiceId, call.ServiceCode, call.ServiceName));
        Assert.Single(_client.Sent);
        // A DeskProxy built without this recorder cannot add to it, so the count stays at one.
        new DeskProxy().CurrentTicket(_db.Context, t.UniqueId, default);
        Assert.Single(_client.Sent);
    }

    [Fact]
    public void MonitorUpdate_SendsThe25NewestCallsOfTheShift()
    {
        var a = _db.AddService(_shop, "A");
        var desk = _db.AddDesk(_shop, 1, a.UniqueId);
        var start = DateTime.Now.AddHours(-2);
        // Each ticket is called one minute after the previous one, so call order matches number
        // order.
        for (var i = 1; i <= 40; i++)
            _db.AddTicket(_shift, a, i, start, called: start.AddMinutes(i), desk: desk.UniqueId);
        // Ticket 41 is never called, and the next ticket is called most recently but in another
        // shift, so neither may appear.
        _db.AddTicket(_shift, a, 41, start);
        _db.AddTicket(Guid.NewGuid(), a, 1, start, called: DateTime.Now, desk: desk.UniqueId);

        new MonitorProxy(_client).Update(_db.Context, _shift, default);
        var calls = _client.Last<List<TicketModel>>("Update");
        // Range(16, 25) reversed gives 40 down to 16: the 25 newest calls, newest first.
        Assert.Equal(Enumerable.Range(16, 25).Reverse(), calls.Select(c => c.Number));
        Assert.All(calls, c => Assert.Equal("Banco 1", c.DeskName));

        new MonitorProxy(_client).Update(_db.Context, null, default);
        // Without a shift the monitor still receives an update, with an empty list.
        Assert.Empty(_client.Last<List<TicketModel>>("Update"));
    }

    [Fact]
    public void TotemTicketReleased_CountsTheWaitingTicketsOfTheShift()
    {
        // The shop record is inserted so the released ticket's ShopName can be resolved.
        _db.Context.Shops.Insert(new Melmeza.Shop.Data.Entities.Shop { UniqueId = _shop, Name = "Negozio Centro" });
        var a = _db.AddService(_shop, "A");
        var b = _db.AddService(_shop, "B");
        // Queue 2 counts the shift's uncalled tickets across all services: B's ticket 1 and the
        // new A02. The called A ticket and the other shift's ticket are not counted.
        _db.AddTicket(_shift, b, 1, DateTime.Now.AddMinutes(-5));
        _db.AddTicket(_shift, a, 1, DateTime.Now.AddMinutes(-4), called: DateTime.Now);
        _db.AddTicket(Guid.NewGuid(), a, 1, DateTime.Now.AddMinutes(-4));
        var t = _db.AddTicket(_shift, a, 2, new DateTime(2026, 3, 4, 9, 5, 6));

        new TotemProxy(_client).TicketReleased(_db.Context, a, t.UniqueId, default);
        // The message may arrive after TicketReleased returns, so the test waits up to two seconds
        // for the recorder to fill.
        SpinWait.SpinUntil(() => !_client.Sent.IsEmpty, 2000);

        var model = _client.Last<TicketModel>("TicketReleased");
        Assert.Equal((t.UniqueId, "A02", 2, "Negozio Centro", a.UniqueId, "A"),
            (model.Id, model.Code, model.Queue!.Value, model.ShopName, model.ServiceId, model.ServiceCode));
        // The expected strings use the same format calls, so the check holds under any culture's
        // date separator.
        Assert.Equal(new DateTime(2026, 3, 4, 9, 5, 6).ToString("dd/MM/yyyy"), model.ReleaseDateString);
        Assert.Equal(new DateTime(2026, 3, 4, 9, 5, 6).ToString("HH:mm:ss"), model.ReleaseHourString);
    }
}
