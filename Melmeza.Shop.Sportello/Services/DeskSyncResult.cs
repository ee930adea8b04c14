namespace Melmeza.Shop.Sportello.Services;

/// <summary>
/// Risultato della sincronizzazione delle impostazioni desk: descrive se il fetch dal server
/// ha prodotto un cambiamento dei valori in cache e se le impostazioni sono state applicate alla UI.
/// </summary>
/// <param name="ServerChanged">True se il server ha restituito valori diversi dalla cache (o il cache era vuoto).</param>
/// <param name="SettingsApplied">True se il chiamante deve finire di applicare le impostazioni alla UI.</param>
public readonly record struct DeskSyncResult(bool ServerChanged, bool SettingsApplied)
{
    /// <summary>
    /// Nothing changed on the server, and no settings need to be applied.
    /// </summary>
    public static readonly DeskSyncResult None = new(false, false);
}
