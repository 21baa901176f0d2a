/*
 * Drives a bottom-docked, always-on-top clipboard strip. ShowDock and HideDock flip
 * _isDockVisible, bump _animGen and hook one rendered frame that starts the fade, scale and slide
 * animations; completion handlers act only while their generation still matches. Storage and
 * settings events rebuild the tile view-models, but DeferWhilePressed postpones that during an
 * animation, a drag or a held press, and FlushPendingRebuild runs it once those states end. A tile
 * press, tracked in _pressedVm, becomes a drag-out on move, or a select, editor open or copy-back
 * on release. Deletes glide the surviving tiles from snapshotted positions, and one timer advances
 * every animated GIF preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClipBowl.Interop;
using ClipBowl.Models;
using ClipBowl.Services;
using Forms = System.Windows.Forms;

namespace ClipBowl.UI;

/// <summary>
/// The ClipBowl dock: a frameless, auto-hiding, always-on-top bar of
/// recent clipboard tiles anchored to the bottom edge of the screen the
/// cursor is on. Show/hide run as warm-frame-started animations; placement
/// converts the device-pixel work area per DPI.
/// </summary>
public partial class DockWindow : Window
{
    // Animation constants.
    private const double ChromeSide = 24;
    /// <summary>
    /// Added to the work-area height in ApplyPlacement's height cap, because RootGrid's top margin
    /// is part of the window.
    /// </summary>
    private const double ChromeTop = 24;
    private const double BottomGap = 16;
    /// <summary>
    /// Show and hide durations. HideMs also sets the delay before a snip when the dock was just
    /// hidden.
    /// </summary>
    private const double ShowMs = 160;
    private const double HideMs = 120;
    /// <summary>
    /// The panel is parked at ShowStartScale and ShowStartRise (pixels below rest) while hidden,
    /// and the show animation starts from there. The hide animation only travels to HideEndScale
    /// and HideEndDrop before the panel is parked again.
    /// </summary>
    private const double ShowStartScale = 0.97;
    private const double HideEndScale = 0.98;
    private const double ShowStartRise = 10;
    private const double HideEndDrop = 8;

    // Internal tile-reflow animation after delete.
    private const double ReflowMs = 200;

    // Animated-GIF tile preview: decode small and cache per item.
    private const int GifPreviewHeight = 150;
    /// <summary>
    /// Passed to GifPreview.Load with GifPreviewHeight to bound the size and frame count of each
    /// cached preview decode.
    /// </summary>
    private const int GifMaxFrames = 48;
    /// <summary>
    /// Nominal tick period of 50 ms, about 20 ticks per second. Frames are advanced by the measured
    /// elapsed time, not by this value.
    /// </summary>
    private const double GifTickMs = 50;

    // Virtual-key codes polled through GetAsyncKeyState.
    private const int VkLButton = 0x01;
    /// <summary>
    /// GetAsyncKeyState sets bit 0x8000 of its result while the key is physically down, so callers
    /// mask with 0x8000.
    /// </summary>
    private const int VkMenu = 0x12;

    /// <summary>
    /// Injected services. ItemsChanged and SettingsChanged drive rebuilds, and _monitor receives
    /// click copies.
    /// </summary>
    private readonly StorageService _storage;
    private readonly SettingsService _settings;
    private readonly ClipboardMonitor _monitor;

    /// <summary>
    /// Keyed by item id. Only successful decodes are stored, and Rebuild drops entries for items
    /// that left the dock.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _thumbCache = new(StringComparer.Ordinal);
    /// <summary>
    /// May hold null values for failed decodes, so a failed GIF is not decoded again on every
    /// rebuild.
    /// </summary>
    private readonly Dictionary<string, GifPreview.GifFrames> _gifCache = new(StringComparer.Ordinal);

    /// <summary>Tiles currently bound to the strip.</summary>
    private List<DockTileVm> _tiles = new();

    /// <summary>Ids of the Alt-selected tiles; kept across rebuilds.</summary>
    private readonly HashSet<string> _selectedIds = new(StringComparer.Ordinal);

    /// <summary>Screen-space left edge of each visible tile, captured before a delete.</summary>
    private readonly Dictionary<string, double> _flipPositions = new(StringComparer.Ordinal);

    /// <summary>One shared ~20 fps tick for every playing GIF tile.</summary>
    private DispatcherTimer? _gifTimer;
    /// <summary>
    /// Recomputed by every Rebuild and used as the first gate in UpdateGifTimer.
    /// </summary>
    private bool _hasGifTiles;
    /// <summary>
    /// Set by GetGifFrames on a cache miss and consumed by ScheduleGifDecodeTrim at the end of the
    /// same Rebuild.
    /// </summary>
    private bool _gifDecodedThisBuild;

    /// <summary>Debounced timer that trims decode garbage after a GIF decode batch.</summary>
    private DispatcherTimer? _gifTrimTimer;

    /// <summary>Tick timestamp for wall-clock frame pacing.</summary>
    private long _gifLastTickMs;

    /// <summary>
    /// Created in the constructor, so ShowDock can tell its own window apart from the previous
    /// foreground window even before the first show.
    /// </summary>
    private IntPtr _ownHandle;
    /// <summary>
    /// Only overwritten with another window's handle. It is kept across summons and read by
    /// HideDockAndRestoreForeground.
    /// </summary>
    private IntPtr _prevForeground;
    /// <summary>
    /// Logical state. It turns false as soon as a hide starts, while IsVisible stays true until the
    /// hide animation completes.
    /// </summary>
    private bool _isDockVisible;
    /// <summary>
    /// True only for the duration of the blocking DoDragDrop call.
    /// </summary>
    private bool _dragInProgress;
    private int _animGen;            // guards every async animation callback
    /// <summary>
    /// The warm-frame fields record which generation and direction OnWarmFrame should start.
    /// _warmHooked keeps unsubscribing idempotent.
    /// </summary>
    private int _warmGen = -1;       // generation the hooked frame belongs to
    private bool _warmHooked;
    private bool _warmIsShow;
    /// <summary>
    /// True from BeginWarmFrame until the animation settles or parks. It defers rebuilds and stops
    /// GIF ticks.
    /// </summary>
    private bool _animInFlight;
    /// <summary>
    /// Set only after PositionDock captures a work area; ApplyPlacement does nothing before that.
    /// </summary>
    private bool _placementValid;
    /// <summary>
    /// Working area of the cursor's screen in device pixels. ApplyPlacement divides it by the
    /// current DPI scale.
    /// </summary>
    private System.Drawing.Rectangle _waDevice;

    /// <summary>Last deactivation that triggered a hide — see ToggleFromTray.</summary>
    private DateTime _lastDeactivateHideUtc = DateTime.MinValue;

    /// <summary>Last tray single-click that directly showed the dock — see ToggleFromTray.</summary>
    private DateTime _lastTrayShowUtc = DateTime.MinValue;

    /// <summary>Wall-clock stamp of the last completed hide — see SnipWithDockHidden.</summary>
    private DateTime _lastHiddenUtc = DateTime.MinValue;

    /// <summary>Tile press state for the mouse-up click action.</summary>
    private DockTileVm? _pressedVm;
    /// <summary>
    /// In window coordinates, compared against the drag thresholds in OnTileMouseMove.
    /// </summary>
    private Point _pressPoint;

    /// <summary>True when Alt was held on the mousedown that pressed a tile;
    /// that press toggles the tile's selection instead of copying.</summary>
    private bool _pressWithAlt;

    /// <summary>True while the Alt that was already down when the dock was
    /// summoned is still held; such a press does not count as an Alt press.
    /// Cleared on the next Alt keydown or keyup.</summary>
    private bool _altLatchedFromSummon;

    /// <summary>Delayed hide after a click copy; the latest copy restarts it.</summary>
    private DispatcherTimer? _pendingHideTimer;

    /// <summary>Set when an ItemsChanged/settings change arrived while an
    /// animation, a drag or a press had the dock frozen; the rebuild runs
    /// once things go idle.</summary>
    private bool _rebuildPending;

    /// <summary>Tile-reflow generation. Bumped by delete or CancelReflow;
    /// the deferred reflow checks it before running.</summary>
    private int _flipGen;

    /// <summary>Delete captured old tile positions; consumed by the next
    /// ItemsChanged rebuild, which glides the survivors from them.</summary>
    private bool _flipPending;

    /// <summary>While tiles glide, ApplyPlacement keeps the window's bounds
    /// and GIF ticks pause.</summary>
    private bool _reflowFreeze;

    /// <summary>Releases the reflow freeze once the glide has run.</summary>
    private DispatcherTimer? _reflowReleaseTimer;

    /// <summary>
    /// Subscribes to the services, forces the native window into existence and starts hidden.
    /// Nothing is shown until ShowDock.
    /// </summary>
    public DockWindow(StorageService storage, SettingsService settings, ClipboardMonitor monitor)
    {
        _storage = storage;
        _settings = settings;
        _monitor = monitor;

        InitializeComponent();

        _storage.ItemsChanged += OnItemsChanged;
        _settings.SettingsChanged += OnSettingsChanged;

        // Observe every left-button release, already-handled ones too, so the
        // press state is always cleared.
        AddHandler(MouseLeftButtonUpEvent,
            new MouseButtonEventHandler(OnAnyMouseUp), handledEventsToo: true);

        // Create the HWND now; the window is shown only on activations.
        var helper = new WindowInteropHelper(this);
        // EnsureHandle creates the HWND without showing the window.
        helper.EnsureHandle();
        _ownHandle = helper.Handle;

        // Leaves the window hidden after handle creation. The first appearance always goes through
        // ShowDock's placement and animation path.
        Hide();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        try
        {
            // Applied once the native source exists. Any failure is swallowed and the dock still
            // works as a normal topmost window.
            NativeMethods.SetToolWindow(new WindowInteropHelper(this).Handle);
        }
        catch (Exception)
        {
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _animGen++;             // cancel any pending animation callbacks
        UnhookWarmFrame();      // an abandoned warm frame must not leak its subscription
        StopGifTimer();
        // Detaching the tick handler and dropping the timer means nothing keeps a reference back
        // to the closed window.
        if (_gifTimer != null)
        {
            _gifTimer.Tick -= OnGifTick;
            _gifTimer = null;
        }
        _gifCache.Clear();      // releases per-item GIF frame decodes for GC
        base.OnClosed(e);
    }

    // ------------------------------------------------------- visibility & placement

    /// <summary>Toggle the dock.</summary>
    public void Toggle()
    {
        // Decides from the logical flag, not IsVisible, so a toggle during a running hide
        // animation summons the dock again.
        if (_isDockVisible) { HideDock(); } else { ShowDock(); }
    }

    /// <summary>
    /// Tray left-click entry. Clicking the tray icon deactivates a visible
    /// dock, which hides it; a generic Toggle would then show it again. So a
    /// click landing shortly after a deactivation hide does nothing, unless it
    /// is the second click of a double-click whose first click showed the dock.
    /// </summary>
    public void ToggleFromTray()
    {
        // Example: a tray click deactivates the dock at t=0, and the resulting tray callback
        // arrives at t=120 ms. That is under 300 ms with the dock hidden, so it is swallowed
        // instead of re-showing the dock.
        var now = DateTime.UtcNow;
        if (!_isDockVisible && now - _lastDeactivateHideUtc < TimeSpan.FromMilliseconds(300))
        {
            // Uses the system double-click time. With a 500 ms setting, a first click that showed
            // the dock at t=0 lets a second click at t=400 ms re-show it.
            var dbl = TimeSpan.FromMilliseconds(Forms.SystemInformation.DoubleClickTime);
            if (now - _lastTrayShowUtc < dbl)
            {
                // Second click of a tray double-click: it must not leave
                // hidden what the first click just revealed.
                _lastTrayShowUtc = now;
                ShowDock();
            }
            return;
        }
        // Stamps only clicks that are about to show the dock, which is what the double-click check
        // above compares against.
        if (!_isDockVisible)
            _lastTrayShowUtc = now;
        Toggle();
    }

    /// <summary>
    /// Start a region capture with the dock out of the way. When the dock has
    /// been hidden for a while the capture starts at once; otherwise the dock
    /// is hidden instantly and the capture starts after the hide time.
    /// </summary>
    public void SnipWithDockHidden()
    {
        // All three conditions must hold: logically hidden, the hide animation finished, and at
        // least 150 ms passed since then. Otherwise capture waits for the hide.
        if (!_isDockVisible && !IsVisible
            && DateTime.UtcNow - _lastHiddenUtc > TimeSpan.FromMilliseconds(150))
        {
            StartCapture();
            return;
        }
        // Hides with no animation, then waits HideMs (120 ms) before starting the capture.
        HideDockInstant();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HideMs) };
        // One-shot timer: the tick stops it before starting the capture, so it fires once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            StartCapture();
        };
        timer.Start();
    }

    /// <summary>
    /// Capture failures are swallowed, so neither the button nor the hotkey path can throw from
    /// here.
    /// </summary>
    private static void StartCapture()
    {
        try
        {
            ScreenshotService.StartRegionCapture();
        }
        catch (Exception)
        {
        }
    }

    public void ShowDock()
    {
        try
        {
            // A second summon while up does nothing besides activation. There is no rebuild,
            // replacement or restart of the animation.
            if (_isDockVisible)
            {
                try { Activate(); } catch { }
                return;
            }

            // Remember who had focus so Escape can restore it; our own
            // handle is excluded.
            var fg = NativeMethods.GetForegroundWindow();
            // Keeps the last outside foreground window. A zero handle or the dock itself leaves
            // the previous value in place.
            if (fg != IntPtr.Zero && fg != _ownHandle) _prevForeground = fg;

            // An Alt already held at summon time must not count as an Alt press on a tile.
            _altLatchedFromSummon = (NativeMethods.GetAsyncKeyState(VkMenu) & 0x8000) != 0;
            // Clears leftovers from the last session: a delayed hide from a click copy, a stale
            // press, a deferred rebuild and any half-run reflow.
            _pendingHideTimer?.Stop();
            _pendingHideTimer = null;
            _pressedVm = null;   // a tile press from a previous session expires here
            _rebuildPending = false;
            CancelReflow();
            // Set before Rebuild and placement, so they see the dock as visible. Their own guards
            // check this flag.
            _isDockVisible = true;

            // Rebuild runs before PositionDock so the measurement that sizes the window already
            // includes the new tiles.
            Rebuild();
            ResetGifPlayback();    // each summon restarts animated previews at frame 0
            PositionDock();

            // Warm-frame start: set the starting values, show, and begin the
            // real animation on the next rendered frame.
            var gen = ++_animGen;
            // When IsVisible is still true, a hide animation is running. Freezing keeps the panel
            // where it is instead of snapping back to the parked state.
            if (IsVisible)
            {
                // Re-summon mid hide animation: continue from the current values.
                FreezePanelAtCurrent();
            }
            else
            {
                ParkPanelAtShowStart();
            }
            // The window is shown already sized and positioned, with the panel transparent and
            // offset. Opacity 0 stops a flash before the animation starts.
            Show();
            // Activate returns false when activation is refused. The retry runs at Input priority
            // after queued input, and it gives up if the dock was hidden or became active
            // meanwhile.
            if (!Activate())
            {
                // Activation can be refused; retry once and hide if it still fails.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_isDockVisible || IsActive) return;
                    try
                    {
                        if (!Activate())
                            HideDock();
                    }
                    catch { HideDock(); }
                }), DispatcherPriority.Input);
            }
            // Show or Activate may have hidden the dock, for example through Deactivated, or
            // started another animation. In that case no show animation is begun.
            if (!_isDockVisible || gen != _animGen) return;
            // Enables the bitmap cache before the first animated frame, and the completion handler
            // disables it.
            SetAnimationCache(true);
            BeginWarmFrame(gen, show: true);
        }
        catch (Exception)
        {
            // Fallback if anything above throws: jump straight to the settled visible state with
            // no animation and no cache.
            try
            {
                UnhookWarmFrame();
                SettlePanelShown();
                SetAnimationCache(false);
                Show();
                Activate();
            }
            catch { }
        }
    }

    public void HideDock()
    {
        try
        {
            // Already logically hidden, which includes an in-progress hide animation, so a
            // repeated hide changes nothing.
            if (!_isDockVisible) return;

            _isDockVisible = false;
            // Stops clicks on tiles that are fading out. ParkPanelAtShowStart and SettlePanelShown
            // turn hit-testing back on.
            PanelRoot.IsHitTestVisible = false;
            // Selection and the Alt latch last for one summon only.
            _selectedIds.Clear();
            _altLatchedFromSummon = false;
            _pressedVm = null;
            _rebuildPending = false;
            CancelReflow();

            // Animate to hidden from wherever the panel currently is.
            var gen = ++_animGen;
            // Starts from the live values, so hiding halfway through a show reverses smoothly
            // instead of jumping.
            FreezePanelAtCurrent();
            SetAnimationCache(true);
            BeginWarmFrame(gen, show: false);
        }
        catch (Exception)
        {
            // Fallback: hide at once in the parked state, and stamp the time that
            // SnipWithDockHidden checks.
            try
            {
                UnhookWarmFrame();
                ParkPanelAtShowStart();
                SetAnimationCache(false);
                Hide();
                _lastHiddenUtc = DateTime.UtcNow;
            }
            catch { }
        }
    }

    /// <summary>
    /// Hide immediately with no animation and leave the panel parked at its
    /// show-start values.
    /// </summary>
    private void HideDockInstant()
    {
        try
        {
            // Bumping the generation makes any Completed handler or warm frame already queued
            // ignore itself.
            _animGen++;             // cancel any pending animation callbacks
            UnhookWarmFrame();
            _isDockVisible = false;
            _selectedIds.Clear();
            _altLatchedFromSummon = false;
            _pressedVm = null;
            _rebuildPending = false;
            CancelReflow();
            ParkPanelAtShowStart();
            SetAnimationCache(false);
            Hide();
            // Marks the hide as just completed, so an immediate snip still waits out its delay.
            _lastHiddenUtc = DateTime.UtcNow;
        }
        catch (Exception)
        {
        }
    }

    // ------------------------------------------------------- animation plumbing

    private void BeginWarmFrame(int gen, bool show)
    {
        // Only one warm-frame subscription can exist; a newer request replaces an older one.
        UnhookWarmFrame();
        _warmGen = gen;
        _warmIsShow = show;
        _animInFlight = true;   // held until the animation wraps up
        // _animInFlight is now true, so this stops GIF ticking for the whole animation.
        UpdateGifTimer();
        // The animation begins on the next Rendering callback, after the just-set starting values
        // have been laid out.
        CompositionTarget.Rendering += OnWarmFrame;
        _warmHooked = true;
    }

    private void UnhookWarmFrame()
    {
        if (!_warmHooked) return;
        _warmHooked = false;
        CompositionTarget.Rendering -= OnWarmFrame;
    }

    private void OnWarmFrame(object? sender, EventArgs e)
    {
        // One-shot: the handler removes itself before doing anything else, so it runs for exactly
        // one frame.
        UnhookWarmFrame();
        var gen = _warmGen;
        var show = _warmIsShow;
        // A newer show or hide bumped _animGen after this frame was requested, so the request is
        // dropped.
        if (gen != _animGen) return;
        try
        {
            if (show) StartShowAnimation(gen);
            else StartHideAnimation(gen);
        }
        catch (Exception)
        {
            // If an animation cannot start, the end state is applied directly so the panel is
            // never left half-way and invisible.
            try
            {
                SetAnimationCache(false);
                if (show)
                {
                    SettlePanelShown();
                }
                else
                {
                    ParkPanelAtShowStart();
                    Hide();
                    _lastHiddenUtc = DateTime.UtcNow;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Animates from the current values to the settled show state
    /// (opacity 1, scale 1, slide 0), then stamps that state explicitly.
    /// </summary>
    private void StartShowAnimation(int gen)
    {
        // Each animation has only a To value, so it runs from the current value, whether parked or
        // frozen, to rest.
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var dur = new Duration(TimeSpan.FromMilliseconds(ShowMs));

        var fade = new DoubleAnimation(1.0, dur) { EasingFunction = easing };
        var scale = new DoubleAnimation(1.0, dur) { EasingFunction = easing };
        var slide = new DoubleAnimation(0.0, dur) { EasingFunction = easing };
        // All four animations share one duration, so only slide's completion is observed.
        slide.Completed += (_, _) =>
        {
            if (gen != _animGen) return;
            // Replaces the animation clocks with explicit final values, clears _animInFlight and
            // restarts GIFs. Only after that can a deferred rebuild run.
            SettlePanelShown();
            SetAnimationCache(false);
            FlushPendingRebuild();
        };

        PanelRoot.BeginAnimation(OpacityProperty, fade);
        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        PanelSlide.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    private void StartHideAnimation(int gen)
    {
        // Ease-in over 120 ms. The panel fades fully but moves only 8 px and shrinks to 0.98
        // before it is parked at the show-start values.
        var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
        var dur = new Duration(TimeSpan.FromMilliseconds(HideMs));

        var fade = new DoubleAnimation(0.0, dur) { EasingFunction = easing };
        var scale = new DoubleAnimation(HideEndScale, dur) { EasingFunction = easing };
        var slide = new DoubleAnimation(HideEndDrop, dur) { EasingFunction = easing };
        slide.Completed += (_, _) =>
        {
            if (gen != _animGen) return;
            // Parking resets the values to the show-start state while the window is still up but
            // already transparent. Hide comes after, so nothing visible jumps.
            ParkPanelAtShowStart();
            SetAnimationCache(false);
            Hide();
            _lastHiddenUtc = DateTime.UtcNow;
        };

        PanelRoot.BeginAnimation(OpacityProperty, fade);
        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        PanelSlide.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    /// <summary>Clear in-flight animations so explicitly-set state takes over.</summary>
    private void ClearPanelAnimations()
    {
        // Passing null removes the animation clock, and each property falls back to its local
        // value.
        PanelRoot.BeginAnimation(OpacityProperty, null);
        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        PanelSlide.BeginAnimation(TranslateTransform.YProperty, null);
    }

    /// <summary>Snap the panel to its inactive (slid-off, scaled-down, transparent) state.</summary>
    private void ParkPanelAtShowStart()
    {
        // Setting local values alone would be overridden by any running animation, so the
        // animations are removed first.
        ClearPanelAnimations();
        PanelRoot.Opacity = 0;
        PanelScale.ScaleX = ShowStartScale;
        PanelScale.ScaleY = ShowStartScale;
        PanelSlide.Y = ShowStartRise;
        PanelRoot.IsHitTestVisible = true;   // reset for the next summon
        // Clears the in-flight flag and lets UpdateGifTimer decide. With the dock hidden it stops
        // the GIF timer.
        _animInFlight = false;
        UpdateGifTimer();
    }

    /// <summary>Snap the panel to its settled, fully-visible state.</summary>
    private void SettlePanelShown()
    {
        ClearPanelAnimations();
        PanelRoot.Opacity = 1;
        PanelScale.ScaleX = 1;
        PanelScale.ScaleY = 1;
        PanelSlide.Y = 0;
        PanelRoot.IsHitTestVisible = true;
        _animInFlight = false;
        UpdateGifTimer();
    }

    /// <summary>
    /// Read where the panel currently is (including any active animation),
    /// stamp that state as explicit values, and cancel the animations — so a
    /// new animation can take over from the live position.
    /// </summary>
    private void FreezePanelAtCurrent()
    {
        // The values are read before the animations are cleared, because clearing would make them
        // report the older local values.
        var opacity = PanelRoot.Opacity;
        var scaleX = PanelScale.ScaleX;
        var scaleY = PanelScale.ScaleY;
        var slideY = PanelSlide.Y;
        ClearPanelAnimations();
        PanelRoot.Opacity = opacity;
        PanelScale.ScaleX = scaleX;
        PanelScale.ScaleY = scaleY;
        PanelSlide.Y = slideY;
        // Only a short gap: every caller follows with BeginWarmFrame, which sets the flag again.
        _animInFlight = false;
    }

    /// <summary>
    /// Cache the composed panel as a bitmap while it animates, then drop it
    /// when idle so tile layout stays crisp.
    /// </summary>
    private void SetAnimationCache(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                PanelRoot.CacheMode = null;
                return;
            }
            // An existing cache is kept, so re-summons and reversals do not rebuild the bitmap.
            if (PanelRoot.CacheMode != null) return;
            var dpiScale = 1.0;
            try { dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX; } catch { }
            // Renders the cache at the device scale, for example 1.5 at 150%, so the cached bitmap
            // is not upscaled and blurry. A non-positive scale falls back to 1.
            PanelRoot.CacheMode = new BitmapCache { RenderAtScale = dpiScale <= 0 ? 1.0 : dpiScale, SnapsToDevicePixels = true, EnableClearType = false };
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Dismiss the dock and return focus to whatever held it before the dock
    /// appeared.
    /// </summary>
    private void HideDockAndRestoreForeground()
    {
        // Read before HideDock clears the flag, so focus is handed back only when this call
        // actually dismissed the dock.
        var wasVisible = _isDockVisible;
        HideDock();
        if (wasVisible && _prevForeground != IntPtr.Zero)
        {
            try { NativeMethods.SetForegroundWindow(_prevForeground); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Take the working area of the screen under the cursor (device pixels)
    /// and place the dock on it.
    /// </summary>
    private void PositionDock()
    {
        try
        {
            // The cursor position and Screen.FromPoint both use physical pixels, so the work area
            // is stored unconverted.
            NativeMethods.GetCursorPos(out var cursor);
            var screen = Forms.Screen.FromPoint(new System.Drawing.Point(cursor.X, cursor.Y));
            _waDevice = screen.WorkingArea;
            _placementValid = true;
            // A failure anywhere leaves _placementValid and the previous bounds as they were.
            ApplyPlacement();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Size the window from one measurement and anchor it to the bottom of
    /// the working area, horizontally centered. When growing, position is
    /// applied before the height; when shrinking, the height goes first.
    /// </summary>
    private void ApplyPlacement()
    {
        if (!_placementValid) return;
        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var dpiX = dpi.DpiScaleX;
            var dpiY = dpi.DpiScaleY;
            // Example: a device work area of 0,0,2560x1400 at scale 1.25 gives waWidth 2048 and
            // waBottom 1120 in DIPs.
            var waLeft = _waDevice.Left / dpiX;
            var waTop = _waDevice.Top / dpiY;
            var waWidth = _waDevice.Width / dpiX;
            var waBottom = _waDevice.Bottom / dpiY;

            // Cap the strip at screen width minus a 2 x 24 px margin, then
            // measure with the cap in effect.
            PanelRoot.MaxWidth = Math.Max(380, waWidth - 2 * ChromeSide);
            // Applies the new MaxWidth before measuring. RootGrid is then measured unconstrained,
            // so DesiredSize is its natural size within that cap.
            UpdateLayout();
            RootGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = RootGrid.DesiredSize;
            // The cap is the work-area height plus ChromeTop. Example: top 0 and bottom 1120 allow
            // 1144, and a 200 tall measurement stays 200.
            var maxHeight = Math.Max(1, waBottom - (waTop - ChromeTop));
            var height = Math.Max(1, Math.Min(desired.Height, maxHeight));

            // The measurement above still ran, so the tiles have their new layout. Only the window
            // bounds stay fixed until ScheduleReflowFreezeRelease.
            if (_reflowFreeze)
            {
                // Tiles are mid-glide: keep the window's bounds until the
                // freeze is released.
                UpdateLayout();
                return;
            }

            // The bottom edge sits on the work-area bottom, and the strip is centred: a desired
            // width of 1000 in 2048 gives left 524.
            var top = waBottom - height;
            var left = waLeft + (waWidth - desired.Width) / 2;
            Width = desired.Width;
            // In both orders the intermediate bottom edge never passes below the work-area bottom.
            // Growing moves up first and then extends, and shrinking shortens first and then moves
            // down.
            if (height > ActualHeight)
            {
                Top = top;
                Left = left;
                Height = height;
            }
            else
            {
                Height = height;
                Left = left;
                Top = top;
            }
            UpdateLayout();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Re-place the dock after a DPI change, deferred so the move and the new
    /// DPI have settled first.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        // Deferred to Loaded priority, so ApplyPlacement reads the DPI that is in effect after the
        // move.
        base.OnDpiChanged(oldDpi, newDpi);
        if (_isDockVisible)
            Dispatcher.BeginInvoke(new Action(ApplyPlacement), DispatcherPriority.Loaded);
    }

    // ------------------------------------------------------- items & rebuild

    private void OnItemsChanged()
    {
        // A hidden dock ignores changes. The next ShowDock rebuilds from storage anyway.
        if (!_isDockVisible) return;
        if (DeferWhilePressed())
        {
            // The deferred rebuild will not run a glide, so the positions captured by a delete are
            // discarded and the freeze is released.
            CancelReflow();
            return;
        }
        // Order matters: the new tiles must exist before the glide measures them, and placement
        // runs last. While frozen, placement keeps the window bounds.
        Rebuild();
        ApplyFlipInvertIfPending();
        ApplyPlacement();
    }

    private void OnSettingsChanged()
    {
        if (!_isDockVisible) return;
        if (DeferWhilePressed()) return;
        Rebuild();
        ApplyPlacement();
    }

    /// <summary>
    /// Defer a tree-replacing rebuild while an animation or drag runs, or a
    /// tile is still held with its button down: swapping the tree mid-press
    /// would drop the release. A stale press whose button is already up is
    /// cleared instead.
    /// </summary>
    private bool DeferWhilePressed()
    {
        // Animations and drags always defer. A press defers only while the left button is
        // physically held, as checked below.
        if (_dragInProgress || _animInFlight)
        {
            _rebuildPending = true;
            return true;
        }
        if (_pressedVm == null)
            return false;
        // A press whose release never reached a tile is dropped here, so it cannot block rebuilds
        // indefinitely.
        if ((NativeMethods.GetAsyncKeyState(VkLButton) & 0x8000) == 0)
        {
            _pressedVm = null;   // button already up; flush normally
            _pressWithAlt = false;
            return false;
        }
        _rebuildPending = true;
        return true;
    }

    /// <summary>
    /// Run a rebuild that was deferred while animating, dragging or pressed.
    /// Called where those states end: animation completion, drag end, mouse-up.
    /// </summary>
    private void FlushPendingRebuild()
    {
        // The pending flag stays set while an animation runs; that animation's completion calls
        // this again.
        if (_animInFlight) return;
        if (!_rebuildPending) return;
        _rebuildPending = false;
        // The flag is cleared even when hidden, since ShowDock rebuilds on its own.
        if (!_isDockVisible) return;
        Rebuild();
        ApplyPlacement();
    }

    /// <summary>
    /// Window-level release observer: always clears the press state and
    /// flushes any rebuild deferred while it was set.
    /// </summary>
    private void OnAnyMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The tile's tunnelling PreviewMouseLeftButtonUp runs before this bubbling handler at the
        // window, so OnTileMouseUp has already read _pressedVm.
        _pressedVm = null;
        FlushPendingRebuild();
    }

    /// <summary>
    /// Take the most recent DockItemCount items and rebuild the tile
    /// view-models in storage order.
    /// </summary>
    private void Rebuild()
    {
        try
        {
            // DockItemCount is clamped to at least 1, and the first items in storage order are
            // taken.
            var maxTiles = Math.Max(1, _settings.Current.DockItemCount);
            var items = _storage.Items.Take(maxTiles).ToList();
            var tilesVm = new List<DockTileVm>(items.Count);
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                keep.Add(item.Id);
                // Thumbnails only for image items, and GIF frames only for items
                // DockTileVm.IsGifItem accepts. Both come from the caches when possible.
                var thumb = item.Type == ClipItemType.Image ? GetThumbnail(item) : null;
                var gif = DockTileVm.IsGifItem(item) ? GetGifFrames(item) : null;
                // Preserve multi-select across rebuilds.
                tilesVm.Add(new DockTileVm(item, thumb, gif) { IsSelected = _selectedIds.Contains(item.Id) });
            }
            // Drop selections whose items are no longer in the dock.
            _selectedIds.RemoveWhere(id => !keep.Contains(id));
            // Prune cache entries for items no longer in the dock.
            foreach (var stale in _thumbCache.Keys.Where(k => !keep.Contains(k)).ToList())
                _thumbCache.Remove(stale);
            // Dropping entries lets those decodes be collected once no tile holds them.
            foreach (var stale in _gifCache.Keys.Where(k => !keep.Contains(k)).ToList())
                _gifCache.Remove(stale);

            _hasGifTiles = false;
            // Any single tile with a GIF preview enables the shared tick.
            for (int gi = 0; gi < tilesVm.Count; gi++)
            {
                if (tilesVm[gi].HasGifPreview)
                {
                    _hasGifTiles = true;
                    break;
                }
            }

            _tiles = tilesVm;
            // A new list replaces every container, so render transforms from a previous glide are
            // gone and tile state comes only from the new view-models.
            Tiles.ItemsSource = tilesVm;
            var empty = tilesVm.Count == 0;
            // With no tiles the scroller collapses and the placeholder text shows, which changes
            // the measured size ApplyPlacement uses.
            EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            StripScroller.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            ScheduleGifDecodeTrim();
        }
        catch (Exception)
        {
        }
        // Runs outside the try, so the GIF timer matches _hasGifTiles even when the rebuild failed
        // part-way.
        UpdateGifTimer();
    }

    /// <summary>Decode + cache the thumbnail for an image item.</summary>
    private BitmapImage? GetThumbnail(ClipItem item)
    {
        // Misses are not cached, so a missing or undecodable image is retried and logged on every
        // rebuild.
        if (_thumbCache.TryGetValue(item.Id, out var cached)) return cached;

        if (string.IsNullOrEmpty(item.StoragePath))
        {
            Log.Warn($"Thumbnail skipped: item {item.Id} has no StoragePath");
            return null;
        }

        try
        {
            if (!File.Exists(item.StoragePath))
            {
                Log.Warn($"Thumbnail skipped: file missing ({item.StoragePath})");
                return null;
            }

            var bmp = DecodeThumbnail(item.StoragePath);
            if (bmp == null) return null;
            _thumbCache[item.Id] = bmp;
            return bmp;
        }
        catch (Exception ex)
        {
            Log.Error($"Thumbnail decode failed ({item.StoragePath})", ex);
            return null;
        }
    }

    /// <summary>
    /// Decode an image file into a frozen 192 px tall thumbnail. Null when
    /// the decode fails.
    /// </summary>
    private static BitmapImage? DecodeThumbnail(string path)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path, UriKind.Absolute);
            // Only the height is fixed, so the width follows the aspect ratio: a 1920x1080 image
            // decodes to about 341x192.
            bi.DecodePixelHeight = 192;
            // OnLoad reads the whole file during EndInit and releases it. IgnoreImageCache makes a
            // changed file at the same path decode again.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.EndInit();
            // Freezing makes the bitmap usable on the UI thread after a background decode.
            bi.Freeze();
            return bi;
        }
        catch (Exception ex)
        {
            Log.Error($"Thumbnail decode failed ({path})", ex);
            return null;
        }
    }

    /// <summary>
    /// Decode + cache the animated preview of a single-file GIF item.
    /// A failed decode is cached as null.
    /// </summary>
    private GifPreview.GifFrames? GetGifFrames(ClipItem item)
    {
        if (_gifCache.TryGetValue(item.Id, out var cached)) return cached;

        GifPreview.GifFrames? frames = null;
        try
        {
            // Only an item with exactly one file path gets a preview. Otherwise frames stays null.
            var path = item.FilePaths.Count == 1 ? item.FilePaths[0] : null;
            if (!string.IsNullOrEmpty(path))
                frames = GifPreview.Load(path, GifPreviewHeight, GifMaxFrames);
            if (frames == null)
                Log.Warn($"Gif preview unavailable for item {item.Id}; showing the file tile.");
        }
        catch (Exception)
        {
        }

        // The null is stored on purpose: the next TryGetValue hits and returns null without
        // decoding again.
        _gifCache[item.Id] = frames!;
        _gifDecodedThisBuild = true;
        return frames;
    }

    /// <summary>
    /// Schedule one idle trim of decode garbage after a GIF decode batch.
    /// Debounced so a batch pays one trim.
    /// </summary>
    private void ScheduleGifDecodeTrim()
    {
        // Runs only after a Rebuild that decoded at least one new GIF. Cache hits do not schedule
        // a trim.
        if (!_gifDecodedThisBuild) return;
        _gifDecodedThisBuild = false;
        if (_gifTrimTimer == null)
        {
            // Background priority, so the trim tick yields to input and rendering.
            _gifTrimTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(700)
            };
            _gifTrimTimer.Tick += OnGifTrimTick;
        }
        // Restarting pushes the trim back, so several rebuilds with decodes produce one trim 700
        // ms after the last of them.
        _gifTrimTimer.Stop();
        _gifTrimTimer.Start();
    }

    private void OnGifTrimTick(object? sender, EventArgs e)
    {
        _gifTrimTimer?.Stop();
        // Runs off the UI thread. The timer is stopped first, so it is one-shot until the next
        // schedule.
        Task.Run(ImageMemory.TrimDecodeGarbage);
    }

    /// <summary>
    /// Run the shared GIF tick only while the dock is visible, idle and has
    /// an animated tile.
    /// </summary>
    private void UpdateGifTimer()
    {
        // Any running animation, reflow freeze or hidden state stops the tick. Every change to
        // those flags calls back here.
        if (_hasGifTiles && _isDockVisible && IsVisible && !_animInFlight && !_reflowFreeze)
            StartGifTimer();
        else
            StopGifTimer();
    }

    private void StartGifTimer()
    {
        try
        {
            if (_gifTimer == null)
            {
                _gifTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(GifTickMs) };
                _gifTimer.Tick += OnGifTick;
            }
            // An already running timer keeps its baseline, so repeated calls do not disturb frame
            // pacing.
            if (_gifTimer.IsEnabled) return;
            // The baseline is reset on every start, so the first tick after a pause advances only
            // about 50 ms.
            _gifLastTickMs = Environment.TickCount64;
            _gifTimer.Start();
        }
        catch (Exception)
        {
        }
    }

    private void StopGifTimer()
    {
        try
        {
            if (_gifTimer == null || !_gifTimer.IsEnabled) return;
            _gifTimer.Stop();
        }
        catch (Exception)
        {
        }
    }

    private void OnGifTick(object? sender, EventArgs e)
    {
        try
        {
            // Repeats the gate in UpdateGifTimer, in case a tick was already queued when the state
            // changed.
            if (!_isDockVisible || !IsVisible || _animInFlight || _reflowFreeze)
            {
                StopGifTimer();
                return;
            }
            var now = Environment.TickCount64;
            // Elapsed wall-clock time since the last tick. Example: a tick delayed to 63 ms
            // advances every GIF by 63 ms, keeping the playback rate steady.
            var dt = now - _gifLastTickMs;
            _gifLastTickMs = now;
            if (dt <= 0) return;
            if (dt > 500) dt = 500;   // sleep/resume: one frame step, not a fast-forward burst
            // Takes a local copy of the list reference, so a Rebuild during the loop cannot change
            // which list is iterated.
            var tiles = _tiles;
            for (int i = 0; i < tiles.Count; i++)
                tiles[i].AdvanceGif((int)dt);
        }
        catch (Exception)
        {
            StopGifTimer();
        }
    }

    /// <summary>Each summon restarts every animated preview at its first frame.</summary>
    private void ResetGifPlayback()
    {
        // Called by ShowDock right after Rebuild. Tiles reused from cached frames would otherwise
        // resume where the last summon stopped.
        var tiles = _tiles;
        for (int i = 0; i < tiles.Count; i++)
            tiles[i].ResetGif();
    }

    /// <summary>
    /// Decode the dock's image thumbnails on a background thread so the first
    /// summon's rebuild is cache-hot.
    /// </summary>
    public void WarmThumbnails()
    {
        try
        {
            // The list is built on the UI thread, so the worker below never touches _storage or
            // _settings.
            List<(string id, string path)> pending = _storage.Items
                .Take(Math.Max(1, _settings.Current.DockItemCount))
                .Where(i => i.Type == ClipItemType.Image
                    && !string.IsNullOrEmpty(i.StoragePath))
                .Select(i => (i.Id, i.StoragePath!))
                .ToList();
            if (pending.Count == 0) return;

            // Fire and forget: errors inside DecodeThumbnail are logged there, and a missing file
            // is skipped.
            _ = Task.Run(() =>
            {
                var decoded = 0;
                foreach (var (id, path) in pending)
                {
                    if (!File.Exists(path)) continue;
                    var bmp = DecodeThumbnail(path);
                    if (bmp == null) continue;
                    decoded++;
                    // The dictionary is only touched on the UI thread. TryAdd leaves an entry that
                    // Rebuild already added unchanged.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        _thumbCache.TryAdd(id, bmp);
                    }));
                }
                // Queued after every add at the same priority, so the dispatcher runs it last, and
                // a visible dock rebuilds with the warmed cache.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    Log.Info($"Warmed {decoded} thumbnail(s) in the background.");
                    if (_isDockVisible) Rebuild();
                }));
            });
        }
        catch (Exception ex)
        {
            Log.Warn("WarmThumbnails failed", ex);
        }
    }

    /// <summary>
    /// Decode the full stored image for a clipboard write. Returns null if the
    /// file is missing or the decode fails.
    /// </summary>
    private static BitmapSource? LoadFullImage(string? path)
    {
        // Returns null for a null or empty path, a missing file or a failed decode. The caller
        // decides whether a file list alone is enough.
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            if (!File.Exists(path))
                return null;

            // Unlike DecodeThumbnail there is no DecodePixelHeight, so the full-resolution image
            // is what gets copied.
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ------------------------------------------------------- tile interaction

    private void OnTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press outside a tile arms nothing and clears any leftover press.
        if (sender is not FrameworkElement fe || fe.DataContext is not DockTileVm vm)
        {
            _pressedVm = null;
            return;
        }
        _pendingHideTimer?.Stop();
        _pendingHideTimer = null;   // a fresh press cancels the pending hide
        // Presses on the delete button are left to its Click handler. Arming the tile would turn
        // the same press into a copy or drag.
        if (IsInsideButton(e.OriginalSource as DependencyObject, fe))
        {
            _pressedVm = null;   // the button's own Click handles this press
            return;
        }
        _pressedVm = vm;
        // Alt counts only when it was not already held at summon time.
        _pressWithAlt = ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            && !_altLatchedFromSummon;
        // Window coordinates, so scrolling the strip during the press does not change the drag
        // distance.
        _pressPoint = e.GetPosition(this);
    }

    /// <summary>
    /// Drag-out: once the pointer moves past the system drag distance, the
    /// clip (or the selected set) is dragged out as a copy.
    /// </summary>
    private void OnTileMouseMove(object sender, MouseEventArgs e)
    {
        if (_pressedVm == null) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            // The button was released somewhere no tile saw it. The press is dropped and any
            // rebuild it deferred now runs.
            _pressedVm = null;       // button already up
            _pressWithAlt = false;
            FlushPendingRebuild();   // mouse-up may have landed outside every surface
            return;
        }
        if (_pressWithAlt) return;   // an Alt press selects, it never drags
        // Only moves over the pressed tile's own element count.
        if (sender is not FrameworkElement fe || fe.DataContext != _pressedVm) return;

        var pos = e.GetPosition(this);
        // Both axes under the system drag distance means this is still a click.
        if (Math.Abs(pos.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var vm = _pressedVm;
        _pressedVm = null;          // the drag ends this press

        // The selected set is dragged only when the pressed tile is in it and at least two tiles
        // are selected. Otherwise, or when the set has no usable paths, this single clip is
        // dragged.
        var selected = _selectedIds.Contains(vm.Item.Id);
        DataObject? data = null;
        if (selected && _tiles.Count(t => t.IsSelected) >= 2)
            data = BuildMultiDataObject();
        data ??= BuildDataObject(vm);
        if (data == null) return;

        var effects = DragDropEffects.None;
        // DoDragDrop blocks in its own loop. During it, Deactivated leaves the dock up and
        // incoming changes are deferred.
        _dragInProgress = true;
        try
        {
            effects = DragDrop.DoDragDrop(fe, data, DragDropEffects.Copy);
        }
        catch (Exception)
        {
        }
        finally
        {
            _dragInProgress = false;
            // In finally, so a deferred rebuild also runs when the drag throws.
            FlushPendingRebuild();
        }

        // A drop that took the data clears the selection if it was used, and may hide the dock.
        if ((effects & (DragDropEffects.Copy | DragDropEffects.Move)) != 0)
        {
            if (selected) ClearSelection();
            if (_settings.Current.HideDockAfterAction)
            {
                HideDock();
                return;
            }
            // After a drop into another app, the dock was not hidden by deactivation because a
            // drag was in progress. It is hidden now, with the same timestamp so the tray toggle
            // treats it as a deactivation hide.
            if (!IsActive)
            {
                _lastDeactivateHideUtc = DateTime.UtcNow;
                HideDock();
                return;
            }
        }
        else if (_isDockVisible && !IsActive)
        {
            // A cancelled drag can leave the dock inactive: reactivate, or hide.
            try
            {
                if (!Activate())
                    HideDock();
            }
            catch { HideDock(); }
        }
    }

    /// <summary>
    /// Left-click without a drag: Alt toggles the tile's selection, image tiles
    /// open the screenshot editor, animated GIF tiles open the GIF editor, and
    /// every other tile is written back to the clipboard, flashed, and
    /// optionally followed by a delayed hide.
    /// </summary>
    private void OnTileMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_pressedVm == null) return;
        // Released over a different tile than the one pressed, so nothing happens.
        if (sender is not FrameworkElement fe || fe.DataContext != _pressedVm)
        {
            _pressedVm = null;
            return;
        }
        var vm = _pressedVm;
        _pressedVm = null;

        if (_pressWithAlt)
        {
            // Selection toggles only if Alt is still held at release and is not the latched summon
            // Alt. Otherwise the press is dropped without copying.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0 && !_altLatchedFromSummon)
                ToggleSelection(vm);
            return;
        }

        // Image tiles open the editor and leave the clipboard untouched.
        if (vm.Item.Type == ClipItemType.Image)
        {
            try
            {
                App.Instance.OpenScreenshotEditor(vm.Item);
            }
            catch (Exception)
            {
            }
            return;
        }

        // Animated GIF tiles open the GIF editor, also without copying.
        if (vm.IsGif && vm.HasGifPreview)
        {
            try
            {
                App.Instance.OpenGifEditor(vm.Item);
            }
            catch (Exception)
            {
            }
            return;
        }

        // Text and file tiles reach this point; image and previewed GIF tiles returned above.
        var data = BuildDataObject(vm);
        if (data == null) return;   // nothing to copy
        try
        {
            _monitor.WriteAfterPendingCapture(data);
        }
        catch (Exception)
        {
            // A failed write ends here, with no flash and no hide.
            return;
        }
        FlashTile(fe as Border);

        if (_settings.Current.HideDockAfterAction)
        {
            // Hide and return focus to the previous app shortly after the
            // copy; a newer copy restarts the wait.
            _pendingHideTimer?.Stop();
            // A 470 ms delay lets the 450 ms flash finish before the dock leaves. The check below
            // keeps an older timer from clearing a newer one.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(470) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (_pendingHideTimer == timer) _pendingHideTimer = null;
                if (_isDockVisible) HideDockAndRestoreForeground();
            };
            _pendingHideTimer = timer;
            timer.Start();
        }
    }

    /// <summary>
    /// Build the clipboard/drag payload for a tile: text (the stored file's
    /// content, else PreviewText), image (bitmap plus file list), or file
    /// list, each tagged with the internal marker.
    /// </summary>
    private DataObject? BuildDataObject(DockTileVm vm)
    {
        try
        {
            var item = vm.Item;
            var data = new DataObject();

            switch (item.Type)
            {
                case ClipItemType.Text:
                {
                    // PreviewText is the fallback. When the stored file exists, its full content
                    // replaces the preview, and a read error keeps the preview.
                    var text = item.PreviewText ?? string.Empty;
                    try
                    {
                        if (!string.IsNullOrEmpty(item.StoragePath) && File.Exists(item.StoragePath))
                            text = File.ReadAllText(item.StoragePath);
                    }
                    catch (Exception)
                    {
                    }
                    data.SetText(text);
                    break;
                }

                case ClipItemType.Image:
                {
                    // Both formats are offered when possible, so a target can take the pixels or
                    // the file. Null only when neither is available.
                    var bitmap = LoadFullImage(item.StoragePath);
                    if (bitmap != null)
                        data.SetImage(bitmap);

                    var hasOriginal = !string.IsNullOrEmpty(item.StoragePath) && File.Exists(item.StoragePath);
                    if (hasOriginal)
                        data.SetFileDropList(new StringCollection { item.StoragePath! });
                    if (bitmap == null && !hasOriginal)
                        return null;
                    break;
                }

                case ClipItemType.Files:
                {
                    var files = new StringCollection();
                    // Blank paths are skipped. A list with nothing left gives null, which means
                    // there is nothing to copy or drag.
                    foreach (var path in item.FilePaths)
                    {
                        if (!string.IsNullOrWhiteSpace(path))
                            files.Add(path);
                    }

                    if (files.Count == 0) return null;
                    data.SetFileDropList(files);
                    break;
                }
            }

            // Every payload carries the ClipBowl.Internal flag set to true, including the
            // multi-tile one.
            data.SetData("ClipBowl.Internal", true);
            return data;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void ToggleSelection(DockTileVm vm)
    {
        try
        {
            // HashSet.Remove returns false when the id was absent, so one call both detects and
            // performs the toggle.
            if (!_selectedIds.Remove(vm.Item.Id))
                _selectedIds.Add(vm.Item.Id);
            // A full rebuild creates view-models whose IsSelected comes from _selectedIds, and the
            // template trigger then redraws the border.
            Rebuild();
        }
        catch (Exception) { }
    }

    /// <summary>Drop every selection.</summary>
    private void ClearSelection()
    {
        // Nothing selected means no rebuild.
        if (_selectedIds.Count == 0) return;
        _selectedIds.Clear();
        if (_isDockVisible) Rebuild();
    }

    /// <summary>
    /// Drag payload for the selected tiles: one file list with every existing
    /// path, deduplicated.
    /// </summary>
    private DataObject? BuildMultiDataObject()
    {
        try
        {
            var paths = new StringCollection();
            // Case-insensitive, so two tiles pointing at the same file under different casing add
            // it once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var vm in _tiles)
            {
                if (!vm.IsSelected) continue;
                var item = vm.Item;
                switch (item.Type)
                {
                    // Text and image tiles contribute their stored file. Files tiles contribute
                    // each listed path.
                    case ClipItemType.Text:
                    case ClipItemType.Image:
                        AddDropPath(paths, seen, item.StoragePath);
                        break;
                    case ClipItemType.Files:
                        foreach (var p in item.FilePaths) AddDropPath(paths, seen, p);
                        break;
                }
            }
            // Null makes OnTileMouseMove fall back to dragging the pressed tile alone.
            if (paths.Count == 0) return null;
            var data = new DataObject();
            data.SetFileDropList(paths);
            data.SetData("ClipBowl.Internal", true);
            return data;
        }
        catch (Exception) { return null; }
    }

    private static void AddDropPath(StringCollection paths, HashSet<string> seen, string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Only paths that exist now, as a file or a directory, are added. The first occurrence
            // keeps its order.
            if (!File.Exists(path) && !Directory.Exists(path)) return;
            if (seen.Add(path)) paths.Add(path);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Copy feedback: the tile's "Flash" overlay border fades from full
    /// opacity to transparent. Null and missing-overlay inputs no-op.
    /// </summary>
    private static void FlashTile(Border? tile)
    {
        try
        {
            // The template puts a Grid directly inside the tile Border, and the overlay is the
            // Border named Flash in it.
            if (tile?.Child is not Grid grid) return;
            var flash = grid.Children.OfType<Border>()
                .FirstOrDefault(b => b.Name == "Flash");
            if (flash == null) return;
            // Explicit From and To, so a second copy of the same tile restarts the flash at full
            // opacity.
            var anim = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromMilliseconds(450)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            flash.BeginAnimation(OpacityProperty, anim);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Walks ancestors from the press source up to the tile and reports
    /// whether the press landed inside a Button.
    /// </summary>
    private static bool IsInsideButton(DependencyObject? source, DependencyObject stopAt)
    {
        var cur = source;
        // The walk stops at the tile, so a press on the tile body returns false even though the
        // tile sits inside other controls.
        while (cur != null && !ReferenceEquals(cur, stopAt))
        {
            if (cur is Button)
                return true;
            // Visuals and 3D visuals climb the visual tree; other elements such as text content
            // climb the logical tree.
            if (cur is Visual || cur is System.Windows.Media.Media3D.Visual3D)
                cur = VisualTreeHelper.GetParent(cur);
            else
                cur = LogicalTreeHelper.GetParent(cur);
        }
        return false;
    }

    /// <summary>Per-tile delete button. Handled = true keeps the click out of the tile handlers.</summary>
    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement fe || fe.DataContext is not DockTileVm vm) return;

        try
        {
            // Tiles glide into the freed slot instead of cutting.
            CaptureTilePositions();
            // Without visible tiles nothing is frozen and the delete reflows normally.
            if (_flipPositions.Count > 0)
            {
                _flipPending = true;    // consumed by the rebuild OnItemsChanged triggers
                _reflowFreeze = true;
                // The new generation cancels a release timer still pending from an earlier delete.
                _flipGen++;
                UpdateGifTimer();
            }
            _storage.Delete(vm.Item);
        }
        catch (Exception)
        {
            // A failed delete produces no rebuild to consume the snapshot, so the freeze is
            // released here.
            CancelReflow();
        }
    }

    /// <summary>
    /// Snapshot every visible tile's left edge (screen space) before a delete
    /// shifts the strip.
    /// </summary>
    private void CaptureTilePositions()
    {
        // Cleared first, so a failed or hidden capture leaves an empty map and the delete skips
        // the glide.
        _flipPositions.Clear();
        try
        {
            if (!_isDockVisible || !IsVisible) return;
            var generator = Tiles.ItemContainerGenerator;
            foreach (var vm in _tiles)
            {
                // Only realised, visible containers are recorded. PointToScreen gives device-pixel
                // screen coordinates.
                if (generator.ContainerFromItem(vm) is FrameworkElement container && container.IsVisible)
                    _flipPositions[vm.Item.Id] = container.PointToScreen(new Point(0, 0)).X;
            }
        }
        catch (Exception)
        {
            _flipPositions.Clear();
        }
    }

    /// <summary>
    /// After the post-delete rebuild, measure the new layout and glide the
    /// surviving tiles from their captured positions.
    /// </summary>
    private void ApplyFlipInvertIfPending()
    {
        if (!_flipPending) return;
        // Consumed once: a second ItemsChanged before a new delete does not glide again.
        _flipPending = false;
        try
        {
            // The new tiles are measured before RunReflow, which then reads their positions with
            // UpdateLayout.
            RootGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            RunReflow(_flipGen);
        }
        catch (Exception)
        {
            EndReflowFreeze();
        }
    }

    /// <summary>
    /// Supersede any captured flip that never got its rebuild and release
    /// the reflow freeze.
    /// </summary>
    private void CancelReflow()
    {
        // Bumping the generation makes a queued reflow or release timer for the cancelled delete
        // do nothing.
        _flipGen++;
        _flipPending = false;
        _flipPositions.Clear();
        _reflowFreeze = false;
        _reflowReleaseTimer?.Stop();
        _reflowReleaseTimer = null;
        UpdateGifTimer();
    }

    /// <summary>
    /// Release the reflow freeze shortly after the glide ends, unless a newer
    /// reflow generation took over.
    /// </summary>
    private void ScheduleReflowFreezeRelease()
    {
        _reflowReleaseTimer?.Stop();
        var gen = _flipGen;
        // The freeze lasts ReflowMs plus 40 ms (240 ms), a little longer than the 200 ms glide.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ReflowMs + 40) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_reflowReleaseTimer == timer) _reflowReleaseTimer = null;
            // A newer delete or cancel owns the freeze, so this timer leaves it alone.
            if (gen != _flipGen) return;
            _reflowFreeze = false;
            // Placement was held during the glide; the window is resized once tiles reach their
            // final slots.
            if (_isDockVisible) ApplyPlacement();
            UpdateGifTimer();
        };
        _reflowReleaseTimer = timer;
        timer.Start();
    }

    private void EndReflowFreeze()
    {
        // Unlike CancelReflow this leaves _flipGen as it is. It is the error path of
        // ApplyFlipInvertIfPending.
        _reflowFreeze = false;
        _reflowReleaseTimer?.Stop();
        _reflowReleaseTimer = null;
        UpdateGifTimer();
    }

    /// <summary>
    /// Compare each surviving tile's new screen position with its captured one
    /// and glide it from the old place (logical px) to the new.
    /// </summary>
    private void RunReflow(int gen)
    {
        if (gen != _flipGen) return;
        try
        {
            if (!_isDockVisible || !IsVisible) return;
            if (_flipPositions.Count == 0) return;
            // Lays out the rebuilt containers, so the positions read below are final.
            UpdateLayout();

            var dpiScale = 1.0;
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                if (dpi.DpiScaleX > 0) dpiScale = dpi.DpiScaleX;
            }
            catch { }

            var generator = Tiles.ItemContainerGenerator;
            foreach (var vm in _tiles)
            {
                if (!_flipPositions.TryGetValue(vm.Item.Id, out var oldX)) continue;
                if (generator.ContainerFromItem(vm) is not FrameworkElement container || !container.IsVisible) continue;
                double newX;
                try
                {
                    newX = container.PointToScreen(new Point(0, 0)).X;
                }
                catch (Exception)
                {
                    continue;
                }
                // Screen positions are in device pixels and the transform is in DIPs. Example at
                // 1.25: old 1197.5, new 1000 gives 197.5 / 1.25 = 158, one 150 px tile plus its 4
                // px margins.
                var offset = (oldX - newX) / dpiScale;
                // Tiles that moved less than half a pixel are left alone.
                if (Math.Abs(offset) < 0.5) continue;
                GlideTile(container, offset);
            }
            // The release is scheduled even when no tile moved, so the freeze always ends.
            ScheduleReflowFreezeRelease();
        }
        catch (Exception)
        {
        }
        finally
        {
            // The snapshot is single-use and is cleared on every path.
            _flipPositions.Clear();
        }
    }

    /// <summary>Animate a tile container from the given X offset back to 0.</summary>
    private static void GlideTile(FrameworkElement container, double offset)
    {
        try
        {
            // Stops any glide still running on this container, so two transforms cannot fight.
            if (container.RenderTransform is TranslateTransform previous)
            {
                previous.BeginAnimation(TranslateTransform.XProperty, null);
                previous.X = 0;
            }
            var shift = new TranslateTransform(0, 0);
            container.RenderTransform = shift;
            // The tile starts at its old spot, offset pixels away, and eases out to 0 over
            // ReflowMs.
            var glide = new DoubleAnimation(offset, 0.0, new Duration(TimeSpan.FromMilliseconds(ReflowMs)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };
            glide.Completed += (_, _) =>
            {
                shift.BeginAnimation(TranslateTransform.XProperty, null);
                shift.X = 0;
            };
            shift.BeginAnimation(TranslateTransform.XProperty, glide);
        }
        catch (Exception)
        {
        }
    }

    // ------------------------------------------------------- chrome & window events

    private void OnSnipClick(object sender, RoutedEventArgs e)
    {
        // Routes through the same path as the external snip request, so the dock is hidden first.
        SnipWithDockHidden();
    }

    private void OnGearClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures opening settings are swallowed and the dock stays as it is.
            App.Instance.OpenSettings();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Losing focus hides the dock, except during a drag.</summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // DoDragDrop can take focus away. The dock stays up until the drag ends.
        if (_dragInProgress) return;
        // Stamped only when this deactivation actually hides a visible dock, so ToggleFromTray
        // ignores the tray click that caused it.
        if (_isDockVisible) _lastDeactivateHideUtc = DateTime.UtcNow;
        HideDock();
    }

    /// <summary>Escape dismisses the dock and restores the previous focus.</summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A fresh physical Alt press, ignoring auto-repeat, ends the latch, so later Alt-clicks
        // select.
        if (IsAltKey(e) && !e.IsRepeat) _altLatchedFromSummon = false;
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        HideDockAndRestoreForeground();
    }

    private void OnWindowPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Releasing the summon Alt also ends the latch.
        if (IsAltKey(e)) _altLatchedFromSummon = false;
    }

    private static bool IsAltKey(KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so both
        // properties are checked.
        return e.Key is Key.LeftAlt or Key.RightAlt
            || e.SystemKey is Key.LeftAlt or Key.RightAlt;
    }
}
