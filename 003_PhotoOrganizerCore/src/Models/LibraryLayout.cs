namespace PhotoOrganizer.Core.Models;

/// <summary>
/// How a library arranges files inside its folder.
/// </summary>
public enum LibraryLayout
{
    /// <summary>
    /// Organized by date.
    /// </summary>
    ByDate = 0,

    /// <summary>
    /// Organized as a pool.
    /// </summary>
    Pool = 1,
}
