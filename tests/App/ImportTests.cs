/*
 * The Import page as the program builds it: files dropped on the window or on the page's drop zone
 * are queued per folder, the queue is copied or moved into the target library, a run can be
 * stopped, and choosing another library than the default asks about it by name.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Avalonia;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.Views;
using PhotoOrganizer.Core.Interfaces;
using SkiaSharp;

namespace Selletix.Tests.App;

/// <summary>
/// Exercises the Import page through headless Avalonia, with each test building its own temporary
/// CoreHost and its own application container. Folder seeds a source folder. Drag wraps paths as
/// storage items and raises a drag event on a chosen control. Queue points the import view model at
/// a library and queues a folder. Run starts a run and confirms the media filter dialog. The order
/// the code needs is: set the target library, add paths, wait until HasPending clears, start, wait
/// for the filter dialog, confirm, then wait for IsDone.
/// </summary>
public class ImportTests
{
    /// <summary>A folder with two photos, a video, a note and a hidden file.</summary>
    private static string Folder(CoreHost host, string name)
    {
        // The first test expects two photos, one video and one skipped file from this folder. Both
        // notes.txt and .hidden.jpg are written below, yet SkippedCount is 1, so one of those two
        // files is left out of every count.
        var dir = host.Path(name);
        TestMedia.Jpeg(Path.Combine(dir, "a.jpg"), SKColors.Red, new DateTime(2020, 5, 1, 10, 0, 0));
        TestMedia.Jpeg(Path.Combine(dir, "sub", "b.jpg"), SKColors.Blue, new DateTime(2021, 6, 2, 11, 0, 0));
        TestMedia.Video(dir, new DateTime(2021, 7, 3, 12, 0, 0));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
        // The content is only "x", so this file is not a real JPEG despite its extension.
        File.WriteAllText(Path.Combine(dir, ".hidden.jpg"), "x");
        return dir;
    }

    /// <summary>
    /// Raises the event synchronously on target and returns the args. The target can be the window
    /// itself or a control inside it, such as the page's drop zone.
    /// </summary>
    private static async Task<DragEventArgs> Drag(Window window, RoutedEvent<DragEventArgs> e, Interactive target, params string[] paths)
    {
        var items = new List<IStorageItem>();
        foreach (var p in paths)
            items.Add(Directory.Exists(p) ? (await window.StorageProvider.TryGetFolderFromPathAsync(p))!
                                          : (await window.StorageProvider.TryGetFileFromPathAsync(p))!);
        var data = new DataObject();
        data.Set(DataFormats.Files, items);
        // Uses the default pointer position and no key modifiers, so nothing depends on where the
        // drop lands inside the target.
        var args = new DragEventArgs(e, data, target, default, KeyModifiers.None);
        target.RaiseEvent(args);
        return args;
    }

    private static ImportViewModel Queue(CoreHost host, ServiceProvider sp, string folder)
    {
        // The copy test calls this helper but then runs main.ImportViewModel, so it relies on the
        // container returning that same instance.
        var vm = sp.GetRequiredService<ImportViewModel>();
        var lib = sp.GetRequiredService<ILibraryService>().AddOrGet(host.Path("library"), out _);
        vm.TargetLibraryId = lib.Id;
        vm.AddPaths([folder]);
        // Scanning queued paths into source rows is asynchronous; until HasPending is false,
        // Sources and the counts are incomplete.
        Ui.Until(() => !vm.HasPending);
        return vm;
    }

    /// <summary>
    /// StartCommand only opens the media filter dialog. inDialog runs while the dialog is visible
    /// so that a test can change the filter flags before the confirmation starts the run.
    /// </summary>
    private static void Run(ImportViewModel vm, Action? inDialog = null)
    {
        vm.StartCommand.Execute(null);
        Ui.Until(() => vm.IsMediaFilterDialogVisible);
        inDialog?.Invoke();
        vm.FilterDlgConfirmCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Files_dropped_on_the_window_are_queued_per_folder_and_open_the_Import_page()
    {
        using var host = new CoreHost();
        using var sp = ShellTests.BuildAppServices();
        var main = sp.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();
        var folder = Folder(host, "card");
        var loose = TestMedia.Jpeg(host.Path("loose", "c.jpg"), SKColors.Green);

        // DragOver alone sets the view model's dragging flag and the main window's overlay;
        // nothing is queued yet.
        await Drag(window, DragDrop.DragOverEvent, window, folder);
        Assert.True(main.ImportViewModel.IsDragging);
        Assert.True(main.IsDropOverlayVisible);

        // The drop carries the folder plus one loose file, which should give one row of each kind.
        await Drag(window, DragDrop.DropEvent, window, folder, loose);
        Assert.False(main.IsDropOverlayVisible);
        // Navigating to the Import page is posted to the dispatcher, so it runs here before
        // CurrentViewModel is checked.
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<ImportViewModel>(main.CurrentViewModel);
        var vm = main.ImportViewModel;
        Ui.Until(() => !vm.HasPending);

        // ToDictionary throws on a repeated Kind, so this also checks that there is exactly one
        // row per kind.
        var rows = vm.Sources.ToDictionary(s => s.Kind);
        Assert.Equal((2, 1, 1), (rows[ImportSourceKind.Folder].PhotoCount, rows[ImportSourceKind.Folder].VideoCount, rows[ImportSourceKind.Folder].SkippedCount));
        Assert.Equal("card", rows[ImportSourceKind.Folder].Name);
        Assert.Single(rows[ImportSourceKind.LooseFiles].Files);
        // The badge counts queued media: 2 photos + 1 video from the folder + 1 loose photo = 4.
        // The skipped file is not part of the count.
        Assert.Equal("4", vm.BadgeText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_drop_on_the_page_drop_zone_queues_its_paths_once()
    {
        using var host = new CoreHost();
        using var sp = ShellTests.BuildAppServices();
        var main = sp.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();
        main.NavigateToCommand.Execute("Import");
        Dispatcher.UIThread.RunJobs();
        // The layout pass builds the ImportView into the visual tree so that FindControl can reach
        // the named border.
        window.UpdateLayout();
        var zone = window.GetVisualDescendants().OfType<ImportView>().Single().FindControl<Border>("ImportDropZone")!;

        await Drag(window, DragDrop.DropEvent, zone, Folder(host, "card"));
        Ui.Until(() => !main.ImportViewModel.HasPending);
        // The zone sits inside a window that also accepts drops, as the first test shows; a single
        // row proves the same drop was not queued twice.
        Assert.Single(main.ImportViewModel.Sources);
        window.Close();
    }

    [AvaloniaFact]
    public void Copy_imports_the_queue_into_the_library_and_keeps_the_originals()
    {
        using var host = new CoreHost();
        using var sp = ShellTests.BuildAppServices();
        var main = sp.GetRequiredService<MainViewModel>();
        var vm = main.ImportViewModel;
        // StartCommand stays disabled while no source is queued.
        Assert.False(vm.StartCommand.CanExecute(null)); // nothing queued yet

        Queue(host, sp, Folder(host, "card"));
        Run(vm);
        Ui.Until(() => vm.IsDone);

        // All three media items go in (2 photos + 1 video); the note is not imported.
        Assert.Equal("3", vm.DoneCount);
        Assert.False(vm.RunStopped);
        Assert.Equal("✓", vm.BadgeText);
        Assert.True(File.Exists(host.Path("card", "a.jpg")));
        // Two thumbnails plus a "+1" tile stand for the three imported items.
        Assert.Equal(2, vm.DoneThumbs.Count(t => !t.IsMore));
        Assert.Contains(vm.DoneThumbs, t => t.MoreLabel == "+1");
        Assert.Empty(vm.Sources);

        vm.ViewInLibraryCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<LibraryViewModel>(main.CurrentViewModel);
        // Going to the Library page also returns the import page to its idle state.
        Assert.True(vm.IsIdle);
    }

    [AvaloniaFact]
    public void Move_of_photos_only_removes_their_originals_and_leaves_the_video()
    {
        using var host = new CoreHost();
        using var sp = ShellTests.BuildAppServices();
        var vm = Queue(host, sp, Folder(host, "card"));
        vm.SetModeMoveCommand.Execute(null);
        // The photo-only filter leaves the video queued but not imported, hence a done count of 2.
        Run(vm, () => vm.DlgFilterPhoto = true);
        Ui.Until(() => vm.IsDone);

        Assert.Equal("2", vm.DoneCount);
        Assert.False(File.Exists(host.Path("card", "a.jpg")));
        Assert.False(File.Exists(host.Path("card", "sub", "b.jpg")));
        Assert.Single(Directory.GetFiles(host.Path("card"), "*.mp4"));
    }

    [AvaloniaFact]
    public void Stop_ends_the_run_as_stopped_without_the_check_badge()
    {
        using var host = new CoreHost();
        using var sp = ShellTests.BuildAppServices();
        var dir = host.Path("many");
        // The byte cast gives each file a different colour and each file gets a different date, so
        // the 80 files differ from one another; the number is large enough for Stop to land before
        // the run ends.
        for (var i = 0; i < 80; i++)
            TestMedia.Jpeg(Path.Combine(dir, $"p{i}.jpg"), new SKColor((byte)i, 40, 90), new DateTime(2022, 1, 1).AddDays(i));
        var vm = Queue(host, sp, dir);
        Run(vm);
        // Stop is only sent once the run is under way, otherwise it could end before it starts.
        Ui.Until(() => vm.IsRunning);
        vm.StopCommand.Execute(null);
        Ui.Until(() => vm.IsDone);

        Assert.True(vm.RunStopped);
        Assert.True(int.Parse(vm.DoneCount) < 80);
        // A stopped run clears the badge instead of showing the check mark that a completed run
        // shows.
        Assert.Equal(string.Empty, vm.BadgeText);
    }

    [AvaloniaFact]
    public void A_new_library_other_than_the_default_asks_to_become_default_by_name()
    {
        using var host = new CoreHost();
        using var sp = ShellTests.BuildAppServices();
        var libraries = sp.GetRequiredService<ILibraryService>();
        var first = libraries.AddOrGet(host.Path("first"), out _);
        libraries.SetDefault(first.Id);
        // With a default already set and the first-use prompt already answered, the dialog below
        // must be the change-default question and not the first-use one.
        libraries.MarkDefaultPromptAnswered();
        var vm = sp.GetRequiredService<ImportViewModel>();
        var raised = new List<string?>();
        // Collects every PropertyChanged name so the test can check that the message's change
        // notification fires.
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        vm.NewDirectoryText = host.Path("second");
        vm.SubmitNewDirectoryCommand.Execute(null);

        Assert.True(vm.IsConfirmDialogVisible);
        Assert.False(vm.IsConfirmDialogFirstUse);
        Assert.False(vm.IsTargetLastImport); // no run went into either library yet
        Assert.Contains("second", vm.ConfirmChangeMessage);
        Assert.Contains(nameof(vm.ConfirmChangeMessage), raised); // the dialog's text follows the name
        vm.ConfirmYesCommand.Execute(null);
        // Yes makes the typed library the default, so the page now reports its target as the
        // default.
        Assert.Equal(vm.TargetLibraryId, libraries.DefaultLibrary!.Id);
        Assert.True(vm.IsTargetDefault);
    }
}
