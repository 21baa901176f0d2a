/*
 * Keeps the clip history as a list in memory, newest first, backed by index.json and by payload
 * files in the store folder. Load reads and filters the index, then sweeps payloads nothing
 * references. The Add methods hash the content, resolve duplicates, write the payload and insert
 * at the head. Every change ends in Persist, which writes the index atomically. The
 * _indexUnreadable flag ties Load, Persist and ClearAll together: while it is set, no write
 * happens, so an index that could not be read is never replaced by an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Media.Imaging;
using ClipBowl.Models;

namespace ClipBowl.Services;

/// <summary>
/// The clip history: in-memory list owned on the UI thread + <c>index.json</c>
/// persistence + <c>store/</c> payload files.
/// </summary>
/// <remarks>
/// Every public operation catches its own exceptions - the capture service and hotkeys
/// depend on storage working, so a storage throw must never kill the app. Payload files live
/// under <see cref="SettingsService.StoreDir"/>; deletions are scope-guarded to paths under
/// that dir or the recording working folder so the service can never touch user files.
/// </remarks>
public sealed class StorageService
{
    /// <summary>
    /// Indented output keeps the index readable by hand. AddQuarantinedIds later scans copies of
    /// this same JSON text with a regex on the Id property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly SettingsService _settings;
    /// <summary>
    /// Index 0 is the newest item. InsertNew and HandleDuplicate insert at the head, and EnforceCap
    /// trims from the tail.
    /// </summary>
    private readonly List<ClipItem> _items = new();

    // Set when index.json cannot be READ at startup. With it set, Persist
    // retries the read first and writes NOTHING while it still fails: the in-memory history is
    // empty because the file COULD NOT BE READ, and writing that empty list would overwrite the
    // real index.json.
    private bool _indexUnreadable;

    public StorageService(SettingsService settings)
    {
        _settings = settings;
    }

    public IReadOnlyList<ClipItem> Items => _items;
    public event Action? ItemsChanged;

    private static string IndexPath => Path.Combine(SettingsService.DataDir, "index.json");
    /// <summary>
    /// Stays true until a later Persist manages to read the file, or until ClearAll resets it.
    /// </summary>
    public bool IsHistorySuspended => _indexUnreadable;

    // ----- Load / persist -----

    public void Load()
    {
        try
        {
            // Both the list and the flag are reset, so calling Load again starts from a clean
            // state.
            _items.Clear();
            _indexUnreadable = false;
            Log.Info($"Load: index={IndexPath} exists={File.Exists(IndexPath)}");

            // Old index.json.corrupt-* files are kept only a few at a time.
            PruneQuarantineFiles();

            // Ok with a null list means either no file or a file that deserialised to null.
            // Corrupt means the file was quarantined and the history starts empty.
            var outcome = ReadIndex(out var loaded);
            if (outcome == IndexOutcome.Unreadable)
            {
                // Suppress the save and clean-up that would otherwise run after an empty load -
                // each one would destroy data that is still intact on disk.
                _indexUnreadable = true;
                Log.Error("Load: index.json exists but could not be read — history is NOT loaded. " +
                          "Saving is suspended this session so the existing index cannot be overwritten.", null);
                return;
            }

            if (loaded is not null)
            {
                // Drop records whose payload file is gone (crash mid-write, manual deletion)
                // and records with a malformed Id - an Id that is not plain hex must never reach
                // the path-building code.
                foreach (var item in loaded)
                {
                    if (item is not null && HasValidId(item) && IsItemIntact(item))
                        _items.Add(item);
                }

                Log.Info($"Load: {loaded.Count} entries in index, {_items.Count} kept after intact check");
                // Example: the index lists 10 records and 2 payloads are missing, so 8 are kept.
                // The counts differ, so Persist rewrites the index with the 8, and the dropped
                // records are not offered again on the next load.
                if (_items.Count != loaded.Count)
                    Persist();
            }

            // Only an Ok read runs the sweeps. After Corrupt the list is empty, and sweeping
            // against it would treat every working file as unreferenced.
            if (outcome == IndexOutcome.Ok)
            {
                CleanOrphanedStoreEntries();
                CleanOrphanedRecordTemp();
            }
        }
        catch (Exception ex)
        {
            // Whatever went wrong is not "the history is gone", so reaching here without the
            // flag set would re-open the exact overwrite this flag exists to prevent.
            _indexUnreadable = File.Exists(IndexPath);
            Log.Error("StorageService.Load failed", ex);
        }

        // Raised on every path, failure included, so views always redraw from whatever _items now
        // holds.
        ItemsChanged?.Invoke();
    }

    /// <summary>
    /// Reads <c>index.json</c> and says HOW the read ended, because "could not read it" and
    /// "read it and it is corrupt" demand opposite actions.
    /// </summary>
    /// <remarks>
    /// <para><b>Corrupt</b> = the bytes came back and did not deserialise: the file is
    /// quarantined.</para>
    /// <para><b>Unreadable</b> = the READ ITSELF failed - a sharing violation, an access denial,
    /// an I/O fault. Retried here with a short backoff, then reported so that saving is
    /// suspended instead of the index being overwritten.</para>
    /// </remarks>
    private IndexOutcome ReadIndex(out List<ClipItem>? loaded)
    {
        loaded = null;
        if (!File.Exists(IndexPath))
            return IndexOutcome.Ok; // a genuinely fresh folder: "no file" is a normal answer

        string? json = null;
        // Up to five reads. IO and access errors are retried, with sleeps of 120, 240, 360 and 480
        // ms between attempts (1.2 s in total), before the result is Unreadable. Any other
        // exception propagates to the caller.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try { json = File.ReadAllText(IndexPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == 5)
                {
                    Log.Warn($"Load: index.json unreadable after {attempt} attempts", ex);
                    return IndexOutcome.Unreadable;
                }
                Thread.Sleep(120 * attempt); // locks release on retry
                continue;
            }
            break;
        }
        if (json is null)
            return IndexOutcome.Unreadable;

        try
        {
            loaded = JsonSerializer.Deserialize<List<ClipItem>>(json);
            return IndexOutcome.Ok;
        }
        catch (JsonException ex)
        {
            Log.Warn("Load: corrupt index quarantined", ex);
            QuarantineIndex();
            return IndexOutcome.Corrupt;
        }
    }

    private void TryRecoverUnreadableIndex()
    {
        if (!_indexUnreadable)
            return;

        // Runs on every Persist while the flag is set, so each mutation pays up to the full retry
        // delay until the file becomes readable.
        if (ReadIndex(out var loaded) == IndexOutcome.Unreadable)
            return; // still locked - keep refusing to write, and try again next time

        // Capture continued after the failure, so the file's entries are folded in rather than
        // discarded - the Ids already in memory win on collision, because those are the copies
        // the user created after the failure.
        var captured = new List<ClipItem>(_items);
        if (loaded is not null)
        {
            // Ids are compared case-insensitively, matching the other Id sets in this class.
            var have = new HashSet<string>(captured.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var item in loaded)
            {
                if (item is not null && HasValidId(item) && !have.Contains(item.Id) && IsItemIntact(item))
                    _items.Add(item);
            }
        }

        // Cleared before EnforceCap so that the Persist which called this method goes on to write
        // the merged list.
        _indexUnreadable = false;
        // The merge can exceed the cap. Example: 5 new clips plus 100 from the file with a cap of
        // 100 drops the 5 oldest file entries from the tail, along with their payloads.
        EnforceCap();
        Log.Info($"Recovered the index after a degraded start: {_items.Count} items " +
                 $"({captured.Count} captured while degraded).");
        ItemsChanged?.Invoke();
    }

    /// <summary>
    /// An Id must be 32 hexadecimal characters, which is what makes it safe to interpolate into
    /// a file name.
    /// </summary>
    private static bool HasValidId(ClipItem item) =>
        Guid.TryParseExact(item.Id, "N", out _);

    /// <summary>Ids named by quarantined index copies (<c>index.json.corrupt-*</c>): their payloads
    /// may be the only remaining copy of that history, so the orphan sweep must skip them rather
    /// than declare them orphans.</summary>
    private static void AddQuarantinedIds(HashSet<string> ids)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(SettingsService.DataDir, "index.json.corrupt-*"))
            {
                try
                {
                    // The regex scans raw text because these copies failed to deserialise. Any
                    // "Id" property holding exactly 32 hex digits is still protected, even inside
                    // damaged JSON.
                    foreach (Match m in
                        Regex.Matches(File.ReadAllText(file), "\"Id\"\\s*:\\s*\"([0-9a-fA-F]{32})\""))
                        ids.Add(m.Groups[1].Value);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    private static void QuarantineIndex()
    {
        try
        {
            // The UTC name format yyyyMMdd-HHmmss sorts ordinally in time order, which
            // PruneQuarantineFiles depends on.
            File.Move(IndexPath, IndexPath + $".corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}");
        }
        catch (Exception)
        {
            // best effort - a Persist after this load will overwrite it anyway
        }
    }

    /// <summary>
    /// Deletes payload files whose Id is not in the loaded history (crash mid-delete,
    /// or index rewritten by hand). Scoped to the <i>store</i> root; the recording working folder
    /// has its own sweep (<see cref="CleanOrphanedRecordTemp"/>).
    /// </summary>
    private void CleanOrphanedStoreEntries()
    {
        try
        {
            // The set starts with the Ids of the live items and is widened with quarantined Ids,
            // so payloads named only by a quarantined copy survive the sweep.
            var live = new HashSet<string>(_items.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            AddQuarantinedIds(live);
            foreach (var entry in Directory.EnumerateFileSystemEntries(SettingsService.StoreDir))
            {
                try
                {
                    // Files and folders both match on the name without its extension: {Id}.txt,
                    // {Id}.png and an {Id} folder all reduce to the Id.
                    if (live.Contains(Path.GetFileNameWithoutExtension(entry)))
                        continue;
                    if (File.Exists(entry))
                        File.Delete(entry);
                    else if (Directory.Exists(entry))
                        Directory.Delete(entry, recursive: true);
                }
                catch (Exception) { /* one locked entry must not stop the rest */ }
            }
        }
        catch (Exception) { }
    }

    private static bool IsItemIntact(ClipItem item)
    {
        try
        {
            // Files items carry a null StoragePath and pass this check. A Text or Image item whose
            // file is missing fails.
            if (item.StoragePath is not null && !File.Exists(item.StoragePath))
                return false;
            foreach (var path in item.FilePaths)
            {
                // Only payload copies under the store count - an original file referenced in
                // place may legitimately not exist any more.
                if (string.IsNullOrWhiteSpace(path) || !IsUnderStore(path))
                    continue;
                if (!File.Exists(path) && !Directory.Exists(path))
                    return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ----- Add -----

    public ClipItem? AddText(string text)
    {
        try
        {
            // Empty or whitespace-only text is never stored.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            // The hash is taken over the same UTF-8 bytes that are written to disk, so equal text
            // always yields an equal hash.
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            var hash = Sha256Hex(bytes);
            // The duplicate check runs before anything is written, so a repeated copy creates no
            // payload file.
            if (HandleDuplicate(hash))
                return null;

            var item = new ClipItem
            {
                Type = ClipItemType.Text,
                ContentHash = hash,
                SizeBytes = bytes.Length,
                PreviewText = MakeTextPreview(text)
            };
            var path = Path.Combine(SettingsService.StoreDir, item.Id + ".txt");
            // The payload is written before InsertNew. If the write throws, the item never enters
            // the list or the index.
            File.WriteAllBytes(path, bytes);
            item.StoragePath = path;
            InsertNew(item);
            return item;
        }
        catch (Exception ex)
        {
            Log.Error("StorageService.AddText failed", ex);
            return null;
        }
    }

    public ClipItem? AddImage(BitmapSource image)
    {
        try
        {
            if (image is null)
                return null;

            // Normalise once: a frozen WriteableBitmap copy in a known pixel format, so
            // both the hash and the stored PNG are deterministic (binary
            // content differences change the hash).
            var normalised = new WriteableBitmap(image);
            normalised.Freeze();

            byte[] png;
            using (var ms = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(normalised));
                encoder.Save(ms);
                png = ms.ToArray();
            }

            // The hash covers the encoded PNG, not the source object, so two copies of the same
            // pixels collapse into one entry.
            var hash = Sha256Hex(png);
            if (HandleDuplicate(hash))
                return null;

            var item = new ClipItem
            {
                Type = ClipItemType.Image,
                ContentHash = hash,
                SizeBytes = png.Length,
                PreviewText = $"{normalised.PixelWidth} x {normalised.PixelHeight}"
            };
            var path = Path.Combine(SettingsService.StoreDir, item.Id + ".png");
            File.WriteAllBytes(path, png);
            item.StoragePath = path;
            InsertNew(item);
            return item;
        }
        catch (Exception ex)
        {
            Log.Error("StorageService.AddImage failed", ex);
            return null;
        }
    }

    public ClipItem? AddFiles(string[] paths)
    {
        try
        {
            if (paths is null || paths.Length == 0)
                return null;

            // Hash the path list plus the size of each existing file (cheap to compute -
            // files are never read for the hash).
            var existing = new List<string>();
            foreach (var p in paths)
            {
                if (string.IsNullOrWhiteSpace(p))
                    continue;
                try
                {
                    // Paths that do not exist or cannot be checked are dropped. If none remain,
                    // nothing is stored.
                    if (File.Exists(p) || Directory.Exists(p))
                        existing.Add(p);
                }
                catch (Exception)
                {
                    // inaccessible path - skip it
                }
            }

            if (existing.Count == 0)
                return null;

            long totalSize = 0;
            var sizes = new long[existing.Count];
            for (var k = 0; k < existing.Count; k++)
            {
                try
                {
                    // Folders keep size 0. Only entries that are files add to sizes and totalSize.
                    if (File.Exists(existing[k]))
                    {
                        sizes[k] = new FileInfo(existing[k]).Length;
                        totalSize += sizes[k];
                    }
                }
                catch (Exception)
                {
                    // size unavailable - counted as 0
                }
            }

            // Example: an existing file x.txt of 10 bytes and a folder d give the seed
            // "x.txt|d|10|0". The same selection copied again dedupes, while a changed file size
            // produces a new hash.
            var seedString = string.Join("|", existing) + "|" + string.Join("|", sizes);
            var seed = System.Text.Encoding.UTF8.GetBytes(seedString);
            var hash = Sha256Hex(seed);
            if (HandleDuplicate(hash))
                return null;

            var item = new ClipItem
            {
                Type = ClipItemType.Files,
                ContentHash = hash,
                SizeBytes = totalSize,
                StoragePath = null
            };

            // Copy any file within the configured size limit into a per-item folder so it
            // survives the original going away; oversize files and folders stay referenced in place.
            var maxCopy = _settings.Current.MaxCopyFileSizeMb * 1024L * 1024L;
            string? itemDir = null;
            for (var k = 0; k < existing.Count; k++)
            {
                var source = existing[k];
                var shown = source;
                try
                {
                    // Only plain files within the limit are copied. Folders and oversize files are
                    // referenced at their original location.
                    if (maxCopy > 0 && File.Exists(source) && sizes[k] <= maxCopy)
                    {
                        // The per-item folder is created lazily, only for the first file that is
                        // actually copied, so an item with no copies owns no folder.
                        itemDir ??= Directory.CreateDirectory(Path.Combine(SettingsService.StoreDir, item.Id)).FullName;
                        var baseName = Path.GetFileName(source);
                        if (string.IsNullOrEmpty(baseName))
                            baseName = "file";
                        var dest = Path.Combine(itemDir, baseName);
                        // Same-name sources get a numbered name: a second a.txt becomes "a
                        // (1).txt", and a third becomes "a (2).txt".
                        for (var n = 1; File.Exists(dest); n++)
                            dest = Path.Combine(itemDir, $"{Path.GetFileNameWithoutExtension(baseName)} ({n}){Path.GetExtension(baseName)}");
                        File.Copy(source, dest);
                        shown = dest;
                    }
                }
                catch (Exception)
                {
                    shown = source; // copy failed - reference the original instead
                }
                // FilePaths gets exactly one entry per existing source, in the same order: the
                // store copy when the copy succeeded, otherwise the original path.
                item.FilePaths.Add(shown);
            }

            // One entry shows its file name, or the whole path when there is no name part (a drive
            // root, for example). Several entries show a count such as "3 files".
            if (existing.Count == 1)
            {
                var fileName = Path.GetFileName(existing[0]);
                item.PreviewText = string.IsNullOrEmpty(fileName) ? existing[0] : fileName;
            }
            else
            {
                item.PreviewText = $"{existing.Count} files";
            }

            InsertNew(item);
            return item;
        }
        catch (Exception ex)
        {
            Log.Error("StorageService.AddFiles failed", ex);
            return null;
        }
    }

    // ----- Delete / clear-all -----

    public void Delete(ClipItem? item)
    {
        try
        {
            if (item is null)
                return;
            // Removal is tried by reference first, then by Id.
            if (!_items.Remove(item))
            {
                // Not the same instance (e.g. a re-created view model) - remove by Id.
                var match = _items.FirstOrDefault(i => i.Id == item.Id);
                if (match is null)
                    return;
                _items.Remove(match);
            }

            // Payloads are removed before the index is rewritten. If Persist is suppressed, the
            // record stays on disk, and the next Load's intact check drops it because its payload
            // is gone.
            DeleteOwnedFiles(item);
            Persist();
        }
        catch (Exception)
        {
        }
        ItemsChanged?.Invoke();
    }

    public void ClearAll()
    {
        try
        {
            foreach (var item in _items)
                DeleteOwnedFiles(item);
            _items.Clear();
            // Order matters: the quarantine copies go first so their Ids no longer shield payloads
            // from the sweep, and the flag is cleared before Persist so the empty list is actually
            // written.
            DeleteQuarantineFiles();
            CleanOrphanedStoreEntries(); // also sweeps payloads that only a quarantined index still named
            _indexUnreadable = false; // nothing left to protect
            Persist();
        }
        catch (Exception)
        {
        }
        ItemsChanged?.Invoke();
    }

    /// <summary>A reset that leaves retained <c>corrupt-*</c> copies behind is not a reset.</summary>
    private static void DeleteQuarantineFiles()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(SettingsService.DataDir, "index.json.corrupt-*"))
            {
                try { File.Delete(file); }
                catch (Exception) { /* next session's prune retries */ }
            }
        }
        catch (Exception) { }
    }

    /// <summary>Keeps a few of the newest <c>index.json.corrupt-*</c> copies in the data folder;
    /// everything older is removed. Ordinal sort on the same-format name IS
    /// chronological here.</summary>
    private static void PruneQuarantineFiles(int keepNewest = 3)
    {
        try
        {
            // Example: with five corrupt copies, a descending name sort puts the newest first,
            // Skip(3) keeps those three, and the two oldest are deleted.
            foreach (var file in Directory.GetFiles(SettingsService.DataDir, "index.json.corrupt-*")
                                          .OrderByDescending(f => f, StringComparer.Ordinal)
                                          .Skip(keepNewest))
            {
                try { File.Delete(file); } catch (Exception) { /* retried next session */ }
            }
        }
        catch (Exception) { }
    }

    // ----- Internals -----

    /// <summary>
    /// Hashing happens first. A hash equal to the newest item is dropped; an older
    /// duplicate is moved to the head with a fresh CreatedAtUtc instead of adding a new item.
    /// </summary>
    private bool HandleDuplicate(string hash)
    {
        // Copying the newest item again changes nothing: there is no reorder, no new timestamp and
        // no save.
        if (_items.Count > 0 && _items[0].ContentHash == hash)
            return true;

        // The search runs from the head. Index 0 has already been ruled out, so any match here is
        // an older entry.
        var older = _items.FirstOrDefault(i => i.ContentHash == hash);
        if (older is not null)
        {
            _items.Remove(older);
            // Moved to the head: the item was copied again just now.
            older.CreatedAtUtc = DateTime.UtcNow;
            _items.Insert(0, older);
            // The item count is unchanged, so no cap check is needed.
            Persist();
            ItemsChanged?.Invoke();
            return true;
        }

        return false;
    }

    private void InsertNew(ClipItem item)
    {
        // The head insert happens before the cap is applied, so trimming never removes the item
        // just added.
        _items.Insert(0, item);
        EnforceCap();
        Persist();
        ItemsChanged?.Invoke();
    }

    private void EnforceCap()
    {
        if (_settings.IsPersistenceSuspended)
        {
            // `MaxHistoryItems` cannot be trusted this session (it reads as the default, not as
            // the user's value), so trimming against it could delete clips the user meant to
            // keep.
            Log.Warn("EnforceCap skipped: settings could not be read this session, so " +
                     $"MaxHistoryItems is a default rather than the user's. {_items.Count} " +
                     "item(s) kept.", null);
            return;
        }

        // Math.Max turns a configured 0 or a negative value into 1. Example: with a cap of 100 and
        // 101 items, one tail item is removed together with its payloads.
        var cap = Math.Max(1, _settings.Current.MaxHistoryItems);
        // The second condition keeps at least one item in every case.
        while (_items.Count > cap && _items.Count > 1)
        {
            var last = _items[_items.Count - 1];
            _items.RemoveAt(_items.Count - 1); // the last element is always the OLDEST item
            DeleteOwnedFiles(last);
        }
    }

    /// <summary>
    /// Deletes payloads for one item: its store file, any of its files in the recording working
    /// folder, and its own folder under <see cref="SettingsService.StoreDir"/>.
    /// Originals outside those folders are never touched.
    /// </summary>
    private static void DeleteOwnedFiles(ClipItem item)
    {
        // Single-kind Text/Image payload ({guid}.txt / {guid}.png at the store ROOT).
        try
        {
            // IsUnderStore limits deletion of StoragePath to files inside the store folder,
            // whatever path the index holds.
            if (item.StoragePath is not null && IsUnderStore(item.StoragePath) && File.Exists(item.StoragePath))
                File.Delete(item.StoragePath);
        }
        catch (Exception)
        {
            // best effort
        }

        // Recording working files referenced by this item - scope-guarded to RecordTemp alone.
        var recordTemp = RecordTempRoot;
        // Only paths that resolve inside the recording working folder are deleted. Originals
        // referenced elsewhere are skipped.
        foreach (var path in item.FilePaths)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && IsUnder(recordTemp, path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // best effort
            }
        }

        // Files payload (the item's own folder under the store) - never the originals.
        var owned = GetOwnedSubDir(item);
        // A null here means the Id failed validation, so neither the folder contents nor the
        // folder are touched.
        if (owned is null)
            return;

        foreach (var path in item.FilePaths)
        {
            try
            {
                // Files inside the item's own folder are deleted one by one before the recursive
                // folder delete, so one locked file does not stop the others.
                if (!string.IsNullOrWhiteSpace(path) && IsUnder(owned, path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // best effort
            }
        }
        try
        {
            if (Directory.Exists(owned))
                Directory.Delete(owned, recursive: true);
        }
        catch (Exception)
        {
            // best effort - a leftover empty folder is harmless
        }
    }

    /// <summary>The folder that holds recording working files.</summary>
    private static string RecordTempRoot => Path.GetFullPath(Path.Combine(SettingsService.DataDir, "RecordTemp"));

    /// <summary>
    /// Orphan sweep for the recording working folder: a working file is an orphan only when
    /// <i>no index item references its path</i>. It never touches a store payload.
    /// </summary>
    private void CleanOrphanedRecordTemp()
    {
        try
        {
            var root = RecordTempRoot;
            if (!Directory.Exists(root))
                return;
            // Paths are normalised with GetFullPath, so two spellings of the same file count as
            // one reference.
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _items)
                foreach (var path in item.FilePaths)
                {
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    try { referenced.Add(Path.GetFullPath(path)); } catch (Exception) { }
                }
            // Only top-level files are swept. Subfolders of the working folder are left alone.
            foreach (var file in Directory.EnumerateFiles(root))
            {
                try
                {
                    if (referenced.Contains(Path.GetFullPath(file))) continue;
                    File.Delete(file);
                    Log.Info("Swept an unreferenced recording working file: " + file);
                }
                catch (Exception) { /* one locked file must not stop the rest */ }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The item's own Id folder under the store root, or null when the Id is not a plain 32-hex
    /// value. The Guid check is the path guard itself: a forged index entry with a
    /// traversal-shaped Id fails it, so no caller can ever act on an arbitrary directory.
    /// </summary>
    private static string? GetOwnedSubDir(ClipItem item)
    {
        try
        {
            if (!HasValidId(item))
                return null;
            var candidate = Path.GetFullPath(Path.Combine(SettingsService.StoreDir, item.Id));
            var root = Path.GetFullPath(SettingsService.StoreDir);
            // Appending the separator makes this a strict-child test: the store root itself, or a
            // sibling such as store2, does not match.
            return candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? candidate
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsUnder(string dir, string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // The dir argument must already be a full path; callers pass RecordTempRoot, the owned
            // folder or GetFullPath(StoreDir). Only path is normalised here, so ".." segments in
            // it are resolved before the comparison.
            return fullPath.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsUnderStore(string path)
    {
        try
        {
            return IsUnder(Path.GetFullPath(SettingsService.StoreDir), path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every mutation funnels through this. If the index could not be READ at startup, this is the
    /// single point that stops the wipe: it retries the read first, and if that still fails it
    /// refuses to write.
    /// </summary>
    private void Persist()
    {
        // Recovery runs before the flag check, so a lock released since startup lets this very
        // call write the merged history.
        TryRecoverUnreadableIndex();
        if (_indexUnreadable)
        {
            Log.Warn($"Persist suppressed: index.json could not be read this session, so writing " +
                     $"{_items.Count} in-memory item(s) would overwrite the saved history.", null);
            return;
        }

        try
        {
            var final = IndexPath;
            // The index is written to a side file first, so index.json is never opened for writing
            // directly.
            var tmp = final + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs))
            {
                writer.Write(JsonSerializer.Serialize(_items, JsonOptions));
                writer.Flush();
                // flushToDisk pushes the bytes past the OS cache before the swap, so the
                // replacement never points at data still held only in memory.
                fs.Flush(flushToDisk: true);
            }
            // On the same volume a crash either leaves the old index.json or the new one -
            // never a half-written file.
            if (File.Exists(final))
                File.Replace(tmp, final, null);
            else
                File.Move(tmp, final);
            Log.Info($"Persist wrote {_items.Count} items to {final}");
        }
        catch (Exception ex)
        {
            Log.Error("StorageService.Persist failed — clip history is NOT being saved", ex);
        }
    }

    private static string MakeTextPreview(string text)
    {
        // CRLF is replaced first so it becomes one space, not two. Example: "a\r\nb" gives "a b",
        // and text of 250 characters is cut to its first 200.
        var single = text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        return single.Length > 200 ? single[..200] : single;
    }

    /// <summary>
    /// Produces 64 uppercase hex characters. Hashes are compared with ordinal equality, so this
    /// casing must stay the same for all items.
    /// </summary>
    private static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Ok covers both a missing file and a successful parse. Corrupt means the file was moved
    /// aside. Unreadable means writes must stay suspended.
    /// </summary>
    private enum IndexOutcome { Ok, Corrupt, Unreadable }
}
