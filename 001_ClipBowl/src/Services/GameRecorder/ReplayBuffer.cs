/*
 * Records one monitor into a rolling set of numbered transport-stream segments and turns the
 * newest ones into an MP4 when asked. StartAsync works through an encoder list and two capture
 * modes. For each attempt it launches an ffmpeg process and keeps the first one that stays alive
 * and writes a segment. After that, a timer trims the shared buffer folder and an exit handler
 * reports crashes, while SaveClipAsync reads the same folder to build a concat list. Stop and
 * Dispose end the process and delete the folder. Because the stopping flag is never cleared, an
 * instance never rolls again once Stop has run.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Threading;
using ClipBowl.Interop;
using ClipBowl.Models;

namespace ClipBowl.Services.GameRecorder;

/// <summary>
/// The rolling instant-replay window. One ffmpeg process records the monitor to short
/// MPEG-TS segments; a timer deletes the ones older than the configured window. Saving a clip
/// concatenates the newest segments — no re-encode, so it's near-instant and lossless.
///
/// Two capture methods are tried in order: Desktop Duplication (ddagrab — GPU-to-GPU, lowest
/// overhead) and legacy GDI capture (works everywhere but streams frames over PCIe). Within a
/// method the first encoder that both initializes and produces its first segment wins —
/// NVENC/AMF/QSV can each exist in the ffmpeg build yet fail to open on a particular driver or
/// GPU generation, and in that case we fall through to the next encoder (ultimately libx264).
/// </summary>
public sealed class ReplayBuffer : IDisposable
{
    /// <summary>
    /// The mode is chosen per attempt. Once it switches to Gdi, it stays Gdi for every encoder
    /// tried after that.
    /// </summary>
    private enum CaptureMode { DesktopDuplication, Gdi }
    /// <summary>
    /// Producing keeps the process. ProcessDied moves on to the next encoder. NoFrames switches the
    /// capture mode or gives up. Aborted means Stop or Dispose ran during the probe.
    /// </summary>
    private enum ProbeOutcome { Producing, ProcessDied, NoFrames, Aborted }

    /// <summary>
    /// This one value sets the segment length, the forced-keyframe grid, and the segment counts
    /// used for saving and trimming, which keeps those four aligned.
    /// </summary>
    private const int SegmentSeconds = 2;

    // How long a freshly started ffmpeg must stay alive before its encoder counts as initialized.
    private const int StartupGraceMs = 4000;

    // Deadline for the first completed segment file, while also watching for the process dying.
    private const int FirstSegmentTimeoutMs = 8000;

    // Lines of ffmpeg stderr kept for diagnostics.
    private const int StderrTailLines = 40;

    private readonly GameRecorderSettings _config;
    private readonly int _monitorIndex;
    private readonly NativeMethods.RECT _monitorRect;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// The current attempt's stderr tail is written from the stderr callback and read when logging,
    /// so every access locks on the queue itself.
    /// </summary>
    private readonly Queue<string> _stderrTail = new();

    private Process? _process;
    private DispatcherTimer? _cleanup;
    /// <summary>
    /// Set once by Stop and never reset. The probe loop, StartAsync and the exit handler all poll
    /// it.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Rejects a SaveClipAsync call that arrives while another save is still running.
    /// </summary>
    private bool _saving;
    private bool _disposed;

    /// <summary>Buffer directory for the rolling segments, under the app's data directory.</summary>
    public static string BufferDir => Path.Combine(
        SettingsService.DataDir, "GameRecorder", "Buffer");

    /// <summary>True once ffmpeg has produced its first segments and is rolling.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>True when system audio is recorded alongside the video.</summary>
    public bool HasAudio { get; private set; }

    /// <summary>The encoder the rolling session is using.</summary>
    public string? ActiveEncoder { get; private set; }

    /// <summary>True when the session fell back to GDI capture.</summary>
    public bool UsingCompatibilityCapture { get; private set; }

    /// <summary>Raised on the UI thread once recording is actually rolling.</summary>
    public event Action? Started;

    /// <summary>Raised on the UI thread when startup gave up with a user-facing reason.</summary>
    public event Action<string>? Failed;

    public ReplayBuffer(GameRecorderSettings config, int monitorIndex, NativeMethods.RECT monitorRect)
    {
        _config = config;
        _monitorIndex = monitorIndex;
        _monitorRect = monitorRect;
        // Dispatcher of the constructing thread; RaiseOnUi delivers Started and Failed on it.
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Starts ffmpeg with each encoder in the chain until one survives
    /// <see cref="StartupGraceMs"/> and produces its first segment.
    /// </summary>
    public async Task StartAsync()
    {
        // Does nothing if called after Dispose or while already rolling.
        if (_disposed || IsRunning) return;
        try
        {
            // Removes earlier segments before any probe runs, because the first-segment check only
            // counts files in this folder.
            ResetBufferDir();

            string? audioDevice = null;
            if (_config.CaptureAudio)
                audioDevice = await FfmpegRunner.FindLoopbackAudioDeviceAsync();
            // When audio is off or no loopback device is found, audioDevice stays null and every
            // attempt records video only.
            HasAudio = audioDevice != null;

            CaptureMode mode = CaptureMode.DesktopDuplication;
            // An empty chain skips the loop entirely and falls through to the Failed message
            // below.
            var encoders = await BuildEncoderChainAsync();
            for (int i = 0; i < encoders.Count; i++)
            {
                // Checked before every attempt, including the i-- retry, so a Stop during startup
                // ends the search.
                if (_disposed || _stopping) return;
                var encoder = encoders[i];

                // Each attempt starts with an empty tail, so logged snapshots show only this
                // encoder's output, and an empty buffer folder, so an earlier attempt's segments
                // don't pass this one's first-segment check.
                lock (_stderrTail) _stderrTail.Clear();
                ResetBufferDir();
                var args = BuildBufferArgs(encoder, mode, audioDevice);
                Log.Info($"ReplayBuffer: trying {encoder} ({mode}) — ffmpeg {args}");

                var process = FfmpegRunner.Start(args, OnStderrLine);
                if (process == null) continue; // ffmpeg missing entirely; try the next encoder

                // An encoder that can't initialize dies fast and logs why; a healthy one is
                // still running once the probe window expires.
                if (await WaitForExitAsync(process, StartupGraceMs))
                {
                    Log.Warn($"ReplayBuffer: {encoder} refused to record on this machine:\n" +
                             TailSnapshot());
                    process.Dispose();
                    continue;
                }

                // Alive — but "initialized" isn't "producing". ddagrab can start cleanly and
                // still never deliver frames, so wait for the first segment on disk rather than
                // assuming the grace period already answered the question.
                var outcome = await WaitForFirstSegmentAsync(process);
                if (outcome == ProbeOutcome.ProcessDied)
                {
                    Log.Warn($"ReplayBuffer: {encoder} died before its first segment:\n" +
                             TailSnapshot());
                    process.Dispose();
                    continue;
                }
                if (outcome == ProbeOutcome.NoFrames)
                {
                    // Encoder works, capture produces nothing. Don't conclude "nothing works"
                    // — switch capture method first, and only conclude that once both fail.
                    KillQuietly(process);
                    if (mode == CaptureMode.DesktopDuplication)
                    {
                        Log.Warn("ReplayBuffer: desktop duplication delivers no frames here " +
                                 "— retrying with GDI compatibility capture.");
                        mode = CaptureMode.Gdi;
                        // Example: with the chain [h264_nvenc, libx264], NoFrames from nvenc under
                        // desktop duplication sets i back so the loop's i++ lands on nvenc again,
                        // this time under Gdi.
                        i--; // retry this same encoder with the other capture method
                        continue;
                    }
                    Log.Error("ReplayBuffer: no capture method produced frames.");
                    // A NoFrames result in Gdi mode ends the whole search, and no later encoder is
                    // tried; control reaches the Failed message.
                    break;
                }
                if (outcome == ProbeOutcome.Aborted)
                {
                    KillQuietly(process);
                    return; // Stop() ran while we were probing — it owns cleanup
                }

                // Ownership of the process moves to _process here, so from now on Stop ends and
                // disposes it.
                _process = process;
                ActiveEncoder = encoder;
                UsingCompatibilityCapture = mode == CaptureMode.Gdi;
                IsRunning = true;
                // Unexpected death after the probe settles must be detected and reported.
                process.Exited += (_, _) => OnProcessExited();
                StartCleanupTimer();
                Log.Info($"ReplayBuffer: rolling with {encoder} ({mode})" +
                         (HasAudio ? " + system audio." : " (video only)."));
                RaiseOnUi(() => Started?.Invoke());
                return;
            }

            // Reached when the chain is empty or exhausted, or when both capture modes produced no
            // frames.
            RaiseOnUi(() => Failed?.Invoke(
                "The recorder couldn't capture on this machine. See clipbowl.log for details."));
        }
        catch (Exception ex)
        {
            Log.Error("ReplayBuffer.StartAsync failed", ex);
            // Any exception during startup lands here, including one from creating the buffer
            // folder, and becomes a generic failure.
            RaiseOnUi(() => Failed?.Invoke("The recorder failed to start."));
        }
    }

    /// <summary>
    /// Assembles the rolling clip from the newest segments with the concat demuxer, stream-copying
    /// them into an MP4 in the clips folder. Returns the clip path, or null when nothing was saved.
    /// </summary>
    public async Task<string?> SaveClipAsync(string gameName, string clipsFolder)
    {
        // Returns null at once when not rolling or while another save runs; the finally block
        // clears the flag.
        if (!IsRunning || _saving) return null;
        _saving = true;
        try
        {
            var segments = ListSegments();
            // One spare segment keeps the rollover from clipping the start.
            int needed = _config.ReplaySeconds / SegmentSeconds + 1;
            // TakeLast returns every segment when fewer are buffered, so an early save gives a
            // shorter clip.
            var chosen = segments.TakeLast(needed).ToList();
            if (chosen.Count == 0)
            {
                Log.Warn("ReplayBuffer: nothing buffered yet — no clip saved.");
                return null;
            }

            Directory.CreateDirectory(clipsFolder);
            var safeGame = SanitizeFileName(gameName);
            var output = Path.Combine(clipsFolder,
                $"{safeGame} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
            // A GUID name avoids clashes between saves, and the concat-*.txt pattern doesn't match
            // seg_*.ts, so listing and trimming ignore the file.
            var listPath = Path.Combine(BufferDir, $"concat-{Guid.NewGuid():N}.txt");

            var list = new StringBuilder();
            foreach (var seg in chosen)
                list.Append("file '").Append(seg.Replace("'", "'\\''")).Append("'\n");
            await File.WriteAllTextAsync(listPath, list.ToString());

            // The MPEG-TS → MP4 AAC bitstream filter is only needed when audio rode along.
            var audioFilter = HasAudio ? " -bsf:a aac_adtstoasc" : "";
            // -safe 0 allows absolute paths in the list, and -movflags +faststart moves the MP4
            // index to the front of the file.
            var (code, log) = await FfmpegRunner.RunAsync(
                $"-hide_banner -loglevel warning -y -f concat -safe 0 -i \"{listPath}\"" +
                $" -c copy{audioFilter} -movflags +faststart \"{output}\"",
                90000);

            // The list is deleted before the result check, so it never outlives the call, even on
            // failure.
            try { File.Delete(listPath); } catch { }

            // A zero exit code isn't enough on its own; the output must also exist and be
            // non-empty.
            if (code != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
            {
                Log.Error($"ReplayBuffer: clip save failed (exit {code}):\n{log}");
                // Removes any partial output so a failed save leaves no broken clip behind.
                try { if (File.Exists(output)) File.Delete(output); } catch { }
                return null;
            }

            Log.Info($"ReplayBuffer: clip saved — {output}");
            return output;
        }
        catch (Exception ex)
        {
            Log.Error("ReplayBuffer.SaveClipAsync failed", ex);
            return null;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Graceful stop (ffmpeg finalizes its last segments on 'q'), escalating to a kill, then
    /// clears the buffer directory so nothing lingers on disk.
    /// </summary>
    public void Stop()
    {
        // Runs at most once per instance. Its flag also makes an in-flight probe return Aborted
        // and makes OnProcessExited ignore the exit that Stop causes.
        if (_stopping) return;
        _stopping = true;
        IsRunning = false;

        // The timer stops first so no trim pass runs while the process is torn down and the folder
        // is deleted.
        _cleanup?.Stop();
        _cleanup = null;

        var p = _process;
        // The field is cleared before shutdown, so nothing else reaches the process while it is
        // being disposed.
        _process = null;
        if (p != null)
        {
            try
            {
                if (!p.HasExited)
                {
                    // After 'q', waits up to 1500 ms, then Kill(true) also ends child processes.
                    // An exception from the write or the wait goes to the catch, which kills
                    // instead.
                    p.StandardInput.Write('q');
                    p.StandardInput.Flush();
                    if (!p.WaitForExit(1500))
                        p.Kill(true);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("ReplayBuffer: graceful stop failed, killing: " + ex.Message);
                try { p.Kill(true); } catch { }
            }
            finally
            {
                p.Dispose();
            }
        }

        try
        {
            // Deleting the folder also removes unsaved segments, so any footage not saved before
            // Stop is gone.
            if (Directory.Exists(BufferDir)) Directory.Delete(BufferDir, recursive: true);
        }
        catch (Exception ex)
        {
            Log.Warn("ReplayBuffer: buffer cleanup failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Stop so the probe loop and the exit handler both see disposal.
        _disposed = true;
        Stop();
    }

    // --- Encoder chain -------------------------------------------------------

    /// <summary>
    /// Every H.264 encoder present in this ffmpeg build, in preference order: an explicit
    /// user choice first (falling back to CPU if it's missing), otherwise NVENC → AMF → QSV
    /// → libx264. Presence in the build is necessary but not sufficient — initialization is
    /// probed when the encoder is actually opened.
    /// </summary>
    private async Task<List<string>> BuildEncoderChainAsync()
    {
        var available = await FfmpegRunner.GetH264EncodersAsync();
        List<string> preferred = _config.Encoder switch
        {
            "Nvenc" => new() { "h264_nvenc" },
            "Amf" => new() { "h264_amf" },
            "Qsv" => new() { "h264_qsv" },
            "Cpu" => new() { "libx264" },
            _ => new() { "h264_nvenc", "h264_amf", "h264_qsv", "libx264" },
        };
        // Keeps the preference order and drops encoders missing from the build. For example, the
        // automatic choice with only h264_qsv and libx264 present gives [h264_qsv, libx264].
        var chain = preferred.Where(available.Contains).ToList();
        // An explicit choice missing from the build falls back to libx264. If libx264 is missing
        // too, the chain is empty and startup reports failure.
        if (chain.Count == 0 && available.Contains("libx264")) chain.Add("libx264");
        return chain;
    }

    /// <summary>
    /// Any other Quality value, including null, takes the default arm of 25 Mbps, so bufsize below
    /// comes to 50M.
    /// </summary>
    private int BitrateMbps => _config.Quality switch
    {
        "Low" => 10, "High" => 50, _ => 25
    };

    /// <summary>
    /// Rolling-segment pipeline. Segments land in the buffer dir as indexed files
    /// (`seg_000001.ts`), so ffmpeg's segment muxer owns rotation.
    /// </summary>
    private string BuildBufferArgs(string encoder, CaptureMode mode, string? audioDevice)
    {
        int fps = _config.Fps;
        int mbps = BitrateMbps;

        var sb = new StringBuilder();
        sb.Append("-hide_banner -loglevel warning -y ");

        if (mode == CaptureMode.DesktopDuplication)
        {
            // NVENC and AMF take the captured D3D11 frames directly; the other encoders get
            // them downloaded to system memory as BGRA first.
            bool encoderTakesHwFrames = encoder is "h264_nvenc" or "h264_amf";
            var video = encoderTakesHwFrames
                ? $"ddagrab=output_idx={_monitorIndex}:framerate={fps}[v]"
                : $"ddagrab=output_idx={_monitorIndex}:framerate={fps}" +
                  $",hwdownload,format=bgra[v]";
            sb.Append("-init_hw_device d3d11va ");
            // ddagrab is a filter source inside filter_complex rather than an -i input, so the
            // dshow audio becomes input 0; that is why audio is mapped as 0:a.
            sb.Append($"-filter_complex \"{video}\" ");
            if (audioDevice != null)
                sb.Append($"-thread_queue_size 1024 -f dshow -i audio=\"{audioDevice}\" ");
            sb.Append("-map \"[v]\" ");
            if (audioDevice != null) sb.Append("-map 0:a -c:a aac -b:a 160k ");
        }
        else
        {
            // Legacy GDI capture: correct on every GPU/driver, but each frame is copied to
            // system memory, so it costs more CPU and bus bandwidth — hence it's only the
            // fallback here, not the first choice.
            int width = Math.Max(2, _monitorRect.Right - _monitorRect.Left);
            // Both sides are floored at 2, so a degenerate monitor rectangle still yields a valid
            // capture size.
            int height = Math.Max(2, _monitorRect.Bottom - _monitorRect.Top);
            // The offsets are the monitor's position on the desktop. For example, a 2560×1440
            // monitor at (1920,0) is grabbed starting at x=1920.
            sb.Append($"-f gdigrab -framerate {fps} -offset_x {_monitorRect.Left} " +
                      $"-offset_y {_monitorRect.Top} -video_size {width}x{height} " +
                      "-i desktop ");
            if (audioDevice != null)
                sb.Append($"-thread_queue_size 1024 -f dshow -i audio=\"{audioDevice}\" ");
            sb.Append("-map 0:v ");
            // Here gdigrab is input 0 and dshow is input 1, so audio is mapped as 1:a.
            if (audioDevice != null) sb.Append("-map 1:a -c:a aac -b:a 160k ");
        }

        // Low-latency encoder settings per family, as bitrate targets with a short VBV.
        sb.Append(encoder switch
        {
            "h264_nvenc" => $"-c:v h264_nvenc -preset p4 -tune ll -rc cbr -b:v {mbps}M " +
                            $"-maxrate {mbps}M -bufsize {mbps * 2}M ",
            "h264_amf" => $"-c:v h264_amf -usage lowlatency -rc cbr -b:v {mbps}M ",
            "h264_qsv" => $"-c:v h264_qsv -preset veryfast -b:v {mbps}M " +
                          $"-maxrate {mbps}M -bufsize {mbps * 2}M ",
            // CPU fallback: explicit 4:2:0 pixel format keeps players compatible.
            _ => $"-c:v libx264 -preset veryfast -pix_fmt yuv420p -b:v {mbps}M " +
                 $"-maxrate {mbps}M -bufsize {mbps * 2}M ",
        });

        // Keyframes on a hard segment grid — every segment starts at a keyframe, which is what
        // makes stream-copy concatenation possible.
        sb.Append($"-g {fps * SegmentSeconds} ");
        // n_forced counts the frames already forced, so keyframes fire at t = 0, 2, 4 … seconds.
        // The -g cap above is one segment's frames (120 at 60 fps).
        sb.Append($"-force_key_frames expr:gte(t,n_forced*{SegmentSeconds}) ");

        sb.Append("-f segment ");
        // Each file's timestamps restart, and a new file begins at the first keyframe after every
        // 2 s.
        sb.Append($"-segment_time {SegmentSeconds} -reset_timestamps 1 ");
        // %06d writes zero-padded six-digit indices such as seg_000042.ts, which is what lets
        // ListSegments sort by name.
        sb.Append($"\"{Path.Combine(BufferDir, "seg_%06d.ts")}\"");

        return sb.ToString();
    }

    // --- Segments & cleanup ---------------------------------------------------

    /// <summary>Segment files in the buffer dir, oldest first (names sort ordinally by index).</summary>
    private static List<string> ListSegments()
    {
        try
        {
            return Directory.EnumerateFiles(BufferDir, "seg_*.ts")
                .OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warn("ReplayBuffer: segment listing failed: " + ex.Message);
            // An empty list on failure reads as "no segment yet" to the probe and as "nothing
            // buffered" to the saver.
            return new List<string>();
        }
    }

    private void StartCleanupTimer()
    {
        // Ticks every 5 s at Background priority on the dispatcher of the thread that creates it.
        _cleanup = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        _cleanup.Tick += (_, _) => TrimOldSegments();
        _cleanup.Start();
    }

    private void TrimOldSegments()
    {
        try
        {
            var segments = ListSegments();
            // Keep a couple of segments beyond the window so a concat always covers it.
            int keep = _config.ReplaySeconds / SegmentSeconds + 2;
            foreach (var stale in segments.Take(Math.Max(0, segments.Count - keep)))
            {
                // A failure on one file is logged and the pass continues, so a locked segment is
                // retried on the next tick.
                try { File.Delete(stale); }
                catch (Exception ex)
                {
                    Log.Warn("ReplayBuffer: trim failed for " + stale + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("ReplayBuffer: trim pass failed: " + ex.Message);
        }
    }

    private static void ResetBufferDir()
    {
        try
        {
            if (Directory.Exists(BufferDir)) Directory.Delete(BufferDir, recursive: true);
        }
        catch (Exception ex)
        {
            Log.Warn("ReplayBuffer: could not clear the old buffer: " + ex.Message);
        }
        // Runs even when deletion failed, so ffmpeg has a folder to write into. If this call
        // throws, StartAsync's catch reports the failure.
        Directory.CreateDirectory(BufferDir);
    }

    // --- ffmpeg process plumbing -----------------------------------------------

    private void OnStderrLine(string line)
    {
        lock (_stderrTail)
        {
            // Once the queue passes 40 lines, the oldest lines are dropped.
            _stderrTail.Enqueue(line);
            while (_stderrTail.Count > StderrTailLines) _stderrTail.Dequeue();
        }
    }

    private string TailSnapshot()
    {
        lock (_stderrTail) return string.Join(Environment.NewLine, _stderrTail);
    }

    /// <summary>An unexpected death mid-session — settle and tell the host instead of leaving
    /// IsRunning true against a dead process.</summary>
    private void OnProcessExited()
    {
        // Stop and Dispose set their flags before ending the process, so exits they cause are
        // ignored here.
        if (_stopping || _disposed) return;
        IsRunning = false;
        Log.Error("ReplayBuffer: ffmpeg exited unexpectedly mid-session:\n" + TailSnapshot());
        RaiseOnUi(() => Failed?.Invoke("The recorder stopped unexpectedly."));
    }

    /// <summary>
    /// Returns true if the process exited within timeoutMs, and false if the timeout fired first.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process process, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await process.WaitForExitAsync(cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false; // probe expired: still running = success
        }
        catch (Exception ex)
        {
            Log.Warn("ReplayBuffer: exit wait failed: " + ex.Message);
            // Any other wait error counts as an exit, so the caller abandons this encoder.
            return true;
        }
    }

    /// <summary>
    /// Waits for the buffer to prove it is actually producing video: the first segment file
    /// appearing means frames are flowing through the encoder. A process death is reported
    /// as its own outcome so the caller can log the stderr tail and move on.
    /// </summary>
    private async Task<ProbeOutcome> WaitForFirstSegmentAsync(Process process)
    {
        // Uses the monotonic tick count and polls every 250 ms, giving about 32 checks before
        // NoFrames.
        long deadline = Environment.TickCount64 + FirstSegmentTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (_disposed || _stopping) return ProbeOutcome.Aborted;
            try
            {
                if (process.HasExited) return ProbeOutcome.ProcessDied;
                if (ListSegments().Count > 0) return ProbeOutcome.Producing;
            }
            catch (Exception ex)
            {
                // A failed check is logged and polling continues until the deadline.
                Log.Warn("ReplayBuffer: first-segment probe failed: " + ex.Message);
            }
            await Task.Delay(250);
        }
        return ProbeOutcome.NoFrames;
    }

    /// <summary>Best-effort kill of a probe process we're abandoning.</summary>
    private static void KillQuietly(Process process)
    {
        // Dispose always runs, so callers must not touch the process after this call.
        try { if (!process.HasExited) process.Kill(true); }
        catch (Exception ex) { Log.Warn("ReplayBuffer: probe kill failed: " + ex.Message); }
        finally { process.Dispose(); }
    }

    private void RaiseOnUi(Action action)
    {
        try
        {
            // Runs the action inline when already on the dispatcher thread; otherwise it is
            // queued, so background callers never block on the UI.
            if (_dispatcher.CheckAccess()) action();
            else _dispatcher.BeginInvoke(action);
        }
        catch (Exception ex)
        {
            Log.Warn("ReplayBuffer: UI callback failed: " + ex.Message);
        }
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: "Half:Life?" becomes "Half-Life-", and a whitespace-only name becomes "Game
        // Clip". A null name throws, and SaveClipAsync's catch turns that into a null result.
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "Game Clip" : cleaned;
    }
}
