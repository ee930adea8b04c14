using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Melmeza.Shop.WatchDog.Client;

namespace Melmeza.Shop.WatchDog.Config;

public class WatchDogConfig
{
    /// <summary>
    /// Must start with a letter or digit; later characters may also be underscore or hyphen.
    /// </summary>
    private static readonly Regex ValidAppId = new(
        "^[a-z0-9][a-z0-9_-]*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public string? CloudUrl { get; set; }
    public string? Root { get; set; }
    public PackageSection? WatchDog { get; set; }
    public List<AppConfig> Apps { get; set; } = [];
    public UpdatesSection Updates { get; set; } = new();
    public SupervisionSection Supervision { get; set; } = new();
    public LoggingSection Logging { get; set; } = new();
    public TraySection Tray { get; set; } = new();

    /// <summary>
    /// Validates shape and internal consistency. Does not touch the filesystem:
    /// referenced exe paths are checked at resolution/launch time.
    /// </summary>
    public bool IsValid(out string? error)
    {
        if (Apps.Count == 0)
        {
            error = "Nessuna app configurata";
            return false;
        }

        // Ids compare case-insensitively like the pattern, so "Pos" and "pos" count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in Apps)
        {
            // Stops at the first invalid app, so error describes only that one.
            if (!IsValidApp(app.Id, app.Exe, out error))
                return false;

            if (!ids.Add(app.Id))
            {
                error = $"Id app duplicato: '{app.Id}'";
                return false;
            }
        }

        error = null;
        return true;
    }

    public static bool IsValidApp(string id, string exe, out string? error)
    {
        if (string.IsNullOrWhiteSpace(id) || !ValidAppId.IsMatch(id))
        {
            error = $"Id app non valido: '{id}'";
            return false;
        }

        // If GetFileName changes the value, it carried a directory: "bin\app.exe" becomes
        // "app.exe" and is rejected.
        if (string.IsNullOrWhiteSpace(exe)
            || Path.GetFileName(exe) != exe)
        {
            error = $"Exe mancante o non valido per l'app '{id}'";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Root made absolute if configured;
    /// otherwise the parent of the WatchDog folder.
    /// </summary>
    public string ResolveRoot(string watchDogDir) =>
        !string.IsNullOrWhiteSpace(Root)
            ? Path.GetFullPath(Root)
            : Path.GetFullPath(Path.Combine(watchDogDir, ".."));

    /// <summary>
    /// An absolute URL is used as-is; a relative one (e.g. "watchdog/base.zip")
    /// is resolved against the cloud base URL, falling back to the original
    /// string when no base is configured.
    /// </summary>
    public string? ResolveUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // Only http and https absolute URLs pass through; other schemes fall through to base
        // resolution.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute)
            && absolute.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return absolute.ToString();
        }

        if (string.IsNullOrWhiteSpace(CloudUrl))
            return url;

        return new Uri(new Uri(CloudUrl.TrimEnd('/') + "/"), url.TrimStart('/')).ToString();
    }
}
