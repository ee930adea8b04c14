namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>Esito di un'app nell'installazione.</summary>
public sealed record AppOutcome(string Id, AppChange Change, string Detail);

/// <summary>
/// Esito di installazione, ripristino o disinstallazione: app toccate, avvisi, messaggio ed
/// eventuale errore. ExitCode: 1 con un errore, 2 se un'app è fallita, altrimenti 0.
/// </summary>
public sealed class InstallOutcome
{
    public string? RootDirectory { get; set; }
    public string? Message { get; set; }
    public string? Error { get; private set; }
    public List<AppOutcome> Apps { get; } = [];
    /// <summary>Avvisi che non fanno fallire l'operazione.</summary>
    public List<string> Problems { get; } = [];

    public int ExitCode => Error != null ? 1 : Apps.Any(a => a.Change == AppChange.Failed) ? 2 : 0;

    public bool HasChanges => Apps.Any(a => a.Change is not (AppChange.Unchanged or AppChange.Failed));

    public InstallOutcome Fail(string error)
    {
        Error = error;
        return this;
    }

    public void Add(string id, AppChange change, string detail) => Apps.Add(new AppOutcome(id, change, detail));
}
