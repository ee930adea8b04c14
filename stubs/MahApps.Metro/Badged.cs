// Stub: sostituisce il controllo Badged di MahApps.Metro (non servito dal registro), usato dallo
// sportello (003, MainWindow.xaml). Mostra il contenuto con un badge nell'angolo in alto a destra:
// un valore qualsiasi si vede, null o una stringa vuota lo nascondono.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls;

public class Badged : ContentControl
{
    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(nameof(Badge), typeof(object), typeof(Badged));

    public static readonly DependencyProperty BadgeFontSizeProperty =
        DependencyProperty.Register(nameof(BadgeFontSize), typeof(double), typeof(Badged), new PropertyMetadata(12d));

    private static readonly ControlTemplate BadgedTemplate = CreateTemplate();

    public Badged()
    {
        Template = BadgedTemplate;
    }

    public object? Badge
    {
        get => GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    public double BadgeFontSize
    {
        get => (double)GetValue(BadgeFontSizeProperty);
        set => SetValue(BadgeFontSizeProperty, value);
    }

    private static ControlTemplate CreateTemplate()
    {
        Binding FromParent(string path, IValueConverter? converter = null) =>
            new(path) { RelativeSource = RelativeSource.TemplatedParent, Converter = converter };

        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

        // In this stub the badge always sits at the top right with a fixed crimson background and
        // white text, unlike MahApps, where BadgePlacementMode sets the corner and the
        // BadgeBackground and BadgeForeground properties set the colours.
        var badge = new FrameworkElementFactory(typeof(Border));
        badge.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
        badge.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
        badge.SetValue(Border.BackgroundProperty, Brushes.Crimson);
        badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
        badge.SetValue(Border.PaddingProperty, new Thickness(6, 1, 6, 1));
        badge.SetBinding(VisibilityProperty, FromParent(nameof(Badge), new BadgeVisibility()));

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        text.SetBinding(TextBlock.TextProperty, FromParent(nameof(Badge)));
        text.SetBinding(TextBlock.FontSizeProperty, FromParent(nameof(BadgeFontSize)));
        badge.AppendChild(text);
        root.AppendChild(badge);

        return new ControlTemplate(typeof(Badged)) { VisualTree = root };
    }

    private sealed class BadgeVisibility : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is null || value is string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
