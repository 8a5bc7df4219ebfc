/*
 * Maintains files of fixed-size binary records behind a 32-byte header that stores a file type,
 * created and modified Unix-millisecond timestamps and an entry count. AppendEntryAsync and
 * WriteAllEntriesAsync lay down the header through WriteHeaderAsync, add the records, then seek
 * back to patch the modified time at offset 16 and the count at offset 24. ReadHeader and
 * ReadEntries both go through TryParseHeader, which leaves the stream at offset 32 so records can
 * be read straight after it. ReadHeader turns a missing or unreadable file into null, and
 * ReadEntries yields nothing for a missing file or a bad header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PhotoOrganizer.Core.Pcdt;

/// <summary>
/// Sidecar file service for fixed-size binary-entry parts. Header is exactly 32 bytes:
/// [00-03] Magic "PCDT", [04-05] Version=1, [06-07] FileType, [08-15] CreatedAt,
/// [16-23] ModifiedAt, [24-27] EntryCount, [28-31] Reserved.
/// </summary>
public sealed class PcdtFileService : IPcdtFileService
{
    private readonly ILogger<PcdtFileService> _logger;

    public PcdtFileService(ILogger<PcdtFileService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns null without logging when the file is absent, logs and returns null for any other
    /// exception, and otherwise returns whatever TryParseHeader produced, which may itself be null.
    /// </summary>
    public PcdtHeader? ReadHeader(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            return TryParseHeader(stream);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read PCDT header from {Path}", filePath);
            return null;
        }
    }

    public async Task AppendEntryAsync(string filePath, byte[] entry, ushort fileType)
    {
        // Checked before the stream is opened, because OpenOrCreate creates the file and a later
        // check could not tell a new file from an existing one.
        var isNewFile = !File.Exists(filePath);

        await using var stream = new FileStream(
            filePath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 4096,
            useAsync: true);

        if (isNewFile)
        {
            await WriteHeaderAsync(stream, fileType);
        }

        // A freshly written header leaves the position at 32, but an existing file opens at 0, so
        // seeking to the end keeps the record from overwriting the header.
        stream.Seek(0, SeekOrigin.End);
        await stream.WriteAsync(entry);

        // The count is recomputed from the file length rather than incremented, so every record
        // must have this entry's size: a 32-byte header plus three 40-byte records gives (152 -
        // 32) / 40 = 3.
        await UpdateHeaderTimestampAndCountAsync(stream, entry.Length);
    }

    public async Task WriteAllEntriesAsync(string filePath, IEnumerable<byte[]> entries, ushort fileType)
    {
        await using var stream = new FileStream(
            filePath,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            useAsync: true);

        // Truncating first drops old records when the new set is shorter; the header then goes in
        // with a zero count and a fresh CreatedAt.
        stream.SetLength(0);
        await WriteHeaderAsync(stream, fileType);

        var count = 0;
        var entrySize = 0;
        foreach (var entry in entries)
        {
            await stream.WriteAsync(entry);
            entrySize = entry.Length;
            count++;
        }

        // The modified time and count are patched only after every record is written, so a
        // five-entry rewrite ends with 5 at offset 24.
        stream.Seek(16, SeekOrigin.Begin);
        await stream.WriteAsync(BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        stream.Seek(24, SeekOrigin.Begin);
        await stream.WriteAsync(BitConverter.GetBytes((uint)count));
    }

    /// <summary>
    /// Runs lazily as an iterator: the existence check, file open and header check happen on the
    /// first MoveNext, and the file stays open until enumeration ends or the enumerator is
    /// disposed. The header's EntryCount is not consulted; records are read until the data runs
    /// out.
    /// </summary>
    public IEnumerable<byte[]> ReadEntries(string filePath, int entrySize)
    {
        if (!File.Exists(filePath))
        {
            yield break;
        }

        using var stream = File.OpenRead(filePath);

        if (TryParseHeader(stream) is null)
        {
            _logger.LogWarning("Invalid or missing PCDT header in {Path}", filePath);
            yield break;
        }

        // One buffer is reused for every read, so each record is yielded as its own array and
        // earlier results are not overwritten by later reads.
        var buffer = new byte[entrySize];
        while (true)
        {
            var read = stream.Read(buffer);
            if (read == entrySize)
            {
                yield return buffer.ToArray();
                continue;
            }

            // A trailing partial record is logged and dropped, while reaching the exact end gives
            // read == 0 and stops quietly; 32 + 100 bytes with entrySize 40 yields two records and
            // warns about 20/40 bytes.
            if (read > 0 && read < entrySize)
            {
                _logger.LogWarning(
                    "Truncated entry ({Read}/{Expected} bytes) in {Path}",
                    read, entrySize, filePath);
            }
            break;
        }
    }

    /// <summary>
    /// Reads from the stream's current position, so the stream must be at offset 0; on success it
    /// is left at 32, the first record. Version is returned as stored, not checked.
    /// </summary>
    private static PcdtHeader? TryParseHeader(Stream stream)
    {
        // A file shorter than the header counts as having none, which also keeps the ReadExactly
        // calls below within the stream.
        if (stream.Length < 32)
        {
            return null;
        }

        var magic = new byte[4];
        stream.ReadExactly(magic);
        if (!magic.AsSpan().SequenceEqual(PcdtConstants.Magic))
        {
            return null;
        }

        var rest = new byte[28];
        stream.ReadExactly(rest);

        // Offsets into rest are header offsets minus 4: 0 is Version, 2 FileType, 4 CreatedAt, 12
        // ModifiedAt and 20 EntryCount.
        var createdAt = BitConverter.ToInt64(rest, 4);
        var modifiedAt = BitConverter.ToInt64(rest, 12);

        // FromUnixTimeMilliseconds throws for out-of-range values (corrupt header), which
        // would bypass the null return the callers rely on to recreate the file.
        if (TryFromUnixTimeMilliseconds(createdAt) is not { } created
            || TryFromUnixTimeMilliseconds(modifiedAt) is not { } modified)
        {
            return null;
        }

        return new PcdtHeader(
            Version: BitConverter.ToUInt16(rest, 0),
            FileType: BitConverter.ToUInt16(rest, 2),
            CreatedAt: created,
            ModifiedAt: modified,
            EntryCount: BitConverter.ToUInt32(rest, 20));
    }

    /// <summary>
    /// Expects the stream at offset 0 and stores the same now value as both CreatedAt and
    /// ModifiedAt.
    /// </summary>
    private static async Task WriteHeaderAsync(FileStream stream, ushort fileType)
    {
        var header = new byte[32];
        PcdtConstants.Magic.CopyTo(header, 0);
        BitConverter.TryWriteBytes(header.AsSpan(4), (ushort)1);
        BitConverter.TryWriteBytes(header.AsSpan(6), fileType);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        BitConverter.TryWriteBytes(header.AsSpan(8), now);
        BitConverter.TryWriteBytes(header.AsSpan(16), now);
        // EntryCount and reserved stay zeroed.

        await stream.WriteAsync(header);
    }

    private static async Task UpdateHeaderTimestampAndCountAsync(FileStream stream, int entrySize)
    {
        // Uses the length after the append, so the record just written is included in the count.
        var entryCount = (uint)((stream.Length - 32) / entrySize);

        stream.Seek(16, SeekOrigin.Begin);
        await stream.WriteAsync(BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        stream.Seek(24, SeekOrigin.Begin);
        await stream.WriteAsync(BitConverter.GetBytes(entryCount));
    }

    private static DateTimeOffset? TryFromUnixTimeMilliseconds(long milliseconds)
    {
        // DateTimeOffset's representable range; Unix milliseconds outside it throw.
        if (milliseconds < DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
            || milliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
    }
}
