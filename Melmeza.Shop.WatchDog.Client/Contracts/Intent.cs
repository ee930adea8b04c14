/*
 * Lifecycle intent the app reports to the watchdog through SetIntent.
 */
namespace Melmeza.Shop.WatchDog.Client.Contracts;

public enum Intent
{
    Normal,
    PlannedShutdown,
    Updating
}
