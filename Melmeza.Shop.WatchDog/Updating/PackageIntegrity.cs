using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Melmeza.Shop.WatchDog.Updating;

/// <summary>Regole di sicurezza dei pacchetti: URL ammessi e impronta SHA-256.</summary>
public static class PackageIntegrity
{
    /// <summary>Solo URL assoluti HTTPS; HTTP soltanto verso questo PC (localhost o loopback).</summary>
    public static bool IsAllowedUrl([NotNullWhen(true)] string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>Un'impronta SHA-256 scritta in esadecimale (64 cifre).</summary>
    public static bool IsSha256([NotNullWhen(true)] string? sha256) =>
        sha256 is { Length: 64 } && sha256.All(Uri.IsHexDigit);

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
