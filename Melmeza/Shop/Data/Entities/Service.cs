using LiteDB;

namespace Melmeza.Shop.Data.Entities;

public class Service
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; }
    public Guid ShopId { get; set; }
    /// <summary>Servizio padre: i biglietti si emettono solo dai servizi figli.</summary>
    public Guid? ParentId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Priority { get; set; }
    /// <summary>Dopo questo numero la numerazione riparte da 1.</summary>
    public int TicketMax { get; set; }
    public DateTime Timestamp { get; set; }
}
