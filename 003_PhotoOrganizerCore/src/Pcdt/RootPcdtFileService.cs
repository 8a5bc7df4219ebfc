/*
 * Stores one serialized value per file: a 32-byte header followed by a MessagePack payload, with
 * EntryCount always 1. Write and WriteAsync serialize the value, carry CreatedAt over from an
 * existing file whose magic matches, build header and payload in one buffer, create the parent
 * directory if needed, and overwrite the file in place before trimming it to the buffer length.
 * Read, ReadAsync and ReadPayload load the whole file and pass it to TryReadPcdtPayload, which
 * checks length, magic, version, optional file type and entry count before cutting out the
 * payload. The read methods report every failure as null instead of throwing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;

namespace PhotoOrganizer.Core.Pcdt;

/// <summary>
/// Header layout and file-type codes shared by the whole-file writer and reader; the offset
/// constants describe the same 32-byte layout as PcdtHeader.
/// </summary>
public static class RootPcdtFileConstants
{
    public const ushort CurrentVersion = 1;
    public const int HeaderSize = 32;

    /// <summary>
    /// Compared byte for byte with the first four bytes of every file read; the u8 suffix gives the
    /// UTF-8 bytes of the literal.
    /// </summary>
    public static readonly byte[] Magic = "PCDT"u8.ToArray();

    /// <summary>
    /// Written at offset 6 and matched against expectedFileType on read; two payload types sharing
    /// one code would let Read accept a file and deserialize it as the wrong shape.
    /// </summary>
    public static class FileType
    {
        public const ushort Configuration = 3;
        public const ushort GlobalStatistics = 4;
        public const ushort ReferralCode = 5;
        public const ushort RunHistory = 6;
        public const ushort RunStatistics = 7;
        public const ushort DirectoryStatistics = 8;
        public const ushort ViewerRecent = 9;
        public const ushort ThumbnailQueue = 10;
        public const ushort LibrariesIndex = 11;
        public const ushort LibraryStatistics = 12;
        public const ushort RecentSyncedPhotos = 13;
        public const ushort LibraryContent = 14;
        public const ushort LibraryIndexScan = 15;
        public const ushort MessagesIndex = 16;
        public const ushort UserSession = 17;
        public const ushort FeatureGateHits = 18;
    }

    public const int OffsetMagic = 0;
    public const int OffsetVersion = 4;
    public const int OffsetFileType = 6;
    public const int OffsetCreatedAt = 8;
    public const int OffsetModifiedAt = 16;
    public const int OffsetEntryCount = 24;
    public const int OffsetReserved = 28;
}

/// <summary>
/// Reads and writes whole-file PCDT values (variable-size serialized payload after a 32-byte header).
/// </summary>
public sealed class RootPcdtFileService : IRootPcdtFileService
{
    /// <summary>
    /// Synchronous twin of WriteAsync; both build identical bytes, so a layout change has to be
    /// made in both.
    /// </summary>
    public void Write<T>(string filePath, ushort fileType, T value)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        // Serializing before touching the disk means a value MessagePack cannot serialize throws
        // here and leaves the existing file as it was.
        var payload = MessagePackSerializer.Serialize(value, cancellationToken: default);
        var buffer = new byte[RootPcdtFileConstants.HeaderSize + payload.Length];

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var createdAt = now;
        // Only the magic is checked before CreatedAt is carried over; the old version and file
        // type are ignored.
        if (System.IO.File.Exists(filePath))
        {
            try
            {
                using var existing = System.IO.File.OpenRead(filePath);
                if (existing.Length >= RootPcdtFileConstants.HeaderSize)
                {
                    var existingHeader = new byte[RootPcdtFileConstants.HeaderSize];
                    existing.ReadExactly(existingHeader);
                    var magicMatches = existingHeader.AsSpan(0, 4)
                        .SequenceEqual(RootPcdtFileConstants.Magic);
                    if (magicMatches)
                    {
                        createdAt = BitConverter.ToInt64(existingHeader, 8);
                    }
                }
            }
            catch
            {
                // Corrupt header: rewrite fresh file with createdAt = now.
            }
        }

        RootPcdtFileConstants.Magic.CopyTo(buffer.AsSpan(RootPcdtFileConstants.OffsetMagic));
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetVersion), RootPcdtFileConstants.CurrentVersion);
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetFileType), fileType);
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetCreatedAt), createdAt);
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetModifiedAt), now);
        // Always 1, which TryReadPcdtPayload requires; a file with any other count cannot be read
        // back through this service.
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetEntryCount), (uint)1);

        // reserved at offset 28..31 left zeroed.
        payload.CopyTo(buffer, RootPcdtFileConstants.HeaderSize);

        // GetDirectoryName gives null or empty for a bare file name, in which case nothing is
        // created and the path is used as given.
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        // OpenOrCreate does not truncate, so the buffer overwrites the old bytes and SetLength
        // then cuts off any leftover tail: a 500-byte file rewritten with 300 bytes keeps only the
        // new 300.
        using var stream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        stream.Write(buffer, 0, buffer.Length);
        stream.SetLength(buffer.Length);
    }

    /// <summary>
    /// Same steps as Write with asynchronous I/O; the token reaches the header read and the final
    /// write but not serialization.
    /// </summary>
    public async Task WriteAsync<T>(string filePath, ushort fileType, T value, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        var payload = MessagePackSerializer.Serialize(value);
        var buffer = new byte[RootPcdtFileConstants.HeaderSize + payload.Length];

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var createdAt = now;
        if (System.IO.File.Exists(filePath))
        {
            try
            {
                using var existing = System.IO.File.OpenRead(filePath);
                if (existing.Length >= RootPcdtFileConstants.HeaderSize)
                {
                    var existingHeader = new byte[RootPcdtFileConstants.HeaderSize];
                    // An exception here, cancellation included, is caught below and leaves
                    // createdAt = now.
                    await existing.ReadExactlyAsync(existingHeader, 0, RootPcdtFileConstants.HeaderSize, cancellationToken).ConfigureAwait(false);
                    var magicMatches = existingHeader.AsSpan(0, 4)
                        .SequenceEqual(RootPcdtFileConstants.Magic);
                    if (magicMatches)
                    {
                        createdAt = BitConverter.ToInt64(existingHeader, 8);
                    }
                }
            }
            catch
            {
                // Corrupt header: rewrite fresh file with createdAt = now.
            }
        }

        RootPcdtFileConstants.Magic.CopyTo(buffer.AsSpan(RootPcdtFileConstants.OffsetMagic));
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetVersion), RootPcdtFileConstants.CurrentVersion);
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetFileType), fileType);
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetCreatedAt), createdAt);
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetModifiedAt), now);
        BitConverter.TryWriteBytes(
            buffer.AsSpan(RootPcdtFileConstants.OffsetEntryCount), (uint)1);

        payload.CopyTo(buffer, RootPcdtFileConstants.HeaderSize);

        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        await using var stream = new FileStream(
            filePath,
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 128 * 1024,
            useAsync: true);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        // Done after the write, as in Write, to drop bytes left from a longer previous file.
        stream.SetLength(buffer.Length);
    }

    /// <summary>
    /// A file with a valid header whose payload will not deserialize to T returns null without
    /// trying the raw fallback; the fallback runs only when TryReadPcdtPayload rejects the data,
    /// which includes a wrong file type or version.
    /// </summary>
    public T? Read<T>(string filePath, ushort? expectedFileType = null) where T : class
    {
        if (!System.IO.File.Exists(filePath))
        {
            return null;
        }

        byte[] data;
        try
        {
            data = System.IO.File.ReadAllBytes(filePath);
        }
        catch
        {
            return null;
        }

        var payload = TryReadPcdtPayload(data, expectedFileType);
        if (payload is not null)
        {
            try
            {
                return MessagePackSerializer.Deserialize<T>(payload);
            }
            catch
            {
                return null;
            }
        }

        // Migration fallback: older builds wrote this exact file path as an unwrapped MessagePack blob.
        try
        {
            return MessagePackSerializer.Deserialize<T>(data);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asynchronous twin of Read with the same fallback order; a cancelled file read is caught and
    /// returns null.
    /// </summary>
    public async Task<T?> ReadAsync<T>(string filePath, ushort? expectedFileType = null, CancellationToken cancellationToken = default) where T : class
    {
        if (!System.IO.File.Exists(filePath))
        {
            return null;
        }

        byte[] data;
        try
        {
            data = await System.IO.File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }

        var payload = TryReadPcdtPayload(data, expectedFileType);
        if (payload is not null)
        {
            try
            {
                return MessagePackSerializer.Deserialize<T>(payload);
            }
            catch
            {
                return null;
            }
        }

        // Migration fallback: older builds wrote this exact file path as an unwrapped MessagePack blob.
        try
        {
            return MessagePackSerializer.Deserialize<T>(data);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the payload bytes without deserializing and without the unwrapped fallback, so a
    /// file lacking a valid header yields null.
    /// </summary>
    public byte[]? ReadPayload(string filePath, ushort? expectedFileType = null)
    {
        if (!System.IO.File.Exists(filePath))
        {
            return null;
        }

        byte[] data;
        try
        {
            data = System.IO.File.ReadAllBytes(filePath);
        }
        catch
        {
            return null;
        }

        return TryReadPcdtPayload(data, expectedFileType);
    }

    /// <summary>
    /// Each check returns null rather than throwing, which is what sends Read and ReadAsync on to
    /// their fallback; unlike PcdtFileService, the version must equal CurrentVersion.
    /// </summary>
    private static byte[]? TryReadPcdtPayload(byte[] data, ushort? expectedFileType)
    {
        if (data.Length < RootPcdtFileConstants.HeaderSize)
        {
            return null;
        }

        if (!data.AsSpan(0, 4).SequenceEqual(RootPcdtFileConstants.Magic))
        {
            return null;
        }

        var version = BitConverter.ToUInt16(data, RootPcdtFileConstants.OffsetVersion);
        if (version != RootPcdtFileConstants.CurrentVersion)
        {
            return null;
        }

        // A null expectedFileType accepts any stored type.
        if (expectedFileType.HasValue)
        {
            var fileType = BitConverter.ToUInt16(data, RootPcdtFileConstants.OffsetFileType);
            if (fileType != expectedFileType.Value)
            {
                return null;
            }
        }

        var entryCount = BitConverter.ToUInt32(data, RootPcdtFileConstants.OffsetEntryCount);
        if (entryCount != 1)
        {
            return null;
        }

        // The header stores no payload length, so the payload is everything after offset 32: a
        // 132-byte file yields 100 bytes, and a file of exactly 32 bytes counts as holding no
        // value.
        var payloadLength = data.Length - RootPcdtFileConstants.HeaderSize;
        if (payloadLength == 0)
        {
            return null;
        }

        var payload = new byte[payloadLength];
        System.Buffer.BlockCopy(data, RootPcdtFileConstants.HeaderSize, payload, 0, payloadLength);
        return payload;
    }
}
