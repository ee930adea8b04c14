namespace Melmeza.Shop.Monitor.Win.Options
{
    /// <summary>Debug abilita il menu contestuale di WebView2.</summary>
    public class AppOptions
    {
        public bool Debug { get; set; }
    }
}
