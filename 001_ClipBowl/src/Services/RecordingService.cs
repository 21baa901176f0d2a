/*
 * Records a screen region, once the closed snip overlay has left the screen, with the recording
 * bar on screen until the bar's Stop or the time limit, then closes the bar and puts the file onto
 * the clipboard as a file drop, so the clipboard monitor adds it to the history. The MP4 format
 * runs the game recorder add-on's ffmpeg (gdigrab, plus the PC's sound when a loopback device
 * exists) and stops it with 'q'; without the add-on, and for any other format, a worker captures
 * GIF frames at a modest rate, scaled down when the region is large, and GifWriter writes them.
 * Files are made in DataDir\RecordTemp.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClipBowl.Services.Addons;
using ClipBowl.Services.GameRecorder;
using ClipBowl.UI;

namespace ClipBowl.Services;

/// <summary>Screen recording: the Record mode of the snip overlay.</summary>
public static class RecordingService
{
    /// <summary>The time limit the bar shows; this service enforces it.</summary>
    private const int MaxSeconds = 30;
    /// <summary>GIF frames a second; with the limit, this bounds the frame count.</summary>
    private const int GifFps = 10;
    /// <summary>
    /// A GIF frame larger than this many pixels is scaled down to it, so a full recording holds at
    /// most MaxSeconds * GifFps frames of under 1 MB each (fewer when the screen stands still).
    /// </summary>
    private const int GifMaxPixels = 640 * 360;
    private const int Mp4Fps = 30;
    /// <summary>How long ffmpeg gets to finish the file after 'q' before it is killed.</summary>
    private const int StopTimeoutMs = 5000;
    /// <summary>ffmpeg stderr lines kept for the log when a recording fails.</summary>
    private const int StderrTailLines = 20;
    /// <summary>
    /// Wait before the first capture: the snip overlay has closed, but the compositor may still
    /// show it for a moment, as the dock waits out its hide (HideMs) before a snip.
    /// </summary>
    private const int OverlayGoneMs = 120;

    /// <summary>Set while a recording runs; a second start meanwhile is ignored.</summary>
    private static bool _recording;

    /// <summary>
    /// Records <paramref name="screenRect"/> (physical virtual-screen pixels). UI thread; returns
    /// at once, the recording goes on with the bar. Failures are logged, never thrown.
    /// </summary>
    public static void Start(System.Drawing.Rectangle screenRect)
    {
        if (_recording)
        {
            Log.Warn("Recording: one is already running; ignored.");
            return;
        }
        _recording = true;
        _ = RecordAsync(screenRect);
    }

    private static async Task RecordAsync(System.Drawing.Rectangle rect)
    {
        string? path = null;
        try
        {
            await Task.Delay(OverlayGoneMs);
            bool mp4 = WantsMp4();
            if (mp4 && !File.Exists(AddonManager.FfmpegPath))
            {
                Log.Info("Recording: MP4 needs the game recorder add-on's ffmpeg; recording a GIF instead.");
                mp4 = false;
            }
            path = NewFilePath(mp4 ? ".mp4" : ".gif");
            Log.Info($"Recording {rect.Width}x{rect.Height} at ({rect.Left},{rect.Top}) to {path}.");
            bool ok = mp4 ? await RecordMp4Async(rect, path) : await RecordGifAsync(rect, path);
            if (ok && ScreenshotService.CopyFile(path))
            {
                Log.Info($"Recording: {path} ({new FileInfo(path).Length / 1024} KB) copied.");
                return;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Recording failed", ex);
        }
        finally
        {
            _recording = false;
        }
        // Only a recording that didn't reach the clipboard gets here.
        try
        {
            if (path != null && File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Warn($"Recording: could not delete '{path}': {ex.Message}");
        }
    }

    /// <summary>The format picked in the settings window: only "Mp4", in any case, means MP4.</summary>
    private static bool WantsMp4() =>
        string.Equals(App.Instance.Settings.Current.RecordingFormat, "Mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>A new file in DataDir\RecordTemp named from the time, with -2, -3… on a clash.</summary>
    private static string NewFilePath(string extension)
    {
        string folder = Path.Combine(SettingsService.DataDir, "RecordTemp");
        Directory.CreateDirectory(folder);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string path = Path.Combine(folder, $"ClipBowl-{stamp}{extension}");
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"ClipBowl-{stamp}-{n}{extension}");
        return path;
    }

    /// <summary>
    /// Shows the bar and ticks its clock until Stop, the time limit, or <paramref name="ended"/>
    /// (the recording ended by itself); then closes the bar. UI thread.
    /// </summary>
    private static async Task RunBarAsync(bool gifFormat, Task ended)
    {
        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var clock = Stopwatch.StartNew();
        var bar = new RecordingBar(() => stop.TrySetResult(), MaxSeconds, gifFormat);
        var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        tick.Tick += (_, _) =>
        {
            bar.SetElapsed(clock.Elapsed);
            if (clock.Elapsed.TotalSeconds >= MaxSeconds)
                stop.TrySetResult();
        };
        try
        {
            bar.Show();
            tick.Start();
            await Task.WhenAny(stop.Task, ended);
        }
        finally
        {
            tick.Stop();
            bar.CloseSafe();
        }
    }

    // --- GIF -----------------------------------------------------------------

    private static async Task<bool> RecordGifAsync(System.Drawing.Rectangle rect, string path)
    {
        // Large regions are scaled down uniformly to GifMaxPixels.
        int w = rect.Width, h = rect.Height;
        if ((long)w * h > GifMaxPixels)
        {
            double scale = Math.Sqrt((double)GifMaxPixels / ((long)w * h));
            w = Math.Max(1, (int)(w * scale));
            h = Math.Max(1, (int)(h * scale));
        }

        List<BitmapSource> frames;
        using (var stop = new CancellationTokenSource())
        {
            var capture = Task.Run(() => CaptureFrames(rect, w, h, stop.Token));
            try
            {
                await RunBarAsync(gifFormat: true, capture);
            }
            finally
            {
                stop.Cancel();
            }
            frames = await capture;
        }
        if (frames.Count == 0)
            return false;

        Log.Info($"Recording: writing {frames.Count} GIF frame(s) at {w}x{h}.");
        bool ok = await Task.Run(() => GifWriter.TryWrite(frames, 100 / GifFps, path, true));
        frames.Clear();
        _ = Task.Run(ImageMemory.TrimDecodeGarbage);
        return ok;
    }

    /// <summary>
    /// Captures frames at GifFps on a worker until <paramref name="stop"/> or the frame limit.
    /// Frames keep wall-clock time: a capture that ran late fills the slots it missed. An unchanged
    /// screen repeats the previous frame object, which costs no memory; the writer still writes it
    /// as a frame of its own.
    /// </summary>
    private static List<BitmapSource> CaptureFrames(System.Drawing.Rectangle rect, int w, int h, CancellationToken stop)
    {
        var frames = new List<BitmapSource>();
        int maxFrames = MaxSeconds * GifFps;
        try
        {
            var clock = Stopwatch.StartNew();
            byte[]? last = null;
            while (!stop.IsCancellationRequested && frames.Count < maxFrames)
            {
                var pixels = ScreenshotService.CapturePixels(rect, w, h);
                var frame = last != null && pixels.AsSpan().SequenceEqual(last)
                    ? frames[^1]
                    : ScreenshotService.ToBitmap(pixels, w, h);
                last = pixels;
                // Frame k covers [k, k + 1) frame periods from the start.
                int due = (int)Math.Min(maxFrames, clock.ElapsedMilliseconds * GifFps / 1000 + 1);
                do
                    frames.Add(frame);
                while (frames.Count < due);

                long wait = frames.Count * 1000L / GifFps - clock.ElapsedMilliseconds;
                if (wait > 0)
                    stop.WaitHandle.WaitOne((int)wait);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Recording: GIF capture failed", ex);
        }
        return frames;
    }

    // --- MP4 -----------------------------------------------------------------

    private static async Task<bool> RecordMp4Async(System.Drawing.Rectangle rect, string path)
    {
        string? audio = await FfmpegRunner.FindLoopbackAudioDeviceAsync();
        // 4:2:0 video needs even sides; the region loses at most its last column and row.
        int w = rect.Width & ~1, h = rect.Height & ~1;
        var args = new StringBuilder("-hide_banner -loglevel warning -y ");
        // gdigrab works in physical desktop coordinates, as the region is given.
        args.Append($"-f gdigrab -framerate {Mp4Fps} -offset_x {rect.Left} -offset_y {rect.Top} " +
                    $"-video_size {w}x{h} -i desktop ");
        if (audio != null)
            args.Append($"-thread_queue_size 1024 -f dshow -i audio=\"{audio}\" ");
        args.Append("-map 0:v ");
        if (audio != null)
            args.Append("-map 1:a -c:a aac -b:a 160k ");
        // -t ends ffmpeg at the limit on its own too, should the app quit before it stops it.
        args.Append($"-c:v libx264 -preset veryfast -crf 23 -pix_fmt yuv420p -t {MaxSeconds + 1} \"{path}\"");

        var tail = new Queue<string>();
        Log.Info("Recording: ffmpeg " + args);
        using var process = FfmpegRunner.Start(args.ToString(), line =>
        {
            lock (tail)
            {
                tail.Enqueue(line);
                if (tail.Count > StderrTailLines)
                    tail.Dequeue();
            }
        });
        if (process == null)
            return false;

        try
        {
            await RunBarAsync(gifFormat: false, process.WaitForExitAsync());
        }
        finally
        {
            await Task.Run(() => StopFfmpeg(process));
        }

        int code = process.ExitCode;
        if (code == 0 && File.Exists(path) && new FileInfo(path).Length > 0)
            return true;
        lock (tail)
            Log.Warn($"Recording: ffmpeg ended with code {code}:\n" + string.Join("\n", tail));
        return false;
    }

    /// <summary>'q' lets ffmpeg finish the file; past the timeout it is killed.</summary>
    private static void StopFfmpeg(Process process)
    {
        try
        {
            if (process.HasExited)
                return;
            process.StandardInput.Write('q');
            process.StandardInput.Flush();
            if (process.WaitForExit(StopTimeoutMs))
                return;
            Log.Warn("Recording: ffmpeg didn't stop on 'q'; killing it.");
        }
        catch (Exception ex)
        {
            Log.Warn("Recording: stopping ffmpeg failed; killing it: " + ex.Message);
        }
        try
        {
            process.Kill(true);
            process.WaitForExit(StopTimeoutMs);
        }
        catch (Exception ex)
        {
            Log.Warn("Recording: killing ffmpeg failed: " + ex.Message);
        }
    }
}
