/*
 * Watches window creation and destruction across the desktop, excluding this process, and reports
 * the first window whose title matches a wildcard pattern, then reports when that same window is
 * destroyed. StartSearch clears earlier state through Detach, turns the pattern into a
 * case-insensitive regex, installs one WinEvent hook and immediately scans existing windows with
 * EnumWindows. Later create events either match the event window's own title or trigger a new
 * enumeration, while destroy events are compared with the stored target. _currentTarget, guarded
 * by _lock, holds at most one match, so TargetFound is not raised again until the target closes or
 * Detach runs. Both events are raised through the WPF Dispatcher or SynchronizationContext
 * captured at StartSearch, when one exists.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Melmeza.Shop.Sportello.Service;

public class WindowFinder : IDisposable
{
    private readonly ILogger? _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Kept in a field so the garbage collector does not collect the delegate while native code
    /// still holds the callback registered by SetWinEventHook.
    /// </summary>
    private NativeMethods.WinEventDelegate? _searchDelegate;
    private string? _pattern;
    private Regex? _regex;
    /// <summary>
    /// Handle of the single hook over the event range from EVENT_OBJECT_CREATE to
    /// EVENT_OBJECT_DESTROY; IntPtr.Zero means no hook is installed.
    /// </summary>
    private IntPtr _createShowEventHook = IntPtr.Zero;

    /// <summary>Window corrente trovata (thread-safe).</summary>
    private WindowInfo? _currentTarget;

    /// <summary>Cattura il contesto di sincronizzazione al momento di StartSearch per gli eventi.</summary>
    private System.Threading.SynchronizationContext? _syncContext;
    /// <summary>WPF Dispatcher per invocazioni UI; fallback su SynchronizationContext.</summary>
    private System.Windows.Threading.Dispatcher? _dispatcher;

    public WindowFinder(ILogger? logger = null) => _logger = logger;

    public event EventHandler<WindowInfoEventArgs>? TargetFound;
    public event EventHandler<WindowInfoEventArgs>? TargetClosed;

    /// <summary>
    /// Avvia la ricerca della finestra il cui titolo corrisponde al pattern (resetta prima lo stato).
    /// </summary>
    public void StartSearch(string pattern)
    {
        // Removes any earlier hook and target first, so a previous search cannot raise events for
        // the new pattern.
        Detach();
        lock (_lock)
        {
            // Captured before the initial scan so that a match found during this call is already
            // dispatched through the caller's context.
            _syncContext = SynchronizationContext.Current;
            _dispatcher = System.Windows.Application.Current?.Dispatcher;
            _pattern = pattern;
            _regex = CreateRegexFromPattern(pattern);
            // The hook is installed before the initial scan; if both the scan and a hook event
            // find a window, OnTargetFound keeps only the first.
            StartSearchHooks();
            var found = FindTargetWindow();
            if (found != null)
                OnTargetFound(found);
        }
    }

    /// <summary>Rimuove tutti gli hook e resetta lo stato.</summary>
    public void Detach()
    {
        lock (_lock)
        {
            UnhookSearchHooks();
            _pattern = null;
            _regex = null;
            _currentTarget = null;
            _syncContext = null;
            _dispatcher = null;
        }
    }

    private void EnsureDelegate()
    {
        // Creates the delegate once, so repeated searches reuse the same callback instance.
        _searchDelegate ??= SearchWinEventProc;
    }

    /// <summary>Hook ricerca finestra target (creazione e distruzione di tutte le finestre).</summary>
    private void StartSearchHooks()
    {
        lock (_lock)
        {
            EnsureDelegate();
            // Prevents a second call from installing another hook and losing the handle of the
            // first.
            if (_createShowEventHook == IntPtr.Zero)
                _createShowEventHook = NativeMethods.SetWinEventHook(
                    NativeMethods.EVENT_OBJECT_CREATE, NativeMethods.EVENT_OBJECT_DESTROY,
                    IntPtr.Zero, _searchDelegate!,
                    0, 0,
                    NativeMethods.WINEVENT_SKIPOWNPROCESS);
        }
    }

    private void UnhookSearchHooks()
    {
        lock (_lock)
        {
            if (_createShowEventHook != IntPtr.Zero)
            {
                // Unhook failures are ignored and the handle is cleared anyway, so Detach can
                // always finish resetting state.
                try { NativeMethods.UnhookWinEvent(_createShowEventHook); } catch { }
                _createShowEventHook = IntPtr.Zero;
            }
        }
    }

    private void SearchWinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        if (hwnd == IntPtr.Zero) return;
        try
        {
            WindowInfo? current;
            // Reads the target under the lock and then works on the local copy, so the lock is not
            // held during Win32 calls or event dispatch.
            lock (_lock) { current = _currentTarget; }

            // Rilevamento chiusura della target window
            if (eventType == NativeMethods.EVENT_OBJECT_DESTROY)
            {
                // Only the current target's window itself (OBJID_WINDOW, CHILDID_SELF) raises
                // TargetClosed; destroy events for other windows and for its child objects are ignored.
                if (current != null && current.WindowId == hwnd && idObject == 0 && idChild == 0)
                    OnTargetClosed(current);
                // Destroy events never lead to a search, whether or not they matched the target.
                return;
            }

            // Cerco solo se non ho già una target
            if (current != null) return;

            // Fast path: hwnd dell'evento CREATE può essere una child control (non enumerata dalla top-level
            // loop). Provo prima il titolo diretto; se non matcha, fallback su EnumWindows.
            int len = NativeMethods.GetWindowTextLength(hwnd);
            // A zero length means no title, so the direct check is skipped and only the full
            // enumeration runs.
            if (len > 0)
            {
                // One extra character leaves room for the terminating null written by
                // GetWindowText; a 10-character title needs capacity 11.
                var sb = new System.Text.StringBuilder(len + 1);
                NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
                string t = sb.ToString();
                if (!string.IsNullOrWhiteSpace(t) && _regex != null && _regex.IsMatch(t))
                {
                    // Unlike FindTargetWindow, this path does not check visibility, so a hidden or
                    // child window with a matching title can become the target.
                    NativeMethods.GetWindowThreadProcessId(hwnd, out uint pidDirect);
                    try
                    {
                        var p = Process.GetProcessById((int)pidDirect);
                        var directInfo = new WindowInfo
                        {
                            ProcessId = pidDirect,
                            Title = t,
                            ProcessName = p.ProcessName,
                            WindowId = hwnd
                        };
                        OnTargetFound(directInfo);
                        return;
                    }
                    catch { /* processo non leggibile, fall through a EnumWindows */ }
                }
            }

            // Full scan of visible top-level windows, reached when the event window's title did
            // not match or its process could not be read.
            var found = FindTargetWindow();
            if (found != null)
                OnTargetFound(found);
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "[WindowFinder] SearchWinEventProc: {Message}", ex.Message); }
    }

    /// <summary>
    /// Turns a pattern where % stands for any run of characters into an anchored, case-insensitive
    /// regex. For example, "Cassa%" is escaped unchanged, % becomes .*, and ^ is added because it
    /// does not start with %, giving ^Cassa.*; "%Ordine%" gives the unanchored .*Ordine.*; "POS"
    /// gives ^POS$.
    /// </summary>
    private Regex? CreateRegexFromPattern(string pattern)
    {
        // An empty pattern yields ".*", but FindTargetWindow returns null when _pattern is empty,
        // so only the direct title check in the event callback uses this regex.
        if (string.IsNullOrEmpty(pattern))
            return new Regex(".*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Converte pattern con wildcard in regex:
        // "%" -> ".*"
        string regexPattern = Regex.Escape(pattern)
            .Replace("%", ".*");

        // Se non inizia con %, aggiungi ^
        if (!pattern.StartsWith("%"))
            regexPattern = "^" + regexPattern;

        // Se non termina con %, aggiungi $
        if (!pattern.EndsWith("%"))
            regexPattern = regexPattern + "$";

        return new Regex(regexPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <summary>
    /// Returns the first matching visible, titled top-level window in EnumWindows order, not a
    /// ranked choice.
    /// </summary>
    private WindowInfo? FindTargetWindow()
    {
        if (string.IsNullOrEmpty(_pattern) || _regex == null)
            return null;

        WindowInfo? best = null;

        NativeMethods.EnumWindows(
            (hwnd, lparam) =>
            {
                // Returning true from the callback skips this window and continues the
                // enumeration.
                if (!NativeMethods.IsWindow(hwnd)) return true;
                if (!NativeMethods.IsWindowVisible(hwnd)) return true;

                int len = NativeMethods.GetWindowTextLength(hwnd);
                if (len == 0) return true;

                var sb = new System.Text.StringBuilder(len + 1);
                NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
                string title = sb.ToString();

                if (string.IsNullOrWhiteSpace(title)) return true;

                // Match title con regex usando _regex
                if (_regex!.IsMatch(title))
                {
                    NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
                    try
                    {
                        var p = Process.GetProcessById((int)pid);
                        best = new WindowInfo
                        {
                            ProcessId = pid,
                            Title = title,
                            ProcessName = p.ProcessName,
                            WindowId = hwnd
                        };
                        // Returning false stops EnumWindows at the first match whose process could
                        // be read; a match whose process lookup throws is skipped and the scan
                        // continues.
                        return false;
                    }
                    catch { }
                }

                return true;
            },
            IntPtr.Zero
        );

        return best;
    }

    /// <summary>
    /// The check and the assignment happen under one lock, so the first caller wins; later matches
    /// are dropped until OnTargetClosed or Detach clears the target.
    /// </summary>
    private void OnTargetFound(WindowInfo info)
    {
        lock (_lock)
        {
            if (_currentTarget != null) return;
            _currentTarget = info;
        }
        var handler = TargetFound;
        if (handler == null) return;
        var args = new WindowInfoEventArgs(info);
        InvokeOnUiThread(() => handler(this, args));
    }

    private void OnTargetClosed(WindowInfo info)
    {
        lock (_lock)
        {
            // Clears the target only if it is still the same window, after which later create
            // events can find a new match.
            if (_currentTarget != null && _currentTarget.WindowId == info.WindowId)
                _currentTarget = null;
        }
        var handler = TargetClosed;
        if (handler == null) return;
        var args = new WindowInfoEventArgs(info);
        InvokeOnUiThread(() => handler(this, args));
    }

    /// <summary>
    /// Runs the action inline when already on the dispatcher thread or when no context was
    /// captured; otherwise it is queued with BeginInvoke or Post and may run after this method
    /// returns.
    /// </summary>
    private void InvokeOnUiThread(Action action)
    {
        // A handler that already ran and threw is not run again by the fallback below.
        var invoked = false;
        void Run() { invoked = true; action(); }
        try
        {
            if (_dispatcher != null)
            {
                if (_dispatcher.CheckAccess())
                    Run();
                else
                    _dispatcher.BeginInvoke(action);
            }
            else if (_syncContext != null)
            {
                _syncContext.Post(_ => action(), null);
            }
            else
            {
                Run();
            }
        }
        catch (Exception ex) { _logger?.LogWarning(ex, "[WindowFinder] InvokeOnUiThread: {Message}", ex.Message); if (!invoked) try { action(); } catch { } }
    }

    /// <summary>
    /// Dispose only removes the hook and clears state; event subscriptions stay attached.
    /// </summary>
    public void Dispose() => Detach();
}
