using System.Threading;
using Melmeza.Shop.WatchDog.Client;
using Melmeza.Shop.WatchDog.Client.Contracts;
using Melmeza.Shop.WatchDog.Platform;

namespace Melmeza.Shop.WatchDog.Ipc;

/// <summary>
/// <see cref="IWatchDogControl"/> sulla pipe di controllo: solo comandi basati su
/// nomi, il watchdog resta l'unico owner dei processi.
/// </summary>
public sealed class PipeWatchDogControl : IWatchDogControl
{
    /// <summary>Attesa per la singola richiesta.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Attesa per l'arresto da parte del watchdog dopo la richiesta.</summary>
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Il watchdog è in esecuzione (sessione completa): il suo mutex singleton è
    /// posseduto durante tutta la sessione, quindi "mutex aperto" basta a dire che la
    /// sessione è viva, senza connettersi alla pipe.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            // TryOpenExisting only opens the mutex, it does not acquire it, so disposing the
            // handle at once leaves the watchdog's ownership untouched.
            if (!Mutex.TryOpenExisting(Supervision.SingleInstance.MachineWideName, out var mutex))
                return false;
            mutex.Dispose();
            return true;
        }
    }

    /// <summary>Chiede al watchdog di fermare il processo di una app.</summary>
    public bool StopApp(string appId) =>
        new WatchDogClient(appId).SendSync(
                new WatchDogRequest { Type = WatchDogRequestType.StopApp, Reason = "installazione" },
                RequestTimeout)
            .Success;

    /// <summary>
    /// Richiede lo spegnimento del watchdog e ne attende la fine; restituisce false
    /// se non termina entro il timeout.
    /// </summary>
    public bool Shutdown()
    {
        var response = WatchDogClient.ForWatchDog().SendSync(
            new WatchDogRequest { Type = WatchDogRequestType.Shutdown, Reason = "installazione" },
            RequestTimeout);
        if (!response.Success) return false;

        // A successful response only means the request was accepted, so poll every 250 ms until
        // the mutex disappears; in the worst case Shutdown blocks for RequestTimeout plus
        // ExitTimeout, 30 + 30 = 60 s.
        var deadline = DateTime.UtcNow + ExitTimeout;
        while (IsRunning)
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(250);
        }
        return true;
    }
}
