using AutoMapper;
using LiteDB;
using Melmeza.Shop.Business.Automapper;
using Melmeza.Shop.Business.Data;
using Melmeza.Shop.Data.Entities;

namespace Melmeza.Tests.Helpers;

/// <summary>Database LiteDB del negozio in una cartella temporanea, aperto come fa il server.</summary>
public sealed class ShopDb : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("melmeza-db-").FullName;
    public IDatabaseContext Context { get; }

    /// <summary>
    /// LiteDB costruisce la mappatura di un tipo al primo uso, in modo non thread-safe: con le classi
    /// di test in parallelo una query può trovarla ancora vuota ("Member ShiftId not found"). Qui la
    /// mappatura di ogni entità del contesto si costruisce una volta, prima del primo database.
    /// </summary>
    static ShopDb()
    {
        foreach (var entity in typeof(LiteDatabaseContext).GetProperties().Select(p => p.PropertyType).Where(t => t.IsGenericType).Select(t => t.GetGenericArguments()[0]))
            BsonMapper.Global.ToDocument(entity, Activator.CreateInstance(entity));
    }

    public ShopDb()
    {
        Context = new LiteDatabaseFactory(Path.Combine(_dir, "shop.db")).Open();
    }

    public static IMapper Mapper() => new MapperConfiguration(cfg =>
    {
        cfg.AddProfile(new OutProfile());
        cfg.AddProfile(new InProfile());
    }).CreateMapper();

    public Service AddService(Guid shop, string code, int priority = 0, int ticketMax = 99, Guid? parent = null)
    {
        var s = new Service { UniqueId = Guid.NewGuid(), ShopId = shop, Code = code, Name = "Servizio " + code, Priority = priority, TicketMax = ticketMax, ParentId = parent };
        Context.Services.Insert(s);
        return s;
    }

    public Desk AddDesk(Guid shop, int number, params Guid[] services)
    {
        var d = new Desk { UniqueId = Guid.NewGuid(), ShopId = shop, Number = number, Name = "Banco " + number, Services = services.ToList() };
        Context.Desks.Insert(d);
        return d;
    }

    public Ticket AddTicket(Guid shift, Service service, int number, DateTime released, int? priority = null, DateTime? called = null, Guid? desk = null)
    {
        var t = new Ticket
        {
            UniqueId = Guid.NewGuid(), ShiftId = shift, ServiceId = service.UniqueId, Number = number,
            Code = service.Code + number.ToString("00"), Priority = priority ?? service.Priority,
            ReleaseDate = released, CallDate = called, DeskId = desk, Timestamp = released
        };
        Context.Tickets.Insert(t);
        return t;
    }

    public void Dispose()
    {
        Context.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
