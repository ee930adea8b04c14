using LiteDB;

namespace Melmeza.Shop.Data.Entities;

/// <summary>Turno giornaliero di un negozio: la numerazione dei biglietti riparte a ogni turno.</summary>
public class Shift
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; }
    public Guid ShopId { get; set; }
    public DateTime StartDate { get; set; }
    /// <summary>Null finché il turno è aperto.</summary>
    public DateTime? EndDate { get; set; }
    /// <summary>True quando il Cloud ha ricevuto lo stato attuale.</summary>
    public bool Sync { get; set; }
    public DateTime Timestamp { get; set; }
}
