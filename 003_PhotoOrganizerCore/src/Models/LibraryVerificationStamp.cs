namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Evidence that a file at a path has a specific content checksum.
/// </summary>
public sealed record LibraryVerificationStamp(string FilePath, string Checksum);
