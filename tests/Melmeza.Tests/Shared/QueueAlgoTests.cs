/*
 * Tests QueueAlgo, which issues, selects, calls and cancels tickets within one shift, each test on
 * a fresh in-memory database. Release returns a new ticket's id, or null for an unknown service.
 * Next returns the id of the waiting ticket to serve, or null. Call binds a ticket to a desk, Curr
 * reads a desk's latest called ticket, and Cancel returns a ticket to the queue. The tests chain
 * these calls so that each Call or Cancel changes what the following Next or Curr returns.
 */
using Melmeza.Business.Services.Impl;
using Melmeza.Tests.Helpers;

namespace Melmeza.Tests.Shared;

public class QueueAlgoTests : IDisposable
{
    private readonly ShopDb _db = new();
    private readonly QueueAlgo _algo = new();
    private readonly Guid _shop = Guid.NewGuid();
    private readonly Guid _shift = Guid.NewGuid();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void Next_HighestPriorityWithAgingThenEarliestRelease()
    {
        var low = _db.AddService(_shop, "A", priority: 0);
        var high = _db.AddService(_shop, "B", priority: 1);
        var top = _db.AddService(_shop, "C", priority: 2);
        var now = DateTime.Now;
        // A: 0 + 10/5 = 2; B: 1 + 4/5 = 1; C: 2 + 0 = 2 ma emesso dopo A.
        var a = _db.AddTicket(_shift, low, 1, now.AddMinutes(-10).AddSeconds(-5));
        var b = _db.AddTicket(_shift, high, 1, now.AddMinutes(-4));
        var c = _db.AddTicket(_shift, top, 1, now.AddSeconds(-1));
        // This older C ticket is already called and this one belongs to another shift; neither may
        // be picked.
        _db.AddTicket(_shift, top, 2, now.AddMinutes(-30), called: now, desk: Guid.NewGuid());
        _db.AddTicket(Guid.NewGuid(), top, 1, now.AddMinutes(-60));
        var all = new[] { low.UniqueId, high.UniqueId, top.UniqueId };

        // A and C tie at score 2, and A wins because it was released earlier. Once A is called, C
        // (2) beats B (1), then B remains, then nothing.
        Assert.Equal(a.UniqueId, _algo.Next(_db.Context, Guid.NewGuid(), _shift, all));
        _algo.Call(_db.Context, a.UniqueId, Guid.NewGuid());
        Assert.Equal(c.UniqueId, _algo.Next(_db.Context, Guid.NewGuid(), _shift, all));
        _algo.Call(_db.Context, c.UniqueId, Guid.NewGuid());
        Assert.Equal(b.UniqueId, _algo.Next(_db.Context, Guid.NewGuid(), _shift, all));
        _algo.Call(_db.Context, b.UniqueId, Guid.NewGuid());
        Assert.Null(_algo.Next(_db.Context, Guid.NewGuid(), _shift, all));
    }

    [Fact]
    public void Next_FiltersByRequestedServicesOrByTheDeskOwn()
    {
        // Priority 5 makes A's ticket win whenever A is among the allowed services.
        var a = _db.AddService(_shop, "A", priority: 5);
        var b = _db.AddService(_shop, "B");
        var desk = _db.AddDesk(_shop, 1, b.UniqueId);
        var ta = _db.AddTicket(_shift, a, 1, DateTime.Now.AddMinutes(-1));
        var tb = _db.AddTicket(_shift, b, 1, DateTime.Now);

        // The requested list takes over from the desk's own services: the desk serves only B, yet
        // A's ticket is returned.
        Assert.Equal(ta.UniqueId, _algo.Next(_db.Context, desk.UniqueId, _shift, [a.UniqueId, b.UniqueId]));
        Assert.Equal(tb.UniqueId, _algo.Next(_db.Context, desk.UniqueId, _shift, [b.UniqueId]));
        // An empty list falls back to the desk's configured services, which here are only B.
        Assert.Equal(tb.UniqueId, _algo.Next(_db.Context, desk.UniqueId, _shift, []));
        // An unknown desk with an empty list has nothing to fall back on, so nothing is selected.
        Assert.Null(_algo.Next(_db.Context, Guid.NewGuid(), _shift, []));
    }

