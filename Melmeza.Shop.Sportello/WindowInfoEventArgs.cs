namespace Melmeza.Shop.Sportello;

/// <summary>Finestra trovata o chiusa da WindowFinder.</summary>
public class WindowInfoEventArgs : EventArgs
{
    public WindowInfoEventArgs(WindowInfo info)
    {
        Info = info;
    }

    public WindowInfo Info { get; }
}
