using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Melmeza.Cloud.Domain.Shared;
using Melmeza.Shop.Totem.Config;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace Melmeza.Shop.Totem.Win.Helper;

public class UpdateChecker
{
    private readonly CloudOptions _cloudConfig;
    private readonly IProgress<string> _progress;
    private readonly ILogger _logger;

    public UpdateChecker(CloudOptions cloudConfig, IProgress<string> progress = null, ILogger logger = null)
    {
        _progress = progress;
        _logger = logger;
        _cloudConfig = cloudConfig;
    }

    public virtual VersionModel CheckUpdate()
    {
        _progress?.Report("Ricerca aggiornamento in corso..");
        try
        {
            VersionModel objResult = null;
            using (HttpClient httpClient = new HttpClient())
            {
                HttpRequestMessage httpRequest = new HttpRequestMessage();
                httpRequest.RequestUri = new Uri(_cloudConfig.Url + _cloudConfig.VersionUrl);
                httpRequest.Method = HttpMethod.Get;
                using (Stream? stream = httpClient.Send(httpRequest).Content.ReadAsStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        objResult = JsonConvert.DeserializeObject<VersionModel>(reader.ReadToEnd());
                    }
                }
            }

            return objResult;

        }
        catch
        {
            _progress?.Report("Errore nel recupero ultima versione");
            return null;
        }
    }

    public bool Download(string zip_file)
    {
        try
        {
            if (File.Exists(zip_file))
            {
                File.Delete(zip_file);
            }

            _progress?.Report("Inizio download del file " + _cloudConfig.UpdateUrl);
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = new TimeSpan(0, 20, 0);
                HttpRequestMessage httpRequest = new HttpRequestMessage();
                httpRequest.RequestUri = new Uri(_cloudConfig.Url + _cloudConfig.UpdateUrl);
                httpRequest.Method = HttpMethod.Get;
                var httpResponse = httpClient.Send(httpRequest);
                // An error reply is not an update package: it ends in the catch below.
                httpResponse.EnsureSuccessStatusCode();

                int totalBytesRead = 0;
                int contentLength = 0;
                IEnumerable<string>? contentLengthValues = httpResponse.Content.Headers.FirstOrDefault(h => h.Key.Equals("Content-Length")).Value;
                string contentLengthText = contentLengthValues?.FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(contentLengthText))
                {
                    contentLength = int.Parse(contentLengthText);
                }

                using (Stream? stream = httpResponse.Content.ReadAsStream())
                {
                    byte[] buffer = new byte[16384];
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            totalBytesRead += count;
                            memoryStream.Write(buffer, 0, count);
                            _progress?.Report($"Download {totalBytesRead} di {contentLength}");
                        }

                        byte[] bytes = memoryStream.ToArray();

                        _progress?.Report("Download completato. Salvataggio del file " + zip_file);
                        File.WriteAllBytes(zip_file, bytes);
                    }
                }
            }

            return true;


        }
        catch
        {
            _progress?.Report("Errore nel download del file " + zip_file);
            return false;
        }
    }

    public void Apply(string code, string zip_file, int closeTimeoutMs)
    {
        string Q(string p)
        {
            var quoted = new StringBuilder();
            PasteArguments.AppendArgument(ref quoted, p);
            return quoted.ToString();
        }

        var appBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);


        var exePath = GetCurrentExecutablePath();
        var updaterDir = Path.Combine(appBase, "storage", "updater");
        var backup = Path.Combine(appBase, "storage", "backup");

        var updaterExe = Path.Combine(updaterDir, "Melmeza.Updater.exe");
        var zip = Path.GetFullPath(zip_file);

        // Validate files
        if (!File.Exists(exePath))
            throw new FileNotFoundException("App principale non trovata", exePath);

        if (!File.Exists(updaterExe))
            throw new FileNotFoundException("Updater non trovato", updaterExe);

        if (!File.Exists(zip))
            throw new FileNotFoundException("ZIP aggiornamento non trovato", zip);

        // Process ID corrente dell'app, che deve chiudersi
        var appPid = Process.GetCurrentProcess().Id;

        // Argomenti Updater
        var args = new[]
        {
            "--app",    Q(exePath),
            "--zip",    Q(zip),
            "--target", Q(appBase),
            "--backup", Q(backup),
            "--pid",    appPid.ToString(),
            "--preserve", "\"*.json;User.config\"",
            "--defer-ms", "1000",
            "--graceful-ms", closeTimeoutMs.ToString(), // opzionale
            "--code",   Q(code) // opzionale
        };

        // Avvio silenzioso: cattura stderr senza attendere l'updater, che attende la chiusura di
        // questo processo
        var psi = new ProcessStartInfo
        {
            FileName = updaterExe,
            Arguments = string.Join(" ", args),
            WorkingDirectory = updaterDir,
            UseShellExecute = false, // necessario per Redirect*
            RedirectStandardError = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        try
        {
            var p = Process.Start(psi);
            if (p != null)
            {
                p.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                        _logger?.LogWarning("[Updater STDERR] {StdErr}", e.Data);
                };
                p.BeginErrorReadLine();
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger?.LogError(ex, "Start updater FAILED: {Message} (NativeError={NativeError})",
                ex.Message, ex.NativeErrorCode);
            throw;
        }
    }

    private string GetCurrentExecutablePath()
    {
        // Prima prova: Environment.ProcessPath (più affidabile)
        var exePath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
        {
            return exePath;
        }

        // Fallback: Process.GetCurrentProcess().MainModule
        try
        {
            using var process = Process.GetCurrentProcess();
            exePath = process.MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                return exePath;
            }
        }
        catch (Exception)
        {
            // Ignora errori di accesso
        }

        // Ultimo fallback: usa reflection su Assembly.Location
        try
        {
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(assemblyLocation))
            {
                var directory = Path.GetDirectoryName(assemblyLocation);
                // Cerca nella directory l'eseguibile con il nome del processo corrente
                var fileName = Process.GetCurrentProcess().ProcessName;
                exePath = Path.Combine(directory, fileName+".exe");

                if (File.Exists(exePath))
                {
                    return exePath;
                }
            }
        }
        catch (Exception)
        {
            // Ignora errori
        }

        throw new InvalidOperationException("Impossibile determinare il percorso dell'eseguibile corrente");
    }
}


