namespace Melmeza.Cloud.Domain.Shared.SignalR;

/// <summary>
/// Biglietto inviato ai dispositivi e caricato sul Cloud. I nomi JSON (camelCase) sono letti per
/// chiave dal totem: non rinominare.
/// </summary>
public class TicketModel
{
    /// <summary>Guid.Empty indica nessun biglietto.</summary>
    public Guid Id { get; set; }
    public string? Code { get; set; }
    public int Number { get; set; }
    public DateTime ReleaseDate { get; set; }
    public string? ReleaseDateString { get; set; }
    public string? ReleaseHourString { get; set; }
    public DateTime? CallDate { get; set; }
    public Guid? DeskId { get; set; }
    public string? DeskName { get; set; }
    /// <summary>Numero dello sportello come testo.</summary>
    public string? Desk { get; set; }
    public Guid ServiceId { get; set; }
    public string ServiceCode { get; set; } = string.Empty;
    public string? ServiceName { get; set; }
    public string? ShopName { get; set; }
    /// <summary>Biglietti in attesa nel turno.</summary>
    public int? Queue { get; set; }
    public string? Image { get; set; }
    // Identità del biglietto nel caricamento sul Cloud (Id non viene mappato).
    public Guid UniqueId { get; set; }
    public Guid ShiftId { get; set; }
    public Guid? TotemId { get; set; }
}
