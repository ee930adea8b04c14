/*
 * Keeps a Windows monitor's local storage in step with the cloud REST API. SyncMonitorData
 * identifies the monitor by its code and writes the template pages. SyncPlaylists reads the shop's
 * playlists and calls SyncPlaylist to store each one's active items as JSON. SyncAssets deletes
 * local media the cloud no longer lists and downloads media that are missing or have a different
 * hash. Every cloud GET goes through GetLoggedAsync, and all files sit under storage\pages in the
 * application base directory. The shared Params object holds monitor and playlist state and is
 * saved only when a Sync method reports a change.
 */
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Monitor.Win.Config;
using Melmeza.Shop.Monitor.Win.Options;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Diagnostics.CodeAnalysis;

using System.Reflection;
using Microsoft.Extensions.Logging;

namespace Melmeza.Shop.Monitor.Win.Business
{
    /// <summary>
    /// One RestClient, bound to the cloud base URL at construction, serves every API request this
    /// class makes.
    /// </summary>
    public class DataSync
    {
        /// <summary>
        /// Its BaseUrl is also used by SyncAssets to turn each media Uri into an absolute download
        /// URL.
        /// </summary>
        protected readonly RestClient _restClient;
        /// <summary>
        /// Shared, persisted state. SyncMonitorData replaces Monitor, and SyncPlaylists adds or
        /// updates entries in Playlists; both then call Save.
        /// </summary>
        readonly Params _params;
        /// <summary>
        /// Url is read when building the template, where it is injected as the cloudUrl script
        /// variable.
        /// </summary>
        readonly CloudOptions _cloudOptions;
        readonly ILogger<DataSync> _logger;

        /// <summary>
        /// Massimo numero di caratteri del contenuto di una risposta riportato nei log
        /// (i log risiedono su disco e non devono contenere payload ingenti).
        /// </summary>
        internal const int MaxLoggedContentLength = 65536;

        /// <summary>
        /// The client is built once from config.Value.Url, so the base URL stays fixed for the
        /// lifetime of this instance.
        /// </summary>
        public DataSync(Params par, Microsoft.Extensions.Options.IOptions<CloudOptions> config, ILogger<DataSync> logger)
        {
            _params = par;
            _cloudOptions = config.Value;
            _restClient = new RestClient(config.Value.Url);
            _logger = logger;
        }

        /// <summary>
        /// Tronca il contenuto di una risposta per il logging: la marcatura del taglio
        /// segnala l'eventuale troncamento.
        /// </summary>
        internal static string TruncateForLog(string content)
        {
            // Null and empty content both log as an empty string rather than as null.
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            if (content.Length <= MaxLoggedContentLength)
            {
                return content;
            }

            // Example: 70,000 characters keep the first 65,536, followed by "... [troncato, 70000
            // caratteri totali]".
            return content[..MaxLoggedContentLength] + $"... [troncato, {content.Length} caratteri totali]";
        }

        /// <summary>
        /// Verifica che il percorso indicato ricada all'interno della cartella base.
        /// </summary>
        private static bool IsUnderDirectory(string baseDirectory, string path)
        {
            // Both paths are made full first so ".." segments collapse. With base
            // C:\app\storage\pages, the path C:\app\storage\pages\..\x gives "..\x" and is
            // rejected. A path on another drive comes back rooted and is rejected as well.
            var relative = Path.GetRelativePath(Path.GetFullPath(baseDirectory), Path.GetFullPath(path));
            // A path equal to the base gives "." and counts as inside.
            return relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
                && !Path.IsPathRooted(relative);
        }

        /// <summary>
        /// The folder comes from asset.Uri, with leading slashes trimmed and '/' turned into the OS
        /// separator. The file name comes from BlobName alone. Example: Uri "/storage/shop/a.jpg"
        /// with BlobName "x/b.jpg" gives destinationDirectory\storage\shop\b.jpg.
        /// </summary>
        private static string MediaPath(string destinationDirectory, AssetModel asset) =>
            Path.Combine(destinationDirectory, Path.GetDirectoryName(asset.Uri.TrimStart('/').Replace('/', Path.DirectorySeparatorChar))!, Path.GetFileName(asset.BlobName));

