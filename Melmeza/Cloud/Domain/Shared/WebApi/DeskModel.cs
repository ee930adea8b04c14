namespace Melmeza.Cloud.Domain.Shared.WebApi;

public class DeskModel
{
    public Guid UniqueId { get; set; }
    /// <summary>Chiave del negozio sul Cloud; quella locale è ShopUniqueId.</summary>
    public int ShopId { get; set; }
    public Guid ShopUniqueId { get; set; }
    public int? Number { get; set; }
    public string? Name { get; set; }
    /// <summary>Indirizzo del server (interno o Cloud) a cui si collega lo sportello.</summary>
    public string? WebAppUrl { get; set; }
    public DateTime? Timestamp { get; set; }
    public List<DeskServiceModel>? Services { get; set; }
    public DeskSettingsModel? Settings { get; set; }
}
