/*
 * Tray settings with an optional hashed exit password: without a stored hash any entry is
 * accepted, and a null or empty password clears it.
 */
using System.Text.Json.Serialization;

namespace Melmeza.Shop.WatchDog.Config;

public class TraySection
{
    public bool Enabled { get; set; } = true;
    public string? ExitPasswordHash { get; set; }

    /// <summary>
    /// Derived from the stored hash, so it is not serialized.
    /// </summary>
    [JsonIgnore]
    public bool RequiresExitPassword => !string.IsNullOrEmpty(ExitPasswordHash);

    public bool AcceptsExitPassword(string entered) =>
        !RequiresExitPassword || PasswordHash.Verify(entered, ExitPasswordHash);

    /// <summary>An empty password clears the requirement.</summary>
    public void SetExitPassword(string? password) =>
        ExitPasswordHash = string.IsNullOrEmpty(password) ? null : PasswordHash.Create(password);
}
