/*
 * Captures clipboard changes into history without blocking the UI thread. A WM_CLIPBOARDUPDATE
 * hook on a hidden window restarts a short debounce timer. When the timer fires, ProcessClipboard
 * queues a numbered read on a dedicated STA reader thread and starts a watchdog for that read. The
 * reader picks the richest allowed format and posts a frozen payload back to the UI thread, where
 * StorePayload drops out-of-order results. Writes from ClipBowl join the same queue behind pending
 * reads and arm a timed pause so their own notification is skipped; Start must run before anything
 * is captured.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClipBowl.Interop;
using ClipBowl.Models;
using WpfClipboard = System.Windows.Clipboard;

namespace ClipBowl.Services;

/// <summary>
/// Watches the Windows clipboard through a format listener (WM_CLIPBOARDUPDATE) on a
/// hidden message-only style window.
///
/// The notification handler only debounces. Every clipboard read and write runs on one
/// dedicated STA thread, where WPF requires it to be, and captured items are handed back
/// to the UI thread for storage. A watchdog abandons that thread once a read overruns
/// its timeout, so a stalled clipboard owner can't stop later copies from being captured.
/// </summary>
public sealed class ClipboardMonitor : IDisposable
{
    /// <summary>
    /// The value is above int.MaxValue, so unchecked reinterprets the bit pattern as a negative int
    /// for HwndSourceParameters.WindowStyle.
    /// </summary>
    private const int WS_POPUP = unchecked((int)0x80000000);
    /// <summary>
    /// Because the watchdog only checks every five seconds, a stalled read is actually abandoned
    /// between five and ten seconds after it began.
    /// </summary>
    private const long WedgeTimeoutMs = 5000;

    private readonly StorageService _storage;
    private readonly SettingsService _settings;
    /// <summary>
    /// Restarted on every notification, so a burst of updates less than 150 ms apart produces a
    /// single read once the burst goes quiet.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    private HwndSource? _source;
    /// <summary>
    /// Replaced with a fresh StaReader whenever it is null or wedged at the start of a capture.
    /// </summary>
    private StaReader? _reader;
    /// <summary>
    /// Incremented per capture on the UI thread, so a later copy always carries a larger number
    /// than an earlier one, even when their reads run on different threads.
    /// </summary>
    private long _captureSeq;
    private long _lastStoredSeq;
    /// <summary>
    /// The latest write queued on a reader and not yet begun, so the watchdog that abandons that
    /// reader can queue it again on a fresh one.
    /// </summary>
    private (StaReader Reader, IDataObject Data)? _queuedWrite;

    // Pause-flag coordination (see PauseNextChange).
    private bool _pauseNext;
    /// <summary>
    /// Checked against PauseLifetime when the next notification arrives, so a pause older than two
    /// seconds no longer suppresses anything.
    /// </summary>
    private DateTime _pauseSetAtUtc;
    private static readonly TimeSpan PauseLifetime = TimeSpan.FromSeconds(2);

    private bool _disposed;

    /// <summary>A fresh STA thread that stops being trusted once a read overruns the watchdog timeout.</summary>
    private sealed class StaReader
    {
        private readonly BlockingCollection<Action> _jobs = new();
        /// <summary>
        /// Counts jobs posted but not yet finished, including the running one; incremented before
        /// Add so HasBacklog sees a job as soon as it is posted.
        /// </summary>
        private int _pending;

        public bool Wedged { get; private set; }
        /// <summary>
        /// Greater than one means at least one job is queued behind the running one; a stuck read
        /// plus one later copy gives 2.
        /// </summary>
        public bool HasBacklog => Volatile.Read(ref _pending) > 1;

        public StaReader()
        {
            var thread = new Thread(() =>
            {
                // Runs jobs one at a time in posting order; after CompleteAdding the enumeration
                // still drains queued jobs, then ends and lets the thread exit.
                foreach (var job in _jobs.GetConsumingEnumerable())
                {
                    // A throwing job must not end the loop, or no later job on this reader would
                    // run.
                    try { job(); } catch (Exception) { }
                }
            })
            {
                // Background so a thread stuck inside a clipboard call cannot keep the process
                // alive at exit.
                IsBackground = true,
                Name = "ClipBowl.ClipboardReader",
            };
            // WPF clipboard calls need an STA thread, and the apartment state must be set before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public bool Post(Action job)
        {
            Interlocked.Increment(ref _pending);
            try
            {
                _jobs.Add(() =>
                {
                    // The decrement sits in finally so a failing job still stops counting toward
                    // the backlog.
                    try { job(); }
                    finally { Interlocked.Decrement(ref _pending); }
                });
                return true;
            }
            catch (Exception)
            {
                // Add throws once CompleteAdding has run, which is how a wedged or shut-down
                // reader refuses work; the count is rolled back and false tells the caller to fall
                // back.
                Interlocked.Decrement(ref _pending);
                return false;
            }
        }

        public void MarkWedged()
        {
            Wedged = true;
            // Completing the queue makes later Post calls return false and lets the thread end
            // once its current job returns.
            try { _jobs.CompleteAdding(); } catch (Exception) { }
        }

        public void Shutdown() => MarkWedged();
    }

    /// <summary>What a watchdog waits on, so a job finishing just past the deadline isn't wedging a healthy thread.</summary>
    private sealed class ReadTicket
    {
        /// <summary>
        /// Set when the read returns, with or without a payload, so a read finishing just past the
        /// deadline is not treated as stalled.
        /// </summary>
        public volatile bool Done;
        public long StartedAtTick; // 0 while queued, set when the job begins
    }

    private sealed record ClipPayload(ClipItemType Type, BitmapSource? Image, string[]? Files, string? Text);

    public ClipboardMonitor(StorageService storage, SettingsService settings)
    {
        _storage = storage;
        _settings = settings;
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            ProcessClipboard();
        };
    }

    /// <summary>Fires on the UI thread when a new item is captured.</summary>
    public event Action<ClipItem>? ItemCaptured;

    public void Start()
    {
        // Calling Start twice, or after Dispose, does nothing, so only one hidden window and
        // listener ever exist.
        if (_disposed || _source is not null) return;
        try
        {
            // A zero-sized window that is never shown; it exists only to receive clipboard
            // messages through the hook.
            var p = new HwndSourceParameters("ClipBowlMonitor")
            {
                Width = 0,
                Height = 0,
                WindowStyle = WS_POPUP,
            };
            _source = new HwndSource(p);
            _source.AddHook(WndProc);

            if (!NativeMethods.AddClipboardFormatListener(_source.Handle))
                Log.Error("ClipboardMonitor: AddClipboardFormatListener failed — no copies will be captured", null);
        }
        catch (Exception ex)
        {
            Log.Error("ClipboardMonitor.Start failed", ex);
        }
    }

    /// <summary>
    /// Ignore exactly one upcoming clipboard change — the one we cause ourselves by
    /// pasting or copying FROM ClipBowl — so our own writes are never recaptured.
    ///
    /// The flag carries a timestamp and expires. If the write fails outright (clipboard
    /// locked), no change notification follows and a plain boolean would survive until
    /// some real copy consumed it — silently swallowing the FIRST copy after a failed store.
    /// </summary>
    public void PauseNextChange()
    {
        _pauseNext = true;
        _pauseSetAtUtc = DateTime.UtcNow;
    }

    /// <summary>Explicit rollback for when the intended write didn't happen.</summary>
    public void CancelPause() => _pauseNext = false;

    /// <summary>
    /// Writes <paramref name="data"/> to the clipboard after any pending capture. A copy
    /// still waiting on the debounce is read first, and the write is queued on the reader
    /// thread behind the reads already there. The pause is armed right before the write
    /// and cancelled if the write fails. A write still waiting when its reader is abandoned
    /// is queued again on the fresh reader, behind the reread.
    ///
    /// With no healthy reader, or when queueing fails, the write happens synchronously:
    /// nothing is queued behind a dead thread, and a synchronous write still beats losing
    /// the paste outright.
    /// </summary>
    public void WriteAfterPendingCapture(IDataObject data)
    {
        if (_disposed) return;

        try
        {
            // Absorb any copy captured first, so it can't land under the user's paste.
            if (_debounce.IsEnabled)
            {
                _debounce.Stop();
                ProcessClipboard();
            }

            var reader = _reader;
            // A missing or wedged reader would refuse or hold the write, so it goes straight to
            // the clipboard on this thread.
            if (reader is null || reader.Wedged)
            {
                WriteNow(data);
                return;
            }

            var dispatcher = _debounce.Dispatcher;
            if (!reader.Post(() =>
            {
                try
                {
                    // Synchronous: the pause must be armed on the UI thread, and BEFORE the
                    // write — otherwise the change notification could arrive with the pause
                    // still clear and be captured as the user's copy. A reader abandoned while
                    // this write waited writes nothing; its watchdog queued the latest write again.
                    // A reader shut down by Dispose still writes what was queued before it.
                    if (!dispatcher.Invoke(() =>
                    {
                        if (reader.Wedged && !_disposed) return false;
                        if (ReferenceEquals(_queuedWrite?.Data, data)) _queuedWrite = null;
                        PauseNextChange();
                        return true;
                    })) return;
                    // The true argument keeps the data on the clipboard after ClipBowl exits.
                    WpfClipboard.SetDataObject(data, true);
                }
                catch (Exception)
                {
                    try
                    {
                        // Asynchronous so a failed write does not block the reader thread on the
                        // UI thread a second time.
                        dispatcher.BeginInvoke(CancelPause);
                    }
                    catch (Exception)
                    {
                    }
                }
            }))
            {
                WriteNow(data);
            }
            else
            {
                _queuedWrite = (reader, data);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Last-resort write when the clipboard thread can't be trusted with it.</summary>
    private void WriteNow(IDataObject data)
    {
        // Armed before the write for the same reason as the queued path: the notification can
        // follow as soon as SetDataObject returns.
        PauseNextChange();
        try
        {
            WpfClipboard.SetDataObject(data, true);
        }
        catch (Exception)
        {
            CancelPause();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            _debounce.Stop();
            // Shutdown completes the reader's queue, so its thread ends after any running job; the
            // reference is dropped so nothing posts to it again.
            _reader?.Shutdown();
            _reader = null;

            if (_source is not null)
            {
                // The listener goes first, so no notification reaches a hook that is being
                // removed.
                NativeMethods.RemoveClipboardFormatListener(_source.Handle);
                _source.RemoveHook(WndProc);
                _source.Dispose();
                _source = null;
            }
        }
        catch (Exception)
        {
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Return immediately in every path — just debounce and defer
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE)
        {
            handled = true;
            try
            {
                // The flag is consumed by this one notification either way. Armed at 0 s, a
                // notification at 0.3 s is skipped; if nothing arrives until 5 s, that one is too
                // old and is debounced as a real copy.
                if (_pauseNext)
                {
                    var held = DateTime.UtcNow - _pauseSetAtUtc;
                    _pauseNext = false;
                    if (held <= PauseLifetime) return nint.Zero;
                }
                if (!_disposed)
                {
                    // Stop then Start restarts the full interval instead of letting an earlier
                    // countdown finish.
                    _debounce.Stop();
                    _debounce.Start();
                }
            }
            catch (Exception)
            {
            }
        }
        return nint.Zero;
    }

    private void ProcessClipboard()
    {
        if (_disposed) return;

        // Settings are copied into locals on the UI thread, and the reader job uses only these
        // values.
        var respectExclusion = _settings.Current.RespectPasswordManagerExclusion;
        var captureImages = _settings.Current.CaptureImages;
        var captureFiles = _settings.Current.CaptureFiles;
        var captureText = _settings.Current.CaptureText;

        // A wedged reader refuses jobs, so each capture after a wedge gets a new thread while the
        // abandoned one finishes or stays stuck on its own.
        if (_reader is null || _reader.Wedged)
            _reader = new StaReader();
        var reader = _reader;
        var ticket = new ReadTicket();
        var dispatcher = _debounce.Dispatcher;

        var seq = ++_captureSeq;
        if (!reader.Post(() =>
        {
            // Volatile: the watchdog polls this from the dispatcher thread, and a plain
            // read isn't guaranteed to ever observe a write made here.
            Volatile.Write(ref ticket.StartedAtTick, Environment.TickCount64);
            var payload = ReadPayload(respectExclusion, captureImages, captureFiles, captureText);
            // Marked done before the payload is handed back, so a later watchdog tick just stops.
            ticket.Done = true;
            if (payload is not null)
                dispatcher.BeginInvoke(() => StorePayload(payload, seq));
        }))
        {
            // Post fails only when this reader has stopped taking work; clearing it makes the next
            // capture start a fresh one, and this copy goes unread.
            if (ReferenceEquals(_reader, reader))
                _reader = null;
            return;
        }

        var watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        watchdog.Tick += (_, _) =>
        {
            if (ticket.Done)
            {
                watchdog.Stop();
                return;
            }

            var startedAt = Volatile.Read(ref ticket.StartedAtTick);
            // Zero means the job is still queued behind another, so there is no running read to
            // time.
            if (startedAt == 0)
            {
                // Not started yet: once its reader has been abandoned, there is nothing
                // left for this watchdog to do.
                if (reader.Wedged) watchdog.Stop();
                return;
            }

            if (Environment.TickCount64 - startedAt < WedgeTimeoutMs)
                return;

            watchdog.Stop();
            // Several watchdogs can share a reader; only the one that wedges it first may replay,
            // so one stall causes at most one reread.
            var firstWedge = !reader.Wedged;
            reader.MarkWedged();
            if (ReferenceEquals(_reader, reader))
                _reader = null;

            // The wedged thread still delivers whatever it eventually reads. With copies
            // queued behind the stuck read, the clipboard is read again on a fresh thread;
            // a wedge with nothing behind it costs no item, so no replay there.
            if (firstWedge && reader.HasBacklog && !_disposed)
                ProcessClipboard();
            // A paste queued behind the stuck read is written after that reread instead.
            if (firstWedge && _queuedWrite is { } write && ReferenceEquals(write.Reader, reader))
            {
                _queuedWrite = null;
                WriteAfterPendingCapture(write.Data);
            }
        };
        watchdog.Start();
    }

    private void StorePayload(ClipPayload payload, long seq)
    {
        if (_disposed) return;

        // An item whose read overran the watchdog can land after a newer one already
        // stored; dropping it here keeps history in clipboard order instead of whatever
        // order the reads happened to finish in.
        if (seq <= _lastStoredSeq)
            return;
        // Advanced before the storage call, so a payload that fails to store still blocks older
        // ones.
        _lastStoredSeq = seq;

        try
        {
            // A type without its matching value yields null, and nothing is stored or raised.
            var item = payload.Type switch
            {
                ClipItemType.Image when payload.Image is not null => _storage.AddImage(payload.Image),
                ClipItemType.Files when payload.Files is not null => _storage.AddFiles(payload.Files),
                ClipItemType.Text when payload.Text is not null => _storage.AddText(payload.Text),
                _ => null,
            };
            if (item is not null)
                ItemCaptured?.Invoke(item);
        }
        catch (Exception ex)
        {
            Log.Error("ClipboardMonitor.StorePayload failed", ex);
        }
    }

    /// <summary>
    /// Reads the clipboard's richest captured format — image, then file list, then text —
    /// on the reader thread. Returns null for our own writes, for content marked as
    /// excluded from monitoring, or when nothing usable can be read.
    /// </summary>
    private static ClipPayload? ReadPayload(bool respectExclusion, bool captureImages,
                                            bool captureFiles, bool captureText)
    {
        try
        {
            if (!TryClipboard(WpfClipboard.GetDataObject, out var dataObject) || dataObject is null)
                return null;

            // Our own paste write carries this marker: never re-capture what we just
            // pasted out (the pause flag covers the synchronous case; this covers a
            // delayed notification delivery).
            if (HasFormat(dataObject, "ClipBowl.Internal"))
                return null;

            // ExcludeClipboardContentFromMonitorProcessing is the documented contract;
            // Clipboard Viewer Ignore is the legacy marker some managers set instead.
            if (respectExclusion
                && (HasFormat(dataObject, "ExcludeClipboardContentFromMonitorProcessing")
                    || HasFormat(dataObject, "Clipboard Viewer Ignore")))
                return null;

            // Content-richest format first: a copy that carries an image alongside text
            // or file paths is kept as the image.
            if (captureImages && HasFormat(dataObject, DataFormats.Bitmap)
                && TryClipboardValue(() => dataObject.GetData(DataFormats.Bitmap, true) as BitmapSource,
                                     out var bitmapSource)
                && FreezeForTransfer(bitmapSource!) is { } frozen)
                return new ClipPayload(ClipItemType.Image, frozen, null, null);

            // Reached when images are off, absent, unreadable or unfreezable, so a failed image
            // read falls through to files and then text; an empty file list is not captured.
            if (captureFiles && HasFormat(dataObject, DataFormats.FileDrop)
                && TryClipboardValue(() => dataObject.GetData(DataFormats.FileDrop, true) as string[],
                                     out var files)
                && files!.Length > 0)
                return new ClipPayload(ClipItemType.Files, null, files, null);

            // UnicodeText only — "Text" and "Rtf" can trigger expensive format conversions
            // in the source app.
            if (captureText && HasFormat(dataObject, DataFormats.UnicodeText)
                && TryClipboardValue(() => dataObject.GetData(DataFormats.UnicodeText, true) as string,
                                     out var text)
                && !string.IsNullOrEmpty(text))
                return new ClipPayload(ClipItemType.Text, null, null, text);
        }
        catch (Exception)
        {
        }
        // Every path without a usable payload, and any other exception, ends here.
        return null;
    }

    /// <summary>Frozen form of <paramref name="source"/>: reuses it if already frozen,
    /// freezes in place when possible, else deep-copies — because a frozen Freezable is
    /// the only WPF type safely readable from a non-UI thread.</summary>
    private static BitmapSource? FreezeForTransfer(BitmapSource source)
    {
        try
        {
            if (source.IsFrozen) return source;
            if (source.CanFreeze)
            {
                source.Freeze();
                return source;
            }
            // Used when the source can't be frozen in place; an exception returns null, which
            // makes the caller skip the image.
            var copy = new WriteableBitmap(source);
            copy.Freeze();
            return copy;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool TryClipboard<T>(Func<T> read, out T value)
    {
        // Three attempts with 60 ms sleeps between them, so a held clipboard costs about 120 ms of
        // sleeping before giving up; other exception types are not retried and propagate.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                value = read();
                return true;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                           or System.Runtime.InteropServices.ExternalException)
            {
                if (attempt >= 3)
                {
                    value = default!;
                    return false;
                }
                // CLIPBRD_E_CANT_OPEN while another app holds the clipboard: brief, retryable.
                Thread.Sleep(60);
            }
        }
    }

    /// <summary>
    /// Value read that retries when the format is present but the value comes back null —
    /// the same transient window (another app holding the clipboard) that surfaces as
    /// CLIPBRD_E_CANT_OPEN in the exception overload.
    /// </summary>
    private static bool TryClipboardValue<T>(Func<T?> read, out T? value) where T : class
    {
        // Same three attempts and spacing, but a null result is retried too, and no sleep follows
        // the last attempt.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                value = read();
                if (value is not null) return true;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                           or System.Runtime.InteropServices.ExternalException)
            {
            }
            if (attempt < 3)
                Thread.Sleep(60);
        }
        value = null;
        return false;
    }

    private static bool HasFormat(IDataObject dataObject, string format)
    {
        // Any failure counts as the format being absent, so a bad probe skips that format instead
        // of aborting the read.
        try { return dataObject.GetDataPresent(format); }
        catch (Exception)
        {
            return false;
        }
    }
}
