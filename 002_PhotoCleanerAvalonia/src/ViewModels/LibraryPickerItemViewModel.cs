/*
 * Builds the rows of the library picker. Each stored LibraryEntry becomes a row with a display
 * label and badge flags. A private constructor makes the single "all libraries" row, whose Path
 * holds a count description instead of a directory. Every row's SelectCommand hands the row itself
 * to the owner's callback. The owner then sets IsSelected and IsLastImport, which notify the view
 * through SetProperty.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizer.Core.Models;
using System.Windows.Input;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// One row of the library picker dropdown.
/// </summary>
public class LibraryPickerItemViewModel : BaseViewModel
{
    private bool _isLastImport;
    private bool _isSelected;

    public string Id { get; }
    public string Path { get; }

    /// <summary>
    /// Display-only label. Prefers the library's user-given name; otherwise falls back to
    /// the last segment of <see cref="Path"/>, or the full path when it has no last segment.
    /// </summary>
    public string DisplayName { get; }

    public bool IsDefault { get; }

    /// <summary>True only when <see cref="IsDefault"/> is true and the default was chosen automatically.</summary>
    public bool IsAutoDefault { get; }

    /// <summary>True only for the synthetic "all libraries" row — never a real stored library.</summary>
    public bool IsAll { get; }
    /// <summary>
    /// Exactly one of IsAll, IsDefault and IsPlain is true for any row, because the all row is
    /// never the default.
    /// </summary>
    public bool IsPlain => !IsAll && !IsDefault;

    public bool IsLastImport
    {
        get => _isLastImport;
        set => SetProperty(ref _isLastImport, value);
    }

    public bool IsPool { get; }

    public string PoolBadgeText => Loc.LibLayoutPoolBadge;
    public string LastBadgeText => Loc.LibLast;
    /// <summary>
    /// For an auto-chosen default this gives the default label, " · ", then the auto label. It is
    /// computed for every row, even where IsDefault is false.
    /// </summary>
    public string BadgeText => IsAutoDefault ? Loc.LibDefault + " · " + Loc.LibAuto : Loc.LibDefault;

    public ICommand SelectCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public LibraryPickerItemViewModel(LibraryEntry entry, bool isDefault, bool isAutoDefault, Action<LibraryPickerItemViewModel> select, bool isLastImport = false)
    {
        Id = entry.Id;
        Path = entry.DirectoryPath;
        DisplayName = string.IsNullOrWhiteSpace(entry.Name) ? GetDisplayName(entry.DirectoryPath) : entry.Name;
        IsDefault = isDefault;
        // Masked by isDefault, so a non-default row never reports auto.
        IsAutoDefault = isDefault && isAutoDefault;
        IsLastImport = isLastImport;
        IsPool = entry.Layout == LibraryLayout.Pool;
        // The lambda captures this, so the callback receives the exact row that was clicked.
        SelectCommand = new RelayCommand(() => select(this));
    }

    private LibraryPickerItemViewModel(int libraryCount, Action<LibraryPickerItemViewModel> select)
    {
        Id = "";
        // libraryCount only fills the description; IsDefault, IsPool and IsLastImport stay false
        // on this row.
        Path = string.Format(Loc.LibFilterAllDescFormat, libraryCount);
        DisplayName = Loc.LibFilterAll;
        IsAll = true;
        SelectCommand = new RelayCommand(() => select(this));
    }

    /// <summary>The synthetic picker row that filters to every library at once.</summary>
    public static LibraryPickerItemViewModel AllLibraries(int libraryCount, Action<LibraryPickerItemViewModel> select) => new(libraryCount, select);

    public static string GetDisplayName(string path)
    {
        // Trailing separators are trimmed first so "C:\Photos\" yields "Photos". A path like "/"
        // trims to empty, gives no name, and falls back to "/".
        var name = System.IO.Path.GetFileName(path.TrimEnd('\\', '/'));
        return string.IsNullOrEmpty(name) ? path : name;
    }
}
