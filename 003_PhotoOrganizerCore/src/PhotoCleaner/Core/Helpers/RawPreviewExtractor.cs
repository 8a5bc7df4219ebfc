/*
 * Locates the largest embedded JPEG preview in a TIFF-structured camera RAW file and returns its
 * bytes, or null when none is found. The header's byte order and magic are checked first. IFDs are
 * then walked breadth-first from the first IFD, following both next-IFD links and SubIFD offsets,
 * and every JPEG-interchange blob and every strip is collected as a candidate. Candidates outside
 * the file or without a JPEG start marker are dropped, and the survivor with the highest rank,
 * then the most pixels, then the most bytes, is read and returned. Every read goes through ReadAt,
 * which clips at end of stream.
 */
using System.Buffers.Binary;

namespace PhotoCleaner.Core.Helpers;

/// <summary>Extracts JPEG previews from camera-RAW TIFF containers (D-Pivot-16).</summary>
/// <remarks>
/// D-17 (RAW-XREF): CR3's modern (SRAW/CRAW) previews are embedded as H.265 in the 'mdat' box, not as
/// a discrete JPEG inside the TIFF — so this path intentionally returns null for those files and the
/// caller falls back to WIC. Only the classic-CR2 / older-CR3 TIFF-structured previews ("biggest
/// useful JPEG") are handled here.
/// </remarks>
public static class RawPreviewExtractor
{
    private const ushort TiffMagic = 42;
    /// <summary>
    /// Traversal caps: at most 64 distinct IFD offsets are processed, IFDs with more than 512
    /// entries are skipped, tags with more than 4096 values read as absent, and a candidate over 64
    /// MiB is never returned.
    /// </summary>
    private const int MaxIfds = 64;
    private const int MaxEntriesPerIfd = 512;
    private const int MaxTagValues = 4096;
    private const long MaxJpegBytes = 64 * 1024 * 1024;

    private const ushort TagImageWidth = 256;
    private const ushort TagImageLength = 257;
    private const ushort TagCompression = 259;
    private const ushort TagStripOffsets = 273;
    private const ushort TagStripByteCounts = 279;
    private const ushort TagSubIfds = 330;
    private const ushort TagJpegInterchangeFormat = 513;
    private const ushort TagJpegInterchangeFormatLength = 514;

    /// <summary>
    /// One raw 12-byte directory entry; ValueOrOffset holds the values themselves when they fit in
    /// 4 bytes, otherwise the file offset where they start.
    /// </summary>
    private readonly record struct IfdEntry(ushort Tag, ushort Type, uint Count, uint ValueOrOffset);

    public static byte[]? TryExtractLargestJpeg(string path)
    {
        try
        {
            // FileShare.ReadWrite allows the read while another process still has the file open
            // for writing; any exception from opening or parsing makes this overload return null.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return TryExtractLargestJpeg(stream);
        }
        catch
        {
            return null;
        }
    }

