/*
 * What the snip overlay does with the region the user drags out: copy it (Snip), capture it while
 * its content scrolls (Scrolling) or record it (Record). Snip is first, so it is the default value
 * the overlay starts with.
 */
namespace ClipBowl.UI;

/// <summary>The snip overlay's modes, chosen from its toolbar.</summary>
public enum CaptureMode
{
    /// <summary>The crop goes onto the clipboard.</summary>
    Snip,
    /// <summary><see cref="Services.ScrollingCaptureService"/> stitches the region as it scrolls.</summary>
    Scrolling,
    /// <summary><see cref="Services.RecordingService"/> records the region.</summary>
    Record
}
