/*
 * Loads the GIF behind a single-file clip, plays a capped set of decoded preview frames, and lets
 * the user draw pen strokes, boxes, arrows and text over them. The file's header is read first to
 * get the canvas size and frame count, so the preview height can be budgeted before any pixels are
 * decoded. Playback runs off a stopwatch, and a frame advances only when the real time since the
 * last tick covers its delay. Every mark goes into either the whole-clip layer or the layer of the
 * preview frame being shown. One undo log records which layer each change hit, and any action that
 * would abandon typed text first passes through a keep-or-discard prompt. Saving renders the
 * layers at source size on the UI thread, then composes every source frame, burns the marks in and
 * writes a new GIF on a worker thread, and hands the result to storage and the clipboard monitor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using ClipBowl.Models;
using ClipBowl.Services;

using Path = System.IO.Path;

namespace ClipBowl.UI
{
    /// <summary>
    /// Annotates a clip that is a <b>GIF</b>: a pen, box, arrow or text tool drawn over the clip while it
    /// plays or while it's paused. The marks come in two levels: whole-clip marks show on every frame and
    /// burn into every frame on save, while per-frame marks land on the frame that is showing and burn into
    /// just the source frames that frame stands for. <b>Save</b> burns the marks into a new GIF, adds it to
    /// the history and points the clipboard at it. The file the clip had before is left untouched.
    /// </summary>
    public partial class GifEditorWindow : Window
    {
        /// <summary>The ceiling on the preview's height.</summary>
        private const int MaxPreviewHeight = 480;

        /// <summary>Below this the surface gets too small to draw an arrow's head on reliably.</summary>
        private const int MinPreviewHeight = 260;

        /// <summary>
        /// Byte budget for the decoded preview frames; <see cref="ComputePreviewHeight"/> sizes the preview
        /// height down so the frames fit it.
        /// </summary>
        private const long PreviewBudgetBytes = 64L * 1024 * 1024;

        /// <summary>The cap on preview frames handed to the loader.</summary>
        private const int MaxPreviewFrames = 90;

        /// <summary>
        /// Stroke thickness in preview pixels, shared by the pen, the committed box and arrow
        /// strokes and the drag preview shape; RegionPadPreview uses the same value as its padding.
        /// </summary>
        private const double InkWidth = 4;
        /// <summary>Annotation text height, in preview pixels.</summary>
        private const double AnnotationFontSize = 18;
        /// <summary>The biggest source file this editor will decode.</summary>
        private const long MaxSourceBytes = 64L * 1024 * 1024;
        /// <summary>
        /// The biggest source canvas side accepted. GIF logical-screen dimensions are 16-bit, so a broken file
        /// can otherwise request a huge canvas.
        /// </summary>
        private const int MaxSourceSide = 8192;
        /// <summary>The biggest source canvas area accepted for preview and save composition.</summary>
        private const long MaxSourcePixels = 16L * 1000 * 1000;
        /// <summary>
        /// The ceiling on what a burn-in composes: source canvas bytes times the frame count.
        /// </summary>
        private const long MaxSaveBudgetBytes = 10L * 64L * 1024L * 1024L;
        /// <summary>
        /// The ceiling on the total bytes of all per-frame overlays at source size; beyond it the save refuses
        /// up front.
        /// </summary>
        private const long MaxPerFrameOverlayBytes = 128L * 1024 * 1024;
        /// <summary>Preview-pixel padding around a per-frame layer's bounds (the pen width).</summary>
        private const double RegionPadPreview = 4;

        /// <summary>The open height of the frame strip's host.</summary>
        private const double StripHeight = 34;
        /// <summary>Slide-and-fade duration of the strip, both directions.</summary>
        private const int StripAnimMs = 180;
        /// <summary>Depth of the vertical slide layered over the strip's height/opacity animation.</summary>
        private const double StripSlidePx = 8;

        /// <summary>Confirm card fade/scale duration.</summary>
        private const int ConfirmAnimMs = 140;
        /// <summary>How far the confirm card rises while settling in.</summary>
        private const double ConfirmRisePx = 8;
        /// <summary>
        /// The scale the confirm card rests at while hidden and grows from when shown; it matches
        /// the ScaleTransform's starting value in the markup.
        /// </summary>
        private const double ConfirmCardScaleFrom = 0.97;

        /// <summary>
        /// Points in an arrow polyline (tail, tip, barb, tip, barb); sizes the stack buffers and
        /// the preview polyline's point collection.
        /// </summary>
        private const int ArrowPointCount = 5;

        /// <summary>
        /// Used by the edit box, the on-screen text blocks, the height measurement and the
        /// source-size render, so all of them lay out text with the same font metrics.
        /// </summary>
        private static readonly FontFamily AnnotationFont = new("Segoe UI");
        /// <summary>
        /// Button glyph texts for the two playback states; UpdatePlayGlyph chooses between them.
        /// </summary>
        private static readonly string PauseGlyph = '\uE769'.ToString();
        private static readonly string PlayGlyphText = '\uE768'.ToString();
        /// <summary>Half-angle of an arrow head: 28 degrees.</summary>
        private static readonly double ArrowHeadCos = Math.Cos(28 * Math.PI / 180);
        /// <summary>
        /// Paired with ArrowHeadCos to rotate the shaft direction by plus and minus the half-angle
        /// in ComputeArrowPoints.
        /// </summary>
        private static readonly double ArrowHeadSin = Math.Sin(28 * Math.PI / 180);

        /// <summary>
        /// Passed in by the owner: storage takes the saved file into the history, and the monitor
        /// writes the clipboard after any capture it has pending.
        /// </summary>
        private readonly StorageService _storage;
        private readonly SettingsService _settings;
        private readonly ClipboardMonitor _monitor;

        /// <summary>The clip currently loaded, and the GIF behind it.</summary>
        private ClipItem? _item;
        /// <summary>
        /// Path of the loaded GIF; together with the clip's Id it decides whether OpenFor can keep
        /// the current annotations.
        /// </summary>
        private string? _sourcePath;
        /// <summary>The decoded preview frames. Null when the file could not be shown (see <see cref="ShowUnavailable"/>).</summary>
        private GifPreview.GifFrames? _frames;
        /// <summary>Preview size in image pixels — the annotation surface's coordinate space.</summary>
        private int _previewWidth, _previewHeight;
        /// <summary>Source canvas size, read without decoding a frame. What overlays and the save work at.</summary>
        private int _sourceWidth, _sourceHeight;

        /// <summary>
        /// Created stopped; only SyncTimer starts or stops it.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Index of the preview frame on screen; it also keys the per-frame layers and picks the
        /// strip tile that is lit.
        /// </summary>
        private int _frameIndex;
        /// <summary>
        /// Real milliseconds banked toward the current frame's delay; reset to zero whenever a
        /// frame is shown directly.
        /// </summary>
        private int _accumulatedMs;
        /// <summary>
        /// Whether the user wants playback. The timer can still be stopped by deactivation or
        /// minimizing, and SyncTimer combines both.
        /// </summary>
        private bool _playing;
        /// <summary>
        /// Set while code moves the slider, so OnFrameSliderChanged ignores the ValueChanged that
        /// follows instead of treating it as a scrub.
        /// </summary>
        private bool _suppressSlider;
        /// <summary>
        /// Set once OnClosed runs; late timer ticks, animation callbacks, trims and the save's
        /// finally block check it before touching the window.
        /// </summary>
        private bool _closed;

        /// <summary>The clock behind playback. _timer is only a cadence; a frame advances when the real time
        /// since the last tick earns it.</summary>
        private readonly Stopwatch _clock = new();
        /// <summary>
        /// Starts true, so playback can run before the first Activated event arrives.
        /// </summary>
        private bool _active = true;

        /// <summary>
        /// The tool radio buttons' Tag strings are parsed into this enum by name, so a renamed
        /// member would no longer match its button.
        /// </summary>
        private enum GifTool { Pen, Rect, Arrow, Text, TextArrow }

        /// <summary>
        /// The annotation target — <see cref="WholeClip"/> marks every frame; <see cref="PerFrame"/> marks only
        /// the frame being shown.
        /// </summary>
        private enum AnnotationMode { WholeClip, PerFrame }

        /// <summary>
        /// A stroke collection and the text labels that belong together. A layer belongs to one preview frame
        /// or, with index -1, to the whole clip.
        /// </summary>
        private sealed class AnnotationLayer(int frameIndex)
        {
            /// <summary>
            /// This same collection object is handed to an InkCanvas while the layer is active or
            /// underlaid, so pen input edits it in place.
            /// </summary>
            public StrokeCollection Strokes { get; } = [];
            public List<TextAnnotation> Texts { get; } = [];
            /// <summary>
            /// -1 for the whole-clip layer; otherwise the preview frame index, which undo uses to
            /// jump back to that frame.
            /// </summary>
            public int FrameIndex { get; } = frameIndex;
            /// <summary>
            /// An empty layer can still be kept alive while it is active, being typed into, or
            /// referenced by undo.
            /// </summary>
            public bool IsEmpty => Strokes.Count == 0 && Texts.Count == 0;
        }

        /// <summary>A text annotation in preview pixels: its drawn text, where it starts, and its look.</summary>
        private sealed class TextAnnotation
        {
            public string Text { get; set; } = string.Empty;
            /// <summary>
            /// X and Y are the top-left corner of the text. Colour and size are taken from the box
            /// at commit time, so later swatch changes leave committed text alone.
            /// </summary>
            public double X { get; set; }
            public double Y { get; set; }
            public Color Color { get; set; }
            public double FontSize { get; set; }
        }

        /// <summary>
        /// One undoable action. A stroke is only ever added with its layer, so the pair lets undo restore the
        /// right layer even after a mode flip or a frame jump in between. A clear carries everything its layer
        /// dropped; a text entry can hold the ARROW it was attached to, so undoing one edit removes both.
        /// </summary>
        private sealed class UndoEntry(AnnotationLayer layer)
        {
            public AnnotationLayer Layer { get; } = layer;
            /// <summary>
            /// The exact stroke objects this action added, or for a clear, removed; undo matches
            /// them by reference.
            /// </summary>
            public List<Stroke> Strokes { get; } = [];
            public List<TextAnnotation> Texts { get; } = [];
            /// <summary>
            /// True for an entry recorded by Clear: undo puts its strokes and texts back instead of
            /// removing them.
            /// </summary>
            public bool IsClear { get; init; }
        }

        /// <summary>A per-frame overlay at source size: the source frame range it covers and its pixel patch.</summary>
        private sealed class FrameOverlay
        {
            /// <summary>
            /// Source frame indices, Start inclusive and End exclusive; the last preview frame's
            /// End is int.MaxValue, so its patch runs to the end of the clip.
            /// </summary>
            public int Start;
            public int End;
            /// <summary>
            /// X, Y, W and H place the patch on the source canvas in source pixels; Pixels holds
            /// W*H premultiplied BGRA pixels, row by row, with no padding.
            /// </summary>
            public int X;
            public int Y;
            public int W;
            public int H;
            public byte[] Pixels = Array.Empty<byte>();
        }

        /// <summary>
        /// Result passed back from the worker thread: Ok with the written Path, or a Reason. A
        /// Reason of "too large" makes the save flash "Too large".
        /// </summary>
        private sealed class SaveOutcome
        {
            public bool Ok;
            public string? Path;
            public string? Reason;
        }

        /// <summary>
        /// Per-frame GIF metadata read once before composing: the frame's offset on the logical
        /// canvas, its delay in centiseconds and its disposal code.
        /// </summary>
        private struct SourceFrame
        {
            public int Left;
            public int Top;
            public int DelayCs;
            public int Disposal;
        }

        /// <summary>The whole-clip layer, keyed -1, a frame index no per-frame layer can take.</summary>
        private readonly AnnotationLayer _global = new(-1);
        /// <summary>Per-frame marks, keyed by the displayed frame's index.</summary>
        private readonly Dictionary<int, AnnotationLayer> _perFrame = [];
        /// <summary>
        /// Undo history across all layers, newest last. Entries shrink as strokes are erased, and
        /// Clear drops every earlier entry of its layer.
        /// </summary>
        private readonly List<UndoEntry> _undoLog = [];
        /// <summary>
        /// Matches the swatch that the markup checks by default.
        /// </summary>
        private Color _inkColor = Color.FromRgb(0xE5, 0x48, 0x4D);
        /// <summary>
        /// One bindable tile model per preview frame, in index order; _currentTick is the tile
        /// currently lit, or -1 for none.
        /// </summary>
        private List<GifFrameTick> _ticks = [];
        private int _currentTick = -1;
        private AnnotationMode _mode = AnnotationMode.WholeClip;
        private GifTool _tool = GifTool.Pen;

        /// <summary>The layer the edit surface draws into, and the other level shown beneath it.</summary>
        private AnnotationLayer? _activeLayer;
        /// <summary>
        /// Shown read-only through InkUnder and OverlayUnder; null when the other level has nothing
        /// for this frame.
        /// </summary>
        private AnnotationLayer? _underlayLayer;

        /// <summary>
        /// True while a press on the frame strip holds mouse capture; strip moves scrub only while
        /// it is set.
        /// </summary>
        private bool _stripDragging;
        /// <summary>Where the strip is headed; the hide callback reads this instead of the animation's target.</summary>
        private bool _stripShown;
        /// <summary>Set while this code changes <see cref="AnnotationLayer.Strokes"/> itself, so the
        /// <c>StrokesChanged</c> it fires never records undo entries of its own.</summary>
        private bool _suppressStrokeEvents;

        // --- rectangle + arrow drawing (shape preview on the overlay canvas, committed as a Stroke) ---

        private bool _shapeDragging;
        /// <summary>
        /// The press point in surface coordinates; the drag preview and the committed shape both
        /// start from it.
        /// </summary>
        private Point _shapeStart;
        /// <summary>
        /// The last pointer position drawn. It starts as NaN so the first update never matches it
        /// and always draws.
        /// </summary>
        private Point _shapeLast = new(double.NaN, double.NaN);
        private Shape? _previewShape;

        // --- text annotation typing ---

        private TextBox? _editBox;
        /// <summary>
        /// Top-left corner where the committed text will be drawn, in preview pixels.
        /// </summary>
        private Point _editAnchor;
        /// <summary>The undo entry of the arrow this text was attached to; null for a bare text stamp.</summary>
        private UndoEntry? _pendingArrowEntry;
        /// <summary>The layer that will own the committed text, recorded when typing begins.</summary>
        private AnnotationLayer? _editLayer;
        /// <summary>Set while <see cref="CommitEditBox"/> is running, so the lost-focus that detaching the
        /// box causes does not re-enter it.</summary>
        private bool _committingEditBox;

        // --- the in-editor confirm prompt for pending text ---

        private bool _confirmOpen;
        /// <summary>
        /// The action the prompt is holding back; it runs after Keep or Discard and is dropped on
        /// Escape or when the clip changes.
        /// </summary>
        private Action? _pendingAction;

        // --- save ---

        private bool _saving;
        /// <summary>
        /// Puts the Save button's label back to "Save" 1.2 seconds after a status flash.
        /// </summary>
        private readonly DispatcherTimer _flashTimer;
        /// <summary>
        /// Created on first use; each decode restarts it, so several decodes in a row lead to a
        /// single trim.
        /// </summary>
        private DispatcherTimer? _trimTimer;

        /// <summary>
        /// Binds the surface to the whole-clip layer before any clip is loaded, so ActiveLayer and
        /// the toolbar code always have a layer to read.
        /// </summary>
        public GifEditorWindow(StorageService storage, SettingsService settings, ClipboardMonitor monitor)
        {
            _storage = storage;
            _settings = settings;
            _monitor = monitor;

            InitializeComponent();

            // Must follow InitializeComponent because it binds Ink and rebuilds the Overlay
            // canvas; it subscribes to the global layer's StrokesChanged.
            SetActiveLayer(_global);
            UpdateModeChrome();

            // Render priority keeps ticks in step with drawing. The 33ms interval only sets how
            // often the code checks; the delay accounting in OnPlaybackTick decides when a frame
            // changes.
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += OnPlaybackTick;

            // Created stopped; Flash starts it.
            _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            _flashTimer.Tick += OnFlashTick;

            ApplyDrawingAttributes();
            ApplyEditingModeForTool();
            UpdateToolbarState();
        }

        /// <summary>
        /// Show the GIF behind a clip. The window can be reopened for a different clip while it is still up,
        /// so everything from the previous one is reset first. A non-GIF clip degrades to "not available".
        /// </summary>
        public void OpenFor(ClipItem item)
        {
            try
            {
                // A clip that isn't a single existing GIF empties the editor, so the previous
                // clip's marks are not left on screen.
                string? path = GifPathOf(item);
                if (path == null)
                {
                    ShowUnavailable();
                    return;
                }

                // Both Id and path must match (the path case-insensitively), and frames must
                // already be loaded, so a clip whose earlier load failed is always tried again.
                if (_frames != null
                    && _item != null
                    && string.Equals(_item.Id, item.Id, StringComparison.Ordinal)
                    && string.Equals(_sourcePath, path, StringComparison.OrdinalIgnoreCase))
                {
                    // Same clip: keep every annotation.
                    _item = item;
                    return;
                }

                LoadClip(item, path);
            }
            catch (Exception ex)
            {
                // Any failure while loading falls back to the unavailable state, which also clears
                // whatever was loaded before.
                Log.Error("GifEditorWindow.OpenFor failed", ex);
                ShowUnavailable();
            }
        }

        /// <summary>
        /// The one file a GIF clip is: a single-file Files clip whose path is an existing GIF. A multi-file clip
        /// is not annotatable here.
        /// </summary>
        private static string? GifPathOf(ClipItem? item)
        {
            try
            {
                // Only Files clips with exactly one path qualify; zero paths or several give null.
                if (item == null || item.Type != ClipItemType.Files) return null;
                List<string>? paths = item.FilePaths;
                if (paths == null || paths.Count != 1) return null;
                string path = paths[0];
                // Both the GIF check and the existence check must pass; an exception such as a
                // malformed path also gives null.
                return GifPreview.IsGif(path) && File.Exists(path) ? path : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Replace everything from the previous clip: the decoded frames and every annotation with its undo
        /// history.
        /// </summary>
        private void LoadClip(ClipItem item, string path)
        {
            // Teardown order: the prompt and the edit box go first, so no held action or text
            // commit can run against the old layers, then the shape drag and playback, then the
            // layers themselves.
            AbandonConfirm();
            CancelEditBox();
            CancelShapeDrag();
            StopPlayback();
            ResetAnnotations();

            // Size WITHOUT decoding, so the preview height can be budgeted before the decoder allocates.
            if (!TryReadSourceSize(path, out int width, out int height, out int count))
            {
                Log.Warn($"GifEditorWindow: '{path}' has no usable canvas size.");
                ShowUnavailable();
                return;
            }

            // Only the height is requested; the preview width is whatever the loader produces and
            // is read from the first frame below.
            GifPreview.GifFrames? frames = GifPreview.Load(path, ComputePreviewHeight(width, height, count), MaxPreviewFrames);
            // Scheduled before the result is checked, so a failed decode is trimmed as well.
            ScheduleDecodeTrim();
            if (frames == null || frames.Frames.Count == 0)
            {
                Log.Warn($"GifEditorWindow: '{path}' could not be decoded for preview.");
                ShowUnavailable();
                return;
            }

            _item = item;
            _sourcePath = path;
            _frames = frames;
            // The preview size comes from the first decoded frame, not from the requested height,
            // and becomes the surface size and every mark's coordinate space. The source size
            // saved next comes from the header and is what the save composes at.
            _previewWidth = frames.Frames[0].PixelWidth;
            _previewHeight = frames.Frames[0].PixelHeight;
            (_sourceWidth, _sourceHeight) = (width, height);

            EditorSurface.Width = _previewWidth;
            EditorSurface.Height = _previewHeight;
            UnavailableText.Visibility = Visibility.Collapsed;
            CanvasViewbox.Visibility = Visibility.Visible;
            TransportBar.Visibility = Visibility.Visible;
            ToolbarRoot.IsEnabled = true;

            int frameCount = frames.Frames.Count;
            // A new clip always starts in whole-clip mode with the strip snapped shut, whatever
            // state the previous clip left.
            _mode = AnnotationMode.WholeClip;
            ModeWholeChip.IsChecked = true;
            UpdateModeChrome();
            AnimateStrip(show: false, animate: false);
            BuildFrameStrip(frameCount);

            // Bounds and value are set silently so the reset isn't taken for a scrub, which would
            // pause playback.
            _suppressSlider = true;
            try
            {
                FrameSlider.Maximum = Math.Max(0, frameCount - 1);
                FrameSlider.Value = 0;
            }
            finally
            {
                _suppressSlider = false;
            }
            // A single-frame GIF leaves the slider and play button disabled and _playing false, so
            // the timer never starts.
            FrameSlider.IsEnabled = frameCount > 1;
            PlayButton.IsEnabled = frameCount > 1;

            _frameIndex = 0;
            _accumulatedMs = 0;
            FrameImage.Source = frames.Frames[0];
            // Binds the whole-clip layer, with frame 0's per-frame layer beneath it if one exists.
            SyncLayersForFrame();
            UpdateReadout();
            _playing = frameCount > 1;
            UpdatePlayGlyph();
            SyncTimer();
            UpdateToolbarState();

            Log.Info($"GifEditorWindow: '{Path.GetFileName(path)}' — preview {_previewWidth}x{_previewHeight} " +
                     $"x{frameCount} frames, source {width}x{height}.");
        }

        /// <summary>
        /// The annotation layers emptied back to the state a newly opened window expects, with their undo
        /// history and visuals. It leaves the saving flag out: a save can be in flight for the clip being replaced.
        /// </summary>
        private void ResetAnnotations()
        {
            CancelEditBox();
            // Unhooking first means clearing the global strokes below records nothing. Nulling
            // _activeLayer makes the final SetActiveLayer(_global) subscribe again instead of
            // returning early on the same reference.
            if (_activeLayer != null)
            {
                _activeLayer.Strokes.StrokesChanged -= OnStrokesChanged;
                _activeLayer = null;
            }
            _global.Strokes.Clear();
            _global.Texts.Clear();
            // Per-frame layers are dropped wholesale; the whole-clip layer is the same readonly
            // object, so it is emptied in place.
            _perFrame.Clear();
            _undoLog.Clear();
            // Clearing both canvases also removes any preview shape, so that reference is cleared
            // to match.
            Overlay.Children.Clear();
            OverlayUnder.Children.Clear();
            _previewShape = null;
            _underlayLayer = null;
            // A fresh empty collection detaches the lower InkCanvas from whichever layer it was
            // showing.
            InkUnder.Strokes = [];
            SetActiveLayer(_global);
        }

        /// <summary>The "not available" state: nothing loaded, the canvas and transport hidden.</summary>
        private void ShowUnavailable()
        {
            AbandonConfirm();
            CancelEditBox();
            CancelShapeDrag();
            StopPlayback();
            ResetAnnotations();
            _item = null;
            _sourcePath = null;
            _frames = null;
            // With zero sizes and a null source, SaveAsync returns before doing any work.
            _previewWidth = _previewHeight = 0;
            _sourceWidth = _sourceHeight = 0;
            FrameImage.Source = null;
            CanvasViewbox.Visibility = Visibility.Collapsed;
            TransportBar.Visibility = Visibility.Collapsed;
            UnavailableText.Visibility = Visibility.Visible;
            // Disabling the toolbar greys out the tools, modes and buttons together;
            // UpdateToolbarState below also sees _frames as null.
            ToolbarRoot.IsEnabled = false;
            _mode = AnnotationMode.WholeClip;
            ModeWholeChip.IsChecked = true;
            UpdateModeChrome();
            AnimateStrip(show: false, animate: false);
            BuildFrameStrip(0);
            UpdateToolbarState();
        }

        /// <summary>Reads the GIF's canvas size and frame count without decoding pixels, within the size limits.</summary>
        private static bool TryReadSourceSize(string path, out int width, out int height, out int frameCount)
        {
            width = 0;
            height = 0;
            frameCount = 0;
            try
            {
                var info = new FileInfo(path);
                // A missing, empty or over-64MB file is rejected before anything is read into
                // memory.
                if (!info.Exists || info.Length <= 0 || info.Length > MaxSourceBytes)
                    return false;

                // The file is copied into memory first, so the decoder never holds the file itself
                // open.
                using var stream = new MemoryStream(File.ReadAllBytes(path), writable: false);
                var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
                frameCount = decoder.Frames.Count;
                if (frameCount == 0)
                    return false;

                BitmapMetadata? metadata = TryGetMetadata(decoder);
                // The logical-screen size from the GIF header is preferred; when a value is absent
                // or not positive, the first frame's pixel size is used instead.
                width = ReadInt(metadata, "/logscrdesc/Width", 0);
                height = ReadInt(metadata, "/logscrdesc/Height", 0);
                if (width <= 0) width = decoder.Frames[0].PixelWidth;
                if (height <= 0) height = decoder.Frames[0].PixelHeight;
            }
            catch (Exception ex)
            {
                Log.Warn($"GifEditorWindow: source size of '{path}' unreadable: {ex.Message}");
                return false;
            }

            // Both sides must be positive and at most 8192, and the area at most 16 million
            // pixels. For example 5000x4000 passes the side check, but at 20 million pixels it
            // fails.
            return width > 0 && height > 0
                && width <= MaxSourceSide && height <= MaxSourceSide
                && (long)width * height <= MaxSourcePixels;
        }

        /// <summary>
        /// The annotation layer the edit surface is bound to — what drawing, undo, clear and save act on.
        /// </summary>
        private AnnotationLayer ActiveLayer => _activeLayer ?? _global;

        /// <summary>
        /// Binds the edit surface to the layer the current mode and frame call for, and shows the other level
        /// beneath it.
        /// </summary>
        private void SyncLayersForFrame()
        {
            try
            {
                AnnotationLayer active;
                AnnotationLayer? under;
                // Per-frame mode edits this frame's layer, creating it if needed, with the
                // whole-clip marks beneath. Whole-clip mode edits the global layer and shows this
                // frame's own marks beneath only if that layer already exists; it never creates
                // one.
                if (_mode == AnnotationMode.PerFrame)
                {
                    active = EnsurePerFrameLayer(_frameIndex);
                    under = _global;
                }
                else
                {
                    active = _global;
                    under = _perFrame.TryGetValue(_frameIndex, out AnnotationLayer? layer) ? layer : null;
                }

                // On a mode switch, the layer about to become active may still be the underlay.
                // Dropping the underlay first keeps one collection from being bound to both
                // InkCanvases and its texts from being drawn on both canvases.
                if (ReferenceEquals(_underlayLayer, active))
                    SetUnderlayLayer(null);
                SetActiveLayer(active);
                SetUnderlayLayer(under);
                // Pruning runs after the rebind, so an empty layer that was just left can now be
                // dropped because it is no longer active.
                PruneEmptyPerFrameLayers();
            }
            catch (Exception) { }
        }

        private void SetActiveLayer(AnnotationLayer layer)
        {
            // Rebinding the same layer does nothing, which also keeps StrokesChanged from being
            // subscribed twice.
            if (ReferenceEquals(_activeLayer, layer))
                return;
            try
            {
                // Only the active layer is subscribed, so pen strokes are always credited to the
                // layer Ink is showing.
                if (_activeLayer != null)
                    _activeLayer.Strokes.StrokesChanged -= OnStrokesChanged;
                _activeLayer = layer;
                _activeLayer.Strokes.StrokesChanged += OnStrokesChanged;
                // Ink gets the layer's own collection, so pen strokes land in the layer directly.
                Ink.Strokes = _activeLayer.Strokes;
                RebuildTextVisuals(Overlay, _activeLayer);
            }
            catch (Exception) { }
        }

        private void SetUnderlayLayer(AnnotationLayer? layer)
        {
            if (ReferenceEquals(_underlayLayer, layer))
                return;
            try
            {
                _underlayLayer = layer;
                // With no underlay, an empty collection is bound so the lower InkCanvas shows
                // nothing, and the lower canvas only has its text blocks removed.
                InkUnder.Strokes = layer?.Strokes ?? [];
                RebuildTextVisuals(OverlayUnder, layer);
            }
            catch (Exception) { }
        }

        private AnnotationLayer EnsurePerFrameLayer(int index)
        {
            // Returns the existing layer or registers a new empty one right away, so a first pen
            // stroke lands in a layer the dictionary already holds.
            if (_perFrame.TryGetValue(index, out AnnotationLayer? layer))
                return layer;
            layer = new AnnotationLayer(index);
            _perFrame[index] = layer;
            return layer;
        }

        /// <summary>Drops empty per-frame layers that are not in use and that no undo entry points at.</summary>
        private void PruneEmptyPerFrameLayers()
        {
            if (_perFrame.Count == 0)
                return;

            List<int>? stale = null;
            HashSet<AnnotationLayer>? referenced = null;
            foreach (KeyValuePair<int, AnnotationLayer> pair in _perFrame)
            {
                // A layer is kept if it has marks, is bound to the surface, or is about to receive
                // typed text.
                if (!pair.Value.IsEmpty
                    || ReferenceEquals(pair.Value, _activeLayer)
                    || ReferenceEquals(pair.Value, _editLayer))
                    continue;

                // The set of layers that undo entries point at is built only when the first
                // removal candidate appears, and is reused for the rest of the loop.
                if (referenced == null)
                {
                    referenced = [];
                    foreach (UndoEntry entry in _undoLog)
                        if (entry.Layer != null)
                            referenced.Add(entry.Layer);
                }
                if (!referenced.Contains(pair.Value))
                    (stale ??= []).Add(pair.Key);
            }

            if (stale == null)
                return;
            // Removal happens after the loop because the dictionary can't be changed while it is
            // being enumerated.
            foreach (int key in stale)
                _perFrame.Remove(key);
        }

        private void RefreshLayerVisuals(AnnotationLayer? layer)
        {
            if (layer == null)
                return;
            // Only the two bound canvases show texts. A layer that is neither active nor underlaid
            // has nothing to refresh; its texts are drawn when it is next bound.
            if (ReferenceEquals(layer, _activeLayer))
            {
                RebuildTextVisuals(Overlay, layer);
                return;
            }
            if (ReferenceEquals(layer, _underlayLayer))
                RebuildTextVisuals(OverlayUnder, layer);
        }

        protected override void OnActivated(EventArgs e)
        {
            // Losing activation stops the timer but leaves _playing set, so reactivating the
            // window resumes playback.
            _active = true;
            SyncTimer();
            base.OnActivated(e);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            _active = false;
            SyncTimer();
            base.OnDeactivated(e);
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Minimizing stops the timer the same way, and restoring starts it again if playback
            // was on.
            SyncTimer();
            base.OnStateChanged(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set first, so a timer tick, strip animation callback or save that finishes after
            // this point leaves the window alone.
            _closed = true;
            try
            {
                _timer.Stop();
                // Both timers lose their handlers, so neither can call into the closed window.
                _timer.Tick -= OnPlaybackTick;
                _clock.Stop();
                _flashTimer.Stop();
                _flashTimer.Tick -= OnFlashTick;
                // A pending confirm or edit box dies with the window.
                _confirmOpen = false;
                _pendingAction = null;
                HideConfirmNow();
                // The handler is taken off the active layer's collection, so later changes to it
                // no longer reach this window.
                if (_activeLayer != null)
                {
                    _activeLayer.Strokes.StrokesChanged -= OnStrokesChanged;
                    _activeLayer = null;
                }
                FrameImage.Source = null;
                // Dropping the frame references and trimming on a worker thread lets the decoded
                // preview memory be released.
                _frames = null;
                _trimTimer?.Stop();
                if (_trimTimer != null) _trimTimer.Tick -= OnTrimTick;
                _trimTimer = null;
                Task.Run(ImageMemory.TrimDecodeGarbage);
            }
            catch (Exception) { }
            // Runs even if a cleanup step threw, because the catch above swallows the exception.
            base.OnClosed(e);
        }

        /// <summary>
        /// The preview height that keeps the decoded frames within <see cref="PreviewBudgetBytes"/>, clamped
        /// between <see cref="MinPreviewHeight"/> and <see cref="MaxPreviewHeight"/>.
        /// </summary>
        private static int ComputePreviewHeight(int sourceWidth, int sourceHeight, int sourceFrames)
        {
            try
            {
                if (sourceWidth <= 0 || sourceHeight <= 0)
                    return MaxPreviewHeight;
                // The frame count is capped at MaxPreviewFrames, which is all the loader will
                // produce, and floored at 1 so the division below never divides by zero.
                int frames = Math.Clamp(Math.Min(sourceFrames, MaxPreviewFrames), 1, MaxPreviewFrames);
                double aspect = (double)sourceWidth / sourceHeight;
                // At height h a frame costs 4 * aspect * h * h bytes, so h = sqrt(budget / (4 *
                // frames * aspect)); the aspect is floored at 0.01 so a very tall source can't
                // shrink the divisor. For example 1920x1080 with 90 frames: 64MiB / (4 * 90 *
                // 1.778) is about 104858, whose root rounds to 324, inside the clamp.
                double height = Math.Sqrt(PreviewBudgetBytes / (4.0 * frames * Math.Max(0.01, aspect)));
                return (int)Math.Round(Math.Clamp(height, MinPreviewHeight, MaxPreviewHeight));
            }
            catch (Exception)
            {
                // On failure the smallest allowed height is used, the cheapest choice for memory.
                return MinPreviewHeight;
            }
        }

        /// <summary>Trims the decoder's leftover memory shortly after a decode, or right away once closed.</summary>
        private void ScheduleDecodeTrim()
        {
            // OnClosed has already discarded the timer, so after close the trim runs straight away
            // on a worker thread.
            if (_closed)
            {
                Task.Run(ImageMemory.TrimDecodeGarbage);
                return;
            }
            if (_trimTimer == null)
            {
                _trimTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(700),
                };
                _trimTimer.Tick += OnTrimTick;
            }
            // Stopping and starting again restarts the 700ms countdown, so a burst of decodes
            // leads to one trim after the last one.
            _trimTimer.Stop();
            _trimTimer.Start();
        }

        private void OnTrimTick(object? sender, EventArgs e)
        {
            // Fires once: the timer stops itself and the trim runs off the UI thread.
            _trimTimer?.Stop();
            Task.Run(ImageMemory.TrimDecodeGarbage);
        }

        /// <summary>Runs the playback timer only while playing, open, active and not minimized.</summary>
        private void SyncTimer()
        {
            try
            {
                // All conditions must hold: playing, not closed, active, not minimized, and more
                // than one frame loaded.
                bool shouldRun = _playing && !_closed && _active
                    && WindowState != WindowState.Minimized
                    && _frames?.Frames is { Count: > 1 };
                if (shouldRun)
                {
                    if (_timer.IsEnabled)
                        return;
                    // The stopwatch restarts only when the timer actually starts, so time spent
                    // paused, inactive or minimized never counts toward the current frame's delay.
                    _clock.Restart();
                    _timer.Start();
                }
                else if (_timer.IsEnabled)
                {
                    _timer.Stop();
                    _clock.Stop();
                }
            }
            catch (Exception) { }
        }

        private void StopPlayback()
        {
            _playing = false;
            SyncTimer();
            UpdatePlayGlyph();
        }

        private void OnPlaybackTick(object? sender, EventArgs e)
        {
            try
            {
                if (_closed || _frames == null)
                {
                    _timer.Stop();
                    return;
                }

                IReadOnlyList<BitmapSource> frames = _frames.Frames;
                IReadOnlyList<int> delays = _frames.DelaysMs;
                int count = frames.Count;
                // DelaysMs is indexed by _frameIndex below, so it must cover every frame;
                // otherwise playback stops instead of reading past its end.
                if (count < 2 || delays.Count < count)
                {
                    _timer.Stop();
                    return;
                }

                // Real time since the last tick, capped to int. A tick that arrives before a whole
                // millisecond has passed returns without restarting the stopwatch, so that time
                // isn't lost.
                int elapsed = (int)Math.Min(int.MaxValue, _clock.ElapsedMilliseconds);
                if (elapsed <= 0)
                    return;
                // Restarting here means each tick banks only the time since the previous one.
                _clock.Restart();
                _accumulatedMs += elapsed;

                int previous = _frameIndex;
                int steps = 0;
                // Advance while the banked time covers the current frame's delay, wrapping to 0
                // after the last frame. For example with 100ms delays, 30ms banked and 250ms
                // elapsed: 280ms is banked, two frames pass, and 80ms stays banked.
                while (_accumulatedMs >= delays[_frameIndex])
                {
                    _accumulatedMs -= delays[_frameIndex];
                    _frameIndex = _frameIndex + 1 >= count ? 0 : _frameIndex + 1;
                    // If one tick would skip more than a full loop, as after a long stall or with
                    // delays of zero, the banked time is dropped and advancing stops at the
                    // current frame.
                    if (++steps > count)
                    {
                        _accumulatedMs = 0;
                        break;
                    }
                }
                // No frame change means no redraw or rebind work this tick.
                if (_frameIndex == previous)
                    return;

                FrameImage.Source = frames[_frameIndex];
                SyncLayersForFrame();
                UpdateReadout();
                // In per-frame mode the active layer changes with the frame, so Clear's enabled
                // state is refreshed on every frame change.
                if (_mode == AnnotationMode.PerFrame)
                    UpdateToolbarState();
            }
            catch (Exception)
            {
                _timer.Stop();
            }
        }

        private void OnPlayPauseClick(object sender, RoutedEventArgs e)
        {
            // Does nothing for a single frame or no clip. Otherwise the toggle goes through the
            // text guard, so pending text is dealt with before playback moves on.
            if (_frames?.Frames is not { Count: > 1 })
                return;
            RunWithTextGuard(TogglePlayback);
        }

        private void TogglePlayback()
        {
            // Checked again because the guard can run this later, from the confirm prompt.
            if (_frames?.Frames is not { Count: > 1 })
                return;
            _playing = !_playing;
            UpdatePlayGlyph();
            SyncTimer();
        }

        private void OnFrameSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_suppressSlider || _frames == null)
                    return;
                // The slider snaps to whole ticks; rounding guards against a fractional value.
                int target = (int)Math.Round(e.NewValue);
                // If the scrub will be held back or dropped, the thumb goes back to the shown
                // frame at once. A held scrub that runs later moves the thumb itself, and if a
                // prompt is already open the move is simply dropped.
                if (_confirmOpen || HasPendingText)
                    SetSliderSilently(_frameIndex);
                RunWithTextGuard(() => ScrubToFrame(target));
            }
            catch (Exception) { }
        }

        /// <summary>Pause, then show one frame. The pause comes first so the loop can't advance past it.</summary>
        private void ScrubToFrame(int index)
        {
            if (_frames == null)
                return;
            PausePlayback();
            ShowFrame(index);
        }

        /// <summary>
        /// Move <see cref="FrameSlider"/>'s value WITHOUT tripping its own ValueChanged — a programmatic set
        /// otherwise looks exactly like a drag.
        /// </summary>
        private void SetSliderSilently(double value)
        {
            _suppressSlider = true;
            try
            {
                FrameSlider.Value = value;
            }
            finally
            {
                _suppressSlider = false;
            }
        }

        /// <summary>
        /// Shows the frame without touching playback; callers that scrub pause first.
        /// </summary>
        private void ShowFrame(int index)
        {
            if (_frames == null)
                return;
            IReadOnlyList<BitmapSource> frames = _frames.Frames;
            if (frames.Count == 0)
                return;
            // Out-of-range indices are clamped to the first or last frame, and the banked time is
            // dropped so the next tick starts fresh on this frame.
            _frameIndex = Math.Clamp(index, 0, frames.Count - 1);
            _accumulatedMs = 0;
            FrameImage.Source = frames[_frameIndex];
            SyncLayersForFrame();
            UpdateReadout();
            UpdateToolbarState();
        }

        /// <summary>
        /// Stop the loop, e.g. because the user grabbed the slider. Silencing the timer here means the next
        /// shown frame can never be overtaken by one that was already committed to firing.
        /// </summary>
        private void PausePlayback()
        {
            if (!_playing) return;
            _playing = false;
            UpdatePlayGlyph();
            SyncTimer();
        }

        private void UpdateReadout()
        {
            int count = _frames?.Frames.Count ?? 0;
            // With nothing loaded, the readout shows dashes and the slider is left as it is.
            if (count == 0)
            {
                FrameReadout.Text = "— / —";
                return;
            }

            // Keeps the slider and strip in step with _frameIndex during playback. The silent set
            // keeps the slider's handler from pausing playback on every tick.
            SetSliderSilently(_frameIndex);
            FrameReadout.Text = $"{_frameIndex + 1} / {count}";
            SyncStripCurrent();
        }

        private void UpdatePlayGlyph()
        {
            // Glyph and tooltip name the action a click will take: pause while playing, play while
            // paused.
            PlayGlyph.Text = _playing ? PauseGlyph : PlayGlyphText;
            PlayButton.ToolTip = _playing ? "Pause (Space)" : "Play (Space)";
        }

        // --- annotation mode -------------------------------------------------------------

        private void OnModeChecked(object sender, RoutedEventArgs e)
        {
            // Both Checked and Click arrive here; SetMode ignores a mode that is already current,
            // so the second call does nothing.
            if (sender is RadioButton chip
                && chip.Tag is string tag
                && Enum.TryParse(tag, out AnnotationMode mode))
            {
                SetMode(mode);
            }
        }

        private void SetMode(AnnotationMode mode)
        {
            // FrameStripHost is still null while InitializeComponent is building the tree and the
            // default-checked chip raises Checked; those early calls are ignored.
            if (FrameStripHost == null)
                return;
            if (_mode == mode)
                return;
            // With a prompt open or text pending, the chips snap back to the current mode because
            // the switch may be held back or dropped; ApplyMode sets them again if it does run.
            if (_confirmOpen || HasPendingText)
                SyncModeChips();
            RunWithTextGuard(() => ApplyMode(mode));
        }

        private void ApplyMode(AnnotationMode mode)
        {
            if (FrameStripHost == null)
                return;
            // Checked again because the guarded call can come later, after the prompt is answered.
            if (_mode == mode)
                return;
            try
            {
                // A half-drawn box or arrow is dropped before the target layer changes, so it
                // can't be committed into the wrong layer.
                CancelShapeDrag();
                _mode = mode;
                SyncModeChips();
                // Entering per-frame mode pauses, so the frame being marked stays on screen; going
                // back to whole-clip mode does not resume playback.
                if (mode == AnnotationMode.PerFrame)
                    PausePlayback();
                SyncLayersForFrame();
                UpdateModeChrome();
                AnimateStrip(mode == AnnotationMode.PerFrame, animate: true);
                UpdateToolbarState();
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.ApplyMode failed", ex);
            }
        }

        private void SyncModeChips()
        {
            try
            {
                if (_mode == AnnotationMode.PerFrame)
                    ModeFrameChip.IsChecked = true;
                else
                    ModeWholeChip.IsChecked = true;
            }
            catch (Exception) { }
        }

        private void UpdateModeChrome()
        {
            try
            {
                bool perFrame = _mode == AnnotationMode.PerFrame;
                ModeHint.Text = perFrame
                    ? "Marks land on this frame only — on save they cover the source frames it stands for."
                    : "Marks apply to the whole clip — every frame gets them when you save.";
                ClearButton.ToolTip = perFrame ? "Clear marks on this frame" : "Clear marks";
            }
            catch (Exception) { }
        }

        // --- frame strip -----------------------------------------------------------------

        /// <summary>Rebuild the strip: one tile per preview frame, the displayed one highlighted.</summary>
        private void BuildFrameStrip(int count)
        {
            try
            {
                // A fresh list of tiles replaces the old one, so the lit index goes back to -1 and
                // SyncStripCurrent then lights the current frame.
                var ticks = new List<GifFrameTick>(Math.Max(0, count));
                for (int i = 0; i < count; i++)
                    ticks.Add(new GifFrameTick());
                _ticks = ticks;
                _currentTick = -1;
                // With no frames the strip's ItemsSource is cleared rather than given an empty
                // list.
                FrameStripTrack.ItemsSource = count > 0 ? ticks : null;
                SyncStripCurrent();
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.BuildFrameStrip failed", ex);
                _ticks = [];
                _currentTick = -1;
            }
        }

        /// <summary>
        /// Light exactly one tile: <see cref="GifFrameTick.IsCurrent"/> is what every tile's trigger binds.
        /// </summary>
        private void SyncStripCurrent()
        {
            if (_ticks.Count == 0)
                return;
            // Clamped to the tile range. Returning when the right tile is already lit keeps
            // playback ticks from rewriting the same flags.
            int index = Math.Clamp(_frameIndex, 0, _ticks.Count - 1);
            if (_currentTick == index)
                return;
            // Only the previously lit tile is switched off, rather than walking every tile.
            if (_currentTick >= 0 && _currentTick < _ticks.Count)
                _ticks[_currentTick].IsCurrent = false;
            _ticks[index].IsCurrent = true;
            _currentTick = index;
        }

        /// <summary>Dot every tile whose frame carries per-frame marks.</summary>
        private void SyncStripMarks()
        {
            if (_ticks.Count == 0)
                return;
            // Runs over every tile on each toolbar refresh. A tile gets a dot only when its frame
            // has a non-empty per-frame layer, so emptied or pruned layers lose their dot.
            for (int tile = 0; tile < _ticks.Count; tile++)
                _ticks[tile].HasMarks = _perFrame.TryGetValue(tile, out AnnotationLayer? layer) && !layer.IsEmpty;
        }

        /// <summary>Slide-and-fade the frame strip open or closed, or snap it when not animating.</summary>
        private void AnimateStrip(bool show, bool animate)
        {
            if (FrameStripHost == null)
                return;
            try
            {
                // Recorded before anything else, so a hide animation that completes after a later
                // show can tell it has been overtaken.
                _stripShown = show;
                if (!animate)
                {
                    // Passing null removes any running animation; otherwise the value it holds
                    // would override the plain values set next.
                    FrameStripHost.BeginAnimation(HeightProperty, null);
                    FrameStripContent.BeginAnimation(OpacityProperty, null);
                    FrameStripSlide.BeginAnimation(TranslateTransform.YProperty, null);
                    FrameStripHost.Height = show ? StripHeight : 0;
                    FrameStripContent.Opacity = show ? 1 : 0;
                    FrameStripSlide.Y = show ? 0 : StripSlidePx;
                    FrameStripHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }

                TimeSpan duration = TimeSpan.FromMilliseconds(StripAnimMs);
                var ease = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn };
                // Made visible before a show animates so the opening can be seen; a hide collapses
                // only once its height animation completes.
                if (show)
                    FrameStripHost.Visibility = Visibility.Visible;

                var height = new DoubleAnimation(show ? StripHeight : 0, duration) { EasingFunction = ease };
                if (!show)
                {
                    height.Completed += (_, _) =>
                    {
                        // If the strip was reopened, or the window closed, while it was shrinking,
                        // this late completion must not collapse it.
                        if (_stripShown || _closed)
                            return;
                        FrameStripHost.Visibility = Visibility.Collapsed;
                    };
                }

                FrameStripHost.BeginAnimation(HeightProperty, height);
                FrameStripContent.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(show ? 1 : 0, duration) { EasingFunction = ease });
                FrameStripSlide.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(show ? 0 : StripSlidePx, duration) { EasingFunction = ease });
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.AnimateStrip failed", ex);
            }
        }

        #region Frame-strip drag scrub

        /// <summary>A press on the strip scrubs straight to the tile under it and captures the mouse for a drag.</summary>
        private void OnStripMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_frames == null || _ticks.Count == 0)
                    return;
                // While the prompt is open, presses on the strip are ignored and no drag starts.
                if (_confirmOpen)
                    return;
                _stripDragging = true;
                // Capture on the content grid keeps move and up events coming when the pointer
                // leaves the strip mid-drag.
                FrameStripContent.CaptureMouse();
                // Positions are taken relative to the track, the element whose width the tiles
                // share.
                ScrubFromStrip(e.GetPosition(FrameStripTrack));
                e.Handled = true;
            }
            catch (Exception) { }
        }

        /// <summary>A drag scrubs while the button is still down.</summary>
        private void OnStripMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!_stripDragging)
                    return;
                // If the button was released without an up event reaching the strip, the drag ends
                // here.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    EndStripDrag();
                    return;
                }
                ScrubFromStrip(e.GetPosition(FrameStripTrack));
            }
            catch (Exception) { }
        }

        private void OnStripMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_stripDragging)
                return;

            EndStripDrag();
            e.Handled = true;
        }

        private void OnStripLostCapture(object sender, MouseEventArgs e)
        {
            // Capture taken away by anything else ends the drag; there is nothing left to release.
            _stripDragging = false;
        }

        private void EndStripDrag()
        {
            _stripDragging = false;
            try
            {
                if (FrameStripContent.IsMouseCaptured)
                    FrameStripContent.ReleaseMouseCapture();
            }
            catch (Exception) { }
        }

        /// <summary>Maps a strip position to its tile (the tiles share the track's width evenly) and shows that frame.</summary>
        private void ScrubFromStrip(Point position)
        {
            int count = _ticks.Count;
            if (count == 0)
                return;
            double trackWidth = FrameStripTrack.ActualWidth;
            // Before layout the track width is zero; returning then avoids dividing by it.
            if (trackWidth <= 0)
                return;
            // The tile is x / width * count, truncated and clamped. For example x = 130 on a
            // 400-wide track with 10 tiles gives 3.25, which is tile 3.
            int index = Math.Clamp((int)(position.X / trackWidth * count), 0, count - 1);
            // Staying on the same tile does nothing, so a drag within one tile doesn't keep
            // pausing or raising the prompt.
            if (index == _frameIndex)
                return;
            RunWithTextGuard(() => ScrubToFrame(index));
        }

        #endregion

        // --- tools and colours -----------------------------------------------------------

        private void OnSwatchChecked(object sender, RoutedEventArgs e)
        {
            // The swatch's Background is the ink colour. New drawing attributes affect only
            // strokes drawn from now on, since existing strokes carry their own.
            if (sender is RadioButton swatch && swatch.Background is SolidColorBrush brush)
                _inkColor = brush.Color;
            ApplyDrawingAttributes();
            // Text being typed takes the new colour too, and CommitEditBox reads the colour back
            // from the box's foreground.
            if (_editBox != null)
                _editBox.Foreground = FrozenBrush(_inkColor);
        }

        private void OnToolChecked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton chip
                && chip.Tag is string tag
                && Enum.TryParse(tag, out GifTool tool))
            {
                _tool = tool;
            }
            // Changing tool commits any open text without asking; blank text is simply thrown away
            // by the commit.
            CommitEditBox();
            ApplyEditingModeForTool();
        }

        /// <summary>Only the pen inks directly; every other tool draws through the surface's mouse handlers.</summary>
        private void ApplyEditingModeForTool()
        {
            // Ink is still null during InitializeComponent, when the default-checked tool raises
            // Checked.
            if (Ink == null)
                return;
            try
            {
                // With EditingMode None the InkCanvas stops collecting strokes, so presses for
                // boxes, arrows and text reach the surface's preview mouse handlers instead.
                Ink.EditingMode = _tool == GifTool.Pen ? InkCanvasEditingMode.Ink : InkCanvasEditingMode.None;
            }
            catch (Exception) { }
        }

        private void ApplyDrawingAttributes()
        {
            if (Ink == null)
                return;
            try
            {
                // FitToCurve smooths freehand pen strokes; IgnorePressure keeps the width fixed at
                // InkWidth whatever the device reports.
                Ink.DefaultDrawingAttributes = new DrawingAttributes
                {
                    Color = _inkColor,
                    Width = InkWidth,
                    Height = InkWidth,
                    FitToCurve = true,
                    IgnorePressure = true,
                };
            }
            catch (Exception) { }
        }

        // --- undo / clear ----------------------------------------------------------------

        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            UndoLast();
        }

        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // An open edit box is dropped without a prompt; its text was never on any layer.
                CancelEditBox();
                AnnotationLayer layer = ActiveLayer;
                if (layer.IsEmpty)
                    return;

                // The entry keeps references to everything the layer held, so undo puts back the
                // very same objects.
                var entry = new UndoEntry(layer) { IsClear = true };
                entry.Strokes.AddRange(layer.Strokes);
                entry.Texts.AddRange(layer.Texts);

                // Muted so the bulk removal doesn't reach OnStrokesChanged, which would otherwise
                // strip these strokes out of undo entries.
                _suppressStrokeEvents = true;
                try
                {
                    layer.Strokes.Clear();
                }
                finally
                {
                    _suppressStrokeEvents = false;
                }
                // Clear only acts on the active layer, whose text blocks all live on the Overlay
                // canvas, so each is removed from there.
                foreach (TextAnnotation text in entry.Texts)
                    RemoveTextVisual(text);
                layer.Texts.Clear();

                // Earlier entries for this layer are dropped, so after a clear the only way back
                // for it is to undo the clear itself; other layers' entries stay.
                _undoLog.RemoveAll(en => ReferenceEquals(en.Layer, layer));
                _undoLog.Add(entry);
                UpdateToolbarState();
            }
            catch (Exception) { }
        }

        private void UndoLast()
        {
            try
            {
                // Open text is committed first, so it becomes the newest entry, and this undo
                // removes that text.
                CommitEditBox();
                if (_undoLog.Count == 0)
                    return;

                UndoEntry entry = _undoLog[^1];
                _undoLog.RemoveAt(_undoLog.Count - 1);
                AnnotationLayer layer = entry.Layer;

                // Strokes are restored or removed with the handler muted, so undo neither adds
                // entries nor trims existing ones.
                _suppressStrokeEvents = true;
                try
                {
                    if (entry.IsClear)
                    {
                        foreach (Stroke stroke in entry.Strokes)
                            layer.Strokes.Add(stroke);
                    }
                    else
                    {
                        // Strokes no longer in the layer are skipped.
                        foreach (Stroke stroke in entry.Strokes)
                            if (layer.Strokes.Contains(stroke))
                                layer.Strokes.Remove(stroke);
                    }
                }
                finally
                {
                    _suppressStrokeEvents = false;
                }

                if (entry.IsClear)
                {
                    layer.Texts.AddRange(entry.Texts);
                }
                else
                {
                    foreach (TextAnnotation text in entry.Texts)
                        layer.Texts.Remove(text);
                }

                // A per-frame layer can have been pruned while it was empty. Putting it back under
                // its key makes the strip, the save and rebinding see it again.
                if (layer.FrameIndex >= 0 && !layer.IsEmpty)
                    _perFrame[layer.FrameIndex] = layer;
                // Undoing a mark on another frame pauses and jumps to that frame, so the change
                // happens on screen.
                if (layer.FrameIndex >= 0 && layer.FrameIndex != _frameIndex)
                {
                    PausePlayback();
                    ShowFrame(layer.FrameIndex);
                }
                // Rebinding refreshes the underlay as well; the changed layer's texts are then
                // rebuilt on whichever canvas shows it.
                SyncLayersForFrame();
                RefreshLayerVisuals(layer);
                UpdateToolbarState();
            }
            catch (Exception) { }
        }

        private void OnStrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            try
            {
                // Code that edits strokes itself sets the flag, so only changes made through the
                // InkCanvas get here.
                if (_suppressStrokeEvents)
                    return;

                // Changes are credited to the active layer, the only one whose collection this
                // handler is subscribed to.
                AnnotationLayer layer = ActiveLayer;
                if (e.Added != null && e.Added.Count > 0)
                {
                    // Every addition event becomes one entry; a pen stroke arrives as a single
                    // added stroke.
                    var entry = new UndoEntry(layer);
                    foreach (Stroke stroke in e.Added)
                        entry.Strokes.Add(stroke);
                    _undoLog.Add(entry);
                }

                if (e.Removed != null && e.Removed.Count > 0)
                {
                    // Removed strokes are taken out of this layer's entries, and any entry left
                    // with no strokes and no texts is dropped, so undo never refers to strokes the
                    // layer no longer has.
                    foreach (UndoEntry entry in _undoLog)
                        if (ReferenceEquals(entry.Layer, layer))
                            entry.Strokes.RemoveAll(s => e.Removed.Contains(s));
                    _undoLog.RemoveAll(en => en.Strokes.Count == 0 && en.Texts.Count == 0);
                }

                UpdateToolbarState();
            }
            catch (Exception) { }
        }

        private bool HasEdits
        {
            get
            {
                // True once any layer has a stroke or text; it enables Save and lets SaveAsync go
                // ahead.
                if (!_global.IsEmpty)
                    return true;
                foreach (AnnotationLayer layer in _perFrame.Values)
                    if (!layer.IsEmpty)
                        return true;
                return false;
            }
        }

        private void UpdateToolbarState()
        {
            bool loaded = _frames != null;
            UndoButton.IsEnabled = loaded && _undoLog.Count > 0;
            ClearButton.IsEnabled = loaded && !ActiveLayer.IsEmpty;
            // While saving, Save keeps the state SaveAsync gave it; the save's finally block calls
            // this again once _saving is cleared.
            if (!_saving)
                SaveButton.IsEnabled = loaded && HasEdits;
            // Every path that changes marks ends up here, so the strip's dots stay current.
            SyncStripMarks();
        }

        // --- keyboard --------------------------------------------------------------------

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the prompt is up it owns the keyboard: Enter keeps, Escape returns to typing,
            // and Tab is swallowed so focus stays on the card. Any other key passes on without
            // triggering shortcuts.
            if (_confirmOpen)
            {
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    ResolveConfirm(keep: true);
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    DismissConfirm();
                    return;
                }
                if (e.Key == Key.Tab)
                    e.Handled = true;
                return;
            }

            // Escape backs out one level at a time: first the edit box (its text is thrown away),
            // then a shape drag, and only then does it close the window.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (_editBox != null)
                {
                    CancelEditBox();
                    return;
                }
                if (_shapeDragging)
                {
                    CancelShapeDrag();
                    return;
                }
                Close();
                return;
            }

            // Space toggles playback only when no box is open, so spaces can be typed into text.
            if (e.Key == Key.Space && _editBox == null)
            {
                e.Handled = true;
                OnPlayPauseClick(this, new RoutedEventArgs());
                return;
            }

            // An exact match, so Ctrl combined with Shift or Alt doesn't trigger these shortcuts.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.Z)
                {
                    // While typing, Ctrl+Z is left to the text box's own undo.
                    if (_editBox != null)
                        return;
                    e.Handled = true;
                    UndoLast();
                    return;
                }
                if (e.Key == Key.S)
                {
                    e.Handled = true;
                    // Ctrl+S works while typing too; SaveAsync commits the open text first.
                    BeginSave();
                }
            }
        }

        // --- surface mouse: shapes and text ----------------------------------------------

        private void OnSurfaceMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_frames == null)
                    return;
                // Any press on the surface pauses, so marks are always drawn on a still frame.
                PausePlayback();
                Point position = e.GetPosition(EditorSurface);

                // A press inside the open box is left to the box. A press anywhere else commits it
                // and is consumed, so the same click doesn't also start a new mark.
                if (_editBox != null)
                {
                    if (IsInsideEditBox(position))
                        return;
                    CommitEditBox();
                    e.Handled = true;
                    return;
                }

                switch (_tool)
                {
                    // The pen press is left unhandled so the InkCanvas receives it and starts the
                    // stroke.
                    case GifTool.Pen:
                        return;
                    case GifTool.Text:
                        // The Text tool opens a box at the clamped press point; no drag is
                        // involved.
                        BeginTextEdit(ClampTextAnchor(position), null);
                        e.Handled = true;
                        return;
                    default:
                        // The box and both arrow tools start a drag: a preview shape follows the
                        // pointer, and the surface holds mouse capture until release.
                        _shapeDragging = true;
                        _shapeStart = position;
                        CreatePreviewShape();
                        UpdatePreviewShape(_shapeStart, position);
                        EditorSurface.CaptureMouse();
                        e.Handled = true;
                        return;
                }
            }
            catch (Exception) { }
        }

        private void OnSurfaceMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!_shapeDragging)
                    return;
                // If the button was released without an up event reaching the surface, the drag is
                // abandoned rather than committed.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelShapeDrag();
                    return;
                }
                UpdatePreviewShape(_shapeStart, e.GetPosition(EditorSurface));
            }
            catch (Exception) { }
        }

        private void OnSurfaceMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_shapeDragging)
                    return;
                _shapeDragging = false;
                // The preview and capture go before committing. Releasing capture raises
                // LostMouseCapture, which does nothing because _shapeDragging is already false.
                RemovePreviewShape();
                if (EditorSurface.IsMouseCaptured)
                    EditorSurface.ReleaseMouseCapture();

                // Both ends are clamped to the image, so a drag that left the surface still
                // commits inside it.
                Point end = ClampToImage(e.GetPosition(EditorSurface));
                Point start = ClampToImage(_shapeStart);
                e.Handled = true;
                // A drag shorter than 4 preview pixels counts as a click and draws nothing.
                if ((end - start).Length < 4)
                    return;
                CommitShape(start, end);
            }
            catch (Exception) { }
        }

        private void OnSurfaceLostCapture(object sender, MouseEventArgs e)
        {
            // Losing capture mid-drag cancels the shape without committing it.
            if (_shapeDragging)
                CancelShapeDrag();
        }

        private void CancelShapeDrag()
        {
            _shapeDragging = false;
            RemovePreviewShape();
            try
            {
                if (EditorSurface.IsMouseCaptured)
                    EditorSurface.ReleaseMouseCapture();
            }
            catch (Exception) { }
        }

        private void CommitShape(Point start, Point end)
        {
            Stroke? stroke = BuildShapeStroke(_tool, start, end);
            if (stroke == null)
                return;

            AnnotationLayer layer = ActiveLayer;
            // The stroke is added with the handler muted and recorded by hand, so its entry can be
            // handed to the text box for Arrow + text.
            _suppressStrokeEvents = true;
            try
            {
                layer.Strokes.Add(stroke);
            }
            finally
            {
                _suppressStrokeEvents = false;
            }

            var entry = new UndoEntry(layer);
            entry.Strokes.Add(stroke);
            _undoLog.Add(entry);
            UpdateToolbarState();

            // Arrow + text opens a box near the tail, and the typed text joins this same entry, so
            // one undo removes both.
            if (_tool == GifTool.TextArrow)
                BeginTextEdit(ComputeArrowTextAnchor(start, end), entry);
        }

        private Stroke? BuildShapeStroke(GifTool tool, Point start, Point end)
        {
            try
            {
                // Only the box and the two arrow tools produce points; a zero-length arrow gives
                // none and so no stroke.
                List<Point>? points = tool switch
                {
                    GifTool.Rect => RectanglePoints(start, end),
                    GifTool.Arrow or GifTool.TextArrow => ArrowPoints(start, end),
                    _ => null,
                };
                if (points == null || points.Count < 2)
                    return null;

                // Each shape gets its own attributes in the current colour, with FitToCurve off so
                // corners and the arrow head stay sharp.
                return new Stroke(new StylusPointCollection(points))
                {
                    DrawingAttributes = new DrawingAttributes
                    {
                        Color = _inkColor,
                        Width = InkWidth,
                        Height = InkWidth,
                        FitToCurve = false,
                        IgnorePressure = true,
                    },
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A closed outline: four corners and back to the start, from any two opposite corners in
        /// either order.
        /// </summary>
        private static List<Point> RectanglePoints(Point a, Point b) =>
        [
            new Point(a.X, a.Y),
            new Point(b.X, a.Y),
            new Point(b.X, b.Y),
            new Point(a.X, b.Y),
            new Point(a.X, a.Y),
        ];

        /// <summary>
        /// Writes an arrow's polyline into <paramref name="buffer"/>: tail, tip, one head barb, tip again, the
        /// other barb. False when the arrow has no length.
        /// </summary>
        private static bool ComputeArrowPoints(Point tail, Point tip, Span<Point> buffer)
        {
            Vector shaft = tip - tail;
            double length = shaft.Length;
            // Below a thousandth of a pixel the direction can't be normalised, so no arrow is
            // drawn.
            if (length < 0.001)
                return false;

            Vector dir = shaft / length;
            // The head is 22% of the shaft, clamped to 12..40 pixels and never longer than the
            // shaft. For example 100 gives 22, 30 gives 12, 300 gives 40, and an 8-pixel arrow
            // gets an 8-pixel head.
            double head = Math.Min(Math.Clamp(0.22 * length, 12, 40), length);
            // The unit direction rotated by the half-angle one way and then the other; stepping
            // back from the tip along each rotated vector places one barb.
            double leftX = dir.X * ArrowHeadCos - dir.Y * ArrowHeadSin;
            double leftY = dir.X * ArrowHeadSin + dir.Y * ArrowHeadCos;
            double rightX = dir.X * ArrowHeadCos + dir.Y * ArrowHeadSin;
            double rightY = -dir.X * ArrowHeadSin + dir.Y * ArrowHeadCos;

            buffer[0] = tail;
            buffer[1] = tip;
            buffer[2] = new Point(tip.X - head * leftX, tip.Y - head * leftY);
            buffer[3] = tip;
            buffer[4] = new Point(tip.X - head * rightX, tip.Y - head * rightY);
            return true;
        }

        private static List<Point>? ArrowPoints(Point tail, Point tip)
        {
            // The points are computed on the stack and copied into a list for the stroke's point
            // collection.
            Span<Point> buffer = stackalloc Point[ArrowPointCount];
            if (!ComputeArrowPoints(tail, tip, buffer))
                return null;
            var points = new List<Point>(ArrowPointCount);
            for (int i = 0; i < ArrowPointCount; i++)
                points.Add(buffer[i]);
            return points;
        }

        private void CreatePreviewShape()
        {
            RemovePreviewShape();
            SolidColorBrush brush = FrozenBrush(_inkColor);
            // Both arrow tools preview as a polyline. Only the box tool uses a Rectangle, which is
            // positioned and sized instead of given points.
            Shape shape = _tool != GifTool.Rect ? new Polyline() : new Rectangle();
            if (shape is Polyline polyline)
                polyline.Points = new PointCollection(ArrowPointCount);
            shape.Stroke = brush;
            shape.StrokeThickness = InkWidth;
            shape.StrokeLineJoin = PenLineJoin.Round;
            shape.StrokeStartLineCap = PenLineCap.Round;
            shape.StrokeEndLineCap = PenLineCap.Round;
            shape.Fill = null;
            // Not hit-testable, so the preview never catches the surface's mouse events.
            shape.IsHitTestVisible = false;
            _previewShape = shape;
            // Reset so the first update always draws.
            _shapeLast = new Point(double.NaN, double.NaN);
            Overlay.Children.Add(shape);
        }

        /// <summary>Updates the drag preview, touching only the values that actually changed.</summary>
        private void UpdatePreviewShape(Point start, Point position)
        {
            if (_previewShape == null)
                return;
            // Moves that report the same point as last time skip all the work.
            if (position.X == _shapeLast.X && position.Y == _shapeLast.Y)
                return;
            _shapeLast = position;

            if (_previewShape is Polyline polyline)
            {
                Span<Point> buffer = stackalloc Point[ArrowPointCount];
                PointCollection points = polyline.Points;
                // A degenerate arrow clears the polyline rather than leaving the previous one on
                // screen.
                if (!ComputeArrowPoints(start, position, buffer))
                {
                    if (points.Count > 0)
                        points.Clear();
                    return;
                }
                // The first update fills the points; later ones overwrite only the points that
                // moved, keeping change notifications on the collection to a minimum.
                if (points.Count != ArrowPointCount)
                {
                    points.Clear();
                    for (int i = 0; i < ArrowPointCount; i++)
                        points.Add(buffer[i]);
                    return;
                }
                for (int i = 0; i < ArrowPointCount; i++)
                    if (points[i] != buffer[i])
                        points[i] = buffer[i];
                return;
            }

            // The rectangle is placed at its top-left corner with a positive size, whichever way
            // the drag went.
            double left = Math.Min(start.X, position.X);
            double top = Math.Min(start.Y, position.Y);
            double width = Math.Abs(position.X - start.X);
            double height = Math.Abs(position.Y - start.Y);
            if (Canvas.GetLeft(_previewShape) != left)
                Canvas.SetLeft(_previewShape, left);
            if (Canvas.GetTop(_previewShape) != top)
                Canvas.SetTop(_previewShape, top);
            if (_previewShape.Width != width)
                _previewShape.Width = width;
            if (_previewShape.Height != height)
                _previewShape.Height = height;
        }

        private void RemovePreviewShape()
        {
            _shapeLast = new Point(double.NaN, double.NaN);
            if (_previewShape == null)
                return;
            try
            {
                Overlay.Children.Remove(_previewShape);
            }
            catch (Exception) { }
            _previewShape = null;
        }

        /// <summary>
        /// Each call makes a new brush; freezing makes it immutable.
        /// </summary>
        private static SolidColorBrush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Holds a point within 0..preview size on each axis; a zero size collapses the range to 0.
        /// </summary>
        private Point ClampToImage(Point p) =>
            new(Math.Clamp(p.X, 0, Math.Max(0, _previewWidth)),
                Math.Clamp(p.Y, 0, Math.Max(0, _previewHeight)));

        /// <summary>Keeps a text anchor inside the image with room for a short line of text.</summary>
        private Point ClampTextAnchor(Point p) =>
            new(Math.Clamp(p.X, 2, Math.Max(2, _previewWidth - Math.Max(40, AnnotationFontSize * 6))),
                Math.Clamp(p.Y, 2, Math.Max(2, _previewHeight - AnnotationFontSize * 1.5)));

        /// <summary>
        /// Width left for text that starts at x, but never less than 80. For example x = 600 on a
        /// 640-wide preview gives 80, not 40.
        /// </summary>
        private double TextAreaWidth(double x) => Math.Max(80, _previewWidth - x);

        /// <summary>Places an arrow's text just past its tail, a line above it.</summary>
        private Point ComputeArrowTextAnchor(Point tail, Point tip)
        {
            Vector away = tail - tip;
            if (away.Length > 0.001)
            {
                // Steps 10 pixels from the tail further away from the tip, so the text sits beyond
                // the arrow's start rather than on its shaft.
                away.Normalize();
                tail += away * 10;
            }
            // Raised by 24.2 preview pixels, then clamped so the box stays inside the image.
            tail.Y -= 24.2;
            return ClampTextAnchor(tail);
        }

        // --- text editing ----------------------------------------------------------------

        private void BeginTextEdit(Point anchor, UndoEntry? linkedArrow)
        {
            try
            {
                // Any box already open is committed first, so only one edit box exists at a time.
                CommitEditBox();
                if (_frames == null)
                    return;

                // Same font, weight and size as the drawn text. MaxWidth adds 14, seven on each
                // side, matching the padding-and-border offset used to place the box.
                var box = new TextBox
                {
                    Style = TryFindResource("ThemedTextBox") as Style,
                    FontFamily = AnnotationFont,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = AnnotationFontSize,
                    Foreground = FrozenBrush(_inkColor),
                    MinWidth = 48,
                    AcceptsReturn = false,
                    TextWrapping = TextWrapping.Wrap,
                    Padding = new Thickness(6, 3, 6, 3),
                    MaxWidth = TextAreaWidth(anchor.X) + 14,
                };
                // Enter commits, and so does losing focus, unless the confirm prompt is what took
                // the focus.
                box.KeyDown += OnEditBoxKeyDown;
                box.LostFocus += OnEditBoxLostFocus;

                _editBox = box;
                _editAnchor = anchor;
                _pendingArrowEntry = linkedArrow;
                // The target layer is fixed now, so a frame or mode change before commit still
                // puts the text on the layer where typing began.
                _editLayer = ActiveLayer;

                // Offset by the padding and border so the typed text sits where it will be drawn.
                Canvas.SetLeft(box, anchor.X - 7);
                Canvas.SetTop(box, anchor.Y - 4);
                Overlay.Children.Add(box);

                // Focus is set on a later dispatcher pass at Input priority, once the box has been
                // added to the overlay.
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        box.Focus();
                        Keyboard.Focus(box);
                    }
                    catch (Exception) { }
                }, DispatcherPriority.Input);
            }
            catch (Exception)
            {
                // On failure the edit state is reset, so no stale box reference blocks the next
                // edit.
                _editBox = null;
                _pendingArrowEntry = null;
                _editLayer = null;
            }
        }

        private void OnEditBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitEditBox();
            }
        }

        private void OnEditBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Opening the prompt moves focus to its buttons, and that must not commit the text the
            // prompt is asking about.
            if (_confirmOpen)
                return;
            CommitEditBox();
        }

        private bool IsInsideEditBox(Point position)
        {
            if (_editBox == null)
                return false;
            double left = Canvas.GetLeft(_editBox);
            double top = Canvas.GetTop(_editBox);
            // NaN means the box has not been positioned.
            if (double.IsNaN(left) || double.IsNaN(top))
                return false;
            // Before the first layout the actual size is zero, so a rough 60x24 area is used
            // instead.
            double width = _editBox.ActualWidth > 0 ? _editBox.ActualWidth : 60;
            double height = _editBox.ActualHeight > 0 ? _editBox.ActualHeight : 24;
            return new Rect(left, top, width, height).Contains(position);
        }

        /// <summary>Turns the open edit box into a text annotation on the layer recorded when typing began.</summary>
        private void CommitEditBox()
        {
            if (_editBox == null || _committingEditBox)
                return;
            _committingEditBox = true;
            try
            {
                TextBox box = _editBox;
                Point anchor = _editAnchor;
                UndoEntry? arrowEntry = _pendingArrowEntry;
                // State is copied and cleared before any work, so neither a nested call nor a
                // failure further down can leave a half-committed box.
                AnnotationLayer layer = _editLayer ?? ActiveLayer;
                _editBox = null;
                _pendingArrowEntry = null;
                _editLayer = null;

                string text = box.Text;
                // Removing the box can raise LostFocus; the _committingEditBox flag makes that
                // nested commit return at once.
                Overlay.Children.Remove(box);
                // Blank text is discarded with no undo entry.
                if (string.IsNullOrWhiteSpace(text))
                    return;
                if (_frames == null)
                    return;

                // The top is clamped so the wrapped text fits above the bottom edge. For example
                // text 30 pixels high anchored at 460 on a 480-pixel preview moves up to 448.
                double y = anchor.Y;
                if (_previewHeight > 0)
                {
                    double textHeight = MeasureAnnotationHeight(text, box.FontSize, anchor.X);
                    y = Math.Clamp(anchor.Y, 2, Math.Max(2, _previewHeight - textHeight - 2));
                }

                var annotation = new TextAnnotation
                {
                    Text = text,
                    X = anchor.X,
                    Y = y,
                    Color = (box.Foreground as SolidColorBrush)?.Color ?? _inkColor,
                    FontSize = box.FontSize,
                };
                layer.Texts.Add(annotation);
                // If the layer's key is absent from the dictionary it is registered again, so the
                // strip, the save and rebinding all see the text.
                if (layer.FrameIndex >= 0 && !_perFrame.ContainsKey(layer.FrameIndex))
                    _perFrame[layer.FrameIndex] = layer;

                // If the layer is still on the surface, only the new block is added; otherwise
                // whichever canvas shows the layer, if any, is rebuilt.
                if (ReferenceEquals(layer, _activeLayer))
                    AddTextVisual(annotation);
                else
                    RefreshLayerVisuals(layer);

                // For Arrow + text, the text joins the arrow's entry if that entry is still in the
                // log. If the arrow was undone or cleared in between, the text gets an entry of
                // its own.
                if (arrowEntry != null && _undoLog.Contains(arrowEntry))
                {
                    arrowEntry.Texts.Add(annotation);
                }
                else
                {
                    var entry = new UndoEntry(layer);
                    entry.Texts.Add(annotation);
                    _undoLog.Add(entry);
                }
                UpdateToolbarState();
            }
            catch (Exception) { }
            finally
            {
                _committingEditBox = false;
            }
        }

        private void CancelEditBox()
        {
            if (_editBox == null)
                return;
            TextBox box = _editBox;
            _editBox = null;
            _pendingArrowEntry = null;
            _editLayer = null;
            // The flag is raised while the box is removed, so the lost-focus this can raise cannot
            // commit the text being thrown away.
            _committingEditBox = true;
            try
            {
                Overlay.Children.Remove(box);
            }
            catch (Exception) { }
            finally
            {
                _committingEditBox = false;
            }
        }

        /// <summary>
        /// Only non-blank text counts as pending; an empty open box is closed without asking.
        /// </summary>
        private bool HasPendingText => _editBox != null && !string.IsNullOrWhiteSpace(_editBox.Text);

        /// <summary>
        /// Runs an action that would move away from the typed text: asks first when there is pending text,
        /// otherwise commits the box and runs it.
        /// </summary>
        private void RunWithTextGuard(Action action)
        {
            try
            {
                // While a prompt is open, any further guarded action is dropped, not queued.
                if (_confirmOpen)
                    return;
                if (HasPendingText)
                {
                    ShowConfirm(action);
                    return;
                }
                // With no pending text, a blank box is closed by the commit and the action runs at
                // once.
                CommitEditBox();
                action();
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.RunWithTextGuard failed", ex);
            }
        }

        // --- confirm prompt --------------------------------------------------------------

        private void ShowConfirm(Action action)
        {
            if (_closed)
                return;
            // Without the prompt's elements there is nothing to ask with, so the text is kept and
            // the action runs.
            if (ConfirmScrim == null)
            {
                CommitEditBox();
                action();
                return;
            }
            try
            {
                _pendingAction = action;
                _confirmOpen = true;
                // Playback pauses and any shape drag is dropped while the prompt is up.
                PausePlayback();
                CancelShapeDrag();
                ConfirmScrim.Visibility = Visibility.Visible;
                ConfirmCard.Visibility = Visibility.Visible;
                AnimateConfirm(show: true);
            }
            catch (Exception ex)
            {
                // If showing fails, the held action is dropped and the prompt hidden; the typed
                // text stays in its box.
                Log.Error("GifEditorWindow.ShowConfirm failed", ex);
                _confirmOpen = false;
                _pendingAction = null;
                HideConfirmNow();
            }
        }

        private void OnConfirmKeepClick(object sender, RoutedEventArgs e)
        {
            ResolveConfirm(keep: true);
        }

        private void OnConfirmDiscardClick(object sender, RoutedEventArgs e)
        {
            ResolveConfirm(keep: false);
        }

        private void ResolveConfirm(bool keep)
        {
            if (!_confirmOpen)
                return;
            // The action is taken and the prompt marked closed before anything runs, so the action
            // can itself go through the guard or open the prompt again.
            Action? action = _pendingAction;
            _pendingAction = null;
            _confirmOpen = false;
            try
            {
                AnimateConfirm(show: false);
                // Keep commits the text to the layer it was started on, and Discard throws it
                // away; either way the held action runs afterwards.
                if (keep)
                    CommitEditBox();
                else
                    CancelEditBox();
                action?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.ResolveConfirm failed", ex);
            }
        }

        /// <summary>Closes the prompt without acting and returns to the typing.</summary>
        private void DismissConfirm()
        {
            if (!_confirmOpen)
                return;
            _pendingAction = null;
            _confirmOpen = false;
            try
            {
                AnimateConfirm(show: false);
                // Focus goes back to the box so typing can continue.
                _editBox?.Focus();
            }
            catch (Exception) { }
        }

        private void AbandonConfirm()
        {
            // Used when the clip changes or is emptied: the prompt snaps shut without animating
            // and its action never runs.
            if (!_confirmOpen && _pendingAction == null)
                return;
            _confirmOpen = false;
            _pendingAction = null;
            HideConfirmNow();
        }

        private void AnimateConfirm(bool show)
        {
            if (ConfirmScrim == null)
                return;
            try
            {
                TimeSpan duration = TimeSpan.FromMilliseconds(ConfirmAnimMs);
                var ease = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn };

                var fade = new DoubleAnimation(show ? 1 : 0, duration) { EasingFunction = ease };
                // Only a hide collapses the elements, and only once the scrim's fade completes
                // with no prompt opened since.
                if (!show)
                {
                    fade.Completed += (_, _) =>
                    {
                        if (_confirmOpen)
                            return;
                        ConfirmScrim.Visibility = Visibility.Collapsed;
                        ConfirmCard.Visibility = Visibility.Collapsed;
                    };
                }

                ConfirmScrim.BeginAnimation(OpacityProperty, fade);
                ConfirmCard.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(show ? 1 : 0, duration) { EasingFunction = ease });
                // Showing grows the card to full size and slides it up to rest; hiding shrinks it
                // back to the starting scale and drops it by ConfirmRisePx.
                double scale = show ? 1 : ConfirmCardScaleFrom;
                ConfirmCardScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(scale, duration) { EasingFunction = ease });
                ConfirmCardScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(scale, duration) { EasingFunction = ease });
                ConfirmCardSlide.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(show ? 0 : ConfirmRisePx, duration) { EasingFunction = ease });
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.AnimateConfirm failed", ex);
                // If the animations can't start, the prompt jumps straight to its end state.
                SnapConfirm(show);
            }
        }

        private void HideConfirmNow()
        {
            SnapConfirm(false);
        }

        private void SnapConfirm(bool shown)
        {
            if (ConfirmScrim == null)
                return;
            try
            {
                // Animations are removed first; otherwise the values they hold would win over the
                // plain values set below.
                ConfirmScrim.BeginAnimation(OpacityProperty, null);
                ConfirmCard.BeginAnimation(OpacityProperty, null);
                ConfirmCardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                ConfirmCardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ConfirmCardSlide.BeginAnimation(TranslateTransform.YProperty, null);
                ConfirmScrim.Opacity = shown ? 1 : 0;
                ConfirmCard.Opacity = shown ? 1 : 0;
                ConfirmCardScale.ScaleX = shown ? 1 : ConfirmCardScaleFrom;
                ConfirmCardScale.ScaleY = shown ? 1 : ConfirmCardScaleFrom;
                ConfirmCardSlide.Y = shown ? 0 : ConfirmRisePx;
                Visibility visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                ConfirmScrim.Visibility = visibility;
                ConfirmCard.Visibility = visibility;
            }
            catch (Exception) { }
        }

        // --- text visuals ----------------------------------------------------------------

        private double MeasureAnnotationHeight(string text, double fontSize, double x)
        {
            try
            {
                var block = new TextBlock
                {
                    Text = text,
                    FontFamily = AnnotationFont,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = fontSize,
                    TextWrapping = TextWrapping.Wrap,
                };
                // Measured with the same font, weight, size and wrap width as the on-screen text
                // block, so the clamp in CommitEditBox fits what gets drawn.
                block.Measure(new Size(TextAreaWidth(x), double.PositiveInfinity));
                return block.DesiredSize.Height;
            }
            catch (Exception)
            {
                // Falls back to one and a half lines, 27 pixels for the size-18 font.
                return fontSize * 1.5;
            }
        }

        private void AddTextVisual(TextAnnotation annotation)
        {
            try
            {
                // The annotation becomes the block's Tag; RemoveTextVisual and RebuildTextVisuals
                // find blocks by it.
                Overlay.Children.Add(BuildTextVisual(annotation, TextAreaWidth(annotation.X), annotation));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A null tag gives a block the overlay cleanup never matches; such blocks are used only
        /// for measuring and offscreen rendering.
        /// </summary>
        private static TextBlock BuildTextVisual(TextAnnotation annotation, double maxWidth, object? tag)
        {
            var block = new TextBlock
            {
                Text = annotation.Text,
                FontFamily = AnnotationFont,
                FontWeight = FontWeights.SemiBold,
                FontSize = annotation.FontSize,
                Foreground = FrozenBrush(annotation.Color),
                TextTrimming = TextTrimming.None,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = maxWidth,
                IsHitTestVisible = false,
                Tag = tag,
            };
            Canvas.SetLeft(block, annotation.X);
            Canvas.SetTop(block, annotation.Y);
            return block;
        }

        private void RemoveTextVisual(TextAnnotation annotation)
        {
            try
            {
                // Searches only the active overlay, from the end, and removes the first block
                // tagged with this annotation.
                for (int i = Overlay.Children.Count - 1; i >= 0; i--)
                {
                    if (Overlay.Children[i] is TextBlock block && ReferenceEquals(block.Tag, annotation))
                    {
                        Overlay.Children.RemoveAt(i);
                        return;
                    }
                }
            }
            catch (Exception) { }
        }

        private void RebuildTextVisuals(Canvas canvas, AnnotationLayer? layer)
        {
            try
            {
                // Only blocks tagged with an annotation are removed; the edit box and the preview
                // shape on the same canvas stay.
                for (int i = canvas.Children.Count - 1; i >= 0; i--)
                {
                    if (canvas.Children[i] is TextBlock { Tag: TextAnnotation })
                        canvas.Children.RemoveAt(i);
                }
                if (layer == null)
                    return;
                foreach (TextAnnotation text in layer.Texts)
                    canvas.Children.Add(BuildTextVisual(text, TextAreaWidth(text.X), text));
            }
            catch (Exception) { }
        }

        // --- save ------------------------------------------------------------------------

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            BeginSave();
        }

        private void BeginSave()
        {
            if (_saving)
                return;
            // Fire and forget: SaveAsync catches its own errors and reports them on the Save
            // button.
            _ = SaveAsync();
        }

        /// <summary>
        /// Renders the marks at source size, burns them into every source frame off the UI thread, and adds
        /// the result to the history and the clipboard.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_saving)
                return;

            // Open text is committed without a prompt, so it is part of what gets saved.
            CommitEditBox();
            // Path and size are captured before the await, so a clip loaded mid-save doesn't
            // change what this save burns.
            string? source = _sourcePath;
            int sw = _sourceWidth;
            int sh = _sourceHeight;
            // Nothing to save when no clip is loaded or no layer has marks.
            if (source == null || sw <= 0 || sh <= 0 || !HasEdits)
                return;

            _saving = true;
            SaveButton.IsEnabled = false;
            SaveButton.Content = "Saving…";
            try
            {
                byte[]? overlay = null;
                // The whole-clip overlay is rendered only when that layer has marks; a null
                // overlay tells the burn to skip it.
                if (!_global.IsEmpty)
                {
                    overlay = RenderOverlayAtSourceSize(sw, sh);
                    if (overlay == null)
                    {
                        Flash("Save failed");
                        return;
                    }
                }

                // Per-frame patches are rendered on the UI thread as well, since they need WPF
                // visuals. Over budget and plain failure are told apart so each gets its own
                // message.
                List<FrameOverlay>? regions = BuildPerFrameOverlays(sw, sh, out bool overBudget);
                if (overBudget)
                {
                    Log.Warn("GifEditorWindow: per-frame overlays exceed the save budget.");
                    Flash("Too large");
                    return;
                }
                if (regions == null)
                {
                    Flash("Save failed");
                    return;
                }

                string? target = BuildTargetPath();
                if (target == null)
                {
                    Flash("Save failed");
                    return;
                }

                // The worker gets only plain arrays, sizes and paths. ConfigureAwait(true) brings
                // the rest back to the UI thread, where the flash and storage calls run.
                SaveOutcome outcome = await Task.Run(() => BurnAndEncode(source, sw, sh, overlay, regions, target))
                    .ConfigureAwait(true);
                if (!outcome.Ok || outcome.Path == null)
                {
                    Log.Warn($"GifEditorWindow: save failed — {outcome.Reason ?? "unknown"}.");
                    // A failed burn may have left a partial file at the target, so it is deleted.
                    DeleteQuietly(target);
                    Flash(outcome.Reason == "too large" ? "Too large" : "Save failed");
                    return;
                }

                // Whether storage takes the file decides the final message.
                Flash(AdoptSavedFile(outcome.Path) ? "Saved" : "Save failed");
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.SaveAsync failed", ex);
                Flash("Save failed");
            }
            finally
            {
                // Always clears the saving flag and schedules a trim. The label is reset here only
                // when no flash is showing; a running flash resets it when its timer fires.
                _saving = false;
                ScheduleDecodeTrim();
                if (!_closed)
                {
                    if (!_flashTimer.IsEnabled)
                        SaveButton.Content = "Save";
                    UpdateToolbarState();
                }
            }
        }

        /// <summary>Adds the saved GIF to the history and puts it on the clipboard; the temp file goes once copied.</summary>
        private bool AdoptSavedFile(string tempPath)
        {
            ClipItem? added = null;
            try
            {
                // Storage receives the temp path; a failure here is logged and treated like an
                // empty result.
                added = _storage.AddFiles(new[] { tempPath });
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow: could not add the annotated clip to history", ex);
            }

            // No stored path back means the clip wasn't added; the temp file is removed and the
            // save reports failure.
            if (added?.FilePaths is not { Count: > 0 })
            {
                Log.Warn("GifEditorWindow: the annotated clip was not added to history.");
                DeleteQuietly(tempPath);
                return false;
            }

            // The path storage returns is what goes on the clipboard, and it can differ from the
            // temp path.
            string stored = added.FilePaths[0];
            try
            {
                var data = new DataObject();
                if (File.Exists(stored))
                    data.SetFileDropList(new StringCollection { stored });
                // A "ClipBowl.Internal" format set to true goes along with the file list, and the
                // monitor writes it after any capture it already has pending.
                data.SetData("ClipBowl.Internal", true);
                _monitor.WriteAfterPendingCapture(data);
            }
            catch (Exception) { }

            // The temp file is deleted only when storage returned a different path; if the stored
            // path is the temp file itself, it stays.
            if (!string.Equals(stored, tempPath, StringComparison.OrdinalIgnoreCase))
                DeleteQuietly(tempPath);
            return true;
        }

        private static void DeleteQuietly(string path)
        {
            try
            {
                // Failures are logged and swallowed; no caller's result depends on this cleanup.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Warn($"GifEditorWindow: temp cleanup of '{path}' failed: {ex.Message}");
            }
        }

        private static string? BuildTargetPath()
        {
            try
            {
                string folder = Path.Combine(SettingsService.DataDir, "RecordTemp");
                Directory.CreateDirectory(folder);
                // Named from the local time to the second; a clash appends -2, -3 and so on up to
                // -99.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string path = Path.Combine(folder, "ClipBowl-marked-" + stamp + ".gif");
                for (int n = 2; File.Exists(path) && n < 100; n++)
                    path = Path.Combine(folder, $"ClipBowl-marked-{stamp}-{n}.gif");
                // If every candidate name is taken, null makes the save fail instead of
                // overwriting a file.
                return File.Exists(path) ? null : path;
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.BuildTargetPath failed", ex);
                return null;
            }
        }

        /// <summary>Renders the whole-clip layer scaled to the source canvas, as Pbgra32 bytes.</summary>
        private byte[]? RenderOverlayAtSourceSize(int sw, int sh)
        {
            try
            {
                int pw = _previewWidth;
                int ph = _previewHeight;
                if (pw <= 0 || ph <= 0 || sw <= 0 || sh <= 0)
                    return null;

                // The layer is rebuilt as a detached preview-size tree and stretched with Fill, so
                // x and y scale separately to exactly the source canvas.
                Grid tree = BuildLayerTree(_global, pw, ph);
                var viewbox = new Viewbox
                {
                    Stretch = Stretch.Fill,
                    Child = tree,
                    Width = sw,
                    Height = sh,
                };
                // A detached tree must be measured and arranged by hand before RenderTargetBitmap
                // can draw it.
                viewbox.Measure(new Size(sw, sh));
                viewbox.Arrange(new Rect(0, 0, sw, sh));
                viewbox.UpdateLayout();

                // At 96 DPI one layout unit is one pixel, so the bitmap is exactly sw by sh
                // pixels; Pbgra32 is premultiplied, the form the compositing code expects.
                var bitmap = new RenderTargetBitmap(sw, sh, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(viewbox);
                bitmap.Freeze();
                int stride = sw * 4;
                // sw * sh * 4 bytes; with the 16-million-pixel cap that is at most 64 million,
                // well within int range.
                var pixels = new byte[stride * sh];
                bitmap.CopyPixels(pixels, stride, 0);
                return pixels;
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.RenderOverlayAtSourceSize failed", ex);
                return null;
            }
        }

        private Grid BuildLayerTree(AnnotationLayer layer, int pw, int ph)
        {
            var grid = new Grid { Width = pw, Height = ph };
            // The strokes are cloned, so the offscreen InkCanvas never shares the live collection.
            grid.Children.Add(new InkCanvas
            {
                Background = Brushes.Transparent,
                Strokes = layer.Strokes.Clone(),
            });
            if (layer.Texts.Count > 0)
            {
                var canvas = new Canvas { Width = pw, Height = ph };
                // Text copies get no tag, so they are plain blocks used only for this render.
                foreach (TextAnnotation text in layer.Texts)
                    canvas.Children.Add(BuildTextVisual(text, Math.Max(48, pw - text.X), null));
                grid.Children.Add(canvas);
            }
            return grid;
        }

        /// <summary>
        /// Renders each marked frame's layer as a source-size patch over just its bounds, tagged with the range
        /// of source frames the preview frame stands for. Null on failure; <paramref name="overBudget"/> when
        /// the patches together would pass <see cref="MaxPerFrameOverlayBytes"/>.
        /// </summary>
        private List<FrameOverlay>? BuildPerFrameOverlays(int sw, int sh, out bool overBudget)
        {
            overBudget = false;
            var overlays = new List<FrameOverlay>();
            try
            {
                if (_perFrame.Count == 0)
                    return overlays;
                GifPreview.GifFrames? frames = _frames;
                if (frames == null)
                    return overlays;

                IReadOnlyList<int> sourceIndices = frames.SourceIndices;
                // There must be one source index per preview frame. If not, per-frame marks are
                // skipped and an empty list is returned, so the save continues with the whole-clip
                // marks only.
                if (sourceIndices.Count != frames.Frames.Count)
                {
                    Log.Warn("GifEditorWindow: preview source-index mapping is inconsistent; per-frame marks were not burned in.");
                    return overlays;
                }

                int pw = _previewWidth;
                int ph = _previewHeight;
                if (pw <= 0 || ph <= 0)
                    return overlays;

                // Sorted so the patches come out in rising frame order, which the single forward
                // cursor in BurnAndEncode relies on.
                var keys = new List<int>(_perFrame.Keys);
                keys.Sort();
                double scaleX = (double)sw / pw;
                double scaleY = (double)sh / ph;
                long totalBytes = 0;

                foreach (int index in keys)
                {
                    if (index < 0 || index >= sourceIndices.Count)
                        continue;
                    AnnotationLayer layer = _perFrame[index];
                    if (layer.IsEmpty)
                        continue;
                    // Preview bounds are padded by the pen width and scaled to source pixels,
                    // flooring the top-left and ceiling the bottom-right so no edge is cut. For
                    // example at a 2x scale, 10.5..40.2 across becomes 6.5..44.2 after padding,
                    // then 13..89.
                    Rect bounds = ComputeLayerBounds(layer);
                    if (bounds.IsEmpty)
                        continue;

                    bounds.Inflate(RegionPadPreview, RegionPadPreview);
                    int x = Math.Clamp((int)Math.Floor(bounds.X * scaleX), 0, sw);
                    int y = Math.Clamp((int)Math.Floor(bounds.Y * scaleY), 0, sh);
                    int right = Math.Clamp((int)Math.Ceiling(bounds.Right * scaleX), 0, sw);
                    int bottom = Math.Clamp((int)Math.Ceiling(bounds.Bottom * scaleY), 0, sh);
                    int w = right - x;
                    int h = bottom - y;
                    if (w <= 0 || h <= 0)
                        continue;

                    // The running total of W*H*4 is checked before rendering, so the save stops
                    // before allocating the patch that would cross the budget.
                    totalBytes += (long)w * h * 4;
                    if (totalBytes > MaxPerFrameOverlayBytes)
                    {
                        overBudget = true;
                        return null;
                    }

                    byte[]? pixels = RenderLayerRegion(layer, sw, sh, x, y, w, h);
                    if (pixels == null)
                        return null;

                    // A preview frame stands for the source frames from its own source index up to
                    // the next preview frame's. For example indices 0, 3 and 6 in a 9-frame clip
                    // give 0..3, 3..6 and 6..end. A non-increasing pair still covers the start
                    // frame.
                    int start = sourceIndices[index];
                    int end = index + 1 < sourceIndices.Count ? sourceIndices[index + 1] : int.MaxValue;
                    if (end <= start)
                        end = start + 1;
                    overlays.Add(new FrameOverlay { Start = start, End = end, X = x, Y = y, W = w, H = h, Pixels = pixels });
                }

                if (overlays.Count > 0)
                    Log.Info($"GifEditorWindow: {overlays.Count} per-frame overlay(s), {totalBytes / 1024}KB total.");
                return overlays;
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.BuildPerFrameOverlays failed", ex);
                return null;
            }
        }

        /// <summary>The preview-pixel bounds of a layer's strokes and texts.</summary>
        private Rect ComputeLayerBounds(AnnotationLayer layer)
        {
            Rect bounds = Rect.Empty;
            try
            {
                // Stroke bounds include each stroke's drawn width.
                if (layer.Strokes.Count > 0)
                    bounds = Rect.Union(bounds, layer.Strokes.GetBounds());
                foreach (TextAnnotation text in layer.Texts)
                {
                    // Each text is measured offscreen with the same wrap width the save tree uses,
                    // giving its box from its top-left anchor.
                    double maxWidth = Math.Max(48, _previewWidth - text.X);
                    TextBlock block = BuildTextVisual(text, maxWidth, null);
                    block.Measure(new Size(maxWidth, double.PositiveInfinity));
                    bounds = Rect.Union(bounds, new Rect(text.X, text.Y, block.DesiredSize.Width, block.DesiredSize.Height));
                }
            }
            catch (Exception) { }
            return bounds;
        }

        /// <summary>Renders one layer scaled to the source canvas and cropped to the given source-pixel region.</summary>
        private byte[]? RenderLayerRegion(AnnotationLayer layer, int sw, int sh, int x, int y, int w, int h)
        {
            try
            {
                int pw = _previewWidth;
                int ph = _previewHeight;
                if (pw <= 0 || ph <= 0 || w <= 0 || h <= 0)
                    return null;

                // The same full-canvas scaled tree as the whole-clip render, shifted by -x, -y
                // inside a w by h host, so the bitmap captures just the patch.
                var viewbox = new Viewbox
                {
                    Stretch = Stretch.Fill,
                    Child = BuildLayerTree(layer, pw, ph),
                    Width = sw,
                    Height = sh,
                };
                var host = new Canvas { Width = w, Height = h };
                Canvas.SetLeft(viewbox, -x);
                Canvas.SetTop(viewbox, -y);
                host.Children.Add(viewbox);
                host.Measure(new Size(w, h));
                host.Arrange(new Rect(0, 0, w, h));
                host.UpdateLayout();

                // The patch is w*h premultiplied BGRA pixels, which CompositePatch later places
                // back at (x, y).
                var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(host);
                bitmap.Freeze();
                int stride = w * 4;
                var pixels = new byte[stride * h];
                bitmap.CopyPixels(pixels, stride, 0);
                return pixels;
            }
            catch (Exception ex)
            {
                Log.Error("GifEditorWindow.RenderLayerRegion failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Re-decodes the source, composes every frame on the logical canvas (honouring frame offsets and
        /// disposal), lays the whole-clip overlay and the frame's own patch over it, and writes the new GIF.
        /// </summary>
        private static SaveOutcome BurnAndEncode(string sourcePath, int sw, int sh, byte[]? overlay,
            IReadOnlyList<FrameOverlay> regions, string target)
        {
            try
            {
                var info = new FileInfo(sourcePath);
                // The source is read from disk again and held to the same size limit, since it is
                // decoded afresh here.
                if (!info.Exists || info.Length <= 0 || info.Length > MaxSourceBytes)
                    return new SaveOutcome { Reason = "source unreadable" };

                using var stream = new MemoryStream(File.ReadAllBytes(sourcePath), writable: false);
                var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
                int count = decoder.Frames.Count;
                if (count == 0)
                    return new SaveOutcome { Reason = "no frames" };
                // Refuses when composing every frame at source size would pass the budget. For
                // example 1000x1000 is 4 million bytes per frame, so 168 or more frames exceed
                // 640MiB.
                if ((long)sw * sh * 4 * count > MaxSaveBudgetBytes)
                    return new SaveOutcome { Reason = "too large" };

                // The output gives every frame one delay, the most common one in the source.
                SourceFrame[] meta = ReadFrameMetadata(decoder, count);
                int delayCs = MostCommonDelayCs(meta);
                int stride = sw * 4;
                // The running composite of the logical screen, starting fully transparent.
                var canvas = new byte[stride * sh];
                byte[]? saved = null;
                byte[]? patch = null;
                var output = new List<BitmapSource>(count);
                int region = 0;

                for (int i = 0; i < count; i++)
                {
                    SourceFrame frameMeta = meta[i];
                    // Disposal 3 puts the canvas back after this frame, so a copy is taken before
                    // the frame is drawn; the copy buffer is allocated once and reused.
                    if (frameMeta.Disposal == 3)
                    {
                        saved ??= new byte[canvas.Length];
                        Buffer.BlockCopy(canvas, 0, saved, 0, canvas.Length);
                    }

                    BitmapSource frame = decoder.Frames[i];
                    // Frames are converted to Pbgra32 so their bytes are premultiplied BGRA, like
                    // the canvas.
                    if (frame.Format != PixelFormats.Pbgra32)
                        frame = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
                    int fw = frame.PixelWidth;
                    int fh = frame.PixelHeight;
                    long frameBytes = (long)fw * fh * 4;
                    // A frame needing more than 64 million bytes on its own ends the save.
                    if (fw <= 0 || fh <= 0 || frameBytes > 64_000_000L)
                        return new SaveOutcome { Reason = "frame out of range" };

                    // The buffer grows only when a larger frame comes along, so it can be longer
                    // than the current frame needs.
                    if (patch == null || patch.Length < frameBytes)
                        patch = new byte[frameBytes];
                    frame.CopyPixels(new Int32Rect(0, 0, fw, fh), patch, fw * 4, 0);
                    // The frame is drawn over the canvas at its offset with source-over, so its
                    // transparent pixels let earlier frames show through.
                    CompositePatch(canvas, sw, sh, patch, fw, fh, frameMeta.Left, frameMeta.Top);

                    // The output frame is a copy, so overlays never leak into the canvas that
                    // later frames build on.
                    var composed = new byte[canvas.Length];
                    Buffer.BlockCopy(canvas, 0, composed, 0, canvas.Length);
                    if (overlay != null)
                        CompositeOver(composed, overlay);

                    // Regions come in rising frame order, so one cursor moves forward over the
                    // whole loop: skip ranges that have ended, then apply the current one once
                    // this frame reaches its start.
                    while (region < regions.Count && i >= regions[region].End)
                        region++;
                    if (region < regions.Count && i >= regions[region].Start)
                    {
                        FrameOverlay current = regions[region];
                        CompositePatch(composed, sw, sh, current.Pixels, current.W, current.H, current.X, current.Y);
                    }

                    // The composed bytes become a source-size bitmap, frozen so the writer can use
                    // it.
                    BitmapSource result = BitmapSource.Create(sw, sh, 96, 96, PixelFormats.Pbgra32, null, composed, stride);
                    if (result.CanFreeze)
                        result.Freeze();
                    output.Add(result);

                    // After output, disposal 2 clears this frame's rectangle to transparent and
                    // disposal 3 restores the saved canvas; other codes leave the canvas as drawn.
                    switch (frameMeta.Disposal)
                    {
                        case 2:
                            ClearRect(canvas, sw, sh, frameMeta.Left, frameMeta.Top, fw, fh);
                            break;
                        case 3:
                            if (saved != null)
                                Buffer.BlockCopy(saved, 0, canvas, 0, canvas.Length);
                            break;
                    }
                }

                if (output.Count == 0)
                    return new SaveOutcome { Reason = "nothing decoded" };
                // The writer gets the composed frames, the single delay and the target path.
                if (!GifWriter.TryWrite(output, delayCs, target, true))
                    return new SaveOutcome { Reason = "encode failed" };

                Log.Info($"GifEditorWindow: burned {output.Count} frame(s) at {sw}x{sh}, {delayCs}cs each.");
                return new SaveOutcome { Ok = true, Path = target };
            }
            catch (Exception ex)
            {
                Log.Error($"GifEditorWindow.BurnAndEncode failed ('{sourcePath}')", ex);
                return new SaveOutcome { Reason = "exception" };
            }
        }

        /// <summary>Premultiplied source-over of a full-canvas buffer.</summary>
        private static void CompositeOver(byte[] dst, byte[] src)
        {
            // Works over the shorter buffer, so mismatched lengths never index past either array.
            int length = Math.Min(dst.Length, src.Length);
            // Per channel, out = src + dst * (255 - a) / 255. For example source alpha 128 with
            // blue 100 over destination blue 200 gives 100 + 200 * 127 / 255 = 100 + 99 = 199.
            for (int i = 0; i + 3 < length; i += 4)
            {
                byte alpha = src[i + 3];
                // Fully transparent pixels are skipped and opaque ones copied, so the arithmetic
                // runs only for partial alpha.
                if (alpha == 0)
                    continue;
                if (alpha == 255)
                {
                    dst[i] = src[i];
                    dst[i + 1] = src[i + 1];
                    dst[i + 2] = src[i + 2];
                    dst[i + 3] = 255;
                }
                else
                {
                    int inverse = 255 - alpha;
                    dst[i] = (byte)(src[i] + dst[i] * inverse / 255);
                    dst[i + 1] = (byte)(src[i + 1] + dst[i + 1] * inverse / 255);
                    dst[i + 2] = (byte)(src[i + 2] + dst[i + 2] * inverse / 255);
                    dst[i + 3] = (byte)(alpha + dst[i + 3] * inverse / 255);
                }
            }
        }

        /// <summary>Premultiplied source-over of a patch placed at (left, top) on the canvas, clipped to it.</summary>
        private static void CompositePatch(byte[] canvas, int cw, int ch, byte[] patch, int pw, int ph, int left, int top)
        {
            // Rows and columns that fall outside the canvas are skipped one by one, so a patch
            // partly off the canvas draws only its visible part.
            for (int row = 0; row < ph; row++)
            {
                int cy = top + row;
                if (cy < 0 || cy >= ch)
                    continue;
                // Patch rows are pw * 4 bytes with no padding, matching how patches are copied
                // out.
                int patchRow = row * pw * 4;
                int canvasRow = cy * cw * 4;
                for (int col = 0; col < pw; col++)
                {
                    int cx = left + col;
                    if (cx < 0 || cx >= cw)
                        continue;
                    int p = patchRow + col * 4;
                    byte alpha = patch[p + 3];
                    if (alpha == 0)
                        continue;
                    int c = canvasRow + cx * 4;
                    if (alpha == 255)
                    {
                        canvas[c] = patch[p];
                        canvas[c + 1] = patch[p + 1];
                        canvas[c + 2] = patch[p + 2];
                        canvas[c + 3] = 255;
                    }
                    else
                    {
                        int inverse = 255 - alpha;
                        canvas[c] = (byte)(patch[p] + canvas[c] * inverse / 255);
                        canvas[c + 1] = (byte)(patch[p + 1] + canvas[c + 1] * inverse / 255);
                        canvas[c + 2] = (byte)(patch[p + 2] + canvas[c + 2] * inverse / 255);
                        canvas[c + 3] = (byte)(alpha + canvas[c + 3] * inverse / 255);
                    }
                }
            }
        }

        private static void ClearRect(byte[] canvas, int cw, int ch, int left, int top, int w, int h)
        {
            // The rectangle is clipped to the canvas, and each row span is zeroed, leaving
            // transparent black.
            int x0 = Math.Max(0, left);
            int x1 = Math.Min(cw, left + w);
            if (x1 <= x0)
                return;
            for (int y = Math.Max(0, top); y < Math.Min(ch, top + h); y++)
                Array.Clear(canvas, (y * cw + x0) * 4, (x1 - x0) * 4);
        }

        private static SourceFrame[] ReadFrameMetadata(BitmapDecoder decoder, int count)
        {
            var meta = new SourceFrame[count];
            for (int i = 0; i < count; i++)
            {
                BitmapMetadata? md = null;
                try
                {
                    md = decoder.Frames[i].Metadata as BitmapMetadata;
                }
                catch (Exception) { }

                // Absent metadata reads as offset 0, delay 0 and disposal 0; negative offsets are
                // raised to 0.
                var frame = new SourceFrame
                {
                    Left = Math.Max(0, ReadInt(md, "/imgdesc/Left", 0)),
                    Top = Math.Max(0, ReadInt(md, "/imgdesc/Top", 0)),
                    DelayCs = Math.Max(0, ReadInt(md, "/grctlext/Delay", 0)),
                };
                // Two query names are tried for the disposal code; if neither gives a value, 0 is
                // used.
                int disposal = ReadInt(md, "/grctlext/Disposal", -1);
                if (disposal < 0)
                    disposal = ReadInt(md, "/grctlext/DisposalMethod", -1);
                frame.Disposal = disposal < 0 ? 0 : disposal;
                meta[i] = frame;
            }
            return meta;
        }

        /// <summary>The most common frame delay above 1cs, the shorter one on a tie; 10cs when there is none.</summary>
        private static int MostCommonDelayCs(SourceFrame[] meta)
        {
            try
            {
                var counts = new Dictionary<int, int>();
                foreach (SourceFrame frame in meta)
                {
                    // Delays of 0 or 1 centisecond are left out of the count.
                    if (frame.DelayCs > 1)
                    {
                        counts.TryGetValue(frame.DelayCs, out int seen);
                        counts[frame.DelayCs] = seen + 1;
                    }
                }
                if (counts.Count == 0)
                    return 10;

                int best = 10;
                int bestCount = 0;
                foreach ((int delay, int seen) in counts)
                {
                    // The highest count wins, and on a tie the shorter delay. For example delays
                    // 5, 5, 8, 8, 12 give 5.
                    if (seen > bestCount || (seen == bestCount && delay < best))
                    {
                        best = delay;
                        bestCount = seen;
                    }
                }
                return Math.Max(1, best);
            }
            catch (Exception)
            {
                return 10;
            }
        }

        private static BitmapMetadata? TryGetMetadata(BitmapDecoder decoder)
        {
            try
            {
                // Reading container metadata can throw; null then makes every ReadInt return its
                // fallback.
                return decoder.Metadata;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static int ReadInt(BitmapMetadata? md, string query, int fallback)
        {
            if (md == null)
                return fallback;
            try
            {
                if (!md.ContainsQuery(query))
                    return fallback;
                // Accepts the integer types a query can return, plus numeric strings; uint or long
                // values outside int range give the fallback.
                return md.GetQuery(query) switch
                {
                    ushort value => value,
                    short value => value,
                    byte value => value,
                    sbyte value => value,
                    int value => value,
                    uint value => value <= int.MaxValue ? (int)value : fallback,
                    long value => value >= int.MinValue && value <= int.MaxValue ? (int)value : fallback,
                    string text => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                        ? parsed
                        : fallback,
                    _ => fallback,
                };
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        private void Flash(string text)
        {
            if (_closed)
                return;
            // Restarting the timer gives a second flash its full 1.2 seconds.
            _flashTimer.Stop();
            SaveButton.Content = text;
            _flashTimer.Start();
        }

        private void OnFlashTick(object? sender, EventArgs e)
        {
            _flashTimer.Stop();
            SaveButton.Content = "Save";
            // The toolbar is refreshed as well, since the save may have finished while the flash
            // was showing.
            UpdateToolbarState();
        }
    }
}
