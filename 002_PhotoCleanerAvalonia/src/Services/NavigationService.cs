/*
 * Keeps a browser-style back/forward history of page keys and raises events that the view layer
 * handles to switch pages and restore scroll positions. NavigateTo calls record a push, which
 * drops any forward entries and caps the list at 50. GoBack and GoForward only move the index.
 * Before the current page changes, its scroll offset is read through ScrollOffsetProvider and
 * stored on the current entry, so it can be restored on return. Report parameters are kept
 * separately until the report page reads them.
 */
using PhotoCleaner.Avalonia.Models;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.Services;

public class NavigationService : INavigationService
{
    /// <summary>
    /// When a push goes past this limit, the oldest entry is removed from the front.
    /// </summary>
    private const int MaxHistoryEntries = 50;

    public event Action<string>? NavigationRequested;
    public event Action<object, Action<object>?>? ViewModelRequested;
    public event EventHandler? HistoryChanged;
    public event Action<double>? ScrollRestoreRequested;

    private readonly List<NavEntry> _history = new();
    /// <summary>
    /// A value of -1 means the history is empty; otherwise it always indexes an existing entry.
    /// </summary>
    private int _currentIndex = -1;
    private ProcessingHistory? _reportParams;

    public IReadOnlyList<NavEntry> History => _history;
    public int CurrentIndex => _currentIndex;
    public bool CanGoBack => _currentIndex > 0;
    public bool CanGoForward => _currentIndex >= 0 && _currentIndex < _history.Count - 1;

    public NavEntry? BackEntry => CanGoBack ? _history[_currentIndex - 1] : null;
    public NavEntry? ForwardEntry => CanGoForward ? _history[_currentIndex + 1] : null;

    public Func<double>? ScrollOffsetProvider { get; set; }

    /// <summary>
    /// Only seeds an empty history, so the start page becomes entry 0 without raising
    /// NavigationRequested.
    /// </summary>
    public void SeedHistory(string pageKey)
    {
        if (_history.Count > 0 || string.IsNullOrEmpty(pageKey)) return;
        _history.Add(new NavEntry(pageKey));
        _currentIndex = 0;
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NavigateTo(string viewName)
    {
        RecordPush(viewName);
        NavigationRequested?.Invoke(viewName);
    }

    /// <summary>
    /// Types with no page key still raise ViewModelRequested but leave the history unchanged.
    /// </summary>
    public void NavigateTo<T>(Action<object>? initAction = null) where T : class
    {
        var viewModelTypeName = typeof(T).Name;
        var pageKey = ViewModelPageKey(viewModelTypeName);
        if (pageKey.Length > 0) RecordPush(pageKey);
        ViewModelRequested?.Invoke(viewModelTypeName, initAction);
    }

    private static string ViewModelPageKey(string viewModelTypeName) => viewModelTypeName switch
    {
        "LibraryViewModel" => "Library",
        "HomeViewModel" => "Home",
        "DirectorySelectionViewModel" => "Organize",
        "SummaryReportViewModel" => "Report",
        "HistoryViewModel" => "History",
        "DirectoryStatisticsViewModel" => "DirectoryStats",
        "ShareViewModel" or "ReferralViewModel" => "Share",
        "MessagesViewModel" => "Messages",
        "ImportViewModel" => "Import",
        _ => string.Empty
    };

    public void NavigateToHome() => NavigateTo("Home");
    public void NavigateToDirectorySelection() => NavigateTo("Organize");
    public void NavigateToSummaryReport() => NavigateTo("Report");
    public void NavigateToHistory() => NavigateTo("History");

    /// <summary>
    /// The parameters are stored before navigating, so the report page can read them through
    /// GetReportParams when it loads.
    /// </summary>
    public void NavigateToSummaryReport(ProcessingHistory history)
    {
        SetReportParams(history);
        NavigateTo("Report");
    }

    public void GoBack() => GoTo(_currentIndex - 1);
    public void GoForward() => GoTo(_currentIndex + 1);

    public void SetReportParams(ProcessingHistory history) => _reportParams = history;
    public ProcessingHistory? GetReportParams() => _reportParams;

    /// <summary>
    /// Pushing the page that is already current adds no entry and only asks for a scroll to the
    /// top.
    /// </summary>
    private void RecordPush(string pageKey)
    {
        SaveScrollOffset();

        if (_currentIndex >= 0 && _history[_currentIndex].PageKey == pageKey)
        {
            ScrollRestoreRequested?.Invoke(0);
            return;
        }

        // Forward entries are discarded. With [Home, Library, Report] at index 1, pushing History
        // gives [Home, Library, History] at index 2.
        if (_currentIndex >= 0 && _currentIndex < _history.Count - 1)
            _history.RemoveRange(_currentIndex + 1, _history.Count - _currentIndex - 1);

        _history.Add(new NavEntry(pageKey));
        if (_history.Count > MaxHistoryEntries) _history.RemoveAt(0);
        _currentIndex = _history.Count - 1;
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Scroll restore is raised last, after the page switch, using the offset saved when that entry
    /// was left.
    /// </summary>
    private void GoTo(int index)
    {
        if (index < 0 || index >= _history.Count || index == _currentIndex) return;
        SaveScrollOffset();
        _currentIndex = index;
        var entry = _history[index];
        NavigationRequested?.Invoke(entry.PageKey);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        ScrollRestoreRequested?.Invoke(entry.ScrollOffset);
    }

    private void SaveScrollOffset()
    {
        if (_currentIndex >= 0 && _currentIndex < _history.Count && ScrollOffsetProvider != null)
            _history[_currentIndex].ScrollOffset = ScrollOffsetProvider();
    }
}
