namespace Melmeza.Cloud.Domain.Shared.WebApi;

/// <summary>
/// Bip dello sportello. Salvato come numero (Cloud e settings.json): ogni valore ha un nome e i
/// nomi usati altrove ne sono alias.
/// </summary>
public enum DeskBeepMode
{
    Off = 0,
    None = Off,
    /// <summary>Solo al primo ticket in coda.</summary>
    NewQueue = 1,
    StartOnly = NewQueue,
    /// <summary>A ogni ticket.</summary>
    NewTicket = 2,
    AlwaysBeep = NewTicket,
    /// <summary>Vecchio flag Beep dei servizi.</summary>
    Beep = NewTicket
}
