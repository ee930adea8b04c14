/*
 * Position, size, colors and font of the desk window, plus separate position and size values for
 * maxi mode. Colors start empty, the font is Arial at 25, and always-on-top is off.
 */
namespace Melmeza.Shop.Sportello.Config
{
    public class WindowConfiguration
    {
        public double Left { get; set; } = 18;

        public double Top { get; set; } = 90;

        public double Width { get; set; } = 180;

        public double Height { get; set; } = 180;

        public string BackgroundColor { get; set; } = string.Empty;

        public string ForegroundColor { get; set; } = string.Empty;

        public string Font { get; set; } = "Arial";

        public double FontSize { get; set; } = 25;

        public bool AutoFitFont { get; set; } = true;

        /// <summary>
        /// The maxi fields keep their own layout: by default 300 by 600, against 180 by 180 for the
        /// normal window.
        /// </summary>
        public double MaxiLeft { get; set; } = 18;

        public double MaxiTop { get; set; } = 90;

        public double MaxiWidth { get; set; } = 300;

        public double MaxiHeight { get; set; } = 600;

        public double BadgeFontSize { get; set; } = 20;

        public bool AlwaysOnTop { get; set; } = false;

        public int AlwaysOnTopCheckInterval { get; set; } = 2500;
    }
}
