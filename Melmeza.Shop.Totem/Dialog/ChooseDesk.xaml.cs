/*
 * Dialog window that is its own data context, so its bindings resolve against Code; the button
 * sets DialogResult to true and closes, so the caller can then read Code.
 */
using System.Windows;

namespace Melmeza.Shop.Totem.Dialog;

/// <summary>
/// Lógica interna para ChooseDesk.xaml
/// </summary>
public partial class ChooseDesk : Window
{
    public string Code { get; set; } = string.Empty;

    public ChooseDesk()
    {
        InitializeComponent();
        DataContext = this;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
