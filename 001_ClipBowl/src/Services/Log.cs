/*
 * The app's log: one line per message, with the exception's details after it, appended to
 * clipbowl.log in the data folder. Writes are serialised by a lock, so any thread may log, and
 * every failure is swallowed: logging never throws into the code that called it. A file past its
 * size limit is moved to clipbowl.log.old and a new one started.
 */
namespace ClipBowl.Services;

/// <summary>Appends timestamped lines to <c>clipbowl.log</c> in <see cref="SettingsService.DataDir"/>.</summary>
public static class Log
{
    /// <summary>Past this size the log starts over, keeping the previous file as .old.</summary>
    private const long MaxBytes = 2 * 1024 * 1024;

    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{Environment.CurrentManagedThreadId}] {message}";
            if (ex is not null)
                line += Environment.NewLine + "    " + ex;
            lock (Gate)
            {
                // Created here as well, so lines logged before the settings service made the data
                // folder still land.
                var dir = SettingsService.DataDir;
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "clipbowl.log");
                var file = new FileInfo(path);
                if (file.Exists && file.Length > MaxBytes)
                    File.Move(path, path + ".old", overwrite: true);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // Nowhere left to report it.
        }
    }
}
