/*
 * The Library page as the program builds it: browsing and filtering an indexed library, a filter
 * change while a library is first scanned, deleting and restoring, copying and moving to another
 * library, and the slideshow started from the viewer.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Avalonia;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoOrganizer.Core.Interfaces;
using SkiaSharp;

namespace Selletix.Tests.App;

/// <summary>
/// Tests the Library page's view model once it is bound to an already indexed library. Open scans
/// library A directly through the content service, navigates to the page, waits for the page's own
/// first query, selects A and waits for its five items, returning everything a test needs to
/// dispose. Filtering, deleting and transfers all complete asynchronously, so every action is
/// followed by Ui.Until on the flattened tile list from Shown; Copies counts JPEGs on disk to check
/// transfers. Tests that only call Open still own the host and container and dispose them.
/// </summary>
public class LibraryTests
{
    /// <summary>Library "A" with two photos of 2023, two of 2024 and a 2024 video; an empty "B".</summary>
    private static (CoreHost Host, ServiceProvider Sp, MainViewModel Main, LibraryViewModel Vm, string A, string B) Open()
    {
        var host = new CoreHost();
        // B is created on disk because no media is written into it; its full path is what the
        // library service registers.
        var a = host.Path("A"); var b = Directory.CreateDirectory(host.Path("B")).FullName;
        TestMedia.Jpeg(Path.Combine(a, "a1.jpg"), SKColors.Red, new DateTime(2023, 3, 1, 10, 0, 0));
        TestMedia.Jpeg(Path.Combine(a, "a2.jpg"), SKColors.Green, new DateTime(2023, 9, 1, 10, 0, 0));
        TestMedia.Jpeg(Path.Combine(a, "b1.jpg"), SKColors.Blue, new DateTime(2024, 2, 1, 10, 0, 0));
        TestMedia.Jpeg(Path.Combine(a, "b2.jpg"), SKColors.Gray, new DateTime(2024, 5, 1, 10, 0, 0));
        // With the video dated after b2, the newest-first grid puts the video first and b2 second.
        TestMedia.Video(a, new DateTime(2024, 6, 1, 10, 0, 0));
        var sp = ShellTests.BuildAppServices();
        var libraries = sp.GetRequiredService<ILibraryService>();
        libraries.AddOrGet(a, out _); libraries.AddOrGet(b, out _);
        // Runs the scan on a pool thread and blocks until it has finished, so all five items are
        // indexed before the page first queries. The progress callback is ignored.
        Task.Run(() => sp.GetRequiredService<ILibraryContentService>()
            .ScanLibraryAsync(a, _ => { }, CancellationToken.None, default, null)).Wait();
        var main = sp.GetRequiredService<MainViewModel>();
        main.NavigateToCommand.Execute("Library");
        Dispatcher.UIThread.RunJobs();
        var vm = (LibraryViewModel)main.CurrentViewModel;
        Ui.Until(() => !vm.IsFiltering);   // the page's own first query ends before A is picked
        vm.SelectLibraryByPath(a);
        // Five tiles means four photos and the video are all shown.
        Ui.Until(() => Shown(vm).Count == 5);
        return (host, sp, main, vm, a, b);
    }

    /// <summary>
    /// Rows mix group header rows with photo rows; only photo rows contribute tiles, in display
    /// order.
    /// </summary>
    private static List<LibraryPhotoViewModel> Shown(LibraryViewModel vm) =>
        vm.Rows.OfType<LibraryPhotoRowViewModel>().SelectMany(r => r.Photos).ToList();

    /// <summary>
    /// Searches every subfolder but drops any path containing ".thumbs", so thumbnail files stored
    /// in the library are not counted as copies.
    /// </summary>
    private static int Copies(string library) =>
        Directory.EnumerateFiles(library, "*.jpg", SearchOption.AllDirectories).Count(f => !f.Contains(".thumbs"));

    [AvaloniaFact]
    public void The_grid_shows_month_groups_and_filters_by_media_and_period()
    {
        var (host, sp, main, vm, _, _) = Open();
        using var _h = host; using var _s = sp;
        var window = new MainWindow { DataContext = main };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var group = vm.Rows.OfType<LibraryGroupHeaderRowViewModel>().First();
        // Checks that a group header's toggle command is actually bound to a rendered button, not
        // only present in the view model.
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), b => b.Command == group.ToggleGroupCommand);
        Assert.NotEmpty(window.GetVisualDescendants().OfType<PhotoCleaner.Avalonia.Controls.LibraryPhotoRowControl>());
        Assert.Equal("b2.jpg", Shown(vm)[1].FileName);   // newest first, after the June video

        vm.SelectMediaTypeCommand.Execute("video");
        Ui.Until(() => Shown(vm).Count == 1);
        Assert.True(Shown(vm)[0].IsVideo);

        // The media filter goes back to "all" before the period changes; otherwise the video-only
        // filter would combine with 2023 and show nothing.
        vm.SelectMediaTypeCommand.Execute("all");
        vm.SelectPeriodCommand.Execute("custom");
        vm.CustomFrom = new DateTimeOffset(2023, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Setting the custom range triggers a new query; only a1 and a2 fall inside it.
        vm.CustomTo = new DateTimeOffset(2023, 12, 31, 0, 0, 0, TimeSpan.Zero);
        Ui.Until(() => Shown(vm).Count == 2);
        Assert.All(Shown(vm), p => Assert.Equal(2023, p.Taken.Year));
        window.Close();
    }

    [AvaloniaFact]
    public void A_filter_change_during_a_first_scan_shows_what_the_scan_indexed_once_it_ends()
    {
        using var host = new CoreHost();
        var a = host.Path("A");
        TestMedia.Jpeg(Path.Combine(a, "a1.jpg"), SKColors.Red, new DateTime(2023, 3, 1, 10, 0, 0));
        TestMedia.Jpeg(Path.Combine(a, "a2.jpg"), SKColors.Green, new DateTime(2023, 9, 1, 10, 0, 0));
        using var sp = ShellTests.BuildAppServices();
        sp.GetRequiredService<ILibraryService>().AddOrGet(a, out _);
        var scans = sp.GetRequiredService<LibraryScanStatusViewModel>();
        // Pausing before navigation leaves the first scan active but stopped at its first file, so
        // the filter change below runs while nothing is indexed yet.
        scans.TogglePauseCommand.Execute(null);   // the scan waits at its first file
        var main = sp.GetRequiredService<MainViewModel>();
        main.NavigateToCommand.Execute("Library");
        Dispatcher.UIThread.RunJobs();
        var vm = (LibraryViewModel)main.CurrentViewModel;
        Ui.Until(() => scans.IsActive && !vm.IsFiltering);

        vm.SelectMediaTypeCommand.Execute("photo");
        // The photo-only query finishes while the scan is paused, so it cannot see any files yet.
        Ui.Until(() => !vm.IsFiltering);
        scans.TogglePauseCommand.Execute(null);
        // After resuming, the grid must reach both photos with no new filter change, so the page
        // has to refresh on its own when the scan ends.
        Ui.Until(() => Shown(vm).Count == 2);
    }

    [AvaloniaFact]
    public void A_removed_photo_comes_back_with_restore_and_a_missing_file_is_not_counted_as_deleted()
    {
        var (host, sp, _, vm, a, _) = Open();
        using var _h = host; using var _s = sp;
        vm.ToggleSelectionCommand.Execute(Shown(vm).First(p => p.FileName == "b1.jpg"));
        vm.RequestDeleteSelectionCommand.Execute(null);
        Assert.True(vm.ConfirmVisible);
        // With DeleteFromDisk false, the photo leaves only the library view and the file stays on
        // disk, which the next assertions check.
        vm.DeleteFromDisk = false;
        vm.ConfirmDeleteCommand.Execute(null);
        Ui.Until(() => Shown(vm).Count == 4);
        Assert.True(File.Exists(Path.Combine(a, "b1.jpg")));

        // The "deleted" media filter lists what was removed from the library, here only b1.
        vm.SelectMediaTypeCommand.Execute("deleted");
        Ui.Until(() => Shown(vm).Count == 1);
        vm.ToggleSelectionCommand.Execute(Shown(vm)[0]);
        vm.RestoreSelectionCommand.Execute(null);
        vm.SelectMediaTypeCommand.Execute("all");
        Ui.Until(() => Shown(vm).Count == 5);

        // From disk: the file already gone stays listed, the other one leaves disk and grid.
        File.Delete(Path.Combine(a, "a1.jpg"));
        foreach (var p in Shown(vm).Where(p => p.FileName is "a1.jpg" or "a2.jpg")) vm.ToggleSelectionCommand.Execute(p);
        vm.RequestDeleteSelectionCommand.Execute(null);
        vm.DeleteFromDisk = true;
        vm.ConfirmDeleteCommand.Execute(null);
        // Five minus the one file actually deleted leaves four tiles; a1, whose file was already
        // missing, stays listed.
        Ui.Until(() => Shown(vm).Count == 4);
        Assert.Contains(Shown(vm), p => p.FileName == "a1.jpg");
        Assert.False(File.Exists(Path.Combine(a, "a2.jpg")));
    }

    [AvaloniaFact]
    public void The_selection_is_copied_to_another_library_and_a_move_removes_the_original_after_confirmation()
    {
        var (host, sp, main, vm, a, b) = Open();
        using var _h = host; using var _s = sp;
        // The main view model's selection toolbar is the library page itself.
        Assert.Same(vm, main.SelectionToolbar);
        foreach (var p in Shown(vm).Where(p => p.FileName is "a1.jpg" or "b2.jpg")) vm.ToggleSelectionCommand.Execute(p);
        vm.OpenCopyPickerCommand.Execute(null);
        Assert.True(vm.TransferPickerVisible);
        // With A as the source, B is the only possible target.
        var target = Assert.Single(vm.TransferTargetLibraries);   // the source library is left out
        vm.PickTransferLibraryCommand.Execute(target);
        // The copy is done when the transfer flag clears and the selection has been emptied.
        Ui.Until(() => !vm.IsTransferring && !vm.HasAnySelection);
        Assert.Equal(2, Copies(b));
        // A copy leaves A's grid unchanged at five.
        Assert.Equal(5, Shown(vm).Count);

        vm.ToggleSelectionCommand.Execute(Shown(vm).First(p => p.FileName == "a2.jpg"));
        vm.OpenMovePickerCommand.Execute(null);
        vm.PickTransferLibraryCommand.Execute(vm.TransferTargetLibraries[0]);
        // A move asks for confirmation through the same dialog that deletes use.
        Ui.Until(() => vm.ConfirmVisible);
        vm.DeleteFromDisk = false;
        vm.ConfirmDeleteCommand.Execute(null);
        Ui.Until(() => Shown(vm).Count == 4);
        // B now holds the two earlier copies plus the moved a2, for 3; A drops from 5 to 4.
        Assert.Equal(3, Copies(b));
    }

    [AvaloniaFact]
    public void The_slideshow_starts_at_the_viewer_photo_in_full_screen_and_selects_in_the_grid()
    {
        var (host, sp, main, vm, _, _) = Open();
        using var _h = host; using var _s = sp;
        var window = new MainWindow { DataContext = main };
        window.Show();
        // The third tile, at index 2, is the one the slideshow must start from.
        var tile = vm.Rows.OfType<LibraryPhotoRowViewModel>().SelectMany(r => r.Tiles).ElementAt(2);
        vm.ForceOpenViewerCommand.Execute(tile);
        Assert.True(vm.ViewerVisible);
        vm.ViewerSlideshowCommand.Execute(null);
        Assert.True(main.Slideshow.IsActive);
        // Position is 1-based: index 2 shows as "3 / 5".
        Assert.Equal("3 / 5", main.Slideshow.PositionText);
        Assert.Equal(WindowState.FullScreen, window.WindowState);

        main.Slideshow.ToggleSelectCommand.Execute(null);
        // Selecting in the slideshow selects the same photo in the grid, through the tile's photo
        // view model.
        Assert.True(tile.Photo.IsSelected);
        main.Slideshow.ExitCommand.Execute(null);
        Assert.NotEqual(WindowState.FullScreen, window.WindowState);
        window.Close();
    }
}
