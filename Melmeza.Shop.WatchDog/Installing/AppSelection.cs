using Melmeza.Shop.WatchDog.Config;

namespace Melmeza.Shop.WatchDog.Installing;

/// <summary>
/// Risoluzione e validazione delle app selezionate: logica pura (senza console)
/// per i test. Una app già installata resta selezionabile (con le sue regole di
/// gruppo); due app dello stesso gruppo esclusivo nella selezione finale sono
/// rifiutate.
/// </summary>
public static class AppSelection
{
    /// <summary>
    /// Elenca gli id validati, nell'ordine richiesto e senza doppioni.
    /// Restituisce null e imposta error su app sconosciuta, voce del catalogo non
    /// valida o gruppo in conflitto.
    /// </summary>
    public static IReadOnlyList<string>? Validate(
        IEnumerable<string> requested,
        Catalog catalog,
        IReadOnlyList<AppConfig> installed,
        out string? error)
    {
        var selected = new List<(string Id, string? Group)>();

        // Blank entries are dropped; if every entry is blank, selected stays empty and IsValid
        // reports that no app was selected.
        foreach (var raw in requested.Select(id => id.Trim()).Where(id => id.Length > 0))
        {
            // Duplicates are skipped case-insensitively and the first spelling wins: "pos,POS"
            // yields one entry.
            if (selected.Any(s => string.Equals(s.Id, raw, StringComparison.OrdinalIgnoreCase)))
                continue;

            var fromCatalog = catalog.Apps.FirstOrDefault(a =>
                string.Equals(a.Id, raw, StringComparison.OrdinalIgnoreCase));
            var current = installed.FirstOrDefault(a =>
                string.Equals(a.Id, raw, StringComparison.OrdinalIgnoreCase));

            // The installed check comes before the catalogue, so the installed Id spelling is the
            // one returned.
            if (current != null)
            {
                // Già installata: resta selezionabile anche se il catalogo non la
                // elenca più (le sue regole di gruppo vivono nella config installata).
                selected.Add((current.Id, GroupOf(current, fromCatalog)));
            }
            else if (fromCatalog != null)
            {
                // Nuova dal catalogo: va validata prima dell'installazione.
                if (!WatchDogConfig.IsValidApp(fromCatalog.Id, fromCatalog.Exe, out var why))
                {
                    error = $"Voce del catalogo non valida: {why}";
                    return null;
                }

                selected.Add((fromCatalog.Id, fromCatalog.ExclusiveGroup));
            }
            else
            {
                // The error lists every catalogue id so the user can correct the request.
                var known = string.Join(", ", catalog.Apps.Select(a => a.Id));
                error = $"App sconosciuta: '{raw}'. App disponibili: {known}.";
                return null;
            }
        }

        // The group check runs only after every id has resolved, so an unknown id or an invalid
        // catalogue entry is reported before any conflict.
        if (!IsValid(selected, out error))
            return null;

        return selected.Select(s => s.Id).ToList();
    }

    /// <summary>
    /// Gruppo effettivo di una voce: la regola della config installata vince sul
    /// catalogo, altrimenti quella dichiarata per una app nuova.
    /// </summary>
    public static string? GroupOf(AppConfig? installed, CatalogApp? fromCatalog) =>
        installed?.ExclusiveGroup ?? fromCatalog?.ExclusiveGroup;

    /// <summary>
    /// La selezione non può essere vuota e due (o più) app dello stesso gruppo
    /// esclusivo non possono risultare installate: al più una per gruppo.
    /// </summary>
    public static bool IsValid(IReadOnlyCollection<(string Id, string? Group)> selected, out string? error)
    {
        if (selected.Count == 0)
        {
            error = "Nessuna app selezionata.";
            return false;
        }

        // Blank groups count as no group, and names compare case-insensitively; only the first
        // conflicting group is reported. Example: A in "pos", B in "POS" and C with no group: A
        // and B are rejected.
        var group = selected
            .Where(s => !string.IsNullOrWhiteSpace(s.Group))
            .GroupBy(s => s.Group!, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (group != null)
        {
            error = $"Le app {string.Join(" e ", group.Select(s => s.Id))} si escludono a vicenda " +
                    $"(gruppo '{group.Key}'): selezionane al più una.";
            return false;
        }

        error = null;
        return true;
    }
}
