namespace PhotoOrganizer.Core.Pcdt;

/// <summary>
/// Service for root PCDT files (single object per file).
/// </summary>
public interface IRootPcdtFileService
{
    /// <summary>
    /// Writes an object as a root PCDT file.
    /// </summary>
    /// <typeparam name="T">Type of object to serialize</typeparam>
    /// <param name="filePath">Path to the PCDT file</param>
    /// <param name="fileType">Type of file for header classification</param>
    /// <param name="value">Object to serialize</param>
    void Write<T>(string filePath, ushort fileType, T value);

    /// <summary>
    /// Asynchronously writes an object as a root PCDT file.
    /// </summary>
    /// <typeparam name="T">Type of object to serialize</typeparam>
    /// <param name="filePath">Path to the PCDT file</param>
    /// <param name="fileType">Type of file for header classification</param>
    /// <param name="value">Object to serialize</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task WriteAsync<T>(string filePath, ushort fileType, T value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads a root PCDT file and deserializes the object.
    /// </summary>
    /// <typeparam name="T">Type of object to deserialize</typeparam>
    /// <param name="filePath">Path to the PCDT file</param>
    /// <param name="expectedFileType">Optional file type to validate against header</param>
    T? Read<T>(string filePath, ushort? expectedFileType = null) where T : class;

    /// <summary>
    /// Asynchronously reads a root PCDT file and deserializes the object.
    /// </summary>
    /// <typeparam name="T">Type of object to deserialize</typeparam>
    /// <param name="filePath">Path to the PCDT file</param>
    /// <param name="expectedFileType">Optional file type to validate against header</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<T?> ReadAsync<T>(string filePath, ushort? expectedFileType = null, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Reads raw payload bytes from root PCDT file (without deserialization).
    /// </summary>
    /// <param name="filePath">Path to the PCDT file</param>
    /// <param name="expectedFileType">Optional file type to validate against header</param>
    byte[]? ReadPayload(string filePath, ushort? expectedFileType = null);
}
