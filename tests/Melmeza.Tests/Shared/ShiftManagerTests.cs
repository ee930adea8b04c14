/*
 * Tests ShiftManager.Current, which returns the id of a shop's shift for today and opens one when
 * none is open. When it opens a new shift, a shift left open from an earlier day is closed with an
 * EndDate and Sync reset to false, and shifts of other shops are left alone. A second manager
 * instance returns the same id, and sixteen concurrent calls open exactly one shift.
 */
using Melmeza.Business.Services.Impl;
using Melmeza.Shop.Data.Entities;
using Melmeza.Tests.Helpers;

namespace Melmeza.Tests.Shared;

public class ShiftManagerTests : IDisposable
{
    private readonly ShopDb _db = new();
    public void Dispose() => _db.Dispose();

    [Fact]
    public void Current_KeepsTodayShiftAndClosesTheOneOfAnEarlierDay()
    {
        var shop = Guid.NewGuid();
        var other = Guid.NewGuid();
        // Sync starts true so the test can see closing reset it to false.
        var yesterday = new Shift { UniqueId = Guid.NewGuid(), ShopId = shop, StartDate = DateTime.Now.AddDays(-1), Sync = true, Timestamp = DateTime.Now.AddDays(-1) };
        // This is another shop's shift from yesterday; it must stay open.
        var otherShop = new Shift { UniqueId = Guid.NewGuid(), ShopId = other, StartDate = DateTime.Now.AddDays(-1) };
        _db.Context.Shifts.Insert(yesterday);
        _db.Context.Shifts.Insert(otherShop);
        var manager = new ShiftManager();

        var today = manager.Current(_db.Context, shop);
        Assert.NotNull(today);
        Assert.NotEqual(yesterday.UniqueId, today);
        // A separate instance returns the same id instead of opening a second shift.
        Assert.Equal(today, new ShiftManager().Current(_db.Context, shop));

        var closed = _db.Context.Shifts.FindOne(s => s.UniqueId == yesterday.UniqueId);
        Assert.NotNull(closed.EndDate);
        Assert.False(closed.Sync);
        var open = _db.Context.Shifts.FindOne(s => s.UniqueId == today!.Value);
        // The new shift belongs to the shop, starts today, has no EndDate and is not yet synced.
        Assert.Equal((shop, DateTime.Today, (DateTime?)null, false), (open.ShopId, open.StartDate.Date, open.EndDate, open.Sync));
        Assert.Null(_db.Context.Shifts.FindOne(s => s.UniqueId == otherShop.UniqueId).EndDate);
    }

    [Fact]
    public void Current_ConcurrentCallsOpenOneShift()
    {
        var shop = Guid.NewGuid();
        var ids = new Guid?[16];
        // Sixteen managers call Current in parallel on one context; the two asserts require one
        // shared id and one stored row.
        Parallel.For(0, ids.Length, i => ids[i] = new ShiftManager().Current(_db.Context, shop));
        Assert.Single(ids.Distinct());
        Assert.Equal(1, _db.Context.Shifts.Count(s => s.ShopId == shop));
    }
}
