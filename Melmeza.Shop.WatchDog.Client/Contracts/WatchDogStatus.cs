/*
 * Session snapshot a GetStatus reply may carry: intent, heartbeat, start time, restarts.
 */
namespace Melmeza.Shop.WatchDog.Client.Contracts;

public class WatchDogStatus
{
    public Intent Intent { get; set; }
    public DateTimeOffset? LastHeartbeatUtc { get; set; }
    public DateTimeOffset? ProcessStartedUtc { get; set; }
    public int RestartCount { get; set; }
}
