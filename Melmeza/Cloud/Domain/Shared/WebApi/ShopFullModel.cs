namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>Configurazione completa di un negozio; una sezione null resta invariata.</summary>
public class ShopFullModel
{
    public ShopModel? Shop { get; set; }
    public ServiceModel[]? Services { get; set; }
    public DeskModel[]? Desks { get; set; }
    public MonitorModel[]? Monitors { get; set; }
    public TotemModel[]? Totems { get; set; }
}
