/*
 * Logging settings; retention defaults to 30 days when not configured.
 */
namespace Melmeza.Shop.WatchDog.Config;

public class LoggingSection
{
    public int RetentionDays { get; set; } = 30;
}
