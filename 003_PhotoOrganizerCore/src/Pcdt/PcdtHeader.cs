using System;

namespace PhotoOrganizer.Core.Pcdt;

/// <summary>
/// Parsed 32-byte PCDT header: [00-03] Magic, [04-05] Version, [06-07] FileType,
/// [08-15] CreatedAt, [16-23] ModifiedAt, [24-27] EntryCount, [28-31] Reserved.
/// </summary>
public sealed record PcdtHeader(
    ushort Version,
    ushort FileType,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    uint EntryCount);
