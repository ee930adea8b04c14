namespace Melmeza.Shop.Monitor.Win.Options
{
    /// <summary>Url è la base delle API del Cloud e viene passato alla pagina come cloudUrl.</summary>
    public class CloudOptions
    {
        public string Url { get; set; } = string.Empty;
        public string VersionUrl { get; set; } = string.Empty;
        public string UpdateUrl { get; set; } = string.Empty;
        public TimeSpan UpdateCheckInterval { get; set; } = TimeSpan.Zero;
    }
}
