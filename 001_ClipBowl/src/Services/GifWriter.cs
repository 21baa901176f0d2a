/*
 * Writes an animated GIF from a list of frames, since WPF's GifBitmapEncoder writes neither frame
 * delays nor a loop. Each frame is read as Bgra32 and given its own palette of up to 256 colours:
 * the exact colours when it has that few, otherwise a median cut over a 15-bit colour histogram.
 * Pixels under half alpha become the transparent index. The indices are LZW-compressed with
 * variable-width codes into 255-byte sub-blocks. Every frame is written as an image of its own,
 * shown for the one delay; a frame object given again keeps the palette and indices it got the
 * time before.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClipBowl.Services;

/// <summary>The app's own animated-GIF encoder.</summary>
public static class GifWriter
{
    /// <summary>
    /// Writes <paramref name="frames"/> to <paramref name="path"/> as a GIF89a, each frame shown
    /// for <paramref name="delayCs"/> centiseconds; with <paramref name="loop"/> it repeats
    /// forever (the NETSCAPE2.0 block), else it plays once. Frames may be of any pixel format,
    /// frozen if made on another thread; any thread. False when nothing usable was written (the
    /// caller deletes the file); never throws.
    /// </summary>
    public static bool TryWrite(IReadOnlyList<BitmapSource> frames, int delayCs, string path, bool loop)
    {
        try
        {
            if (frames.Count == 0)
                return false;
            int screenW = 0, screenH = 0;
            foreach (var frame in frames)
            {
                screenW = Math.Max(screenW, frame.PixelWidth);
                screenH = Math.Max(screenH, frame.PixelHeight);
            }
            if (screenW <= 0 || screenH <= 0 || screenW > ushort.MaxValue || screenH > ushort.MaxValue)
                return false;

            using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using var output = new BufferedStream(file, 1 << 16);
            WriteHeader(output, screenW, screenH, loop);
            var quantizer = new Quantizer();
            byte[] pixels = Array.Empty<byte>(), indices = Array.Empty<byte>();
            int delay = Math.Clamp(delayCs, 0, ushort.MaxValue);
            BitmapSource? previous = null;
            int colours = 0;
            bool transparent = false;
            foreach (var frame in frames)
            {
                int w = frame.PixelWidth, h = frame.PixelHeight;
                // A still screen hands the same frame object again: its indices are still in place.
                if (!ReferenceEquals(frame, previous))
                {
                    if (pixels.Length < w * h * 4)
                    {
                        pixels = new byte[w * h * 4];
                        indices = new byte[w * h];
                    }
                    // Premultiplied and other formats become straight Bgra32, as the palette wants.
                    BitmapSource bgra = frame.Format == PixelFormats.Bgra32
                        ? frame
                        : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                    bgra.CopyPixels(new System.Windows.Int32Rect(0, 0, w, h), pixels, w * 4, 0);
                    colours = quantizer.Quantize(pixels, w * h, indices, out transparent);
                    previous = frame;
                }
                WriteImage(output, w, h, delay, quantizer.Palette, colours, transparent, indices);
            }
            output.WriteByte(0x3B); // trailer
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"GifWriter: writing '{path}' failed", ex);
            return false;
        }
    }

    /// <summary>Signature, logical screen (no global colour table) and, to loop, the NETSCAPE2.0 block.</summary>
    private static void WriteHeader(Stream s, int width, int height, bool loop)
    {
        s.Write("GIF89a"u8);
        WriteUInt16(s, width);
        WriteUInt16(s, height);
        s.WriteByte(0); // no global colour table
        s.WriteByte(0); // background index
        s.WriteByte(0); // no aspect ratio
        if (loop)
        {
            s.WriteByte(0x21);
            s.WriteByte(0xFF);
            s.WriteByte(11);
            s.Write("NETSCAPE2.0"u8);
            s.WriteByte(3);
            s.WriteByte(1);
            WriteUInt16(s, 0); // 0 = repeat forever
            s.WriteByte(0);
        }
    }

    /// <summary>
    /// One frame at the origin: graphic control extension, image descriptor with a local colour
    /// table, then the LZW data.
    /// </summary>
    private static void WriteImage(Stream s, int w, int h, int delayCs, byte[] palette, int colours,
        bool transparent, byte[] indices)
    {
        // The local colour table holds 2^bits entries, at least 2.
        int bits = 1;
        while ((1 << bits) < colours)
            bits++;

        s.WriteByte(0x21);
        s.WriteByte(0xF9);
        s.WriteByte(4);
        // Disposal 2 (restore to background) clears each frame before the next, so a transparent
        // pixel shows through to nothing rather than to the frame before; every frame covers the
        // whole image, so opaque frames look the same either way.
        s.WriteByte((byte)((2 << 2) | (transparent ? 1 : 0)));
        WriteUInt16(s, delayCs);
        s.WriteByte(0); // the transparent colour is index 0
        s.WriteByte(0);

        s.WriteByte(0x2C);
        WriteUInt16(s, 0);
        WriteUInt16(s, 0);
        WriteUInt16(s, w);
        WriteUInt16(s, h);
        s.WriteByte((byte)(0x80 | (bits - 1))); // local colour table, not interlaced
        s.Write(palette, 0, 3 * colours);
        for (int i = colours; i < (1 << bits); i++)
        {
            s.WriteByte(0);
            s.WriteByte(0);
            s.WriteByte(0);
        }

        WriteLzw(s, indices, w * h, Math.Max(2, bits));
    }

    /// <summary>
    /// GIF's LZW: a clear code first, codes growing from minCodeSize + 1 bits up to 12, and a
    /// clear code whenever the 4096-entry table fills. Strings are found through an
    /// open-addressed hash of (prefix code, next index).
    /// </summary>
    private static void WriteLzw(Stream s, byte[] indices, int count, int minCodeSize)
    {
        const int TableSize = 5003; // prime, above the 4096 codes
        const int MaxCodes = 4096;
        s.WriteByte((byte)minCodeSize);
        var bits = new CodeWriter(s);

        int clear = 1 << minCodeSize;
        int codeSize = minCodeSize + 1;
        int next = clear + 2;
        var keys = new int[TableSize];
        var codes = new int[TableSize];
        Array.Fill(keys, -1);

        bits.Write(clear, codeSize);
        int prefix = indices[0];
        for (int i = 1; i < count; i++)
        {
            int c = indices[i];
            int key = (c << 12) | prefix;
            int slot = (c << 4) ^ prefix;
            int step = slot == 0 ? 1 : TableSize - slot;
            while (keys[slot] >= 0 && keys[slot] != key)
            {
                slot -= step;
                if (slot < 0)
                    slot += TableSize;
            }
            if (keys[slot] == key)
            {
                prefix = codes[slot]; // the string goes on
                continue;
            }

            bits.Write(prefix, codeSize);
            prefix = c;
            if (next < MaxCodes)
            {
                keys[slot] = key;
                codes[slot] = next++;
                // The decoder widens its codes once its table reaches 2^codeSize, one code behind
                // the encoder, so the width grows when next passes that mark.
                if (next > (1 << codeSize) && codeSize < 12)
                    codeSize++;
            }
            else
            {
                bits.Write(clear, codeSize);
                Array.Fill(keys, -1);
                codeSize = minCodeSize + 1;
                next = clear + 2;
            }
        }
        bits.Write(prefix, codeSize);
        bits.Write(clear + 1, codeSize); // end of information
        bits.Finish();
    }

    private static void WriteUInt16(Stream s, int value)
    {
        s.WriteByte((byte)value);
        s.WriteByte((byte)(value >> 8));
    }

    /// <summary>Packs codes least significant bit first into data sub-blocks of up to 255 bytes.</summary>
    private sealed class CodeWriter
    {
        private readonly Stream _stream;
        private readonly byte[] _block = new byte[255];
        private int _blockLength;
        private int _bitBuffer, _bitCount;

        public CodeWriter(Stream stream) => _stream = stream;

        public void Write(int code, int size)
        {
            _bitBuffer |= code << _bitCount;
            _bitCount += size;
            while (_bitCount >= 8)
            {
                AddByte((byte)_bitBuffer);
                _bitBuffer >>= 8;
                _bitCount -= 8;
            }
        }

        /// <summary>Writes the last partial byte, the last block and the block terminator.</summary>
        public void Finish()
        {
            if (_bitCount > 0)
                AddByte((byte)_bitBuffer);
            _bitBuffer = _bitCount = 0;
            FlushBlock();
            _stream.WriteByte(0);
        }

        private void AddByte(byte value)
        {
            _block[_blockLength++] = value;
            if (_blockLength == _block.Length)
                FlushBlock();
        }

        private void FlushBlock()
        {
            if (_blockLength == 0)
                return;
            _stream.WriteByte((byte)_blockLength);
            _stream.Write(_block, 0, _blockLength);
            _blockLength = 0;
        }
    }

    /// <summary>
    /// One frame's palette and indices. Index 0 is the transparent colour when the frame has
    /// pixels under half alpha. Its buffers are reused from frame to frame.
    /// </summary>
    private sealed class Quantizer
    {
        private const int Bins = 1 << 15; // 5 bits a channel
        private readonly int[] _binCount = new int[Bins];
        private readonly long[] _binSum = new long[Bins * 3];
        private readonly int[] _used = new int[Bins];
        private readonly byte[] _binIndex = new byte[Bins];
        private readonly Dictionary<int, int> _exact = new();

        /// <summary>RGB triples; entry 0 is black when it stands for transparency.</summary>
        public byte[] Palette { get; } = new byte[256 * 3];

        /// <summary>Fills <paramref name="indices"/> for <paramref name="count"/> Bgra32 pixels and
        /// the palette; returns how many palette entries are used.</summary>
        public int Quantize(byte[] bgra, int count, byte[] indices, out bool transparent)
        {
            transparent = false;
            for (int o = 3; o < count * 4; o += 4)
            {
                if (bgra[o] < 128)
                {
                    transparent = true;
                    break;
                }
            }
            int first = transparent ? 1 : 0;
            Palette[0] = Palette[1] = Palette[2] = 0;
            return TryExact(bgra, count, indices, first, out int colours)
                ? colours
                : MedianCut(bgra, count, indices, first);
        }

        /// <summary>The frame's own colours, when there are no more than the palette holds.</summary>
        private bool TryExact(byte[] bgra, int count, byte[] indices, int first, out int colours)
        {
            _exact.Clear();
            int limit = 256 - first;
            int lastKey = -1, lastIndex = 0;
            for (int p = 0; p < count; p++)
            {
                int o = p * 4;
                if (bgra[o + 3] < 128)
                {
                    indices[p] = 0;
                    continue;
                }
                int key = bgra[o] | (bgra[o + 1] << 8) | (bgra[o + 2] << 16);
                // Screens run in long spans of one colour, so the last lookup is kept.
                if (key != lastKey)
                {
                    if (!_exact.TryGetValue(key, out lastIndex))
                    {
                        if (_exact.Count == limit)
                        {
                            colours = 0;
                            return false;
                        }
                        lastIndex = first + _exact.Count;
                        _exact.Add(key, lastIndex);
                        Palette[lastIndex * 3] = bgra[o + 2];
                        Palette[lastIndex * 3 + 1] = bgra[o + 1];
                        Palette[lastIndex * 3 + 2] = bgra[o];
                    }
                    lastKey = key;
                }
                indices[p] = (byte)lastIndex;
            }
            colours = Math.Max(1, first + _exact.Count);
            return true;
        }

        /// <summary>
        /// Median cut: the colours' 15-bit bins start in one box; the box with the widest channel
        /// range, weighted by the square root of its pixel count, is split at its pixel median
        /// along that channel until the palette is full or no box can split. Each box's entry is
        /// the mean of its real colours.
        /// </summary>
        private int MedianCut(byte[] bgra, int count, byte[] indices, int first)
        {
            Array.Clear(_binCount);
            Array.Clear(_binSum);
            int used = 0;
            for (int p = 0; p < count; p++)
            {
                int o = p * 4;
                if (bgra[o + 3] < 128)
                    continue;
                int bin = Bin(bgra, o);
                if (_binCount[bin]++ == 0)
                    _used[used++] = bin;
                _binSum[bin * 3] += bgra[o + 2];
                _binSum[bin * 3 + 1] += bgra[o + 1];
                _binSum[bin * 3 + 2] += bgra[o];
            }

            var boxes = new List<Box> { MakeBox(0, used) };
            while (boxes.Count < 256 - first)
            {
                int pick = -1;
                for (int k = 0; k < boxes.Count; k++)
                    if (boxes[k].Score > 0 && (pick < 0 || boxes[k].Score > boxes[pick].Score))
                        pick = k;
                if (pick < 0)
                    break;
                var box = boxes[pick];
                int axis = box.Axis;
                var span = _used.AsSpan(box.Start, box.Length);
                span.Sort((x, y) => Channel(x, axis) - Channel(y, axis));
                // The split falls where the running pixel count reaches half, leaving at least
                // one bin on each side.
                long running = 0;
                int split = 1;
                for (int k = 0; k < span.Length - 1; k++)
                {
                    running += _binCount[span[k]];
                    split = k + 1;
                    if (running * 2 >= box.Pixels)
                        break;
                }
                boxes[pick] = MakeBox(box.Start, split);
                boxes.Add(MakeBox(box.Start + split, box.Length - split));
            }

            for (int k = 0; k < boxes.Count; k++)
            {
                long r = 0, g = 0, b = 0, n = 0;
                var box = boxes[k];
                for (int j = box.Start; j < box.Start + box.Length; j++)
                {
                    int bin = _used[j];
                    r += _binSum[bin * 3];
                    g += _binSum[bin * 3 + 1];
                    b += _binSum[bin * 3 + 2];
                    n += _binCount[bin];
                    _binIndex[bin] = (byte)(first + k);
                }
                if (n == 0)
                    continue; // only the empty box of an all-transparent frame
                int entry = (first + k) * 3;
                Palette[entry] = (byte)(r / n);
                Palette[entry + 1] = (byte)(g / n);
                Palette[entry + 2] = (byte)(b / n);
            }

            for (int p = 0; p < count; p++)
            {
                int o = p * 4;
                indices[p] = bgra[o + 3] < 128 ? (byte)0 : _binIndex[Bin(bgra, o)];
            }
            return first + boxes.Count;
        }

        private readonly record struct Box(int Start, int Length, long Pixels, int Axis, double Score);

        /// <summary>A box over _used[start, start + length) with its widest channel and its split score.</summary>
        private Box MakeBox(int start, int length)
        {
            Span<int> min = stackalloc int[] { 31, 31, 31 };
            Span<int> max = stackalloc int[] { 0, 0, 0 };
            long pixels = 0;
            for (int j = start; j < start + length; j++)
            {
                int bin = _used[j];
                pixels += _binCount[bin];
                for (int axis = 0; axis < 3; axis++)
                {
                    int v = Channel(bin, axis);
                    min[axis] = Math.Min(min[axis], v);
                    max[axis] = Math.Max(max[axis], v);
                }
            }
            int widest = 0;
            for (int axis = 1; axis < 3; axis++)
                if (max[axis] - min[axis] > max[widest] - min[widest])
                    widest = axis;
            int range = max[widest] - min[widest];
            // One bin (or one colour plane) can't split: score 0.
            double score = length < 2 || range <= 0 ? 0 : range * Math.Sqrt(pixels);
            return new Box(start, length, pixels, widest, score);
        }

        /// <summary>The 15-bit bin of the pixel at byte offset <paramref name="o"/>: rrrrrgggggbbbbb.</summary>
        private static int Bin(byte[] bgra, int o) =>
            ((bgra[o + 2] >> 3) << 10) | ((bgra[o + 1] >> 3) << 5) | (bgra[o] >> 3);

        /// <summary>Channel 0 (red), 1 (green) or 2 (blue) of a bin, 0 to 31.</summary>
        private static int Channel(int bin, int axis) => (bin >> (10 - 5 * axis)) & 31;
    }
}
