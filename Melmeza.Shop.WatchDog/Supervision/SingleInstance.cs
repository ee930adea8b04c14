namespace Melmeza.Shop.WatchDog.Supervision;

/// <summary>
/// Garantisce l'esistenza di una sola istanza attiva del WatchDog.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Global\ prefix makes the mutex visible to every session on the machine.
    /// </summary>
    public const string MachineWideName = @"Global\Melmeza.WatchDog";


    private readonly Mutex _mutex;
    private bool _acquired;

    public SingleInstance(string name = MachineWideName)
    {
        _mutex = new Mutex(false, name);
    }

    /// <summary>
    /// Tenta di acquisire il mutex in modo non bloccante.
    /// </summary>
    public bool TryAcquire()
    {
        try
        {
            // With a zero timeout this returns false at once when another process holds the mutex.
            _acquired = _mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // Il processo precedente è morto senza rilasciarlo: ammesso, proseguiamo.
            _acquired = true;
        }
        return _acquired;
    }

    public void Dispose()
    {
        if (_acquired)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch
            {
                // best-effort
            }

            // Clearing the flag keeps a later Dispose from releasing the mutex again.
            _acquired = false;
        }
        _mutex.Dispose();
    }
}
