/*
 * Gives back the memory that image decodes leave behind. Decoded GIF frames and the decoders' own
 * buffers are large objects, which a normal collection neither compacts nor returns to the system
 * soon; and WPF bitmaps hold native memory that is freed only when their finalizers run.
 */
using System.Runtime;

namespace ClipBowl.Services;

/// <summary>Frees what image decodes left behind.</summary>
public static class ImageMemory
{
    /// <summary>
    /// A full blocking collection that compacts the large-object heap, with the finalizers run in
    /// between, so dropped bitmaps release their native buffers too. Meant for a worker thread
    /// after a batch of decodes; safe to run twice at once; never throws.
    /// </summary>
    public static void TrimDecodeGarbage()
    {
        try
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            // What the finalizers let go of is collected now rather than at some later point.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        }
        catch (Exception ex)
        {
            Log.Warn("ImageMemory.TrimDecodeGarbage failed", ex);
        }
    }
}
