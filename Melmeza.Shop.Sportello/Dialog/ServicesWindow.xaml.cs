using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Melmeza.Shop.Sportello.Dialog;

/// <summary>
/// Servizi dello sportello (abilitato, notifica, senza ticket, voce). La stessa finestra si riapre
/// a ogni clic: OK, Annulla e la chiusura la nascondono; Result dice se è stata confermata.
/// </summary>
public partial class ServicesWindow : Window
{
    private bool _canEdit = true;

    public ServicesWindow()
    {
        InitializeComponent();
        DataContext = this;
    }

    public ObservableCollection<ServiceItem> Services { get; } = [];

    public bool Result { get; set; }

    /// <summary>False quando la configurazione è gestita da remoto: la griglia è in sola lettura.</summary>
    public bool CanEdit
    {
        get => _canEdit;
        set
        {
            _canEdit = value;
            ServicesGrid.IsReadOnly = !value;
            OkButton.IsEnabled = value;
            RemoteNote.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        ServicesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Result = true;
        Hide();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Hide();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Chiusa dall'utente resta disponibile per il prossimo clic; quando si chiude il
        // proprietario o l'applicazione WPF ignora l'annullamento.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }
}
