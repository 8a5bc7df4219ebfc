namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Describes the kind of problem found while verifying an import.
/// </summary>
public enum ImportVerificationIssueType
{
    /// <summary>The source file does not exist at the expected library location.</summary>
    Missing,
    /// <summary>The file exists, but its size differs from the source.</summary>
    SizeMismatch,
    /// <summary>The file exists, but its content checksum differs from the source.</summary>
    ChecksumMismatch,
    /// <summary>The source has no timestamp of its own, so its own library folder cannot be determined.</summary>
    MissingSourceDate,
    /// <summary>The file could not be read, e.g. due to access errors.</summary>
    ReadError
}

/// <summary>
/// The verification status of a single source file.
/// </summary>
public enum ImportVerificationFileStatus
{
    /// <summary>The file matches its source.</summary>
    Verified,
    /// <summary>A problem was found with the file.</summary>
    Error,
    /// <summary>The file has already been verified earlier and is skipped to save time.</summary>
    AlreadyVerified,
    /// <summary>The file belongs to the deleted folder and was deliberately left out.</summary>
    IgnoredDeleted
}

/// <summary>
/// Options for an import verification run.
/// </summary>
public sealed record ImportVerificationOptions
{
    /// <summary>When true, equal-sized files are also compared by checksum.</summary>
    public bool IncludeChecksum { get; init; }
}

/// <summary>
/// Progress report of an import verification run.
/// </summary>
public sealed record ImportVerificationProgress(
    int Processed,
    int Total,
    string CurrentFile);
