/*
 * Holds one service menu entry. Only Header raises change notifications; Command, ServiceId and
 * Name are plain settable properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Melmeza.Shop.Sportello.Commands;

namespace Melmeza.Shop.Sportello.ViewModels;

public partial class ServiceMenuItemViewModel : ObservableObject
{
    public AvanzaCommand Command { get; set; }

    [ObservableProperty]
    private string _header = string.Empty;

    public string ServiceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
