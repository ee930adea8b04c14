/*
 * Sends the configured ServicesId array to the proxy's Call_v2, then brings the parent window of
 * the active MainWindow to the foreground. An optional "Modifier+Key" string becomes a KeyGesture.
 * Unlike the ticket commands, the command is always enabled.
 */
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Sportello.Service;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace Melmeza.Shop.Sportello.Commands;

public class AvanzaCommand : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public DeskHubProxy _proxy;

    [DllImport("User32.dll")]
    private static extern int SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);
    public AvanzaCommand(DeskHubProxy proxy, string key = null)
    {
        _proxy = proxy;
        if (!string.IsNullOrWhiteSpace(key))
        {
            var parts = key.Split('+');
            // An unparsed modifier becomes ModifierKeys.None below;
            // a key given without a modifier has none.
            var mod = parts.Length > 1 ? new ModifierKeysConverter().ConvertFromString(parts[0]) as ModifierKeys? : null;
            // With "Alt+N" the key is "N"; with "N" alone the single part is the key.
            var k = new KeyConverter().ConvertFromString(parts.Length > 1 ? parts[1] : parts[0]) as Key?;
            if (k.HasValue)
            {
                Gesture = new KeyGesture(k.Value, mod.GetValueOrDefault());
            }
        }
    }

    /// <summary>
    /// Passed unchanged to Call_v2, whatever value it holds when Execute runs.
    /// </summary>
    public Guid[] ServicesId { get; set; }

    public bool CanExecute(object parameter)
    {
        return true;
    }

    public async void Execute(object parameter)
    {
        try
        {
            // No ticket is needed, so the call runs on every Execute.
            await _proxy.Call_v2(ServicesId);
        }
        finally
        {
            // The finally block restores focus even when Call_v2 throws.
            var maxiWindow = Application.Current.Windows.OfType<MainWindow>().SingleOrDefault(x => x.IsActive);
            if (maxiWindow != null)
            {
                // Focus goes to the parent's handle only when that window is visible.
                if (maxiWindow.ParentWindow != null && IsWindowVisible(maxiWindow.ParentWindow.WindowId))
                    SetForegroundWindow(maxiWindow.ParentWindow.WindowId);
            }
        }
    }

    public KeyGesture Gesture { get; set; }

    /// <summary>
    /// Returns null when the constructor was given no usable key.
    /// </summary>
    public string GestureText => Gesture?.GetDisplayStringForCulture(System.Globalization.CultureInfo.CurrentUICulture);
}
