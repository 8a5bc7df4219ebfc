/*
 * Defines what a photo grid's view model exposes to the shared grid views: selection state and
 * text, selection commands, a toast, and a picker for copying or moving selected photos to another
 * library. Observable collections feed the picker lists, and the settable filter text and library
 * choice let the view write values back.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>The selection contract shared by the photo grids.</summary>
public interface IGridSelectionViewModel
{
    LocalizationManager Loc { get; }
    bool SelectionMode { get; }
    string SelectionText { get; }
    bool HasAnySelection { get; }
    bool HasSingleSelection { get; }
    ICommand OpenInLibraryCommand { get; }
    ICommand SelectAllCommand { get; }
    ICommand ExitSelectionCommand { get; }
    ICommand RequestDeleteSelectionCommand { get; }
    bool ShowLiveActions { get; }
    bool ShowRestore { get; }
    ICommand RestoreSelectionCommand { get; }
    bool ShowSelectionToolbar { get; }
    bool GridToastVisible { get; }
    string ToastText { get; }
    ObservableCollection<LibraryTransferOption> TransferTargetLibraries { get; }
    ObservableCollection<LibraryTransferOption> TransferOtherLibraries { get; }
    string TransferFilterText { get; set; }
    bool HasOtherTransferLibraries { get; }
    /// <summary>
    /// Settable and nullable, so the view can write a choice back or clear it.
    /// </summary>
    LibraryTransferOption? SelectedOtherLibrary { get; set; }
    bool IsTransferring { get; }
    bool TransferPickerVisible { get; }
    /// <summary>
    /// One picker serves both copy and move, and this flag tells which one was opened.
    /// </summary>
    bool TransferPickerIsMove { get; }
    string TransferContextText { get; }
    ICommand OpenCopyPickerCommand { get; }
    ICommand OpenMovePickerCommand { get; }
    ICommand PickTransferLibraryCommand { get; }
    ICommand CreateNewLibraryCommand { get; }
    ICommand CancelTransferCommand { get; }
}
