/*
 * Optional version and zip URLs, used for the WatchDog's own package.
 */
namespace Melmeza.Shop.WatchDog.Config;

public class PackageSection
{
    public string? VersionUrl { get; set; }
    public string? ZipUrl { get; set; }
}
