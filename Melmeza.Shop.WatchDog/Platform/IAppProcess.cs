/*
 * Abstraction over a running app process that can be stopped within a timeout.
 */
namespace Melmeza.Shop.WatchDog.Platform;

public interface IAppProcess : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    int ExitCode { get; }

    void Stop(TimeSpan timeout);
}
