/*
 * A modal dialog bound to itself that collects a Code string, empty by default, and closes with
 * DialogResult true from its button.
 */
using System;
using System.Windows;
using System.Windows.Controls;  

namespace Melmeza.Shop.Sportello.Dialog;

public partial class ChooseDesk : Window
{
  public string Code { get; set; } = String.Empty;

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
