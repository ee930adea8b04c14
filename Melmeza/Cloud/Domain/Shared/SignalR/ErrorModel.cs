namespace Melmeza.Cloud.Domain.Shared.SignalR;

/// <summary>Errore inviato ai dispositivi; il totem legge code, title e message per chiave.</summary>
public class ErrorModel
{
    public string? Code { get; set; }
    public string? Title { get; set; }
    public string? Message { get; set; }
}
