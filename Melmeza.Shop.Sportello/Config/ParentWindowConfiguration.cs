/*
 * Parent window settings: a window title and an optional Timer value.
 */
using System.Windows;

namespace Melmeza.Shop.Sportello.Config;

public class ParentWindowConfiguration
{
    public string WindowTitle { get; set; } = string.Empty;

    public int? Timer { get; set; }
}
