/*
 * Short display strings for the dock tiles: a clip's age ("now", "5m", "3h", "2d", then a date)
 * and a byte count in B, KB, MB or GB (1024-based).
 */
namespace ClipBowl.UI;

/// <summary>Formatting helpers for tile badges.</summary>
public static class Format
{
    /// <summary>How long ago <paramref name="utc"/> was, for an age badge.</summary>
    public static string TimeAgo(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        if (age < TimeSpan.FromMinutes(1))
            return "now"; // a clock set back counts as now too
        if (age < TimeSpan.FromHours(1))
            return $"{(int)age.TotalMinutes}m";
        if (age < TimeSpan.FromDays(1))
            return $"{(int)age.TotalHours}h";
        if (age < TimeSpan.FromDays(7))
            return $"{(int)age.TotalDays}d";
        return utc.ToLocalTime().ToString("d MMM");
    }

    /// <summary>A size such as "0 B", "512 B", "12 KB", "3.4 MB" or "1.2 GB".</summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:0} KB";
        if (bytes < 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):0.#} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
    }
}