        /// <summary>
        /// Esegue la richiesta verso il Cloud e ne traccia url, esito e durata.
        /// </summary>
        private async Task<RestResponse> GetLoggedAsync(RestRequest request, System.Threading.CancellationToken cancellationToken)
        {
            // The full URL, query string included, is built up front so the start, end and failure
            // lines all log the same value.
            var url = _restClient.BuildUri(request);
            var stopwatch = Stopwatch.StartNew();

            _logger.LogDebug("Cloud → GET {Url}", url);
            try
            {
                var response = await _restClient.GetAsync(request, cancellationToken);
                _logger.LogInformation("Cloud ← GET {Url} {StatusCode} in {ElapsedMs} ms ({Length} caratteri)",
                    url, (int)response.StatusCode, stopwatch.ElapsedMilliseconds, response.Content?.Length ?? 0);

                // Checking the level first avoids truncating large bodies when trace logging is
                // off.
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    _logger.LogTrace("Cloud ← GET {Url} contenuto:\n{Content}", url, TruncateForLog(response.Content));
                }

                return response;
            }
            catch (Exception ex)
            {
                // Cancellation and failure are told apart only by the token's state. Either way
                // the exception is rethrown with its original stack.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogDebug("Cloud ✕ GET {Url} annullata dopo {ElapsedMs} ms", url, stopwatch.ElapsedMilliseconds);
                }
                else
                {
                    _logger.LogWarning("Cloud ✕ GET {Url} fallita dopo {ElapsedMs} ms: {Error}", url, stopwatch.ElapsedMilliseconds, ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns true only if at least one file was downloaded and moved into place. Deletions
        /// alone do not count. Throws "Errore imprevisto" on a non-200 status, an empty body, null
        /// Data or Result "KO".
        /// </summary>
        public async Task<bool> SyncAssets(int shopId, System.Threading.CancellationToken cancellationToken, IProgress<string>? progress = null)
        {
            var changes = false;
            if (progress != null)
            {
                progress.Report("Sincronizzazione media in corso...");
            }

            // Only this single page of up to 2000 assets is requested. The later deletion treats
            // it as the complete list.
            var request = new RestRequest($"/api/asset?PageSize=2000&shop={shopId}", Method.Get);
            request.Timeout = TimeSpan.FromSeconds(10);
            var response = await GetLoggedAsync(request, cancellationToken);

            // A cancellation noticed here returns before any local file is touched.
            if (cancellationToken.IsCancellationRequested)
                return false;

            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
                throw new Exception("Errore imprevisto");

            var json = JsonSerializer.Deserialize<ApiResponse<AssetModel[]>>(response.Content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (json == null || json.Data == null || json.Result == "KO")
                throw new Exception("Errore imprevisto");

            _logger.LogInformation("SyncAssets: {Count} media sul Cloud per lo shop {ShopId}", json.Data.Length, shopId);

            // This folder is the root for MediaPath and for the containment checks in
            // IsUnderDirectory.
            var destinationDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\pages");

            //cerco di cancellare tutti i file non presenti nell'elenco
            var storagePath = Path.Combine(destinationDirectory, "storage");
            // Only files inside the storage subfolder can be deleted. Other files in
            // storage\pages, such as index.htm and the load folder, are never touched.
            if (Directory.Exists(storagePath))
            {
                // The search is recursive. Leftover ".part" files never equal a media path, so
                // they are treated as unlisted.
                var files = Directory.GetFiles(storagePath, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var isPresent = false;
                    // Each local file is compared against the whole asset list, so the cost grows
                    // with files × assets.
                    foreach (var asset in json.Data)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        // An asset without Container or BlobName protects no file and is also
                        // skipped by the download loop.
                        if (!string.IsNullOrWhiteSpace(asset.Container) && !string.IsNullOrWhiteSpace(asset.BlobName))
                        {
                            // The local path for the comparison is the one the download below
                            // writes (MediaPath). The match is an exact, case-sensitive string
                            // comparison.
                            var assetPath = MediaPath(destinationDirectory, asset);
                            if (file == assetPath)
                            {
                                isPresent = true;
                                break;
                            }
                        }
                    }

                    // A cancelled match leaves isPresent unknown, so the file is kept.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    try
                    {
                        if (!isPresent)
                        {
                            // Only the file is removed. Folders left empty remain in place.
                            File.Delete(file);
                            _logger.LogInformation("SyncAssets: rimosso media locale non più presente sul Cloud: {File}", file);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is only logged, and the scan moves on to the next file.
                        _logger.LogWarning("SyncAssets: impossibile rimuovere {File}: {Error}", file, ex.Message);
                        isPresent = false;
                    }
                    
                }
            }


            // current advances for every asset that has Container and BlobName, including those
            // rejected or skipped. Assets lacking either field do not advance it, so the final
            // count can stay below the total.
            var current = 1;
            foreach (var asset in json.Data)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (!string.IsNullOrWhiteSpace(asset.Container) && !string.IsNullOrWhiteSpace(asset.BlobName))
                {
                    var destinationPath = MediaPath(destinationDirectory, asset);
                    var localPath = Path.GetDirectoryName(destinationPath)!;

                    // Rejects a Uri or BlobName whose ".." segments would land outside
                    // destinationDirectory. For example, Uri "/../../x/a.jpg" resolves above the
                    // base and is skipped with a warning.
                    if (!IsUnderDirectory(destinationDirectory, localPath) || !IsUnderDirectory(destinationDirectory, destinationPath))
                    {
                        _logger.LogWarning("SyncAssets: percorso del media {BlobName} ({Uri}) esterno alla cartella di destinazione, ignorato",
                            asset.BlobName, asset.Uri);
                        current++;
                        continue;
                    }

                    if (!Directory.Exists(localPath))
                        Directory.CreateDirectory(localPath);

                    var isToUpdate = !File.Exists(destinationPath);
                    if (!isToUpdate)
                    {
                        // The local file's MD5 is base64-encoded and compared to asset.Hash with
                        // an exact, case-sensitive match. A null Hash never matches, so that asset
                        // downloads on every run.
                        using var md5 = System.Security.Cryptography.MD5.Create();
                        using var stream = File.OpenRead(destinationPath);
                        var hash = System.Convert.ToBase64String(md5.ComputeHash(stream));
                        isToUpdate = !hash.Equals(asset.Hash);
                    }

                    if (isToUpdate)
                    {
                        // Returning here yields false even if earlier assets were already replaced
                        // during this run.
                        if (cancellationToken.IsCancellationRequested)
                            return false;

                        if (progress != null)
                        {
                            progress.Report($"Download media {current}/{json.Data.Length} in corso...\n {asset.BlobName} ");
                        }

                        // A separate HttpClient is used for each download, so the 10-second
                        // RestRequest timeout does not apply. HttpClient's own default timeout of
                        // 100 seconds does.
                        using var httpClient = new HttpClient();
                        // This is standard Uri joining: an asset.Uri that starts with '/' replaces
                        // any path segment of BaseUrl.
                        var fileUrl = new Uri(_restClient.Options.BaseUrl!, asset.Uri);

                        var downloadStopwatch = Stopwatch.StartNew();
                        _logger.LogInformation("SyncAssets: download media {Current}/{Total} {BlobName} da {Uri} ({Reason})",
                            current, json.Data.Length, asset.BlobName, fileUrl,
                            File.Exists(destinationPath) ? "hash diverso" : "non presente in locale");

                        // The media is written to a ".part" file that replaces the existing copy only
                        // once complete: an error status, a network error or a cancellation leave the
                        // previous copy in place.
                        var partialPath = destinationPath + ".part";
                        // ResponseHeadersRead returns once headers arrive, so the body is streamed
                        // to disk instead of being buffered in memory.
                        using (var fileResponse = await httpClient.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                        {
                            if (cancellationToken.IsCancellationRequested)
                                return false;

                            // The length is null when the server sends no Content-Length. In that
                            // case the plain copy is used, because no "X of Y" progress can be
                            // shown.
                            var contentLength = fileResponse.Content.Headers.ContentLength;

                            // A non-success status is logged and the media is skipped.
                            if (!fileResponse.IsSuccessStatusCode)
                            {
                                _logger.LogWarning("SyncAssets: download {Uri} risposta {StatusCode} (Content-Type={ContentType}, {ContentLength} byte)",
                                    fileUrl, (int)fileResponse.StatusCode, fileResponse.Content.Headers.ContentType, contentLength);
                                current++;
                                // Leaving here disposes the response. No ".part" file has been
                                // created yet, because the file stream opens below.
                                continue;
                            }

                            // FileShare.None blocks other readers until the stream is disposed.
                            using var fileStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None);
                            // Neither this read nor the CopyToAsync below is given the token, so
                            // the plain-copy branch runs to completion even after cancellation.
                            using var download = await fileResponse.Content.ReadAsStreamAsync();

                            if (progress == null || !contentLength.HasValue)
                            {
                                await download.CopyToAsync(fileStream);
                            }
                            else
                            {
                                // Each read takes at most 300,000 bytes, and each chunk written
                                // triggers one progress report. A 1,000,000-byte file therefore
                                // produces at least four reports.
                                var buffer = new byte[300_000];
                                long totalBytesRead = 0;

                                while (true)
                                {
                                    // Cancelling stops the copy, and the partial file is not used.
                                    if (cancellationToken.IsCancellationRequested)
                                        break;

                                    // The token is also passed here, so cancelling mid-read can
                                    // throw OperationCanceledException out of SyncAssets instead
                                    // of returning false.
                                    var bytesRead = await download.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                                    if (bytesRead == 0)
                                        break;

                                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                                    totalBytesRead += bytesRead;

                                    progress.Report($"Download media {current}/{json.Data.Length} in corso...\n {asset.BlobName} \n {totalBytesRead} di {contentLength}");
                                }
                            }

                            // Returning here disposes the stream and leaves the ".part" file on
                            // disk. The previous copy stays in place.
                            if (cancellationToken.IsCancellationRequested)
                                return false;

                            _logger.LogInformation("SyncAssets: download {BlobName} completato in {ElapsedMs} ms ({Bytes} byte)",
                                asset.BlobName, downloadStopwatch.ElapsedMilliseconds, fileStream.Length);
                        }

                        // The move runs after the using block, once the FileShare.None stream is
                        // closed and its data written out. Overwrite replaces any existing copy.
                        File.Move(partialPath, destinationPath, true);
                        changes = true;
                    }

                    current++;
                }
            }

            _logger.LogInformation("SyncAssets: completato per lo shop {ShopId} - Changed={Changed}", shopId, changes);

            return changes;
        }
        /// <summary>
        /// Returns true when the cloud timestamp is newer than the stored one, or when either
        /// timestamp is missing. A non-200 status, an empty body or an invalid payload returns
        /// false without throwing. Any exception is logged and rethrown.
        /// </summary>
        public async Task<bool> SyncMonitorData(string code, System.Threading.CancellationToken cancellationToken)
        {
            var changed = false;
            _logger.LogInformation("SyncMonitorData: avvio identify per codice '{Code}'", code);

            try
            {
                var monitorId = string.Empty;

                // When storage\rust.info exists, its trimmed text becomes the monitorId sent in
                // the rust-id header.
                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\rust.info");
                if (File.Exists(filePath))
                {
                    monitorId = File.ReadAllText(filePath).Trim();
                }

                var request = new RestRequest("/api/monitor/{code}/identify", Method.Get)
                    .AddUrlSegment("code", code);

                request.Timeout = TimeSpan.FromSeconds(5);

                request.AddHeader("x-api-version", "3.0");

                var fileVersion = new System.Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? "1.0.0.0");
                request.AddHeader("sw-version", fileVersion.ToString());
                request.AddHeader("sw-platform", "windows");

                // The rust-id and rust-pwd headers are added only when the file supplied a
                // non-blank id.
                if (!string.IsNullOrWhiteSpace(monitorId))
                {
                    request.AddHeader("rust-id", monitorId);
                    request.AddHeader("rust-pwd", "<remote-access-password>");
                }

                var response = await GetLoggedAsync(request, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                    return false;

                _logger.LogInformation("SyncMonitorData: risposta identify - StatusCode={StatusCode}, ContentLength={ContentLength}",
                    response.StatusCode, response.Content?.Length ?? 0);

                // Unlike SyncAssets and SyncPlaylists, a bad response here returns false rather
                // than throwing.
                if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
                {
                    _logger.LogWarning("SyncMonitorData: identify fallita per '{Code}' - StatusCode={StatusCode}, ContentVuoto={ContentVuoto}",
                        code, response.StatusCode, string.IsNullOrWhiteSpace(response.Content));
                    return false;
                }

                var json = JsonSerializer.Deserialize<ApiResponse<MonitorModel>>(response.Content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (json == null || json.Data == null || json.Result == "KO")
                {
                    _logger.LogWarning("SyncMonitorData: risposta non valida o API_RESPONSE_FAILED per '{Code}'", code);
                    return false;
                }

                _logger.LogInformation("SyncMonitorData: identify completata con successo per '{Code}' - Timestamp={Timestamp}",
                    code, json.Data.Timestamp);

                // When both timestamps exist, only a strictly newer cloud value counts: stored 10
                // and cloud 10 gives false, cloud 11 gives true. If there is no stored monitor, or
                // either timestamp is null, the data is always taken as changed.
                if (_params.Monitor?.Timestamp is not null && json.Data.Timestamp is not null)
                {
                    if (json.Data.Timestamp > _params.Monitor.Timestamp)
                        changed = true;
                }
                else
                {

                    changed = true;
                }

                // The load folder is created before the template is written into it.
                var loadPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\pages\\load");
                if (!Directory.Exists(loadPath))
                    Directory.CreateDirectory(loadPath);

                // The template files are rewritten on every successful identify that returns a
                // template, whether or not changed is true.
                if (!string.IsNullOrWhiteSpace(json.Data.Template))
                {
                    var template = json.Data.Template;
                    //inserisco la variabile per poter chiarmare le risorse remote
                    template = template + "<script type=\"text/javascript\">\r\n var cloudUrl = '" + _cloudOptions.Url + "'; \r\n</script>";

                    File.WriteAllText(Path.Combine(loadPath, "template.htm"), template);

                    var containerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\pages");
                    // index.tpl.htm must already exist. If it is missing, ReadAllText throws, and
                    // the catch logs and rethrows.
                    var indexPageTemplate = File.ReadAllText(Path.Combine(containerPath, "index.tpl.htm"));

                    // Only the exact text " <template />", leading space included, is replaced. If
                    // it is absent, index.htm is written as an unchanged copy of the .tpl file.
                    indexPageTemplate = indexPageTemplate.Replace(" <template />", template);

                    File.WriteAllText(Path.Combine(containerPath, "index.htm"), indexPageTemplate);
                }


                if (changed)
                {
                    // The monitor object is stored with Template cleared before Save, so the
                    // persisted parameters do not carry the HTML. That HTML lives in template.htm.
                    _params.Monitor = json.Data;
                    _params.Monitor.Template = string.Empty;
                    _params.Save();
                }

                _logger.LogInformation("SyncMonitorData: completato per '{Code}' - Changed={Changed}", code, changed);

                return changed;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SyncMonitorData: eccezione durante identify per '{Code}'", code);
                throw;
            }
        }

        /// <summary>
        /// Returns true if at least one playlist was newly added or re-downloaded. Throws "Errore
        /// imprevisto" on the same bad-response cases as SyncAssets.
        /// </summary>
        public async Task<bool> SyncPlaylists(int shopId, System.Threading.CancellationToken cancellationToken, IProgress<string>? progress = null)
        {
            var changed = false;
            if (progress != null)
            {
                progress.Report("Sincronizzazione playlists in corso...");
            }

            var request = new RestRequest($"api/playlist?shop={shopId}", Method.Get);
            request.Timeout = TimeSpan.FromSeconds(10);
            var response = await GetLoggedAsync(request, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return false;

            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
                throw new Exception("Errore imprevisto");

            var json = JsonSerializer.Deserialize<ApiResponse<PlaylistModel[]>>(response.Content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (json == null || json.Data == null || json.Result == "KO")
                throw new Exception("Errore imprevisto");

            foreach (var playlist in json.Data)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (progress != null)
                {
                    progress.Report("Download playlist " + playlist.Name + " in corso...");
                }

                // Local entries are matched to cloud playlists by Id equal to UniqueId.
                var playlistConfig = _params.Playlists.FirstOrDefault(p => p.Id == playlist.UniqueId);

                var loadPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\pages\\load");
                if (!Directory.Exists(loadPath))
                    Directory.CreateDirectory(loadPath);

                // This is the same file name SyncPlaylist writes, so a deleted file triggers a
                // fresh download.
                var destinationPath = Path.Combine(loadPath, $"p_{playlist.UniqueId}.json");

                if (playlistConfig == null)
                {
                    // LastChange starts at the cloud timestamp, so the next run skips this
                    // playlist unless the cloud timestamp grows.
                    playlistConfig = new PlaylistConfig
                    {
                        Id = playlist.UniqueId,
                        Name = playlist.Name,
                        LastChange = playlist.Timestamp
                    };

                    _logger.LogInformation("SyncPlaylists: nuova playlist '{Name}' ({Id})", playlist.Name, playlist.UniqueId);
                    // The entry is recorded only once its items are downloaded, so a cancelled or
                    // failed download is tried again at the next sync.
                    if (await SyncPlaylist(playlist.UniqueId, cancellationToken))
                    {
                        _params.Playlists.Add(playlistConfig);
                        changed = true;
                    }

                }
                else
                {
                    // A download happens when the cloud timestamp is newer or the local file is
                    // missing. LastChange is updated only once the items are downloaded, and it is
                    // persisted by the Save below.
                    if ((playlistConfig.LastChange < playlist.Timestamp) || !File.Exists(destinationPath))
                    {
                        _logger.LogInformation("SyncPlaylists: playlist '{Name}' ({Id}) da aggiornare - LastChange locale={Local}, Cloud={Remote}, FilePresente={FileExists}",
                            playlist.Name, playlist.UniqueId, playlistConfig.LastChange, playlist.Timestamp, File.Exists(destinationPath));

                        if (await SyncPlaylist(playlist.UniqueId, cancellationToken))
                        {
                            playlistConfig.LastChange = playlist.Timestamp;
                            changed = true;
                        }
                    }
                }

            }

            // A single Save runs after the loop. Changes made before a cancellation break are
            // still saved.
            if (changed)
            {
                _params.Save();
            }

            _logger.LogInformation("SyncPlaylists: {Count} playlist sul Cloud per lo shop {ShopId} - Changed={Changed}", json.Data.Length, shopId, changed);

            return changed;
        }

        /// <summary>
        /// The active items are not parsed. The raw response body is written to
        /// load\p_{playlistId}.json, replacing any earlier file. Returns true after writing, false
        /// if cancelled, and throws on a non-200 status or an empty body.
        /// </summary>
        public async Task<bool> SyncPlaylist(Guid playlistId, System.Threading.CancellationToken cancellationToken)
        {
            var request = new RestRequest($"api/playlist/{playlistId}/active-items", Method.Get);
            request.Timeout = TimeSpan.FromSeconds(10);
            var response = await GetLoggedAsync(request, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return false;

            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
                throw new Exception("Errore imprevisto");

            var loadPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "storage\\pages\\load");
            if (!Directory.Exists(loadPath))
                Directory.CreateDirectory(loadPath);

            var destinationPath = Path.Combine(loadPath, $"p_{playlistId}.json");

            // The file is written directly rather than through a ".part" copy as SyncAssets does.
            File.WriteAllText(destinationPath, response.Content);

            return true;
        }
    }
}