    [Fact]
    public void Release_NumbersPerServiceWrapsAtTicketMaxAndPadsTheCode()
    {
        // With ticketMax 3 the numbering wraps after the third ticket: A01, A02, A03, then A01
        // again.
        var a = _db.AddService(_shop, "A", priority: 3, ticketMax: 3);
        var b = _db.AddService(_shop, "B", ticketMax: 200);
        var totem = Guid.NewGuid();

        var codes = Enumerable.Range(0, 4).Select(_ =>
        {
            var id = _algo.Release(_db.Context, totem, _shift, a.UniqueId);
            // The short pause keeps the release times distinct, so the released tickets have an
            // unambiguous order.
            Thread.Sleep(2);
            return _db.Context.Tickets.FindOne(t => t.UniqueId == id!.Value);
        }).ToList();
        Assert.Equal(["A01", "A02", "A03", "A01"], codes.Select(t => t.Code));
        // Every released ticket records the issuing totem, copies the service priority 3, and
        // starts with Sync false.
        Assert.All(codes, t => Assert.Equal((totem, 3, false), (t.TotemId!.Value, t.Priority, t.Sync)));

        _db.AddTicket(_shift, b, 122, DateTime.Now.AddMinutes(-1));
        var id = _algo.Release(_db.Context, totem, _shift, b.UniqueId);
        // Numbering continues from the existing ticket 122, and numbers with three digits are not
        // padded.
        Assert.Equal("B123", _db.Context.Tickets.FindOne(t => t.UniqueId == id!.Value).Code);
        // Un nuovo turno riparte da 1; un servizio sconosciuto non emette nulla.
        id = _algo.Release(_db.Context, totem, Guid.NewGuid(), b.UniqueId);
        Assert.Equal("B01", _db.Context.Tickets.FindOne(t => t.UniqueId == id!.Value).Code);
        Assert.Null(_algo.Release(_db.Context, totem, _shift, Guid.NewGuid()));
    }

    [Fact]
    public void CallCurrCancel_TrackTheDeskTicket()
    {
        var a = _db.AddService(_shop, "A");
        var desk = Guid.NewGuid();
        var first = _algo.Release(_db.Context, Guid.NewGuid(), _shift, a.UniqueId)!.Value;
        Thread.Sleep(2);
        var second = _algo.Release(_db.Context, Guid.NewGuid(), _shift, a.UniqueId)!.Value;
        // Nothing has been called at this desk yet.
        Assert.Null(_algo.Curr(_db.Context, desk, _shift));

        _algo.Call(_db.Context, first, desk);
        Thread.Sleep(2);
        _algo.Call(_db.Context, second, desk);
        // After two calls at the same desk, Curr returns the one called last.
        Assert.Equal(second, _algo.Curr(_db.Context, desk, _shift));
        var t = _db.Context.Tickets.FindOne(x => x.UniqueId == second);
        Assert.Equal(desk, t.DeskId);
        Assert.NotNull(t.CallDate);

        // Cancel clears the desk and resets Sync, so Curr falls back to the first ticket and Next
        // offers the cancelled one again.
        _algo.Cancel(_db.Context, second);
        Assert.Equal(first, _algo.Curr(_db.Context, desk, _shift));
        Assert.Equal(second, _algo.Next(_db.Context, desk, _shift, [a.UniqueId]));
        t = _db.Context.Tickets.FindOne(x => x.UniqueId == second);
        Assert.Null(t.DeskId);
        Assert.False(t.Sync);
        // Un biglietto sconosciuto non cambia nulla.
        _algo.Call(_db.Context, Guid.NewGuid(), desk);
        Assert.Equal(first, _algo.Curr(_db.Context, desk, _shift));
    }
}
