/*
 * Defines the navigation contract: changing pages by name or by view-model type, keeping a
 * back/forward history of NavEntry items with scroll offsets, and carrying report parameters
 * between pages. Views subscribe to its events to swap content, refresh the chevrons and restore
 * scroll position.
 */
using PhotoOrganizer.Core.Models;
using PhotoCleaner.Avalonia.Models;

namespace PhotoCleaner.Avalonia.Services;

public interface INavigationService
{
    event Action<string> NavigationRequested;
    event Action<object, Action<object>> ViewModelRequested;
    event EventHandler HistoryChanged;
    /// <summary>Whether the back/forward chevrons enable.</summary>
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    /// <summary>
    /// BackEntry and ForwardEntry are nullable, so callers must handle an empty side of the
    /// history.
    /// </summary>
    NavEntry? BackEntry { get; }
    NavEntry? ForwardEntry { get; }
    /// <summary>Fires with the saved offset when going Back onto a page, so it can restore
    /// where you were.</summary>
    event Action<double> ScrollRestoreRequested;
    /// <summary>The view supplies its scroll offset at record time.</summary>
    Func<double>? ScrollOffsetProvider { get; set; }

    /// <summary>History snapshot and the landed-entry index, for the back/forward dropdown.</summary>
    IReadOnlyList<NavEntry> History { get; }
    int CurrentIndex { get; }

    /// <summary>Seed the history with the start page when nothing is in it (first app open).</summary>
    void SeedHistory(string pageKey);

    void NavigateTo(string viewName);
    void NavigateTo<T>(Action<object>? initAction = null) where T : class;
    void NavigateToHome();
    void NavigateToDirectorySelection();
    void NavigateToSummaryReport();
    void NavigateToSummaryReport(ProcessingHistory history);
    void NavigateToHistory();
    void GoBack();
    void GoForward();
    void SetReportParams(ProcessingHistory history);
    /// <summary>
    /// The return is nullable, so callers must handle having no report parameters.
    /// </summary>
    ProcessingHistory? GetReportParams();
}
