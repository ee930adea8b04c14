namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>
/// Argomenti dell'installer: modalità di installazione, di ripristino
/// (--reset <app-id>) o di disinstallazione (--uninstall): l'installer non si avvia
/// mai senza argomenti.
/// </summary>
public sealed class InstallCommandLine
{
    /// <summary>Flag del rilancio elevato tramite UAC.</summary>
    public const string ElevatedFlag = "--elevated";

    public IReadOnlyList<string>? Apps { get; private init; }

    public string? Root { get; private init; }

    public string? CloudUrl { get; private init; }

    public bool Elevated { get; private init; }

    /// <summary>Id dell'app da ripristinare.</summary>
    public string? ResetApp { get; private init; }

    /// <summary>Disinstalla il sistema watchdog.</summary>
    public bool Uninstall { get; private init; }

    /// <summary>
    /// This only checks that a mode flag appears anywhere; it validates nothing, and "--root x"
    /// alone returns false.
    /// </summary>
    public static bool IsInstallerMode(string[] args) =>
        args.Contains("--install", StringComparer.OrdinalIgnoreCase)
        || args.Contains("--reset", StringComparer.OrdinalIgnoreCase)
        || args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parsing strict: null e error valorizzato su argomenti sconosciuti, flag senza
    /// valore o combinazioni incoerenti (il ripristino usa il Cloud dell'installazione
    /// esistente, la disinstallazione non accetta opzioni di installazione).
    /// </summary>
    public static InstallCommandLine? Parse(string[] args, out string? error)
    {
        List<string>? apps = null;
        string? root = null;
        string? cloudUrl = null;
        string? resetApp = null;
        var uninstall = false;
        var install = false;
        var elevated = false;

        for (var i = 0; i < args.Length; i++)
        {
            // Matching is on the lower-cased token, so "--APPS" works; ElevatedFlag must stay
            // lower-case to match as a case label.
            switch (args[i].ToLowerInvariant())
            {
                case "--install":
                    install = true;
                    break;
                case "--reset":
                    // TryValue advances i past the value so the value is not parsed again as an
                    // argument. A repeated value flag keeps the last value.
                    if (!TryValue(args, ref i, out resetApp, out error)) return null;
                    break;
                case "--uninstall":
                    uninstall = true;
                    break;
                case ElevatedFlag:
                    elevated = true;
                    break;
                case "--apps":
                    if (!TryValue(args, ref i, out var appsValue, out error)) return null;
                    // "--apps a, ,b" gives ["a","b"]; "--apps ," gives an empty list, not null, so
                    // Apps still counts as given in the combination checks.
                    apps = appsValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    break;
                case "--root":
                    if (!TryValue(args, ref i, out root, out error)) return null;
                    break;
                case "--cloud":
                    if (!TryValue(args, ref i, out cloudUrl, out error)) return null;
                    break;
                default:
                    error = $"Argomento non riconosciuto: {args[i]}";
                    return null;
            }
        }

        if (resetApp != null && (install || apps != null || cloudUrl != null))
        {
            error = "--reset non si combina con --install, --apps o --cloud: " +
                    "il ripristino usa il Cloud dell'installazione esistente.";
            return null;
        }

        // Only --root and --elevated may accompany --uninstall.
        if (uninstall && (install || apps != null || cloudUrl != null || resetApp != null))
        {
            error = "--uninstall non si combina con --install, --apps, --cloud o --reset " +
                    "(ammesso solo --root).";
            return null;
        }

        error = null;
        return new InstallCommandLine { Apps = apps, Root = root, CloudUrl = cloudUrl, Elevated = elevated, ResetApp = resetApp, Uninstall = uninstall };
    }

    private static bool TryValue(string[] args, ref int i, out string value, out string? error)
    {
        // A following token that starts with "--" counts as a missing value, so a value can never
        // begin with "--": "--root --apps x" fails with a missing value for --root.
        if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
        {
            value = string.Empty;
            error = $"Valore mancante per {args[i]}";
            return false;
        }

        // The pre-increment consumes the value token.
        value = args[++i];
        error = null;
        return true;
    }
}

/// <summary>
/// Opzioni risolte di un'installazione: radice di installazione, Cloud e sorgente
/// dell'eseguibile del watchdog.
/// </summary>
public sealed class InstallerOptions
{
    /// <summary>Radice predefinita: <c>C:\Melmeza</c>.</summary>
    public const string DefaultRoot = @"C:\Melmeza";

    /// <summary>Cloud predefinito: produzione.</summary>
    public const string DefaultCloudUrl = "https://cloud.melmeza.it";

    public required string Root { get; init; }

    /// <summary>
    /// CloudUrl is neither required nor defaulted here: when not set it stays null.
    /// </summary>
    public string? CloudUrl { get; init; }

    public required string WatchDogSourceDir { get; init; }

    public string WatchDogExeName { get; init; } = Config.WatchDogLayout.ExeName;
}

/// <summary>
/// Segreti dell'installazione, tenuti in memoria dall'installer.
/// </summary>
public sealed record InstallSettings
{
    /// <summary>Codici per-device, per id di app.</summary>
    public IReadOnlyDictionary<string, string> DeviceCodes { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Password di uscita da impostare all'installazione.</summary>
    public string? ExitPassword { get; init; }

    /// <summary>
    /// This shared empty instance has no exit password and an empty, case-insensitive DeviceCodes
    /// map.
    /// </summary>
    public static readonly InstallSettings None = new();
}
