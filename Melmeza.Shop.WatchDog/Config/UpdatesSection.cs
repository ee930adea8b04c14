/*
 * Update timing defaults: a one-hour poll interval and a 30-second startup check delay.
 */
namespace Melmeza.Shop.WatchDog.Config;

public class UpdatesSection
{
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan CheckOnStartupDelay { get; set; } = TimeSpan.FromSeconds(30);
}
