/*
 * Plain data holders for the add-on feed, the installed-add-on record, progress reports and
 * install results, with no logic of their own. Text properties default to empty strings rather
 * than null, while the feed's GameRecorder section stays null when absent.
 */
namespace ClipBowl.Services.Addons;

/// <summary>Published version, download url, hash and size of the game recorder addon.</summary>
public sealed class GameRecorderManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
}

/// <summary>The addon feed — one section per published addon.</summary>
public sealed class AddonFeed
{
    public GameRecorderManifest? GameRecorder { get; set; }
}

/// <summary>What's recorded about an installed addon, beside its files.</summary>
public sealed class InstalledAddonInfo
{
    public string Version { get; set; } = "";
    public DateTime InstalledAtUtc { get; set; }
}

/// <summary>The steps of an addon install, in the order they run.</summary>
public enum AddonPhase
{
    Connecting,
    Downloading,
    Verifying,
    Installing
}

/// <summary>Where an install is, as reported to the UI while it runs.</summary>
public readonly record struct AddonProgress(AddonPhase Phase, long BytesReceived, long TotalBytes);

/// <summary>Outcome of an install attempt. <c>Error</c> is a short reason safe to show a user.</summary>
public sealed record AddonInstallResult(bool Success, string? Error);
