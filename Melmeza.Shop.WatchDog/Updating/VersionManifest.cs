using System.Text.Json;
using Melmeza.Shop.WatchDog.Logging;

namespace Melmeza.Shop.WatchDog.Updating;

/// <summary>Manifest di versione di un pacchetto: <c>{ "Version": "1.2.3.4", "Sha256": "..." }</c>.</summary>
public sealed class VersionManifest
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public Version? Version { get; set; }
    public string? Sha256 { get; set; }

    /// <summary>Null, con il motivo nel log, se il manifest non si legge.</summary>
    public static async Task<VersionManifest?> FetchAsync(HttpClient http, string url, IWatchDogLog log, CancellationToken ct)
    {
        try
        {
            var json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<VersionManifest>(json, JsonOptions);
            if (manifest is null)
                log.Log($"Manifest di versione vuoto: {url}");
            return manifest;
        }
        catch (Exception ex)
        {
            log.Log($"Manifest di versione non disponibile ({url}): {ex.Message}");
            return null;
        }
    }
}
