namespace Melmeza.Cloud.Domain.Shared.SignalR;

/// <summary>Stato delle code dei servizi di uno sportello.</summary>
public class SportelloModel
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public List<ServizioModel> Services { get; set; } = new();
}
