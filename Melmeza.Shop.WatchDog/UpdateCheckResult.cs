namespace Melmeza.Shop.WatchDog;

/// <summary>Esito di un controllo aggiornamenti: WatchDog in aggiornamento o nomi delle app aggiornate.</summary>
public sealed record UpdateCheckResult(bool WatchDogUpdating, IReadOnlyList<string> UpdatedApps);
