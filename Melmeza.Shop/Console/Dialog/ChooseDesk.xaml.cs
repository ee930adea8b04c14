/*
 * A WPF dialog window for entering a desk code; it binds to its own Code property and closes with
 * DialogResult true when its button is clicked.
 */
using System.Windows;

namespace Melmeza.Shop.Console.Dialog
{
    /// <summary>
    /// Interaction logic for ChooseDesk.xaml
    /// </summary>
    public partial class ChooseDesk : Window
    {
        public ChooseDesk()
        {
            InitializeComponent();

            // Making the window its own DataContext lets bindings in the XAML resolve straight to
            // Code.
            DataContext = this;
        }
        public string Code { get; set; } = string.Empty;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }


    }
}
