/*
 * Per-service switches of one desk, matched to a service by UniqueId and sent within DeskModel and
 * DeskSettingsUpdateModel.
 */
namespace Melmeza.Cloud.Domain.Shared.WebApi;

public class DeskServiceModel
{
    public Guid UniqueId { get; set; }
    public bool Enabled { get; set; }
    public bool Notify { get; set; }
    public bool NoTicket { get; set; }
    public bool Speak { get; set; }
    /// <summary>
    /// Nullable, so a value that is not set stays distinct from false.
    /// </summary>
    public bool? ShowInMaxi { get; set; }
}
