/*
 * Edits desk settings as a dialog bound to itself. The constructor copies a DeskSettingsModel into
 * plain properties and turns null strings into empty ones. After the button closes the dialog with
 * DialogResult true, the caller reads the edited properties and can ask HasDeskChanges whether
 * they differ from the original model. CanEdit decides whether edits count and whether the
 * remote-management note shows.
 */
using Melmeza.Cloud.Domain.Shared.WebApi;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;  

namespace Melmeza.Shop.Sportello.Dialog;

public partial class SettingsWindow : Window
{
  /// <summary>
  /// Values are assigned before InitializeComponent and DataContext because these properties raise
  /// no change notifications, so bindings only see what is set before they first read.
  /// </summary>
  public SettingsWindow(DeskSettingsModel settings, bool autoFitFont, bool canEdit)
  {
    BeepMode = settings.BeepMode;
    SpeakEnabled = settings.SpeakEnabled;
    VoicePattern = settings.VoicePattern ?? String.Empty;
    MaxiMode = settings.MaxiMode;
    MaxiTheme = settings.MaxiTheme;
    MaxiTitle = settings.MaxiTitle ?? String.Empty;
    AutoFitFont = autoFitFont;
    CanEdit = canEdit;
    InitializeComponent();
    DataContext = this;
  }

  public DeskBeepMode BeepMode { get; set; }
  public bool SpeakEnabled { get; set; }
  public string VoicePattern { get; set; }

  public bool MaxiMode { get; set; }
  public DeskMaxiTheme MaxiTheme { get; set; }
  public string MaxiTitle { get; set; }
  public bool AutoFitFont { get; set; }

  /// <summary>True se la configurazione può essere modificata da questo PC; false se è gestita da remoto.</summary>
  public bool CanEdit { get; }

  /// <summary>
  /// CanEdit has no setter, so this visibility stays fixed for the window's lifetime.
  /// </summary>
  public Visibility RemoteNoteVisibility => CanEdit ? Visibility.Collapsed : Visibility.Visible;

  public static IReadOnlyList<KeyValuePair<DeskBeepMode, string>> BeepModes { get; } =
    new[]
    {
      new KeyValuePair<DeskBeepMode, string>(DeskBeepMode.Off, "Spento"),
      new KeyValuePair<DeskBeepMode, string>(DeskBeepMode.NewQueue, "Solo al primo ticket in coda"),
      new KeyValuePair<DeskBeepMode, string>(DeskBeepMode.NewTicket, "A ogni ticket"),
    };

  public static IReadOnlyList<KeyValuePair<DeskMaxiTheme, string>> MaxiThemes { get; } =
    new[]
    {
      new KeyValuePair<DeskMaxiTheme, string>(DeskMaxiTheme.Pix, "Pix"),
      new KeyValuePair<DeskMaxiTheme, string>(DeskMaxiTheme.Amber, "Ambra"),
      new KeyValuePair<DeskMaxiTheme, string>(DeskMaxiTheme.Green, "Verde"),
    };

  /// <summary>
  /// Returns false whenever CanEdit is false. Otherwise only the edited strings are trimmed, so " x
  /// " against a stored "x" is no change. AutoFitFont is never compared.
  /// </summary>
  public bool HasDeskChanges(DeskSettingsModel settings)
  {
    if (!CanEdit)
    {
      return false;
    }
    return BeepMode != settings.BeepMode
      || SpeakEnabled != settings.SpeakEnabled
      || VoicePattern.Trim() != (settings.VoicePattern ?? String.Empty)
      || MaxiMode != settings.MaxiMode
      || MaxiTheme != settings.MaxiTheme
      || MaxiTitle.Trim() != (settings.MaxiTitle ?? String.Empty);
  }

  private void Button_Click(object sender, RoutedEventArgs e)
  {
    DialogResult = true;
    Close();
  }
}
