/*
 * Installs and removes the game recorder add-on, which is ffmpeg. The install reads the add-on
 * feed at the address settings.json gives (AddonFeedUrl, the maker's by default), downloads the
 * published package into a temporary file under DataDir with progress, checks its size and
 * SHA-256, unpacks it into a staging folder and moves the folder holding ffmpeg.exe into place
 * with an InstalledAddonInfo record already inside, so the add-on appears whole or not at all. Any
 * failure or a cancel deletes the temporary and staging files and ends with a short reason for the
 * user. A successful install also switches the recorder on ("Install & Enable"). StateChanged is
 * raised on the thread that created the manager, the UI thread.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Threading;

namespace ClipBowl.Services.Addons;

/// <summary>
/// Owns the optional add-ons. Today that is the game recorder: a copy of ffmpeg.exe in
/// <c>DataDir\Addons\GameRecorder</c>, with an <c>addon.json</c> record beside it.
/// </summary>
public sealed class AddonManager
{
    /// <summary>Name of the InstalledAddonInfo record kept beside the add-on's files.</summary>
    private const string RecordFileName = "addon.json";

    /// <summary>One client for the whole app; its timeout covers the feed and the download's headers.</summary>
    private static readonly HttpClient Http = new();

    private readonly SettingsService _settings;
    private readonly Dispatcher _dispatcher;

    /// <summary>Raised on the UI thread when IsBusy or IsGameRecorderInstalled may have changed.</summary>
    public event Action? StateChanged;

    /// <summary>True while an install runs.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>Parent folder of every add-on, under the app's data directory.</summary>
    private static string AddonsDir => Path.Combine(SettingsService.DataDir, "Addons");

    /// <summary>The game recorder add-on's folder.</summary>
    public static string GameRecorderDir => Path.Combine(AddonsDir, "GameRecorder");

    /// <summary>Full path of the ffmpeg.exe the game recorder add-on installs.</summary>
    public static string FfmpegPath => Path.Combine(GameRecorderDir, "ffmpeg.exe");

    /// <summary>Installed means the record and ffmpeg.exe are both there.</summary>
    public bool IsGameRecorderInstalled =>
        File.Exists(Path.Combine(GameRecorderDir, RecordFileName)) && File.Exists(FfmpegPath);

    /// <summary>Created on the UI thread, which then receives StateChanged.</summary>
    public AddonManager(SettingsService settings)
    {
        _settings = settings;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// Connecting → Downloading → Verifying → Installing, then the recorder is enabled. Never
    /// throws: a failure or a cancel returns a short reason and leaves nothing half-installed.
    /// </summary>
    public async Task<AddonInstallResult> InstallGameRecorderAsync(IProgress<AddonProgress> progress, CancellationToken ct)
    {
        if (IsBusy) return new AddonInstallResult(false, "An install is already running.");
        IsBusy = true;
        RaiseStateChanged();

        // Fixed names, so leftovers of an install that was cut off (the app closed) are cleared
        // by the next one.
        string download = Path.Combine(AddonsDir, "GameRecorder.download");
        string staging = Path.Combine(AddonsDir, "GameRecorder.staging");
        // The reason shown if the step that is running fails.
        string failure = "Couldn't reach the add-on server. Check your connection and try again.";
        try
        {
            Directory.CreateDirectory(AddonsDir);
            DeleteQuietly(download, staging);

            progress.Report(new AddonProgress(AddonPhase.Connecting, 0, 0));
            string feedUrl = _settings.Current.AddonFeedUrl;
            var feed = await Http.GetFromJsonAsync<AddonFeed>(feedUrl, ct);
            var manifest = feed?.GameRecorder;
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Url))
                return new AddonInstallResult(false, "The game recorder isn't available for download right now.");

            failure = "The download failed. Check your connection and try again.";
            // A relative Url in the feed is taken relative to the feed itself.
            var packageUri = new Uri(new Uri(feedUrl), manifest.Url);
            using (var response = await Http.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? manifest.SizeBytes;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(download, FileMode.CreateNew, FileAccess.Write);
                var buffer = new byte[81920];
                long received = 0, reported = 0;
                progress.Report(new AddonProgress(AddonPhase.Downloading, 0, total));
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    // Every half megabyte is enough for the bar and keeps the UI queue short.
                    if (received - reported >= 512 * 1024)
                    {
                        reported = received;
                        progress.Report(new AddonProgress(AddonPhase.Downloading, received, total));
                    }
                }
                progress.Report(new AddonProgress(AddonPhase.Downloading, received, total));
            }

            failure = "The download was damaged. Try again.";
            progress.Report(new AddonProgress(AddonPhase.Verifying, 0, 0));
            if (new FileInfo(download).Length != manifest.SizeBytes)
            {
                Log.Warn($"AddonManager: download is {new FileInfo(download).Length} bytes, the feed says {manifest.SizeBytes}.");
                return new AddonInstallResult(false, failure);
            }
            string hash;
            await using (var file = File.OpenRead(download))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            if (!string.Equals(hash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"AddonManager: download hash {hash} doesn't match the feed's {manifest.Sha256}.");
                return new AddonInstallResult(false, failure);
            }

            failure = "Couldn't install the add-on. See clipbowl.log for details.";
            progress.Report(new AddonProgress(AddonPhase.Installing, 0, 0));
            // The package is a zip holding ffmpeg.exe, at its top level or in a sub-folder (ffmpeg
            // builds ship it in "<build>\bin"); the folder that holds it, with the DLLs beside it,
            // becomes the add-on's folder.
            await Task.Run(() => ZipFile.ExtractToDirectory(download, staging), ct);
            string? exe = Directory.EnumerateFiles(staging, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (exe is null)
            {
                Log.Warn("AddonManager: the package holds no ffmpeg.exe.");
                return new AddonInstallResult(false, failure);
            }
            string payload = Path.GetDirectoryName(exe)!;
            var record = new InstalledAddonInfo { Version = manifest.Version, InstalledAtUtc = DateTime.UtcNow };
            File.WriteAllText(Path.Combine(payload, RecordFileName),
                JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));

            // Last point where a cancel still counts; after the move the add-on is installed.
            ct.ThrowIfCancellationRequested();
            // A folder without a record is a broken earlier install, not the add-on.
            if (Directory.Exists(GameRecorderDir)) Directory.Delete(GameRecorderDir, recursive: true);
            Directory.Move(payload, GameRecorderDir);
            Log.Info($"AddonManager: game recorder {manifest.Version} installed.");

            // "Install & Enable": the recorder starts watching through SettingsChanged.
            _settings.Current.GameRecorder.Enabled = true;
            _settings.Save();
            return new AddonInstallResult(true, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Info("AddonManager: install cancelled.");
            return new AddonInstallResult(false, "The install was cancelled.");
        }
        catch (Exception ex)
        {
            Log.Error("AddonManager: install failed", ex);
            return new AddonInstallResult(false, failure);
        }
        finally
        {
            DeleteQuietly(download, staging);
            IsBusy = false;
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Removes the game recorder's folder. Synchronous; the recorder must be stopped first. False
    /// when a file is still in use, so the caller can suggest trying again.
    /// </summary>
    public bool UninstallGameRecorder()
    {
        if (IsBusy) return false;
        try
        {
            // ffmpeg.exe goes first: while a just-stopped ffmpeg still holds it, this fails and
            // the add-on is left whole.
            if (File.Exists(FfmpegPath)) File.Delete(FfmpegPath);
            if (Directory.Exists(GameRecorderDir)) Directory.Delete(GameRecorderDir, recursive: true);
            Log.Info("AddonManager: game recorder removed.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("AddonManager: uninstall failed", ex);
            return false;
        }
        finally
        {
            RaiseStateChanged();
        }
    }

    /// <summary>Deletes the install's temporary file and staging folder, if any.</summary>
    private static void DeleteQuietly(string file, string folder)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) { Log.Warn("AddonManager: couldn't delete " + file, ex); }
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (Exception ex) { Log.Warn("AddonManager: couldn't delete " + folder, ex); }
    }

    private void RaiseStateChanged()
    {
        void Raise()
        {
            try { StateChanged?.Invoke(); }
            catch (Exception ex) { Log.Warn("AddonManager: StateChanged handler failed", ex); }
        }
        if (_dispatcher.CheckAccess()) Raise();
        else _dispatcher.BeginInvoke((Action)Raise);
    }
}
