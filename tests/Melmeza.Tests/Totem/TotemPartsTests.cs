/*
 * Checks three totem pieces on their own: the HTTP log helpers that mask secrets and cut long
 * bodies, the ticket log that reads SignalR frames taken from the hub socket, and the bytes the
 * serial printer sends. The ticket test calls private TicketLog handlers through reflection. It
 * reads what they log through a logger backed by a list, so the assertions run on the formatted
 * log text.
 */
using System.Reflection;
using System.Text.Json;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Totem.Business;
using Melmeza.Shop.Totem.Win.Config;
using Melmeza.Shop.Totem.Win.Helper;
using Melmeza.Shop.Totem.Win.Services;
using Microsoft.Extensions.Logging;

namespace Melmeza.Tests.Totem;

/// <summary>Registro HTTP, lettura dei messaggi dell'hub e byte ESC/POS della stampante seriale.</summary>
public class TotemPartsTests
{
    [Fact]
    public void HttpLog_RedactsSecretsAndTruncatesLongBodies()
    {
        // Only the value is replaced by stars. The spacing around the colon and the other keys
        // stay exactly as written.
        Assert.Equal("""{"a":1,"RustDeskPwd" : "***","b":"x"}""", HttpLog.Redact("""{"a":1,"RustDeskPwd" : "segreta","b":"x"}"""));
        Assert.Null(HttpLog.Redact(null));
        var body = new string('x', 5000);
        // Past the default limit of 4000 characters the body is cut and its original length is
        // appended. With a limit equal to the length, the very same string instance comes back.
        Assert.Equal(new string('x', 4000) + "... (5000 caratteri)", HttpLog.Truncate(body));
        Assert.Same(body, HttpLog.Truncate(body, 5000));
        // The values of rust-pwd and Authorization are masked whatever they contain. Headers are
        // joined with "; " in input order.
        Assert.Equal("rust-pwd: ***; Accept: json; Authorization: ***",
            HttpLog.FormatHeaders([new("rust-pwd", "p"), new("Accept", "json"), new KeyValuePair<string, string?>("Authorization", "Bearer t")]));
        Assert.True(HttpLog.IsTextContent("application/problem+json"));
        Assert.False(HttpLog.IsTextContent("image/png"));
    }

    [Fact]
    public void TicketLog_PairsTheReleaseRequestWithTheTicketPushedByTheHub()
    {
        var logger = new ListLogger();
        var log = new TicketLog(logger);
        void Event(string handler, object payload, params object[] extra)
        {
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
            // The JsonDocument is disposed when Event returns, so each handler has to finish with
            // the element during the call. Extra arguments follow the element in the handler's
            // parameter list.
            typeof(TicketLog).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(log, [doc.RootElement, .. extra]);
        }
        // Builds a captured socket frame: each hub message is serialized and ended by the 0x1E
        // record separator of the SignalR JSON protocol, and all of them share one payload string.
        object Frame(params object[] messages) => new
        {
            requestId = "s1",
            response = new { opcode = 1, payloadData = string.Concat(messages.Select(m => JsonSerializer.Serialize(m) + "\u001e")) }
        };
        // Il biglietto come lo serializza l'hub SignalR (JSON camelCase).
        var ticket = new TicketModel { Code = "A07", Number = 7, Queue = 3, ServiceCode = "A", ServiceName = "Anagrafe", ShopName = "Centro", ReleaseDateString = "14/12/2026" };
        // Web defaults give camelCase property names, which is how the hub pushes the ticket.
        var pushed = JsonSerializer.SerializeToElement(ticket, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        Event("OnSocketCreated", new { requestId = "s1", url = "ws://server/signalr/totem?id=1" });
        // Type 1 is a hub invocation. This Release call has invocation id 9, and the type 3
        // completion in the next frame answers it after the TicketReleased push.
        Event("OnFrame", Frame(new { type = 1, target = "Release", invocationId = "9", arguments = new[] { "svc" } }), true);
        Event("OnFrame", Frame(new { type = 1, target = "TicketReleased", arguments = new[] { pushed } }, new { type = 3, invocationId = "9" }), false);
        Event("OnFrame", Frame(new { type = 1, target = "Error", arguments = new[] { new ErrorModel { Code = "090", Title = "No", Message = "Prima il padre" } } }), false);

        Assert.Contains(logger.Lines, l => l.StartsWith("Richiesta nuovo ticket per il servizio svc all'hub"));
        Assert.Contains(logger.Lines, l => l.Contains("Ticket A07 emesso per il servizio A - Anagrafe") && l.Contains("persone in coda 3") && l.Contains("negozio Centro"));
        Assert.Contains(logger.Lines, l => l.Contains("[090] No - Prima il padre"));
        // The ticket arrives before the completion in the same frame, so the request is paired
        // with it and no "without ticket" line is written.
        Assert.DoesNotContain(logger.Lines, l => l.Contains("senza ticket"));
    }

    [Fact]
    public void SerialPrinter_EscPosSetupRasterAndDataUrl()
    {
        // With default parameters only ESC @ (printer reset) is sent. Set heating values follow as
        // ESC 7 and the three numbers in order.
        Assert.Equal([0x1B, 0x40], SerialPrinter.Setup(new SerialParams()));
        Assert.Equal([0x1B, 0x40, 0x1B, 0x37, 7, 80, 2], SerialPrinter.Setup(new SerialParams { MaxPrintingDots = 7, HeatingTime = 80, HeatingInterval = 2 }));

        // 10x2: prima riga solo il primo e l'ultimo punto, seconda riga tutta nera.
        var raster = SerialPrinter.Raster(10, 2, (x, y) => y == 1 || x == 0 || x == 9);
        // Traced: 10 dots wide needs 2 bytes per row, so the GS v 0 header carries width 2,0 and
        // height 2,0. Row 0 gives 0x80 for x=0 and 0x40 for x=9. Row 1 gives 0xFF and 0xC0. ESC d
        // 4 then feeds four lines.
        Assert.Equal([0x1D, 0x76, 0x30, 0, 2, 0, 2, 0, 0x80, 0x40, 0xFF, 0xC0, 0x1B, 0x64, 4], raster);

        Assert.Equal([1, 2, 3], TicketPrinter.DecodeDataUrl("data:image/png;base64,AQID"));
        // A data URL without the ;base64 marker is rejected with FormatException.
        Assert.Throws<FormatException>(() => TicketPrinter.DecodeDataUrl("data:image/png,%01"));
    }

    /// <summary>
    /// Keeps each formatted message so the test can search the log text.
    /// </summary>
    private sealed class ListLogger : ILogger<TicketLog>
    {
        public List<string> Lines { get; } = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Add(formatter(state, exception));
    }
}