    internal static byte[]? TryExtractLargestJpeg(Stream stream)
    {
        var header = ReadAt(stream, 0, 8);
        if (header.Length < 8)
        {
            return null;
        }

        // "II" marks little-endian and "MM" big-endian; every later multi-byte read passes this
        // flag.
        var isLe = header[0] == (byte)'I' && header[1] == (byte)'I';
        if (!isLe && !(header[0] == (byte)'M' && header[1] == (byte)'M'))
        {
            return null;
        }

        var magic = ReadU16(header, 2, isLe);
        if (magic != TiffMagic)
        {
            return null;
        }

        // rank 2 is a tag-513 JPEG blob, 1 is a strip of a JPEG-compressed IFD, 0 is any other
        // strip; pixels is the owning IFD's width times height, shared by all of its candidates.
        var candidates = new List<(long off, long len, long pixels, int rank)>();
        var visited = new HashSet<long>();
        var queue = new Queue<long>();

        var firstIfd = ReadU32(header, 4, isLe);
        if (firstIfd > 0)
        {
            queue.Enqueue(firstIfd);
        }

        // The visited set keeps an IFD that links back to an earlier one from looping, and the
        // MaxIfds cap bounds the total work.
        while (queue.Count > 0 && visited.Count < MaxIfds)
        {
            var ifdOffset = queue.Dequeue();
            if (!visited.Add(ifdOffset))
            {
                continue;
            }

            var entries = ReadIfdEntries(stream, ifdOffset, isLe, out var nextIfd);
            if (entries is null)
            {
                continue;
            }

            if (nextIfd > 0)
            {
                queue.Enqueue(nextIfd);
            }

            // SubIFDs first — they hold full-resolution thumbnails the primary IFD doesn't.
            foreach (var subOffset in ReadTagValues(stream, entries, TagSubIfds, isLe) ?? [])
            {
                if (subOffset > 0)
                {
                    queue.Enqueue(subOffset);
                }
            }

            var pixels = ImagePixels(stream, entries, isLe);

            // JPEG-in-TIFF blob (tag 513), the Format-7 thumbnail/preview path.
            var blobOff = ReadTagValues(stream, entries, TagJpegInterchangeFormat, isLe);
            var blobLen = ReadTagValues(stream, entries, TagJpegInterchangeFormatLength, isLe);
            if (blobOff?.Length > 0 && blobLen?.Length > 0)
            {
                // Only the first offset and the first length are used, even when a tag carries
                // several values.
                candidates.Add(((long)blobOff[0], (long)blobLen[0], pixels, 2));
            }

            // Strips as a fallback — strips of a JPEG-compressed IFD (7 or old 6) outrank other strips,
            // which still have to pass the JPEG magic check to count as a preview.
            var compression = ReadTagValues(stream, entries, TagCompression, isLe);
            var isJpegCompressed = compression?.Length > 0 && (compression[0] == 7 || compression[0] == 6);
            var stripOffsets = ReadTagValues(stream, entries, TagStripOffsets, isLe);
            var stripLens = ReadTagValues(stream, entries, TagStripByteCounts, isLe);
            if (stripOffsets is not null && stripLens is not null)
            {
                // Offset and byte-count arrays of different lengths are paired only up to the
                // shorter one.
                var n = Math.Min(stripOffsets.Length, stripLens.Length);
                for (var i = 0; i < n; i++)
                {
                    candidates.Add(((long)stripOffsets[i], (long)stripLens[i], pixels, isJpegCompressed ? 1 : 0));
                }
            }
        }

        var bestOff = 0L;
        var bestLen = 0L;
        long bestPixels = 0;
        var bestRank = -1;
        // bestRank starts at -1, so the first valid candidate always wins. Example: a rank-2 blob
        // from an IFD with no size tags (0 pixels) still beats a rank-1 strip from a 6000×4000
        // IFD.
        foreach (var (off, len, pixelCount, rank) in candidates)
        {
            // Drops lengths of 2 bytes or less, lengths over the cap, negative offsets, and ranges
            // running past the end of the stream.
            if (len <= 2 || len > MaxJpegBytes || off < 0 || off + len > stream.Length)
            {
                continue;
            }

            // Only data starting with 0xFF 0xD8, the JPEG start-of-image marker, counts as a
            // preview.
            var sig = ReadAt(stream, off, 2);
            if (sig.Length != 2 || sig[0] != 0xFF || sig[1] != 0xD8)
            {
                continue;
            }

            // Rank wins over pixels wins over byte length.
            if (rank > bestRank
                || (rank == bestRank && pixelCount > bestPixels)
                || (rank == bestRank && pixelCount == bestPixels && len > bestLen))
            {
                (bestOff, bestLen, bestPixels, bestRank) = (off, len, pixelCount, rank);
            }
        }

        if (bestLen <= 0)
        {
            return null;
        }

        // bestLen never exceeds MaxJpegBytes here, so casting it to int keeps its value.
        return ReadAt(stream, bestOff, (int)bestLen);
    }

    /// <summary>Total pixel count of the frame's source image, or 0 when it can't be determined.</summary>
    private static long ImagePixels(Stream stream, List<IfdEntry> entries, bool littleEndian)
    {
        var width = ReadTagValues(stream, entries, TagImageWidth, littleEndian);
        var height = ReadTagValues(stream, entries, TagImageLength, littleEndian);
        if (width is not { Length: > 0 } || height is not { Length: > 0 })
        {
            return 0;
        }

        // Width is widened to long before the multiply; for example 6000 × 4000 gives 24,000,000.
        return (long)width[0] * height[0];
    }

