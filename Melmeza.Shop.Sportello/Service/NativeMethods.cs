/*
 * Declares the user32 functions, constants and callback types used to find, enumerate, show,
 * restack and restyle top-level windows, and to hook window events. The two Compat wrappers pick
 * the 64-bit or 32-bit style accessors by pointer size.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
namespace Melmeza.Shop.Sportello.Service;

static class NativeMethods
{
    /// <summary>
    /// Event ids passed as eventMin and eventMax to SetWinEventHook; a single event is hooked by
    /// passing the same id as both.
    /// </summary>
    internal const UInt32 EVENT_SYSTEM_FOREGROUND = 0x0003;
    internal const UInt32 EVENT_OBJECT_CREATE = 0x8000;
    internal const UInt32 EVENT_OBJECT_DESTROY = 0x8001;
    internal const UInt32 EVENT_OBJECT_SHOW = 0x8002;

    /// <summary>
    /// dwFlags for SetWinEventHook: OUTOFCONTEXT delivers callbacks through the hooking thread's
    /// message loop, and SKIPOWNPROCESS drops events raised by this process.
    /// </summary>
    internal const UInt32 WINEVENT_OUTOFCONTEXT = 0x0000;
    internal const UInt32 WINEVENT_SKIPOWNPROCESS = 0x0002;
    internal const UInt32 EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    internal const UInt32 EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    internal const UInt32 EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    internal const UInt32 EVENT_OBJECT_REORDER = 0x8004;

    /// <summary>
    /// Special values for hWndInsertAfter in SetWindowPos; they place the window in or out of the
    /// topmost band.
    /// </summary>
    public readonly static IntPtr HWND_TOPMOST = new IntPtr(-1);
    public readonly static IntPtr HWND_NOTOPMOST = new IntPtr(-2);
    /// <summary>
    /// SetWindowPos flags are combined with OR; NOMOVE|NOSIZE ignores X, Y, cx and cy, so only the
    /// z-order changes.
    /// </summary>
    public const UInt32 SWP_NOMOVE = 0x0002;
    public const UInt32 SWP_NOSIZE = 0x0001;
    internal const UInt32 SWP_NOACTIVATE = 0x0010;
    internal const UInt32 SWP_SHOWWINDOW = 0x0040;
    internal const UInt32 SWP_FRAMECHANGED = 0x0020;

    /// <summary>
    /// nCmdShow values for ShowWindow; SW_SHOWNA shows the window without activating it.
    /// </summary>
    internal const int SW_HIDE = 0;
    internal const int SW_SHOWNA = 8;
    internal const int SW_RESTORE = 9;
    internal const int SW_MINIMIZE = 6;
    /// <summary>
    /// Negative indexes for the GetWindowLong family: extended styles and the owner window.
    /// </summary>
    internal const int GWL_EXSTYLE = -20;
    internal const int GWL_HWNDPARENT = -8;
    internal const UInt32 WS_EX_TOPMOST = 0x00000008;
    internal const Int64 WS_EX_NOACTIVATE = 0x08000000L;

    /// <summary>
    /// uCmd values for GetWindow, used to walk the z-order from first to last or between siblings.
    /// </summary>
    public const UInt32 GW_HWNDFIRST = 0;
    public const UInt32 GW_HWNDLAST = 1;
    public const UInt32 GW_HWNDNEXT = 2;
    public const UInt32 GW_HWNDPREV = 3;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, Int32 X, Int32 Y, Int32 cx, Int32 cy, UInt32 uFlags);

    [DllImport("user32.dll", EntryPoint = "FindWindow")]
    internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    /// <summary>
    /// Binds the same export as GetWindowLong32 but reads the result as unsigned, so style bits can
    /// be masked without sign extension.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
    internal static extern UInt32 GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)]
    internal static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)]
    internal static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
    internal static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
    internal static extern Int32 GetWindowLong32(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
    internal static extern Int32 SetWindowLong32(IntPtr hWnd, int nIndex, Int32 dwNewLong);

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    internal static extern bool IsWindow(IntPtr hWnd);

    /// <summary>
    /// The caller sizes the StringBuilder; count includes the terminating null, so
    /// GetWindowTextLength + 1 holds the whole title.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowText")]
    internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    internal static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
    internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// Native code keeps only a pointer to the delegate, so the caller must keep the delegate
    /// referenced until UnhookWinEvent.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWinEventHook")]
    internal static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "UnhookWinEvent")]
    internal static extern bool UnhookWinEvent(IntPtr hWinEventHook);

    /// <summary>
    /// Enumeration continues while the callback returns true and stops at the first false.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    internal static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLength")]
    internal static extern int GetWindowTextLength(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    internal static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    internal static extern Boolean IsIconic(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "IsZoomed")]
    internal static extern Boolean IsZoomed(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "BringWindowToTop", SetLastError = true)]
    public static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindow", SetLastError = true)]
    public static extern IntPtr GetWindow(IntPtr hWnd, UInt32 uCmd);

    /// <summary>
    /// The rectangle is in screen coordinates.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
    internal static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    internal static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetTopWindow")]
    internal static extern IntPtr GetTopWindow(IntPtr hWnd);

    /// <summary>
    /// 32-bit user32 exports only GetWindowLong, and the Ptr variant exists only in 64-bit builds.
    /// The Int32 result is widened to IntPtr.
    /// </summary>
    internal static IntPtr GetWindowLongPtrCompat(IntPtr hWnd, int nIndex)
    {
        if (IntPtr.Size == 8)
            return GetWindowLongPtr64(hWnd, nIndex);
        else
            return new IntPtr(GetWindowLong32(hWnd, nIndex));
    }

    /// <summary>
    /// Returns the previous value. On 32-bit the new value is narrowed with ToInt32, which fits
    /// because a 32-bit IntPtr holds 32 bits.
    /// </summary>
    internal static IntPtr SetWindowLongPtrCompat(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
    {
        if (IntPtr.Size == 8)
            return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
        else
            return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
    }

    /// <summary>
    /// Reads the GWL_STYLE value and returns true when bit 0x08000000 is clear. A zero handle
    /// returns false. For example, 0x14CF0000 has the bit clear and gives true, while 0x08000000
    /// gives false.
    /// </summary>
    public static bool HasWindowStyle(IntPtr hnd)
    {
        Int64 NoActive = 0x08000000L;
        int GWL_STYLE = -16;
        bool active = false;
        if (hnd != IntPtr.Zero)
        {
            var st = GetWindowLong(hnd, GWL_STYLE);
            active = !((st & NoActive) == NoActive);
        }

        return active;
    }

    /// <summary>
    /// Field order matches the Win32 RECT. Right and Bottom are edges, so the width is Right -
    /// Left.
    /// </summary>
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    /// <summary>
    /// EnumWindows calls this once per top-level window, with the lParam given to EnumWindows.
    /// </summary>
    internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    internal delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);
}
