/*
 * Lists the app's libraries, each a LibraryEntry that can be found by path or by id. AddOrGet
 * registers a folder or returns the entry already there, and its created out flag reports which
 * happened. Rename, Remove, SetDefault and Touch act on ids. Default-library state, the
 * change-default prompt and the read-only and foreign checks are exposed for callers, and Changed
 * fires for listeners.
 */
using PhotoOrganizer.Core.Models;

namespace PhotoOrganizer.Core.Interfaces;

/// <summary>
/// Application-level registry of known libraries.
/// </summary>
public interface ILibraryService
{
    IReadOnlyList<LibraryEntry> Libraries { get; }
    LibraryEntry? DefaultLibrary { get; }
    /// <summary>True when the default is auto-derived (no library explicitly set).</summary>
    bool IsDefaultAuto { get; }
    bool HasAnsweredDefaultPrompt { get; }
    /// <summary>
    /// Unlike the other properties here, callers can set this one directly.
    /// </summary>
    bool AskToChangeDefault { get; set; }
    /// <summary>
    /// Nullable like FindByPath and FindById, so callers must handle a null result.
    /// </summary>
    LibraryEntry? GetMostRecentlyUsed();
    LibraryEntry? FindByPath(string path);
    LibraryEntry? FindById(string id);
    /// <summary>
    /// Registers a library at <paramref name="directoryPath"/> or returns the existing entry.
    /// </summary>
    LibraryEntry AddOrGet(string directoryPath, out bool created, LibraryLayout layout = LibraryLayout.ByDate);
    /// <summary>
    /// Registers a library at <paramref name="directoryPath"/> using a library id the caller already knows,
    /// or returns the existing entry.
    /// </summary>
    LibraryEntry AddOrGet(string directoryPath, string? preferredId, string? name, out bool created,
        LibraryLayout layout = LibraryLayout.ByDate);
    void Rename(string id, string name);
    void Remove(string id);
    void SetDefault(string id);
    void MarkDefaultPromptAnswered();
    void Touch(string id);
    /// <summary>
    /// True for a library whose folder this computer does not own.
    /// </summary>
    bool IsForeignLibrary(LibraryEntry? entry);

    /// <summary>
    /// True when the library is marked read-only.
    /// </summary>
    bool IsLibraryReadOnly(LibraryEntry? entry);

    event EventHandler? Changed;
}
