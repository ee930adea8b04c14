/*
 * Desk stored in the local LiteDB database, tied to its shop by the Guid ShopId rather than by a
 * LiteDB ObjectId.
 */
using LiteDB;

namespace Melmeza.Shop.Data.Entities;

public class Desk
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; }
    public Guid ShopId { get; set; }
    public int? Number { get; set; }
    public string? Name { get; set; }
    /// <summary>Servizi gestiti dallo sportello.</summary>
    public List<Guid> Services { get; set; } = new();
    public DateTime Timestamp { get; set; }
}
