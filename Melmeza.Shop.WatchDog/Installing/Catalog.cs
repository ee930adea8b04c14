using Melmeza.Shop.WatchDog.Config;

namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>
/// Catalogo delle app selezionabili all'installazione, pubblicato sul Cloud.
/// </summary>
public class Catalog
{
    /// <summary>URL relativo della pubblicazione, risolto sull'--cloud dell'installazione.</summary>
    public const string RelativeUrl = "/install/catalog.json";

    public PackageSection? WatchDog { get; set; }

    /// <summary>
    /// The empty default keeps Apps non-null when the JSON has no apps property.
    /// </summary>
    public List<CatalogApp> Apps { get; set; } = [];
}

/// <summary>
/// Voce del catalogo, convertibile nell'<see cref="AppConfig"/> da installare.
/// </summary>
public class CatalogApp
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Exe { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other strings, VersionUrl and ZipUrl have no empty default: if the JSON omits
    /// them they stay null and ToAppConfig passes that null on.
    /// </summary>
    public string VersionUrl { get; set; }= null!;

    public string ZipUrl { get; set; }= null!;

    /// <summary>Gruppo esclusivo: al più una app per gruppo in tutta l'installazione.</summary>
    public string? ExclusiveGroup { get; set; }

    /// <summary>App con interfaccia WebView2: prima dell'installazione va verificato il
    /// runtime. Campo assente nel catalogo: false.</summary>
    public bool RequiresWebView2 { get; set; }

    /// <summary>
    /// Every field is copied one-to-one; a field added to CatalogApp but not here is dropped from
    /// the installed config.
    /// </summary>
    public AppConfig ToAppConfig() => new()
    {
        Id = Id,
        Name = Name,
        Exe = Exe,
        VersionUrl = VersionUrl,
        ZipUrl = ZipUrl,
        ExclusiveGroup = ExclusiveGroup,
        RequiresWebView2 = RequiresWebView2
    };
}
