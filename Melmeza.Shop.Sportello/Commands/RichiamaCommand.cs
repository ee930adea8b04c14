/*
 * Asks the DeskHubProxy to recall the ticket held in TicketId, then returns focus to the parent
 * window of the active MainWindow. The constructor can build a KeyGesture from a "Modifier+Key"
 * string, and GestureText shows it in the current UI culture. Changing TicketId raises
 * CanExecuteChanged, so the command is enabled only while a ticket is set.
 */
using Melmeza.Cloud.Domain.Shared.WebApi;
using Melmeza.Shop.Sportello.Service;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace Melmeza.Shop.Sportello.Commands;

public class RichiamaCommand : ICommand
{
    public event EventHandler CanExecuteChanged;

    private DeskHubProxy _proxy;
    /// <summary>
    /// Null leaves the command disabled.
    /// </summary>
    private Guid? _ticketId;

    [DllImport("User32.dll")]
    private static extern int SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);

    public RichiamaCommand(DeskHubProxy proxy, string key = null)
    {
        _proxy = proxy;
        if (!string.IsNullOrWhiteSpace(key))
        {
            // "Shift+R" gives a modifier part and a key part; "R" alone gives only the key.
            var parts = key.Split('+');
            // An unparsed modifier gives null, which becomes ModifierKeys.None below;
            // a key given without a modifier has none.
            var mod = parts.Length > 1 ? new ModifierKeysConverter().ConvertFromString(parts[0]) as ModifierKeys? : null;
            // A result that is not a Key leaves k null, so no gesture is created.
            var k = new KeyConverter().ConvertFromString(parts.Length > 1 ? parts[1] : parts[0]) as Key?;
            if (k.HasValue)
            {
                Gesture = new KeyGesture(k.Value, mod.GetValueOrDefault());
            }
        }
    }

    public Guid? TicketId
    {
        get => _ticketId;
        set
        {
            // Assigning the same value twice does not raise the event.
            if (_ticketId == value)
                return;

            _ticketId = value;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool CanExecute(object parameter) => TicketId.HasValue;

    public async void Execute(object parameter)
    {
        try
        {
            // The ticket is checked again because Execute may run without a prior CanExecute call.
            if (TicketId.HasValue)
                await _proxy.Recall(TicketId.Value);
        }
        finally
        {
            // Focus is handled in finally, so it runs even if Recall fails.
            var maxiWindow = Application.Current.Windows.OfType<MainWindow>().SingleOrDefault(x => x.IsActive);
            if (maxiWindow != null)
            {
                // SetForegroundWindow is called only for a parent whose window is visible.
                if (maxiWindow.ParentWindow != null && IsWindowVisible(maxiWindow.ParentWindow.WindowId))
                    SetForegroundWindow(maxiWindow.ParentWindow.WindowId);
            }
        }
    }

    public KeyGesture Gesture { get; set; }

    public string GestureText => Gesture?.GetDisplayStringForCulture(System.Globalization.CultureInfo.CurrentUICulture);
}
