namespace Melmeza.Cloud.Domain.Shared.WebApi;

public class DeskSettingsModel
{
    public DeskBeepMode BeepMode { get; set; }
    public bool SpeakEnabled { get; set; }
    public string? VoicePattern { get; set; }
    public bool MaxiMode { get; set; }
    public DeskMaxiTheme MaxiTheme { get; set; }
    public string? MaxiTitle { get; set; }
    /// <summary>Se false la configurazione è gestita da remoto.</summary>
    public bool AllowLocalEdit { get; set; }
    /// <summary>False finché la configurazione non è mai stata salvata sul Cloud.</summary>
    public bool SettingsInitialized { get; set; }
}
