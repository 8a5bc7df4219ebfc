/*
 * The Organize step's jobs through the view models as the program's container builds them, with
 * the main view model doing the navigation: organize a folder into a new library (media filter,
 * default-library prompt, progress, report), pause, resume and cancel a run, the report of a run
 * (counts, year bars, duplicates, the markdown report), verifying the run and sending its sources
 * to the trash, the history (open, delete), the libraries (add, rename, set default), the home
 * totals, the settings read back by a run, the explainer's Lottie files and the pages' views.
 * No main window is shown, so the dialog service's dialogs answer as closed (no, the first item).
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Avalonia;
using PhotoCleaner.Avalonia.Controls;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.Views;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Services;
using SkiaSharp;

namespace Selletix.Tests.App;

/// <summary>
/// Runs the Organize workflow end to end through view models resolved from the app container, with
/// navigation done by MainViewModel. The constructor builds a fresh container and main view model
/// for each test and Dispose releases the container before the host. The helpers form a chain:
/// Photos seeds four dated JPEGs, Organize fills in the page's source and a new library by date,
/// Start opens and confirms the media filter, and OrganizeIntoNewLibrary answers the first-use
/// prompt and waits around the run. Runs and scans report through the dispatcher, so every wait
/// goes through Until, which also flushes any jobs still queued once the condition holds.
/// </summary>
public sealed class OrganizeTests : IDisposable
{
    private readonly CoreHost _host = new();
    private readonly ServiceProvider _sp;
    private readonly MainViewModel _main;

    public OrganizeTests()
    {
        _sp = ShellTests.BuildAppServices();
        _main = _sp.GetRequiredService<MainViewModel>();
    }

    public void Dispose()
    {
        // The container is disposed first, then the host and its folders.
        _sp.Dispose();
        _host.Dispose();
    }

    /// <summary>
    /// Base taken time. The other photos add one year, two years, and two years and four months, so
    /// they fall in 2019, 2020 and twice in 2021.
    /// </summary>
    private static readonly DateTime Taken = new(2019, 7, 14, 15, 0, 0);

    /// <summary>Four JPEGs taken in 2019, 2020 and 2021, the last one also copied under the same name in a subfolder.</summary>
    private string Photos(string name = "photos")
    {
        var dir = _host.Path(name);
        TestMedia.Jpeg(Path.Combine(dir, "beach.jpg"), SKColors.SkyBlue, Taken);
        TestMedia.Jpeg(Path.Combine(dir, "forest.jpg"), SKColors.ForestGreen, Taken.AddYears(1));
        TestMedia.Jpeg(Path.Combine(dir, "sunset.jpg"), SKColors.OrangeRed, Taken.AddYears(2));
        TestMedia.Jpeg(Path.Combine(dir, "snow.jpg"), SKColors.White, Taken.AddYears(2).AddMonths(4));
        return dir;
    }

    /// <summary>
    /// Navigation is posted, so jobs are run before the current page is checked and cast.
    /// </summary>
    private T Open<T>(string page) where T : class
    {
        _main.NavigateToCommand.Execute(page);
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<T>(_main.CurrentViewModel);
    }

    /// <summary>Runs the dispatcher until the condition holds (the run posts its events to it).</summary>
    private static void Until(Func<bool> condition, int seconds = 30)
    {
        Ui.Until(condition, seconds);
        // Runs jobs posted by the same step that made the condition true, so the state the test
        // reads next is complete.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The Organize page with a source folder and a new library by date made from a typed path.
    /// The folder exists already: for a missing one the run asks first, and with no window the
    /// answer is no.
    /// </summary>
    private DirectorySelectionViewModel Organize(string source, string library)
    {
        Directory.CreateDirectory(library);
        var organize = Open<DirectorySelectionViewModel>("Organize");
        organize.InputDirectory = source;
        // The picker must be open and the by-date flag set before the typed path is submitted, so
        // the new library is created with that layout.
        organize.IsLibraryPickerOpen = true;
        organize.NewLibraryByDate = true;
        organize.NewDirectoryText = library;
        organize.SubmitNewDirectoryCommand.Execute(null);
        return organize;
    }

    /// <summary>Starts the run and confirms the media filter (all media).</summary>
    private static async Task Start(DirectorySelectionViewModel organize)
    {
        organize.ProcessPhotosCommand.Execute(null);
        // Starting only opens the media filter dialog; the run begins once the filter is
        // confirmed.
        Until(() => organize.IsMediaFilterDialogVisible);
        organize.DlgFilterAll = true;
        organize.FilterDlgConfirmCommand.Execute(null);
    }

    /// <summary>Organizes the photos into a new library and waits for the report page.</summary>
    private async Task<SummaryReportViewModel> OrganizeIntoNewLibrary(string source, string library)
    {
        var organize = Organize(source, library);
        // First target ever: the default-library prompt; yes makes it the default.
        Assert.True(organize.IsConfirmDialogVisible && organize.IsConfirmDialogFirstUse);
        organize.ConfirmYesCommand.Execute(null);
        // Answering yes also sets the page's output folder to the new library and enables the
        // process button.
        Assert.Equal(library, organize.OutputDirectory);
        Assert.True(organize.IsProcessButtonEnabled);
        // A new library is indexed in the background; a person starts after it.
        Until(() => !_main.ScanStatus.IsActive);
        await Start(organize);
        // Waits for the report page that has a history entry, meaning the run was recorded, and
        // then for the scan of the newly written files to end.
        Until(() => _main.CurrentViewModel is SummaryReportViewModel { HasHistory: true });
        Until(() => !_main.ScanStatus.IsActive);
        return (SummaryReportViewModel)_main.CurrentViewModel;
    }

    [AvaloniaFact]
    public async Task Organize_a_folder_into_a_new_library_by_date_and_read_its_report()
    {
        var source = Photos();
        var library = _host.Path("Library");
        var report = await OrganizeIntoNewLibrary(source, library);

        // beach.jpg lies somewhere under the 2019 folder; the search covers the folders below it.
        Assert.Single(Directory.EnumerateFiles(Path.Combine(library, "2019"), "beach.jpg", SearchOption.AllDirectories));
        var libraries = _sp.GetRequiredService<ILibraryService>();
        Assert.Equal(library, libraries.DefaultLibrary!.DirectoryPath);
        Assert.Equal(4, report.ClassifiedCount);
        // The year bars follow the taken years; 2021 holds sunset and snow.
        Assert.Equal(new[] { "2019", "2020", "2021" }, report.YearBars.Select(b => b.Label));
        Assert.Equal(2, report.YearBars.Single(b => b.Label == "2021").Count);
        Assert.Equal("Library", report.LibraryName);
        Assert.True(report.IsDefaultLibrary);
        Assert.False(report.HasReviewItems);
        Assert.True(report.HasReport, "the run's summary.md is shown");
        Assert.Contains("Execution Report", report.ReportMarkdown);
        // The report's markdown renders into a StackPanel.
        Assert.IsType<StackPanel>(SummaryReportView.RenderMarkdown(report.ReportMarkdown));
        Assert.Contains(report.LibraryThumbs, t => !t.IsMoreTile);

        // The same folder again: every file is a duplicate, skipped (the default setting).
        var organize = Open<DirectorySelectionViewModel>("Organize");
        // The page keeps the previous run's source and target.
        Assert.Equal(source, organize.InputDirectory);
        Assert.Equal(library, organize.OutputDirectory);
        await Start(organize);
        Until(() => _main.CurrentViewModel is SummaryReportViewModel r && r.DuplicateCount == 4);
        // report is the reference from the first run, so the report page updates the same view
        // model in place.
        Assert.True(report.HasDupes);
        report.ShowDuplicatesCommand.Execute(null);
        Assert.True(report.IsDialogVisible);
        // The duplicates dialog lists all four skipped files.
        Assert.Equal(4, report.DialogItems.Count);
        report.CloseDialogCommand.Execute(null);
        Assert.False(report.IsDialogVisible);
    }

    [AvaloniaFact]
    public async Task A_run_needs_an_existing_source_folder()
    {
        var organize = Open<DirectorySelectionViewModel>("Organize");
        organize.InputDirectory = string.Empty;
        Assert.False(organize.IsProcessButtonEnabled);
        // With no source, the hint asks for a source first.
        Assert.Equal(LocalizationManager.Instance.OrgSelectSource, organize.StartHintText);

        organize.ProcessPhotosCommand.Execute(null);
        // Executing the command anyway ends without processing, a sync screen or a history entry.
        Until(() => !organize.ProcessPhotosCommand.IsRunning);
        Assert.False(organize.IsProcessing);
        Assert.False(organize.IsSyncScreenVisible);
        Assert.Equal(0, _sp.GetRequiredService<IHistoryService>().GetHistoryCount());

        organize.InputDirectory = _host.Path("missing");
        Assert.False(organize.IsProcessButtonEnabled);
        organize.InputDirectory = Photos();
        // With a valid source, the hint moves on to choosing a target.
        Assert.Equal(LocalizationManager.Instance.OrgSelectTarget, organize.StartHintText);
    }

    [AvaloniaFact]
    public async Task A_run_pauses_resumes_and_cancels_into_the_stopped_view()
    {
        var source = _host.Path("many");
        for (var i = 0; i < 400; i++)
            TestMedia.Jpeg(Path.Combine(source, $"IMG_{i:0000}.jpg"), new SKColor((byte)i, 80, 160), Taken.AddDays(i));
        var organize = Organize(source, _host.Path("Library"));
        // Declines the first-use default prompt, so this library is not made the default.
        organize.ConfirmNoCommand.Execute(null);
        await Start(organize);
        Until(() => organize.SyncProcessedCount > 0);

        organize.PauseProcessCommand.Execute(null);
        Assert.True(organize.IsResumeVisible && !organize.IsPauseVisible);
        // The 300 ms lets any file already in progress finish; the count must then stay the same
        // over the next 700 ms.
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        var paused = organize.SyncProcessedCount;
        await Task.Delay(700);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(paused, organize.SyncProcessedCount);
        // A paused run still counts as processing.
        Assert.True(organize.IsProcessing);

        organize.ResumeProcessCommand.Execute(null);
        Assert.False(organize.IsResumeVisible);
        organize.CancelProcessCommand.Execute(null);
        // Cancelling leaves the page on its stopped view instead of opening a report.
        Until(() => organize.IsStoppedView);
        Assert.True(organize.IsSyncScreenVisible);
        Assert.False(organize.IsProcessing);
        Assert.IsType<DirectorySelectionViewModel>(_main.CurrentViewModel);

        // A new run hides the sync screen and shows the process form again.
        organize.NewRunCommand.Execute(null);
        Assert.False(organize.IsSyncScreenVisible);
        Assert.True(organize.IsProcessVisible);
    }

    [AvaloniaFact]
    public async Task Verify_a_run_then_send_the_verified_sources_to_the_trash()
    {
        var source = Photos();
        var report = await OrganizeIntoNewLibrary(source, _host.Path("Library"));
        var verification = report.Verification;
        // The report's verification panel is the main view model's shared instance.
        Assert.Same(_main.Verification, verification);

        report.OpenVerificationCommand.Execute(null);
        Assert.True(verification.IsPanelVisible && verification.ShowOptions);
        Assert.Equal(source, verification.SourceDirectory);
        verification.StartCommand.Execute(null);
        Until(() => verification.ShowResults);
        Assert.Equal(4, verification.Tiles.Count);
        Assert.All(verification.Tiles, t => Assert.True(t.IsOk));

        // A click on the first tile, a Shift+click on the last: the range is selected.
        verification.Tiles[0].ToggleCommand.Execute(null);
        // Stands in for the Shift key, so the next toggle selects the range from the first tile to
        // the last, giving all four.
        verification.RangeSelectModifier = true;
        verification.Tiles[^1].ToggleCommand.Execute(null);
        Assert.Equal(4, verification.SelectedCount);

        verification.RequestDeleteSourcesCommand.Execute(null);
        Assert.True(verification.IsDeleteConfirmVisible);
        verification.ConfirmDeleteCommand.Execute(null);
        // Sending to the trash removes the tiles and empties the source folder.
        Until(() => verification.Tiles.Count == 0);
        Assert.Empty(Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories));
        // The freedesktop home trash under $XDG_DATA_HOME.
        var trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash");
        // The freedesktop trash keeps each file under files and a matching .trashinfo record under
        // info.
        Assert.Contains(Directory.EnumerateFiles(Path.Combine(trash, "files")), f => f.EndsWith("beach.jpg"));
        Assert.NotEmpty(Directory.EnumerateFiles(Path.Combine(trash, "info"), "*.trashinfo"));
    }

    [AvaloniaFact]
    public async Task History_lists_the_run_opens_its_report_and_deletes_it()
    {
        var source = Photos();
        await OrganizeIntoNewLibrary(source, _host.Path("Library"));
        var history = Open<HistoryViewModel>("History");
        Until(() => history.HistoryItems.Count == 1);
        Assert.Equal(1, history.TotalHistoryCount);

        // Opening a history item navigates to its report with the run's source and counts.
        history.OpenHistory(history.HistoryItems[0]);
        Until(() => _main.CurrentViewModel is SummaryReportViewModel);
        var report = (SummaryReportViewModel)_main.CurrentViewModel;
        Assert.Equal(source, report.SourceDirectory);
        Assert.Equal(4, report.ClassifiedCount);

        // Reopened after the report, so a freshly loaded history list is the one deleted from.
        history = Open<HistoryViewModel>("History");
        Until(() => history.HistoryItems.Count == 1);
        history.HistoryItems[0].IsSelected = true;
        history.DeleteSelectedCommand.Execute(null);
        Assert.True(history.IsConfirmDeleteVisible);
        // Deleting needs the confirmation, and it removes both the list entry and the stored
        // history.
        history.ConfirmDeleteCommand.Execute(null);
        Assert.Empty(history.HistoryItems);
        Assert.Equal(0, _sp.GetRequiredService<IHistoryService>().GetHistoryCount());
    }

    [AvaloniaFact]
    public async Task Libraries_page_adds_renames_and_sets_the_default()
    {
        await OrganizeIntoNewLibrary(Photos(), _host.Path("Library"));
        var libraries = Open<DirectoryStatisticsViewModel>("DirectoryStats");
        // Waits for the single library row and for loading to end before reading its totals.
        Until(() => libraries.Rows.Count == 1 && !libraries.IsLoading);
        var row = libraries.Rows[0];
        Assert.Equal("4", row.TotalPhotosText);

        row.StartRenameCommand.Execute(null);
        Assert.True(row.IsRenaming);
        row.RenameText = "Family";
        row.ConfirmRenameCommand.Execute(null);
        var service = _sp.GetRequiredService<ILibraryService>();
        // The rename is written to the library service, not only to the row.
        Assert.Equal("Family", service.FindByPath(_host.Path("Library"))!.Name);

        libraries.OpenAddLibraryCommand.Execute(null);
        Assert.True(libraries.IsAddLibraryVisible);
        libraries.NewDirectoryText = _host.Path("Pool");
        libraries.NewLibraryName = "Pool";
        // The pool flag shows on the new row.
        libraries.NewLibraryPool = true;
        libraries.SubmitNewDirectoryCommand.Execute(null);
        Until(() => libraries.Rows.Count == 2);
        var pool = libraries.Rows.Single(r => r.DisplayName == "Pool");
        Assert.True(pool.IsPool);

        pool.SetDefaultCommand.Execute(null);
        // The default changes in the service at once; the row's default flag follows
        // asynchronously.
        Assert.Equal(_host.Path("Pool"), service.DefaultLibrary!.DirectoryPath);
        Until(() => libraries.Rows.Single(r => r.DisplayName == "Pool").IsDefault);
    }

    [AvaloniaFact]
    public async Task Home_shows_the_totals_and_its_shortcuts_open_the_pages()
    {
        await OrganizeIntoNewLibrary(Photos(), _host.Path("Library"));
        var home = Open<HomeViewModel>("Home");
        // Totals come from the single run into one library; the year range spans the first to the
        // last taken year.
        Until(() => home.TotalPhotosProcessed == "4" && home.TotalLibraries == "1");
        Assert.Equal("2019-2021", home.YearRange);

        home.NavigateToDirectorySelectionCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<DirectorySelectionViewModel>(_main.CurrentViewModel);
        home.NavigateToLibrariesCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<DirectoryStatisticsViewModel>(_main.CurrentViewModel);
    }

    [AvaloniaFact]
    public async Task Settings_are_saved_and_read_back_by_the_organize_run()
    {
        var source = Photos();
        await OrganizeIntoNewLibrary(source, _host.Path("Library"));

        var settings = Open<SettingsViewModel>("Settings");
        settings.FilterPhoto = true;
        settings.DuplicateAsk = true;
        settings.VerifyFull = true;
        settings.GenerateReports = false;
        // The settings are read back from the config service right after each property is set,
        // with no save step in between.
        var saved = _sp.GetRequiredService<IDirectoryConfigService>().GetApplicationSettings();
        Assert.Equal(PhotoOrganizer.Core.Models.ImportMediaFilter.Photo, saved.ImportMediaFilter);
        Assert.Equal(PhotoOrganizer.Core.Models.DuplicateHandling.Ask, saved.HandleDuplicates);
        Assert.Equal(PhotoOrganizer.Core.Models.CopyVerificationLevel.Full, saved.CopyVerification);
        Assert.False(saved.GenerateReports);
        Assert.True(_sp.GetRequiredService<SettingsViewModel>().DuplicateAsk, "a new settings page reads them back");

        // The run presets its filter from the settings and, in Ask mode, asks about the files the
        // library already has: with no window the prompt answers Cancel, so no run is recorded.
        var organize = Open<DirectorySelectionViewModel>("Organize");
        organize.ProcessPhotosCommand.Execute(null);
        Until(() => organize.IsMediaFilterDialogVisible);
        // The dialog starts with the photo filter taken from the saved setting.
        Assert.True(organize.DlgFilterPhoto);
        organize.FilterDlgConfirmCommand.Execute(null);
        Until(() => !organize.ProcessPhotosCommand.IsRunning);
        Assert.False(organize.IsSyncScreenVisible);
        // The count stays at 1 from the first run, so the Ask-mode run was not recorded.
        Assert.Equal(1, _sp.GetRequiredService<IHistoryService>().GetHistoryCount());
    }

    [AvaloniaFact]
    public async Task The_organize_explainer_plays_its_lottie_file_in_each_language()
    {
        foreach (var code in new[] { "fr", "en", "es", "it", "pt", "de" })
            Assert.True(AssetLoader.Exists(new Uri($"avares://Selletix/Assets/Lottie/Organize/selletix-organize_{code}.json")), code);

        // The de language selects the matching file; loading is asynchronous, hence waiting for
        // frames.
        var explainer = new OrganizeExplainer { UiLanguage = "de" };
        var window = new Window { Content = explainer, Width = 1000, Height = 700 };
        window.Show();
        var player = explainer.FindControl<SkottieView>("Player")!;
        Until(() => player.FrameCount > 0, 20);
        Assert.Equal("avares://Selletix/Assets/Lottie/Organize/selletix-organize_de.json", player.Source);
        // The step buttons seek to frames up to about 900, so the file must hold at least that
        // many.
        Assert.True(player.FrameCount >= 900, "the frames its steps seek to");

        // A step seeks into its phase.
        player.IsPlaying = false;
        explainer.FindControl<Button>("Step3")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Step3 seeks into phase 2, so phases are counted from 0.
        Assert.Equal(2, OrganizeExplainer.PhaseOf(player.Frame));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_pages_build_their_views_over_a_finished_run()
    {
        var report = await OrganizeIntoNewLibrary(Photos(), _host.Path("Library"));
        var window = new MainWindow { DataContext = _main };
        window.Show();
        foreach (var page in new[] { "Organize", "Report", "History", "DirectoryStats", "Home" })
        {
            _main.NavigateToCommand.Execute(page);
            // A page counts as built once a UserControl bound to its view model is in the window's
            // visual tree.
            Until(() => window.GetVisualDescendants().OfType<UserControl>().Any(v => ReferenceEquals(v.DataContext, _main.CurrentViewModel)));
        }
        report.OpenVerificationCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Opening verification shows the panel inside the main window.
        Assert.Contains(window.GetVisualDescendants().OfType<VerificationPanel>(), p => p.IsVisible);
        window.Close();
    }
}
