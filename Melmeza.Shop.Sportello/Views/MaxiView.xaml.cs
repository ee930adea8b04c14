/*
 * Resizes a user control proportionally and switches its colour theme. Width changes rescale one
 * shared ScaleTransform on ScaleRoot, and setting Theme reloads the first merged resource
 * dictionary from a pack URI.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Melmeza.Cloud.Domain.Shared.WebApi;

namespace Melmeza.Shop.Sportello.Views;

// Display del MAXI di sistema. Progettato a 300 px di width: al resize il
// ScaleRoot (grid con LayoutTransform) si scala fra 0.8x e 3x mantenendo
// le proporzioni.
public partial class MaxiView : UserControl
{
    #region Dependency Properties

    // Default = Pix Store.
    public static readonly DependencyProperty ThemeProperty =
        DependencyProperty.Register(nameof(Theme), typeof(DeskMaxiTheme), typeof(MaxiView),
            new PropertyMetadata(DeskMaxiTheme.PixStore, static (d, _) => ((MaxiView)d).ApplyTheme()));

    #endregion

    #region Constructor

    private const double DesignWidth = 300.0;
    private const double MinScale = 0.8;
    private const double MaxScale = 3.0;

    public MaxiView()
    {
        InitializeComponent();
        // The transform is attached once here; later resizes only change _scale's factors, so the
        // transform object is never replaced.
        ScaleRoot.LayoutTransform = _scale;
        SizeChanged += (_, e) =>
        {
            if (!e.WidthChanged)
            {
                return;
            }

            // A width of 600 gives 2.0, a width of 200 gives 0.67 and is clamped up to 0.8, and a
            // width of 1200 gives 4.0 and is clamped down to 3.0.
            var s = Math.Clamp(e.NewSize.Width / DesignWidth, MinScale, MaxScale);
            _scale.ScaleX = s;
            _scale.ScaleY = s;
        };
    }

    #endregion

    #region Methods

    private readonly ScaleTransform _scale = new(1, 1);

    #endregion

    #region Properties

    public DeskMaxiTheme Theme
    {
        get => (DeskMaxiTheme)GetValue(ThemeProperty);
        set => SetValue(ThemeProperty, value);
    }

    #endregion

    #region Private Methods

    private void ApplyTheme()
    {
        // This replaces index 0 rather than adding a dictionary, so the XAML must already declare
        // at least one merged dictionary, or this assignment throws.
        Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = ThemeSource(Theme)
        };
    }

    private static Uri ThemeSource(DeskMaxiTheme theme)
    {
        // Any value other than Ambra or Verde, including the PixStore default, maps to the Pix
        // file.
        string file = theme switch
        {
            DeskMaxiTheme.Ambra => "Maxi.Ambra.xaml",
            DeskMaxiTheme.Verde => "Maxi.Verde.xaml",
            _ => "Maxi.Pix.xaml"
        };

        return new Uri($"pack://application:,,,/Themes/{file}", UriKind.Absolute);
    }

    #endregion
}
