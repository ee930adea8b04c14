/*
 * Sends one request to a named pipe and returns the parsed reply, opening a fresh connection for
 * every call. SendAsync connects, writes the request as a single UTF-8 JSON line, then reads one
 * reply line. Every failure, including a timeout, comes back as a failed WatchDogResponse rather
 * than an exception. SendSync wraps the same path for callers that cannot await.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Melmeza.Shop.WatchDog.Client.Contracts;

namespace Melmeza.Shop.WatchDog.Client;

/// <summary>
/// Client pipe sincrono verso il WatchDog. Una richiesta per connessione,
/// protocollo JSON line-delimited (vedi Melmeza.Shop.WatchDog.Client.Contracts).
/// </summary>
public sealed class WatchDogClient
{
    private readonly string _pipeName;

    public WatchDogClient(string programName)
        : this(PipeProtocol.PipeNameFor(programName), isPipeName: true) { }

    private WatchDogClient(string pipeName, bool isPipeName)
    {
        _pipeName = pipeName;
    }

    /// <summary>Istanza che parla con il WatchDog stesso.</summary>
    public static WatchDogClient ForWatchDog() => new(PipeProtocol.WatchDogPipeName, isPipeName: true);

    public async Task<WatchDogResponse> SendAsync(WatchDogRequest request, TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            // One linked token bounds the connect, write and read together, so the timeout covers
            // the whole exchange rather than each step.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);

            // The trailing newline ends the line the server reads, and LineEncoding writes no BOM.
            var line = JsonSerializer.Serialize(request) + "\n";
            var bytes = PipeProtocol.LineEncoding.GetBytes(line);
            await pipe.WriteAsync(bytes, cts.Token).ConfigureAwait(false);
            await pipe.FlushAsync(cts.Token).ConfigureAwait(false);

            // leaveOpen leaves the pipe to be disposed by its own using block.
            using var reader = new StreamReader(pipe, PipeProtocol.LineEncoding, false, 4096, leaveOpen: true);
            var response = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false);
            if (string.IsNullOrEmpty(response))
                return WatchDogResponse.Fail("Nessuna risposta dal WatchDog");

            // A literal JSON null also maps to Fail; malformed JSON throws and is caught below.
            return JsonSerializer.Deserialize<WatchDogResponse>(response) ?? WatchDogResponse.Fail("Risposta non valida dal WatchDog");
        }
        catch (OperationCanceledException)
        {
            return WatchDogResponse.Fail("Timeout/annullamento nella comunicazione con il WatchDog");
        }
        catch (Exception ex)
        {
            return WatchDogResponse.Fail(ex.Message);
        }
    }

    /// <summary>Variante sincrona per scenari tardi nella pipeline (Closing/Exit) dove niente e' piu' await-abile.</summary>
    public WatchDogResponse SendSync(WatchDogRequest request, TimeSpan timeout)
    {
        try
        {
            // Running on the thread pool keeps SendAsync off the caller's synchronization context
            // while this thread blocks on the result.
            return Task.Run(() => SendAsync(request, timeout)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            return WatchDogResponse.Fail(ex.Message);
        }
    }
}