    private static List<IfdEntry>? ReadIfdEntries(Stream stream, long ifdOffset, bool littleEndian, out long nextIfd)
    {
        nextIfd = 0;
        var countBuf = ReadAt(stream, ifdOffset, 2);
        if (countBuf.Length < 2)
        {
            return null;
        }

        // A zero count or one over 512 rejects the whole IFD, which the caller then skips.
        var count = ReadU16(countBuf, 0, littleEndian);
        if (count == 0 || count > MaxEntriesPerIfd)
        {
            return null;
        }

        // Each entry is 12 bytes: tag (2), type (2), count (4) and value or offset (4).
        var entriesBuf = ReadAt(stream, ifdOffset + 2, count * 12);
        if (entriesBuf.Length < count * 12)
        {
            return null;
        }

        var entries = new List<IfdEntry>(count);
        for (var i = 0; i < count; i++)
        {
            var b = i * 12;
            entries.Add(new IfdEntry(
                ReadU16(entriesBuf, b, littleEndian),
                ReadU16(entriesBuf, b + 2, littleEndian),
                ReadU32(entriesBuf, b + 4, littleEndian),
                ReadU32(entriesBuf, b + 8, littleEndian)));
        }

        // The next-IFD offset follows the last entry; if it can't be fully read, nextIfd stays 0
        // and that chain ends.
        var nextBuf = ReadAt(stream, ifdOffset + 2 + (count * 12), 4);
        if (nextBuf.Length == 4)
        {
            var next = ReadU32(nextBuf, 0, littleEndian);
            if (next > 0)
            {
                nextIfd = next;
            }
        }

        return entries;
    }

    private static uint[]? ReadTagValues(Stream stream, List<IfdEntry> entries, ushort tag, bool littleEndian)
    {
        // Only the first entry with the tag is used. A missing tag, an unsupported type or a short
        // read all return an empty array, which callers treat as absent.
        var index = entries.FindIndex(e => e.Tag == tag);
        if (index < 0)
        {
            return [];
        }

        var entry = entries[index];
        // Only SHORT and LONG values are decoded; any other type reads as absent.
        var elemSize = entry.Type switch
        {
            3 => 2, // SHORT
            4 => 4, // LONG
            _ => 0,
        };
        if (elemSize == 0 || entry.Count == 0 || entry.Count > MaxTagValues)
        {
            return [];
        }

        var total = elemSize * (int)entry.Count;
        byte[] raw;
        // Inline values are rebuilt by writing ValueOrOffset back in file byte order. Example: a
        // little-endian pair of SHORTs 16 and 32 is stored as 10 00 20 00, read as 0x00200010,
        // written back to the same bytes and split into 16 and 32.
        if (total <= 4)
        {
            raw = new byte[4];
            WriteU32(raw, 0, entry.ValueOrOffset, littleEndian);
        }
        else
        {
            raw = ReadAt(stream, entry.ValueOrOffset, total);
            if (raw.Length < total)
            {
                return [];
            }
        }

        var values = new uint[(int)entry.Count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = elemSize == 2 ? ReadU16(raw, i * 2, littleEndian) : ReadU32(raw, i * 4, littleEndian);
        }

        return values;
    }

    private static byte[] ReadAt(Stream stream, long offset, int count)
    {
        // Out-of-range offsets and non-positive counts yield an empty array; near the end the read
        // is clipped, so with a 100-byte stream, offset 90 and count 20 return 10 bytes.
        if (offset < 0 || offset >= stream.Length || count <= 0)
        {
            return [];
        }

        var wanted = (int)Math.Min(count, stream.Length - offset);
        var buf = new byte[wanted];
        // The shared stream position is moved on every call, so callers never rely on where it was
        // left.
        stream.Position = offset;
        var total = 0;
        while (total < wanted)
        {
            var read = stream.Read(buf, total, wanted - total);
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        return total == wanted ? buf : buf[..total];
    }

    /// <summary>
    /// Both helpers assemble the value from individual bytes in the file's byte order, independent
    /// of the host's endianness.
    /// </summary>
    private static ushort ReadU16(byte[] buf, int offset, bool littleEndian) =>
        littleEndian ? (ushort)(buf[offset] | (buf[offset + 1] << 8)) : (ushort)((buf[offset] << 8) | buf[offset + 1]);

    private static uint ReadU32(byte[] buf, int offset, bool littleEndian) =>
        littleEndian
            ? (uint)(buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24))
            : (uint)((buf[offset] << 24) | (buf[offset + 1] << 16) | (buf[offset + 2] << 8) | buf[offset + 3]);

    /// <summary>
    /// Inverse of ReadU32, used to turn an inline value back into the bytes it was stored as.
    /// </summary>
    private static void WriteU32(byte[] buf, int offset, uint value, bool littleEndian)
    {
        if (littleEndian)
        {
            buf[offset] = (byte)value;
            buf[offset + 1] = (byte)(value >> 8);
            buf[offset + 2] = (byte)(value >> 16);
            buf[offset + 3] = (byte)(value >> 24);
        }
        else
        {
            buf[offset] = (byte)(value >> 24);
            buf[offset + 1] = (byte)(value >> 16);
            buf[offset + 2] = (byte)(value >> 8);
            buf[offset + 3] = (byte)value;
        }
    }
}
