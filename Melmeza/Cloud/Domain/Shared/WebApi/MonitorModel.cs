namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>Salvato anche nei settings.json dei monitor: i nomi delle proprietà non cambiano.</summary>
public class MonitorModel
{
    public Guid UniqueId { get; set; }
    /// <summary>Chiave del negozio sul Cloud, usata per media e playlist.</summary>
    public int ShopId { get; set; }
    public Guid ShopUniqueId { get; set; }
    public string? Template { get; set; }
    public DateTime? Timestamp { get; set; }
}
