/*
 * Binds the window to the main view model and reacts to two of its property changes. Switching
 * screens updates the scroll mode and scrolls to the top, and the slideshow's active flag toggles
 * fullscreen. The window state and focused control are saved on entry and used on exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.Views;

namespace PhotoCleaner.Avalonia;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();

		DataContext = vm;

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
				Dispatcher.UIThread.Post(() => Activate());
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
