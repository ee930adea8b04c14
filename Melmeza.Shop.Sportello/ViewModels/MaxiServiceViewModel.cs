using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Melmeza.Cloud.Domain.Shared.SignalR;
using Melmeza.Shop.Sportello.Commands;

namespace Melmeza.Shop.Sportello.ViewModels;

/// <summary>
/// Rappresentazione mutabile e osservabile di un servizio della maxi-schermata.
/// Vive per tutta la sessione: gli aggiornamenti SignalR mutano le proprietà
/// (una sola notifica per campo) invece di ricreare gli item e ricostruire la griglia.
/// </summary>
public partial class MaxiServiceViewModel : ObservableObject
{
    private static readonly Color[] ChipColors =
    {
        Color.FromRgb(0x4F, 0xC3, 0xF7), Color.FromRgb(0xFF, 0xB7, 0x4D),
        Color.FromRgb(0x81, 0xC7, 0x84), Color.FromRgb(0xF0, 0x62, 0x92),
        Color.FromRgb(0xBA, 0x68, 0xC8), Color.FromRgb(0x4D, 0xD0, 0xE1),
        Color.FromRgb(0xFF, 0x8A, 0x65), Color.FromRgb(0xDC, 0xE7, 0x75)
    };

    /// <summary>false fino al primo aggiornamento: il primo valore ricevuto non conta come aumento della coda.</summary>
    private bool _updated;

    public MaxiServiceViewModel(Guid serviceId, string code, AvanzaCommand command)
    {
        ServiceId = serviceId;
        Code = code;
        Command = command;

        // Chip-colore stabile per codice: stesso servizio => stesso colore in ogni avvio.
        var color = ChipColors[StableHash(code) % ChipColors.Length];
        // Frozen brushes are read-only and usable from any thread.
        ChipBrush = Freeze(new SolidColorBrush(color));
        ChipBackgroundBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x33, color.R, color.G, color.B)));
    }

    public Guid ServiceId { get; }
    public string Code { get; }
    public AvanzaCommand Command { get; }
    public Brush ChipBrush { get; }
    public Brush ChipBackgroundBrush { get; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQueue), nameof(WaitingText))]
    private int _queue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WaitingText))]
    private int _waitingTime;

    /// <summary>true un istante quando la coda aumenta: il trigger anima l'evidenziazione.</summary>
    [ObservableProperty]
    private bool _queueRose;

    public bool HasQueue => Queue > 0;

    public string WaitingText => HasQueue ? WaitingTime + " min" : "—";

    public void Update(ServizioModel model)
    {
        // A null queue counts as 0, so WaitingText shows the dash.
        var queue = model.Queue ?? 0;
        // Compare with the old Queue before assigning it; _updated keeps the first value ever
        // received from counting as a rise.
        var rose = _updated && queue > Queue;
        _updated = true;

        Name = model.Nome ?? string.Empty;
        Queue = queue;
        WaitingTime = model.WaitingTime ?? 0;

        if (rose)
        {
            // True then false gives two notifications, so the trigger fires on every rise; left
            // true, the next rise would notify nothing.
            QueueRose = true;
            QueueRose = false;
        }
    }

    /// <summary>Hash FNV-1a: indipendente da GetHashCode (randomizzato tra esecuzioni).</summary>
    private static uint StableHash(string value)
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var c in value.ToUpperInvariant())
            {
                // unchecked lets the product wrap modulo 2^32; upper-casing gives codes differing
                // only in case the same colour.
                hash = (hash ^ c) * 16777619u;
            }
            return hash;
        }
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
