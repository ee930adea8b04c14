namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>Scelta fatta nel menu interattivo dell'installer.</summary>
public abstract record MenuAction
{
    private MenuAction() { }

    /// <summary>Installa la selezione (le app installate e non scelte vengono rimosse).</summary>
    public sealed record Install(IReadOnlyList<string> AppIds, InstallSettings Settings) : MenuAction;

    /// <summary>Riporta un'app allo stato della prima installazione.</summary>
    public sealed record Reset(string AppId) : MenuAction;

    public sealed record Uninstall : MenuAction;
}
