/*
 * Hosts the watchdog control channel on a named pipe. Start runs a background accept loop that
 * creates one pipe instance per connection and reads a single JSON request line. It passes the
 * request to the handler given at construction and writes one JSON response line back. With a
 * single server instance, clients are served one after another. Failures are logged and retried,
 * and Dispose cancels the loop.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.WatchDog.Logging;
using Melmeza.Shop.WatchDog.Platform;

namespace Melmeza.Shop.WatchDog.Ipc;

/// <summary>
/// Server della pipe di controllo del watchdog: accetta una connessione alla volta,
/// legge una richiesta JSON su una riga e risponde con l'esito dell'handler. Loop di
/// accept robusto: un client problematico non ferma il server.
/// </summary>
public sealed class ControlPipeServer : IDisposable
{
    private readonly string _pipeName;
    private readonly Func<WatchDogRequest, WatchDogResponse> _handler;
    private readonly IWatchDogLog _logger;
    private CancellationTokenSource? _cts;

    public ControlPipeServer(
        string pipeName,
        Func<WatchDogRequest, WatchDogResponse> handler,
        IWatchDogLog logger)
    {
        _pipeName = pipeName;
        _handler = handler;
        _logger = logger;
    }

    /// <summary>
    /// Avvia l'accept loop. Le richieste vengono elaborate su un thread del pool,
    /// quindi l'handler deve essere thread-safe.
    /// </summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();
        // The task is not awaited. The loop catches its own exceptions, so problems show up only
        // in the log.
        _ = AcceptLoopAsync(_cts.Token);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        _logger.Log($"Canale di controllo in ascolto su pipe '{_pipeName}'.");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With at most one server instance, the next instance is created only after the
                // using disposes this one at the end of the iteration.
                using var server = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await HandleClientAsync(server, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Log($"ControlPipeServer: errore nel ciclo di accettazione: {ex.Message}");
                // The 500 ms pause keeps a repeating failure from spinning the loop. A
                // cancellation during the pause also ends it.
                try { await Task.Delay(500, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            // leaveOpen leaves disposal of the pipe to the loop's using. AutoFlush on the writer
            // sends the response as soon as it is written.
            using var reader = new StreamReader(server, PipeProtocol.LineEncoding, false, 4096, leaveOpen: true);
            using var writer = new StreamWriter(server, PipeProtocol.LineEncoding, 4096, leaveOpen: true) { AutoFlush = true };

            var requestJson = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // A null line (client closed) or an empty line gets no reply.
            if (string.IsNullOrEmpty(requestJson)) return;

            WatchDogResponse response;
            // Parse and handler exceptions become a Fail response, so the client still gets an
            // answer. Only I/O errors reach the outer catch.
            try
            {
                var request = JsonSerializer.Deserialize<WatchDogRequest>(requestJson);
                response = request == null
                    ? WatchDogResponse.Fail("Richiesta non valida")
                    : _handler(request);
            }
            catch (Exception ex)
            {
                response = WatchDogResponse.Fail($"Errore nell'elaborazione della richiesta: {ex.Message}");
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(response)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Log($"ControlPipeServer: errore nella gestione del client: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Cancelling stops a pending WaitForConnectionAsync, which exits the loop through the
        // OperationCanceledException catch.
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
