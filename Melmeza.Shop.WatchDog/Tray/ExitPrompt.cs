using System.Windows.Forms;

namespace Melmeza.Shop.WatchDog.Tray;

/// <summary>
/// Finestra di uscita dall'icona del vassoio: chiede se chiudere solo il WatchDog o anche le app, con
/// pulsanti a comando; l'annullamento non avvia nessuna uscita.
/// </summary>
internal static class ExitPrompt
{
    /// <summary>True: chiudi il WatchDog e le app, false: chiudi solo il WatchDog, null: annulla.</summary>
    public static bool? Ask()
    {
        var closeAll = new TaskDialogCommandLinkButton(
            "Chiudi il WatchDog e le app", "Tutte le app vengono chiuse e ripartono al prossimo accesso a Windows.");
        var keepApps = new TaskDialogCommandLinkButton(
            "Chiudi solo il WatchDog", "Le app restano aperte, ma non vengono più riavviate né aggiornate fino al prossimo accesso a Windows.");
        var page = new TaskDialogPage
        {
            Caption = TrayIcon.Caption,
            Heading = "Chiudere il WatchDog?",
            Text = "Il WatchDog tiene aperte e aggiornate le app Melmeza di questo PC.",
            Icon = TaskDialogIcon.Warning,
            AllowCancel = true,
        };
        // Buttons appear in the order they are added, so closing only the WatchDog comes first.
        page.Buttons.Add(keepApps);
        page.Buttons.Add(closeAll);
        page.Buttons.Add(TaskDialogButton.Cancel);

        var result = TaskDialog.ShowDialog(page);
        if (result == closeAll)
        {
            return true;
        }

        // Cancel, Esc or closing the dialog (AllowCancel) all give null, and no exit follows.
        return result == keepApps ? false : null;
    }
}
