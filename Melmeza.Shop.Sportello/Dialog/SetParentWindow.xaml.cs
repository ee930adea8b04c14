/*
 * A modal dialog bound to itself that collects a ParentTitle string and closes with DialogResult
 * true when its button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;  

namespace Melmeza.Shop.Sportello.Dialog;

public partial class SetParentWindow : Window
{
  public string ParentTitle { get; set; } = String.Empty;

  public SetParentWindow()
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
