/*
 * Operations a WatchDogRequest can ask for, selected by its Type.
 */
namespace Melmeza.Shop.WatchDog.Client.Contracts;

public enum WatchDogRequestType
{
    Heartbeat,
    SetIntent,
    RequestRestart,
    RequestUpdateCheck,
    GetStatus,
    StopApp,
    Shutdown
}
