namespace Melmeza.Cloud.Domain.Shared.SignalR;

public class ServizioModel
{
    public Guid Id { get; set; }
    public string? Codice { get; set; }
    public string? Nome { get; set; }
    /// <summary>Biglietti in attesa.</summary>
    public int? Queue { get; set; }
    /// <summary>Minuti di attesa del biglietto più vecchio.</summary>
    public int? WaitingTime { get; set; }
}
