/*
 * Online flag for one device, keyed by its UniqueId, as listed in StatusModel.
 */
namespace Melmeza.Cloud.Domain.Shared.SignalR;

public class DeviceStatus
{
    public Guid UniqueId { get; set; }
    public bool IsOnline { get; set; }
}
