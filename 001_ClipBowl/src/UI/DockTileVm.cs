/*
 * Wraps one saved clip for display as a dock tile, computing its age, file name, type tag and size
 * tag once in the constructor so bindings only read stored values. For a clip that holds exactly
 * one file accepted by GifPreview.IsGif that exists on disk, and that was given decoded frames, it
 * keeps a frame index and a millisecond accumulator. An outside caller passes AdvanceGif the time
 * since its last tick, and the tile raises PropertyChanged only when the frame on screen actually
 * changes. ResetGif puts the animation back to its first frame.
 */
using System.ComponentModel;
using ClipBowl.Models;
using static ClipBowl.Services.GifPreview;

namespace ClipBowl.UI;

/// <summary>
/// Per-tile view model for the dock grid: wraps a <see cref="ClipItem"/>, its
/// pre-built thumbnail, and the precomputed display strings (age, preview text,
/// type tag, file name, meta). Precomputing the strings in the constructor keeps
/// the data-template bindings cheap.
/// </summary>
public sealed class DockTileVm : INotifyPropertyChanged
{
    /// <summary>The shared changed-event args instance; allocating a fresh one per
    /// animation frame would be pure GC churn on frames that only move a pixel.</summary>
    private static readonly PropertyChangedEventArgs CurrentFrameArgs =
        new(nameof(CurrentFrame));

    /// <summary>The frame currently on screen for a looping GIF tile; exposed through
    /// <see cref="CurrentFrame"/>, which raises PropertyChanged when it changes.</summary>
    private System.Windows.Media.ImageSource? _currentFrame;

    /// <summary>Zero-based index of the current frame in the GIF's frame list.</summary>
    private int _frameIndex;

    /// <summary>How long the current frame has been on screen, in ms - leftover
    /// from the last animation tick once it crossed the frame's delay.</summary>
    private int _accumulatedMs;

    /// <param name="item">The clip metadata (source of truth for type, hash, preview text).</param>
    /// <param name="thumbnail">The image / text / file-icon thumbnail the renderer built for it.</param>
    /// <param name="gif">Pre-decoded GIF frames for a GIF-file tile, or <c>null</c> otherwise.</param>
    public DockTileVm(ClipItem item, System.Windows.Media.ImageSource thumbnail, GifFrames? gif = null)
    {
        Item = item;
        Thumbnail = thumbnail;
        IsGif = IsGifItem(item);
        // Frames passed for a clip that fails the GIF check are dropped, so HasGifPreview and
        // AdvanceGif follow the clip itself, not just the argument.
        Gif = IsGif ? gif : null;
        // Null-tolerant: a GIF tile without decoded frames keeps its static thumbnail.
        HasGifPreview = Gif?.Frames is { Count: > 0 };
        // Sets the backing field directly, so no PropertyChanged is raised while the tile is still
        // being built.
        if (HasGifPreview) _currentFrame = Gif!.Frames[0];
        Age = Format.TimeAgo(item.CreatedAtUtc);

        if (item.Type == ClipItemType.Files)
        {
            // A null path list counts as zero files, which gives the tag "0 FILES" and a file name
            // taken from PreviewText.
            var count = item.FilePaths?.Count ?? 0;
            SizeTag = Format.Bytes(item.SizeBytes);
            var firstPath = count > 0 ? item.FilePaths![0] : null;
            // Single file: the extension; several files: the file count.
            TypeTag = count == 1 ? FileTypeTag(firstPath) : $"{count} FILES";
            var name = string.Empty;
            if (!string.IsNullOrEmpty(firstPath))
            {
                try
                {
                    // Trailing separators are trimmed because GetFileName returns an empty string
                    // for a path ending in one; for example, C:\Photos\ becomes C:\Photos, which
                    // yields "Photos".
                    name = System.IO.Path.GetFileName(
                        firstPath.TrimEnd(
                            System.IO.Path.DirectorySeparatorChar,
                            System.IO.Path.AltDirectorySeparatorChar));
                }
                catch (Exception)
                {
                    // Malformed paths fall back to the raw path below.
                }
                // When no leaf name is left, as for a bare root, the whole path is shown instead.
                if (string.IsNullOrEmpty(name)) name = firstPath;
            }
            // PreviewText is used only when there is no non-empty first path.
            FileName = string.IsNullOrEmpty(name) ? item.PreviewText : name;
        }
        else
        {
            TypeTag = string.Empty;
            SizeTag = string.Empty;
            FileName = string.Empty;
        }
    }

    /// <summary>The clip metadata (source of truth for type, hash, preview text).</summary>
    public ClipItem Item { get; }

    /// <summary>Convenience mirror of <see cref="Item"/>.<see cref="ClipItem.Type"/> for XAML triggers.</summary>
    public ClipItemType Type => Item.Type;

    /// <summary>The image / text / file-icon thumbnail.</summary>
    public System.Windows.Media.ImageSource Thumbnail { get; }

    /// <summary>True when this tile is the currently keyboard/search-selected one.</summary>
    public bool IsSelected { get; set; }

    /// <summary>Age of the clip from precomputed <see cref="Format.TimeAgo"/>; wires age badge.</summary>
    public string Age { get; }

    /// <summary>Preview text; mirrors <see cref="ClipItem.PreviewText"/>.</summary>
    public string Preview => Item.PreviewText;

    /// <summary>Dims pill text on image tiles; image clips store the dimensions as <see cref="ClipItem.PreviewText"/>.</summary>
    public string DimensionsTag => Item.PreviewText;

