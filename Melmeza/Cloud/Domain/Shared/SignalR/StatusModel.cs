namespace Melmeza.Cloud.Domain.Shared.SignalR;

/// <summary>Dispositivi collegati al server di un negozio, inviati al Cloud.</summary>
public class StatusModel
{
    public Guid UniqueId { get; set; }
    public DeviceStatus[] Desks { get; set; } = [];
    public DeviceStatus[] Monitors { get; set; } = [];
    public DeviceStatus[] Totems { get; set; } = [];
}
