/*
 * Holds application settings; Debug is off unless configuration enables it.
 */
namespace Melmeza.Shop.Business.Config
{
    public class AppOptions
    {
        public bool Debug { get; set; } = false;
    }
}
