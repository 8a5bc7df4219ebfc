/*
 * Describes a signed change to one library's content summary, identified by its directory path;
 * unlike the neighbouring models it carries no MessagePack attributes.
 */
using System.Collections.Generic;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Incremental change to a library's content summary.
///
/// <para>
/// <c>YearsToAdd</c> holds years that gained files, <c>YearsToRemove</c> holds years
/// that are now empty. The photo/video counts are signed deltas.
/// </para>
/// </summary>
public sealed class LibraryContentDelta
{
    public string LibraryDirectoryPath { get; set; } = string.Empty;
    public List<int> YearsToAdd { get; set; } = new();
    public List<int> YearsToRemove { get; set; } = new();
    /// <summary>
    /// Negative when photos were removed, for example -3 after three photos leave the library.
    /// </summary>
    public long PhotosDelta { get; set; }
    public long VideosDelta { get; set; }
}
