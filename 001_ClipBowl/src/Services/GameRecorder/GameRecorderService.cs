/*
 * Runs a rolling game recorder that the settings and add-on state switch on or off. Refresh starts
 * a GameDetector only when the recorder add-on is installed and enabled. Each GameStarted opens a
 * session that holds the save hotkey and a ReplayBuffer, and GameStopped, StopWatching and Dispose
 * all tear that session down through EndSession. The buffer reports back through its Started and
 * Failed events, which drive State, StatusText and the overlay. The save hotkey asks the running
 * buffer for a clip and can add the saved file to the clipboard history.
 */
using ClipBowl.Interop;
using ClipBowl.Models;
using ClipBowl.Services.Addons;
using ClipBowl.UI;

namespace ClipBowl.Services.GameRecorder;

/// <summary>
/// The game-clips brain: owns detection, the replay buffer process, the save hotkey and the
/// overlay. The service reacts to settings and add-on changes.
/// </summary>
public sealed class GameRecorderService : IDisposable
{
    SettingsService _settings;
    StorageService _storage;
    AddonManager _addons;
    TrayIconService _tray;
    HotkeyService _hotkeys;
    /// <summary>
    /// Non-null only while watching, and a session can exist only while this is set.
    /// </summary>
    GameDetector? _detector;
    ReplayBuffer? _buffer;
    GameOverlayWindow? _overlay;
    GameSession? _session;
    /// <summary>
    /// Shared by buffer failures and hotkey registration failures, so each game session shows at
    /// most one tray balloon.
    /// </summary>
    bool _failureNotified;
    bool _disposed;

    /// <summary>
    /// Stays NotInstalled until the first Refresh call in the constructor sets the real state.
    /// </summary>
    public RecorderState State { get; private set; } = RecorderState.NotInstalled;
    /// <summary>Status line for the settings/diagnostics UI.</summary>
    public string StatusText { get; private set; } = "";
    public event Action? StatusChanged;

    /// <summary>Where clips are saved: the user's Videos folder by default.</summary>
    public static string DefaultClipsFolder
    {
        get
        {
            try
            {
                string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                // An empty path or an exception from the shell lookup falls back to
                // DataDir\GameClips, so this getter does not throw on those failures.
                if (!string.IsNullOrWhiteSpace(videos))
                    return Path.Combine(videos, "ClipBowl");
            }
            catch (Exception ex) { Log.Warn("GameRecorderService: Videos folder unavailable: " + ex.Message); }
            return Path.Combine(SettingsService.DataDir, "GameClips");
        }
    }

    public string ClipsFolder
    {
        get
        {
            var configured = _settings.Current.GameRecorder.ClipsFolder;
            // A blank or whitespace-only setting means the default, so clearing the field in
            // settings reverts to Videos\ClipBowl.
            return string.IsNullOrWhiteSpace(configured) ? DefaultClipsFolder : configured;
        }
    }

    public GameRecorderService(SettingsService settings, StorageService storage,
                               AddonManager addons, TrayIconService tray)
    {
        _settings = settings;
        _storage = storage;
        _addons = addons;
        _tray = tray;
        _hotkeys = new HotkeyService();

        // Both events route to Refresh, and the direct call right after applies the current
        // settings at construction.
        _settings.SettingsChanged += Refresh;
        _addons.StateChanged += Refresh;
        Refresh();
    }

    /// <summary>
    /// Re-evaluate: start watching if the feature is enabled and installed, stop (and release
    /// every resource and process) otherwise. Also the re-check after editing settings.
    /// </summary>
    public void Refresh()
    {
        if (_disposed) return;
        try
        {
            // Both conditions must hold: an installed but disabled recorder reports Off, while an
            // uninstalled one reports NotInstalled with empty text.
            bool want = _addons.IsGameRecorderInstalled && _settings.Current.GameRecorder.Enabled;
            if (!want)
            {
                StopWatching();
                SetState(_addons.IsGameRecorderInstalled ? RecorderState.Off : RecorderState.NotInstalled,
                         _addons.IsGameRecorderInstalled ? "Recorder is off." : "");
                return;
            }

            // The detector is created once and reused by later Refresh calls until StopWatching
            // clears it.
            if (_detector is null)
            {
                _detector = new GameDetector(_settings);
                _detector.GameStarted += OnGameStarted;
                _detector.GameStopped += OnGameStopped;
                _detector.Start();
                Log.Info("GameRecorderService: watching for games.");
            }

            // Settings may have changed key bindings or the overlay preference mid-session.
            if (_session != null)
            {
                // Re-registering picks up an edited chord, because RegisterSaveHotkey unregisters
                // the old one first.
                RegisterSaveHotkey();
                UpdateOverlayVisibility();
            }
            // During a session the Starting, Recording or Error state is left alone.
            if (_session is null) SetState(RecorderState.Watching, "Waiting for a game to start.");
        }
        catch (Exception ex) { Log.Error("GameRecorderService.Refresh failed", ex); }
    }

