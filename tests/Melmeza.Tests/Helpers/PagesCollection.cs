namespace Melmeza.Tests.Helpers;

/// <summary>
/// Totem e monitor scrivono le pagine in storage accanto al programma, cioè nella cartella dei
/// test: i loro test non girano in parallelo e ripuliscono quella cartella.
/// </summary>
[CollectionDefinition(Name)]
public sealed class PagesCollection
{
    public const string Name = "pagine in storage";

    public static void Clean()
    {
        foreach (var dir in Directory.GetDirectories(AppContext.BaseDirectory, "storage*"))
            Directory.Delete(dir, true);
    }

    public static string Md5(byte[] data) => Convert.ToBase64String(System.Security.Cryptography.MD5.HashData(data));
}
