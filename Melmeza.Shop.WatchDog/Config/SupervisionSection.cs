/*
 * Global supervision timings with defaults: restart backoff bounds of 1 and 30 seconds, a 5-second
 * graceful shutdown, and 30 seconds for both heartbeat timeout and startup grace.
 */
namespace Melmeza.Shop.WatchDog.Config;

public class SupervisionSection
{
    public TimeSpan RestartMinBackoff { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan RestartMaxBackoff { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan GracefulShutdownTimeout { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan HeartbeatTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan StartupGracePeriod { get; set; } = TimeSpan.FromSeconds(30);
}
