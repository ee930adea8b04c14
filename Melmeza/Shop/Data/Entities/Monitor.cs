/*
 * Monitor registered to a shop in the local LiteDB database, linked by Guid ShopId.
 */
using LiteDB;

namespace Melmeza.Shop.Data.Entities;

public class Monitor
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; }
    public Guid ShopId { get; set; }
    public DateTime Timestamp { get; set; }
}
