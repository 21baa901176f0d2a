/*
 * Notices when a game starts and ends by looking at the foreground window every two seconds on the
 * UI thread. A window counts as a game when its rectangle is exactly its monitor's and its process
 * has loaded a 3-D graphics runtime; with DetectAnyFullscreen (read afresh on every look) filling
 * the monitor is enough. ClipBowl's own windows and the desktop never count. Only one session runs
 * at a time: while it runs only its window is watched, and when that window closes (which it does
 * when its process exits) GameStopped comes before any next GameStarted.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using ClipBowl.Interop;

namespace ClipBowl.Services.GameRecorder;

/// <summary>
/// Watches the foreground window for a fullscreen game. GameStarted and GameStopped are raised
/// on the UI thread that created the detector.
/// </summary>
public sealed class GameDetector : IDisposable
{
    /// <summary>
    /// Runtimes that a game loads to draw. dxgi.dll is left out: many ordinary apps load it.
    /// </summary>
    private static readonly string[] GraphicsRuntimes =
        { "d3d9.dll", "d3d11.dll", "d3d12.dll", "vulkan-1.dll", "opengl32.dll" };

    private readonly SettingsService _settings;
    private readonly DispatcherTimer _timer;
    private GameSession? _session;
    /// <summary>The running session's process, to tell its window from a reused handle.</summary>
    private uint _sessionPid;
    private bool _disposed;

    public event Action<GameSession>? GameStarted;
    public event Action<GameSession>? GameStopped;

    public GameDetector(SettingsService settings)
    {
        _settings = settings;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => Poll();
    }

    /// <summary>Starts watching; the first look comes one interval later.</summary>
    public void Start()
    {
        if (!_disposed) _timer.Start();
    }

    /// <summary>Stops watching. A running session is dropped without GameStopped.</summary>
    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
        _session = null;
    }

    private void Poll()
    {
        try
        {
            if (_session is not null)
            {
                // A window's handle dies with its process, so this also notices the game exiting.
                if (IsWindow(_session.Hwnd) && OwnerPid(_session.Hwnd) == _sessionPid) return;
                var ended = _session;
                _session = null;
                Log.Info("GameDetector: game ended: " + ended.ExeName);
                GameStopped?.Invoke(ended);
                if (_disposed) return;
            }

            var game = FindGame(out uint pid);
            if (game is null) return;
            _session = game;
            _sessionPid = pid;
            Log.Info($"GameDetector: game started: {game.ExeName} on monitor {game.MonitorIndex}");
            GameStarted?.Invoke(game);
        }
        catch (Exception ex) { Log.Warn("GameDetector: poll failed", ex); }
    }

    /// <summary>The foreground window as a game session, or null when it isn't one.</summary>
    private GameSession? FindGame(out uint pid)
    {
        pid = 0;
        IntPtr hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero || hwnd == GetShellWindow() || hwnd == GetDesktopWindow()) return null;
        var className = new StringBuilder(64);
        GetClassName(hwnd, className, className.Capacity);
        if (className.ToString() is "Progman" or "WorkerW") return null;
        pid = OwnerPid(hwnd);
        if (pid == 0 || pid == (uint)Environment.ProcessId) return null;
        if (!CoversItsMonitor(hwnd)) return null;

        using var process = Process.GetProcessById((int)pid);
        if (!_settings.Current.GameRecorder.DetectAnyFullscreen && !LoadsGraphicsRuntime(process)) return null;
        return new GameSession { ExeName = process.ProcessName, Hwnd = hwnd, MonitorIndex = MonitorIndexOf(hwnd) };
    }

    /// <summary>
    /// True when the window's rectangle is exactly the monitor it is on, as an exclusive-fullscreen
    /// or borderless game's is. A maximized window's frame overhangs its monitor, so it doesn't
    /// count, even where the work area is the whole monitor.
    /// </summary>
    private static bool CoversItsMonitor(IntPtr hwnd)
    {
        if (!NativeMethods.GetWindowRect(hwnd, out var w) || !NativeMethods.TryGetMonitorRect(hwnd, out var m))
            return false;
        return w.Left == m.Left && w.Top == m.Top && w.Right == m.Right && w.Bottom == m.Bottom;
    }

    /// <summary>
    /// True when the process has one of <see cref="GraphicsRuntimes"/> loaded. A process this
    /// one may not inspect (elevated, protected by anti-cheat) or that has exited counts as no.
    /// </summary>
    private static bool LoadsGraphicsRuntime(Process process)
    {
        try
        {
            foreach (ProcessModule module in process.Modules)
                if (GraphicsRuntimes.Contains(module.ModuleName, StringComparer.OrdinalIgnoreCase)) return true;
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// The window's monitor as ddagrab's output_idx. DXGI gives the output that shows the primary
    /// desktop index 0 (IDXGIAdapter::EnumOutputs), while Screen.AllScreens need not list the
    /// primary first; the other monitors follow in the order Screen.AllScreens lists them.
    /// </summary>
    private static int MonitorIndexOf(IntPtr hwnd)
    {
        var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
        if (screen.Primary) return 0;
        var others = System.Windows.Forms.Screen.AllScreens.Where(s => !s.Primary).ToList();
        return others.FindIndex(s => s.DeviceName == screen.DeviceName) + 1;
    }

    private static uint OwnerPid(IntPtr hwnd)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(IntPtr hWnd);
}
