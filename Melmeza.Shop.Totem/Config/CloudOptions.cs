/*
 * Holds cloud endpoint addresses, which are empty by default, and an update check interval that
 * defaults to zero.
 */
namespace Melmeza.Shop.Totem.Config;

public class CloudOptions
{
    public string Url { get; set; } = string.Empty;
    public string VersionUrl { get; set; } = string.Empty;
    public string UpdateUrl { get; set; } = string.Empty;
    public TimeSpan UpdateCheckInterval { get; set; } = TimeSpan.Zero;
}
