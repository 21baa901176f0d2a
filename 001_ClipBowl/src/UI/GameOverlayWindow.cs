/*
 * Drives a borderless, click-through topmost indicator through recording, brief status and hidden
 * states. ShowRecording stores the monitor rectangle and corner and sets _placed, which gates the
 * rest: status flashes, the revert timer's restore and SizeChanged-driven moves all do nothing
 * once HideOverlay clears it. A status flash swaps the label and icons, and a single reused
 * DispatcherTimer later brings back the REC look. Placement converts the content-sized window to
 * physical pixels and moves it with SetWindowPos, so it reruns whenever a label change resizes the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ClipBowl.Interop;
using ClipBowl.Services;

namespace ClipBowl.UI
{
    /// <summary>
    /// Compact always-on-top recording indicator that appears on the user's
    /// game monitor while replay capture is running. The window is made
    /// click-through once its HWND exists so mouse input still reaches the
    /// game, and it is positioned in a chosen monitor corner (default
    /// top-right) with a fixed margin in physical pixels.
    ///
    /// DPI handling: WPF layout runs in device-independent pixels, while the
    /// monitor rectangle and <see cref="NativeMethods.SetWindowPos"/> work in
    /// physical pixels. The window's size is therefore converted to physical
    /// pixels with <see cref="VisualTreeHelper.GetDpi(System.Windows.Media.Visual)"/>
    /// before the corner is computed.
    /// If the window isn't attached yet the position is silently ignored;
    /// once attached, we re-place whenever SizeChanged fires so the size
    /// is accurate.
    /// </summary>
    public partial class GameOverlayWindow : Window
    {
        /// <summary>
        /// Gap in physical pixels between the window and both edges of its corner; it is not scaled
        /// by DPI.
        /// </summary>
        private const int CornerMarginPx = 24;

        // SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW
        private const uint RepositionFlags = 0x0001 | 0x0010 | 0x0040;

        /// <summary>
        /// Physical-pixel monitor bounds, kept so moves after later size changes target the same
        /// monitor.
        /// </summary>
        private NativeMethods.RECT _monitor;
        private string _corner = "TopRight";
        private bool _placed;
        /// <summary>
        /// Created on the first flash and reused by every later one.
        /// </summary>
        private DispatcherTimer? _revertTimer;

        public GameOverlayWindow()
        {
            InitializeComponent();
            // The click-through styles need a real HWND, and placement needs a
            // real size, so we hook SourceInitialized and SizeChanged rather
            // than doing either in the ctor.
            SourceInitialized += (_, _) =>
            {
                var handle = new WindowInteropHelper(this).Handle;
                NativeMethods.MakeClickThroughOverlay(handle);
            };
            SizeChanged += (_, _) =>
            {
                // With SizeToContent, a longer label such as "Couldn't save" widens the window, so
                // a right- or bottom-anchored window must move to keep its margin; skipped while
                // hidden.
                if (_placed) Reposition();
            };
        }

        /// <summary>
        /// Shows the indicator in the recording state and pins it to
        /// <paramref name="corner"/> on <paramref name="monitor"/>. Safe to
        /// call multiple times; idempotent.
        /// </summary>
        public void ShowRecording(NativeMethods.RECT monitor, string corner)
        {
            _monitor = monitor;
            _corner = corner;
            // Set before Show so a SizeChanged raised by the first layout already repositions the
            // window.
            _placed = true;
            SetRecordingVisuals();
            Show();
            // Called after Show because the HWND only exists once the window is shown; before that
            // Reposition returns early.
            Reposition();
            StartPulse();
        }

        /// <summary>
        /// Only the label changes here; the dot keeps pulsing, and REC returns after 6 seconds
        /// unless a later flash restarts the timer.
        /// </summary>
        public void ShowSaving()
        {
            // Neutral state while the clip file is being written.
            FlashStatus("Saving…", success: null);
        }

        public void ShowSaved()
        {
            FlashStatus("Clip saved", success: true);
        }

        public void ShowSaveFailed()
        {
            FlashStatus("Couldn't save", success: false);
        }

        public void HideOverlay()
        {
            // Cleared first so later flashes, pending revert ticks and SizeChanged events all
            // become no-ops.
            _placed = false;
            _revertTimer?.Stop();
            StopPulse();
            Hide();
        }

        /// <summary>
        /// Teardown that must not throw during app shutdown—the UI root may
        /// already be gone.
        /// </summary>
        public void CloseSafe()
        {
            try
            {
                // Stopped before Close so no revert tick fires for a closed window.
                _revertTimer?.Stop();
                Close();
            }
            catch (Exception ex)
            {
                Log.Warn($"GameOverlayWindow.CloseSafe failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the overlay into its default "recording" presentation: red
        /// dot, "REC" label, no check icon. Called from ShowRecording and
        /// from the revert timer's tick after FlashStatus to go back to the
        /// recording look without re-running placement.
        /// </summary>
        private void SetRecordingVisuals()
        {
            RecDot.Visibility = Visibility.Visible;
            SavedCheck.Visibility = Visibility.Collapsed;
            StatusLabel.Text = "REC";
        }

        /// <summary>
        /// Flashes a transient status string (e.g. "Saving…", "Clip saved")
        /// in place of the REC label, restoring the recording state after
        /// the appropriate delay. A <c>null success</c> argument means a
        /// neutral state (used while a save is in flight); <c>true</c> hides
        /// the REC dot and shows the check for a confirmed save; <c>false</c>
        /// hides it without a check.
        /// </summary>
        private void FlashStatus(string text, bool? success)
        {
            if (!_placed) return;
            StatusLabel.Text = text;
            if (success.HasValue)
            {
                RecDot.Visibility = Visibility.Collapsed;
                // true shows the check; false leaves both icons hidden, so only the failure text
                // remains.
                SavedCheck.Visibility = success.Value ? Visibility.Visible : Visibility.Collapsed;
            }
            // Stopping first makes a new flash restart the countdown instead of keeping the time
            // left from an earlier one.
            _revertTimer?.Stop();
            _revertTimer ??= new DispatcherTimer();
            // Outcomes show for 2.5 seconds; the neutral saving state lasts 6 seconds, after which
            // REC returns even if no outcome has arrived.
            _revertTimer.Interval = TimeSpan.FromSeconds(success.HasValue ? 2.5 : 6.0);
            // Removing before adding keeps exactly one handler attached, since the same timer is
            // reused on every call.
            _revertTimer.Tick -= OnRevertTick;
            _revertTimer.Tick += OnRevertTick;
            _revertTimer.Start();
        }

        private void OnRevertTick(object? sender, EventArgs e)
        {
            // Stopping on the first tick makes each flash a one-shot.
            _revertTimer?.Stop();
            if (_placed) SetRecordingVisuals();
        }

        /// <summary>
        /// Gentle opacity breathing on the red recording dot to signal
        /// "live" without a color change.
        /// </summary>
        private void StartPulse()
        {
            // Fades from 1.0 to 0.35 over 1.1 seconds and back, so one full breath takes 2.2
            // seconds.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.35, TimeSpan.FromSeconds(1.1))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            RecDot.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void StopPulse()
        {
            // Passing null removes the animation, so the dot's opacity returns to its unanimated
            // value.
            RecDot.BeginAnimation(UIElement.OpacityProperty, null);
        }

        /// <summary>
        /// Computes the window's current size in physical pixels (via the
        /// window's DpiScale), picks the requested corner of the monitor,
        /// and applies the move via <see cref="NativeMethods.SetWindowPos"/>
        /// as topmost, keeping the size, without activating the window and
        /// making sure it is shown.
        /// </summary>
        private void Reposition()
        {
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                // No HWND until the window is shown; ShowRecording calls again after Show.
                if (handle == IntPtr.Zero) return;

                // Convert WPF DIP size to physical pixels so the corner math
                // below is DPI-correct on any monitor.
                var dpi = VisualTreeHelper.GetDpi(this);
                // Ceiling avoids undersizing: 80.4 DIP wide at scale 1.5 is 120.6, rounded up to
                // 121 px.
                var widthPx  = (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX);
                var heightPx = (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY);
                // Both are zero before the first layout pass; the SizeChanged that follows places
                // the window.
                if (widthPx <= 0 || heightPx <= 0) return;

                // Any corner other than the two left names anchors right, and any non-top name
                // anchors bottom, so an unknown value lands bottom-right; e.g. TopRight on a
                // 0–1920 by 0–1080 monitor with a 121×36 px window gives x = 1920 − 24 − 121 =
                // 1775 and y = 24.
                int x = _corner is "TopLeft" or "BottomLeft"
                    ? _monitor.Left + CornerMarginPx
                    : _monitor.Right - CornerMarginPx - widthPx;
                int y = _corner is "TopLeft" or "TopRight"
                    ? _monitor.Top + CornerMarginPx
                    : _monitor.Bottom - CornerMarginPx - heightPx;

                // The 0 width and height are ignored because the flags keep the current size, and
                // HWND_TOPMOST reasserts the topmost order on every move.
                NativeMethods.SetWindowPos(handle, NativeMethods.HWND_TOPMOST,
                    x, y, 0, 0,
                    RepositionFlags);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed move leaves the window where it
                // was.
                Log.Warn($"GameOverlayWindow.Reposition failed: {ex.Message}");
            }
        }
    }
}
