using LiteDB;

namespace Melmeza.Cloud.Data.Entities;

/// <summary>Totem del negozio nel database locale.</summary>
public class Totem
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; }
    public Guid ShopId { get; set; }
    public DateTime Timestamp { get; set; }
}
