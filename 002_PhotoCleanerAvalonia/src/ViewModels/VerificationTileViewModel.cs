/*
 * Represents one tile comparing an imported file with its copy in the library. Status decides
 * whether the tile counts as OK, warning or error, and only OK tiles whose source still exists can
 * be selected. ToggleCommand runs the toggle callback given to the constructor, and its enabled
 * state follows IsSelectable. Marking the source deleted clears the selection and refreshes that
 * state. LoadThumbnailAsync decodes the library copy off the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// One verification-compare tile: the source file against its copy in the
/// library folder, with its status, selection and source-deleted state.
/// </summary>
public sealed class VerificationTileViewModel : BaseViewModel
{
    private bool _isSelected;
    private bool _isSourceDeleted;
    private Bitmap? _image;

    public VerificationTileViewModel(ImportVerificationFileResult result, Action<VerificationTileViewModel> toggle)
    {
        // The command hands this tile to the caller's toggle action and can run only while the
        // tile is selectable.
        ToggleCommand = new RelayCommand(() => toggle(this), () => IsSelectable);
        SourcePath = result.SourcePath;
        LibraryPath = result.LibraryPath;
        FileName = Path.GetFileName(result.SourcePath);
        Status = result.Status;
        IssueType = result.IssueType;
    }

    public string SourcePath { get; }
    public string? LibraryPath { get; }
    public string FileName { get; }
    public ImportVerificationFileStatus Status { get; private set; }
    public ImportVerificationIssueType? IssueType { get; }

    /// <summary>
    /// Deleted counts as OK, so a tile still reads as OK after its source is removed;
    /// IsSourceDeleted then keeps it from being selected.
    /// </summary>
    public bool IsOk => Status is ImportVerificationFileStatus.Verified or ImportVerificationFileStatus.AlreadyVerified;
    public bool IsError => Status == ImportVerificationFileStatus.Error;
    public bool IsWarning => Status == ImportVerificationFileStatus.Warning;

    /// <summary>Only a successfully-imported file whose source is not already removed
    /// can be selected.</summary>
    public bool IsSelectable => IsOk && !IsSourceDeleted;

    public System.Windows.Input.ICommand ToggleCommand { get; }

    public bool IsSelected
    {
        get => _isSelected;
        // Writes are ignored while the tile is not selectable, including writes of false.
        set { if (IsSelectable) SetProperty(ref _isSelected, value); }
    }

    public bool IsSourceDeleted
    {
        get => _isSourceDeleted;
        set
        {
            if (SetProperty(ref _isSourceDeleted, value))
            {
                // The selection is cleared through the field, because the IsSelected setter would
                // ignore the write now that the tile is no longer selectable.
                if (value) SetProperty(ref _isSelected, false, nameof(IsSelected));
                // The cast below holds because the constructor always creates a RelayCommand.
                OnPropertyChanged(nameof(IsSelectable));
                ((RelayCommand)ToggleCommand).NotifyCanExecuteChanged();
            }
        }
    }

    public Bitmap? Image
    {
        get => _image;
        private set => SetProperty(ref _image, value);
    }

    /// <summary>Fills <see cref="Image"/> with a small thumbnail of the copy in
    /// the library, using <see cref="ReceivedPhotoItem.CreateThumbnail"/>.</summary>
    public async Task LoadThumbnailAsync()
    {
        // Without a library copy there is nothing to show.
        if (LibraryPath is null) return;
        try
        {
            var bitmap = await Task.Run(() => ReceivedPhotoItem.CreateThumbnail(LibraryPath, thumbPath: null));
            // A null decode leaves Image unchanged.
            if (bitmap is null) return;
            await Dispatcher.UIThread.InvokeAsync(() => Image = bitmap);
        }
        catch
        {
            // A failed thumbnail just leaves the tile iconless — it's cosmetic.
        }
    }
}
