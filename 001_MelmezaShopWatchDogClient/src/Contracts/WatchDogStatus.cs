namespace Melmeza.Shop.WatchDog.Client.Contracts;

public class WatchDogStatus
{
    public Intent Intent { get; set; }
    public DateTimeOffset? LastHeartbeatUtc { get; set; }
    public DateTimeOffset? ProcessStartedUtc { get; set; }
    /// <summary>
    /// Returned by GetStatus; both timestamps may be absent from the reply.
    /// </summary>
    public int RestartCount { get; set; }
}
