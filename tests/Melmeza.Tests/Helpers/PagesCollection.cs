namespace Melmeza.Tests.Helpers;

/// <summary>
/// Totem e monitor scrivono le pagine in storage accanto al programma, cioè nella cartella dei
/// test: i loro test non girano in parallelo e ripuliscono quella cartella.
/// </summary>
[CollectionDefinition(Name)]
public sealed class PagesCollection
{
    public const string Name = "pagine in storage";

    /// <summary>Toglie ciò che le sincronizzazioni scrivono in storage\pages (su Linux è una cartella con "\" nel nome).</summary>
    public static void Clean()
    {
        var pages = Path.Combine(AppContext.BaseDirectory, "storage\\pages");
        foreach (var dir in new[] { "load", "storage" }.Select(d => Path.Combine(pages, d)).Where(Directory.Exists))
            Directory.Delete(dir, true);
        if (Directory.Exists(pages))
            File.Delete(Path.Combine(pages, "index.htm"));
    }

    public static string Md5(byte[] data) => Convert.ToBase64String(System.Security.Cryptography.MD5.HashData(data));
}
