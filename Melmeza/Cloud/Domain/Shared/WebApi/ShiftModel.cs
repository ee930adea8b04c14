namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>Turno inviato al Cloud; Id è la chiave del Cloud e non viene mappato.</summary>
public class ShiftModel
{
    public int Id { get; set; }
    public Guid UniqueId { get; set; }
    public Guid ShopId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime Timestamp { get; set; }
}
