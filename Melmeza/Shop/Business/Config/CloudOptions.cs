/*
 * Holds the cloud endpoint settings. They default to empty strings and a zero interval until
 * configuration fills them.
 */
namespace Melmeza.Shop.Business.Config
{
    public class CloudOptions
    {
        public string Url { get; set; } = string.Empty;

        public string VersionUrl { get; set; } = string.Empty;

        public string UpdateUrl { get; set; } = string.Empty;

        public TimeSpan UpdateCheckInterval { get; set; } = TimeSpan.Zero;
    }
}
