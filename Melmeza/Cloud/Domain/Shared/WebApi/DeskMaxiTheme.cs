namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>
/// Tema della vista Maxi. Salvato come numero: ogni valore ha un nome e i nomi usati altrove ne
/// sono alias.
/// </summary>
public enum DeskMaxiTheme
{
    Pix = 0,
    PixStore = Pix,
    ClassicBlue = Pix,
    Parent = Pix,
    Amber = 1,
    Ambra = Amber,
    Green = 2,
    Verde = Green
}
