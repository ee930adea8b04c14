using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;

namespace Melmeza.Shop.Monitor.Win.Business
{
    /// <summary>Registra nel log l'avvio di WebView2 e i caricamenti di pagina non riusciti.</summary>
    public class BrowserDiagnostics
    {
        private readonly ILogger<BrowserDiagnostics> _logger;

        public BrowserDiagnostics(ILogger<BrowserDiagnostics> logger)
        {
            _logger = logger;
        }

        /// <summary>Da chiamare prima dell'inizializzazione, così anche il suo esito finisce nel log.</summary>
        public void Attach(WebView2 browser)
        {
            browser.CoreWebView2InitializationCompleted += (_, e) =>
            {
                if (e.IsSuccess)
                    _logger.LogInformation("WebView2 avviato (runtime {Version})", browser.CoreWebView2.Environment.BrowserVersionString);
                else
                    _logger.LogError(e.InitializationException, "Inizializzazione WebView2 fallita");
            };
            browser.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess)
                    _logger.LogWarning("Caricamento pagina {Url} fallito: {Status} (HTTP {StatusCode})", browser.Source, e.WebErrorStatus, e.HttpStatusCode);
            };
        }
    }
}
