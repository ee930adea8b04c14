/*
 * Watches the page inside a WebView2 control through DevTools protocol events and logs ticket
 * requests sent over the page's hub WebSocket, along with console output and uncaught JavaScript
 * errors. AttachAsync subscribes the handlers and then enables the Network and Runtime domains.
 * Sockets whose URL contains /signalr/totem are kept in _sockets, and only their text frames are
 * parsed into hub messages. Sent Release invocations become PendingRelease entries, which received
 * TicketReleased or Error invocations, completion messages and socket closure then resolve.
 * Sockets leave _sockets only when they close; requests leave _pending on completion or when their
 * socket closes.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Melmeza.Shop.Totem.Win.Helper;

namespace Melmeza.Shop.Totem.Win.Services;

/// <summary>
/// Registra le richieste di nuovo ticket rivolte all'hub della pagina e il riscontro del server,
/// insieme ai messaggi della console e agli errori JavaScript della pagina.
/// </summary>
public class TicketLog
{
    /// <summary>
    /// Ends each JSON message of the hub protocol; one WebSocket frame may carry several messages.
    /// </summary>
    private const char RecordSeparator = '\u001E';
    /// <summary>
    /// Message type values of the hub's JSON protocol: 1 is a method invocation and 3 is the
    /// completion of an invocation.
    /// </summary>
    private const int InvocationMessage = 1;
    private const int CompletionMessage = 3;

    private readonly ILogger<TicketLog> _logger;
    /// <summary>
    /// Maps the DevTools requestId of each open hub socket to its URL. The frame and error handlers
    /// ignore sockets that are not in this map.
    /// </summary>
    private readonly Dictionary<string, string> _sockets = new();
    /// <summary>
    /// Release requests still awaiting an answer, in the order they were sent. Pairing them with
    /// TicketReleased and Error events relies on this order.
    /// </summary>
    private readonly List<PendingRelease> _pending = new();

    public TicketLog(ILogger<TicketLog> logger)
    {
        _logger = logger;
    }

    public ILogger Logger => _logger;

    /// <summary>
    /// The subscriptions are made before Network.enable and Runtime.enable, so events raised as
    /// soon as the domains start already find a handler. Any failure is logged and swallowed, and
    /// the page keeps running without this logging.
    /// </summary>
    public async Task AttachAsync(CoreWebView2 webView)
    {
        try
        {
            Subscribe(webView, "Network.webSocketCreated", OnSocketCreated);
            Subscribe(webView, "Network.webSocketFrameSent", json => OnFrame(json, sent: true));
            Subscribe(webView, "Network.webSocketFrameReceived", json => OnFrame(json, sent: false));
            Subscribe(webView, "Network.webSocketFrameError", OnSocketError);
            Subscribe(webView, "Network.webSocketClosed", OnSocketClosed);
            Subscribe(webView, "Runtime.consoleAPICalled", OnConsole);
            Subscribe(webView, "Runtime.exceptionThrown", OnException);

            await webView.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            await webView.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");

            _logger.LogInformation("Registrazione richieste ticket e console della pagina attiva");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossibile intercettare le richieste di ticket della pagina: {Error}",
                ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Parses each event's JSON into a document that is disposed as soon as the handler returns, so
    /// handlers must not keep the JsonElement. Parse errors and exceptions from handlers are logged
    /// at debug level and never reach WebView2.
    /// </summary>
    private void Subscribe(CoreWebView2 webView, string eventName, Action<JsonElement> handler)
    {
        webView.GetDevToolsProtocolEventReceiver(eventName).DevToolsProtocolEventReceived += (_, e) =>
        {
            try
            {
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                handler(doc.RootElement);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Evento DevTools {Event} non interpretabile", eventName);
            }
        };
    }

    private void OnSocketCreated(JsonElement json)
    {
        var url = GetString(json, "url");
        // Only hub sockets are tracked, chosen by a case-insensitive substring match on the URL.
        if (url == null || url.IndexOf("/signalr/totem", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }

        var requestId = GetString(json, "requestId");
        // A socket without a requestId cannot be matched to later frames, so it is only logged.
        if (requestId != null)
        {
            _sockets[requestId] = url;
        }

        _logger.LogInformation("Apertura connessione all'hub totem {Url}", url);
    }

    private void OnSocketError(JsonElement json)
    {
        var requestId = GetString(json, "requestId");
        if (requestId == null || !_sockets.TryGetValue(requestId, out var url))
        {
            return;
        }

        _logger.LogWarning("Errore sulla connessione all'hub totem {Url}: {Error}", url,
            GetString(json, "errorMessage"));
    }

    private void OnSocketClosed(JsonElement json)
    {
        var requestId = GetString(json, "requestId");
        // Remove reads and drops the entry in one step, so later frames with the same requestId
        // are ignored.
        if (requestId == null || !_sockets.Remove(requestId, out var url))
        {
            return;
        }

        _logger.LogWarning("Connessione all'hub totem {Url} chiusa", url);

        // ToList copies the matches so entries can be removed from _pending inside the loop. Each
        // request still open on the closed socket is reported once and then dropped.
        foreach (var pending in _pending.Where(p => p.SocketId == requestId).ToList())
        {
            _logger.LogWarning(
                "Richiesta ticket per il servizio {ServiceId} senza risposta: connessione all'hub {Url} chiusa dopo {Elapsed} ms",
                pending.ServiceId, url, pending.Elapsed.ElapsedMilliseconds);
            _pending.Remove(pending);
        }
    }

    private void OnConsole(JsonElement json)
    {
        var type = GetString(json, "type") ?? "log";
        // Each console argument is shown by its primitive value, else its description, else its
        // type name, and the parts are joined by spaces. No arguments give an empty message.
        var message = json.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Array
            ? string.Join(" ", args.EnumerateArray().Select(a =>
                GetString(a, "value") ?? GetString(a, "description") ?? GetString(a, "type")))
            : string.Empty;

        // error, assert and warning map to Warning and debug maps to Debug. Every other type, such
        // as log or info, is logged as Information.
        var level = type switch
        {
            "error" or "assert" => LogLevel.Warning,
            "warning" => LogLevel.Warning,
            "debug" => LogLevel.Debug,
            _ => LogLevel.Information
        };

        _logger.Log(level, "Console pagina [{Type}] {Message}{Source}", type, HttpLog.Truncate(message), FormatSource(json));
    }

    private void OnException(JsonElement json)
    {
        if (!json.TryGetProperty("exceptionDetails", out var details))
        {
            return;
        }

        var description = details.TryGetProperty("exception", out var exception)
            ? GetString(exception, "description")
            : null;

        // DevTools line and column numbers are zero-based, so one is added. When a number is
        // missing, GetInt gives null and the sum stays null.
        _logger.LogWarning("Errore JavaScript nella pagina: {Text} {Description} ({Url}:{Line}:{Column})",
            GetString(details, "text"), HttpLog.Truncate(description), GetString(details, "url"),
            GetInt(details, "lineNumber") + 1, GetInt(details, "columnNumber") + 1);
    }

    private static string FormatSource(JsonElement json)
    {
        if (!json.TryGetProperty("stackTrace", out var stack)
            || !stack.TryGetProperty("callFrames", out var frames)
            || frames.ValueKind != JsonValueKind.Array
            || frames.GetArrayLength() == 0)
        {
            return string.Empty;
        }

        var frame = frames[0];
        var url = GetString(frame, "url");
        if (string.IsNullOrEmpty(url))
        {
            return string.Empty;
        }

        // The query string is cut off first, then everything up to the last slash, which leaves
        // the file name.
        var file = url.Split('?')[0];
        file = file.Substring(file.LastIndexOf('/') + 1);
        return $" ({file}:{GetInt(frame, "lineNumber") + 1})";
    }

    /// <summary>
    /// Handles frames in both directions. Frames on untracked sockets, or without a response object
    /// or payload, are skipped.
    /// </summary>
    private void OnFrame(JsonElement json, bool sent)
    {
        var requestId = GetString(json, "requestId");
        if (requestId == null || !_sockets.TryGetValue(requestId, out var url))
        {
            return;
        }

        if (!json.TryGetProperty("response", out var response))
        {
            return;
        }

        // 1 = frame di testo WebSocket, 2 = dati binari
        if (response.TryGetProperty("opcode", out var opcode) && opcode.GetInt32() != 1)
        {
            return;
        }

        // A frame with no opcode property also reaches this point and is parsed as text.
        var payload = GetString(response, "payloadData");
        if (string.IsNullOrEmpty(payload))
        {
            return;
        }

        // Empty pieces after the trailing separator are dropped, and a piece that is not valid
        // JSON is skipped without stopping the others.
        foreach (var raw in payload.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(raw);
            }
            catch (JsonException)
            {
                continue;
            }

            // The document is disposed once the message handler returns, so handlers use the
            // element only during the call.
            using (doc)
            {
                if (sent)
                {
                    OnMessageSent(requestId, url, doc.RootElement);
                }
                else
                {
                    OnMessageReceived(requestId, url, doc.RootElement, raw);
                }
            }
        }
    }

    /// <summary>
    /// Only invocations of the Release method start tracking; other sent messages are ignored. The
    /// first argument, rendered as text, is taken as the service id, or "?" when there are no
    /// arguments.
    /// </summary>
    private void OnMessageSent(string socketId, string url, JsonElement message)
    {
        if (GetInt(message, "type") != InvocationMessage)
        {
            return;
        }

        if (!"Release".Equals(GetString(message, "target"), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var serviceId = message.TryGetProperty("arguments", out var arguments)
                        && arguments.ValueKind == JsonValueKind.Array
                        && arguments.GetArrayLength() > 0
            ? arguments[0].ToString()
            : "?";

        // The stopwatch inside PendingRelease starts here, so elapsed times run from the moment
        // this frame was seen. The invocation id is null when the message has none.
        var pending = new PendingRelease(socketId, GetString(message, "invocationId"), serviceId);
        _pending.Add(pending);

        _logger.LogInformation("Richiesta nuovo ticket per il servizio {ServiceId} all'hub {Url} (invocazione {InvocationId})",
            serviceId, url, pending.InvocationId);
    }

    /// <summary>
    /// A received invocation answers the oldest unanswered request on the same socket, while a
    /// completion message answers the request with the same invocationId. A request answered by a
    /// TicketReleased or Error event stays in _pending until its completion arrives or its socket
    /// closes.
    /// </summary>
    private void OnMessageReceived(string socketId, string url, JsonElement message, string raw)
    {
        switch (GetInt(message, "type"))
        {
            case InvocationMessage:
                var target = GetString(message, "target");
                // Without a first argument the default JsonElement has kind Undefined, so every
                // field read from it is null.
                var arguments = message.TryGetProperty("arguments", out var values)
                                && values.ValueKind == JsonValueKind.Array
                                && values.GetArrayLength() > 0
                    ? values[0]
                    : default(JsonElement);

                if ("TicketReleased".Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    // A TicketReleased with no request waiting is still logged, with a null
                    // service id unless the ticket carries one.
                    LogTicket(TakeFirstUnanswered(socketId), arguments);
                }
                else if ("Error".Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    var pending = TakeFirstUnanswered(socketId);
                    _logger.LogWarning(
                        "Richiesta ticket per il servizio {ServiceId} rifiutata dal server {Url} dopo {Elapsed} ms: [{ErrorCode}] {Title} - {Message}",
                        pending?.ServiceId ?? "?", url, pending?.Elapsed.ElapsedMilliseconds,
                        GetString(arguments, "code"), GetString(arguments, "title"), GetString(arguments, "message"));
                }

                break;

            case CompletionMessage:
                var invocationId = GetString(message, "invocationId");
                // Matching on both socket and invocationId keeps requests on different sockets
                // that share an id apart.
                var call = _pending.FirstOrDefault(p =>
                    p.SocketId == socketId && p.InvocationId == invocationId);
                if (call == null)
                {
                    break;
                }

                _pending.Remove(call);

                var error = GetString(message, "error");
                // An error string in the completion is always logged, even when a TicketReleased
                // or Error event has already answered the request.
                if (error != null)
                {
                    _logger.LogWarning(
                        "Richiesta ticket per il servizio {ServiceId} fallita sul server {Url} dopo {Elapsed} ms: {Error}",
                        call.ServiceId, url, call.Elapsed.ElapsedMilliseconds, error);
                }
                else if (!call.Answered)
                {
                    // Nessun evento TicketReleased ricevuto: l'esito può trovarsi nel messaggio di completamento.
                    if (message.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object)
                    {
                        call.Answered = true;
                        LogTicket(call, result);
                    }
                    else
                    {
                        // Reached when the completion has neither an error nor an object result;
                        // the raw message text is logged, truncated.
                        _logger.LogWarning(
                            "Richiesta ticket per il servizio {ServiceId} completata dal server {Url} in {Elapsed} ms senza ticket né errore. Risposta: {Response}",
                            call.ServiceId, url, call.Elapsed.ElapsedMilliseconds, HttpLog.Truncate(raw));
                    }
                }

                // A request that was already answered and then completes without error needs no
                // further entry.
                break;
        }
    }

    /// <summary>
    /// Takes the oldest unanswered request on the socket and marks it answered without removing it.
    /// Returns null when no request is waiting.
    /// </summary>
    private PendingRelease? TakeFirstUnanswered(string socketId)
    {
        var pending = _pending.FirstOrDefault(p => p.SocketId == socketId && !p.Answered);
        if (pending != null)
        {
            pending.Answered = true;
        }

        return pending;
    }

    /// <summary>
    /// Ticket fields are read case-insensitively and each may be null. The service id falls back to
    /// the one captured from the Release call, and the elapsed time is null when there is no
    /// pending request.
    /// </summary>
    private void LogTicket(PendingRelease? pending, JsonElement ticket)
    {
        _logger.LogInformation(
            "Ticket {TicketCode} emesso per il servizio {ServiceCode} - {ServiceName} ({ServiceId}) in {Elapsed} ms: " +
            "numero {Number}, persone in coda {Queue}, emesso il {ReleaseDate} {ReleaseHour}, negozio {ShopName}, immagine {Image}",
            GetString(ticket, "code"), GetString(ticket, "serviceCode"), GetString(ticket, "serviceName"),
            GetString(ticket, "serviceId") ?? pending?.ServiceId, pending?.Elapsed.ElapsedMilliseconds,
            GetString(ticket, "number"), GetString(ticket, "queue"),
            GetString(ticket, "releaseDateString"), GetString(ticket, "releaseHourString"),
            GetString(ticket, "shopName"), GetString(ticket, "image"));
    }

    /// <summary>
    /// Case-insensitive property lookup that returns the first match. Strings come back unquoted,
    /// null or missing values as null, and any other value as its JSON text, so a number 12 gives
    /// "12" and an object gives its raw JSON. Non-object elements give null.
    /// </summary>
    private static string? GetString(JsonElement json, string name)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var property in json.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind switch
                {
                    JsonValueKind.Undefined or JsonValueKind.Null => null,
                    JsonValueKind.String => property.Value.GetString(),
                    _ => property.Value.ToString()
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Parses the text from GetString: "3" gives 3, while a missing property, "3.5" or non-numeric
    /// text gives null.
    /// </summary>
    private static int? GetInt(JsonElement json, string name)
        => int.TryParse(GetString(json, name), out var value) ? value : null;

    /// <summary>
    /// Richiesta di nuovo ticket (metodo Release) in corso all'interno di una connessione all'hub.
    /// </summary>
    private class PendingRelease
    {
        public PendingRelease(string socketId, string? invocationId, string serviceId)
        {
            SocketId = socketId;
            InvocationId = invocationId;
            ServiceId = serviceId;
        }

        public string SocketId { get; }

        public string? InvocationId { get; }

        public string ServiceId { get; }

        /// <summary>
        /// Set once a TicketReleased event, an Error event or a result object has answered this
        /// request, so later events go to the next waiting request.
        /// </summary>
        public bool Answered { get; set; }

        /// <summary>
        /// Started on construction and never stopped, so each read gives the time since the Release
        /// frame was seen.
        /// </summary>
        public Stopwatch Elapsed { get; } = Stopwatch.StartNew();
    }
}
