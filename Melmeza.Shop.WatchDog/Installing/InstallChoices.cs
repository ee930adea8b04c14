namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>
/// App scelta, col suo gruppo di esclusione (null: nessun gruppo). Installed
/// distingue l'app già installata.
/// </summary>
public sealed record AppChoice(string Id, string Name, string? ExclusiveGroup, bool Installed);

/// <summary>Esito della UI: le app scelte, l'eventuale errore e se è stata impostata una password di uscita.</summary>
public sealed record InstallChoices(
    IReadOnlyList<AppChoice> Apps,
    string? Error,
    bool ExitPasswordSet = false);
