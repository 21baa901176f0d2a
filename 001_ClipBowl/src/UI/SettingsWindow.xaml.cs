/*
 * Lets the user edit the app's settings and manage the game-recorder add-on, writing each change
 * straight into the SettingsService model and saving it at once, or deferred for sliders. Every
 * change handler checks the _loading flag, so populating the controls from settings never writes
 * back. Segmented radio groups move a shared "pill" Border under the checked radio: animated on a
 * click, snapped on load or resize. Hotkey boxes commit on Enter, on losing focus and on closing,
 * and refused shortcuts revert with a timed red mark. Add-on install progress, state changes and
 * recorder status arrive through events and IProgress callbacks, which are detached and stopped
 * when the window closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ClipBowl.Models;
using ClipBowl.Services;
using ClipBowl.Services.Addons;
using ClipBowl.Services.GameRecorder;

namespace ClipBowl.UI;

/// <summary>
/// The settings window. It reads and writes <see cref="SettingsService.Current"/> directly and
/// saves through the service — one validated source of truth, nothing mirrored elsewhere.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The four services are supplied by the caller and kept for the window's lifetime. Settings
    /// are read and written only through _settings, clips are cleared through _storage, and _addons
    /// and _recorder are watched through events that OnClosed detaches.
    /// </summary>
    private readonly SettingsService _settings;
    private readonly StorageService _storage;
    private readonly AddonManager _addons;
    private readonly GameRecorderService _recorder;

    /// <summary>
    /// True while the window is programmatically populating its controls, so the change handlers
    /// (which write back into settings) don't fire for the values we're only displaying.
    /// </summary>
    private bool _loading = true;

    public SettingsWindow(SettingsService settings, StorageService storage, AddonManager addons, GameRecorderService recorder)
    {
        _settings = settings;
        _storage = storage;
        _addons = addons;
        _recorder = recorder;
        // InitializeComponent must run first, because InitializeFromSettings writes straight into
        // the named controls it creates. _loading already starts true, so any change handler
        // raised while the XAML tree is being built returns early.
        InitializeComponent();
        InitializeFromSettings();
        // The subscriptions come after the first populate, which has already called
        // OnRecorderStatusChanged and UpdateAddonCard directly. OnClosed removes both again.
        _addons.StateChanged += OnAddonStateChanged;
        _recorder.StatusChanged += OnRecorderStatusChanged;
        // Laying pills under maximized fonts (or a scaled display) settles after the first
        // layout pass, which the window's initial size can miss — re-seat them once laid out.
        Loaded += (_, _) => SettlePills();
    }

    /// <summary>Populate every control from the current settings, without triggering save handlers.</summary>
    private void InitializeFromSettings()
    {
        // This is set even though the field starts true, and it is cleared in the finally block.
        // That way an exception partway through can't leave every change handler disabled for
        // good.
        _loading = true;
        try
        {
            var s = _settings.Current;
            // Launch at startup is read from StartupService, not from the saved settings. The
            // switch therefore shows what is actually registered, even when settings persistence
            // is suspended.
            StartupSwitch.IsChecked = StartupService.IsEnabled();
            // A ThemeMode that matches none of the three strings leaves every theme radio
            // unchecked. CheckedIn then returns null and the theme pill is not placed.
            ThemeAutoRadio.IsChecked = s.ThemeMode == "Auto";
            ThemeLightRadio.IsChecked = s.ThemeMode == "Light";
            ThemeDarkRadio.IsChecked = s.ThemeMode == "Dark";
            DockItemsSlider.Value = s.DockItemCount;
            // ValueChanged fires only when the value really changes, so the label is also written
            // here in case the saved count equals the slider's current value.
            DockItemsValue.Text = s.DockItemCount.ToString();
            CaptureTextSwitch.IsChecked = s.CaptureText;
            CaptureImagesSwitch.IsChecked = s.CaptureImages;
            CaptureFilesSwitch.IsChecked = s.CaptureFiles;
            DockHotkeyBox.Text = s.DockHotkey;
            SnipHotkeyBox.Text = s.SnipHotkey;
            HistorySlider.Value = s.MaxHistoryItems;
            HistoryValue.Text = s.MaxHistoryItems.ToString();
            FileSizeSlider.Value = s.MaxCopyFileSizeMb;
            FileSizeValue.Text = FormatFileSize(s.MaxCopyFileSizeMb);
            // Only "Mp4", in any letter case, selects MP4; null, "Gif" or any other string shows
            // GIF. The note is set here because the radio's Checked handler returns early while
            // loading.
            var isMp4 = string.Equals(s.RecordingFormat, "Mp4", StringComparison.OrdinalIgnoreCase);
            FormatGifRadio.IsChecked = !isMp4;
            FormatMp4Radio.IsChecked = isMp4;
            UpdateRecordingFormatNote(isMp4);
            PasswordSwitch.IsChecked = s.RespectPasswordManagerExclusion;
            HideDockSwitch.IsChecked = s.HideDockAfterAction;
            ClearOnRestartSwitch.IsChecked = s.ClearHistoryOnRestart;
            var gr = s.GameRecorder;
            GrEnabledSwitch.IsChecked = gr.Enabled;
            GrReplaySlider.Value = gr.ReplaySeconds;
            GrReplayValue.Text = FormatReplay(gr.ReplaySeconds);
            GrQualityLowRadio.IsChecked = gr.Quality == "Low";
            GrQualityStdRadio.IsChecked = gr.Quality == "Standard";
            GrQualityHighRadio.IsChecked = gr.Quality == "High";
            // Only exactly 30 selects the 30 fps radio. Any other stored value, such as 0 or 45,
            // shows as 60, which is the same mapping GrFpsRadio_Checked uses when it writes back.
            GrFps30Radio.IsChecked = gr.Fps == 30;
            GrFps60Radio.IsChecked = gr.Fps != 30;
            GrAudioSwitch.IsChecked = gr.CaptureAudio;
            GrHotkeyBox.Text = gr.SaveHotkey;
            GrHistorySwitch.IsChecked = gr.AddClipsToHistory;
            GrOverlaySwitch.IsChecked = gr.ShowOverlay;
            GrCornerTlRadio.IsChecked = gr.OverlayCorner == "TopLeft";
            GrCornerTrRadio.IsChecked = gr.OverlayCorner == "TopRight";
            GrCornerBlRadio.IsChecked = gr.OverlayCorner == "BottomLeft";
            GrCornerBrRadio.IsChecked = gr.OverlayCorner == "BottomRight";
            GrEncAutoRadio.IsChecked = gr.Encoder == "Auto";
            GrEncNvRadio.IsChecked = gr.Encoder == "Nvenc";
            GrEncAmdRadio.IsChecked = gr.Encoder == "Amf";
            GrEncQsvRadio.IsChecked = gr.Encoder == "Qsv";
            GrEncCpuRadio.IsChecked = gr.Encoder == "Cpu";
            GrAnyFullscreenSwitch.IsChecked = gr.DetectAnyFullscreen;
            GrClipsFolderText.Text = _recorder.ClipsFolder;
            OnRecorderStatusChanged();
            UpdateAddonCard();
            // The switch is "Use hardware acceleration". It's disabled while a startup failure
            // has forced the software renderer for this session — nothing saved then could
            // have any effect, so letting it read ON (off only once saved) was a lie. The
            // note explains why and says it lifts on restart.
            HardwareAccelSwitch.IsChecked = !s.DisableHardwareAcceleration;
            // A null App.Instance counts as not forced, so the switch stays enabled.
            var forced = App.Instance?.ForcedSafeRender == true;
            HardwareAccelSwitch.IsEnabled = !forced;
            ForcedRenderNote.Visibility = forced ? Visibility.Visible : Visibility.Collapsed;
            // The banner appears only while persistence is suspended. NewerSchema gets the first
            // text, and every other suspended state gets the second.
            PersistenceWarning.Visibility = _settings.IsPersistenceSuspended ? Visibility.Visible : Visibility.Collapsed;
            PersistenceWarning.Text = _settings.Persistence == PersistenceState.NewerSchema
                ? "Your settings file comes from a newer version of ClipBowl. It's being used, but changes won't be saved — writing here would drop the settings this version doesn't know about — apart from Launch at startup, which Windows records separately. Update ClipBowl to change the rest."
                : "Couldn't read your settings file. These are defaults, not your saved values, and changes won't be saved — apart from Launch at startup, which Windows records separately. Restart ClipBowl to try again.";
        }
        finally { _loading = false; }
    }

    /// <summary>The maximum-size display: megabytes, with 0 meaning no limit.</summary>
    private static string FormatFileSize(int mb) => mb == 0 ? "Off" : $"{mb} MB";

    private void StartupSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var want = StartupSwitch.IsChecked == true;
        // SetEnabled reports whether the change took. Only on failure is the switch pulled back to
        // match StartupService.
        if (!StartupService.SetEnabled(want))
        {
            // Couldn't change it — revert the switch to whatever the registry now holds, so the
            // UI doesn't lie about the state.
            Log.Warn($"Could not set launch-at-startup to {want}; reverting the switch.");
            // _loading is raised around the revert because setting IsChecked raises Checked or
            // Unchecked. Without it, that event would re-enter this handler and try the change
            // again.
            _loading = true;
            try { StartupSwitch.IsChecked = StartupService.IsEnabled(); }
            finally { _loading = false; }
        }
        // The setting comes from IsEnabled after the attempt, not from want, so a failed change
        // stores the real state rather than the requested one.
        _settings.Current.LaunchAtStartup = StartupService.IsEnabled();
        _settings.Save();
    }

    /// <summary>
    /// The recording format radios. The radio groups control which one is shown as chosen;
    /// the pill just slides to it and the value is saved.
    /// </summary>
    private void RecordingFormatRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Tag carries the stored value ("Gif" or "Mp4"). Only Checked is wired, so this runs once
        // per change, for the newly chosen radio.
        if (_loading || sender is not RadioButton rb || rb.Tag is not string value) return;
        _settings.Current.RecordingFormat = value;
        _settings.Save();
        UpdateRecordingFormatNote(string.Equals(value, "Mp4", StringComparison.OrdinalIgnoreCase));
        MovePill(FormatPill, FormatSegments, rb, true);
    }

    /// <summary>
    /// Each format's one honest difference, under its radio group: GIF animates anywhere but
    /// carries no audio; MP4 has audio.
    /// </summary>
    private void UpdateRecordingFormatNote(bool mp4)
    {
        if (RecordingFormatNote is null) return;
        RecordingFormatNote.Text = mp4 ? "Video with audio" : "Animates anywhere. No audio";
    }

    // -- Segmented-control pills -----------------------------------------------------------------
    // The pill is a moving surface: it slides to the chosen option rather than changing color,
    // so motion carries the state change. We translate it and resize it to match the target
    // radio.

    /// <summary>
    /// Slide the pill under <paramref name="target"/>, sized to match it. Positions are computed
    /// relative to the host Grid (rather than summing widths down a row) so the alignment holds
    /// even when the window shrinks and the layout wraps. Pass <paramref name="animate"/> false
    /// to snap (initial layout, re-layout from a window resize).
    /// </summary>
    private static void MovePill(Border pill, Grid host, RadioButton? target, bool animate)
    {
        try
        {
            // Before the first layout pass, or while the radio sits in a hidden tab, IsVisible is
            // false or ActualWidth is 0. The call then does nothing, and SettlePills seats the
            // pill later from Loaded or SizeChanged.
            if (target is null || !target.IsVisible || host.ActualWidth <= 0 || target.ActualWidth <= 0)
                return;

            // This is the radio's top-left in the host Grid's coordinates. The pill is
            // left-aligned in the same Grid, so this X is exactly its translate offset; if host
            // isn't an ancestor, the exception lands in the catch below.
            var pos = target.TransformToAncestor(host).Transform(new Point(0, 0));
            var width = target.ActualWidth;

            // Ensure a dedicated translate transform we can animate.
            if (pill.RenderTransform is not TranslateTransform t || t.IsFrozen)
            {
                // A frozen transform can't be animated, so a frozen or non-translate
                // RenderTransform is swapped for a fresh TranslateTransform.
                t = new TranslateTransform();
                pill.RenderTransform = t;
            }

            if (!animate)
            {
                // An animation's held value overrides a local value, so the X and Width animations
                // are removed (passing null) before snapping. Without this, the pill would stay
                // where the last slide left it.
                t.BeginAnimation(TranslateTransform.XProperty, null);
                pill.BeginAnimation(FrameworkElement.WidthProperty, null);
                t.X = pos.X;
                pill.Width = width;
                return;
            }

            // Animate explicitly (rather than relying on animated triggers) so sequential
            // activations behave predictably.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = new Duration(TimeSpan.FromMilliseconds(180));
            // Each DoubleAnimation has only a To value, so it starts from the current, possibly
            // mid-slide, position and width. A second click during a slide therefore continues
            // from where the pill is.
            t.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(pos.X, dur) { EasingFunction = ease });
            pill.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(width, dur) { EasingFunction = ease });
        }
        catch (Exception ex) { Log.Warn("MovePill failed: " + ex.Message); }
    }

    /// <summary>
    /// Any one segmented grid changing size re-seats all six pills, snapping without animation.
    /// </summary>
    private void Segments_SizeChanged(object sender, SizeChangedEventArgs e) => SettlePills();

    /// <summary>Seat every pill under its currently-checked radio, snapping (no animation).</summary>
    private void SettlePills()
    {
        MovePill(ThemePill, ThemeSegments, CheckedIn(ThemeSegments), false);
        MovePill(FormatPill, FormatSegments, CheckedIn(FormatSegments), false);
        MovePill(GrQualityPill, GrQualitySegments, CheckedIn(GrQualitySegments), false);
        MovePill(GrFpsPill, GrFpsSegments, CheckedIn(GrFpsSegments), false);
        MovePill(GrCornerPill, GrCornerSegments, CheckedIn(GrCornerSegments), false);
        MovePill(GrEncoderPill, GrEncoderSegments, CheckedIn(GrEncoderSegments), false);
    }

    /// <summary>
    /// The checked radio within one segmented group — which sits in the segment's single
    /// StackPanel, the only direct panel child of the pill-bearing Grid.
    /// </summary>
    private static RadioButton? CheckedIn(Grid host)
    {
        // For these Grids, GetChildren yields the Border pill and the StackPanel of radios. Only
        // StackPanel children are searched, and the first checked radio is returned.
        foreach (var c in LogicalTreeHelper.GetChildren(host))
        {
            if (c is not StackPanel seg) continue;
            foreach (var child in seg.Children)
                if (child is RadioButton rb && rb.IsChecked == true)
                    return rb;
        }
        // MovePill treats the null returned when nothing is checked as nothing to do.
        return null;
    }

    /// <summary>Theme changed — apply it immediately and move the segmented pill.</summary>
    private void ThemeRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton rb || rb.Tag is not string mode) return;
        _settings.Current.ThemeMode = mode;
        // The mode is saved before ThemeService.Apply runs, so the choice persists even if
        // applying it throws.
        _settings.Save();
        MovePill(ThemePill, ThemeSegments, rb, true);
        try { ThemeService.Apply(mode); } catch (Exception) { }
    }

    /// <summary>Dock item count — coalesced save since dragging the slider fires many times.</summary>
    private void DockItemsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The value is rounded to whole items. With TickFrequency 1 and snapping, a value such as
        // 7.0 simply becomes 7.
        var value = (int)Math.Round(e.NewValue);
        // The label updates even while loading, so it always tracks the slider. The null check
        // covers this handler running before InitializeComponent has created the label, which
        // comes after the slider in the tree.
        if (DockItemsValue is not null) DockItemsValue.Text = value.ToString();
        if (_loading) return;
        _settings.Current.DockItemCount = value;
        // SaveDeferred coalesces a drag's many changes into fewer writes. OnClosing calls Flush,
        // so a save still pending is written when the window closes.
        _settings.SaveDeferred();
    }

    /// <summary>All the simple on/off switches (capture toggles and private handling) share this.</summary>
    private void BoolSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Every switch's current state is copied on each change, not just the sender's. One
        // handler can then serve all six checkboxes, and the stored flags always match the whole
        // set.
        var s = _settings.Current;
        s.CaptureText = CaptureTextSwitch.IsChecked == true;
        s.CaptureImages = CaptureImagesSwitch.IsChecked == true;
        s.CaptureFiles = CaptureFilesSwitch.IsChecked == true;
        s.RespectPasswordManagerExclusion = PasswordSwitch.IsChecked == true;
        s.HideDockAfterAction = HideDockSwitch.IsChecked == true;
        s.ClearHistoryOnRestart = ClearOnRestartSwitch.IsChecked == true;
        _settings.Save();
    }

    /// <summary>Committing a hotkey happens on Enter (and on blur, so tabbing away also applies it).</summary>
    private void HotkeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled keeps the TextBox from processing the key itself.
        e.Handled = true;
        CommitHotkeys();
        // Clearing focus raises LostFocus, which calls CommitHotkeys again. By then the boxes hold
        // the saved values, so that second call returns at the equality check.
        Keyboard.ClearFocus();
    }

    private void HotkeyBox_LostFocus(object sender, RoutedEventArgs e) => CommitHotkeys();

    /// <summary>
    /// Each hotkey box gets one revert timer, created on its first error and reused after that.
    /// OnClosed stops and clears them all.
    /// </summary>
    private readonly Dictionary<TextBox, DispatcherTimer> _hotkeyErrorTimers = new();

    /// <summary>
    /// Try to register the hotkeys as typed; if one can't be claimed, keep the previous working
    /// value and put the box back to it rather than saving a shortcut that does nothing. Shortcuts
    /// equal to EACH OTHER are refused just as cleanly.
    /// </summary>
    private void CommitHotkeys()
    {
        if (_loading) return;
        var s = _settings.Current;
        var oldDock = s.DockHotkey;
        var oldSnip = s.SnipHotkey;
        var newDock = DockHotkeyBox.Text.Trim();
        var newSnip = SnipHotkeyBox.Text.Trim();
        // When neither box changed, nothing is registered or saved, and the boxes keep their
        // current marking.
        if (newDock == oldDock && newSnip == oldSnip) return;
        // An empty box leaves its setting unchanged. The box is refilled with the saved value
        // below and marked red, since the empty text matches neither the old value nor the stored
        // one.
        if (newDock.Length > 0) s.DockHotkey = newDock;
        if (newSnip.Length > 0) s.SnipHotkey = newSnip;

        var dockOk = true;
        var snipOk = true;
        // Two valid, identical gestures can't both be held, so they're refused here at commit,
        // before anything is registered or persisted.
        if (HotkeyService.TryParseGesture(s.DockHotkey, out var dm, out var dv)
            && HotkeyService.TryParseGesture(s.SnipHotkey, out var sm, out var sv)
            && dm == sm && dv == sv)
        {
            // Only the box the user changed is reverted. For example, with dock at Alt+V and Alt+V
            // typed into the snip box, only SnipHotkey goes back, and since the old pair is still
            // registered, TryApplyHotkeys isn't called.
            if (newDock != oldDock) { s.DockHotkey = oldDock; dockOk = false; }
            if (newSnip != oldSnip) { s.SnipHotkey = oldSnip; snipOk = false; }
        }
        else
        {
            // TryApplyHotkeys registers the dock and snip shortcuts now in settings and reports
            // each one's success as a tuple.
            try { (dockOk, snipOk) = App.Instance.TryApplyHotkeys(); } catch (Exception) { }
            if (!dockOk || !snipOk)
            {
                // Each shortcut that couldn't be claimed falls back to its previous value, while
                // one that succeeded keeps its new value.
                if (!dockOk) s.DockHotkey = oldDock;
                if (!snipOk) s.SnipHotkey = oldSnip;
                // Try re-registering the previous shortcuts so the UI doesn't end up showing
                // ones that aren't actually bound.
                bool restoredDock = false, restoredSnip = false;
                // Both flags start false, so a call that throws counts as a failed restore.
                try { (restoredDock, restoredSnip) = App.Instance.TryApplyHotkeys(); } catch (Exception) { }
                // Only boxes whose text the user changed are checked here. If one of them can't be
                // registered again even at its old value, both settings return to the old pair,
                // which is registered once more with the result ignored.
                var dockChanged = newDock != oldDock;   // only consider the ones the user typed
                var snipChanged = newSnip != oldSnip;
                if ((dockChanged && !restoredDock) || (snipChanged && !restoredSnip))
                {
                    s.DockHotkey = oldDock;
                    s.SnipHotkey = oldSnip;
                    try { App.Instance.TryApplyHotkeys(); } catch (Exception) { }
                }
            }
        }

        // This save runs in every branch. When everything was refused, the settings already hold
        // the old values again.
        _settings.Save();
        // The boxes are refilled from settings, so they always show what is stored, including
        // reverted values.
        DockHotkeyBox.Text = s.DockHotkey;
        SnipHotkeyBox.Text = s.SnipHotkey;
        // A box counts as fine when it wasn't edited or its typed value was kept. For example, a
        // typed Ctrl+Shift+C that couldn't be registered leaves DockHotkey at its old value, so
        // the box turns red.
        MarkHotkeyBox(DockHotkeyBox, newDock == oldDock || s.DockHotkey == newDock);
        MarkHotkeyBox(SnipHotkeyBox, newSnip == oldSnip || s.SnipHotkey == newSnip);
    }

    /// <summary>
    /// Marks a hotkey box red when its shortcut couldn't be claimed, and clears that when it
    /// stops erroring — the box would otherwise keep the red for the whole (often day-long)
    /// lifetime of the settings window.
    /// </summary>
    private void MarkHotkeyBox(TextBox box, bool ok)
    {
        _hotkeyErrorTimers.TryGetValue(box, out var timer);
        if (ok)
        {
            // Success stops any pending revert timer and clears the red border and tooltip at
            // once. ClearValue hands the border back to its style or default.
            timer?.Stop();
            box.ClearValue(TextBox.BorderBrushProperty);
            box.ToolTip = null;
            return;
        }
        // If the App.Danger resource can't be found, FindResource throws and the border stays
        // unchanged, but the tooltip is still set.
        try { box.BorderBrush = (Brush)FindResource("App.Danger"); } catch (Exception) { }
        // No single reason covers every path — Enter'd the SAME gesture for both boxes, another
        // app owns it, or the OS has no shortcut left at all — so name the reasons generally
        // rather than certainly.
        box.ToolTip = "Not a valid or available shortcut — reverted. Try e.g. Alt+V or Ctrl+Shift+C.";
        if (timer is null)
        {
            var created = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            created.Tick += (_, _) =>
            {
                created.Stop();
                box.ClearValue(TextBox.BorderBrushProperty);
                box.ToolTip = null;
            };
            _hotkeyErrorTimers[box] = created;
            timer = created;
        }
        // Stop then Start restarts the full 4 seconds, so a second failure within that time
        // extends the red rather than letting it clear early.
        timer.Stop();
        timer.Start();
    }

    /// <summary>Stored history size — coalesced save since dragging the slider fires many times.</summary>
    private void HistorySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var value = (int)Math.Round(e.NewValue);
        if (HistoryValue is not null) HistoryValue.Text = value.ToString();
        if (_loading) return;
        _settings.Current.MaxHistoryItems = value;
        _settings.SaveDeferred();
    }

    /// <summary>Maximum copied file size — coalesced save while the slider drags.</summary>
    private void FileSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var value = (int)Math.Round(e.NewValue);
        // The slider steps by 5 from 0 to 500: 0 shows "Off" and 25 shows "25 MB".
        if (FileSizeValue is not null) FileSizeValue.Text = FormatFileSize(value);
        if (_loading) return;
        _settings.Current.MaxCopyFileSizeMb = value;
        _settings.SaveDeferred();
    }

    /// <summary>
    /// Shows a safe-render choice made elsewhere on the switch, without running the switch's
    /// change handler.
    /// </summary>
    public void RefreshSafeRender(bool safeRender)
    {
        // The previous _loading value is restored rather than forced to false. A call made while
        // the window is still populating therefore doesn't end that phase early.
        var was = _loading;
        _loading = true;
        try { HardwareAccelSwitch.IsChecked = !safeRender; }
        finally { _loading = was; }
    }

    /// <summary>
    /// The switch is the thing's own name — ON means hardware acceleration is used. Applied at
    /// once, like the theme: there's no preview to confirm.
    /// </summary>
    private void HardwareAccelSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The switch means hardware acceleration is on, so the value passed is inverted: unchecked
        // asks App for safe rendering.
        App.Instance.SetSafeRender(HardwareAccelSwitch.IsChecked != true);
    }

    /// <summary>
    /// The path is wrapped in quotes so explorer.exe receives a folder path that contains spaces as
    /// a single argument.
    /// </summary>
    private void OpenStoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Open the folder that holds the stored clips.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + SettingsService.StoreDir + "\"")); } catch (Exception) { }
    }

    // -- Clear history (two-step confirm) ---------------------------------------------------------

    private bool _clearArmed;
    /// <summary>
    /// This timer exists only while the button is armed; ResetClearButton stops it and drops it.
    /// </summary>
    private DispatcherTimer? _clearTimer;

    /// <summary>
    /// First click arms the button (3s window); second click within that window applies. The
    /// revert timer stops as soon as the destructive action or a cancel runs, so a long-open
    /// settings window never ticks an orphaned timer forever.
    /// </summary>
    private void ClearHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_clearArmed)
        {
            _clearArmed = true;
            ClearHistoryButton.Content = "Click again to confirm";
            // Any earlier timer is stopped before it is replaced, so only one timer can ever
            // revert the button.
            _clearTimer?.Stop();
            _clearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // If 3 seconds pass without a second click, the tick disarms the button and restores
            // its label.
            _clearTimer.Tick += (_, _) => ResetClearButton();
            _clearTimer.Start();
            return;
        }
        // The button is reset before ClearAll, so its timer is stopped whether or not clearing
        // succeeds.
        ResetClearButton();
        try { _storage.ClearAll(); } catch (Exception) { }
    }

    private void ResetClearButton()
    {
        _clearArmed = false;
        _clearTimer?.Stop();
        _clearTimer = null;
        ClearHistoryButton.Content = "Clear history";
    }

    // -- Game recorder (instant-replay) -----------------------------------------------------------
    // These controls write straight into Current.GameRecorder, exactly like the clipboard
    // controls above.

    /// <summary>Replay length as the slider label: whole seconds under a minute, minutes past it.</summary>
    private static string FormatReplay(int seconds)
        => seconds < 60 ? $"{seconds} s"
           : seconds % 60 == 0 ? $"{seconds / 60} min"
           : $"{seconds / 60.0:0.##} min";

    /// <summary>All simple on/off switches in the game clips tab share this.</summary>
    private void GrBoolSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var gr = _settings.Current.GameRecorder;
        gr.Enabled = GrEnabledSwitch.IsChecked == true;
        gr.CaptureAudio = GrAudioSwitch.IsChecked == true;
        gr.ShowOverlay = GrOverlaySwitch.IsChecked == true;
        gr.AddClipsToHistory = GrHistorySwitch.IsChecked == true;
        gr.DetectAnyFullscreen = GrAnyFullscreenSwitch.IsChecked == true;
        _settings.Save();
    }

    /// <summary>Capture window — coalesced save while the slider drags.</summary>
    private void GrReplaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var value = (int)Math.Round(e.NewValue);
        // The slider steps by 15 between 15 and 300. The label then reads, for example, "45 s" for
        // 45, "2 min" for 120, "1.5 min" for 90 and "1.25 min" for 75.
        if (GrReplayValue is not null) GrReplayValue.Text = FormatReplay(value);
        if (_loading) return;
        _settings.Current.GameRecorder.ReplaySeconds = value;
        _settings.SaveDeferred();
    }

    /// <summary>Quality tier radios — the segmented pill slides to match.</summary>
    private void GrQualityRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton rb || rb.Tag is not string value) return;
        _settings.Current.GameRecorder.Quality = value;
        _settings.Save();
        MovePill(GrQualityPill, GrQualitySegments, rb, true);
    }

    /// <summary>Frame rate radios — the segmented pill slides to match.</summary>
    private void GrFpsRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton rb || rb.Tag is not string value) return;
        // Tag "30" gives 30 and any other tag gives 60.
        _settings.Current.GameRecorder.Fps = value == "30" ? 30 : 60;
        _settings.Save();
        MovePill(GrFpsPill, GrFpsSegments, rb, true);
    }

    /// <summary>Overlay corner radios — applied and saved at once.</summary>
    private void GrCornerRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton rb || rb.Tag is not string value) return;
        _settings.Current.GameRecorder.OverlayCorner = value;
        _settings.Save();
        MovePill(GrCornerPill, GrCornerSegments, rb, true);
    }

    /// <summary>Encoder segmented radios — the segmented pill slides to match.</summary>
    private void GrEncoderRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton rb || rb.Tag is not string value) return;
        _settings.Current.GameRecorder.Encoder = value;
        _settings.Save();
        MovePill(GrEncoderPill, GrEncoderSegments, rb, true);
    }

    /// <summary>Hotkey box — same commit pattern as the dock/snip shortcuts.</summary>
    private void GrHotkeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        CommitGrHotkey();
        Keyboard.ClearFocus();
    }

    private void GrHotkeyBox_LostFocus(object sender, RoutedEventArgs e) => CommitGrHotkey();

    /// <summary>
    /// Saves the typed shortcut only when it parses and doesn't duplicate the dock or snip
    /// shortcut; otherwise the box is put back to the saved value and marked.
    /// </summary>
    private void CommitGrHotkey()
    {
        if (_loading) return;
        var gr = _settings.Current.GameRecorder;
        var oldGr = gr.SaveHotkey;
        var newGr = GrHotkeyBox.Text.Trim();
        // Unchanged text returns early, which also makes the LostFocus call after Enter do
        // nothing.
        if (newGr == oldGr) return;
        // The shortcut is accepted only if it parses and its modifiers and key differ from both
        // the dock and snip shortcuts. For example, typing the dock's own gesture reverts the box
        // and marks it red.
        if (HotkeyService.TryParseGesture(newGr, out var gm, out var gv)
            && !DuplicatesOther(_settings.Current.DockHotkey, gm, gv)
            && !DuplicatesOther(_settings.Current.SnipHotkey, gm, gv))
        {
            // This method only changes and saves the setting; nothing in it registers the
            // shortcut.
            gr.SaveHotkey = newGr;
            _settings.Save();
            MarkHotkeyBox(GrHotkeyBox, true);
        }
        else
        {
            // The box shows the stored shortcut again, which was not changed.
            GrHotkeyBox.Text = gr.SaveHotkey;
            MarkHotkeyBox(GrHotkeyBox, false);
        }
    }

    /// <summary>True when <paramref name="other"/> parses to the same modifiers and key.</summary>
    private static bool DuplicatesOther(string other, uint mods, uint vk)
        => HotkeyService.TryParseGesture(other, out var m, out var v) && m == mods && v == vk;

    // -- Clips tab buttons and live updates -------------------------------------------------------

    /// <summary>Opens the video store folder, creating it first if a save hasn't yet.</summary>
    private void OpenClipsFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = _recorder.ClipsFolder;
            // CreateDirectory does nothing if the folder already exists, so Explorer always gets a
            // path that exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\""));
        }
        catch (Exception) { }
    }

    /// <summary>Live recorder status line.</summary>
    private void OnRecorderStatusChanged()
    {
        try { GrStatusText.Text = _recorder.StatusText; } catch (Exception) { }
    }

    // -- Game recorder add-on (Clips tab) ---------------------------------------------------------

    private CancellationTokenSource? _installCts;

    /// <summary>
    /// Re-renders the add-on card from the manager. The manager may raise StateChanged from
    /// worker threads, so marshal to the UI thread.
    /// </summary>
    private void OnAddonStateChanged()
    {
        // CheckAccess returns false when the event arrives on another thread. BeginInvoke then
        // queues UpdateAddonCard onto the UI thread without blocking the thread that raised the
        // event.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(UpdateAddonCard));
            return;
        }
        UpdateAddonCard();
    }

    /// <summary>
    /// Shows the one add-on row that matches the manager: progress while it is busy, installed
    /// (with the Game clips tab) once the recorder is in, otherwise the idle Download row. The
    /// error text belongs to the click handlers and is left as it is.
    /// </summary>
    private void UpdateAddonCard()
    {
        var busy = _addons.IsBusy;
        var installed = _addons.IsGameRecorderInstalled;
        AddonProgressRow.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        AddonInstalledRow.Visibility = !busy && installed ? Visibility.Visible : Visibility.Collapsed;
        AddonIdleRow.Visibility = !busy && !installed ? Visibility.Visible : Visibility.Collapsed;
        GameClipsTab.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The one-time Download / Install & Enable click.</summary>
    private async void AddonDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click while the manager is still working does nothing.
        if (_addons.IsBusy) return;
        AddonErrorText.Visibility = Visibility.Collapsed;
        // The idle row is swapped for the progress row before the await, so the user sees the
        // change at once.
        AddonIdleRow.Visibility = Visibility.Collapsed;
        AddonProgressRow.Visibility = Visibility.Visible;
        AddonProgressBar.Value = 2;
        AddonProgressText.Text = "Connecting…";
        // Each install gets a fresh token source, which the Cancel button reaches through this
        // field.
        _installCts = new CancellationTokenSource();
        try
        {
            // Progress<T> captures the UI thread's synchronization context here. OnAddonProgress
            // therefore runs on the UI thread, wherever the manager reports from.
            var progress = new Progress<AddonProgress>(OnAddonProgress);
            var result = await _addons.InstallGameRecorderAsync(progress, _installCts.Token);
            // If the window closed during the await, no control is touched; the finally block
            // still disposes the token source.
            if (!IsLoaded) return;
            if (result.Success)
            {
                // The manager switched the recorder on ("Install & Enable"); the switch shows it,
                // so the tab's next switch change doesn't write the old value back.
                GrEnabledSwitch.IsChecked = true;
                GameClipsTab.IsSelected = true;
                return;
            }
            // Failure/cancel shows a plain-English reason.
            AddonErrorText.Text = result.Error ?? "The install failed.";
            AddonErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // The source is disposed and nulled on every path, so a later Cancel click finds null
            // and does nothing.
            _installCts?.Dispose();
            _installCts = null;
        }
    }

    /// <summary>Cancels the in-flight download through the same token everything else uses.</summary>
    private void AddonCancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling a source that has already been disposed throws ObjectDisposedException, which
        // is caught here.
        try { _installCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Bar + label from the staged pipeline: 0-2 connecting, 2-90 the download, 90-96
    /// verification, 96-100 install/enable. An indeterminate download (no content length)
    /// parks the bar at 45 and reports megabytes.
    /// </summary>
    private void OnAddonProgress(AddonProgress p)
    {
        // Any phase not listed here leaves the bar and its text as they are.
        switch (p.Phase)
        {
            case AddonPhase.Connecting:
                AddonProgressBar.Value = 2;
                AddonProgressText.Text = "Connecting…";
                break;
            case AddonPhase.Downloading when p.TotalBytes > 0:
                // For 50 of 100 MB this gives 2 + 88 × 0.5 = 46, and a finished download gives 90.
                // Multiplying by 88.0 first makes the division floating-point, so it isn't
                // truncated the way long division would be.
                AddonProgressBar.Value = 2 + 88.0 * p.BytesReceived / p.TotalBytes;
                AddonProgressText.Text = $"Downloading… {FormatMb(p.BytesReceived)} of {FormatMb(p.TotalBytes)}";
                break;
            case AddonPhase.Downloading:
                // With no total known, the bar stays at 45, the middle of the download band.
                AddonProgressBar.Value = 45;
                AddonProgressText.Text = $"Downloading… {FormatMb(p.BytesReceived)}";
                break;
            case AddonPhase.Verifying:
                // The values 93 and 97 sit inside the 90–96 verify band and the 96–100 install
                // band.
                AddonProgressBar.Value = 93;
                AddonProgressText.Text = "Verifying…";
                break;
            case AddonPhase.Installing:
                AddonProgressBar.Value = 97;
                AddonProgressText.Text = "Installing…";
                break;
        }
    }

    /// <summary>
    /// A megabyte here is 1024 × 1024 bytes, shown with one decimal; for example, 5,242,880 bytes
    /// shows as "5.0 MB".
    /// </summary>
    private static string FormatMb(long bytes) => $"{bytes / 1048576.0:0.0} MB";

    // -- Uninstall (two-step confirm, like Clear history) -----------------------------------------

    private bool _uninstallArmed;
    /// <summary>
    /// This timer exists only while the Uninstall button is armed; ResetUninstallButton stops it
    /// and drops it.
    /// </summary>
    private DispatcherTimer? _uninstallTimer;

    /// <summary>
    /// First click arms the button (3s window); the confirming click stops the recorder and
    /// removes the add-on. The revert timer stops as soon as the destructive action or a
    /// cancel runs.
    /// </summary>
    private void AddonUninstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_uninstallArmed)
        {
            _uninstallArmed = true;
            AddonUninstallButton.Content = "Click again to confirm";
            _uninstallTimer?.Stop();
            // Any earlier timer is stopped before it is replaced, and after 3 seconds without a
            // second click the tick disarms the button.
            _uninstallTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _uninstallTimer.Tick += (_, _) => ResetUninstallButton();
            _uninstallTimer.Start();
            return;
        }
        // The reset comes first so the revert timer stops before the removal runs.
        ResetUninstallButton();
        // An error left over from an earlier install or uninstall is hidden before this attempt.
        AddonErrorText.Visibility = Visibility.Collapsed;
        // The recorder is stopped before UninstallGameRecorder removes the add-on.
        _recorder.StopForUninstall();
        // A false result shows a retry message; on success the card changes through StateChanged.
        if (!_addons.UninstallGameRecorder())
        {
            AddonErrorText.Text = "Couldn't remove the add-on — try again in a moment.";
            AddonErrorText.Visibility = Visibility.Visible;
        }
    }

    private void ResetUninstallButton()
    {
        _uninstallArmed = false;
        _uninstallTimer?.Stop();
        _uninstallTimer = null;
        AddonUninstallButton.Content = "Uninstall";
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Commit whatever's still in the hotkey box if the user closes without blurring/Enter.
        CommitHotkeys();
        // Both commits run because closing may not raise LostFocus on the focused box. Each one
        // returns early when its box already matches the saved value.
        CommitGrHotkey();
        // Flush writes any SaveDeferred save still pending from a slider drag.
        _settings.Flush();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing means the services no longer hold a reference to this window or call into
        // its closed controls.
        _addons.StateChanged -= OnAddonStateChanged;
        _recorder.StatusChanged -= OnRecorderStatusChanged;
        _clearTimer?.Stop();
        _clearTimer = null;
        _uninstallTimer?.Stop();
        _uninstallTimer = null;
        // The hotkey revert timers are stopped too, so none of them ticks against a closed window.
        foreach (var timer in _hotkeyErrorTimers.Values) timer.Stop();
        _hotkeyErrorTimers.Clear();
        base.OnClosed(e);
    }
}
