/*
 * One entry of the clip history as index.json stores it: what kind of clip it is, the hash that
 * finds repeats, its size and preview text, and where its payload lives. System.Text.Json writes
 * and reads it with default options, so every property keeps its plain name and a public setter,
 * and the enum is stored as a number.
 */
namespace ClipBowl.Models;

/// <summary>The kind of a clip. Stored as a number in index.json, so the values never change.</summary>
public enum ClipItemType
{
    Text,
    Image,
    Files
}

/// <summary>One saved clip: its metadata and the path of its payload.</summary>
public class ClipItem
{
    /// <summary>32 hex digits (a Guid in "N" form), set at creation and kept across loads; payload
    /// files are named from it.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public ClipItemType Type { get; set; }

    /// <summary>Uppercase hex SHA-256 of the content, used to find repeated copies.</summary>
    public string ContentHash { get; set; } = "";

    /// <summary>Payload size in bytes; for Files, the total of the files copied.</summary>
    public long SizeBytes { get; set; }

    /// <summary>One-line text shown on the tile: the text itself, "W x H", or a file name or count.</summary>
    public string PreviewText { get; set; } = "";

    /// <summary>Absolute path of the Text or Image payload in the store; null for Files.</summary>
    public string? StoragePath { get; set; }

    /// <summary>One entry per stored source of a Files clip (store copy or original); empty otherwise.</summary>
    public List<string> FilePaths { get; set; } = new();

    /// <summary>When the clip was copied (or last copied again), in UTC.</summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
