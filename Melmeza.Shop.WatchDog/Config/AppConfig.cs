/*
 * Describes one managed app: its id, executable and arguments, optional update URLs, WebView2
 * requirement, exclusive group and optional per-app supervision overrides.
 */
namespace Melmeza.Shop.WatchDog.Config;

public class AppConfig
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// WatchDogConfig.IsValidApp accepts only a bare file name here, with no directory part.
    /// </summary>
    public string Exe { get; set; } = string.Empty;
    public string Args { get; set; } = string.Empty;
    public string? VersionUrl { get; set; }
    public string? ZipUrl { get; set; }
    public bool RequiresWebView2 { get; set; }
    public string? ExclusiveGroup { get; set; }
    public SupervisionOverrides? Supervision { get; set; }
}
