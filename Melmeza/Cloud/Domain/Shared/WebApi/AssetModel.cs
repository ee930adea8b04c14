namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>Media da scaricare; Hash è l'MD5 in Base64.</summary>
public class AssetModel
{
    public string? Container { get; set; }
    public string? BlobName { get; set; }
    public string Uri { get; set; } = string.Empty;
    public string? Hash { get; set; }
}
