/*
 * Starts ClipBowl as a tray app: OnStartup builds the services in the order they depend on each
 * other (settings and rendering first, the history loaded before anything can add a clip), creates
 * the hidden dock, the tray icon and the game recorder, and registers the dock and snip hotkeys.
 * The editors and the settings window are kept one live instance each and reused while open. A
 * render-thread failure switches the process to software rendering for the rest of the session.
 * Quit and the end of the Windows session dispose everything once and flush the settings.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ClipBowl.Models;
using ClipBowl.Services;
using ClipBowl.Services.Addons;
using ClipBowl.Services.GameRecorder;
using ClipBowl.UI;

namespace ClipBowl;

/// <summary>
/// The application: owns the shared services and the windows' single instances, and is what the
/// dock and the settings window reach through <see cref="Instance"/>.
/// </summary>
public partial class App : Application
{
    /// <summary>High word of WPF's rendering-failure HRESULTs (FACILITY_WGX), e.g. UCEERR_RENDERTHREADFAILURE 0x88980406.</summary>
    private const int RenderFailureFacility = 0x8898;

    /// <summary>Set first thing in OnStartup, before any window exists.</summary>
    public static App Instance { get; private set; } = null!;

    /// <summary>
    /// True once a render-thread failure made App switch to software rendering itself; it lasts
    /// until restart, whatever the saved setting says.
    /// </summary>
    public bool ForcedSafeRender { get; private set; }

    /// <summary>The shared settings, for the services that the snip overlay starts statically.</summary>
    public SettingsService Settings => _settings;

    // One instance each, created in OnStartup and passed to every window that needs them.
    private SettingsService _settings = null!;
    private StorageService _storage = null!;
    private ClipboardMonitor _monitor = null!;
    private DockWindow _dock = null!;
    private AddonManager _addons = null!;
    private TrayIconService _tray = null!;
    private GameRecorderService _recorder = null!;
    /// <summary>The dock and snip hotkeys; the recorder holds its own for the save hotkey.</summary>
    private HotkeyService _hotkeys = null!;

    /// <summary>The open window of each kind, or null; cleared by the window's Closed.</summary>
    private EditorWindow? _editor;
    private GifEditorWindow? _gifEditor;
    private SettingsWindow? _settingsWindow;

    /// <summary>Quit and session end both run the teardown; only the first one acts.</summary>
    private bool _shutDown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Instance = this;
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        _settings = new SettingsService();
        // Applied before the first window renders; nothing else reads either setting at start.
        if (_settings.Current.DisableHardwareAcceleration)
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        ThemeService.Apply(_settings.Current.ThemeMode);
        StartupService.Reconcile(_settings);

        // Load must come before the monitor starts and before anything else can add a clip: an
        // Add before Load would write an empty history over index.json.
        _storage = new StorageService(_settings);
        _storage.Load();
        if (_settings.Current.ClearHistoryOnRestart)
            _storage.ClearAll();
        _monitor = new ClipboardMonitor(_storage, _settings);
        _monitor.Start();

        // The dock creates its window handle now and stays hidden until summoned.
        _dock = new DockWindow(_storage, _settings, _monitor);
        _dock.WarmThumbnails();

        _addons = new AddonManager(_settings);
        _tray = new TrayIconService(_dock.ToggleFromTray, _dock.SnipWithDockHidden, OpenSettings,
            SetSafeRender, Shutdown);
        _tray.SetSafeRenderChecked(_settings.Current.DisableHardwareAcceleration);
        _recorder = new GameRecorderService(_settings, _storage, _addons, _tray);

        _hotkeys = new HotkeyService();
        var (dockOk, snipOk) = TryApplyHotkeys();
        if (!dockOk) Log.Warn($"Couldn't register the dock hotkey '{_settings.Current.DockHotkey}'.");
        if (!snipOk) Log.Warn($"Couldn't register the snip hotkey '{_settings.Current.SnipHotkey}'.");
    }

    /// <summary>Opens the image editor on an image clip, reusing the open editor.</summary>
    public void OpenScreenshotEditor(ClipItem item)
    {
        _editor ??= ForgetOnClose(new EditorWindow(_storage, _settings, _monitor), () => _editor = null);
        _editor.OpenFor(item);
        ShowAndActivate(_editor);
    }

    /// <summary>Opens the GIF editor on a one-GIF files clip, reusing the open editor.</summary>
    public void OpenGifEditor(ClipItem item)
    {
        _gifEditor ??= ForgetOnClose(new GifEditorWindow(_storage, _settings, _monitor), () => _gifEditor = null);
        _gifEditor.OpenFor(item);
        ShowAndActivate(_gifEditor);
    }

    /// <summary>Opens the settings window, or brings the open one forward.</summary>
    public void OpenSettings()
    {
        _settingsWindow ??= ForgetOnClose(new SettingsWindow(_settings, _storage, _addons, _recorder),
            () => _settingsWindow = null);
        ShowAndActivate(_settingsWindow);
    }

    /// <summary>Runs <paramref name="forget"/> (which clears the window's field) once it closes.</summary>
    private static T ForgetOnClose<T>(T window, Action forget) where T : Window
    {
        window.Closed += (_, _) => forget();
        return window;
    }

    /// <summary>Shows a window (a no-op when it is up), restores it if minimised and activates it.</summary>
    private static void ShowAndActivate(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// Registers the dock and snip hotkeys afresh, as they stand in settings, and reports whether
    /// each one could be claimed.
    /// </summary>
    public (bool dockOk, bool snipOk) TryApplyHotkeys()
    {
        _hotkeys.UnregisterAll();
        var s = _settings.Current;
        var dockOk = _hotkeys.Register(s.DockHotkey, _dock.Toggle);
        var snipOk = _hotkeys.Register(s.SnipHotkey, _dock.SnipWithDockHidden);
        return (dockOk, snipOk);
    }

    /// <summary>
    /// Turns software rendering on or off at once, saves the choice and shows it on the tray menu
    /// and an open settings window. A forced fallback stays in software until restart.
    /// </summary>
    public void SetSafeRender(bool safeRender)
    {
        RenderOptions.ProcessRenderMode = safeRender || ForcedSafeRender ? RenderMode.SoftwareOnly : RenderMode.Default;
        _settings.Current.DisableHardwareAcceleration = safeRender;
        _settings.Save();
        _settingsWindow?.RefreshSafeRender(safeRender);
        _tray.SetSafeRenderChecked(safeRender);
    }

    /// <summary>
    /// A failed render thread (a broken or lost GPU driver) would end the app: switch the whole
    /// process to software rendering instead, once, and carry on.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (e.Exception is not COMException com || (uint)com.HResult >> 16 != RenderFailureFacility
            || RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly)
            return;
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        ForcedSafeRender = true;
        e.Handled = true;
        Log.Error("Rendering failed; switched to software rendering until restart.", e.Exception);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        ShutDownServices();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ShutDownServices();
        base.OnExit(e);
    }

    /// <summary>
    /// Stops the recorder while the dispatcher still runs, releases the clipboard listener, the
    /// hotkeys and the tray icon, writes any deferred settings save and closes the dock.
    /// </summary>
    private void ShutDownServices()
    {
        if (_shutDown) return;
        _shutDown = true;
        _recorder.Dispose();
        _monitor.Dispose();
        _hotkeys.Dispose();
        _tray.Dispose();
        _settings.Flush();
        // On Quit, Shutdown has closed every window already; a second Close is caught.
        try { _dock.Close(); } catch (Exception) { }
    }
}
