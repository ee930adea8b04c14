/*
 * Shop record in the local LiteDB database; Shift rows refer to it through a Guid ShopId.
 */
using LiteDB;

namespace Melmeza.Shop.Data.Entities;

public class Shop
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
