/*
 * Request body, serialized as one JSON line per pipe connection.
 */
namespace Melmeza.Shop.WatchDog.Client.Contracts;

public class WatchDogRequest
{
    public WatchDogRequestType Type { get; set; }
    public Intent? Intent { get; set; }
    public string? Reason { get; set; }
}
