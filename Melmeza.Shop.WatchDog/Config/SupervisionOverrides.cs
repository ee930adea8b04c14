/*
 * Per-app supervision timings where each null value defers to the global SupervisionSection.
 * ApplyTo merges the two into a new section and leaves the global instance untouched.
 */
namespace Melmeza.Shop.WatchDog.Config;

public class SupervisionOverrides
{
    /// <summary>
    /// For example, with only HeartbeatTimeout set to 60 seconds, ApplyTo yields a 60-second
    /// heartbeat timeout and the global 1-second and 30-second backoffs.
    /// </summary>
    public TimeSpan? RestartMinBackoff { get; set; }
    public TimeSpan? RestartMaxBackoff { get; set; }
    public TimeSpan? GracefulShutdownTimeout { get; set; }
    public TimeSpan? HeartbeatTimeout { get; set; }
    public TimeSpan? StartupGracePeriod { get; set; }

    /// <summary>Global settings with every value set here taking precedence.</summary>
    public SupervisionSection ApplyTo(SupervisionSection @global) => new()
    {
        RestartMinBackoff = RestartMinBackoff ?? @global.RestartMinBackoff,
        RestartMaxBackoff = RestartMaxBackoff ?? @global.RestartMaxBackoff,
        GracefulShutdownTimeout = GracefulShutdownTimeout ?? @global.GracefulShutdownTimeout,
        HeartbeatTimeout = HeartbeatTimeout ?? @global.HeartbeatTimeout,
        StartupGracePeriod = StartupGracePeriod ?? @global.StartupGracePeriod,
    };
}
