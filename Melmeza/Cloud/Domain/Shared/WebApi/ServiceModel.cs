/*
 * Service record exchanged with the Cloud, linked to its shop and optional parent by Guid.
 */
namespace Melmeza.Cloud.Domain.Shared.WebApi;

public class ServiceModel
{
    public Guid UniqueId { get; set; }
    public Guid ShopUniqueId { get; set; }
    /// <summary>
    /// Null for a top-level service; it corresponds to Service.ParentId in the local database.
    /// </summary>
    public Guid? ParentUniqueId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Priority { get; set; }
    public int TicketMax { get; set; }
    public DateTime? Timestamp { get; set; }
}
