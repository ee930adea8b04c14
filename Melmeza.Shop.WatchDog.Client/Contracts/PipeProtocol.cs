using System.Text;
using System.Text.RegularExpressions;

namespace Melmeza.Shop.WatchDog.Client.Contracts;

/// <summary>
/// Contratto condiviso WatchDog &lt;-&gt; app: pipe named WCF-free, JSON line-delimited.
/// Una richiesta per connessione: il server legge una riga JSON, risponde con una riga JSON, chiude.
/// </summary>
public static class PipeProtocol
{
    public const string WatchDogPipeName = "Melmeza.WatchDog";

    /// <summary>Pipe dell'app, nome configurato dal programma consumatore (es. "MyShop.App").</summary>
    public static string PipeNameFor(string programName)
    {
        // Any character outside letters, digits, '_', '.' and '-' becomes '_', e.g. "My Shop/App"
        // gives "Melmeza.WatchDog.My_Shop_App"; distinct names can map to the same pipe.
        var safe = InvalidChars.Replace(programName, "_");
        return $"{WatchDogPipeName}.{safe}";
    }

    private static readonly Regex InvalidChars = new("[^A-Za-z0-9_.-]", RegexOptions.Compiled);
    /// <summary>
    /// No BOM, so each line starts directly with the JSON text.
    /// </summary>
    public static readonly Encoding LineEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
