/*
 * Grid tile for a synced photo. It mirrors the photo's IsSelected and raises its own change
 * notification for it, so the tile follows selection changes made elsewhere.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace PhotoCleaner.Avalonia.ViewModels;

public class SyncPhotoTileViewModel : BaseViewModel
{
    public SyncPhotoTileViewModel(SyncedPhotoViewModel photo, string caption, Action<SyncPhotoTileViewModel> toggle, Action<SyncPhotoTileViewModel> open)
    {
        Photo = photo;
        Caption = caption;
        ToggleCommand = new RelayCommand(() => toggle(this));
        OpenCommand = new RelayCommand(() => open(this));
        // The handler keeps a reference from the photo to this tile for the photo's lifetime and
        // forwards only IsSelected changes.
        photo.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SyncedPhotoViewModel.IsSelected)) OnPropertyChanged(nameof(IsSelected)); };
    }

    public SyncedPhotoViewModel Photo { get; }
    public string Caption { get; }
    public ICommand ToggleCommand { get; }
    public ICommand OpenCommand { get; }

    public bool IsSelected
    {
        get => Photo.IsSelected;
        set => Photo.IsSelected = value;
    }
}
