using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melmeza.Shop.WatchDog.Updating;

/// <summary>File di un'app installata che il WatchDog tocca.</summary>
public static class AppPackage
{
    public const string ProductionSettings = "appsettings.Production.json";

    /// <summary>
    /// Scrive <c>Cloud:Url</c> in appsettings.Production.json dell'app, lasciando il resto del file.
    /// Le app concatenano Url e percorsi relativi, quindi l'URL finisce sempre con "/". False se il
    /// file manca o il valore è già quello; un file non leggibile solleva un'eccezione.
    /// </summary>
    public static bool SetCloudUrl(string appDir, string cloudUrl)
    {
        var path = Path.Combine(appDir, ProductionSettings);
        if (!File.Exists(path))
            return false;
        var url = cloudUrl.TrimEnd('/') + "/";
        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        }) as JsonObject ?? throw new InvalidDataException($"{path} non contiene un oggetto JSON");
        if (root["Cloud"] is not JsonObject cloud)
            root["Cloud"] = cloud = new JsonObject();
        if (cloud["Url"]?.GetValueKind() == JsonValueKind.String && (string?)cloud["Url"] == url)
            return false;
        cloud["Url"] = url;
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }
}
