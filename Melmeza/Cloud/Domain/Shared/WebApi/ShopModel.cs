/*
 * Shop identity and name as exchanged with the Cloud inside ShopFullModel.
 */
namespace Melmeza.Cloud.Domain.Shared.WebApi;

public class ShopModel
{
    public Guid UniqueId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime? Timestamp { get; set; }
}
