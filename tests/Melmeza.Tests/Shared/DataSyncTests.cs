/*
 * Tests the shop-side DataSync, which mirrors the Cloud's full shop data into the LiteDB store and
 * uploads shifts and tickets. Full builds the payload with one timestamp on every row, so a
 * download can be made older or newer than what is stored, and Serve publishes it for shop code
 * CODE. The returned change sets list the affected ids per entity and are checked against the rows
 * left in the database. Each test gets its own temporary database and stub.
 */
using System.Text.Json;
using Melmeza.Shop.Business.Config;
using Melmeza.Shop.Business.Impl;
using Melmeza.Shop.Data.Entities;
using Melmeza.Tests.Helpers;
using Microsoft.Extensions.Options;

namespace Melmeza.Tests.Shared;

public class DataSyncTests : IAsyncLifetime
{
    private readonly ShopDb _db = new();
    private readonly CloudStub _cloud = new();
    private DataSync _sync = null!;

    /// <summary>
    /// Fixed ids, so successive payloads describe the same rows.
    /// </summary>
    private static readonly Guid ShopId = Guid.NewGuid(), S1 = Guid.NewGuid(), S2 = Guid.NewGuid(),
        D1 = Guid.NewGuid(), D2 = Guid.NewGuid(), M1 = Guid.NewGuid(), T1 = Guid.NewGuid();

    public Task InitializeAsync()
    {
        _sync = new DataSync(_db.Context, Options.Create(new CloudOptions { Url = _cloud.Url }), ShopDb.Mapper());
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        _db.Dispose();
    }

    /// <summary>
    /// withDesk2 false drops desk 2 and also desk 1's services list, which covers the null-list
    /// case. The totem's shopId 7 is not what is stored: its ShopId is expected to come from
    /// shopUniqueId.
    /// </summary>
    private static object Full(DateTime stamp, bool withDesk2 = true, object? monitors = null) => new
    {
        shop = new { uniqueId = ShopId, name = "Negozio", timestamp = stamp },
        services = new[]
        {
            new { uniqueId = S1, shopUniqueId = ShopId, parentUniqueId = (Guid?)null, code = "A", name = "Anagrafe", priority = 1, ticketMax = 99, timestamp = stamp },
            new { uniqueId = S2, shopUniqueId = ShopId, parentUniqueId = (Guid?)S1, code = "B", name = "Bollette", priority = 0, ticketMax = 50, timestamp = stamp }
        },
        desks = withDesk2
            ? new object[] { new { uniqueId = D1, shopUniqueId = ShopId, number = 1, name = "Banco 1", timestamp = stamp, services = new[] { new { uniqueId = S1 }, new { uniqueId = S2 } } },
                             new { uniqueId = D2, shopUniqueId = ShopId, number = 2, name = "Banco 2", timestamp = stamp } }
            : new object[] { new { uniqueId = D1, shopUniqueId = ShopId, number = 1, name = "Banco 1", timestamp = stamp } },
        monitors = monitors ?? new[] { new { uniqueId = M1, shopUniqueId = ShopId, timestamp = stamp } },
        totems = new[] { new { uniqueId = T1, shopUniqueId = ShopId, shopId = 7, timestamp = stamp } }
    };

    private void Serve(object data, string result = "OK") =>
        _cloud.Json("GET /api/shops/CODE/full", JsonSerializer.Serialize(new { result, data }));

    [Fact]
    public void DownloadData_InsertsThenAppliesOnlyNewerRowsAndDeletesUnlisted()
    {
        // Rows a day old are still inserted, since nothing is stored yet. ParentId comes from
        // parentUniqueId, and desk services come from the nested id list.
        Serve(Full(DateTime.Now.AddDays(-1)));
        var first = _sync.DownloadData("CODE");
        Assert.Equal([ShopId], first.Shops);
        Assert.Equal([S1, S2], first.Services);
        Assert.Equal([D1, D2], first.Desks);
        Assert.Equal([M1], first.Monitors);
        Assert.Equal([T1], first.Totems);
        var b = _db.Context.Services.FindOne(s => s.UniqueId == S2);
        Assert.Equal((ShopId, (Guid?)S1, "B", "Bollette", 0, 50), (b.ShopId, b.ParentId, b.Code, b.Name, b.Priority, b.TicketMax));
        var d1 = _db.Context.Desks.FindOne(d => d.UniqueId == D1);
        Assert.Equal((ShopId, (int?)1, "Banco 1"), (d1.ShopId, d1.Number, d1.Name));
        Assert.Equal([S1, S2], d1.Services);
        Assert.Equal("Negozio", _db.Context.Shops.FindOne(s => s.UniqueId == ShopId).Name);
        Assert.Equal(ShopId, _db.Context.Totems.FindOne(t => t.UniqueId == T1).ShopId);

        // Stesse righe con data più vecchia: nulla cambia, ma il banco 2 non più elencato si elimina.
        Serve(Full(DateTime.Now.AddDays(-2), withDesk2: false));
        // D2 is reported under Desks because deleting it counts as a change, while the older rows
        // leave Shops and Services empty.
        var second = _sync.DownloadData("CODE");
        Assert.Empty(second.Shops);
        Assert.Empty(second.Services);
        Assert.Equal([D2], second.Desks);
        Assert.Null(_db.Context.Desks.FindOne(d => d.UniqueId == D2));
        Assert.Equal(2, _db.Context.Desks.FindOne(d => d.UniqueId == D1).Services.Count);

        // Righe più recenti: aggiornate; un elenco servizi null lascia i collegamenti del banco.
        Serve(Full(DateTime.Now.AddMinutes(1), withDesk2: false));
        // A minute ahead beats the stored timestamps, so both services and D1 are reported as
        // updated.
        var third = _sync.DownloadData("CODE");
        Assert.Equal([S1, S2], third.Services);
        Assert.Equal([D1], third.Desks);
        Assert.Equal(2, _db.Context.Desks.FindOne(d => d.UniqueId == D1).Services.Count);
    }

