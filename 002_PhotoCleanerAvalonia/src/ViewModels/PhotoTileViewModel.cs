/*
 * Wraps a library photo as a grid tile. Its open and toggle commands call back into the owner with
 * the tile itself, and its selection state lives entirely on the wrapped photo.
 */
using System;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Core.Helpers;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// Grid tile for the local library. Passes the selection state through to the
/// underlying photo.
/// </summary>
public class PhotoTileViewModel : BaseViewModel
{
    public PhotoTileViewModel(LibraryPhotoViewModel photo, string caption, Action<PhotoTileViewModel> open, Action<PhotoTileViewModel> toggle)
    {
        Photo = photo;
        Caption = caption;
        OpenCommand = new RelayCommand(() => open(this));
        ToggleCommand = new RelayCommand(() => toggle(this));
    }

    public LibraryPhotoViewModel Photo { get; }
    public string Caption { get; }
    public ICommand OpenCommand { get; }
    public ICommand ToggleCommand { get; }

    /// <summary>
    /// There is no backing field: reads and writes go straight to Photo.IsSelected, so the tile and
    /// the photo always hold the same value.
    /// </summary>
    public bool IsSelected
    {
        get => Photo.IsSelected;
        set => Photo.IsSelected = value;
    }
}
