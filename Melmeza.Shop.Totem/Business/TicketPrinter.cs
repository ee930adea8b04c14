using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Melmeza.Shop.Totem.Win.Helper;

namespace Melmeza.Shop.Totem.Business;

/// <summary>
/// Parte comune delle stampanti esposte alla pagina come oggetto "printer": l'immagine del
/// biglietto arriva da un URL (scaricata) o da un data URL e passa alla stampa fuori dal thread
/// della UI. Gli errori finiscono nel log e il risultato è false.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public abstract class TicketPrinter : IPrinter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    protected TicketPrinter(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>Apre la stampante; solleva un'eccezione se non è utilizzabile.</summary>
    public abstract void Prepare();

    public Task<bool> print(string url) => Print(url);

    public async Task<bool> Print(string url)
    {
        try
        {
            var image = await Http.GetByteArrayLoggedAsync(url, Logger, "Download immagine del biglietto");
            return await Task.Run(() => PrintImage(image));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Stampa del biglietto {Url} non riuscita", url);
            return false;
        }
    }

    public async Task<bool> printDataUrl(string url)
    {
        try
        {
            var image = DecodeDataUrl(url);
            return await Task.Run(() => PrintImage(image));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Stampa del biglietto da data URL non riuscita");
            return false;
        }
    }

    /// <summary>I byte di un data URL in Base64, ad esempio "data:image/png;base64,iVBOR...".</summary>
    internal static byte[] DecodeDataUrl(string url)
    {
        var comma = url.IndexOf(',');
        if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma < 0
            || !url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Data URL non valido: atteso data:<tipo>;base64,<dati>");
        return Convert.FromBase64String(url[(comma + 1)..]);
    }

    /// <summary>Stampa l'immagine (PNG, JPEG, BMP...); true se è stata inviata alla stampante.</summary>
    protected abstract bool PrintImage(byte[] image);

    public abstract void Dispose();
}
