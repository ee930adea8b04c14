/*
 * Dialog that edits the printer setting of a caller-supplied Params: either an installed Windows
 * printer or a serial port with its line settings. On load it ticks the matching choice, fills the
 * printer and port lists, and selects the items that match the stored values. The two click
 * handlers keep the choices exclusive and enable only the matching panel. Saving writes either the
 * printer name or "Serial" plus the parsed serial settings back to Params, then calls Save and
 * closes.
 */
using System.Drawing.Printing;
using System.IO.Ports;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace Melmeza.Shop.Totem.Dialog;

/// <summary>
/// Lógica interna para ChoosePrinter.xaml
/// </summary>
public partial class ChoosePrinter : Window
{
    public ChoosePrinter()
    {
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// Must be assigned before the window loads, because Window_Loaded and SaveButton_Click
    /// dereference it directly.
    /// </summary>
    public Win.Config.Params Params { get; set; } = null!;

    /// <summary>
    /// The literal "Serial" in Params.Printer marks serial mode; any other value, including null,
    /// counts as a printer name.
    /// </summary>
    public bool IsPrinter => !"Serial".Equals(Params?.Printer);
    public bool IsSerial => "Serial".Equals(Params?.Printer);

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    [SupportedOSPlatform("windows")]
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Serial.IsChecked = IsSerial;
        Printer.IsChecked = IsPrinter;
        PrinterList.Items.Clear();
        foreach (var p in PrinterSettings.InstalledPrinters)
        {
            PrinterList.Items.Add(new ComboBoxItem
            {
                Content = p,
                IsSelected = p.Equals(Params.Printer)
            });
        }
        // Without stored serial settings the defaults of a new SerialParams are shown, so a save in
        // serial mode always has a value for every combo.
        var serial = Params.Serial ?? new Win.Config.SerialParams();
        SerialPort.Items.Clear();
        foreach (var p in System.IO.Ports.SerialPort.GetPortNames())
        {
            SerialPort.Items.Add(new ComboBoxItem
            {
                Content = p,
                IsSelected = p.Equals(serial.PortName)
            });
        }
        // These combos are not filled here, so their existing items are matched by text against
        // ToString of the stored value; for example, a BaudRate of 9600 selects the item "9600".
        foreach (ComboBoxItem item in BaudRate.Items)
        {
            item.IsSelected = item.Content.Equals(serial.BaudRate.ToString());
        }
        foreach (ComboBoxItem item in DataBits.Items)
        {
            item.IsSelected = item.Content.Equals(serial.DataBits.ToString());
        }
        foreach (ComboBoxItem item in StopBits.Items)
        {
            item.IsSelected = item.Content.Equals(serial.StopBits.ToString());
        }
        foreach (ComboBoxItem item in ParityBit.Items)
        {
            item.IsSelected = item.Content.Equals(serial.Parity.ToString());
        }
        foreach (ComboBoxItem item in Handshake.Items)
        {
            item.IsSelected = item.Content.Equals(serial.Handshake.ToString());
        }
    }
    
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Params.Printer = Serial.IsChecked == true ? "Serial" : PrinterList.Text;
        if (Serial.IsChecked == true)
        {
            Params.Serial ??= new Win.Config.SerialParams();
            Params.Serial.PortName = SerialPort.Text;
            // Every serial combo must show a valid value for parsing to succeed; Enum.Parse
            // expects a member name, such as "One" for StopBits.
            Params.Serial.BaudRate = int.Parse(BaudRate.Text);
            Params.Serial.DataBits = int.Parse(DataBits.Text);
            Params.Serial.StopBits = Enum.Parse<StopBits>(StopBits.Text);
            Params.Serial.Parity = Enum.Parse<Parity>(ParityBit.Text);
            Params.Serial.Handshake = Enum.Parse<Handshake>(Handshake.Text);
        }
        Params.Save();
        Close();
    }

    private void Serial_Click(object sender, RoutedEventArgs e)
    {
        // Ticking one choice unticks the other and enables only its own panel, so the pair behaves
        // like one radio group.
        var isChecked = Serial.IsChecked == true;
        Printer.IsChecked = !isChecked;
        PrinterPanel.IsEnabled = !isChecked;
        SerialPanel.IsEnabled = isChecked;
    }

    private void Printer_Click(object sender, RoutedEventArgs e)
    {
        var isChecked = Printer.IsChecked == true;
        Serial.IsChecked = !isChecked;
        PrinterPanel.IsEnabled = isChecked;
        SerialPanel.IsEnabled = !isChecked;
    }
}
