/*
 * The settings that settings.json holds, as SettingsService.Current returns them, and the game
 * recorder's own section. Plain data holders: each property starts at its default, and
 * SettingsService canonicalises and clamps what it loads to the values the settings window offers.
 */
namespace ClipBowl.Models;

/// <summary>The app's settings. Read and written on the UI thread through <c>SettingsService</c>.</summary>
public sealed class AppSettings
{
    /// <summary>Mirrors the HKCU Run value, which wins when the two disagree.</summary>
    public bool LaunchAtStartup { get; set; }
    /// <summary>"Auto", "Light" or "Dark".</summary>
    public string ThemeMode { get; set; } = "Auto";
    /// <summary>Tiles shown in the dock, 3 to 20.</summary>
    public int DockItemCount { get; set; } = 8;
    public bool CaptureText { get; set; } = true;
    public bool CaptureImages { get; set; } = true;
    public bool CaptureFiles { get; set; } = true;
    /// <summary>Gesture that shows or hides the dock, such as "Alt+V".</summary>
    public string DockHotkey { get; set; } = "Alt+V";
    /// <summary>Gesture that starts a snip, such as "Ctrl+Shift+C".</summary>
    public string SnipHotkey { get; set; } = "Ctrl+Shift+C";
    /// <summary>Clips kept in the history, 10 to 1000.</summary>
    public int MaxHistoryItems { get; set; } = 200;
    /// <summary>Largest file copied into the store, in MB, 0 to 500; 0 copies nothing.</summary>
    public int MaxCopyFileSizeMb { get; set; } = 25;
    /// <summary>"Gif" or "Mp4".</summary>
    public string RecordingFormat { get; set; } = "Gif";
    /// <summary>Skip clipboard content that password managers mark as excluded.</summary>
    public bool RespectPasswordManagerExclusion { get; set; } = true;
    public bool HideDockAfterAction { get; set; } = true;
    public bool ClearHistoryOnRestart { get; set; }
    /// <summary>True = software rendering.</summary>
    public bool DisableHardwareAcceleration { get; set; }
    /// <summary>
    /// The add-on feed AddonManager installs from. It defaults to the feed under the maker's
    /// address that the installer writes into the uninstall entry (URLInfoAbout,
    /// https://welvovio.example/clipbowl/); stubs/addon-feed.ps1 serves a stand-in.
    /// </summary>
    public string AddonFeedUrl { get; set; } = "https://welvovio.example/clipbowl/addons.json";
    /// <summary>The game recorder's settings; never null.</summary>
    public GameRecorderSettings GameRecorder { get; set; } = new();
}

/// <summary>Settings of the game recorder add-on.</summary>
public sealed class GameRecorderSettings
{
    /// <summary>Records only while the add-on is installed, too.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Gesture that saves the replay, such as "Alt+F10".</summary>
    public string SaveHotkey { get; set; } = "Alt+F10";
    /// <summary>Length of the saved replay, 15 to 300 seconds.</summary>
    public int ReplaySeconds { get; set; } = 30;
    /// <summary>30 or 60.</summary>
    public int Fps { get; set; } = 60;
    /// <summary>"Low", "Standard" or "High".</summary>
    public string Quality { get; set; } = "Standard";
    /// <summary>Records system audio through a loopback device.</summary>
    public bool CaptureAudio { get; set; } = true;
    public bool ShowOverlay { get; set; } = true;
    /// <summary>"TopLeft", "TopRight", "BottomLeft" or "BottomRight".</summary>
    public string OverlayCorner { get; set; } = "TopRight";
    /// <summary>"Auto", "Nvenc", "Amf", "Qsv" or "Cpu".</summary>
    public string Encoder { get; set; } = "Auto";
    public bool DetectAnyFullscreen { get; set; }
    /// <summary>Where clips are saved; blank means the default folder.</summary>
    public string ClipsFolder { get; set; } = "";
    /// <summary>Adds each saved clip to the clipboard history.</summary>
    public bool AddClipsToHistory { get; set; } = true;
}
