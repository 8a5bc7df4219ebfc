namespace PhotoOrganizer.Core.Models;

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
