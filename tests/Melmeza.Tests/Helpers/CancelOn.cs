namespace Melmeza.Tests.Helpers;

/// <summary>Progress sincrono che annulla la sincronizzazione al primo avanzamento che contiene il testo.</summary>
public sealed class CancelOn(CancellationTokenSource cts, string text) : IProgress<string>
{
    public void Report(string value)
    {
        if (value.Contains(text))
            cts.Cancel();
    }
}
