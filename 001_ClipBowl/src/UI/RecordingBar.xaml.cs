/*
 * Shows a borderless, topmost bar that the owner drives from outside. The owner passes a stop
 * callback and a time limit at construction, calls SetElapsed on each tick and calls CloseSafe
 * when recording ends. On load the bar centres itself at the top of the work area, animates in
 * from the start state set in its markup, pulses the record dot and, for GIF recordings, fades out
 * the audio note. Every step catches and logs its own failure, so a cosmetic fault never breaks
 * the recording UI.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ClipBowl.Services;
using Interop = ClipBowl.Interop;

namespace ClipBowl.UI;

public partial class RecordingBar : Window
{
    private const double ShowMs = 160;
    /// <summary>
    /// Only invoked by the Stop button; the bar never closes itself here, so closing is left to the
    /// caller.
    /// </summary>
    private readonly Action _stop;
    private readonly int _maxSeconds;
    public RecordingBar(Action stop, int maxSeconds, bool gifFormat)
    {
        _stop = stop;
        _maxSeconds = maxSeconds;
        InitializeComponent();
        // Splits the limit into minutes and zero-padded seconds, e.g. 90 gives "/ 1:30".
        LimitText.Text = $"/ {maxSeconds / 60}:{maxSeconds % 60:00}";
        AudioNote.Visibility = gifFormat ? Visibility.Visible : Visibility.Collapsed;
        Loaded += OnLoaded;
        // SizeToContent lets the width change with content, for example when the audio note
        // collapses, so the bar is recentred on every resize.
        SizeChanged += (_, _) => PositionTopCentre();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PositionTopCentre();
        // The native window handle exists by the time Loaded fires, which is why this runs here
        // rather than in the constructor.
        MakeNonActivating();
        AnimateIn();
        StartDotPulse();
        // Only true when the constructor was given gifFormat.
        if (AudioNote.Visibility == Visibility.Visible) FadeNoteOutLater();
    }

    /// <summary>Tick the elapsed clock.</summary>
    public void SetElapsed(TimeSpan elapsed)
    {
        // Casting TotalMinutes keeps minutes past an hour instead of wrapping, e.g. 61 min 5 s
        // shows "61:05", and 75.4 s shows "1:15".
        try { ElapsedText.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}"; }
        catch (Exception x) { Log.Warn("RecordingBar.SetElapsed failed: " + x.Message); }
    }

    /// <summary>Closes the bar, logging instead of throwing on failure.</summary>
    public void CloseSafe()
    {
        try { Close(); }
        catch (Exception x) { Log.Warn("RecordingBar.CloseSafe failed: " + x.Message); }
    }

    private void OnStop(object sender, RoutedEventArgs e) => _stop();

    private void PositionTopCentre()
    {
        try
        {
            var wa = SystemParameters.WorkArea;
            // Centres on ActualWidth, e.g. a 1920-wide work area and a 300-wide bar gives Left
            // 810.
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top; // flush against the top.
        }
        catch (Exception x) { Log.Warn("RecordingBar.PositionTopCentre failed: " + x.Message); }
    }

    private void MakeNonActivating()
    {
        try { Interop.NativeMethods.MakeNoActivate(new WindowInteropHelper(this).Handle); }
        catch (Exception x) { Log.Warn("RecordingBar.MakeNonActivating failed: " + x.Message); }
    }

    private void AnimateIn()
    {
        try
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var d = new Duration(TimeSpan.FromMilliseconds(ShowMs));
            // No From values are set, so each animation starts from the markup values (opacity 0,
            // scale 0.96, offset -8) and eases to the final state.
            BarRoot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, d) { EasingFunction = ease });
            BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, d) { EasingFunction = ease });
            BarScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, d) { EasingFunction = ease });
            BarSlide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, d) { EasingFunction = ease });
        }
        catch (Exception x)
        {
            // Animation failure must not swallow the bar — drop the animators so the
            // bar still appears at its target state, just without the eased motion.
            Log.Warn("RecordingBar.AnimateIn failed: " + x.Message);
            try
            {
                // Passing null removes the animation clock; otherwise an animated value would
                // override the local values set below.
                BarRoot.BeginAnimation(UIElement.OpacityProperty, null);
                BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                BarScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                BarSlide.BeginAnimation(TranslateTransform.YProperty, null);
                BarRoot.Opacity = 1; BarScale.ScaleX = 1; BarScale.ScaleY = 1; BarSlide.Y = 0;
            }
            catch { /* swallowing here is no-op */ }
        }
    }

    /// <summary>Pulses the record dot's opacity between 1 and 0.25 (0.9 s each way) until stop.</summary>
    private void StartDotPulse()
    {
        try
        {
            var pulse = new DoubleAnimation(1, 0.25, new Duration(TimeSpan.FromMilliseconds(900)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            RecordDot.BeginAnimation(UIElement.OpacityProperty, pulse);
        }
        catch (Exception x) { Log.Warn("RecordingBar.StartDotPulse failed: " + x.Message); }
    }

    /// <summary>Note fades out after 4.5 s so it isn't permanent chrome.</summary>
    private void FadeNoteOutLater()
    {
        try
        {
            // BeginTime delays the 600 ms fade, so the note is fully visible for 4.5 s.
            var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(600))) { BeginTime = TimeSpan.FromSeconds(4.5) };
            fadeOut.Completed += (_, _) =>
            {
                // Collapsing after the fade frees the note's space, which shrinks the bar and
                // triggers the SizeChanged recentring.
                try { AudioNote.Visibility = Visibility.Collapsed; }
                catch (Exception x) { Log.Warn("RecordingBar note collapse failed: " + x.Message); }
            };
            AudioNote.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
        catch (Exception x) { Log.Warn("RecordingBar.FadeNoteOutLater failed: " + x.Message); }
    }
}
