/*
 * Captures a screen region while the content under it scrolls, and stitches the frames into one
 * tall image. Once the closed snip overlay has left the screen, the worker parks the cursor on the
 * region's centre, captures a frame, sends mouse-wheel input, waits for the content to settle and
 * captures again. Each new frame is placed by its overlap with the one before: rows are hashed and
 * the shift whose rows agree best is the scroll offset, and the rows it uncovered go under the
 * image. It stops when a frame brings nothing new or no overlap is found, or at the height and
 * step caps, and the image goes onto the clipboard the way a plain snip does.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using ClipBowl.Interop;

namespace ClipBowl.Services;

/// <summary>Scrolling capture: the Scrolling mode of the snip overlay.</summary>
public static class ScrollingCaptureService
{
    /// <summary>The stitched image stops growing at this height, in pixels.</summary>
    private const int MaxHeight = 20000;
    /// <summary>At most this many scroll steps, whatever each one brings.</summary>
    private const int MaxSteps = 300;
    /// <summary>One wheel notch.</summary>
    private const int WheelDelta = 120;
    /// <summary>Each step aims to scroll about this share of the region, so frames overlap.</summary>
    private const double StepShare = 0.5;
    /// <summary>A shift counts as the offset only when at least this share of overlapping rows agree.</summary>
    private const double MinRowAgreement = 0.75;
    /// <summary>
    /// Wait before the first capture: the snip overlay has closed, but the compositor may still
    /// show it for a moment, as the dock waits out its hide (HideMs) before a snip.
    /// </summary>
    private const int OverlayGoneMs = 120;
    /// <summary>Pause after a wheel step before the frame is read, and between settle checks.</summary>
    private const int SettleMs = 90;
    /// <summary>Smooth scrolling is waited out for at most this many checks.</summary>
    private const int MaxSettleChecks = 8;
    /// <summary>
    /// Columns at the right edge left out of the row hashes when the region is wide enough: a
    /// scrollbar's moving thumb would make rows that did scroll disagree.
    /// </summary>
    private const int ScrollbarColumns = 24;

    private const uint INPUT_MOUSE = 0;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public int mouseData;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>INPUT with its union reduced to the mouse member, the largest, so the size is right.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public MOUSEINPUT mi;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>Set while a capture runs; a second start meanwhile is ignored.</summary>
    private static bool _running;

    /// <summary>
    /// Captures <paramref name="screenRect"/> (physical virtual-screen pixels) while scrolling its
    /// content and puts the stitched image onto the clipboard. UI thread; returns at once, the
    /// capture runs on a worker. Failures are logged, never thrown.
    /// </summary>
    public static void Start(System.Drawing.Rectangle screenRect)
    {
        if (_running)
        {
            Log.Warn("Scrolling capture: one is already running; ignored.");
            return;
        }
        _running = true;
        _ = RunAsync(screenRect);
    }

    private static async Task RunAsync(System.Drawing.Rectangle rect)
    {
        try
        {
            await Task.Delay(OverlayGoneMs);
            // The worker builds the image; the clipboard write comes back to this (UI) thread.
            var image = await Task.Run(() => Stitch(rect));
            if (image != null && ScreenshotService.CopyImage(image))
                Log.Info($"Scrolling capture: {image.PixelWidth}x{image.PixelHeight} copied.");
        }
        catch (Exception ex)
        {
            Log.Error("Scrolling capture failed", ex);
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>Scrolls and captures until nothing new comes, then returns the stitched image.</summary>
    private static BitmapSource Stitch(System.Drawing.Rectangle rect)
    {
        int w = rect.Width, h = rect.Height, rowBytes = w * 4;
        int hashedBytes = (w > ScrollbarColumns * 4 ? w - ScrollbarColumns : w) * 4;
        bool hadCursor = NativeMethods.GetCursorPos(out var cursor);
        SetCursorPos(rect.Left + w / 2, rect.Top + h / 2);
        try
        {
            var previous = ScreenshotService.CapturePixels(rect, w, h);
            var image = new MemoryStream();
            image.Write(previous);
            int height = h;
            int notches = 1;
            int pxPerNotch = 0;

            for (int step = 0; step < MaxSteps && height < MaxHeight; step++)
            {
                Wheel(notches);
                var next = CaptureSettled(rect, previous);
                int offset = FindOffset(previous, next, h, rowBytes, hashedBytes,
                    pxPerNotch > 0 ? pxPerNotch * notches : 0);
                if (offset <= 0)
                {
                    Log.Info(offset == 0
                        ? $"Scrolling capture: nothing new after step {step + 1}; done."
                        : $"Scrolling capture: no overlap found after step {step + 1}; done.");
                    break;
                }

                // The rows the scroll uncovered are the bottom 'offset' rows of the new frame; at the
                // height cap only their top part is kept, so it still joins the image above.
                int rows = Math.Min(offset, MaxHeight - height);
                image.Write(next, (h - offset) * rowBytes, rows * rowBytes);
                height += rows;
                previous = next;

                // The first step learns how far a notch scrolls; later steps scroll about half the
                // region at once.
                if (pxPerNotch == 0)
                {
                    pxPerNotch = Math.Max(1, offset / notches);
                    notches = Math.Clamp((int)(h * StepShare / pxPerNotch), 1, 10);
                }
            }

            // The stream's own buffer is handed over (it may run past the image); no second copy.
            return ScreenshotService.ToBitmap(image.GetBuffer(), w, height);
        }
        finally
        {
            // The cursor goes back where the user left it.
            if (hadCursor)
                SetCursorPos(cursor.X, cursor.Y);
        }
    }

    /// <summary>Sends the wheel down by <paramref name="notches"/> notches to what is under the cursor.</summary>
    private static void Wheel(int notches)
    {
        var input = new INPUT
        {
            type = INPUT_MOUSE,
            mi = new MOUSEINPUT { mouseData = -WheelDelta * notches, dwFlags = MOUSEEVENTF_WHEEL },
        };
        if (SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>()) != 1)
            Log.Warn($"Scrolling capture: SendInput failed ({Marshal.GetLastWin32Error()}).");
    }

    /// <summary>
    /// The region once its content stops moving: captures until two reads in a row agree (smooth
    /// scrolling animates), or the checks run out.
    /// </summary>
    private static byte[] CaptureSettled(System.Drawing.Rectangle rect, byte[] previous)
    {
        Thread.Sleep(SettleMs);
        var frame = ScreenshotService.CapturePixels(rect, rect.Width, rect.Height);
        for (int i = 0; i < MaxSettleChecks; i++)
        {
            Thread.Sleep(SettleMs);
            var again = ScreenshotService.CapturePixels(rect, rect.Width, rect.Height);
            bool still = again.AsSpan().SequenceEqual(frame);
            frame = again;
            // A frame equal to the one before the wheel may be a page that hasn't started moving
            // yet, so one more check is given before it counts as settled.
            if (still && (i > 0 || !frame.AsSpan().SequenceEqual(previous)))
                break;
        }
        return frame;
    }

    /// <summary>
    /// How many rows the content moved up from <paramref name="previous"/> to
    /// <paramref name="next"/>: 0 when the frames are the same, -1 when no shift fits. A shift
    /// fits when most of the rows it overlaps agree; the best agreement wins, and on a tie the
    /// shift nearest <paramref name="expected"/> (the smallest when nothing is expected).
    /// </summary>
    private static int FindOffset(byte[] previous, byte[] next, int h, int rowBytes, int hashedBytes, int expected)
    {
        var a = RowHashes(previous, h, rowBytes, hashedBytes);
        var b = RowHashes(next, h, rowBytes, hashedBytes);
        if (a.AsSpan().SequenceEqual(b))
            return 0;

        int best = -1;
        double bestScore = MinRowAgreement;
        // At least an eighth of the region (and 4 rows) must overlap to judge a shift.
        int minOverlap = Math.Max(4, h / 8);
        for (int shift = 1; h - shift >= minOverlap; shift++)
        {
            int overlap = h - shift, agree = 0;
            // Row y of the new frame shows what row y + shift of the previous one showed.
            for (int y = 0; y < overlap; y++)
                if (b[y] == a[y + shift])
                    agree++;
            double score = (double)agree / overlap;
            if (score > bestScore + 1e-9
                || (best > 0 && Math.Abs(score - bestScore) <= 1e-9 && expected > 0
                    && Math.Abs(shift - expected) < Math.Abs(best - expected)))
            {
                best = shift;
                bestScore = score;
            }
        }
        return best;
    }

    private static int[] RowHashes(byte[] pixels, int h, int rowBytes, int hashedBytes)
    {
        var hashes = new int[h];
        for (int y = 0; y < h; y++)
        {
            var hash = new HashCode();
            hash.AddBytes(pixels.AsSpan(y * rowBytes, hashedBytes));
            hashes[y] = hash.ToHashCode();
        }
        return hashes;
    }
}
