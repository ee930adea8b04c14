namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>Impostazioni dello sportello inviate al Cloud e restituite da esso.</summary>
public class DeskSettingsUpdateModel
{
    public DeskSettingsModel Settings { get; set; } = new();
    public List<DeskServiceModel> Services { get; set; } = new();
}
