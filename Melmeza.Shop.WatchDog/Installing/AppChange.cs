/*
 * Outcome values describing what happened to one app, from unchanged to failed.
 */
namespace Melmeza.Shop.WatchDog.Installing;

public enum AppChange
{
    Unchanged,
    Installed,
    Removed,
    Reset,
    Uninstalled,
    Reactivated,
    Failed,
}
