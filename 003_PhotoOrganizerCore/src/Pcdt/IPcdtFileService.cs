namespace PhotoOrganizer.Core.Pcdt;

/// <summary>
/// Service for creating, updating, and reading PCDT files.
/// </summary>
public interface IPcdtFileService
{
    /// <summary>
    /// Reads the header from an existing PCDT file.
    /// </summary>
    PcdtHeader ReadHeader(string filePath);

    /// <summary>
    /// Reads all entries from an existing PCDT file.
    /// </summary>
    /// <param name="filePath">Path to the PCDT file.</param>
    /// <param name="entrySize">Size of each entry in bytes.</param>
    /// <returns>Enumerable of raw entry byte arrays.</returns>
    IEnumerable<byte[]> ReadEntries(string filePath, int entrySize);

    /// <summary>
    /// Appends an entry to the PCDT file.
    /// </summary>
    Task AppendEntryAsync(string filePath, byte[] entry, ushort fileType);

    /// <summary>
    /// Writes all entries to the PCDT file, replacing existing content.
    /// </summary>
    Task WriteAllEntriesAsync(string filePath, IEnumerable<byte[]> entries, ushort fileType);
}
