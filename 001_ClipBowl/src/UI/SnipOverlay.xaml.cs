/*
 * Shows a borderless topmost window over the whole virtual screen that displays a captured frame,
 * lets the user drag out a rectangle, and turns that rectangle into a device-pixel crop. The
 * constructor and OnSourceInitialized size the window from the device rectangle and the window's
 * own DPI. A left press starts a drag, mouse moves are stored and drawn once per frame by a
 * CompositionTarget.Rendering hook, and the release converts the DIP rectangle to frame pixels. In
 * Snip mode the crop goes to the clipboard; in the other modes the screen rectangle is passed to a
 * service after the window closes. The _finished flag makes Complete and Cancel one-shot, so any
 * later Escape, right-click, deactivation or toolbar close returns at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ClipBowl.Interop;

namespace ClipBowl.UI
{
    /// <summary>
    /// Full-virtual-screen Snip overlay.
    ///
    ///   The background is the already-captured frame (not a synthesized dim backdrop), so the user
    ///   sees exactly the pixels that will be cropped — pixel-accurate selection. The surrounding
    ///   area is dimmed by four overlay bands around the selection, which avoids needing any
    ///   per-pixel alpha blending and stays fast.
    ///
    /// MULTI-MONITOR CORRECTNESS:
    ///   Captured pixels are physical. Our window coords are DIPs. The window is placed using this
    ///   window's own DpiScaleX/Y so the device rectangle maps onto the frame.
    ///
    ///   The overlay avoids any polling loop: updates are event-driven
    ///   (MouseMove / MouseUp / Loaded / Deactivated / KeyDown), with a once-per-frame coalescer
    ///   only while a drag is in progress.
    /// </summary>
    public partial class SnipOverlay : Window
    {
        /// <summary>
        /// A selection narrower or shorter than this many device pixels, measured after clamping to
        /// the frame, is treated as a cancel rather than a capture.
        /// </summary>
        private const int MinSelectionDevicePx = 4;
        /// <summary>
        /// A frame with either axis above this, or with an area above MaxCacheMegapixels, leaves
        /// FrameImage drawn without a BitmapCache.
        /// </summary>
        private const int MaxCacheDimensionPx  = 8192;
        private const double MaxCacheMegapixels = 16.0;

        // Duration of the toolbar's fade/scale-in.
        private const double ToolbarShowMs = 160;

        /// <summary>
        /// Complete scales DIPs by _deviceRect's size and then clamps the result into this frame's
        /// pixel size before cropping it.
        /// </summary>
        private readonly BitmapSource _frame;
        /// <summary>
        /// Virtual-screen bounds in physical pixels, used for window placement, for the
        /// DIP-to-pixel scale, and to shift the crop back to screen coordinates for scrolling and
        /// recording.
        /// </summary>
        private readonly System.Drawing.Rectangle _deviceRect;

        /// <summary>
        /// Set only by OnModeChanged from the toolbar radio buttons, and read by Complete to choose
        /// between the clipboard and a service hand-off.
        /// </summary>
        private CaptureMode _mode;
        /// <summary>
        /// _dragging is true from a left press outside the toolbar until its release; _finished is
        /// set once by Complete or Cancel, after which every input handler returns.
        /// </summary>
        private bool _dragging, _finished;
        /// <summary>
        /// Press position in window-local DIPs, which is the fixed corner of the selection; the
        /// other corner is the current or release position.
        /// </summary>
        private Point _startDip;

        // MouseMove only records the newest pointer position; the rendering hook
        // applies it at most once per frame, so a fast drag never queues more than
        // one layout per frame. The hook exists only while dragging.
        private Point _pendingDip;
        private bool _hasPendingPoint;
        private bool _renderHooked;
        /// <summary>
        /// MinValue cannot equal a real frame time, so the first Rendering tick is never skipped.
        /// </summary>
        private TimeSpan _lastRenderTime = TimeSpan.MinValue;   // RenderingEventArgs frame stamp

        // The selection chrome stays invisible until the drag begins and is
        // revealed on the first selection update.
        private double _selX, _selY, _selW, _selH;   // selection rect, window-local DIP coords
        /// <summary>
        /// -1 never matches a real scale, so the first ApplyFrameCache call always builds a cache;
        /// OnClosed resets it to -1.
        /// </summary>
        private double _cacheScale = -1;             // device scale the current BitmapCache was rastered for
        /// <summary>
        /// Set once in ApplySelection; the border and badge are never hidden again afterwards.
        /// </summary>
        private bool _chromeVisible;

        // Last device-pixel size shown in the badge; its text is rebuilt only when it changes.
        private int _badgeDevW = -1, _badgeDevH = -1;

        /// <summary>
        /// The cache built here uses whatever GetDpi reports before the window has a handle, or 1
        /// if that fails. ApplyDevicePlacement calls ApplyFrameCache again and rebuilds the cache
        /// if the scale differs.
        /// </summary>
        public SnipOverlay(BitmapSource frame, System.Drawing.Rectangle virtualScreenDevicePx)
        {
            InitializeComponent();
            _frame = frame;
            _deviceRect = virtualScreenDevicePx;
            FrameImage.Source = frame;
            // The frame never changes for the whole (brief) snip, so rasterising it at
            // native DPI once lets WPF redraw it as a cached bitmap instead of rasterising
            // the full-screen bitmap on every dim-band invalidation during a drag.
            ApplyFrameCache(frame);

            // Park the window at the virtual-screen origin with a provisional size; the exact
            // device-pixel placement is applied per-monitor in ApplyDevicePlacement().
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            // Math.Max keeps the provisional size at least 1 DIP even if the system reports zero.
            Width = Math.Max(1, SystemParameters.VirtualScreenWidth);
            Height = Math.Max(1, SystemParameters.VirtualScreenHeight);
        }

        /// <summary>
        /// Rasterises the frozen frame once, at native device DPI, for the rest of the snip.
        /// During a drag every dim band invalidation would otherwise re-rasterise the
        /// full-screen bitmap; with a cache the per-frame cost drops to compositing a cached layer.
        ///
        /// Guards:
        ///   - Dimension cap: a frame with either axis over 8192 px is not cached.
        ///   - Megapixel budget: frames over 16 MPix are not cached.
        /// Safe to call again after a DPI change (a multi-monitor hop re-runs placement);
        /// the cache is only rebuilt when the scale actually changed.
        /// </summary>
        private void ApplyFrameCache(BitmapSource frame)
        {
            try
            {
                if (frame.PixelWidth > MaxCacheDimensionPx || frame.PixelHeight > MaxCacheDimensionPx)
                {
                    Services.Log.Info($"SnipOverlay: frame {frame.PixelWidth}x{frame.PixelHeight} " +
                        $"exceeds the cache dimension limit — not cached.");
                    return;
                }
                // For example, 7680x4320 is about 33.2 MPix: it is under the dimension cap but
                // over the 16 MPix budget, so it is drawn uncached.
                double mpix = ((long)frame.PixelWidth * frame.PixelHeight) / 1_000_000.0;
                if (mpix > MaxCacheMegapixels)
                {
                    Services.Log.Info($"SnipOverlay: frame {frame.PixelWidth}x{frame.PixelHeight} " +
                        $"({mpix:0.0} MPix) is over the {MaxCacheMegapixels} MPix cache budget — not cached.");
                    return;
                }

                double scale = 1;
                // A GetDpi failure or a non-positive result leaves the cache at scale 1.
                try { scale = VisualTreeHelper.GetDpi(this).DpiScaleX; } catch { }
                if (scale <= 0) scale = 1;
                // An existing cache is kept when the scale is within 0.001 of the one it was built
                // for, so repeated placement on the same monitor does not re-raster the frame.
                if (FrameImage.CacheMode != null && Math.Abs(scale - _cacheScale) < 0.001) return;

                // RenderAtScale set to the device scale rasterises the cached layer at physical
                // resolution, for example 1.5 on a 150% monitor, so the frame keeps its device
                // pixels; ClearType is off because the layer holds no text.
                var cache = new BitmapCache
                {
                    RenderAtScale = scale,
                    EnableClearType = false,
                    SnapsToDevicePixels = true,
                };
                cache.Freeze();
                FrameImage.CacheMode = cache;
                _cacheScale = scale;
            }
            catch (Exception) { /* cache is an optimisation — plain draw otherwise */ }
        }

        /// <summary>
        /// Divides the device rectangle by this window's scale: a 3840x2160 area at (-1920,0) at
        /// scale 1.5 becomes 2560x1440 DIPs at (-1280,0). Any exception leaves the previous
        /// placement in place.
        /// </summary>
        private void ApplyDevicePlacement()
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                Left = _deviceRect.Left / dpi.DpiScaleX;
                Top = _deviceRect.Top / dpi.DpiScaleY;
                Width = _deviceRect.Width / dpi.DpiScaleX;
                Height = _deviceRect.Height / dpi.DpiScaleY;
                ApplyFrameCache(_frame);   // moving monitors = different scale target
            }
            catch (Exception) { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Per-monitor-aware: place using this window's own DPI, not the launching monitor's.
            ApplyDevicePlacement();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Placement is queued at Loaded priority instead of run inline, so it runs after the
            // base DPI handling has returned.
            Dispatcher.BeginInvoke(new Action(ApplyDevicePlacement), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // With no selection yet, every selection field is 0, so this sizes the bottom band to
            // the whole window and the entire frame starts dimmed.
            UpdateDim(ActualWidth, ActualHeight);
            AnimateToolbarIn();
            LogRenderState();
            // Activation and keyboard focus are requested so that OnKeyDown receives Escape.
            try { Activate(); Focus(); Keyboard.Focus(this); }
            catch (Exception) { }
        }

        /// <summary>
        /// The toolbar fades and scales into place with an ease-out instead of appearing
        /// instantly. Motion is purely compositional (transform + opacity on one small
        /// element), so it does no per-pixel work.
        /// </summary>
        private void AnimateToolbarIn()
        {
            try
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var dur = new Duration(TimeSpan.FromMilliseconds(ToolbarShowMs));
                // Each animation has only a To value, so it runs from the XAML starting pose
                // (opacity 0, scale 0.6, offset -8) to the resting pose and holds the final value
                // once it completes.
                ToolbarRoot.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, dur) { EasingFunction = ease });
                BarScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1, dur) { EasingFunction = ease });
                BarScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1, dur) { EasingFunction = ease });
                // Tiny rise into place while fading.
                BarSlide.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(0, dur) { EasingFunction = ease });
            }
            catch (Exception)
            {
                // Motion is cosmetic: if the animation failed, pin every element to
                // its resting pose so a failed animation can never read as an invisible UI.
                try
                {
                    // Passing null removes any animation clock, so the local values set next take
                    // effect.
                    ToolbarRoot.BeginAnimation(UIElement.OpacityProperty, null);
                    BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                    BarScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    BarSlide.BeginAnimation(TranslateTransform.YProperty, null);
                    ToolbarRoot.Opacity = 1;
                    BarScale.ScaleX = 1;
                    BarScale.ScaleY = 1;
                    BarSlide.Y = 0;
                }
                catch { }
            }
        }

        /// <summary>
        /// One structured line on how the overlay actually rendered, to tell
        /// "the snip hangs" from "the snip is running but the user cannot see it".
        /// </summary>
        private void LogRenderState()
        {
            try
            {
                // hasTarget is false when the window has no PresentationSource or that source has
                // no composition target.
                bool hasTarget = PresentationSource.FromVisual(this)?.CompositionTarget != null;
                var dpi = VisualTreeHelper.GetDpi(this);
                int tier = RenderCapability.Tier >> 16;   // 0 = software only, 1 = partial, 2 = full
                string line =
                    $"Snip overlay: frame {_frame.PixelWidth}x{_frame.PixelHeight}, " +
                    $"screen {_deviceRect.Width}x{_deviceRect.Height} at ({_deviceRect.Left},{_deviceRect.Top}), " +
                    $"window {ActualWidth:0}x{ActualHeight:0} dip @ {dpi.DpiScaleX:0.00}x, " +
                    $"cached={(FrameImage.CacheMode != null)}, tier={tier}, compositionTarget={hasTarget}";

                if (!hasTarget || ActualWidth <= 0 || ActualHeight <= 0)
                {
                    Services.Log.Error(line + " — the overlay has no usable render target; it will " +
                        "show the crosshair and paint nothing. Turn on safe rendering from the tray menu.");
                }
                else Services.Log.Info(line);

                // Re-read the chrome a little later, once layout has settled.
                var settle = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(300),
                };
                // The timer stops itself on its first tick, so LogChromeState runs at most once,
                // and not at all if the snip has already ended.
                settle.Tick += (_, _) => { settle.Stop(); if (!_finished) LogChromeState(); };
                settle.Start();
            }
            catch (Exception ex) { Services.Log.Warn("SnipOverlay.LogRenderState failed", ex); }
        }

        /// <summary>
        /// The overlay draws the dim wash over the frozen frame and its own toolbar on a
        /// TRANSPARENT window. If those layers end up blank — a null dim brush, a collapsed
        /// band, a null toolbar background, an unresolved dim resource — the window is still
        /// up but the user sees the crosshair cursor and nothing else. This logs that state.
        /// </summary>
        private void LogChromeState()
        {
            try
            {
                var dimBrush = DimBottom.Fill;
                var dimResource = TryFindResource("App.Overlay.Dim");
                var tbBg = ToolbarRoot.Background;

                // Centre of the virtual screen in device pixels: bounds (0,0,3840,1080) give
                // (1920,540). If WindowFromPoint returns another window there, ownsCentre is
                // false.
                var centre = new NativeMethods.POINT
                {
                    X = _deviceRect.Left + _deviceRect.Width / 2,
                    Y = _deviceRect.Top + _deviceRect.Height / 2,
                };
                IntPtr self = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                IntPtr hit = NativeMethods.WindowFromPoint(centre);
                IntPtr fg = NativeMethods.GetForegroundWindow();

                string line =
                    $"Snip chrome: dimBand={DimBottom.ActualWidth:0}x{DimBottom.ActualHeight:0} " +
                    $"dimBrush={(dimBrush == null ? "NULL" : dimBrush.ToString())} " +
                    $"dimResource={(dimResource == null ? "NULL" : "ok")} " +
                    $"toolbar={ToolbarRoot.ActualWidth:0}x{ToolbarRoot.ActualHeight:0}@{ToolbarRoot.Opacity:0.00} " +
                    $"toolbarBrush={(tbBg == null ? "NULL" : "ok")} " +
                    $"frameSource={(FrameImage.Source == null ? "NULL" : "ok")} " +
                    $"active={IsActive} topmost={Topmost} " +
                    $"ownsCentre={hit == self} isForeground={fg == self}";

                // An opacity below 0.95 at 300 ms means the 160 ms fade-in did not reach its
                // resting value. DimBottom is checked because, before any drag, it is the band
                // that covers the window.
                bool broken =
                    dimBrush == null || dimResource == null || tbBg == null ||
                    DimBottom.ActualHeight < 1 || ToolbarRoot.Opacity < 0.95 ||
                    FrameImage.Source == null || hit != self;

                if (broken) Services.Log.Error(line + " — the overlay is running but the user cannot see it.");
                else Services.Log.Info(line);
            }
            catch (Exception ex) { Services.Log.Warn("SnipOverlay.LogChromeState failed", ex); }
        }

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            // Checked fires for the XAML IsChecked="True" while InitializeComponent runs, before
            // the named fields are connected; this guard returns then and leaves _mode at its
            // default value.
            if (!IsLoaded && ModeSnip == null) return;
            // Only the sender matters: every button's Checked event runs this, and any sender
            // other than ModeScroll or ModeRecord maps to Snip.
            _mode = sender == ModeScroll ? CaptureMode.Scrolling
                  : sender == ModeRecord ? CaptureMode.Record
                  : CaptureMode.Snip;

            if (HintText != null)
                HintText.Text = _mode == CaptureMode.Scrolling ? "Drag over the area to scroll — Esc to cancel"
                              : _mode == CaptureMode.Record    ? "Drag the area to record — Esc to cancel"
                              : "Drag to capture — Esc to cancel";
        }

        private void OnToolbarClose(object sender, RoutedEventArgs e) => Cancel();

        /// <summary>True when the event originated on the toolbar itself (not the dim/background).</summary>
        private bool IsOnToolbar(object source)
        {
            // Walks the visual parent chain from the original source. A click on a RadioButton's
            // text reaches ToolbarRoot through the StackPanel and returns true, while a click on
            // FrameImage climbs to the window and returns false. A source that is not a
            // DependencyObject returns false.
            var cur = source as DependencyObject;   // walk up from the deepest element to the window
            while (cur != null)
            {
                if (ReferenceEquals(cur, ToolbarRoot)) return true;
                cur = VisualTreeHelper.GetParent(cur);
            }
            return false;
        }

        /// <summary>
        /// Redraws the bands at the new window size with the current selection, for example after
        /// ApplyDevicePlacement resizes the window.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateDim(e.NewSize.Width, e.NewSize.Height);
        }

        /// <summary>
        /// Any loss of activation, including switching to another application, cancels the snip.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e) => Cancel();

        protected override void OnClosed(EventArgs e)
        {
            // The Rendering event is static, so an attached handler would keep this window
            // reachable after close; it is removed before the rest of teardown.
            UnhookRendering();
            // Release the full-screen bitmap cache before the window is torn down.
            try { FrameImage.CacheMode = null; FrameImage.Source = null; _cacheScale = -1; }
            catch (Exception) { }
            base.OnClosed(e);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancel();
            }
        }

        // ---------------------------------------------------------------
        // Drag handling. The captured mouse keeps all events flowing through
        // this window for the whole drag.
        // ---------------------------------------------------------------
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ignores a second press during a drag and any press after the snip has ended; presses
            // within ToolbarRoot are left to the toolbar controls.
            if (_finished || _dragging) return;
            if (IsOnToolbar(e.OriginalSource)) return;

            _dragging = true;
            _startDip = e.GetPosition(this);
            // The instruction line must not cover the capture once a drag starts.
            HintChip.Visibility = Visibility.Collapsed;
            // If capture fails, the exception is ignored and the drag continues without capture.
            try { CaptureMouse(); } catch (Exception) { }
            HookRendering();
            // Applying the press point gives a zero-size selection, which reveals the border and
            // shows a 0 x 0 badge before the first move.
            ApplySelection(_startDip);
            e.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || _finished) return;
            // Record only the newest pointer position; the rendering hook applies it
            // once per composited frame.
            _pendingDip = e.GetPosition(this);
            // Several moves between frames overwrite _pendingDip, so only the last one is drawn.
            _hasPendingPoint = true;
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging || _finished) return;
            _dragging = false;
            // Unhook the per-frame coalescer BEFORE Complete, so a queued Rendering tick
            // cannot re-enter ApplySelection while the window is closing.
            UnhookRendering();
            e.Handled = true;
            // The release position is used directly, so the crop matches where the button went up
            // even if the last move was never drawn.
            Complete(e.GetPosition(this));
        }

        private void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click cancels whether or not a drag is in progress.
            e.Handled = true;
            Cancel();
        }

        // ---------------------------------------------------------------
        // CompositionTarget.Rendering as a COALESCER. MouseMove stores the newest
        // point; this applies it at most once per composited frame.
        // ---------------------------------------------------------------
        private void HookRendering()
        {
            // The flag makes hooking idempotent, so the handler is attached at most once.
            if (_renderHooked) return;
            _renderHooked = true;
            CompositionTarget.Rendering += OnRendering;
        }

        private void UnhookRendering()
        {
            if (!_renderHooked) return;
            _renderHooked = false;
            // Clearing the pending flag drops any point not yet drawn.
            _hasPendingPoint = false;
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object sender, EventArgs e)
        {
            if (e is RenderingEventArgs re)
            {
                // CompositionTarget.Rendering can fire more than once per composited
                // frame; only act once per distinct frame timestamp.
                if (re.RenderingTime == _lastRenderTime) return;
                _lastRenderTime = re.RenderingTime;
            }

            // Apply the latest recorded position at most once per frame; nothing
            // pending means nothing to repaint.
            if (!_hasPendingPoint || !_dragging || _finished) return;
            _hasPendingPoint = false;
            // If ApplySelection throws, the hook is removed; later moves are stored but not drawn,
            // and the release still completes from its own position.
            try { ApplySelection(_pendingDip); }
            catch (Exception) { UnhookRendering(); }   // never let the hook crash the UI thread
        }

        /// <summary>
        /// Device pixels per WPF DIP.
        /// </summary>
        private double ScaleX => _deviceRect.Width / Math.Max(1.0, ActualWidth);
        /// <summary>
        /// Same as ScaleX on the vertical axis: 2160 device rows in a 1080-DIP window give 2.0. The
        /// floor of 1 DIP avoids dividing by zero before layout.
        /// </summary>
        private double ScaleY => _deviceRect.Height / Math.Max(1.0, ActualHeight);

        /// <summary>
        /// Normalises the press point and current point into a top-left rectangle, then redraws the
        /// bands, border and badge from it. For example, start (100,50) and current (40,80) give
        /// x0=40, y0=50, w=60, h=30.
        /// </summary>
        private void ApplySelection(Point currentDip)
        {
            double x0 = Math.Min(_startDip.X, currentDip.X);
            double y0 = Math.Min(_startDip.Y, currentDip.Y);
            double w = Math.Max(Math.Max(_startDip.X, currentDip.X) - x0, 0);
            double h = Math.Max(Math.Max(_startDip.Y, currentDip.Y) - y0, 0);
            _selX = x0; _selY = y0; _selW = w; _selH = h;

            double vw = ActualWidth, vh = ActualHeight;
            // UpdateDim reads the _sel fields, so they must be set before this call.
            UpdateDim(vw, vh);

            Canvas.SetLeft(SelectionBorder, x0);
            Canvas.SetTop(SelectionBorder, y0);
            SelectionBorder.Width = w;
            SelectionBorder.Height = h;

            // Reveal the chrome on the first selection update.
            if (!_chromeVisible)
            {
                _chromeVisible = true;
                SelectionBorder.Visibility = Visibility.Visible;
                SizeBadge.Visibility = Visibility.Visible;
            }

            // Device-pixel dimensions drawn just outside the selection's bottom-right
            // corner; the text is only rebuilt when the device-pixel size changes.
            int devW = (int)Math.Round(w * ScaleX);
            // At scale 2 the 60x30 DIP example shows 120 x 60. The initial -1 values force the
            // first update to set the text.
            int devH = (int)Math.Round(h * ScaleY);
            if (devW != _badgeDevW || devH != _badgeDevH)
            {
                _badgeDevW = devW;
                _badgeDevH = devH;
                SizeText.Text = $"{devW} x {devH}";
            }
            // Before the badge has been measured its actual size is 0, so 72x24 DIPs are used to
            // place it.
            double badgeW = SizeBadge.ActualWidth > 0 ? SizeBadge.ActualWidth : 72;
            double badgeH = SizeBadge.ActualHeight > 0 ? SizeBadge.ActualHeight : 24;
            double bx = x0 + w - badgeW;
            double by = y0 + h + 8;
            // If the badge would run below a point 4 DIPs above the window bottom, it moves inside
            // the selection's bottom edge, with a floor of 4. With y0+h=1070 in a 1080-high window
            // and badgeH 24, by goes from 1078 to 1038.
            if (by + badgeH > vh - 4) by = Math.Max(4, y0 + h - badgeH - 8);
            // Right-aligns the badge to the selection, then clamps it within a 4-DIP margin; the
            // 60-wide example at x0=40 with a 72-wide badge gives bx=28.
            bx = Math.Clamp(bx, 4, Math.Max(4, vw - badgeW - 4));
            Canvas.SetLeft(SizeBadge, bx);
            Canvas.SetTop(SizeBadge, by);
        }

        /// <summary>
        /// Splits the window into four bands around the selection: full-width top and bottom bands,
        /// and left and right strips only as tall as the selection. A 1920x1080 window with
        /// selection (40,50,60,30) gives top 1920x50, left 40x30 at (0,50), right 1820x30 at
        /// (100,50) and bottom 1920x1000 at (0,80).
        /// </summary>
        private void UpdateDim(double viewW, double viewH)
        {
            // Zero or negative sizes occur before layout; the bands keep their previous geometry
            // then.
            if (viewW <= 0 || viewH <= 0) return;

            // Clamped to the window so the four bands never get negative sizes.
            double sx = Math.Clamp(_selX, 0, viewW);
            double sy = Math.Clamp(_selY, 0, viewH);
            double ex = Math.Clamp(_selX + _selW, sx, viewW);
            double ey = Math.Clamp(_selY + _selH, sy, viewH);

            SetBand(DimTop, 0, 0, viewW, sy);
            SetBand(DimLeft, 0, sy, sx, ey - sy);
            SetBand(DimRight, ex, sy, viewW - ex, ey - sy);
            SetBand(DimBottom, 0, ey, viewW, viewH - ey);
        }

        /// <summary>
        /// The w &gt; 0 test maps NaN to 0 as well as negative values.
        /// </summary>
        private static void SetBand(Rectangle band, double x, double y, double w, double h)
        {
            Canvas.SetLeft(band, x);
            Canvas.SetTop(band, y);
            band.Width = w > 0 ? w : 0;
            band.Height = h > 0 ? h : 0;
        }

        /// <summary>
        /// Rect(Point, Point) normalises the two corners, so dragging in any direction gives a
        /// positive size. Start (100,80) and end (40,50) at scale 2 give x=80, y=100, w=120, h=60.
        /// </summary>
        private void Complete(Point endDip)
        {
            if (_finished) return;
            var rectDip = new Rect(_startDip, endDip);

            // Convert window DIP selection -> physical pixel coords inside the captured frame.
            // The frame spans the whole virtual screen, which we placed at window origin so the
            // left/top mapping is just scaling, no offset arithmetic needed here.
            int x = (int)Math.Round(rectDip.X * ScaleX);
            int y = (int)Math.Round(rectDip.Y * ScaleY);
            int w = (int)Math.Round(rectDip.Width * ScaleX);
            int h = (int)Math.Round(rectDip.Height * ScaleY);

            // x and y are clamped to the last valid pixel, then the width and height to what
            // remains, so the crop lies inside the frame; in a 2000-pixel-wide frame, x=1990 with
            // w=50 keeps w=10.
            x = Math.Clamp(x, 0, Math.Max(0, _frame.PixelWidth - 1));
            y = Math.Clamp(y, 0, Math.Max(0, _frame.PixelHeight - 1));
            w = Math.Clamp(w, 0, _frame.PixelWidth - x);
            h = Math.Clamp(h, 0, _frame.PixelHeight - y);

            // The minimum is checked on the clamped size, so a selection that is mostly off the
            // frame can fall below it.
            if (w < MinSelectionDevicePx || h < MinSelectionDevicePx)
            {
                // A too-small selection closes the overlay rather than leaving it open.
                Cancel();
                return;
            }

            // Setting _finished before closing makes the deactivation-driven Cancel and any stray
            // input return immediately during teardown.
            _finished = true;

            // Stop the coalescer BEFORE tearing down.
            UnhookRendering();

            ReleaseCaptureSafe();

            // Scrolling/recording start only after this overlay has closed.
            if (_mode != CaptureMode.Snip)
            {
                // Frame pixel offsets are shifted by the virtual-screen origin to give screen
                // coordinates: origin (-1920,0) and x=80 give a left edge of -1840.
                var screenRect = new System.Drawing.Rectangle(_deviceRect.Left + x, _deviceRect.Top + y, w, h);
                // The queued action uses this local copy, taken before the window closes.
                var mode = _mode;
                CloseSafe();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        if (mode == CaptureMode.Scrolling) Services.ScrollingCaptureService.Start(screenRect);
                        else Services.RecordingService.Start(screenRect);
                    }));
                return;
            }

            BitmapSource croppedBitmap = null;
            try
            {
                // If cropping throws, croppedBitmap stays null and the overlay closes with nothing
                // copied.
                var cropped = new CroppedBitmap(_frame, new Int32Rect(x, y, w, h));
                cropped.Freeze();
                croppedBitmap = cropped;
            }
            catch (Exception) { }

            // Clipboard writes can fail transiently while another app holds the
            // clipboard, so retry a few times.
            CloseSafe();
            if (croppedBitmap == null) return;
            // There are at most three attempts with 60 ms pauses between them, which blocks the UI
            // thread for up to 120 ms; after a third failure nothing is copied.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    Clipboard.SetImage(croppedBitmap);
                    break;
                }
                catch (Exception)
                {
                    if (attempt < 3) System.Threading.Thread.Sleep(60);
                }
            }
        }

        /// <summary>
        /// Shares the one-shot guard with Complete, so Escape, right-click, the toolbar close
        /// button and deactivation can all fire without closing the window twice.
        /// </summary>
        private void Cancel()
        {
            if (_finished) return;
            _finished = true;
            _dragging = false;
            UnhookRendering();       // stop the coalescer BEFORE teardown
            ReleaseCaptureSafe();
            CloseSafe();
        }

        private void ReleaseCaptureSafe()
        {
            try { if (IsMouseCaptured) ReleaseMouseCapture(); }
            catch (Exception) { }
        }

        private void CloseSafe()
        {
            try { Close(); }
            catch (Exception) { }
        }
    }
}