    [Fact]
    public void UpdateData_NullSectionLeavesRowsAndEmptySectionDeletesThem()
    {
        // Case-insensitive deserialization maps Full's lowercase names, which seeds every section
        // through UpdateData.
        _sync.UpdateData(JsonSerializer.Deserialize<Cloud.Domain.Shared.WebApi.ShopFullModel>(JsonSerializer.Serialize(Full(DateTime.Now)),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
        // Services null: rows untouched and nothing reported. Monitors empty: every stored monitor
        // deleted and reported. Desks are not sent at all, so both remain.
        var changes = _sync.UpdateData(new() { Services = null, Monitors = [] });
        Assert.Empty(changes.Services);
        Assert.Equal([M1], changes.Monitors);
        Assert.Equal(2, _db.Context.Services.Count());
        Assert.Equal(0, _db.Context.Monitors.Count());
        Assert.Equal(2, _db.Context.Desks.Count());
    }

    [Theory]
    [InlineData("KO", 200)]
    [InlineData("null", 200)]
    [InlineData("empty", 200)]
    [InlineData("OK", 204)]
    public void DownloadData_BadRepliesLeaveTheStoreUntouched(string kind, int status)
    {
        // A KO result, null data, a blank body and a 204 all end with no changes and no rows
        // written.
        var body = kind switch
        {
            "KO" => JsonSerializer.Serialize(new { result = "KO", data = Full(DateTime.Now) }),
            "null" => """{"result":"OK","data":null}""",
            "empty" => " ",
            _ => JsonSerializer.Serialize(new { result = "OK", data = Full(DateTime.Now) })
        };
        _cloud.Json("GET /api/shops/CODE/full", body, status);
        var changes = _sync.DownloadData("CODE");
        Assert.Empty(changes.Shops);
        Assert.Equal(0, _db.Context.Services.Count());
    }

    [Fact]
    public void DownloadData_ErrorStatusSurfacesAsException()
    {
        // A 500 throws rather than returning an empty change set, and nothing is stored.
        _cloud.Json("GET /api/shops/CODE/full", "{}", 500);
        Assert.ThrowsAny<Exception>(() => _sync.DownloadData("CODE"));
        Assert.Equal(0, _db.Context.Shops.Count());
    }

    [Theory]
    [InlineData("""{"result":"OK","data":true}""", true)]
    [InlineData("""{"result":"OK","data":false}""", false)]
    [InlineData("""{"result":"KO","data":true}""", false)]
    public void UploadData_MarksRowsSyncedOnlyWhenTheCloudAnswersTrue(string reply, bool synced)
    {
        // One unsynced shift has an end date and another is already synced; only the first must be
        // posted. The ticket's code A07 is service code A plus number 7 padded to two digits.
        var shift = new Shift { UniqueId = Guid.NewGuid(), ShopId = ShopId, StartDate = DateTime.Today, EndDate = DateTime.Now };
        _db.Context.Shifts.Insert(shift);
        _db.Context.Shifts.Insert(new Shift { UniqueId = Guid.NewGuid(), ShopId = ShopId, Sync = true });
        var service = _db.AddService(ShopId, "A");
        var ticket = _db.AddTicket(shift.UniqueId, service, 7, DateTime.Now, called: DateTime.Now, desk: D1);
        _cloud.Json("POST /api/shift/upload", reply);
        _cloud.Json("POST /api/ticket/upload", reply);

        // Shifts are posted before tickets, both with the shop code in the query. Rows turn Sync
        // only when the result is OK and data is true, so KO with true leaves them unsynced.
        _sync.UploadData("CODE");

        var posts = _cloud.Requests.ToList();
        Assert.Equal(["/api/shift/upload", "/api/ticket/upload"], posts.Select(r => r.Path));
        Assert.All(posts, r => Assert.Equal("?shopCode=CODE", r.Query));
        var shifts = JsonDocument.Parse(posts[0].Body).RootElement;
        Assert.Equal(1, shifts.GetArrayLength());
        Assert.Equal(shift.UniqueId, shifts[0].GetProperty("uniqueId").GetGuid());
        Assert.True(shifts[0].TryGetProperty("endDate", out _));
        var tickets = JsonDocument.Parse(posts[1].Body).RootElement;
        Assert.Equal((ticket.UniqueId, shift.UniqueId, "A07", D1), (tickets[0].GetProperty("uniqueId").GetGuid(),
            tickets[0].GetProperty("shiftId").GetGuid(), tickets[0].GetProperty("code").GetString(), tickets[0].GetProperty("deskId").GetGuid()));
        Assert.Equal(synced, _db.Context.Shifts.FindOne(s => s.UniqueId == shift.UniqueId).Sync);
        Assert.Equal(synced, _db.Context.Tickets.FindOne(t => t.UniqueId == ticket.UniqueId).Sync);

        // Senza righe da inviare non parte alcuna richiesta.
        if (synced)
        {
            // After a successful upload no rows remain, so the request count stays at two.
            _sync.UploadData("CODE");
            Assert.Equal(2, _cloud.Requests.Count);
        }
    }
}