    /// <summary>Stops everything before the add-on is removed.</summary>
    public void StopForUninstall()
    {
        try { StopWatching(); SetState(RecorderState.NotInstalled, ""); }
        catch (Exception ex) { Log.Warn("GameRecorderService.StopForUninstall failed: " + ex.Message); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so a Refresh raised while tearing down returns at once.
        _disposed = true;
        try
        {
            _settings.SettingsChanged -= Refresh;
            _addons.StateChanged -= Refresh;
            StopWatching();
            _hotkeys.Dispose();
            // Only Dispose closes the overlay window; StopWatching and EndSession just hide it for
            // reuse.
            _overlay?.CloseSafe();
            _overlay = null;
        }
        catch (Exception ex) { Log.Warn("GameRecorderService.Dispose failed: " + ex.Message); }
    }

    void StopWatching()
    {
        if (_detector is not null)
        {
            var det = _detector;
            // The field is cleared before the detector is unsubscribed and disposed, so the null
            // check in OnGameStopped treats the recorder as no longer watching.
            _detector = null;
            det.GameStarted -= OnGameStarted;
            det.GameStopped -= OnGameStopped;
            det.Dispose();
        }
        EndSession();
    }

    void OnGameStarted(GameSession session)
    {
        try
        {
            _session = session;
            // Each new session gets a fresh chance to show one failure balloon.
            _failureNotified = false;
            SetState(RecorderState.Starting, "Starting the recorder for " + session.ExeName + "…");
            // The hotkey is live before the buffer runs, but OnSaveHotkey ignores presses until
            // buffer.IsRunning is true.
            RegisterSaveHotkey();

            // Capture the monitor the game is on, falling back to the primary screen.
            if (!NativeMethods.TryGetMonitorRect(session.Hwnd, out var rect))
            {
                var b = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
                rect = new NativeMethods.RECT { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom };
            }

            // The buffer receives a settings copy, so edits made mid-game affect only the next
            // session.
            var buffer = new ReplayBuffer(Snapshot(_settings.Current.GameRecorder), session.MonitorIndex, rect);
            _buffer = buffer;
            // The lambda captures this particular buffer, which lets OnBufferStarted ignore a
            // buffer that a later session has replaced.
            buffer.Started += () => OnBufferStarted(buffer);
            buffer.Failed += OnBufferFailed;
            // The task is not awaited; success and failure arrive only through the Started and
            // Failed events.
            _ = buffer.StartAsync();
        }
        catch (Exception ex) { Log.Error("GameRecorderService.OnGameStarted failed", ex); }
    }

    void OnBufferStarted(ReplayBuffer buffer)
    {
        // This drops a late Started event. For example, if the game restarts before the old buffer
        // reports, _buffer already refers to the new instance and ReferenceEquals fails.
        if (_disposed || !ReferenceEquals(buffer, _buffer) || _session is null) return;
        string audio = buffer.HasAudio ? " with audio" : "";
        string compat = buffer.UsingCompatibilityCapture ? ", compatibility capture" : "";
        SetState(RecorderState.Recording,
            $"Recording {_session.ExeName}{audio} ({FriendlyEncoder(buffer.ActiveEncoder)}{compat}).");
        UpdateOverlayVisibility();
    }

    void OnBufferFailed(string reason)
    {
        if (_disposed) return;
        SetState(RecorderState.Error, reason);
        HideOverlay();
        if (!_failureNotified)
        {
            _failureNotified = true;          // don't spam one balloon per hotkey press
            _tray.ShowNotification("Game Clips", reason);
        }
    }

    void OnGameStopped(GameSession session)
    {
        EndSession();
        // After StopWatching the detector is null, so the state set there is not overwritten with
        // Watching.
        if (_detector is not null) SetState(RecorderState.Watching, "Waiting for a game to start.");
    }

    void EndSession()
    {
        _session = null;
        _hotkeys.UnregisterAll();
        var buffer = _buffer;
        // The field is cleared before Dispose, so any Started event raised by the dying buffer
        // fails the ReferenceEquals check.
        _buffer = null;
        buffer?.Dispose();
        HideOverlay();
    }

    void RegisterSaveHotkey()
    {
        // Unregistering every key first means a changed chord replaces the old one rather than
        // adding to it.
        _hotkeys.UnregisterAll();
        string chord = _settings.Current.GameRecorder.SaveHotkey;
        if (!_hotkeys.Register(chord, OnSaveHotkey))
        {
            Log.Warn($"GameRecorderService: save hotkey '{chord}' failed to register.");
            if (!_failureNotified)
            {
                _failureNotified = true;
                _tray.ShowNotification("Game Clips",
                    $"The save shortcut {chord} couldn't be registered — another app may own it.");
            }
        }
    }

    /// <summary>
    /// The method is async void, so the outer catch is the only place its exceptions are handled.
    /// </summary>
    async void OnSaveHotkey()
    {
        try
        {
            // Locals are used because EndSession may clear the fields while the save is awaited.
            var buffer = _buffer;
            var session = _session;
            if (buffer is null || session is null || !buffer.IsRunning) return;

            _overlay?.ShowSaving();
            string? clip = await buffer.SaveClipAsync(session.ExeName, ClipsFolder);
            // The service may have been disposed during the await, and the overlay must not be
            // touched after Dispose closes it.
            if (_disposed) return;

            // A null path is treated as a failed save.
            if (clip is null)
            {
                _overlay?.ShowSaveFailed();
                return;
            }

            _overlay?.ShowSaved();
            if (_settings.Current.GameRecorder.AddClipsToHistory)
            {
                // The clip is added as a one-file history item; a null result is only logged.
                var item = _storage.AddFiles(new[] { clip });
                if (item is null) Log.Warn("GameRecorderService: clip saved but could not be added to history.");
            }
        }
        catch (Exception ex) { Log.Error("GameRecorderService.OnSaveHotkey failed", ex); }
    }

    /// <summary>
    /// Shows the overlay only while a game is being recorded and the preference is on.
    /// Placed on the same monitor the game is on.
    /// </summary>
    void UpdateOverlayVisibility()
    {
        try
        {
            var buffer = _buffer;
            var session = _session;
            // All four conditions must hold, and turning ShowOverlay off mid-session hides the
            // overlay on the next Refresh.
            bool show = session is not null && buffer is not null && buffer.IsRunning
                        && _settings.Current.GameRecorder.ShowOverlay;
            if (!show) { HideOverlay(); return; }

            // If the game's monitor cannot be found, the method returns and leaves the overlay as
            // it was.
            if (!NativeMethods.TryGetMonitorRect(session!.Hwnd, out var rect)) return;
            // The window is created on first use and then reused for every later session.
            _overlay ??= new GameOverlayWindow();
            _overlay.ShowRecording(rect, _settings.Current.GameRecorder.OverlayCorner);
        }
        catch (Exception ex) { Log.Warn("GameRecorderService: overlay update failed: " + ex.Message); }
    }

    void HideOverlay()
    {
        try { _overlay?.HideOverlay(); }
        catch (Exception ex) { Log.Warn("GameRecorderService: overlay hide failed: " + ex.Message); }
    }

    void SetState(RecorderState state, string text)
    {
        // Both values are assigned before the event fires, so handlers read the new state. A
        // failing handler is logged and never aborts the caller.
        State = state;
        StatusText = text;
        try { StatusChanged?.Invoke(); }
        catch (Exception ex) { Log.Warn("GameRecorderService: StatusChanged handler failed: " + ex.Message); }
    }

    /// <summary>
    /// Any encoder outside these four, for example "hevc_nvenc", shows as plain "encoder".
    /// </summary>
    static string FriendlyEncoder(string encoder) => encoder switch
    {
        "h264_nvenc" => "NVIDIA encoder",
        "h264_amf" => "AMD encoder",
        "h264_qsv" => "Intel encoder",
        "libx264" => "CPU encoder",
        _ => "encoder",
    };

    /// <summary>Copy the live settings so a running session isn't changed by an edit mid-game.</summary>
    static GameRecorderSettings Snapshot(GameRecorderSettings s) => new()
    {
        Enabled = s.Enabled,
        SaveHotkey = s.SaveHotkey,
        ReplaySeconds = s.ReplaySeconds,
        Fps = s.Fps,
        Quality = s.Quality,
        CaptureAudio = s.CaptureAudio,
        ShowOverlay = s.ShowOverlay,
        OverlayCorner = s.OverlayCorner,
        Encoder = s.Encoder,
        DetectAnyFullscreen = s.DetectAnyFullscreen,
        ClipsFolder = s.ClipsFolder,
        AddClipsToHistory = s.AddClipsToHistory,
    };
}
