/*
 * Downloads a package over the shared HttpClient into a sibling .part file, hashes it with
 * PackageIntegrity and moves it onto the target only when the SHA-256 matches the manifest. Any
 * failure is logged, the partial file is removed and false is returned, so the target path never
 * holds an unverified file from this call.
 */
using Melmeza.Shop.WatchDog.Logging;

namespace Melmeza.Shop.WatchDog.Updating;

/// <summary>
/// Scarica un pacchetto in un file <c>.part</c> e lo mette al suo posto solo se l'SHA-256 coincide
/// con quello del manifest.
/// </summary>
public sealed class PackageDownloader
{
    private readonly IWatchDogLog _log;
    private readonly HttpClient _http;

    public PackageDownloader(IWatchDogLog log, HttpClient http)
    {
        _log = log;
        _http = http;
    }

    /// <summary>
    /// The check runs before any network traffic when the manifest hash is not 64 hex digits. The
    /// later comparison ignores case, so a lower-case manifest hash still matches the upper-case
    /// text of Convert.ToHexString.
    /// </summary>
    public async Task<bool> DownloadVerifiedAsync(string url, string? expectedSha256, string targetPath, CancellationToken ct)
    {
        if (!PackageIntegrity.IsSha256(expectedSha256))
        {
            _log.Log($"Pacchetto rifiutato: SHA-256 mancante o non valido nel manifest ({url}).");
            return false;
        }

        var part = targetPath + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
            // ResponseHeadersRead streams the body straight to disk instead of buffering it.
            // Response and file are disposed at the end of this block, so the .part file is closed
            // before it is hashed, moved or deleted.
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(part);
                await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
            }

            var actual = PackageIntegrity.ComputeSha256(part);
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                _log.Log($"Pacchetto rifiutato: SHA-256 {actual} diverso da {expectedSha256} ({url}).");
                File.Delete(part);
                return false;
            }

            File.Move(part, targetPath, overwrite: true);
            _log.Log($"Pacchetto scaricato e verificato: {url}.");
            return true;
        }
        catch (Exception ex)
        {
            _log.Log($"Download non riuscito ({url}): {ex.Message}");
            try { File.Delete(part); } catch { /* file parziale già assente */ }
            return false;
        }
    }
}
