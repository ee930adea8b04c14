/*
 * Holds a single application setting, a Debug flag that is false by default.
 */
namespace Melmeza.Shop.Totem.Config;

public class AppOptions
{
    public bool Debug { get; set; }
}
