/*
 * Decodes a GIF file into preview frames for the dock tiles and the GIF editor. WPF's decoder
 * gives each frame's raw sub-image; the logical screen size is read from the file's own header,
 * and each frame's offset, delay and disposal from its metadata. The frames are composed on a
 * logical-screen canvas in order (disposal 2 clears a frame's area afterwards, 3 restores what
 * was there before it), and when the file has more frames than asked for, only evenly spaced ones
 * are kept, each shown for the delays of the source frames it stands for. Kept frames are scaled
 * to the height asked for and frozen.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClipBowl.Services;

/// <summary>GIF detection and decoding for animated previews.</summary>
public static class GifPreview
{
    /// <summary>A logical screen larger than this many pixels is not decoded for a preview.</summary>
    private const long MaxCanvasPixels = 16L * 1000 * 1000;
    /// <summary>What browsers show a frame with a delay under 2 cs for.</summary>
    private const int DefaultDelayMs = 100;

    /// <summary>A decoded preview: composed frames, one size, with their timing.</summary>
    public sealed class GifFrames
    {
        internal GifFrames(IReadOnlyList<BitmapSource> frames, IReadOnlyList<int> delaysMs, IReadOnlyList<int> sourceIndices)
        {
            Frames = frames;
            DelaysMs = delaysMs;
            SourceIndices = sourceIndices;
        }

        /// <summary>Whole logical-screen images, scaled uniformly, all one size, frozen.</summary>
        public IReadOnlyList<BitmapSource> Frames { get; }

        /// <summary>How long each preview frame shows, in milliseconds; index-aligned with Frames.</summary>
        public IReadOnlyList<int> DelaysMs { get; }

        /// <summary>
        /// The 0-based source frame each preview frame shows, rising from 0: preview frame k stands
        /// for source frames [SourceIndices[k], SourceIndices[k + 1]), the last one to the end.
        /// </summary>
        public IReadOnlyList<int> SourceIndices { get; }
    }

    /// <summary>True for a path that names a .gif file; reads nothing from disk.</summary>
    public static bool IsGif(string path) =>
        !string.IsNullOrEmpty(path) && path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decodes <paramref name="path"/> into at most <paramref name="maxFrames"/> composed frames no
    /// taller than <paramref name="height"/> pixels. Null when the file can't be decoded.
    /// </summary>
    public static GifFrames? Load(string path, int height, int maxFrames)
    {
        try
        {
            if (height < 1 || maxFrames < 1)
                return null;
            var bytes = File.ReadAllBytes(path);
            using var stream = new MemoryStream(bytes, writable: false);
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
            int count = decoder.Frames.Count;
            if (count == 0)
                return null;

            // Frame metadata: offset, delay, disposal.
            var meta = new (int Left, int Top, int DelayMs, int Disposal)[count];
            for (int i = 0; i < count; i++)
            {
                var md = decoder.Frames[i].Metadata as BitmapMetadata;
                int delayCs = ReadQuery(md, "/grctlext/Delay");
                meta[i] = (ReadQuery(md, "/imgdesc/Left"), ReadQuery(md, "/imgdesc/Top"),
                    delayCs < 2 ? DefaultDelayMs : delayCs * 10, ReadQuery(md, "/grctlext/Disposal"));
            }

            // The logical screen from the header (bytes 6-9, after the signature), else the first frame.
            int cw = 0, ch = 0;
            if (bytes.Length >= 10 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F')
            {
                cw = bytes[6] | (bytes[7] << 8);
                ch = bytes[8] | (bytes[9] << 8);
            }
            if (cw <= 0 || ch <= 0)
            {
                cw = decoder.Frames[0].PixelWidth;
                ch = decoder.Frames[0].PixelHeight;
            }
            if ((long)cw * ch > MaxCanvasPixels)
            {
                Log.Warn($"GifPreview: '{path}' is {cw}x{ch}, too large to preview.");
                return null;
            }

            // Evenly spaced source frames when there are more than maxFrames: k * count / kept.
            int kept = Math.Min(count, maxFrames);
            var sourceIndices = new int[kept];
            for (int k = 0; k < kept; k++)
                sourceIndices[k] = (int)((long)k * count / kept);
            var delays = new int[kept];
            for (int k = 0; k < kept; k++)
            {
                int end = k + 1 < kept ? sourceIndices[k + 1] : count;
                for (int i = sourceIndices[k]; i < end; i++)
                    delays[k] += meta[i].DelayMs;
            }

            // Scaled uniformly to the height ceiling; never enlarged.
            int th = Math.Min(ch, height);
            int tw = Math.Max(1, (int)Math.Round((double)cw * th / ch));
            var frames = new BitmapSource[kept];
            int stride = cw * 4;
            var canvas = new byte[stride * ch];
            byte[]? saved = null;
            byte[] patch = Array.Empty<byte>();
            int next = 0;
            // Only frames up to the last kept one need composing.
            for (int i = 0; i <= sourceIndices[kept - 1]; i++)
            {
                var (left, top, _, disposal) = meta[i];
                if (disposal == 3)
                {
                    saved ??= new byte[canvas.Length];
                    Buffer.BlockCopy(canvas, 0, saved, 0, canvas.Length);
                }

                BitmapSource frame = decoder.Frames[i];
                if (frame.Format != PixelFormats.Pbgra32)
                    frame = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
                int fw = frame.PixelWidth, fh = frame.PixelHeight;
                if (patch.Length < fw * fh * 4)
                    patch = new byte[fw * fh * 4];
                frame.CopyPixels(new Int32Rect(0, 0, fw, fh), patch, fw * 4, 0);
                DrawFrame(canvas, cw, ch, patch, fw, fh, left, top);

                if (next < kept && sourceIndices[next] == i)
                    frames[next++] = Snapshot(canvas, cw, ch, tw, th);

                if (disposal == 2)
                    ClearArea(canvas, cw, ch, left, top, fw, fh);
                else if (disposal == 3)
                    Buffer.BlockCopy(saved!, 0, canvas, 0, canvas.Length);
            }
            return new GifFrames(frames, delays, sourceIndices);
        }
        catch (Exception ex)
        {
            Log.Warn($"GifPreview: '{path}' could not be decoded: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Lays a frame's pixels onto the canvas at its offset, clipped to the canvas. GIF pixels are
    /// either transparent, which leave the canvas as it is, or opaque.
    /// </summary>
    private static void DrawFrame(byte[] canvas, int cw, int ch, byte[] frame, int fw, int fh, int left, int top)
    {
        // Whole pixels at a time: in Pbgra32 the alpha is a pixel's top byte.
        var src = MemoryMarshal.Cast<byte, uint>(frame.AsSpan());
        var dst = MemoryMarshal.Cast<byte, uint>(canvas.AsSpan());
        int x0 = Math.Max(0, left), x1 = Math.Min(cw, left + fw);
        for (int y = Math.Max(0, top); y < Math.Min(ch, top + fh); y++)
        {
            int from = (y - top) * fw - left, to = y * cw;
            for (int x = x0; x < x1; x++)
            {
                uint pixel = src[from + x];
                if (pixel >> 24 != 0)
                    dst[to + x] = pixel;
            }
        }
    }

    /// <summary>Disposal 2: the frame's area, clipped to the canvas, goes back to transparent.</summary>
    private static void ClearArea(byte[] canvas, int cw, int ch, int left, int top, int fw, int fh)
    {
        int x0 = Math.Max(0, left), x1 = Math.Min(cw, left + fw);
        if (x1 <= x0)
            return;
        for (int y = Math.Max(0, top); y < Math.Min(ch, top + fh); y++)
            Array.Clear(canvas, (y * cw + x0) * 4, (x1 - x0) * 4);
    }

    /// <summary>The canvas as it stands, scaled to tw x th, as a frozen bitmap of its own.</summary>
    private static BitmapSource Snapshot(byte[] canvas, int cw, int ch, int tw, int th)
    {
        BitmapSource full = BitmapSource.Create(cw, ch, 96, 96, PixelFormats.Pbgra32, null, canvas, cw * 4);
        if (tw == cw && th == ch)
        {
            full.Freeze();
            return full;
        }
        // The scaled pixels are copied out, so the frame doesn't keep the full-size canvas alive.
        var scaled = new TransformedBitmap(full, new ScaleTransform((double)tw / cw, (double)th / ch));
        int sw = scaled.PixelWidth, sh = scaled.PixelHeight;
        var pixels = new byte[sw * sh * 4];
        scaled.CopyPixels(pixels, sw * 4, 0);
        var frame = BitmapSource.Create(sw, sh, 96, 96, PixelFormats.Pbgra32, null, pixels, sw * 4);
        frame.Freeze();
        return frame;
    }

    /// <summary>An integer metadata value, or 0 when it is missing or unreadable.</summary>
    private static int ReadQuery(BitmapMetadata? md, string query)
    {
        try
        {
            return md?.GetQuery(query) is { } value ? Convert.ToInt32(value) : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
