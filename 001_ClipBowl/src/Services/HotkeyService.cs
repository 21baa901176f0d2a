/*
 * Global hotkeys. Each instance owns a message-only window and registers its gestures on it with
 * RegisterHotKey; WM_HOTKEY runs the matching action on the UI thread. Ids come from one counter
 * shared by every instance, so the app's hotkeys and the game recorder's never share an id.
 * TryParseGesture turns text such as "Ctrl+Shift+C" into RegisterHotKey's modifiers and key.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using ClipBowl.Interop;

namespace ClipBowl.Services;

/// <summary>
/// Registers global hotkeys for one owner. Create, use and dispose it on the UI thread; the
/// actions run there too.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    /// <summary>RegisterHotKey accepts application ids from 0 to 0xBFFF.</summary>
    private const int IdRange = 0xC000;

    /// <summary>Shared by all instances, so ids are unique across the app.</summary>
    private static int _lastId;

    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    private bool _disposed;

    public HotkeyService()
    {
        // HWND_MESSAGE as the parent makes a message-only window: never shown, only WM_HOTKEY.
        _source = new HwndSource(new HwndSourceParameters("ClipBowlHotkeys")
        {
            WindowStyle = 0,
            ParentWindow = NativeMethods.HWND_MESSAGE,
        });
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// Registers <paramref name="gesture"/> to run <paramref name="onPressed"/>. False when the
    /// gesture doesn't parse or Windows refuses it (another app may own it).
    /// </summary>
    public bool Register(string gesture, Action onPressed)
    {
        if (_disposed || !TryParseGesture(gesture, out var modifiers, out var vk))
            return false;
        var id = (int)((uint)Interlocked.Increment(ref _lastId) % IdRange);
        if (!NativeMethods.RegisterHotKey(_source.Handle, id, modifiers | NativeMethods.MOD_NOREPEAT, vk))
        {
            Log.Warn($"HotkeyService: RegisterHotKey '{gesture}' failed (error {Marshal.GetLastWin32Error()}).");
            return false;
        }
        _actions[id] = onPressed;
        return true;
    }

    /// <summary>Releases every hotkey this instance registered.</summary>
    public void UnregisterAll()
    {
        if (_disposed)
            return;
        foreach (var id in _actions.Keys)
            NativeMethods.UnregisterHotKey(_source.Handle, id);
        _actions.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        try
        {
            UnregisterAll();
            _source.RemoveHook(WndProc);
            _source.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warn("HotkeyService.Dispose failed", ex);
        }
        _disposed = true;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && _actions.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            // Queued rather than run inside the window procedure, so the action may show windows
            // or change registrations freely.
            _source.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { action(); }
                catch (Exception ex) { Log.Error("Hotkey action failed", ex); }
            }));
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Parses a gesture such as "Alt+V", "Ctrl+Shift+C" or "Alt+F10": any of Ctrl, Alt, Shift and
    /// Win, then one key named as WPF names it (a letter, a digit, F1-F24, Space, Home...). Keys
    /// other than F1-F24 need a modifier. False, not a throw, for empty or unknown text.
    /// </summary>
    public static bool TryParseGesture(string gesture, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(gesture))
            return false;

        Key? key = null;
        foreach (var raw in gesture.Split('+'))
        {
            var part = raw.Trim();
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= NativeMethods.MOD_CONTROL; continue;
                case "alt": modifiers |= NativeMethods.MOD_ALT; continue;
                case "shift": modifiers |= NativeMethods.MOD_SHIFT; continue;
                case "win" or "windows": modifiers |= NativeMethods.MOD_WIN; continue;
            }
            // A second key, an empty part ("Ctrl++") or a name WPF doesn't know fails.
            if (key is not null || !TryParseKey(part, out var parsed))
                return false;
            key = parsed;
        }
        if (key is null)
            return false;

        var isFunctionKey = key >= Key.F1 && key <= Key.F24;
        if (modifiers == 0 && !isFunctionKey)
            return false;
        vk = (uint)KeyInterop.VirtualKeyFromKey(key.Value);
        return vk != 0;
    }

    private static bool TryParseKey(string name, out Key key)
    {
        key = Key.None;
        // "1" means the digit key (Key.D1), not the enum value 1.
        if (name.Length == 1 && char.IsDigit(name[0]))
            name = "D" + name;
        if (name.Length == 0 || !char.IsLetter(name[0]) || !Enum.TryParse(name, true, out key)
            || !Enum.IsDefined(key))
            return false;
        // Modifier keys on their own are not a key of a gesture.
        return key is not (Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System);
    }
}
