using System;
using System.Collections.Generic;
using System.Linq;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// A single problem found during an import verification run.
/// </summary>
public sealed record ImportVerificationIssue
{
    /// <summary>Path of the source file.</summary>
    public required string SourcePath { get; init; }

    /// <summary>Path of the corresponding library file, or null if it could not be determined.</summary>
    public string? LibraryPath { get; init; }

    /// <summary>Kind of problem.</summary>
    public required ImportVerificationIssueType Type { get; init; }

    /// <summary>Optional further details, e.g. the size difference.</summary>
    public string? Detail { get; init; }

    /// <summary>True for real errors, false for informational findings.</summary>
    public bool IsError => Type is
        ImportVerificationIssueType.MissingFromLibrary or
        ImportVerificationIssueType.SizeMismatch or
        ImportVerificationIssueType.ChecksumMismatch or
        ImportVerificationIssueType.ReadError;
}

/// <summary>
/// Verification result of a single source file.
/// </summary>
public sealed record ImportVerificationFileResult
{
    /// <summary>Path of the source file.</summary>
    public required string SourcePath { get; init; }

    /// <summary>Library path the file was compared against, or null if none could be determined.</summary>
    public string? LibraryPath { get; init; }

    /// <summary>Verification status.</summary>
    public required ImportVerificationFileStatus Status { get; init; }

    /// <summary>Kind of problem, set only when <see cref="Status"/> is <see cref="ImportVerificationFileStatus.Error"/>.</summary>
    public ImportVerificationIssueType? IssueType { get; init; }
}

/// <summary>
/// Result of verifying an import: which source files exist in the library and which do not.
/// </summary>
public sealed record ImportVerificationReport
{
    /// <summary>The source folder that was checked.</summary>
    public required string SourceDirectory { get; init; }

    /// <summary>The library folder that was checked.</summary>
    public required string LibraryDirectory { get; init; }

    /// <summary>Number of source files that were examined.</summary>
    public required int TotalScanned { get; init; }

    /// <summary>Number of source files that were verified against their library copy.</summary>
    public required int VerifiedCount { get; init; }

    /// <summary>Number of source files with a problem.</summary>
    public required int ErrorFileCount { get; init; }

    /// <summary>Number of source files that were skipped because they were already verified earlier.</summary>
    public required int AlreadyVerifiedCount { get; init; }

    /// <summary>Number of source files that belong to the deleted folder and were deliberately left out.</summary>
    public required int IgnoredDeletedCount { get; init; }

    /// <summary>Whether checksums were compared (see <see cref="ImportVerificationOptions.IncludeChecksum"/>).</summary>
    public required bool ChecksumEnabled { get; init; }

    /// <summary>True when the run was canceled before all files were examined.</summary>
    public required bool Canceled { get; init; }

    /// <summary>Total duration of the verification.</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>All problems found during the run.</summary>
    public required IReadOnlyList<ImportVerificationIssue> Issues { get; init; }

    /// <summary>Number of issues of a given kind.</summary>
    public int CountOf(ImportVerificationIssueType type) => Issues.Count(i => i.Type == type);
}
