/*
 * The Win32 calls, constants and structs the app uses, with a few helpers built on them: window
 * ex-style changes (tool window, no-activate, click-through) and monitor bounds and work areas.
 * Coordinates are physical pixels throughout, as the process is per-monitor DPI aware.
 */
using System.Runtime.InteropServices;

namespace ClipBowl.Interop;

/// <summary>P/Invoke declarations and small helpers over user32.</summary>
public static class NativeMethods
{
    public const int WM_CLIPBOARDUPDATE = 0x031D;
    public const int WM_HOTKEY = 0x0312;

    /// <summary>RegisterHotKey modifier flags.</summary>
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    /// <summary>Holding the keys down sends one WM_HOTKEY, not one per key repeat.</summary>
    public const uint MOD_NOREPEAT = 0x4000;

    public static readonly IntPtr HWND_TOPMOST = new(-1);
    /// <summary>Parent that makes a message-only window.</summary>
    public static readonly IntPtr HWND_MESSAGE = new(-3);

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_APPWINDOW = 0x00040000;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    public static extern IntPtr WindowFromPoint(POINT point);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    // The 32-bit forms serve on 64-bit Windows too: extended styles fit in 32 bits.
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", SetLastError = true)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>Keeps the window out of the taskbar and Alt+Tab.</summary>
    public static void SetToolWindow(IntPtr hwnd) =>
        ChangeExStyle(hwnd, WS_EX_TOOLWINDOW, WS_EX_APPWINDOW);

    /// <summary>Clicking the window doesn't take focus from the app the user is in.</summary>
    public static void MakeNoActivate(IntPtr hwnd) =>
        ChangeExStyle(hwnd, WS_EX_NOACTIVATE, 0);

    /// <summary>Mouse input passes through the window to whatever is under it, and it never
    /// takes focus.</summary>
    public static void MakeClickThroughOverlay(IntPtr hwnd) =>
        ChangeExStyle(hwnd, WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE, 0);

    /// <summary>Bounds of the monitor that holds (or is nearest to) <paramref name="hwnd"/>.</summary>
    public static bool TryGetMonitorRect(IntPtr hwnd, out RECT monitorRect)
    {
        var ok = TryGetMonitorInfo(hwnd, out var info);
        monitorRect = info.rcMonitor;
        return ok;
    }

    /// <summary>Work area (the monitor less the taskbar) of the monitor holding <paramref name="hwnd"/>.</summary>
    public static bool TryGetWorkArea(IntPtr hwnd, out RECT workArea)
    {
        var ok = TryGetMonitorInfo(hwnd, out var info);
        workArea = info.rcWork;
        return ok;
    }

    private static bool TryGetMonitorInfo(IntPtr hwnd, out MONITORINFO info)
    {
        info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        return monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info);
    }

    private static void ChangeExStyle(IntPtr hwnd, int add, int remove)
    {
        var style = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, (style | add) & ~remove);
    }
}
