/*
 * Keeps a Windows totem's local data in step with the cloud web API: the totem's own identity
 * record, the shop's media files and its playlists. Every API call goes through the one RestClient
 * built on the configured cloud URL and is logged through HttpLog. Results are persisted either as
 * files under the storage folder of the application base directory or in the shared Params object,
 * which is saved only when something changed. TotemModel carries a ShopId, and the asset and
 * playlist methods take a shop id. SyncPlaylists calls SyncPlaylist once for each playlist whose
 * items must be downloaded.
 */
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Totem.Config;
using Melmeza.Shop.Totem.Win.Config;
using Melmeza.Shop.Totem.Win.Helper;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Melmeza.Shop.Totem.Win.Services
{
    public class DataSync
    {
        /// <summary>
        /// Built once on the cloud URL. Every API request here uses a path resolved against it, and
        /// SyncAssets also reads its BaseUrl to build media download addresses.
        /// </summary>
        protected readonly RestClient _restClient;
        /// <summary>
        /// Shared settings object: SyncTotemData replaces its Totem and SyncPlaylists edits its
        /// Playlists list, each calling Save only after a change.
        /// </summary>
        private readonly Params _params;
        private readonly ILogger _logger;
        /// <summary>
        /// Same URL as the client's base, kept as text for log messages and for the host comparison
        /// in LogServerAddress.
        /// </summary>
        private readonly string _cloudUrl;

        public DataSync(Params par, IOptions<CloudOptions> config, ILogger<DataSync> logger)
        {
            _params = par;
            _logger = logger;
            _cloudUrl = config.Value.Url;
            _restClient = new RestClient(config.Value.Url);
        }

        /// <summary>
        /// Downloads the shop's media into storage\pages after deleting stale files. Returns true
        /// if at least one file was written, and throws on an HTTP or payload error. Cancellation
        /// stops the work and returns either false or the changes made so far, depending on where
        /// it is noticed.
        /// </summary>
        public async Task<bool> SyncAssets(int shopId, CancellationToken cancellationToken, IProgress<string> progress = null)
        {
            var changes = false;
            if (progress != null)
            {
                progress.Report("Sincronizzazione media in corso...");
            }
            var request = new RestRequest($"/api/asset?shop={shopId}", Method.Get);
            // This ten-second limit applies to the asset list request only; file downloads use
            // their own HttpClient with its default timeout.
            request.Timeout = new TimeSpan(0, 0, 10);
            var response = await HttpLog.GetLoggedAsync(_restClient, request, _logger, $"Sincronizzazione media negozio {shopId}", cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            // Unlike SyncTotemData, a failed or empty response throws instead of returning false,
            // so the caller must handle the exception.
            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
            {
                throw new Exception("Errore imprevisto");
            }
            
            var json = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<AssetModel[]>>(response.Content, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A "KO" result or missing Data is treated like an HTTP failure. An empty Data array
            // passes this check, and then the pruning below deletes every file under the storage
            // subfolder.
            if (json == null || json.Data == null || json.Result == "KO")
            {
                throw new Exception("Errore imprevisto");
            }
            var storagePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"storage\pages");
            // Pruning only walks the "storage" subfolder of storagePath. Files elsewhere under
            // storage\pages, such as the playlist files in "load", are never deleted here.
            var storagePathSub = System.IO.Path.Combine(storagePath, "storage");
            if (Directory.Exists(storagePathSub))
            {
                foreach (var file in Directory.GetFiles(storagePathSub, "*", SearchOption.AllDirectories))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    var keep = false;
                    foreach (var asset in json.Data)
                    {
                        if (!string.IsNullOrWhiteSpace(asset.Container) && !string.IsNullOrWhiteSpace(asset.BlobName))
                        {
                            // Container and BlobName give the path the download below writes. A
                            // file is kept only when its full path matches this string exactly,
                            // with a case-sensitive comparison.
                            var assetFilePath = Path.Combine(storagePath, asset.Container, asset.BlobName).Replace('/', Path.DirectorySeparatorChar);
                            if (file == assetFilePath)
                            {
                                keep = true;
                                break;
                            }
                        }
                    }
                    // A file that cannot be deleted, such as one in use, is left in place. The
                    // exception is swallowed so pruning goes on with the next file.
                    try
                    {
                        if (!keep)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                        keep = false;
                    }
                }
            }
            // One-based position of the asset in json.Data, used only in progress text. Every path
            // that continues the loop increments it, so "current/total" stays aligned with the
            // array index.
            var current = 1;
            foreach (var asset in json.Data)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // Assets without Container or BlobName are not downloaded, as the pruning above
                // allows.
                if (string.IsNullOrWhiteSpace(asset.Container) || string.IsNullOrWhiteSpace(asset.BlobName))
                {
                    current++;
                    continue;
                }
                var container = asset.Container.Replace('/', Path.DirectorySeparatorChar);
                var folderPath = System.IO.Path.Combine(storagePath, container);
                var filePath = Path.Combine(folderPath, asset.BlobName);
                // Both paths are checked because Path.Combine takes a rooted Container or BlobName
                // as the whole path, and ".." segments can climb out. Any asset resolving outside
                // storage\pages is logged and skipped.
                if (!IsInsideFolder(storagePath, folderPath) || !IsInsideFolder(storagePath, filePath))
                {
                    _logger.LogWarning("Media {Container}/{BlobName} ignorato: percorso fuori dalla cartella di archiviazione", asset.Container, asset.BlobName);
                    current++;
                    continue;
                }
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // An existing file is kept only when the Base64 MD5 of its contents equals
                // asset.Hash exactly. A null or differently encoded hash therefore forces a new
                // download on every sync.
                var mustCreate = !File.Exists(filePath);
                if (!mustCreate)
                {
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(filePath))
                        {
                            mustCreate = !Convert.ToBase64String(md5.ComputeHash(stream)).Equals(asset.Hash);
                        }
                    }
                }
                if (mustCreate)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                    if (progress != null)
                    {
                        progress.Report($"Download media {current}/{json.Data.Length} in corso...\n {asset.BlobName} ");
                    }
                    using (var httpClient = new HttpClient())
                    {
                        var uri = new Uri(_restClient.Options.BaseUrl, asset.Container + "/" + asset.BlobName);
                        // The body goes to a ".part" file that replaces the old copy only once
                        // complete: an error status, a cancelled or a broken download leave the
                        // old copy in place.
                        var partialPath = filePath + ".part";
                        var swDownload = Stopwatch.StartNew();
                        // ResponseHeadersRead returns as soon as the headers arrive. The status
                        // can then be checked and the body streamed to disk without buffering all
                        // of it in memory.
                        using (var fileResponse = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return false;
                            }
                            // A failed download leaves any existing file untouched and moves to
                            // the next asset. current is bumped here because continue skips the
                            // increment at the end of the loop.
                            if (!fileResponse.IsSuccessStatusCode)
                            {
                                await HttpLog.LogFailureAsync(_logger, "Download media " + asset.BlobName, fileResponse, swDownload.ElapsedMilliseconds);
                                current++;
                                continue;
                            }
                            var contentLength = fileResponse.Content.Headers.ContentLength;
                            using (var fileStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            using (var download = await fileResponse.Content.ReadAsStreamAsync())
                            {
                                // Without a progress sink or a Content-Length there is nothing to
                                // report, so the body is copied in one call. Otherwise it is read
                                // in chunks with a report after each one.
                                if (progress == null || !contentLength.HasValue)
                                {
                                    await download.CopyToAsync(fileStream);
                                }
                                else
                                {
                                    // Each read returns at most 300000 bytes, so a 1000000-byte
                                    // file reports at least four times, the last showing "1000000
                                    // di 1000000".
                                    var buffer = new Byte[300000];
                                    var totalBytesRead = 0L;
                                    int bytesRead;
                                    while ((bytesRead = await download.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                                    {
                                        if (cancellationToken.IsCancellationRequested)
                                        {
                                            break;
                                        }
                                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                                        totalBytesRead += bytesRead;
                                        progress.Report($"Download media {current}/{json.Data.Length} in corso...\n {asset.BlobName} \n {totalBytesRead} di {contentLength}");
                                    }
                                }
                            }
                        }
                        // Checked after the streams are closed. When a cancellation ends the read
                        // loop, the method exits here before the move, so the .part file stays on
                        // disk and the old copy is kept.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return false;
                        }
                        // The overwrite flag lets the finished download replace the outdated copy
                        // kept until now. Only this step sets changes.
                        File.Move(partialPath, filePath, true);
                        changes = true;
                    }
                }
                current++;
            }
            return changes;
        }

        /// <summary>
        /// True when path, after full-path normalisation, is the base folder or lies below it. Both
        /// sides get exactly one trailing separator before the prefix test. With base
        /// C:\app\storage\pages, the path C:\app\storage\pages2\x is rejected, since
        /// "C:\app\storage\pages2\x\" does not start with "C:\app\storage\pages\".
        /// "C:\app\storage\pages\..\x" normalises to C:\app\storage\x and is rejected too. The
        /// comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// Asks the cloud to identify this totem by code and stores the returned TotemModel in
        /// Params when it is new or newer. Unlike the other sync methods, it does not throw for a
        /// bad status or payload: it logs the failure and returns false. It returns true only when
        /// Params was updated and saved.
        /// </summary>
        public async Task<bool> SyncTotemData(string code, CancellationToken cancellationToken)
        {
            var changed = false;

            //Recupero di eventuale ID RustDesk
            var rustId = string.Empty;
            // Optional file: when it is absent, or blank after trimming, the rust headers are not
            // sent at all.
            var infoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"storage\rust.info");
            if (System.IO.File.Exists(infoPath))
            {
                rustId = System.IO.File.ReadAllText(infoPath).Trim();
            }

            // The code is passed as a URL segment, which RestSharp encodes, so it is not inserted
            // verbatim into the path.
            var request = new RestRequest("/api/totem/{code}/identify", Method.Get).AddUrlSegment("code", code);
            // Five seconds, shorter than the ten used for the asset and playlist calls.
            request.Timeout = new TimeSpan(0, 0, 5);
            request.AddHeader("x-api-version", "3.0");
            Version version = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? "1.0.0.0");
            request.AddHeader("sw-version", version.ToString());
            request.AddHeader("sw-platform", "windows");
            if (!string.IsNullOrWhiteSpace(rustId))
            {
                request.AddHeader("rust-id", rustId);
                request.AddHeader("rust-pwd", "<RUST_PASSWORD>");
            }

            _logger.LogInformation("Identificazione totem {Code} sul Cloud {CloudUrl}", code, _cloudUrl);
            var sw = Stopwatch.StartNew();
            var response = await HttpLog.GetLoggedAsync(_restClient, request, _logger, "Identificazione totem " + code, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            _logger.LogTrace("Risposta Cloud per totem {Code}: HTTP {StatusCode} in {Elapsed} ms. Body: {Body}",
                code, (int)response.StatusCode, sw.ElapsedMilliseconds, HttpLog.Truncate(HttpLog.Redact(response.Content), 4000));
            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
            {
                HttpLog.LogFailure(_restClient, request, response, sw.ElapsedMilliseconds, _logger,
                    "Identificazione totem " + code + " (risposta vuota o inattesa)");
                return false;
            }

            var json = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<TotemModel>>(response.Content, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (json == null || json.Data == null || json.Result == "KO")
            {
                HttpLog.LogFailure(_restClient, request, response, sw.ElapsedMilliseconds, _logger,
                    "Identificazione totem " + code + " (risposta del Cloud non valida o con esito negativo)");
                return false;
            }

            // The cloud record wins unless both timestamps exist and the cloud's is not later.
            // Example: stored 10:00 and cloud 10:00 gives no change, while cloud 10:05 or a
            // missing timestamp on either side gives a change.
            if (_params.Totem == null || !_params.Totem.Timestamp.HasValue || !json.Data.Timestamp.HasValue || json.Data.Timestamp.Value > _params.Totem.Timestamp.Value)
            {
                changed = true;
            }
            _logger.LogInformation("Totem {Code} identificato: WebAppUrl={WebAppUrl}, UniqueId={UniqueId}{Changed}",
                code, json.Data.WebAppUrl, json.Data.UniqueId,
                changed ? " (aggiornato, prima era " + (_params.Totem?.WebAppUrl ?? "non associato") + ")" : " (invariato)");
            // Logged on every successful identify, whether or not Params is updated.
            this.LogServerAddress(code, json.Data);
            if (changed)
            {
                // The whole stored record is replaced and saved at once. When nothing changed,
                // Params is neither modified nor saved.
                _params.Totem = json.Data;
                _params.Save();
            }
            return changed;
        }

        /// <summary>
        /// Logga l'URL del server a cui il totem si connetterà (Cloud o dispositivo interno).
        /// </summary>
        private void LogServerAddress(string code, TotemModel data)
        {
            // A WebAppUrl that is not an absolute URI only draws a warning; SyncTotemData still
            // stores it.
            if (!Uri.TryCreate(data.WebAppUrl, UriKind.Absolute, out var server))
            {
                _logger.LogWarning("Totem {Code}: indirizzo server non valido ricevuto dal Cloud: '{WebAppUrl}'", code, data.WebAppUrl);
                return;
            }

            // Counts as Cloud when the host matches the configured cloud URL's host, ignoring
            // case. Scheme, port and path are not compared, and a cloud URL that cannot be parsed
            // makes every server "interno".
            var isCloud = Uri.TryCreate(_cloudUrl, UriKind.Absolute, out var cloud)
                          && string.Equals(server.Host, cloud.Host, StringComparison.OrdinalIgnoreCase);

            _logger.LogDebug("Totem {Code} (negozio {ShopId}/{ShopUniqueId}, {Name}): server {ServerType} {Scheme}://{Host}:{Port}{Path} - indirizzo completo {WebAppUrl}",
                code, data.ShopId, data.ShopUniqueId, data.Name,
                isCloud ? "Cloud" : "interno", server.Scheme, server.Host, server.Port, server.AbsolutePath, data.WebAppUrl);
        }
        /// <summary>
        /// Fetches the shop's playlist list and downloads the items of each playlist that is new,
        /// newer, or missing its local file, recording dates in Params.Playlists. It throws on a
        /// bad list response. An exception from SyncPlaylist ends the loop before the final Save,
        /// so entries changed earlier in the run stay modified in memory but unsaved.
        /// </summary>
        public async Task<bool> SyncPlaylists(int shopId, CancellationToken cancellationToken, IProgress<string> progress = null)
        {
            var changed = false;
            if (progress != null)
            {
                progress.Report("Sincronizzazione playlists in corso...");
            }
            var request = new RestRequest($"api/playlist?shop={shopId}", Method.Get);
            request.Timeout = new TimeSpan(0, 0, 10);
            var response = await HttpLog.GetLoggedAsync(_restClient, request, _logger, $"Sincronizzazione playlist negozio {shopId}", cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
            {
                throw new Exception("Errore imprevisto");
            }
            
            var json = System.Text.Json.JsonSerializer.Deserialize<ApiResponse<PlaylistModel[]>>(response.Content, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (json == null || json.Data == null || json.Result == "KO")
            {
                throw new Exception("Errore imprevisto");
            }
            // Playlists absent from the cloud list are left in Params.Playlists and their files
            // remain; only the returned ones are visited.
            foreach (var playlist in json.Data)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if(progress != null)
                {
                    progress.Report("Download playlist " + playlist.Name + " in corso...");
                }
                // Local entries are matched on Id against the cloud's UniqueId, and the first
                // match is used.
                var playlistConfig = _params.Playlists.FirstOrDefault(p => p.Id == playlist.UniqueId);
                if (playlistConfig == null)
                {
                    playlistConfig = new PlaylistConfig
                    {
                        Id = playlist.UniqueId,
                        Name = playlist.Name,
                        LastChange = playlist.Timestamp
                    };
                    // The entry is recorded only once its items are downloaded, so a cancelled or
                    // failed download is tried again at the next sync.
                    if (await this.SyncPlaylist(playlist.UniqueId, cancellationToken))
                    {
                        _params.Playlists.Add(playlistConfig);
                        changed = true;
                    }
                }
                else 
                {
                    // An existing playlist is refreshed when both dates are present and the cloud
                    // timestamp is newer, or when its file is missing (Clean empties the folder and
                    // keeps the dates).
                    if ((playlistConfig.LastChange.HasValue && playlist.Timestamp.HasValue && playlistConfig.LastChange.Value < playlist.Timestamp.Value)
                        || !File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"storage\pages\load", $"p_{playlist.UniqueId}.json")))
                    {
                        // The new date is recorded only once the items are downloaded.
                        if (await this.SyncPlaylist(playlist.UniqueId, cancellationToken))
                        {
                            playlistConfig.LastChange = playlist.Timestamp;
                            changed = true;
                        }
                    }
                }
            }

            // One save covers every entry added or updated in the loop, including runs ended early
            // by cancellation.
            if (changed)
            {
                _params.Save();
            }
            return changed;
        }

        /// <summary>
        /// Fetches the active items of one playlist and writes the raw response body to
        /// storage\pages\load\p_{id}.json, the file SyncPlaylists checks for. The body is not
        /// parsed, so any non-empty OK response is stored as is. Returns false only on
        /// cancellation, throws on a bad status or an empty body, and otherwise returns true.
        /// </summary>
        public async Task<bool> SyncPlaylist(Guid playlistId, CancellationToken cancellationToken)
        {
            var request = new RestRequest($"api/playlist/{playlistId}/active-items", Method.Get);
            request.Timeout = new TimeSpan(0, 0, 10);
            var response = await HttpLog.GetLoggedAsync(_restClient, request, _logger, $"Download playlist {playlistId}", cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrWhiteSpace(response.Content))
            {
                throw new Exception("Errore imprevisto");
            }
            var loadFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"storage\pages\load");
            if (!Directory.Exists(loadFolder))
            {
                Directory.CreateDirectory(loadFolder);
            }
            var json = response.Content;
            var loadFilePath = System.IO.Path.Combine(loadFolder, $"p_{playlistId}.json");
            // Replaces any previous file for this playlist in one call.
            File.WriteAllText(loadFilePath, json);
            return true;
        }
    }
}
