/*
 * Playlist header from the Cloud; LastChange and Timestamp may both be null.
 */
namespace Melmeza.Cloud.Domain.Shared.WebApi;

public class PlaylistModel
{
    public Guid UniqueId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime? LastChange { get; set; }
    public DateTime? Timestamp { get; set; }
}