    /// <summary>First file's leaf name for file clips; empty otherwise.</summary>
    public string FileName { get; }

    /// <summary>Dims pill text; file-count for multi-file, first extension for single-file tiles.</summary>
    public string TypeTag { get; }

    /// <summary>File-size dims pill text, formatted via <see cref="Format.Bytes"/>; empty for non-file clips.</summary>
    public string SizeTag { get; }

    /// <summary>True for a single .gif file clip whose file exists on disk. Drives the GIF badge.</summary>
    public bool IsGif { get; }

    /// <summary>Pre-decoded animation frames + per-frame delays; <c>null</c> when none
    /// were supplied or for non-GIF tiles.</summary>
    public GifFrames? Gif { get; }

    /// <summary>True when <see cref="Gif"/> has at least one frame to animate; false
    /// for non-GIF tiles and for tiles without decoded frames.</summary>
    public bool HasGifPreview { get; }

    /// <summary>The tile Image's source for GIF-file tiles: the looping frame, or the
    /// first frame until animation ticks start. The setter raises PropertyChanged so
    /// the Image repaints.</summary>
    public System.Windows.Media.ImageSource? CurrentFrame
    {
        get => _currentFrame;
        private set
        {
            // Compares references, so assigning the frame already shown raises no event.
            if (ReferenceEquals(_currentFrame, value)) return;
            _currentFrame = value;
            PropertyChanged?.Invoke(this, CurrentFrameArgs);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Advances this tile's looping GIF by the time elapsed since the last
    /// tick (variable - never assume a fixed interval). No-op for tiles with no
    /// decoded frames.</summary>
    public void AdvanceGif(int elapsedMs)
    {
        var gif = Gif;
        // Zero or negative elapsed time is ignored, so the accumulator never goes down.
        if (gif == null || elapsedMs <= 0) return;
        var frames = gif.Frames;
        var delays = gif.DelaysMs;
        var n = frames.Count;
        // Defensive: a short delay list must not drive an out-of-range
        // frame/delay index. A single frame has nothing to advance either.
        if (n < 2 || delays.Count < n) return;

        _accumulatedMs += elapsedMs;
        // Remembers the starting frame so the event fires only when the frame really changed,
        // including after a catch-up that wraps around the loop.
        var entry = _frameIndex;
        var guard = 0;
        // While loop, not a single advance: a long pause (the app was paused and
        // ticks were skipped) must catch up through several frames in one call.
        // The guard bounds the work - after covering one whole loop's worth of
        // delay, further frames are indistinguishable; snap and stop rather than
        // crawling an arbitrarily large backlog a frame at a time.
        while (_accumulatedMs >= delays[_frameIndex])
        {
            _accumulatedMs -= delays[_frameIndex];
            // Wraps to frame 0 after the last frame. For example, with delays 100, 100, 100, frame
            // 0 and an elapsed time of 250, the loop moves to frame 1 with 150 left, then to frame
            // 2 with 50 left, and then stops.
            _frameIndex = _frameIndex + 1 >= n ? 0 : _frameIndex + 1;
            // The guard stops after n+1 advances and clears the leftover time. With three 100 ms
            // frames and 10000 ms elapsed from frame 0, it lands on frame 1. It also ends the loop
            // when every delay is 0, because the condition would otherwise never fail.
            if (++guard > n) { _accumulatedMs = 0; break; }
        }
        if (_frameIndex == entry) return;
        CurrentFrame = frames[_frameIndex];
    }

    /// <summary>Restarts a tile's GIF at frame 0.</summary>
    public void ResetGif()
    {
        // With no frames there is nothing to reset, and the index and accumulator stay as they
        // are.
        if (!HasGifPreview) return;
        _frameIndex = 0;
        _accumulatedMs = 0;
        // This raises PropertyChanged only if a different frame was showing.
        CurrentFrame = Gif!.Frames[0];
    }

    /// <summary>Tile-convention GIF detection: the item is a one-file clip and that
    /// file is a GIF that exists on disk.</summary>
    public static bool IsGifItem(ClipItem item)
    {
        try
        {
            // Any exception here, for example from the disk check, makes the result false so that
            // building the tile continues.
            if (item.Type != ClipItemType.Files) return false;
            var paths = item.FilePaths;
            // A clip with zero files or several files is never a GIF tile, even if every file is a
            // GIF.
            if (paths is not { Count: 1 }) return false;
            var path = paths[0];
            // Because of the short-circuit, File.Exists runs only for paths that GifPreview.IsGif
            // accepts.
            return ClipBowl.Services.GifPreview.IsGif(path) && System.IO.File.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Extracts an uppercase tag from the file path extension; returns <c>"1 FILE"</c> when no extension is found.</summary>
    private static string FileTypeTag(string? path)
    {
        try
        {
            // Only the last extension counts, so archive.tar.gz gives "GZ". A null path gives
            // null, which falls through to the default.
            var ext = System.IO.Path.GetExtension(path);
            if (!string.IsNullOrEmpty(ext))
            {
                ext = ext.TrimStart('.').ToUpperInvariant();
                // Extensions longer than 8 characters, or a bare trailing dot, fall back to the
                // default tag; for example, ".jpeg" becomes "JPEG".
                if (ext.Length is > 0 and <= 8)
                    return ext;
            }
        }
        catch (Exception)
        {
            // Malformed paths (control chars, etc.) shouldn't crash the tile build.
        }
        // This is also the result for a path without an extension and for a path that throws.
        return "1 FILE";
    }
}
