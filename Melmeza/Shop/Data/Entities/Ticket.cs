/*
 * Ticket issued within a shift and stored in the local LiteDB database; its shift, service, totem
 * and desk are linked by Guid, not by ObjectId.
 */
using LiteDB;

namespace Melmeza.Shop.Data.Entities;

public class Ticket
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public Guid UniqueId { get; set; }
    public Guid ShiftId { get; set; }
    public Guid ServiceId { get; set; }
    public Guid? TotemId { get; set; }
    /// <summary>Sportello che ha chiamato il biglietto; null se non chiamato o annullato.</summary>
    public Guid? DeskId { get; set; }
    public string Code { get; set; } = string.Empty;
    public int Number { get; set; }
    public int Priority { get; set; }
    public DateTime ReleaseDate { get; set; }
    /// <summary>
    /// Null until a desk calls the ticket.
    /// </summary>
    public DateTime? CallDate { get; set; }
    /// <summary>
    /// As with Shift.Sync, false marks a row still to be sent to the Cloud.
    /// </summary>
    public bool Sync { get; set; }
    public DateTime Timestamp { get; set; }
}
