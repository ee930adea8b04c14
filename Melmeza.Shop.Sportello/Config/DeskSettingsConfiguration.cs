/*
 * Desk options for speech, beep mode and maxi mode. By default there is no beep, the Parent theme
 * is used, and local edits are allowed.
 */
using Melmeza.Cloud.Domain.Shared.WebApi;

namespace Melmeza.Shop.Sportello.Config;

public class DeskSettingsConfiguration
{
    public bool SpeakEnabled { get; set; }

    public DeskBeepMode BeepMode { get; set; } = DeskBeepMode.None;

    public bool MaxiMode { get; set; }

    public DeskMaxiTheme MaxiTheme { get; set; } = DeskMaxiTheme.Parent;

    public string MaxiTitle { get; set; } = "ePad Maxi";

    public bool AllowLocalEdit { get; set; } = true;
}
