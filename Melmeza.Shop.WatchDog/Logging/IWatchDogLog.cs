/*
 * Minimal logging abstraction that takes one preformatted message string.
 */
namespace Melmeza.Shop.WatchDog.Logging;

public interface IWatchDogLog
{
    void Log(string message);
}
