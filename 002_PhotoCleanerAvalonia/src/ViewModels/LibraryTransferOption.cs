using PhotoOrganizer.Core.Models;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// One row in a library-transfer picker — a leading Automatic entry
    /// or a concrete registered library.
    /// </summary>
    public record LibraryTransferOption(LibraryEntry? Library, string DisplayName, bool IsDefault)
    {
        /// <summary>True only for pool libraries — drives the pool badge the row renders.</summary>
        public bool IsPool => Library?.Layout == LibraryLayout.Pool;

        /// <summary>The marker <see cref="IsPool"/> shows (localized).</summary>
        public string PoolBadgeText => LocalizationManager.Instance.LibLayoutPoolBadge;
    }
}
