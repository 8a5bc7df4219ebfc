/*
 * Describes one sync session and groups its synced tiles in Items. The display texts are set by
 * object initializers, while the two commands stay settable after construction.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;

namespace PhotoCleaner.Avalonia.ViewModels;

public class SyncSessionViewModel
{
    public SyncSessionViewModel()
    {
    }

    public StreamGeometry? Icon { get; init; }
    public string SourceLabel { get; init; } = "";
    public string WhenText { get; init; } = "";
    public string MetaText { get; init; } = "";
    public string TargetLibraryName { get; init; } = "";
    /// <summary>Library the files were copied into.</summary>
    public string? TargetLibraryPath { get; init; }
    /// <summary>
    /// Needs both a non-blank name and a path; an empty path string still counts as present,
    /// because only null is tested.
    /// </summary>
    public bool HasTargetLibrary => !string.IsNullOrWhiteSpace(TargetLibraryName) && TargetLibraryPath != null;
    public DateTime At { get; init; }
    public ICommand? ToggleGroupCommand { get; set; }
    public ICommand? OpenTargetLibraryCommand { get; set; }
    public ObservableCollection<SyncPhotoTileViewModel> Items { get; } = new();
}
