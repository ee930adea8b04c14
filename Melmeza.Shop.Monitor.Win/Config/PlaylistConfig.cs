/*
 * Plain data for one playlist entry, serialized with the monitor settings JSON.
 */
namespace Melmeza.Shop.Monitor.Win.Config
{
    public class PlaylistConfig
    {
        public string Name { get; set; } = string.Empty;
        public Guid Id { get; set; }
        public DateTime? LastChange { get; set; }
    }
}
