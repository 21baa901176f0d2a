/*
 * Starts the ffmpeg.exe that the game recorder add-on installed (AddonManager.FfmpegPath), either
 * as a long-running process whose stderr lines go to a callback, or as a short run whose output
 * is collected until it exits or its time runs out. Two queries are built on the short run: the
 * H.264 encoders in this ffmpeg build (`-encoders`) and a DirectShow audio device that records
 * what the PC plays (`-list_devices`). Nothing here throws; a missing ffmpeg reads as "nothing".
 */
using System.Diagnostics;
using System.Text;
using ClipBowl.Services.Addons;

namespace ClipBowl.Services.GameRecorder;

/// <summary>Runs the add-on's ffmpeg.exe and reads what it prints.</summary>
public static class FfmpegRunner
{
    /// <summary>
    /// Parts of the names that sound cards and virtual drivers give a DirectShow device that
    /// records the PC's own output, compared ignoring case.
    /// </summary>
    private static readonly string[] LoopbackNameParts =
        { "stereo mix", "stereomix", "what u hear", "wave out", "loopback", "virtual-audio-capturer" };

    /// <summary>
    /// Starts ffmpeg with stdin redirected (a 'q' stops it cleanly) and every stderr line passed
    /// to <paramref name="onStderrLine"/> on a worker thread. Exited is raised. Null when ffmpeg
    /// is missing or doesn't start.
    /// </summary>
    public static Process? Start(string arguments, Action<string> onStderrLine)
    {
        var process = Create(arguments);
        if (process is null) return null;
        process.EnableRaisingEvents = true;
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            try { onStderrLine(e.Data); }
            catch (Exception ex) { Log.Warn("FfmpegRunner: stderr handler failed", ex); }
        };
        if (!TryStart(process)) return null;
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Runs ffmpeg to the end and returns its exit code and stderr text. Past
    /// <paramref name="timeoutMs"/> the process is killed and the code is -1.
    /// </summary>
    public static async Task<(int ExitCode, string Log)> RunAsync(string arguments, int timeoutMs)
    {
        var (code, _, stderr) = await RunCapturedAsync(arguments, timeoutMs);
        return (code, stderr);
    }

    /// <summary>
    /// Names of the H.264 encoders in this ffmpeg build (h264_nvenc, h264_amf, h264_qsv, libx264…);
    /// empty without ffmpeg.
    /// </summary>
    public static async Task<IReadOnlySet<string>> GetH264EncodersAsync()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // `-encoders` prints a legend, a "------" rule, then one line per encoder on stdout:
        //  V....D h264_nvenc           NVIDIA NVENC H.264 encoder (codec h264)
        var (_, stdout, _) = await RunCapturedAsync("-hide_banner -encoders", 15000);
        bool listing = false;
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            if (!listing) { listing = line.StartsWith("---", StringComparison.Ordinal); continue; }
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // Video encoders only (flags start with V) whose codec is H.264.
            if (parts.Length == 3 && parts[0].StartsWith('V') && parts[2].Contains("(codec h264)"))
                names.Add(parts[1]);
        }
        return names;
    }

    /// <summary>
    /// A DirectShow audio device that records what the PC plays (Stereo Mix and the like), for
    /// <c>-f dshow -i audio="name"</c>; null when there is none or ffmpeg is missing.
    /// </summary>
    public static async Task<string?> FindLoopbackAudioDeviceAsync()
    {
        // The list goes to stderr, and ffmpeg then exits non-zero ("Immediate exit requested").
        // Older builds print "DirectShow audio devices" and indented names below it; newer ones
        // print each name followed by "(audio)" or "(video)". Both add "Alternative name" lines.
        var (_, _, stderr) = await RunCapturedAsync("-hide_banner -list_devices true -f dshow -i dummy", 10000);
        bool audioSection = false;
        foreach (var line in stderr.Split('\n'))
        {
            if (line.Contains("DirectShow video devices")) { audioSection = false; continue; }
            if (line.Contains("DirectShow audio devices")) { audioSection = true; continue; }
            if (line.Contains("Alternative name")) continue;
            int open = line.IndexOf('"'), close = line.LastIndexOf('"');
            if (open < 0 || close <= open) continue;
            string name = line.Substring(open + 1, close - open - 1);
            bool audio = audioSection || line.Substring(close).Contains("(audio");
            if (audio && LoopbackNameParts.Any(p => name.Contains(p, StringComparison.OrdinalIgnoreCase)))
            {
                Log.Info("FfmpegRunner: system audio device: " + name);
                return name;
            }
        }
        Log.Info("FfmpegRunner: no system audio device found; recording video only.");
        return null;
    }

    /// <summary>Runs ffmpeg to the end, collecting stdout and stderr; -1 when killed or not started.</summary>
    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunCapturedAsync(string arguments, int timeoutMs)
    {
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var process = Create(arguments);
        if (process is null) return (-1, "", "ffmpeg is not installed.");
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
        // Each stream's events arrive one at a time; stderr is also read on a time-out, while
        // its reader may still be writing, hence the lock.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) stdout.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (stderr) stderr.AppendLine(e.Data); };
        if (!TryStart(process)) return (-1, "", "ffmpeg failed to start.");
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await process.WaitForExitAsync(cts.Token);
            // The process has ended; this returns once both streams are read to their end.
            process.WaitForExit();
            return (process.ExitCode, stdout.ToString(), stderr.ToString());
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (Exception) { }
            Log.Warn($"FfmpegRunner: ffmpeg {arguments} timed out after {timeoutMs} ms and was killed.");
            lock (stderr) return (-1, "", stderr + "Timed out and killed.");
        }
        catch (Exception ex)
        {
            Log.Warn("FfmpegRunner: waiting for ffmpeg failed", ex);
            lock (stderr) return (-1, "", stderr.ToString());
        }
    }

    /// <summary>An unstarted ffmpeg process with stdin and stderr redirected; null when ffmpeg is missing.</summary>
    private static Process? Create(string arguments)
    {
        if (!File.Exists(AddonManager.FfmpegPath))
        {
            Log.Warn("FfmpegRunner: ffmpeg.exe not found at " + AddonManager.FfmpegPath);
            return null;
        }
        return new Process
        {
            StartInfo = new ProcessStartInfo(AddonManager.FfmpegPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                // ffmpeg prints UTF-8, device names included.
                StandardErrorEncoding = Encoding.UTF8,
            },
        };
    }

    /// <summary>Starts the process; on failure logs, disposes it and returns false.</summary>
    private static bool TryStart(Process process)
    {
        try
        {
            process.Start();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("FfmpegRunner: ffmpeg failed to start", ex);
            process.Dispose();
            return false;
        }
    }
}
