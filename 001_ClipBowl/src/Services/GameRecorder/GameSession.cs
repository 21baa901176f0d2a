/*
 * The game that GameDetector found, as GameStarted and GameStopped hand it on, and the states the
 * game recorder reports. Plain data with no logic of its own.
 */
namespace ClipBowl.Services.GameRecorder;

/// <summary>One running game: its executable, its window and the monitor it plays on.</summary>
public sealed class GameSession
{
    /// <summary>The game's executable name without ".exe"; status text and clip file-name stem.</summary>
    public string ExeName { get; init; } = "";

    /// <summary>The game's fullscreen window.</summary>
    public IntPtr Hwnd { get; init; }

    /// <summary>The game's monitor as ffmpeg's ddagrab <c>output_idx</c> counts it.</summary>
    public int MonitorIndex { get; init; }
}

/// <summary>Where the game recorder stands, for the status line.</summary>
public enum RecorderState
{
    NotInstalled,
    Off,
    Watching,
    Starting,
    Recording,
    Error
}
