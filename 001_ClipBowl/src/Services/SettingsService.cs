/*
 * Owns the app's settings. The constructor makes the data and store folders, then loads
 * settings.json, canonicalising its strings and clamping its numbers to what the settings window
 * offers. Save writes the file atomically (settings.json.tmp, then a replace) with a schema
 * version and raises SettingsChanged; SaveDeferred coalesces a slider drag into one such save half
 * a second after the last change, and Flush writes it at once. A file that can't be read, or that
 * comes from a newer schema, suspends writing for the session while the app goes on in memory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using ClipBowl.Models;

namespace ClipBowl.Services;

/// <summary>Whether settings changes reach settings.json this session.</summary>
public enum PersistenceState
{
    /// <summary>Changes are written.</summary>
    Normal,
    /// <summary>settings.json could not be read: defaults are in use and nothing is written.</summary>
    Unreadable,
    /// <summary>settings.json comes from a newer version: its values are in use and nothing is
    /// written, so the settings this version doesn't know about survive.</summary>
    NewerSchema
}

/// <summary>
/// The one validated source of the app's settings, shared by every part of the app. Created and
/// used on the UI thread; <see cref="SettingsChanged"/> is raised there.
/// </summary>
public sealed class SettingsService
{
    /// <summary>The schema this version writes; a file with a larger one is never overwritten.</summary>
    private const int SchemaVersion = 1;
    private const string SchemaKey = "SchemaVersion";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The data root, <c>%LOCALAPPDATA%\ClipBowl</c>: settings, history index, store and
    /// working folders. The uninstaller deletes it.</summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipBowl");

    /// <summary>The clip payload folder under <see cref="DataDir"/>.</summary>
    public static string StoreDir { get; } = Path.Combine(DataDir, "store");

    private static string SettingsPath => Path.Combine(DataDir, "settings.json");

    /// <summary>Restarted by every SaveDeferred, so a drag's changes are written once it pauses.</summary>
    private readonly DispatcherTimer _deferred;

    public SettingsService()
    {
        _deferred = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _deferred.Tick += (_, _) => Flush();

        try
        {
            // Nothing else creates these two: the history index and the payloads are written
            // straight into them.
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(StoreDir);
        }
        catch (Exception ex)
        {
            Log.Error("SettingsService: could not create the data folders", ex);
        }

        Current = Load(out var state);
        Persistence = state;
    }

    /// <summary>The settings in use; never null, nor is its GameRecorder.</summary>
    public AppSettings Current { get; }

    public PersistenceState Persistence { get; }

    /// <summary>True whenever changes are kept in memory only, NewerSchema included.</summary>
    public bool IsPersistenceSuspended => Persistence != PersistenceState.Normal;

    /// <summary>Raised on the UI thread after <see cref="Current"/> changed; handlers re-read it.</summary>
    public event Action? SettingsChanged;

    /// <summary>Writes <see cref="Current"/> now (with any deferred save) and raises SettingsChanged.</summary>
    public void Save()
    {
        _deferred.Stop();
        Commit();
    }

    /// <summary>Saves once the changes pause for half a second, so a slider drag's many changes
    /// become one write.</summary>
    public void SaveDeferred()
    {
        _deferred.Stop();
        _deferred.Start();
    }

    /// <summary>Writes a SaveDeferred save still pending; does nothing otherwise.</summary>
    public void Flush()
    {
        if (!_deferred.IsEnabled)
            return;
        _deferred.Stop();
        Commit();
    }

    private void Commit()
    {
        Write();
        try { SettingsChanged?.Invoke(); }
        catch (Exception ex) { Log.Error("SettingsChanged handler failed", ex); }
    }

    /// <summary>Atomic write: the new file is complete on disk before it replaces the old one.</summary>
    private void Write()
    {
        if (IsPersistenceSuspended)
        {
            Log.Info($"Settings changed in memory only: saving is suspended ({Persistence}).");
            return;
        }

        try
        {
            var root = JsonSerializer.SerializeToNode(Current, JsonOptions)!.AsObject();
            root[SchemaKey] = SchemaVersion;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(root, JsonOptions);
            var tmp = SettingsPath + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes);
                fs.Flush(flushToDisk: true);
            }
            if (File.Exists(SettingsPath))
                File.Replace(tmp, SettingsPath, null);
            else
                File.Move(tmp, SettingsPath);
        }
        catch (Exception ex)
        {
            Log.Error("SettingsService: saving settings.json failed", ex);
        }
    }

    /// <summary>
    /// Reads settings.json. A missing file gives defaults that are saved normally; a file that
    /// can't be read or parsed gives defaults and <see cref="PersistenceState.Unreadable"/>; a
    /// newer schema's values are used with <see cref="PersistenceState.NewerSchema"/>.
    /// </summary>
    private static AppSettings Load(out PersistenceState state)
    {
        state = PersistenceState.Normal;
        if (!File.Exists(SettingsPath))
        {
            Log.Info("SettingsService: no settings.json yet, using defaults.");
            return new AppSettings();
        }

        try
        {
            var root = JsonNode.Parse(File.ReadAllText(SettingsPath))!.AsObject();
            var version = root[SchemaKey]?.GetValue<int>() ?? 0;
            var loaded = root.Deserialize<AppSettings>() ?? new AppSettings();
            if (version > SchemaVersion)
            {
                state = PersistenceState.NewerSchema;
                Log.Warn($"SettingsService: settings.json has schema {version}, newer than {SchemaVersion}; " +
                         "using its values without saving.");
            }
            Validate(loaded);
            return loaded;
        }
        catch (Exception ex)
        {
            state = PersistenceState.Unreadable;
            Log.Error("SettingsService: settings.json could not be read; defaults in use, nothing will be saved " +
                      "this session", ex);
            return new AppSettings();
        }
    }

    /// <summary>Brings loaded values to the exact strings and the ranges the settings window offers;
    /// anything else falls back to its default.</summary>
    private static void Validate(AppSettings s)
    {
        var defaults = new AppSettings();
        s.ThemeMode = OneOf(s.ThemeMode, defaults.ThemeMode, "Auto", "Light", "Dark");
        s.DockItemCount = Math.Clamp(s.DockItemCount, 3, 20);
        s.DockHotkey = Gesture(s.DockHotkey, defaults.DockHotkey);
        s.SnipHotkey = Gesture(s.SnipHotkey, defaults.SnipHotkey);
        s.MaxHistoryItems = Math.Clamp(s.MaxHistoryItems, 10, 1000);
        s.MaxCopyFileSizeMb = Math.Clamp(s.MaxCopyFileSizeMb, 0, 500);
        s.RecordingFormat = OneOf(s.RecordingFormat, defaults.RecordingFormat, "Gif", "Mp4");

        var gr = s.GameRecorder ??= new GameRecorderSettings();
        var grDefaults = defaults.GameRecorder;
        gr.SaveHotkey = Gesture(gr.SaveHotkey, grDefaults.SaveHotkey);
        gr.ReplaySeconds = Math.Clamp(gr.ReplaySeconds, 15, 300);
        gr.Fps = gr.Fps == 30 ? 30 : 60;
        gr.Quality = OneOf(gr.Quality, grDefaults.Quality, "Low", "Standard", "High");
        gr.OverlayCorner = OneOf(gr.OverlayCorner, grDefaults.OverlayCorner,
                                 "TopLeft", "TopRight", "BottomLeft", "BottomRight");
        gr.Encoder = OneOf(gr.Encoder, grDefaults.Encoder, "Auto", "Nvenc", "Amf", "Qsv", "Cpu");
        gr.ClipsFolder ??= "";
    }

    /// <summary>The allowed spelling of <paramref name="value"/>, matched in any case, else the fallback.</summary>
    private static string OneOf(string? value, string fallback, params string[] allowed) =>
        allowed.FirstOrDefault(a => string.Equals(a, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;

    private static string Gesture(string? value, string fallback) =>
        value is not null && HotkeyService.TryParseGesture(value, out _, out _) ? value.Trim() : fallback;
}
