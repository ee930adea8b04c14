/*
 * Reply read from the pipe, built in code through Ok or Fail.
 */
namespace Melmeza.Shop.WatchDog.Client.Contracts;

public class WatchDogResponse
{
    /// <summary>
    /// Defaults to true, so reply JSON without a Success field deserializes as success.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? Error { get; set; }
    public WatchDogStatus? Status { get; set; }

    public static WatchDogResponse Ok(WatchDogStatus? status = null) => new() { Success = true, Status = status };
    public static WatchDogResponse Fail(string error) => new() { Success = false, Error = error };
}
