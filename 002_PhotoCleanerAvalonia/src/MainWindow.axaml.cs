/*
 * Binds the window to the main view model and reacts to two of its property changes. Switching
 * screens updates the scroll mode and scrolls to the top, and the slideshow's active flag toggles
 * fullscreen. The window state and focused control are saved on entry and used on exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Threading;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.Views;

namespace PhotoCleaner.Avalonia;

public partial class MainWindow : Window
{
    private WindowState? _preSlideshowState;
    private Control? _preSlideshowFocus;

    public MainWindow()
    {
        InitializeComponent();
        AddPageTemplates();
        AddTransferPickerTemplates();
        AttachImportDrop();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
                Attach(vm);
        };
    }

    public MainWindow(MainViewModel vm) : this()
    {
		DataContext = vm;
    }

    private void Attach(MainViewModel vm)
    {
		UpdateMainScrollMode(vm);
		// Navigation records the page's offset and asks for it back when returning to a page;
		// the restore is posted so it lands after the posted page switch below resets it.
		vm.Navigation.ScrollOffsetProvider = () => MainScroll.Offset.Y;
		vm.Navigation.ScrollRestoreRequested += y =>
			Dispatcher.UIThread.Post(() => MainScroll.Offset = new Vector(0, y), DispatcherPriority.Background);

		vm.PropertyChanged += (s, e) =>
		{
			// Matches the property by its literal name, and any other change leaves scrolling
			// untouched.
			if (e.PropertyName == "CurrentViewModel")
			{
				UpdateMainScrollMode(vm);
				// Reset scroll position when navigating to a new view
				MainScroll.Offset = default;
			}
		};

		vm.Slideshow.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName != nameof(vm.Slideshow.IsActive))
				return;
			if (vm.Slideshow.IsActive)
			{
				_preSlideshowState = WindowState;
				_preSlideshowFocus = FocusManager?.GetFocusedElement() as Control;
				WindowState = WindowState.FullScreen;
				// Posting defers activation to a later dispatcher pass, after this handler has
				// finished.
				Dispatcher.UIThread.Post(() => { Activate(); SlideshowOverlay.Focus(); });
			}
			else
			{
				// The saved state is cleared, so a repeated exit without a new entry leaves the
				// window state alone.
				if (_preSlideshowState is { } st)
				{
					_preSlideshowState = null;
					WindowState = st;
				}
				_preSlideshowFocus?.Focus();
				_preSlideshowFocus = null;
			}
		};
	}

	/// <summary>
	/// The library page scrolls its own grid, so the window's scroller stays still there.
	/// </summary>
	private void UpdateMainScrollMode(MainViewModel vm)
	{
		MainScroll.VerticalScrollBarVisibility = vm.CurrentViewModel is LibraryViewModel
			? global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
			: global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
	}

	/// <summary>The transfer picker's rows: quick targets and the other libraries' list.</summary>
	private void AddTransferPickerTemplates()
	{
		TransferTargetsItems.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ViewTemplates.BuildItemsPanel());
		TransferTargetsItems.ItemTemplate = new FuncDataTemplate<LibraryTransferOption>((_, _) => BuildTransferLibraryItem());
		TransferOtherCombo.ItemTemplate = new FuncDataTemplate<LibraryTransferOption>((_, _) => BuildLibraryNameItem());
	}

	/// <summary>Pointer movement over the slideshow brings its toolbar back.</summary>
	private void OnSlideshowPointerMoved(object? sender, global::Avalonia.Input.PointerEventArgs e) =>
		(DataContext as MainViewModel)?.Slideshow.PokeActivity();

	/// <summary>One template per page view model, each built by its ViewTemplates builder.</summary>
	private void AddPageTemplates()
	{
		DataTemplates.Add(new FuncDataTemplate<HomeViewModel>((_, _) => ViewTemplates.BuildHome()));
		DataTemplates.Add(new FuncDataTemplate<DirectorySelectionViewModel>((_, _) => ViewTemplates.BuildDirectorySelection()));
		DataTemplates.Add(new FuncDataTemplate<ImportViewModel>((_, _) => ViewTemplates.BuildImport()));
		DataTemplates.Add(new FuncDataTemplate<LibraryViewModel>((_, _) => ViewTemplates.BuildLibrary()));
		DataTemplates.Add(new FuncDataTemplate<RecentSyncViewModel>((_, _) => ViewTemplates.BuildRecentSync()));
		DataTemplates.Add(new FuncDataTemplate<SummaryReportViewModel>((_, _) => ViewTemplates.BuildSummaryReport()));
		DataTemplates.Add(new FuncDataTemplate<HistoryViewModel>((_, _) => ViewTemplates.BuildHistory()));
		DataTemplates.Add(new FuncDataTemplate<DirectoryStatisticsViewModel>((_, _) => ViewTemplates.BuildDirectoryStatistics()));
		DataTemplates.Add(new FuncDataTemplate<AboutViewModel>((_, _) => ViewTemplates.BuildAbout()));
		DataTemplates.Add(new FuncDataTemplate<SettingsViewModel>((_, _) => ViewTemplates.BuildSettings()));
		DataTemplates.Add(new FuncDataTemplate<ShareViewModel>((_, _) => ViewTemplates.BuildShare()));
		DataTemplates.Add(new FuncDataTemplate<MessagesViewModel>((_, _) => ViewTemplates.BuildMessages()));
		DataTemplates.Add(new FuncDataTemplate<MobileReceiveViewModel>((_, _) => ViewTemplates.BuildMobileReceive()));
		DataTemplates.Add(new FuncDataTemplate<MobileComingSoonViewModel>((_, _) => ViewTemplates.BuildMobileComingSoon()));
		DataTemplates.Add(new FuncDataTemplate<AgentDownloadViewModel>((_, _) => ViewTemplates.BuildAgentDownload()));
		DataTemplates.Add(new FuncDataTemplate<AgentInstalledViewModel>((_, _) => ViewTemplates.BuildAgentInstalled()));
	}

	/// <summary>
	/// Files dragged over the window raise the Import page's drag flag (the drop overlay follows
	/// it); a drop queues them for import and opens that page. Drags out of the app's own tiles
	/// are left alone.
	/// </summary>
	private void AttachImportDrop()
	{
		AddHandler(DragDrop.DragEnterEvent, OnImportDragOver);
		AddHandler(DragDrop.DragOverEvent, OnImportDragOver);
		AddHandler(DragDrop.DragLeaveEvent, (_, _) => SetImportDragging(false));
		AddHandler(DragDrop.DropEvent, OnImportDrop);
	}

	private void SetImportDragging(bool dragging)
	{
		if (DataContext is MainViewModel vm)
			vm.ImportViewModel.IsDragging = dragging;
	}

	private void OnImportDragOver(object? sender, DragEventArgs e)
	{
		var files = !FileDragOutHelper.DragOutInProgress && e.Data.Contains(DataFormats.Files);
		SetImportDragging(files);
		e.DragEffects = files ? DragDropEffects.Copy : DragDropEffects.None;
	}

	private void OnImportDrop(object? sender, DragEventArgs e)
	{
		SetImportDragging(false);
		if (FileDragOutHelper.DragOutInProgress || DataContext is not MainViewModel vm)
			return;
		var paths = ImportFileClassifier.DroppedPaths(e.Data);
		if (paths.Count == 0)
			return;
		vm.ImportViewModel.AddPaths(paths);
		vm.NavigateToCommand.Execute("Import");
	}

	private static class ViewTemplates
	{
		/// <summary>
		/// Each builder returns a new view instance on every call, and nothing is cached.
		/// </summary>
		public static Control BuildHome() => new HomeView();
		public static Control BuildDirectorySelection() => new DirectorySelectionView();
		public static Control BuildImport() => new ImportView();
		public static Control BuildLibrary() => new LibraryView();
		public static Control BuildRecentSync() => new RecentSyncView();
		public static Control BuildSummaryReport() => new SummaryReportView();
		public static Control BuildHistory() => new HistoryView();
		public static Control BuildDirectoryStatistics() => new DirectoryStatisticsView();
		public static Control BuildAbout() => new AboutView();
		public static Control BuildSettings() => new SettingsView();
		public static Control BuildShare() => new ShareView();
		public static Control BuildMessages() => new MessagesView();
		public static Control BuildMobileReceive() => new MobileReceiveView();
		public static Control BuildMobileComingSoon() => new MobileComingSoonView();
		public static Control BuildAgentDownload() => new AgentDownloadView();
		public static Control BuildAgentInstalled() => new AgentInstalledView();
		public static Control BuildItemsPanel() => new StackPanel { Spacing = 6 };
	}
}