internal static class PasteArguments
{
    private const char Quote = '"';
    private const char Backslash = '\\';

    internal static void AppendArgument(ref StringBuilder stringBuilder, string argument)
    {
        if (stringBuilder.Length != 0)
        {
            _ = stringBuilder.Append(' ');
        }

        // Parsing rules for non-argv[0] arguments:
        //   - Backslash is a normal character except followed by a quote.
        //   - 2N backslashes followed by a quote ==> N literal backslashes followed by unescaped quote
        //   - 2N+1 backslashes followed by a quote ==> N literal backslashes followed by a literal quote
        //   - Parsing stops at first whitespace outside of quoted region.
        //   - (post 2008 rule): A closing quote followed by another quote ==> literal quote, and parsing remains in quoting mode.
        if (argument.Length != 0 && ContainsNoWhitespaceOrQuotes(argument))
        {
            // Simple case - no quoting or changes needed.
            _ = stringBuilder.Append(argument);
        }
        else
        {
            _ = stringBuilder.Append(Quote);
            int idx = 0;
            while (idx < argument.Length)
            {
                char c = argument[idx++];
                if (c == Backslash)
                {
                    int numBackSlash = 1;
                    while (idx < argument.Length && argument[idx] == Backslash)
                    {
                        idx++;
                        numBackSlash++;
                    }

                    if (idx == argument.Length)
                    {
                        // We'll emit an end quote after this so must double the number of backslashes.
                        _ = stringBuilder.Append(Backslash, numBackSlash * 2);
                    }
                    else if (argument[idx] == Quote)
                    {
                        // Backslashes will be followed by an escaped quote, so double the number of backslashes.
                        _ = stringBuilder.Append(Backslash, numBackSlash * 2 + 1);
                        _ = stringBuilder.Append(Quote);
                        idx++;
                    }
                    else
                    {
                        // Backslash will not be followed by a quote, so emit as normal characters.
                        _ = stringBuilder.Append(Backslash, numBackSlash);
                    }

                    continue;
                }

                if (c == Quote)
                {
                    // Escape the quote so it appears as a literal. This also guarantees that we won't end up generating a closing quote followed
                    // by another quote (which parses differently pre-2008 vs. post-2008.)
                    _ = stringBuilder.Append(Backslash);
                    _ = stringBuilder.Append(Quote);
                    continue;
                }

                _ = stringBuilder.Append(c);
            }

            _ = stringBuilder.Append(Quote);
        }
    }

    private static bool ContainsNoWhitespaceOrQuotes(string s) => !s.Any(c => char.IsWhiteSpace(c) || c == Quote);
}
