namespace Melmeza.Cloud.Domain.Shared;

/// <summary>Manifest di versione pubblicato dal Cloud per ogni app.</summary>
public class VersionModel
{
    public string? Version { get; set; }
    public bool Mandatory { get; set; }
    public bool Silently { get; set; }
}
