/*
 * Drives an image-annotation window. BuildSession picks a run of stored images that were copied
 * close together in time. SelectEntry puts one entry's bitmap, stroke collection and text labels
 * onto a stacked Image/InkCanvas/Canvas surface, and the surface mouse handlers turn presses into
 * ink, shape strokes or text boxes. Every commit lands in a per-image ImageState whose UndoLog
 * mirrors its strokes and labels, and RefreshEdits pushes that state's edited flag to the strip
 * and to both Save buttons. Filmstrip handlers share a small press/range state machine that ends
 * in a selection change or an OLE file drag, and RenderComposite flattens bitmap, ink and labels
 * for Save, Save all and drag-out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ClipBowl.Interop;
using ClipBowl.Models;
using ClipBowl.Services;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace ClipBowl.UI
{
    /// <summary>
    /// The editor window for an image item: a time-grouped filmstrip of the images copied around the opened
    /// one, with one ink layer, text labels and an undo log per filmstrip entry. Stroke
    /// changes are mirrored into each state's undo log and drive the per-entry edited indicators.
    /// The top toolbar holds the drawing tools: pen colors and sizes (each takes effect on the next
    /// stroke without changing the active tool), the tool group (Pen exclusive with Rectangle, Ellipse,
    /// Arrow, Text and Text+arrow), the independent Eraser toggle, Undo, Clear, Save all and Save. Shape
    /// tools preview while dragging and commit a stroke on release. Text-type tools lay down a click-placed
    /// label rendered at a fixed pixel size that anchors its top-left corner to the click (committed with
    /// Enter, outside-click or filmstrip switch; Escape discards it), and the arrow+text tool additionally
    /// runs its arrow as an undoable stroke that the label joins on commit. The eraser also removes a label
    /// whose bounding box covers a click — independently of the drawing tools — by removing its annotation
    /// and undo record.
    ///
    /// The filmstrip holds the run of images around the opened one whose neighbouring copy times lie
    /// within <see cref="SessionGap"/> of each other. A click selects an entry, Alt+click flips its
    /// multi-selection membership, Alt+drag range-selects and a plain drag drags the selection out as
    /// files. Each entry keeps its ink and undo log until the window closes; Undo / Clear /
    /// Save target the current entry, Save all renders every edited entry to a new ClipBowl image, and
    /// filmstrip drag-out serves edited entries as rendered temp PNGs (originals untouched).
    /// </summary>
    public partial class EditorWindow : Window
    {
        /// <summary>Neighbouring images copied within this time of each other belong to the same filmstrip.</summary>
        private static readonly TimeSpan SessionGap = TimeSpan.FromMinutes(10);

        /// <summary>Font family used for both the live text editor and rendered text annotations, so their
        /// measurement and wrapping agree.</summary>
        private static readonly FontFamily AnnotationFont = new FontFamily("Segoe UI");

        /// <summary>
        /// Supplies the clip list that BuildSession reads, and receives new images through AddImage
        /// when saving.
        /// </summary>
        private readonly StorageService _storage;
        private readonly SettingsService _settings;
        /// <summary>
        /// Saved composites are handed to this monitor instead of being written to the clipboard
        /// directly.
        /// </summary>
        private readonly ClipboardMonitor _monitor;
        /// <summary>
        /// Keyed by clip id and kept across sessions, so reopening on a neighbouring image finds
        /// earlier ink. BuildSession prunes an entry only when its id leaves the image history.
        /// </summary>
        private readonly Dictionary<string, ImageState> _stateById = new Dictionary<string, ImageState>();
        /// <summary>
        /// Bound as the strip's ItemsSource and ordered oldest to newest. Index positions in this
        /// collection drive range selection.
        /// </summary>
        private readonly ObservableCollection<SessionEntry> _session = new ObservableCollection<SessionEntry>();
        /// <summary>
        /// The entry whose bitmap and strokes are on the surface. It is null whenever the
        /// unavailable notice shows, and most handlers return early on null.
        /// </summary>
        private SessionEntry _current;
        /// <summary>
        /// Kept next to _current so saves and clamps can use the loaded pixel size without
        /// reloading the file.
        /// </summary>
        private BitmapSource _currentBitmap;

        /// <summary>
        /// Starts as the first swatch's color, so the initial state matches the swatch checked in
        /// the toolbar.
        /// </summary>
        private Color _inkColor = Color.FromRgb(229, 72, 77);
        /// <summary>
        /// Matches the Tag of the initially checked Thin size button.
        /// </summary>
        private double _inkWidth = 3;
        private EditorTool _tool = EditorTool.Pen;

        /// <summary>
        /// True from a shape press until release, lost capture, Escape or a move with the button
        /// up. It gates the move and up handlers.
        /// </summary>
        private bool _shapeDragging;
        private Point _shapeStart;
        /// <summary>
        /// Starting at NaN makes the first preview update always apply, because NaN compares
        /// unequal to every coordinate.
        /// </summary>
        private Point _shapeLast = new Point(double.NaN, double.NaN);
        private Shape _previewShape;
        /// <summary>
        /// Set around stroke changes made in code, so OnStrokesChanged neither adds nor prunes undo
        /// entries for edits whose log bookkeeping is done by hand.
        /// </summary>
        private bool _suppressStrokeEvents;

        // Text box state (live text placement within the editor surface).
        private TextBox _editBox;
        /// <summary>
        /// The label anchor in image pixels: the top-left corner of the committed TextBlock, not of
        /// the TextBox.
        /// </summary>
        private Point _editAnchor;
        /// <summary>
        /// Undo entry of the arrow stroke that opened the current box; null for a plain Text click.
        /// </summary>
        private UndoEntry _pendingArrowEntry;
        /// <summary>
        /// Re-entrancy guard. Removing the box from the overlay can raise LostFocus, which calls
        /// CommitEditBox again.
        /// </summary>
        private bool _committingEditBox;

        // Filmstrip gesture state: a plain click selects an entry; Alt+click flips its
        // multi-selection membership; Alt+drag range-selects. A plain press that moves at least
        // MinimumHorizontalDragDistance or MinimumVerticalDragDistance drags the selection out via OLE as
        // FileDrop files. Escape during a range gesture restores the pre-gesture selection.
        private SessionEntry _stripPressEntry;
        /// <summary>
        /// Press point relative to the filmstrip, compared on move against the system drag
        /// thresholds.
        /// </summary>
        private Point _stripPressPos;
        private bool _stripPressActive;
        /// <summary>
        /// Alt state taken at press time, so a later modifier change does not alter what the
        /// gesture becomes.
        /// </summary>
        private bool _stripAltPress;
        private bool _stripRangeSelecting;
        /// <summary>
        /// The multi-selection as it stood when a range gesture began, or null when nothing was
        /// multi-selected. It restores entries outside the range, and the whole selection on
        /// Escape.
        /// </summary>
        private HashSet<SessionEntry> _stripPreSelection;
        /// <summary>
        /// Last entry found under the pointer. It is reused over gutters so the range does not
        /// collapse there.
        /// </summary>
        private SessionEntry _stripLastOver;
        /// <summary>
        /// Bounds of the last applied range. -1 means none, so the first update always runs.
        /// </summary>
        private int _stripRangeLo = -1, _stripRangeHi = -1;

        // Drag-out minimize state: while dragging out, the editor minimizes once the cursor leaves its
        // screen rect so the drop target is revealed, and comes back when nothing was dropped.
        private bool _dragMinimized;
        /// <summary>
        /// Window state before the drag, used to bring the editor back when the drag ends with no
        /// drop.
        /// </summary>
        private WindowState _dragPreState;
        /// <summary>
        /// Screen rect in device pixels that the cursor must leave before the editor minimizes.
        /// </summary>
        private Rect _dragEscapeRect;

        // Flash feedback on Save / Save all buttons, restored by a one-shot timer.
        private readonly DispatcherTimer _flashTimer;
        /// <summary>
        /// Button currently showing flash text, or null. While it is Save all, UpdateSaveButtons
        /// leaves that caption alone.
        /// </summary>
        private Button _flashButton;
        /// <summary>
        /// Caption put back on _flashButton when the flash ends.
        /// </summary>
        private object _flashRestore;

        /// <param name="storage">The storage service used for reading, adding and writing clips.</param>
        /// <param name="settings">The settings service.</param>
        /// <param name="monitor">The clipboard monitor used to suppress round-trip captures.</param>
        public EditorWindow(StorageService storage, SettingsService settings, ClipboardMonitor monitor)
        {
            _storage = storage;
            _settings = settings;
            _monitor = monitor;
            InitializeComponent();
            // The strip binds to the live collection, so later Clear, Add and Remove calls show in
            // it without resetting ItemsSource.
            Filmstrip.ItemsSource = _session;

            // Used as a one-shot: Flash starts it and OnFlashTick stops it on the first tick.
            _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _flashTimer.Tick += OnFlashTick;

            // Applying both here makes the InkCanvas match the initial toolbar state (first
            // swatch, Thin, Pen) before any toolbar event arrives.
            ApplyDrawingAttributes();
            ApplyEditingModeForTool();
        }

        /// <summary>
        /// Opens on an image item: drops the edit states of images no longer in the history, builds the
        /// filmstrip oldest to newest (the run of images copied within <see cref="SessionGap"/> of their
        /// neighbour around the opened one) and selects the opened image. Any failure leaves the editor
        /// disabled with a "The image is unavailable." notice.
        /// </summary>
        public void OpenFor(ClipItem imageItem)
        {
            // Any exception from loading or selecting ends in the unavailable state with an
            // emptied strip, not only a missing file.
            try
            {
                BuildSession(imageItem);
            }
            catch (Exception)
            {
                ShowUnavailable();
            }
        }

        /// <summary>
        /// Stopping the timer keeps a pending tick from touching the buttons after the window has
        /// closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _flashTimer.Stop();
            }
            catch (Exception)
            {
                // Ignore: the window closes regardless.
            }

            base.OnClosed(e);
        }

        private void BuildSession(ClipItem opened)
        {
            // A label still open in the previous session is committed into its entry's state
            // before the strip is rebuilt.
            CommitEditBox();

            // Ids of every image item, including ones whose file is missing. The ordinal comparer
            // gives exact id matches.
            var imageIds = new HashSet<string>(
                _storage.Items.Where(i => i.Type == ClipItemType.Image).Select(i => i.Id),
                StringComparer.Ordinal);

            // Copied with ToList because the dictionary cannot change while its keys are
            // enumerated. Dropping a state discards its ink and undo log for good.
            foreach (var id in _stateById.Keys.Where(k => !imageIds.Contains(k)).ToList())
            {
                _stateById.Remove(id);
            }

            // Oldest to newest by CreatedAtUtc.
            var images = _storage.Items
                .Where(i => i.Type == ClipItemType.Image
                            && !string.IsNullOrEmpty(i.StoragePath)
                            && FileExistsSafe(i.StoragePath))
                .OrderBy(i => i.CreatedAtUtc)
                .ToList();

            // Position of the opened image among images whose files still exist. An image whose
            // file is gone is not found here, and the editor shows it as unavailable even when an
            // earlier session was on screen.
            var index = images.FindIndex(i => i.Id == opened.Id);
            if (index < 0)
            {
                ShowUnavailable();
                return;
            }

            // Extend the run in both directions while neighbouring images were copied within
            // SessionGap of each other.
            var lo = index; // scan leftward from the opened image
            // Example: images copied at minutes 0, 8, 25 and 30, with the last one opened, give
            // index 3. The left scan steps to minute 25 (a 5-minute gap) and stops before minute 8
            // (a 17-minute gap), so lo is 2. A gap exactly equal to SessionGap still joins the
            // run.
            while (lo > 0 && images[lo].CreatedAtUtc - images[lo - 1].CreatedAtUtc <= SessionGap)
            {
                lo--;
            }

            var hi = index; // scan rightward from the opened image
            // Mirrors the left scan. When the opened image is the newest, hi stays at index and
            // the strip shows only older neighbours.
            while (hi < images.Count - 1 && images[hi + 1].CreatedAtUtc - images[hi].CreatedAtUtc <= SessionGap)
            {
                hi++;
            }

            // Each entry shares its image's ImageState with _stateById, so edits made here live in
            // the same object the next session finds.
            var entries = new List<SessionEntry>(hi - lo + 1);
            for (int i = lo; i <= hi; i++)
            {
                // A missing thumbnail is tolerated: the slot falls back to a 74 px width and shows
                // no picture.
                entries.Add(new SessionEntry(images[i], GetState(images[i].Id), LoadThumbnail(images[i].StoragePath)));
            }

            // Any press or range gesture refers to entries about to be discarded, so it is ended
            // and its capture released first.
            ResetStripGesture();

            // _current is nulled together with the strip, so no code sees the old entry as still
            // shown before SelectEntry runs.
            _session.Clear();
            _current = null;
            foreach (var e in entries) _session.Add(e);

            var openedEntry = _session.FirstOrDefault(e => e.Item.Id == opened.Id);
            // SelectEntry can still fail when the full bitmap will not decode even though the file
            // exists. It then removes the entry, and the whole editor goes unavailable.
            if (openedEntry == null || !SelectEntry(openedEntry))
            {
                ShowUnavailable();
                return;
            }

            // The strip is shown only after a successful selection; ShowUnavailable collapses it
            // on the failure paths.
            UpdateFilmstrip();
        }

        /// <summary>
        /// Loads the full bitmap for <paramref name="entry"/> and swaps it into the editor surface.
        /// Returns false (and drops the entry from the strip) when the file cannot be loaded.
        /// </summary>
        private bool SelectEntry(SessionEntry entry)
        {
            // Switching the selection commits in-progress text on the old thumb.
            CommitEditBox();

            // Full-resolution decode. A file that decoded as a thumbnail but fails here still
            // counts as unavailable.
            var bitmap = LoadFullBitmap(entry.Item.StoragePath);
            if (bitmap == null)
            {
                // The failing entry leaves the strip for the rest of the session, but its state in
                // _stateById is kept.
                _session.Remove(entry);
                UpdateFilmstrip();
                UpdateSaveButtons();
                return false;
            }

            // A shape drag in progress belongs to the old image's coordinates, so it is dropped
            // without committing.
            CancelShapeDrag();
            _current = entry;
            _currentBitmap = bitmap;

            // Exactly one entry carries IsSelected after a switch. Multi-selection flags are not
            // touched.
            foreach (var item in _session)
            {
                item.IsSelected = ReferenceEquals(item, entry);
            }

            // Sizing the surface in DIPs equal to the pixel size makes one surface unit one image
            // pixel, so ink points, label anchors and clamps all work in image pixels. The Viewbox
            // only scales the surface down to fit the window.
            EditorSurface.Width = bitmap.PixelWidth;
            EditorSurface.Height = bitmap.PixelHeight;
            EditorImage.Source = bitmap;
            // The InkCanvas writes straight into the state's own StrokeCollection. Pen strokes and
            // eraser removals therefore raise that collection's StrokesChanged and reach
            // OnStrokesChanged.
            Ink.Strokes = entry.State.Strokes;
            // Clears the previous entry's label visuals and any preview shape, then draws this
            // entry's labels.
            RebuildOverlay(entry.State);

            UnavailableText.Visibility = Visibility.Collapsed;
            CanvasViewbox.Visibility = Visibility.Visible;
            ToolbarRoot.IsEnabled = true;
            UpdateSaveButtons();
            return true;
        }

        private void ShowUnavailable()
        {
            // The pending label is discarded, not committed, because its entry is being taken out
            // of view.
            CancelEditBox();
            CancelShapeDrag();
            ResetStripGesture();
            // Flags are reset on the entries before they leave the collection. Their ImageState
            // objects, and the ink in them, are kept.
            foreach (var item in _session)
            {
                item.IsMultiSelected = false;
            }

            _session.Clear();
            _current = null;
            _currentBitmap = null;
            EditorImage.Source = null;
            // A fresh empty collection detaches the InkCanvas from the last entry's strokes, so
            // stray input cannot reach them.
            Ink.Strokes = new StrokeCollection();
            Overlay.Children.Clear();
            CanvasViewbox.Visibility = Visibility.Collapsed;
            UnavailableText.Visibility = Visibility.Visible;
            // Disabling the toolbar blocks tool, undo, clear and save clicks while nothing is
            // shown. Keyboard shortcuts still return early because _current is null.
            ToolbarRoot.IsEnabled = false;
            FilmstripBar.Visibility = Visibility.Collapsed;
            UpdateSaveButtons();
        }

        /// <summary>Shows the filmstrip only when it holds one or more entries.</summary>
        private void UpdateFilmstrip()
        {
            FilmstripBar.Visibility = _session.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Returns the existing state for an image, or a fresh one wired to mirror stroke changes into its undo log.</summary>
        private ImageState GetState(string id)
        {
            // A state is created at most once per id. The StrokesChanged subscription is made only
            // here, so each collection has exactly one such handler for its lifetime.
            if (!_stateById.TryGetValue(id, out var state))
            {
                state = new ImageState();
                state.Strokes.StrokesChanged += OnStrokesChanged;
                _stateById[id] = state;
            }

            return state;
        }

        /// <summary>
        /// Linear reference search over every known state, including states of images outside the
        /// current strip. Returns null for a collection no state owns, such as the empty one
        /// ShowUnavailable assigns.
        /// </summary>
        private ImageState FindStateByStrokes(StrokeCollection strokes)
        {
            foreach (var state in _stateById.Values)
            {
                if (ReferenceEquals(state.Strokes, strokes))
                {
                    return state;
                }
            }

            return null;
        }

        private void OnStrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            try
            {
                if (_suppressStrokeEvents)
                {
                    return;
                }

                if (!(sender is StrokeCollection strokes))
                {
                    return;
                }

                // The sender is the state's own collection, because the InkCanvas was given that
                // exact instance in SelectEntry.
                var state = FindStateByStrokes(strokes);
                if (state == null)
                {
                    UpdateSaveButtons();
                    return;
                }

                // The InkCanvas adds each finished pen stroke as its own change, so one pen stroke
                // becomes one undo entry and Ctrl+Z removes strokes in reverse drawing order.
                if (e.Added != null && e.Added.Count > 0)
                {
                    var entry = new UndoEntry();
                    foreach (var stroke in e.Added)
                    {
                        entry.Strokes.Add(stroke);
                    }

                    state.UndoLog.Add(entry);
                }

                if (e.Removed != null && e.Removed.Count > 0)
                {
                    // Keep undo log in sync when strokes are removed another way (eraser tool).
                    foreach (var entry in state.UndoLog)
                    {
                        // Removal compares stroke references. Example: an entry holding an arrow
                        // stroke and its label loses the stroke when the eraser hits the arrow,
                        // but stays in the log because the label remains. Ctrl+Z then removes only
                        // the label.
                        entry.Strokes.RemoveAll(s => e.Removed.Contains(s));
                    }

                    // Entries left with neither strokes nor texts are dropped, so Ctrl+Z never
                    // spends a press on an empty step.
                    state.UndoLog.RemoveAll(entry => entry.Strokes.Count == 0 && entry.Texts.Count == 0);
                }

                RefreshEdits(state);
            }
            catch (Exception)
            {
                // Ignore: a log update failure must never break the drawing workflow.
            }
        }

        /// <summary>
        /// Copies the state's HasEdits onto the strip entry sharing that state, which drives the
        /// pencil mark, then recomputes both Save buttons. A state outside the strip only updates
        /// the buttons.
        /// </summary>
        private void RefreshEdits(ImageState state)
        {
            foreach (var entry in _session)
            {
                if (ReferenceEquals(entry.State, state))
                {
                    entry.HasEdits = state.HasEdits;
                    break;
                }
            }

            UpdateSaveButtons();
        }

        // --- Toolbar handlers --------------------------------------------------------------------

        /// <summary>Picking a color does not change the active tool.</summary>
        private void OnSwatchChecked(object sender, RoutedEventArgs e)
        {
            // The color is read from the swatch's own Background brush, so the palette is defined
            // only by the toolbar markup.
            if (sender is RadioButton radio && radio.Background is SolidColorBrush brush)
            {
                _inkColor = brush.Color;
            }

            // Any attribute pick turns the eraser off. Its Unchecked handler then restores the
            // active tool's editing mode.
            ExitEraser();
            ApplyDrawingAttributes();
            if (_editBox != null)
            {
                // An open label is recolored live. CommitEditBox later reads the color back from
                // this Foreground.
                _editBox.Foreground = FrozenBrush(_inkColor);
            }
        }

        private void OnSizeChecked(object sender, RoutedEventArgs e)
        {
            // The Tags 3, 6 and 10 are parsed with the invariant culture, so a comma-decimal
            // locale cannot break them. A Tag that fails to parse keeps the previous width.
            if (sender is RadioButton radio && radio.Tag is string tag
                && double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
            {
                _inkWidth = width;
            }

            ExitEraser();
            ApplyDrawingAttributes();
            if (_editBox != null)
            {
                // Example: choosing Medium (6) while a label is open switches it to 24 px. The
                // committed annotation keeps whatever FontSize the box has at commit.
                _editBox.FontSize = MapFontSize(_inkWidth);
            }
        }

        private void OnToolChecked(object sender, RoutedEventArgs e)
        {
            // Tags must match EditorTool member names exactly. A mismatch keeps the previous tool,
            // but the steps below still run.
            if (sender is RadioButton radio && radio.Tag is string tag
                && Enum.TryParse(tag, out EditorTool tool))
            {
                _tool = tool;
            }

            // A pending label is committed before the mode changes, so it keeps the color and size
            // it was typed with.
            CommitEditBox();
            ExitEraser();
            // Needed even when the eraser was already off, because ExitEraser only re-applies the
            // mode through the Unchecked handler.
            ApplyEditingModeForTool();
        }

        /// <summary>The eraser is an independent toggle: it overrides whatever drawing tool is active
        /// until it is turned off again (or a drawing attribute is picked).</summary>
        private void OnEraserChecked(object sender, RoutedEventArgs e)
        {
            // A pending label is committed and a shape drag dropped, so no box or preview stays
            // open while erasing.
            CommitEditBox();
            CancelShapeDrag();
            if (Ink != null)
            {
                // EraseByStroke removes whole strokes, which reach OnStrokesChanged as removals
                // and prune the undo log. Labels are erased separately, by TryEraseTextAt on the
                // surface press.
                Ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
            }
        }

        /// <summary>
        /// Runs both when the user turns the toggle off and when ExitEraser clears it.
        /// </summary>
        private void OnEraserUnchecked(object sender, RoutedEventArgs e)
        {
            ApplyEditingModeForTool();
        }

        /// <summary>Turns the eraser toggle off (its Unchecked handler restores drawing for the active tool).</summary>
        private void ExitEraser()
        {
            // Only a change from checked raises Unchecked, so calling this with the eraser off
            // does nothing.
            if (EraserToggle?.IsChecked == true)
            {
                EraserToggle.IsChecked = false;
            }
        }

        /// <summary>Pen = Ink edits; every other tool collects clicks/drags itself and commits a stroke
        /// (or the arrow stroke plus its label).</summary>
        private void ApplyEditingModeForTool()
        {
            if (Ink == null)
            {
                return;
            }

            try
            {
                // With None the InkCanvas ignores input, and the surface's preview handlers draw
                // shapes and place labels themselves.
                Ink.EditingMode = _tool == EditorTool.Pen ? InkCanvasEditingMode.Ink : InkCanvasEditingMode.None;
            }
            catch (Exception)
            {
                // Ignore: keep the previous mode rather than breaking drawing.
            }
        }

        private void ApplyDrawingAttributes()
        {
            if (Ink == null)
            {
                return;
            }

            try
            {
                // A new DrawingAttributes object is assigned each time, so strokes already drawn
                // keep the attributes they were drawn with. FitToCurve smooths freehand pen
                // strokes, and IgnorePressure keeps their width constant.
                Ink.DefaultDrawingAttributes = new DrawingAttributes
                {
                    Color = _inkColor,
                    Width = _inkWidth,
                    Height = _inkWidth,
                    FitToCurve = true,
                    IgnorePressure = true
                };
            }
            catch (Exception)
            {
                // Ignore: the attribute update is applied again on the next tool or swatch pick.
            }
        }

        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            UndoLast();
        }

        /// <summary>Clears the current entry's ink, texts and undo log immediately, discarding a pending
        /// label.</summary>
        private void OnClearClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var state = _current?.State;
                if (state == null)
                {
                    return;
                }

                // Clear discards a pending label instead of committing it, so nothing typed
                // survives the clear.
                CancelEditBox();

                // Suppression keeps OnStrokesChanged from walking the log for every removed
                // stroke. The log is emptied as a whole below.
                _suppressStrokeEvents = true;
                try
                {
                    state.Strokes.Clear();
                }
                finally
                {
                    _suppressStrokeEvents = false;
                }

                // Each label's visual is found by its annotation tag and removed before the model
                // list itself is cleared.
                foreach (var ann in state.Texts.ToList())
                {
                    RemoveTextVisual(ann);
                }

                state.Texts.Clear();
                // Clear cannot be undone, because the log is emptied together with the content.
                state.UndoLog.Clear();
                RefreshEdits(state);
            }
            catch (Exception)
            {
                // Ignore: clear failure leaves the canvas untouched.
            }
        }

        /// <summary>Ctrl+Z: removes the most recently committed operation on the current entry —
        /// an ink stroke, an arrow stroke with its label, or a label alone. Undo is also exposed through the
        /// Undo button.</summary>
        private void UndoLast()
        {
            try
            {
                // A pending label is committed first and becomes the newest entry. Example: after
                // typing "A" and clicking Undo, the box commits "A" and this same call then
                // removes it.
                CommitEditBox();

                var state = _current?.State;
                if (state == null || state.UndoLog.Count == 0)
                {
                    return;
                }

                // The last entry is the most recent commit. For Text+arrow it holds both the arrow
                // stroke and its label.
                var entry = state.UndoLog[state.UndoLog.Count - 1];
                state.UndoLog.RemoveAt(state.UndoLog.Count - 1);

                _suppressStrokeEvents = true;
                try
                {
                    foreach (var stroke in entry.Strokes)
                    {
                        // Strokes already gone are skipped, because StrokeCollection.Remove throws
                        // for a stroke that is not in the collection.
                        if (state.Strokes.Contains(stroke))
                        {
                            state.Strokes.Remove(stroke);
                        }
                    }
                }
                finally
                {
                    _suppressStrokeEvents = false;
                }

                // Each label leaves the model and then its tagged visual. A label already erased
                // is simply not found.
                foreach (var ann in entry.Texts)
                {
                    state.Texts.Remove(ann);
                    RemoveTextVisual(ann);
                }

                RefreshEdits(state);
            }
            catch (Exception)
            {
                // Ignore: undo must never break editing.
            }
        }

        /// <summary>
        /// Preview at window level runs before the focused control. Keys that the edit box should
        /// receive must therefore be left unhandled here.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes, but a pending filmstrip multi-selection is cleared first. While a
            // range-select gesture is active, Escape restores the selection it replaced.
            if (e.Key == Key.Escape)
            {
                // Escape is always consumed. Each press undoes only one level, in this order:
                // pending label, shape drag, strip gesture, multi-selection, and finally closing
                // the window.
                e.Handled = true;

                // A pending label is discarded first and is never rendered, whatever tool is current.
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

                if (_stripPressActive || _stripRangeSelecting)
                {
                    // Read before ResetStripGesture, which clears both fields.
                    var preSel = _stripPreSelection;
                    var rangeActive = _stripRangeSelecting;
                    ResetStripGesture();
                    // A press that has not yet become a gesture only releases capture. Example:
                    // with entries 1 and 3 multi-selected, an Alt-drag over entries 0 to 2 selects
                    // 0 to 2, and Escape puts back exactly 1 and 3.
                    if (rangeActive)
                    {
                        foreach (var entry in _session)
                        {
                            entry.IsMultiSelected = preSel != null && preSel.Contains(entry);
                        }
                    }
                    return;
                }

                // Only the multi-selection is cleared here; the anchored IsSelected entry stays.
                if (_session.Any(s => s.IsMultiSelected))
                {
                    foreach (var entry in _session)
                    {
                        entry.IsMultiSelected = false;
                    }

                    return;
                }

                Close();
                return;
            }

            // The modifiers must equal Control exactly, so Ctrl+Shift+Z or Ctrl+Alt+S fall through
            // untouched.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+Z removes the last drawing operation (every tool, including text/arrows),
                // but leaves a pending label's own text undo alone.
                if (e.Key == Key.Z)
                {
                    if (_editBox != null)
                    {
                        // Left unhandled so the TextBox receives Ctrl+Z for its own text undo.
                        return;
                    }

                    e.Handled = true;
                    UndoLast();
                    return;
                }

                // Ctrl+S saves the current entry.
                if (e.Key == Key.S)
                {
                    // Works with a label open as well, because SaveCurrent commits it first and so
                    // includes it.
                    e.Handled = true;
                    SaveCurrent();
                }
            }
        }

        // --- Drawing surface ---------------------------------------------------------------------

        private void OnSurfaceMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Preview handlers on the surface Grid run before the InkCanvas sees the press, so
            // setting Handled here keeps ink from starting.
            try
            {
                if (_current == null || _currentBitmap == null)
                {
                    return;
                }

                // Surface coordinates are image pixels, because the surface is sized to the
                // bitmap, whatever scale the Viewbox applies.
                var pos = e.GetPosition(EditorSurface);

                if (_editBox != null)
                {
                    // Clicks inside the box stay unhandled, so caret placement and text selection
                    // in the TextBox still work.
                    if (IsInsideEditBox(pos))
                    {
                        return;
                    }

                    // Clicking anywhere outside the box renders its text (not discards it).
                    CommitEditBox();
                    // Handled so an outside click only commits. It does not also start a stroke, a
                    // shape or a new label.
                    e.Handled = true;
                    return;
                }

                // The eraser is checked before the tool switch, so while it is on a press never
                // starts a shape or a label. A press over no label goes through to the InkCanvas,
                // which erases strokes.
                if (EraserToggle.IsChecked == true)
                {
                    // The independent eraser removes a label whose bounding box covers the click.
                    if (TryEraseTextAt(pos))
                    {
                        // A label hit consumes the press, so the same click does not also erase a
                        // stroke lying under the label.
                        e.Handled = true;
                    }

                    return;
                }

                switch (_tool)
                {
                    case EditorTool.Pen:
                        // Pen presses are left to the InkCanvas, which is in Ink mode for this
                        // tool.
                        return;
                    case EditorTool.Text:
                        // Text clicks are clamped before the box opens, so the caret stays on the
                        // image.
                        BeginTextEdit(ClampTextAnchor(pos), null);
                        e.Handled = true;
                        return;
                    default:
                        // Rect, Ellipse, Arrow and TextArrow all start a drag here. The start
                        // point is not clamped until release.
                        _shapeDragging = true;
                        _shapeStart = pos;
                        CreatePreviewShape();
                        UpdatePreviewShape(_shapeStart, pos);
                        // Capture keeps move and up events coming when the pointer leaves the
                        // surface. Losing capture cancels the drag through OnSurfaceLostCapture.
                        EditorSurface.CaptureMouse();
                        e.Handled = true;
                        return;
                }
            }
            catch (Exception)
            {
                // Ignore: drawing interaction failure leaves the canvas untouched.
            }
        }

        private void OnSurfaceMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!_shapeDragging)
                {
                    return;
                }

                // Safety net for a lost mouse-up: a released button ends the drag without committing.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    // Cancelled rather than committed, because the release position is unknown.
                    CancelShapeDrag();
                    return;
                }

                // The preview follows the raw pointer, which may lie outside the image; only the
                // committed stroke is clamped.
                UpdatePreviewShape(_shapeStart, e.GetPosition(EditorSurface));
            }
            catch (Exception)
            {
                // Ignore: preview failure must not block the completed shape on mouse-up.
            }
        }

        private void OnSurfaceMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_shapeDragging)
                {
                    return;
                }

                // The flag is cleared before ReleaseMouseCapture, so the LostMouseCapture raised
                // by the release finds no drag and does not cancel anything.
                _shapeDragging = false;
                RemovePreviewShape();
                EditorSurface.ReleaseMouseCapture();

                // Both ends are clamped to the image, so a drag past the right edge ends on the
                // edge.
                var end = ClampToImage(e.GetPosition(EditorSurface));
                var start = ClampToImage(_shapeStart);
                e.Handled = true;

                // Example: a jitter from (10,10) to (12,12), length about 2.8, commits nothing,
                // and for Text+arrow no label opens. Clamping comes first, so a drag lying
                // entirely outside the image can collapse below this threshold.
                if ((end - start).Length < 4)
                {
                    return;
                }

                CommitShape(start, end);
            }
            catch (Exception)
            {
                // Ignore: mouse-up handling failure must not strand the preview.
            }
        }

        private void OnSurfaceLostCapture(object sender, MouseEventArgs e)
        {
            // Losing capture in the middle of a drag drops the shape without committing it.
            if (_shapeDragging)
            {
                CancelShapeDrag();
            }
        }

        /// <summary>
        /// Can be called with no drag active, as ShowUnavailable, SelectEntry, OnEraserChecked and
        /// Escape do.
        /// </summary>
        private void CancelShapeDrag()
        {
            _shapeDragging = false;
            RemovePreviewShape();
            try
            {
                if (EditorSurface.IsMouseCaptured)
                {
                    EditorSurface.ReleaseMouseCapture();
                }
            }
            catch (Exception)
            {
                // Ignore: nothing captured is fine.
            }
        }

        /// <summary>Commits a shape drag as a real ink stroke recorded in the undo log. The Text+arrow
        /// tool opens its label afterwards near the arrow's tail; the arrow's stroke then remains the
        /// matching undo entry so a single Ctrl+Z removes both.</summary>
        private void CommitShape(Point start, Point end)
        {
            // Read first, to decide whether this commit should open a label afterwards.
            var opening = _tool == EditorTool.TextArrow;
            var state = _current?.State;
            if (state == null)
            {
                return;
            }

            // Null for a zero-length arrow or a non-shape tool. Nothing is then added and no label
            // opens.
            var stroke = BuildShapeStroke(_tool, start, end);
            if (stroke == null)
            {
                return;
            }

            // Suppressed so OnStrokesChanged does not log its own entry. The entry is built below
            // by hand, so TextArrow can pass it to BeginTextEdit and the label can join it.
            _suppressStrokeEvents = true;
            try
            {
                state.Strokes.Add(stroke);
            }
            finally
            {
                _suppressStrokeEvents = false;
            }

            var entry = new UndoEntry();
            entry.Strokes.Add(stroke);
            state.UndoLog.Add(entry);
            RefreshEdits(state);

            if (opening)
            {
                // The arrow's entry is already in the log, so if the label ends up empty the arrow
                // stays as a standalone undo step.
                BeginTextEdit(ComputeArrowTextAnchor(start, end), entry);
            }
        }

        private Stroke BuildShapeStroke(EditorTool tool, Point start, Point end)
        {
            try
            {
                List<Point> points;
                switch (tool)
                {
                    case EditorTool.Rect:
                        points = RectanglePoints(start, end);
                        break;
                    case EditorTool.Ellipse:
                        points = EllipsePoints(start, end);
                        break;
                    case EditorTool.Arrow:
                    case EditorTool.TextArrow:
                        points = ArrowPoints(start, end);
                        break;
                    default:
                        return null;
                }

                // Rejects a missing or one-point geometry, which cannot form a visible stroke.
                if (points == null || points.Count < 2)
                {
                    return null;
                }

                // Uses the current color and width, the same values the preview showed. FitToCurve
                // is off, so corners and barb tips stay sharp instead of being smoothed.
                return new Stroke(new StylusPointCollection(points))
                {
                    DrawingAttributes = new DrawingAttributes
                    {
                        Color = _inkColor,
                        Width = _inkWidth,
                        Height = _inkWidth,
                        FitToCurve = false,
                        IgnorePressure = true
                    }
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Ordered outline of the start/end rectangle, closed (ink points are image pixels).</summary>
        private static List<Point> RectanglePoints(Point a, Point b)
        {
            // Repeating the first corner closes the outline. Corners follow the drag direction, so
            // an up-left drag draws the same box as a down-right one.
            return new List<Point>
            {
                new Point(a.X, a.Y),
                new Point(b.X, a.Y),
                new Point(b.X, b.Y),
                new Point(a.X, b.Y),
                new Point(a.X, a.Y)
            };
        }

        /// <summary>Ellipse inscribed in the start/end box, approximated by 72 ordered points.</summary>
        private static List<Point> EllipsePoints(Point a, Point b)
        {
            // 72 segments are 5-degree steps. The extra point at i = 72 (2π) lands on the first
            // point and closes the ring.
            const int segments = 72;
            var cx = (a.X + b.X) / 2;
            var cy = (a.Y + b.Y) / 2;
            var rx = Math.Abs(b.X - a.X) / 2;
            // Example: start (0,0) and end (200,100) give center (100,50) with radii 100 and 50.
            // At i = 18 (90 degrees) the point is (100,100), the bottom of the box, since Y grows
            // downward.
            var ry = Math.Abs(b.Y - a.Y) / 2;

            var points = new List<Point>(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                var angle = i * 2 * Math.PI / segments;
                points.Add(new Point(cx + (rx * Math.Cos(angle)), cy + (ry * Math.Sin(angle))));
            }

            return points;
        }

        // Arrow geometry: fixed 56-degree spread between the two barbs, head length 22% of line
        // length clamped to 12-40 pixels.
        private static readonly double ArrowHeadCos = Math.Cos(28d * Math.PI / 180);
        /// <summary>
        /// 28 degrees is half of the 56-degree spread between the barbs.
        /// </summary>
        private static readonly double ArrowHeadSin = Math.Sin(28d * Math.PI / 180);
        /// <summary>
        /// Also the buffer size for both the committed stroke and the live preview polyline.
        /// </summary>
        private const int ArrowPointCount = 5;

        /// <summary>
        /// Fills <paramref name="buffer"/> with the five arrow points for tail → tip (shaft, tip, left barb
        /// tip, tip again, right barb tip) so both barbs overlap the shaft end. Returns false for a
        /// zero-length line.
        /// </summary>
        private static bool ComputeArrowPoints(Point tail, Point tip, Span<Point> buffer)
        {
            var delta = tip - tail;
            var length = delta.Length;
            // Below 0.001 px the direction is undefined, and dividing by the length would produce
            // NaN points.
            if (length < 1e-3)
            {
                return false;
            }

            var unit = delta / length;
            // Example: a 100 px arrow gets a 22 px head, a 30 px arrow gets 12 (raised from 6.6)
            // and a 500 px arrow gets 40 (capped from 110). An 8 px arrow gets 8, because the head
            // never exceeds the shaft.
            var head = Math.Min(Math.Clamp(0.22 * length, 12, 40), length);

            // Rotate the shaft direction by ±28 degrees to get the two barb directions.
            var leftDir = new Vector((unit.X * ArrowHeadCos) - (unit.Y * ArrowHeadSin), (unit.X * ArrowHeadSin) + (unit.Y * ArrowHeadCos));
            // Example for a rightward arrow with unit (1,0): leftDir is (0.883, 0.469) and
            // rightDir is (0.883, -0.469). With a 22 px head the barbs land at tip + (-19.4,
            // -10.3) and tip + (-19.4, +10.3), one behind and above the tip and one behind and
            // below it, since Y grows downward.
            var rightDir = new Vector((unit.X * ArrowHeadCos) + (unit.Y * ArrowHeadSin), (-unit.X * ArrowHeadSin) + (unit.Y * ArrowHeadCos));

            buffer[0] = tail; // shaft start
            buffer[1] = tip; // shaft end
            buffer[2] = new Point(tip.X - (head * leftDir.X), tip.Y - (head * leftDir.Y));
            // Returning to the tip lets a single open polyline draw both barbs.
            buffer[3] = tip;
            buffer[4] = new Point(tip.X - (head * rightDir.X), tip.Y - (head * rightDir.Y));
            return true;
        }

        /// <summary>Arrow as a five-point open polyline (tail, tip, left barb tip, tip, right barb tip), so
        /// both barbs overlap the shaft end. Null for a zero-length line.</summary>
        private static List<Point> ArrowPoints(Point tail, Point tip)
        {
            // A stack buffer feeds the same geometry routine that the preview uses, so the
            // committed arrow matches what was shown while dragging.
            Span<Point> pts = stackalloc Point[ArrowPointCount];
            if (!ComputeArrowPoints(tail, tip, pts))
            {
                return null;
            }

            var result = new List<Point>(ArrowPointCount);
            for (int i = 0; i < ArrowPointCount; i++)
            {
                result.Add(pts[i]);
            }

            return result;
        }

        private void CreatePreviewShape()
        {
            // A leftover preview is removed first, so the overlay holds at most one preview at a
            // time.
            RemovePreviewShape();

            // Round joins and caps keep the preview outline close to the committed ink stroke.
            var stroke = FrozenBrush(_inkColor);
            Shape shape;
            switch (_tool)
            {
                case EditorTool.Rect:
                    shape = new Rectangle();
                    break;
                case EditorTool.Ellipse:
                    shape = new Ellipse();
                    break;
                default:
                    // Arrow and TextArrow share a polyline whose points start empty and are filled
                    // by UpdatePreviewShape.
                    shape = new Polyline { Points = new PointCollection(ArrowPointCount) };
                    break;
            }

            shape.Stroke = stroke;
            shape.StrokeThickness = _inkWidth;
            shape.StrokeLineJoin = PenLineJoin.Round;
            shape.StrokeStartLineCap = PenLineCap.Round;
            shape.StrokeEndLineCap = PenLineCap.Round;
            shape.Fill = null;
            // Not hit-testable, so the preview cannot intercept the moves and the release of its
            // own drag.
            shape.IsHitTestVisible = false;
            _previewShape = shape;
            _shapeLast = new Point(double.NaN, double.NaN);
            // Placed on the overlay above the ink. RebuildOverlay clears it along with the labels.
            Overlay.Children.Add(shape);
        }

        private void UpdatePreviewShape(Point start, Point pos)
        {
            if (_previewShape == null)
            {
                return;
            }

            // Drag preview updates only when the position changes.
            if (pos.X == _shapeLast.X && pos.Y == _shapeLast.Y)
            {
                return;
            }

            _shapeLast = pos;
            if (_previewShape is Polyline poly)
            {
                Span<Point> buffer = stackalloc Point[ArrowPointCount];
                var points = poly.Points;
                if (!ComputeArrowPoints(start, pos, buffer))
                {
                    // A zero-length drag empties the polyline, so nothing is drawn at the start
                    // point.
                    if (points.Count > 0)
                    {
                        points.Clear();
                    }

                    return;
                }

                // The first fill, or a refill after clearing, adds all five points. Later moves
                // only assign the points that changed, so the collection is not rebuilt on every
                // move.
                if (points.Count != ArrowPointCount)
                {
                    points.Clear();
                    for (int i = 0; i < ArrowPointCount; i++)
                    {
                        points.Add(buffer[i]);
                    }

                    return;
                }

                for (int i = 0; i < ArrowPointCount; i++)
                {
                    if (points[i] != buffer[i])
                    {
                        points[i] = buffer[i];
                    }
                }

                return;
            }

            // Rectangle and ellipse previews are placed by Canvas offsets and sized by Width and
            // Height, normalized so that dragging up or left still gives a positive size. Example:
            // start (200,150) and pointer (120,60) give left 120, top 60, width 80 and height 90.
            var left = Math.Min(start.X, pos.X);
            var top = Math.Min(start.Y, pos.Y);
            var width = Math.Abs(pos.X - start.X);
            var height = Math.Abs(pos.Y - start.Y);

            // Comparing first avoids setting dependency properties that already hold the same
            // value.
            if (Canvas.GetLeft(_previewShape) != left)
            {
                Canvas.SetLeft(_previewShape, left);
            }

            if (Canvas.GetTop(_previewShape) != top)
            {
                Canvas.SetTop(_previewShape, top);
            }

            if (_previewShape.Width != width)
            {
                _previewShape.Width = width;
            }

            if (_previewShape.Height != height)
            {
                _previewShape.Height = height;
            }
        }

        /// <summary>Removes the live drag preview; also resets the geometry cache so the next drag starts clean.</summary>
        private void RemovePreviewShape()
        {
            // Reset even when no preview exists, so the next drag's first update always applies.
            _shapeLast = new Point(double.NaN, double.NaN);

            if (_previewShape == null)
            {
                return;
            }

            try
            {
                Overlay.Children.Remove(_previewShape);
            }
            catch (Exception)
            {
                // Ignore: the shape is discarded with the overlay on the next image selection anyway.
            }

            _previewShape = null;
        }

        // --- Text labels -------------------------------------------------------------------------

        /// <summary>Fixed pixel font size per stroke width: up to 3 → 16, up to 7 → 24, wider → 36.</summary>
        private static double MapFontSize(double inkWidth)
        {
            return inkWidth <= 3 ? 16 : inkWidth <= 7 ? 24 : 36;
        }

        private static SolidColorBrush FrozenBrush(Color color)
        {
            // Frozen brushes cannot change after creation. Each label, box and preview gets its
            // own brush.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private Point ClampToImage(Point p)
        {
            // With no bitmap both bounds are 0, and every point collapses to the origin. Example:
            // (-15, 900) on an 800×600 image becomes (0, 600).
            var width = _currentBitmap?.PixelWidth ?? 0;
            var height = _currentBitmap?.PixelHeight ?? 0;
            return new Point(
                Math.Clamp(p.X, 0, Math.Max(0, width)),
                Math.Clamp(p.Y, 0, Math.Max(0, height)));
        }

        /// <summary>A text click that would begin past the right edge or below the bottom edge is
        /// clamped to the last point where the caret is still visible.</summary>
        private Point ClampTextAnchor(Point p)
        {
            var width = _currentBitmap?.PixelWidth ?? 0;
            var height = _currentBitmap?.PixelHeight ?? 0;
            // Example: on an 800×600 image at Medium size (24 px) the anchor X is capped at 800 −
            // max(40, 144) = 656 and Y at 600 − 36 = 564. On an image narrower than 146 px the X
            // cap would fall below 2, and the Max pins X to 2.
            var fontSize = MapFontSize(_inkWidth);
            return new Point(
                Math.Clamp(p.X, 2, Math.Max(2, width - Math.Max(40, fontSize * 6))),
                Math.Clamp(p.Y, 2, Math.Max(2, height - (fontSize * 1.5))));
        }

        /// <summary>Arrow geometry: the text anchor sits 10 px beyond the arrow's tail along the
        /// reversed arrow axis and is lifted by about one line plus 8 px, so the label starts near the tail
        /// rather than over the arrow head. The text stays horizontal.</summary>
        private Point ComputeArrowTextAnchor(Point tail, Point tip)
        {
            var axis = tail - tip;
            // A zero-length arrow skips the push along the axis and only gets the vertical lift.
            if (axis.Length > 1e-3)
            {
                axis.Normalize();
                tail += axis * 10;
            }

            // Example: tail (100,200), tip (300,200) at Thin size. The reversed axis (−1,0) moves
            // the point to (90,200), then Y drops by 16 × 0.9 + 8 = 22.4 to (90,177.6) before
            // ClampTextAnchor runs.
            tail.Y -= (MapFontSize(_inkWidth) * 0.9) + 8;
            return ClampTextAnchor(tail);
        }

        /// <summary>
        /// Opens a wrapping text box at the clicked anchor (top-left corner) and focuses it. A non-null
        /// <paramref name="linkedArrow"/> means the box opened right after an arrow
        /// stroke, so the label joins that arrow's undo entry on commit.
        /// </summary>
        private void BeginTextEdit(Point anchor, UndoEntry linkedArrow)
        {
            try
            {
                // Any open label is committed first, so at most one box exists at a time.
                CommitEditBox();
                if (_current == null || _currentBitmap == null)
                {
                    return;
                }

                // A missing ThemedTextBox resource leaves the box with its default style.
                var box = new TextBox
                {
                    Style = TryFindResource("ThemedTextBox") as Style,
                    FontFamily = AnnotationFont,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = MapFontSize(_inkWidth),
                    Foreground = FrozenBrush(_inkColor),
                    MinWidth = 48,
                    AcceptsReturn = false,
                    TextWrapping = TextWrapping.Wrap,
                    Padding = new Thickness(6, 3, 6, 3),
                    MaxWidth = TextAreaWidth(anchor.X) + 14
                };
                // Enter commits. LostFocus commits when focus moves elsewhere, for example to a
                // toolbar button.
                box.KeyDown += OnEditBoxKeyDown;
                box.LostFocus += OnEditBoxLostFocus;

                _editBox = box;
                _editAnchor = anchor;
                _pendingArrowEntry = linkedArrow;

                // The box is shifted 7 px left and 4 px up from the anchor, while the committed
                // TextBlock is placed exactly at the anchor.
                Canvas.SetLeft(box, anchor.X - 7);
                Canvas.SetTop(box, anchor.Y - 4);
                Overlay.Children.Add(box);

                // Focus after layout so the caret appears immediately.
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        box.Focus();
                        Keyboard.Focus(box);
                    }
                    catch (Exception)
                    {
                        // Ignore: focus is best-effort.
                    }
                }), DispatcherPriority.Input);
            }
            catch (Exception)
            {
                // On failure the fields are cleared, so later handlers do not behave as if a box
                // were open.
                _editBox = null;
                _pendingArrowEntry = null;
            }
        }

        private void OnEditBoxKeyDown(object sender, KeyEventArgs e)
        {
            // AcceptsReturn is false, so Enter commits instead of adding a line. Long text still
            // wraps at the box's MaxWidth.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitEditBox();
            }
        }

        private void OnEditBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Also raised when the box is removed by a commit or a cancel; the cleared _editBox
            // and the guard make that call a no-op.
            CommitEditBox();
        }

        private bool IsInsideEditBox(Point pos)
        {
            if (_editBox == null)
            {
                return false;
            }

            // Uses the box's canvas position rather than the anchor, since the box is offset from
            // it.
            var left = Canvas.GetLeft(_editBox);
            var top = Canvas.GetTop(_editBox);
            if (double.IsNaN(left) || double.IsNaN(top))
            {
                return false;
            }

            // Before the first layout ActualWidth and ActualHeight are 0, so a 60×24 box is
            // assumed.
            var w = _editBox.ActualWidth > 0 ? _editBox.ActualWidth : 60;
            var h = _editBox.ActualHeight > 0 ? _editBox.ActualHeight : 24;
            return new Rect(left, top, w, h).Contains(pos);
        }

        /// <summary>
        /// Renders the pending label onto the surface as a plain <see cref="TextBlock"/> with identical text, font and
        /// anchor, records it in the current entry, and removes the box (no-op when no box is open; re-entrancy
        /// guarded because removing the box fires LostFocus). An empty box just disappears (the
        /// arrow, if any, stays).
        /// </summary>
        private void CommitEditBox()
        {
            if (_editBox == null || _committingEditBox)
            {
                return;
            }

            _committingEditBox = true;
            try
            {
                // Fields are copied and cleared before the box is removed, so the LostFocus raised
                // by the removal sees no box, on top of the guard.
                var box = _editBox;
                var anchor = _editAnchor;
                var linkedArrow = _pendingArrowEntry;
                _editBox = null;
                _pendingArrowEntry = null;

                var text = box.Text;
                Overlay.Children.Remove(box);

                // Whitespace-only text is dropped. A linked arrow keeps its own undo entry.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                var state = _current?.State;
                if (state == null)
                {
                    return;
                }

                // Example: on a 600 px image a label measuring 64 px tall anchored at Y 560 is
                // placed at 534 (600 − 64 − 2), while one anchored at Y 100 stays there. X is not
                // reclamped here, because ClampTextAnchor already set it.
                var y = anchor.Y;
                var imageHeight = _currentBitmap?.PixelHeight ?? 0;
                if (imageHeight > 0) // the vertical clamp mirrors the x-axis one
                {
                    var height = MeasureAnnotationHeight(text, box.FontSize, anchor.X);
                    y = Math.Clamp(anchor.Y, 2, Math.Max(2, imageHeight - height - 2));
                }

                var ann = new TextAnnotation
                {
                    Text = text,
                    X = anchor.X,
                    Y = y,
                    Color = (box.Foreground as SolidColorBrush)?.Color ?? _inkColor,
                    FontSize = box.FontSize
                };

                // The model is updated first, then a visual tagged with the same object, so undo
                // and the eraser can find the pair by reference.
                state.Texts.Add(ann);
                AddTextVisual(ann);

                // Contains covers the arrow's entry having left the log before this commit; the
                // label then gets an entry of its own.
                if (linkedArrow != null && state.UndoLog.Contains(linkedArrow))
                {
                    linkedArrow.Texts.Add(ann);
                }
                else
                {
                    var entry = new UndoEntry();
                    entry.Texts.Add(ann);
                    state.UndoLog.Add(entry);
                }

                RefreshEdits(state);
            }
            catch (Exception)
            {
                // Ignore: rendering failure leaves the canvas as-is.
            }
            finally
            {
                _committingEditBox = false;
            }
        }

        /// <summary>Discards the pending label without rendering it (Escape, Clear and the unavailable state).</summary>
        private void CancelEditBox()
        {
            if (_editBox == null)
            {
                return;
            }

            var box = _editBox;
            _editBox = null;
            _pendingArrowEntry = null;
            // The guard stays raised during removal, so a LostFocus from removing the box does not
            // commit the discarded text.
            _committingEditBox = true;
            try
            {
                Overlay.Children.Remove(box);
            }
            catch (Exception)
            {
                // Ignore: nothing else to clean up.
            }
            finally
            {
                _committingEditBox = false;
            }
        }

        /// <summary>
        /// Wrap width for text measurement and live wrapping: from the label's left edge to the image's right
        /// edge, at least 80 px. The editing TextBox wraps at its own
        /// <see cref="FrameworkElement.MaxWidth"/> and the rendered <see cref="TextBlock"/> wraps by
        /// <see cref="TextBlock.MaxWidth"/>.
        /// </summary>
        private double TextAreaWidth(double x)
        {
            var width = _currentBitmap?.PixelWidth ?? 0;
            // Example: on an 800 px image a label at X 700 wraps at 100 px, and one at X 750 wraps
            // at 80 px even though only 50 px remain.
            return Math.Max(80, width - x);
        }

        /// <summary>
        /// Laid-out height of <paramref name="text"/> rendered as the committed <see cref="TextBlock"/>
        /// (wrapped at <see cref="TextAreaWidth"/>), used by the vertical clamp at render time;
        /// falls back to one line height when measurement fails.
        /// </summary>
        private double MeasureAnnotationHeight(string text, double fontSize, double x)
        {
            try
            {
                // Same family, weight, size and wrap rule as AddTextVisual's TextBlock, so the
                // measured height matches what is drawn.
                var tb = new TextBlock
                {
                    Text = text,
                    FontFamily = AnnotationFont,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = fontSize,
                    TextWrapping = TextWrapping.Wrap
                };
                // Height is unbounded, so the result is the full wrapped height of the text.
                tb.Measure(new Size(TextAreaWidth(x), double.PositiveInfinity));
                return tb.DesiredSize.Height;
            }
            catch (Exception)
            {
                return fontSize * 1.5;
            }
        }

        /// <summary>Adds the rendered label at its anchor as a non-hit-testable <see cref="TextBlock"/>
        /// tagged with its annotation (see <see cref="RemoveTextVisual"/> and <see cref="TryEraseTextAt"/>).</summary>
        private void AddTextVisual(TextAnnotation ann)
        {
            try
            {
                var tb = new TextBlock
                {
                    Text = ann.Text,
                    FontFamily = AnnotationFont,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = ann.FontSize,
                    Foreground = FrozenBrush(ann.Color),
                    TextTrimming = TextTrimming.None, // matches the live TextBox's non-clipping wrap
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = TextAreaWidth(ann.X), // matches the live TextBox's wrap width
                    IsHitTestVisible = false,
                    Tag = ann
                };
                // The position comes from the annotation, which is why CommitEditBox stores the
                // clamped Y.
                Canvas.SetLeft(tb, ann.X);
                Canvas.SetTop(tb, ann.Y);
                Overlay.Children.Add(tb);
            }
            catch (Exception)
            {
                // Ignore: a render failure leaves the annotation in the log only (still sent on Save).
            }
        }

        /// <summary>Removes the on-screen visual for an annotation.</summary>
        private void RemoveTextVisual(TextAnnotation ann)
        {
            try
            {
                // Scans from the top and stops at the first TextBlock tagged with this exact
                // annotation, so labels with equal text are left alone.
                for (int i = Overlay.Children.Count - 1; i >= 0; i--)
                {
                    if (Overlay.Children[i] is TextBlock tb && ReferenceEquals(tb.Tag, ann))
                    {
                        Overlay.Children.RemoveAt(i);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore: overlay already discarded with the image on the next selection.
            }
        }

        /// <summary>Rebuilds the overlay for an entry's texts and drops the per-selection
        /// preview/edit references, which belong to the previous overlay.</summary>
        private void RebuildOverlay(ImageState state)
        {
            // References are nulled because the cleared overlay no longer holds those elements.
            // Callers commit or cancel an open box before this runs.
            Overlay.Children.Clear();
            _previewShape = null;
            _editBox = null;
            _pendingArrowEntry = null;
            // Label visuals are recreated from the model on every selection.
            foreach (var ann in state.Texts)
            {
                AddTextVisual(ann);
            }
        }

        /// <summary>Eraser hit test: the topmost label whose rendered bounds (inflated 3 px) contain the click
        /// loses its visual, annotation and undo record. Containment uses the label's
        /// laid-out size, or its desired size before layout.</summary>
        private bool TryEraseTextAt(Point pos)
        {
            try
            {
                var state = _current?.State;
                if (state == null)
                {
                    return false;
                }

                // Scans back to front, so with overlapping labels the most recently added one is
                // erased first. The preview and the edit box fail the type or tag tests and are
                // skipped.
                for (int i = Overlay.Children.Count - 1; i >= 0; i--)
                {
                    if (!(Overlay.Children[i] is TextBlock tb))
                    {
                        continue;
                    }

                    if (!(tb.Tag is TextAnnotation ann))
                    {
                        continue;
                    }

                    var w = tb.ActualWidth > 0 ? tb.ActualWidth : tb.DesiredSize.Width;
                    var h = tb.ActualHeight > 0 ? tb.ActualHeight : tb.DesiredSize.Height;
                    // Bounds start at the annotation's stored position, which is also the
                    // TextBlock's canvas position. Example: a label at (100,50) laid out 120×30
                    // becomes (97,47,126,36) after inflating.
                    var bounds = new Rect(ann.X, ann.Y, w, h);
                    bounds.Inflate(3, 3);
                    if (!bounds.Contains(pos))
                    {
                        continue;
                    }

                    state.Texts.Remove(ann);
                    Overlay.Children.RemoveAt(i);
                    // Removing the label from every entry covers both a label-only entry and an
                    // arrow entry the label joined. The label-only entry then empties and is
                    // dropped below, while an arrow entry keeps its stroke.
                    foreach (var entry in state.UndoLog)
                    {
                        entry.Texts.Remove(ann);
                    }

                    state.UndoLog.RemoveAll(entry => entry.Strokes.Count == 0 && entry.Texts.Count == 0);
                    RefreshEdits(state);
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // --- Filmstrip gestures ------------------------------------------------------------------

        /// <summary>
        /// Press: record the entry under the cursor (DataContext is the <see cref="SessionEntry"/>) and
        /// capture so a drag keeps tracking outside the strip; what the gesture becomes is decided on move
        /// or release.
        /// </summary>
        private void OnStripMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Presses on gutters find no entry and are ignored.
                var entry = EntryFromHit(e.OriginalSource as DependencyObject);
                if (entry == null)
                {
                    return;
                }

                _stripPressEntry = entry;
                _stripPressPos = e.GetPosition(Filmstrip);
                _stripPressActive = true;
                // Tested as a flag, so Alt held together with other modifiers still counts.
                _stripAltPress = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                _stripRangeSelecting = false;
                _stripPreSelection = null;
                _stripLastOver = entry;
                _stripRangeLo = _stripRangeHi = -1;
                // Captured so moves keep arriving outside the strip. ResetStripGesture releases
                // the capture.
                Filmstrip.CaptureMouse();
            }
            catch (Exception)
            {
                // Ignore: a press the strip cannot act on is simply ignored.
            }
        }

        /// <summary>
        /// Move (captured for the whole gesture): once the press has moved at least the system's minimum drag
        /// distance on either axis, an Alt press becomes a range-select gesture and a plain press
        /// starts an OLE drag-out of the selection.
        /// </summary>
        private void OnStripMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!_stripPressActive || _stripPressEntry == null)
                {
                    return;
                }

                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    // Belt and braces for a release outside the strip that missed the capture route.
                    ResetStripGesture();
                    return;
                }

                var pos = e.GetPosition(Filmstrip);
                if (!_stripRangeSelecting)
                {
                    // Movement within the system drag distance on both axes keeps the gesture a
                    // click.
                    if (Math.Abs(pos.X - _stripPressPos.X) <= SystemParameters.MinimumHorizontalDragDistance
                        && Math.Abs(pos.Y - _stripPressPos.Y) <= SystemParameters.MinimumVerticalDragDistance)
                    {
                        return;
                    }

                    if (!_stripAltPress)
                    {
                        // A plain drag exports the pressed entry (or the multi-selection it
                        // belongs to) as real files.
                        var pressed = _stripPressEntry;
                        // The reset releases the strip's capture before DoDragDrop takes over the
                        // mouse. DoDragDrop blocks until the drop or cancel ends.
                        ResetStripGesture();
                        StartThumbDragOut(pressed);
                        return;
                    }

                    // Range mode lasts for the rest of the gesture; the distance threshold is not
                    // checked again.
                    _stripRangeSelecting = true;
                    _stripPreSelection = SnapshotMultiSelection();
                }

                UpdateRangeSelection(pos);
            }
            catch (Exception)
            {
                // Ignore: drag/range tracking failure leaves the selection as-is.
            }
        }

        /// <summary>
        /// Release: a range gesture just ends; otherwise a click selects the entry and Alt+click flips its
        /// multi-selection membership.
        /// </summary>
        private void OnStripMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Values are read before ResetStripGesture clears them.
                var rangeSelecting = _stripRangeSelecting;
                var alt = _stripAltPress;
                var pressActive = _stripPressActive;
                var pressEntry = _stripPressEntry;
                ResetStripGesture();

                if (rangeSelecting)
                {
                    e.Handled = true; // the range gesture ends without selecting an entry
                    return;
                }

                if (!pressActive || pressEntry == null)
                {
                    return;
                }

                e.Handled = true;
                if (alt)
                {
                    // Alt-click can also add or remove the current entry; its IsSelected flag is
                    // independent of this.
                    pressEntry.IsMultiSelected = !pressEntry.IsMultiSelected;
                }
                else if (!ReferenceEquals(pressEntry, _current))
                {
                    // Reached only for an entry other than the current one; a plain click on the
                    // current entry changes nothing. The switch commits any pending label, and a
                    // load failure drops the clicked entry.
                    SelectEntry(pressEntry);
                }
            }
            catch (Exception)
            {
                // Ignore: the press reference is simply dropped.
            }
        }

        private HashSet<SessionEntry> SnapshotMultiSelection()
        {
            // Returns null instead of an empty set when nothing is multi-selected. Readers treat
            // null as an empty selection.
            HashSet<SessionEntry> set = null;
            foreach (var entry in _session)
            {
                if (entry.IsMultiSelected)
                {
                    (set ?? (set = new HashSet<SessionEntry>())).Add(entry);
                }
            }

            return set;
        }

        private void OnStripLostCapture(object sender, MouseEventArgs e)
        {
            // Losing capture mid-gesture ends it without selecting anything.
            if (_stripRangeSelecting || _stripPressActive)
            {
                ResetStripGesture();
            }
        }

        private void ResetStripGesture()
        {
            // The flags are cleared before the capture is released, so the LostMouseCapture raised
            // by the release finds nothing active.
            _stripPressActive = false;
            _stripAltPress = false;
            _stripRangeSelecting = false;
            _stripPressEntry = null;
            _stripPreSelection = null;
            _stripLastOver = null;
            _stripRangeLo = _stripRangeHi = -1;
            try
            {
                if (Filmstrip.IsMouseCaptured)
                {
                    Filmstrip.ReleaseMouseCapture();
                }
            }
            catch (Exception)
            {
                // Ignore: nothing captured is fine.
            }
        }

        /// <summary>Extend from the start entry to the hovered entry inclusive; entries outside the
        /// range restore their pre-gesture membership.</summary>
        private void UpdateRangeSelection(Point pos)
        {
            if (_stripPressEntry == null)
            {
                return;
            }

            // InputHitTest at the strip-relative point. Over gutters or outside the strip the last
            // entry found is reused.
            var over = EntryFromHit(Filmstrip.InputHitTest(pos) as DependencyObject) ?? _stripLastOver;
            if (over == null)
            {
                return;
            }

            _stripLastOver = over;
            var startIndex = _session.IndexOf(_stripPressEntry);
            var overIndex = _session.IndexOf(over);
            if (startIndex < 0 || overIndex < 0)
            {
                return;
            }

            var lo = Math.Min(startIndex, overIndex);
            var hi = Math.Max(startIndex, overIndex);
            // An unchanged range is skipped, so PropertyChanged is not raised on every move.
            if (lo == _stripRangeLo && hi == _stripRangeHi)
            {
                return;
            }

            _stripRangeLo = lo;
            _stripRangeHi = hi;
            for (int i = 0; i < _session.Count; i++)
            {
                var entry = _session[i];
                // Example: six entries, press on index 4, pointer over index 1. Entries 1 to 4
                // become multi-selected, and 0 and 5 take their pre-gesture membership. Moving
                // back to index 3 shrinks the range to 3–4 and restores 1 and 2.
                entry.IsMultiSelected = (i >= lo && i <= hi)
                    || (_stripPreSelection != null && _stripPreSelection.Contains(entry));
            }
        }

        /// <summary>Hit-test walk to the <see cref="SessionEntry"/> whose item container owns the thumb under
        /// the click (null over gutters).</summary>
        private SessionEntry EntryFromHit(DependencyObject source)
        {
            try
            {
                // The walk stops at the strip itself, so elements outside the item template never
                // yield an entry. The first element whose DataContext is a SessionEntry wins.
                for (DependencyObject current = source; current != null && !ReferenceEquals(current, Filmstrip);
                     current = VisualTreeHelper.GetParent(current))
                {
                    if (current is FrameworkElement element && element.DataContext is SessionEntry entry)
                    {
                        return entry;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore: a lost hit-test container is treated as no target.
            }

            return null;
        }

        // --- Filmstrip drag-out ------------------------------------------------------------------

        /// <summary>
        /// Serializes the dragged selection — the pressed entry alone, or every multi-selected entry in strip
        /// order when the pressed entry is one of them — as FileDrop files via OLE: edited entries become
        /// rendered PNGs in a DragTemp\&lt;guid&gt; folder under the data directory, all others their stored
        /// files. Entries without a file are dropped; an empty result cancels. While the drag is in flight
        /// the editor minimizes once the cursor leaves it, and comes back when nothing was dropped.
        /// </summary>
        private void StartThumbDragOut(SessionEntry pressed)
        {
            // Declared outside the try so the finally block can see a folder created partway
            // through.
            string tempDir = null;
            try
            {
                // A pending label is committed so the current entry's render includes it.
                CommitEditBox();
                List<SessionEntry> selection;
                if (!pressed.IsMultiSelected)
                {
                    // A pressed entry outside the multi-selection drags alone; the multi-selection is
                    // left intact.
                    selection = new List<SessionEntry> { pressed };
                }
                else
                {
                    // Kept in strip order, oldest first, whichever entry was pressed.
                    selection = _session.Where(s => s.IsMultiSelected).ToList();
                }

                var paths = new List<string>();
                int tempIndex = 0;
                foreach (var entry in selection)
                {
                    var storedPath = entry.Item.StoragePath;
                    // Edited means the state has any strokes or labels; the undo log is not
                    // consulted.
                    if (entry.State.HasEdits)
                    {
                        // The current entry's bitmap is already in memory; other entries are
                        // decoded from their files.
                        var bitmap = ReferenceEquals(entry, _current) && _currentBitmap != null
                            ? _currentBitmap
                            : LoadFullBitmap(storedPath);
                        var rendered = bitmap != null
                            ? RenderComposite(bitmap, entry.State.Strokes, entry.State.Texts)
                            : null;
                        if (rendered != null)
                        {
                            // The folder is created lazily, on the first entry that rendered, and
                            // one folder serves the whole drag.
                            tempDir ??= CreateDragTempDir();
                            if (tempDir != null)
                            {
                                // Example: two edited entries produce clipbowl-edit-1.png and
                                // clipbowl-edit-2.png in the same folder, while unedited entries
                                // keep their stored paths.
                                var tempPath = System.IO.Path.Combine(tempDir, $"clipbowl-edit-{++tempIndex}.png");
                                if (WritePng(rendered, tempPath))
                                {
                                    paths.Add(tempPath);
                                    continue;
                                }
                            }
                        }
                    }

                    // Stored originals, and edited entries whose render or temp write failed (original out).
                    if (!string.IsNullOrEmpty(storedPath) && FileExistsSafe(storedPath))
                    {
                        paths.Add(storedPath);
                    }
                }

                // Reached when no entry had a usable file. A folder made for failed writes is
                // removed at once.
                if (paths.Count == 0)
                {
                    if (tempDir != null)
                    {
                        DeleteDirSafe(tempDir);
                    }

                    tempDir = null; // nothing left in flight for the cleanup path
                    return;
                }

                var dropList = new StringCollection();
                foreach (var path in paths)
                {
                    dropList.Add(path);
                }

                // External targets read the FileDrop list, and the marker flags the data as the
                // app's own.
                var data = new DataObject();
                data.SetFileDropList(dropList);
                data.SetData("ClipBowl.Internal", true);

                // Reset for this drag, so a minimize from an earlier drag does not count.
                _dragMinimized = false;
                _dragPreState = WindowState;
                // The editor stays in place while the pointer is over its own screen rect and
                // minimizes only once it leaves that rect.
                _dragEscapeRect = ComputeDragEscapeRect();
                var effect = DragDropEffects.None;
                // The handler is attached only for this drag and removed in the finally block.
                // While DoDragDrop blocks, the drag source polls it.
                DragDrop.AddQueryContinueDragHandler(Filmstrip, OnDragQueryContinue);
                try
                {
                    try
                    {
                        // Only Copy is offered, so the stored originals and temp files are never
                        // moved by the target.
                        effect = DragDrop.DoDragDrop(Filmstrip, data, DragDropEffects.Copy);
                    }
                    catch (Exception)
                    {
                        // Ignore: a failed drag counts as no drop.
                    }
                }
                finally
                {
                    DragDrop.RemoveQueryContinueDragHandler(Filmstrip, OnDragQueryContinue);
                }

                // Nothing was dropped: bring the minimized editor back.
                if (_dragMinimized && (effect & (DragDropEffects.Copy | DragDropEffects.Move)) == 0)
                {
                    // A window that was already minimized before the drag comes back as Normal.
                    // Restoring happens only when this drag minimized the editor and the target
                    // accepted nothing.
                    WindowState = _dragPreState == WindowState.Minimized
                        ? WindowState.Normal
                        : _dragPreState;
                    Activate();
                }
            }
            catch (Exception)
            {
                // Ignore: a refused or failed drag drops nothing.
            }
            finally
            {
                if (tempDir != null)
                {
                    // Runs for any folder still holding files, including after a failed drag.
                    ScheduleDragTempCleanup(tempDir);
                }
            }
        }

        /// <summary>
        /// The screen rect (device pixels) the editor stays inside while its own drag-out is in flight: the
        /// window rect, unless it covers the whole screen, in which case the filmstrip's screen rect inflated
        /// by 24 px is used instead.
        /// </summary>
        private Rect ComputeDragEscapeRect()
        {
            // Falls back to this rect whenever the handle, the screen or the strip geometry is
            // unavailable.
            var windowRect = TryGetWindowDeviceRect();
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero)
                {
                    return windowRect;
                }

                var screen = System.Windows.Forms.Screen.FromHandle(handle);
                // Covering the screen means within 1 px of the screen bounds on both axes. A
                // window that large would never let the cursor leave it, so the strip's area is
                // used instead.
                var coversScreen = !windowRect.IsEmpty
                    && windowRect.Width >= screen.Bounds.Width - 1
                    && windowRect.Height >= screen.Bounds.Height - 1;
                if (!coversScreen)
                {
                    return windowRect;
                }

                // PointToScreen returns device pixels, the same unit GetCursorPos reports.
                var p0 = Filmstrip.PointToScreen(new Point(0, 0));
                var p1 = Filmstrip.PointToScreen(new Point(
                    Filmstrip.ActualWidth, Filmstrip.ActualHeight));
                var r = new Rect(p0, p1);
                // Before layout the strip has no size, so the window rect is kept.
                if (r.Width <= 0 || r.Height <= 0)
                {
                    return windowRect;
                }

                // Example: a strip spanning screen (0,900) to (1920,1000) becomes (−24,876) to
                // (1944,1024), so the editor minimizes once the cursor rises above 876.
                r.Inflate(24, 24);
                return r;
            }
            catch (Exception)
            {
                return windowRect;
            }
        }

        /// <summary>
        /// Polled by the drag source while the drag is in flight: once the pointer has left
        /// <see cref="_dragEscapeRect"/> (or no rect is known), the editor minimizes so the drop target is
        /// revealed. Escape and an already minimized editor are left alone.
        /// </summary>
        private void OnDragQueryContinue(object sender, QueryContinueDragEventArgs e)
        {
            try
            {
                // Minimizes at most once per drag, and never while the user is cancelling with
                // Escape.
                if (_dragMinimized || e.EscapePressed)
                {
                    return;
                }

                // An empty rect minimizes on the first poll.
                if (!_dragEscapeRect.IsEmpty)
                {
                    if (!NativeMethods.GetCursorPos(out var cursor))
                    {
                        return;
                    }

                    // Both the cursor and the rect are in device pixels.
                    if (_dragEscapeRect.Contains(cursor.X, cursor.Y))
                    {
                        return;
                    }
                }

                _dragMinimized = true;
                WindowState = WindowState.Minimized;
            }
            catch (Exception)
            {
                // A failure also sets the flag, so later polls stop retrying.
                _dragMinimized = true;
            }
        }

        /// <summary>
        /// Window rect in device pixels (the unit GetCursorPos reports), clipped to the monitor's work area.
        /// Without a window handle it falls back to the window's DIP geometry scaled by its DPI.
        /// </summary>
        private Rect TryGetWindowDeviceRect()
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (handle != IntPtr.Zero && NativeMethods.GetWindowRect(handle, out var native))
                {
                    // RECT edges are turned into a width and height, with negative sizes clamped
                    // to 0.
                    var wr = new Rect(native.Left, native.Top,
                        Math.Max(0, native.Right - native.Left), Math.Max(0, native.Bottom - native.Top));
                    if (NativeMethods.TryGetWorkArea(handle, out var workArea))
                    {
                        // Clipping to the work area leaves out any part of the window outside it.
                        wr.Intersect(new Rect(workArea.Left, workArea.Top,
                            Math.Max(0, workArea.Right - workArea.Left), Math.Max(0, workArea.Bottom - workArea.Top)));
                    }

                    // A window with no part in the work area yields an empty rect.
                    return wr.IsEmpty ? Rect.Empty : wr;
                }

                var w = ActualWidth;
                var h = ActualHeight;
                if (w <= 0 || h <= 0 || double.IsNaN(Left) || double.IsNaN(Top))
                {
                    return Rect.Empty;
                }
                // Fallback from DIPs: at 150% scale a window with Left 100 and ActualWidth 800
                // maps to X 150 and width 1200.
                var dpi = VisualTreeHelper.GetDpi(this);
                return new Rect(Left * dpi.DpiScaleX, Top * dpi.DpiScaleY, w * dpi.DpiScaleX, h * dpi.DpiScaleY);
            }
            catch (Exception)
            {
                return Rect.Empty;
            }
        }

        /// <summary>
        /// Creates and returns a fresh DragTemp\&lt;guid&gt; staging directory under the data directory, or null
        /// on failure.
        /// </summary>
        private static string CreateDragTempDir()
        {
            try
            {
                // The "N" format is 32 hex digits without hyphens, giving a fresh folder per drag.
                var dir = System.IO.Path.Combine(SettingsService.DataDir, "DragTemp", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Writes a PNG for a drag temp file. False on any failure (the entry then serializes its
        /// stored original instead).</summary>
        private static bool WritePng(BitmapSource bitmap, string path)
        {
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // FileMode.Create overwrites any file already at the path.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Leaves the drag temp directory in place after the drag returns: the drop target may still read
        /// its files asynchronously.
        /// </summary>
        private static void ScheduleDragTempCleanup(string dir)
        {
        }

        /// <summary>Recursively deletes the drag temp directory (missing directory tolerated).</summary>
        private static void DeleteDirSafe(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    // Recursive, so the rendered PNGs go with the folder.
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception)
            {
                // Ignore: cleanup is best-effort.
            }
        }

        // --- Save flows --------------------------------------------------------------------------

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            SaveCurrent();
        }

        private void OnSaveAllClick(object sender, RoutedEventArgs e)
        {
            SaveAll();
        }

        /// <summary>Renders the current entry alone, adds the composite as the newest clip and
        /// puts it on the clipboard. Unedited entries are ignored; a failure leaves everything unchanged
        /// and gives no indication.</summary>
        private void SaveCurrent()
        {
            // A pending label is committed first, so it is part of the render and counts toward
            // HasEdits.
            CommitEditBox();

            var entry = _current;
            var bitmap = _currentBitmap;
            // Unedited entries return without a flash, so pressing Save shows nothing.
            if (entry == null || bitmap == null || !entry.State.HasEdits)
            {
                return;
            }

            try
            {
                // Renders from the bitmap already in memory, at its natural pixel size.
                var rendered = RenderComposite(bitmap, entry.State.Strokes, entry.State.Texts);
                if (rendered == null)
                {
                    return;
                }

                var added = _storage.AddImage(rendered);
                // Only Save writes the clipboard; Save all adds clips without touching it. If
                // AddImage returns null, the item argument is null and only the image goes on the
                // clipboard.
                PutOnClipboard(rendered, added);
                // The flash shows only after both steps have returned.
                Flash(SaveButton, "Saved");
            }
            catch (Exception)
            {
                // Ignore: the clip set and clipboard stay unchanged; no indication is shown.
            }
        }

        /// <summary>Renders each edited entry over its original and adds it as a new clip, then
        /// flashes the number saved. "Nothing new" appears only when there were edited entries but none
        /// saved.</summary>
        private void SaveAll()
        {
            CommitEditBox();

            try
            {
                int edited = 0;
                int saved = 0;

                // Edits stay on the entries after saving, so a second Save all adds further copies
                // of the same composites.
                foreach (var entry in _session.Where(s => s.State.HasEdits).ToList())
                {
                    edited++;

                    // The current entry's full bitmap is already in memory.
                    var bitmap = ReferenceEquals(entry, _current) && _currentBitmap != null
                        ? _currentBitmap
                        : LoadFullBitmap(entry.Item.StoragePath);
                    // An unloadable entry counts as edited but not saved. Example: three edited
                    // entries with one file missing flash "Saved 2". If none load, the flash reads
                    // "Nothing new".
                    if (bitmap == null)
                    {
                        continue;
                    }

                    var rendered = RenderComposite(bitmap, entry.State.Strokes, entry.State.Texts);
                    if (rendered == null)
                    {
                        continue;
                    }

                    // An entry that cannot be added is skipped while the rest are still saved.
                    if (_storage.AddImage(rendered) != null)
                    {
                        saved++;
                    }
                }

                // With no edited entries at all, no flash appears.
                if (saved > 0)
                {
                    Flash(SaveAllButton, $"Saved {saved}");
                }
                else if (edited > 0)
                {
                    Flash(SaveAllButton, "Nothing new");
                }
            }
            catch (Exception)
            {
                // Ignore: no indication is shown.
            }
        }

        /// <summary>Puts the rendered composite on the clipboard preserving BOTH the rendered image and the saved file path.</summary>
        private void PutOnClipboard(BitmapSource rendered, ClipItem item)
        {
            try
            {
                // Carries the image, plus a one-path FileDrop when the saved file exists.
                var data = new DataObject();
                data.SetImage(rendered);
                if (item?.StoragePath != null && File.Exists(item.StoragePath))
                {
                    data.SetFileDropList(new StringCollection { item.StoragePath });
                }

                // The same marker the drag-out sets.
                data.SetData("ClipBowl.Internal", true);

                // Written through the monitor instead of the Clipboard API.
                _monitor.WriteAfterPendingCapture(data);
            }
            catch (Exception)
            {
                // Ignore: the saved clip is already in the list; only the clipboard push failed.
            }
        }

        /// <summary>
        /// Renders the image with its ink and texts flattened into one composite: the
        /// original bitmap at natural size, the ink via an off-screen <see cref="InkCanvas"/>, then the texts
        /// drawn in the committed-overlay style (font, color, wrapping).
        /// </summary>
        private static BitmapSource RenderComposite(BitmapSource bitmap, StrokeCollection strokes, IReadOnlyList<TextAnnotation> texts)
        {
            try
            {
                // Pixel sizes are used as DIPs and the target uses 96 DPI, so one layout unit is
                // one output pixel.
                var width = bitmap.PixelWidth;
                var height = bitmap.PixelHeight;
                if (width <= 0 || height <= 0)
                {
                    return null;
                }

                // Layers stack in the same order as the live surface: image, ink, then labels.
                var container = new Grid
                {
                    Width = width,
                    Height = height
                };

                container.Children.Add(new Image
                {
                    Source = bitmap,
                    Stretch = Stretch.Fill
                });

                // Clone gives the off-screen canvas its own copy, so the live collection is never
                // attached to a second InkCanvas.
                container.Children.Add(new InkCanvas
                {
                    Background = Brushes.Transparent,
                    Strokes = strokes.Clone()
                });

                // The label layer is skipped entirely when there are no labels.
                if (texts.Count > 0)
                {
                    var layer = new Canvas { Width = width, Height = height };
                    foreach (var ann in texts)
                    {
                        var tb = new TextBlock
                        {
                            Text = ann.Text,
                            FontFamily = AnnotationFont,
                            FontWeight = FontWeights.SemiBold,
                            FontSize = ann.FontSize,
                            Foreground = FrozenBrush(ann.Color),
                            TextTrimming = TextTrimming.None,
                            TextWrapping = TextWrapping.Wrap,
                            // Wraps at the space left to the image's right edge (at least 80 px),
                            // as TextAreaWidth does for the live label and its measured height.
                            MaxWidth = Math.Max(80, width - ann.X)
                        };
                        Canvas.SetLeft(tb, ann.X);
                        Canvas.SetTop(tb, ann.Y);
                        layer.Children.Add(tb);
                    }

                    container.Children.Add(layer);
                }

                // The container is never shown, so layout must be run by hand. Without it the
                // elements have no size and render nothing.
                container.Measure(new Size(width, height));
                container.Arrange(new Rect(0, 0, width, height));
                container.UpdateLayout();

                // Pbgra32 keeps any transparency of the original.
                var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                target.Render(container);
                // Frozen, so it can be stored, encoded and put on the clipboard as a fixed image.
                target.Freeze();
                return target;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void UpdateSaveButtons()
        {
            // Save needs an edited current entry.
            SaveButton.IsEnabled = _current != null && _current.State.HasEdits;

            var editedCount = _session.Count(s => s.State.HasEdits);
            // While Save all is flashing its caption is left for RestoreFlash, and OnFlashTick
            // recounts afterwards.
            if (!ReferenceEquals(_flashButton, SaveAllButton))
            {
                SaveAllButton.Content = $"Save all ({editedCount})";
            }

            SaveAllButton.IsEnabled = editedCount > 0;

            SaveAllButton.Visibility = _session.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Shows a transient indication (e.g. "Saved", "Saved 3", "Nothing new") on a button for about one second.</summary>
        private void Flash(Button button, string text)
        {
            // Example: if Save is pressed while Save all shows "Saved 2", that flash ends at once
            // with its caption restored, and Save then shows "Saved" for a full second.
            _flashTimer.Stop();
            RestoreFlash();

            _flashButton = button;
            _flashRestore = button.Content;
            button.Content = text;

            _flashTimer.Start();
        }

        private void OnFlashTick(object sender, EventArgs e)
        {
            // Stopped on the first tick, so each flash lasts one interval.
            _flashTimer.Stop();
            RestoreFlash();
            // Recounted after the restore, because edits may have changed while the flash was
            // showing.
            UpdateSaveButtons();
        }

        private void RestoreFlash()
        {
            if (_flashButton != null)
            {
                // The restored caption may be an old count; OnFlashTick recounts right after.
                _flashButton.Content = _flashRestore;
            }

            _flashButton = null;
            _flashRestore = null;
        }

        private static bool FileExistsSafe(string path)
        {
            try
            {
                // Any exception, such as from a malformed path, counts as missing.
                return File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private static BitmapSource LoadFullBitmap(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }

                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards. IgnoreImageCache forces a fresh read instead of reusing an earlier
                // decode of the same URI, and Freeze makes the bitmap immutable.
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Loads a filmstrip thumbnail, decoded at 152px high (twice the 74px thumb edge) for sharpness.</summary>
        private static BitmapSource LoadThumbnail(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }

                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Setting only the height keeps the aspect ratio. Example: a 1920×1080 image
                // decodes to about 270×152.
                image.DecodePixelHeight = 152;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Text label annotation anchored by its top-left corner in image pixels.</summary>
        private sealed class TextAnnotation
        {
            public string Text { get; set; } = string.Empty;
            /// <summary>
            /// Image pixels. Y is the value after CommitEditBox's vertical clamp.
            /// </summary>
            public double X { get; set; }
            public double Y { get; set; }
            public Color Color { get; set; }
            /// <summary>
            /// Taken from the box at commit, so later size picks do not change a committed label.
            /// </summary>
            public double FontSize { get; set; }
        }

        /// <summary>Undo-log entry holding one committed operation's artefacts: a drag shape's
        /// stroke, a text commit's annotation, or — for the arrow+text tool — the arrow stroke plus a text
        /// annotation its subsequent commit attaches here, so one Ctrl+Z removes both.</summary>
        private sealed class UndoEntry
        {
            /// <summary>
            /// Holds references. Undo, the eraser and the stroke-removal sync all match items by
            /// reference.
            /// </summary>
            public List<Stroke> Strokes { get; } = new List<Stroke>();
            public List<TextAnnotation> Texts { get; } = new List<TextAnnotation>();
        }

        /// <summary>Per-image edit state: committed ink strokes, text labels, and the parallel undo log.</summary>
        private sealed class ImageState
        {
            /// <summary>
            /// The same instance the InkCanvas edits while this image is current.
            /// </summary>
            public StrokeCollection Strokes { get; } = new StrokeCollection();
            public List<TextAnnotation> Texts { get; } = new List<TextAnnotation>();
            /// <summary>
            /// Oldest first; UndoLast pops from the end.
            /// </summary>
            public List<UndoEntry> UndoLog { get; } = new List<UndoEntry>();

            /// <summary>
            /// Depends only on content, not on the log. After Clear both are empty, so the entry
            /// reads as unedited again.
            /// </summary>
            public bool HasEdits => Strokes.Count > 0 || Texts.Count > 0;
        }

        /// <summary>
        /// One filmstrip entry: the image item, its live edit state, its thumbnail and its flags
        /// (anchored selection, multi-selection membership, edited indicator), bound by the strip's item
        /// template.
        /// </summary>
        private sealed class SessionEntry : INotifyPropertyChanged
        {
            private bool _isSelected;
            private bool _isMultiSelected;
            private bool _hasEdits;

            public SessionEntry(ClipItem item, ImageState state, BitmapSource thumbnail)
            {
                Item = item;
                State = state;
                Thumbnail = thumbnail;
                // Taken from the shared state, so reopening shows the pencil on entries edited in
                // an earlier session.
                _hasEdits = state.HasEdits;
                // Example: a 304×152 thumbnail gives a 148 px slot, a 1000×152 one is capped at
                // 220, and a 40×152 one is raised to 32.
                ThumbWidth = thumbnail != null && thumbnail.PixelHeight > 0
                    ? Math.Clamp(thumbnail.PixelWidth * 74.0 / thumbnail.PixelHeight, 32, 220)
                    : 74;
            }

            public ClipItem Item { get; }

            public ImageState State { get; }

            public BitmapSource Thumbnail { get; }

            /// <summary>Thumbnail slot width for a 74px high thumb: the aspect-ratio width clamped to 32-220px
            /// (74px when there is no thumbnail).</summary>
            public double ThumbWidth { get; }

            /// <summary>Anchored single selection, distinct from multi-selection membership.</summary>
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Each setter raises PropertyChanged only on a real change, so repeated
                    // assignments in loops cause no rebinding.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        Raise(nameof(IsSelected));
                    }
                }
            }

            public bool IsMultiSelected
            {
                get => _isMultiSelected;
                set
                {
                    if (_isMultiSelected != value)
                    {
                        _isMultiSelected = value;
                        Raise(nameof(IsMultiSelected));
                    }
                }
            }

            public bool HasEdits
            {
                get => _hasEdits;
                set
                {
                    if (_hasEdits != value)
                    {
                        _hasEdits = value;
                        Raise(nameof(HasEdits));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void Raise(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Member names must match the Tag strings on the tool buttons, because OnToolChecked
        /// parses them by name.
        /// </summary>
        private enum EditorTool
        {
            Pen,
            Rect,
            Ellipse,
            Arrow,
            Text,
            TextArrow
        }
    }
}
