/*
 * Shows the local message backlog from IMessageService in day groups (today, yesterday, earlier),
 * filtered by read state and by a set of kinds, and pulls online notices through
 * IMessagesApiService. Service changes, filter choices and culture switches all lead to Rebuild.
 * Rebuild recomputes the visible set, reuses one MessageItemViewModel per message id, brings the
 * kind chips in line and raises the derived properties. Bulk actions use the service's
 * whole-backlog calls when nothing is filtered, and otherwise loop over the visible ids; they
 * never call Rebuild themselves. Online refresh runs on page entry, throttled to five minutes, or
 * on demand, and it sets the footer status text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// Desktop messages page: the local message backlog plus online notices.
    /// A view of <see cref="IMessageService"/> that rebuilds on its change notifications. Online notices
    /// are fetched when the page is entered (throttled) and via "Refresh".
    /// </summary>
    public class MessagesViewModel : BaseViewModel
    {
        private readonly IMessageService _messageService;
        private readonly IMessagesApiService _messagesApiService;
        private readonly IDialogService _dialogService;
        private readonly ILogger<MessagesViewModel> _logger;
        private readonly INavigationService? _navigationService;
        /// <summary>
        /// Pool of row view-models keyed by message id, compared case-sensitively, so a rebuild
        /// reuses a row instead of replacing it. Rebuild prunes entries whose message has left the
        /// backlog.
        /// </summary>
        private readonly Dictionary<string, MessageItemViewModel> _itemById = new(StringComparer.Ordinal);
        /// <summary>
        /// SelectFilter maps any string it does not recognise to All.
        /// </summary>
        private MessageFilter _filter;
        /// <summary>
        /// Selected kinds, any number at once; a message passes if its kind is in the set, and an
        /// empty set means no kind filtering.
        /// </summary>
        private readonly HashSet<MessageKind> _kindFilters = new();
        private bool _isFetching;
        /// <summary>
        /// Stays false until the first OnNavigatedTo, so the first visit always fetches, even when
        /// the stored fetch time is recent.
        /// </summary>
        private bool _refreshStarted;
        /// <summary>
        /// Kept so a culture change can re-render the footer for the same status without fetching
        /// again.
        /// </summary>
        private MessagesFetchStatus _lastFetchStatus;

        /// <summary>
        /// Navigation is optional: without it, rows get no library callback and OpenLibrary does
        /// nothing.
        /// </summary>
        public MessagesViewModel(
            IMessageService messageService,
            IMessagesApiService messagesApiService,
            IDialogService dialogService,
            ILogger<MessagesViewModel> logger,
            INavigationService? navigationService = null)
        {
            _navigationService = navigationService;
            _messageService = messageService;
            _messagesApiService = messagesApiService;
            _dialogService = dialogService;
            _logger = logger;

            // The string command takes the read filter from the view; the kind command takes a
            // nullable kind, where null clears every selected kind.
            SelectFilterCommand = new RelayCommand<string?>(SelectFilter);
            SelectKindFilterCommand = new RelayCommand<MessageKind?>(SelectKindFilter);
            MarkAllReadCommand = new RelayCommand(MarkVisibleRead);
            // Refresh is disabled while a fetch is running; the IsFetching setter makes this
            // predicate be checked again.
            RefreshCommand = new AsyncRelayCommand(RefreshOnlineAsync, () => !IsFetching);
            ClearReadCommand = new AsyncRelayCommand(ClearReadAsync);
            ClearAllCommand = new AsyncRelayCommand(ClearAllAsync);

            // Rebuild changes bound collections, so it runs inline when already on the UI thread
            // and is otherwise posted there.
            _messageService.Changed += (_, _) =>
            {
                if (Dispatcher.UIThread.CheckAccess())
                    Rebuild();
                else
                    Dispatcher.UIThread.Post(Rebuild);
            };
            // Any property change on the localization manager counts as a culture switch.
            LocalizationManager.Instance.PropertyChanged += (_, _) => OnLanguageChanged();

            // The status starts as Ok. With no recorded fetch time, Ok falls through to the
            // default branch and shows the unavailable text; with one, it shows the last-check
            // line.
            UpdateOnlineStatus(MessagesFetchStatus.Ok);
            Rebuild();
        }

        /// <summary>
        /// Re-stamps every localized line with the new culture. The view-models persist, so
        /// anything resolved at build time must be refreshed here (the kind-filter chips and
        /// each row's localized lines), not just the group headers.
        /// </summary>
        private void OnLanguageChanged()
        {
            // The footer is re-rendered from the remembered status, not from a new fetch.
            UpdateOnlineStatus(_lastFetchStatus);
            Rebuild();
            foreach (var filter in KindFilters)
                filter.RefreshLabel();
            // The pool also holds rows hidden by the current filters, so those are relocalized
            // too.
            foreach (var item in _itemById.Values)
                item.RefreshLocalized();
        }

        /// <summary>Lazy refresh: the page opens instantly with the backlog and the
        /// online notices fill in from a background fetch. The
        /// throttle (5 min) keeps revisits silent; <see cref="RefreshCommand"/> forces one.</summary>
        public void OnNavigatedTo()
        {
            var last = _messageService.LastOnlineFetchUtc;
            // Null means never fetched and always counts as stale. For example, a fetch six
            // minutes ago is stale and one four minutes ago is not.
            bool stale = last is null || (DateTime.UtcNow - last.Value) > TimeSpan.FromMinutes(5);
            if (_refreshStarted && !stale)
                return;
            _refreshStarted = true;
            // Fire-and-forget: RefreshOnlineAsync catches its own exceptions and always resets
            // IsFetching.
            _ = RefreshOnlineAsync();
        }

        // ---- state ---------------------------------------------------------

        /// <summary>True when the totals line has something to say (either source).</summary>
        public bool HasMessages => TotalCount > 0;
        public int TotalCount => _messageService.Messages.Count;
        public int UnreadCount => _messageService.UnreadCount;
        /// <summary>
        /// Derived from the two service counts, so it can never disagree with them.
        /// </summary>
        public int ReadCount => TotalCount - UnreadCount;
        /// <summary>
        /// Can be true while the backlog is non-empty, when the filters hide every message.
        /// </summary>
        public bool IsEmpty => Groups.Count == 0;
        public bool IsFilterAllActive => _filter == MessageFilter.All;
        public bool IsFilterUnreadActive => _filter == MessageFilter.Unread;
        public bool IsFilterReadActive => _filter == MessageFilter.Read;
        public bool HasKindFilter => _kindFilters.Count > 0;

        /// <summary>True when the visible (filter-respecting) set contains an unread message.</summary>
        public bool CanMarkAllRead => VisibleMessages().Any(m => !m.IsRead);

        /// <summary>True when the visible set contains a read message.</summary>
        public bool CanClearRead => VisibleMessages().Any(m => m.IsRead);

        /// <summary>True when the visible set is non-empty.</summary>
        public bool CanClearAll => VisibleMessages().Any();

        /// <summary>True while a kind or read-state filter hides part of the backlog.</summary>
        public bool IsFiltered => _filter != MessageFilter.All || _kindFilters.Count > 0;

        private string _onlineStatusText = string.Empty;

        /// <summary>Footer line describing the online source (last check time,
        /// not configured, sign-in required or unavailable).</summary>
        public string OnlineStatusText
        {
            get => _onlineStatusText;
            private set => SetProperty(ref _onlineStatusText, value);
        }

        /// <summary>True while the online fetch is in flight (disables refresh).</summary>
        public bool IsFetching
        {
            get => _isFetching;
            private set
            {
                // The refresh command's CanExecute is checked again only when the value actually
                // changes.
                if (SetProperty(ref _isFetching, value))
                    ((AsyncRelayCommand)RefreshCommand).NotifyCanExecuteChanged();
            }
        }

        // ---- commands ------------------------------------------------------

        public ICommand SelectFilterCommand { get; }
        public ICommand SelectKindFilterCommand { get; }
        public ICommand MarkAllReadCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ClearReadCommand { get; }
        public ICommand ClearAllCommand { get; }

        // ---- collections ---------------------------------------------------

        public ObservableCollection<MessageGroupViewModel> Groups { get; } = new();
        /// <summary>
        /// Chips are kept in kind enum order; RebuildKindFilters edits this list in place rather
        /// than replacing it.
        /// </summary>
        public ObservableCollection<MessageKindFilterViewModel> KindFilters { get; } = new();

        // ---- rebuild -------------------------------------------------------

        /// <summary>Rebuilds groups and the kind-filter chips from the current service and
        /// selection state, reusing per-message VMs matched by id so a marked-read timestamp
        /// can animate in place instead of a whole-list swap.</summary>
        private void Rebuild()
        {
            // Day buckets use local time. A message created shortly before midnight UTC can fall
            // on different local dates depending on the machine's offset.
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);
            var all = _messageService.Messages;
            // Selected kinds with no remaining message are dropped first, so neither
            // VisibleMessages nor the chip selection keeps a kind that no longer exists.
            _kindFilters.RemoveWhere(kind => all.All(m => m.Kind != kind));
            // Lazy; it is enumerated once, by the loop below.
            var visible = VisibleMessages();

            var todayItems = new List<MessageItemViewModel>();
            var yesterdayItems = new List<MessageItemViewModel>();
            var olderItems = new List<MessageItemViewModel>();
            foreach (var message in visible)
            {
                var item = GetOrCreateItem(message);
                // Compared by date only: on or after today's date is Today, yesterday's date is
                // Yesterday, the rest is Earlier. A future date also lands in Today.
                var local = message.CreatedUtc.ToLocalTime().Date;
                if (local >= today)
                    todayItems.Add(item);
                else if (local >= yesterday)
                    yesterdayItems.Add(item);
                else
                    olderItems.Add(item);
            }

            // The group objects are recreated each time, but the rows inside them come from the
            // pool. An empty bucket gets no group, so IsEmpty follows Groups.Count.
            Groups.Clear();
            if (todayItems.Count > 0) Groups.Add(new MessageGroupViewModel(Loc.MsgGroupToday, todayItems));
            if (yesterdayItems.Count > 0) Groups.Add(new MessageGroupViewModel(Loc.MsgGroupYesterday, yesterdayItems));
            if (olderItems.Count > 0) Groups.Add(new MessageGroupViewModel(Loc.MsgGroupEarlier, olderItems));

            RebuildKindFilters(all);

            // These properties are computed on read from the service and the filters, so they need
            // explicit notifications after every rebuild.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasMessages));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(UnreadCount));
            OnPropertyChanged(nameof(ReadCount));
            OnPropertyChanged(nameof(CanMarkAllRead));
            OnPropertyChanged(nameof(CanClearRead));
            OnPropertyChanged(nameof(CanClearAll));
            OnPropertyChanged(nameof(IsFiltered));

            // Drop VMs for messages that left the backlog (cleared elsewhere), then let the
            // survivors refresh their state.
            var liveIds = new HashSet<string>(_messageService.Messages.Select(m => m.Id), StringComparer.Ordinal);
            // ToList takes a copy of the keys first, because removing entries while enumerating
            // the dictionary would throw.
            foreach (var removedId in _itemById.Keys.Where(id => !liveIds.Contains(id)).ToList())
                _itemById.Remove(removedId);
            // Includes pooled rows that are not currently visible.
            foreach (var item in _itemById.Values)
                item.RefreshState();
        }

        /// <summary>One chip per kind present in the backlog, with its count, ordered by
        /// the kind enum. Chips of kinds that no longer exist are removed.</summary>
        private void RebuildKindFilters(IReadOnlyList<AppMessage> all)
        {
            // One entry per kind present, sorted by the enum's numeric value.
            var kinds = all
                .Select(m => m.Kind)
                .Distinct()
                .OrderBy(k => (int)k)
                .ToList();

            // Iterating backward keeps the indexes valid while chips of vanished kinds are
            // removed.
            for (int i = KindFilters.Count - 1; i >= 0; i--)
                if (!kinds.Contains(KindFilters[i].Kind))
                    KindFilters.RemoveAt(i);

            // After the removals, the remaining chips appear in the same order as kinds, so
            // walking forward either matches at i or inserts there. For example, chips [A, C] with
            // kinds [A, B, C] keep A, insert B at 1, then match C at 2.
            for (int i = 0; i < kinds.Count; i++)
            {
                var kind = kinds[i];
                int count = all.Count(m => m.Kind == kind);
                if (i < KindFilters.Count && KindFilters[i].Kind == kind)
                {
                    // A changed count replaces the chip with a new view-model; an unchanged count
                    // only updates its selection.
                    if (KindFilters[i].Count != count)
                        KindFilters[i] = new MessageKindFilterViewModel(kind, count, SelectKindFilter)
                        { IsSelected = _kindFilters.Contains(kind) };
                    else
                        KindFilters[i].IsSelected = _kindFilters.Contains(kind);
                }
                else
                {
                    KindFilters.Insert(i, new MessageKindFilterViewModel(kind, count, SelectKindFilter)
                    { IsSelected = _kindFilters.Contains(kind) });
                }
            }

            OnPropertyChanged(nameof(HasKindFilter));
        }

        // ---- selection handlers --------------------------------------------

        private void SelectFilter(string? filter)
        {
            // A null or unrecognised parameter selects All.
            _filter = filter switch
            {
                "unread" => MessageFilter.Unread,
                "read" => MessageFilter.Read,
                _ => MessageFilter.All
            };
            Rebuild();
            OnPropertyChanged(nameof(IsFilterAllActive));
            OnPropertyChanged(nameof(IsFilterUnreadActive));
            OnPropertyChanged(nameof(IsFilterReadActive));
            OnPropertyChanged(nameof(IsFiltered));
        }

        private void SelectKindFilter(MessageKind? kind)
        {
            // A specific kind is toggled in or out of the set. Null clears all kinds, and does
            // nothing when none are selected, which avoids a rebuild.
            if (kind is { } value)
            {
                // Remove returns false when the kind was not selected, and in that case it is
                // added.
                if (!_kindFilters.Remove(value))
                    _kindFilters.Add(value);
            }
            else if (_kindFilters.Count == 0)
            {
                return;
            }
            else
            {
                _kindFilters.Clear();
            }

            Rebuild();
            OnPropertyChanged(nameof(HasKindFilter));
        }

        /// <summary>
        /// The read-state and kind conditions must both hold; an empty kind set lets every kind
        /// through.
        /// </summary>
        private IEnumerable<AppMessage> VisibleMessages()
            => _messageService.Messages
                .Where(m => _filter switch
                {
                    MessageFilter.Unread => !m.IsRead,
                    MessageFilter.Read => m.IsRead,
                    _ => true
                })
                .Where(m => _kindFilters.Count == 0 || _kindFilters.Contains(m.Kind));

        // ---- bulk actions --------------------------------------------------

        private void MarkVisibleRead()
        {
            // With no filter, the service's bulk call covers everything; otherwise only the
            // visible unread messages are marked, one id at a time.
            if (!IsFiltered)
            {
                _messageService.MarkAllRead();
                return;
            }
            // The ids are collected into a list before marking, so the loop does not enumerate the
            // backlog while it is being changed.
            foreach (var id in VisibleMessages().Where(m => !m.IsRead).Select(m => m.Id).ToList())
                _messageService.MarkRead(id);
        }

        private async Task ClearReadAsync()
        {
            // The confirmation wording differs when a filter narrows what will be removed.
            if (!await _dialogService.ShowConfirmationAsync(
                    IsFiltered ? Loc.MsgClearReadFilteredConfirm : Loc.MsgClearReadConfirm,
                    Loc.MsgClearReadTitle))
                return;
            if (!IsFiltered)
            {
                _messageService.RemoveRead();
                return;
            }
            // Only visible read messages are removed; the ids are collected into a list before any
            // removal.
            foreach (var id in VisibleMessages().Where(m => m.IsRead).Select(m => m.Id).ToList())
                _messageService.Remove(id);
        }

        private async Task ClearAllAsync()
        {
            if (!await _dialogService.ShowConfirmationAsync(
                    IsFiltered ? Loc.MsgClearAllFilteredConfirm : Loc.MsgClearAllConfirm,
                    Loc.MsgClearAllTitle))
                return;
            if (!IsFiltered)
            {
                _messageService.Clear();
                return;
            }
            // Removes every visible message, read or unread, working from a list of ids taken
            // before the first removal.
            foreach (var id in VisibleMessages().Select(m => m.Id).ToList())
                _messageService.Remove(id);
        }

        // ---- online notices ------------------------------------------------

        /// <summary>Opens a library - the deeplink target of messages - and selects it
        /// by path. No-op when navigation is unavailable.</summary>
        private void OpenLibrary(string? libraryPath)
        {
            // The callback receives the target view-model and selects the library by path only
            // when it is a LibraryViewModel.
            _navigationService?.NavigateTo<LibraryViewModel>(vm =>
            {
                if (vm is LibraryViewModel library)
                    library.SelectLibraryByPath(libraryPath);
            });
        }

        private async Task RefreshOnlineAsync()
        {
            try
            {
                // Set inside the try so that the finally block always clears it and Refresh
                // becomes available again.
                IsFetching = true;
                // The stored last fetch time is passed along; it is null when no fetch was ever
                // recorded.
                var result = await _messagesApiService.FetchMessagesAsync(_messageService.LastOnlineFetchUtc);
                // Only an Ok result changes the backlog or the stored fetch time. Other statuses
                // keep the previous time, so the footer can still show the last successful check.
                if (result.Status == MessagesFetchStatus.Ok)
                {
                    // An empty result skips the merge but still records the fetch time below.
                    if (result.Messages.Count > 0)
                        _messageService.MergeOnlineMessages(result.Messages);
                    // Record the attempt even when nothing changed, so the footer
                    // can say when it last asked.
                    _messageService.RecordOnlineFetch(DateTime.UtcNow);
                }
                UpdateOnlineStatus(result.Status);
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown as Unavailable, which still displays the
                // previous check time when one exists.
                _logger.LogWarning(ex, "Online messages refresh failed");
                UpdateOnlineStatus(MessagesFetchStatus.Unavailable);
            }
            finally
            {
                IsFetching = false;
            }
        }

        private void UpdateOnlineStatus(MessagesFetchStatus status)
        {
            _lastFetchStatus = status;
            var last = _messageService.LastOnlineFetchUtc;
            // NotConfigured and Unauthorized always show their own text. Ok with a time, and every
            // other status, show the online tag with the relative time of the last check; with no
            // recorded time they show the unavailable text.
            OnlineStatusText = status switch
            {
                MessagesFetchStatus.Ok when last.HasValue
                    => $"{Loc.MsgOnlineTag} · {string.Format(Loc.MsgCheckedFormat, RelativeTimeFormatter.FormatAgo(last.Value))}",
                MessagesFetchStatus.NotConfigured => Loc.MsgOnlineNotConfigured,
                MessagesFetchStatus.Unauthorized => Loc.MsgOnlineUnauthorized,
                _ => last.HasValue
                    ? $"{Loc.MsgOnlineTag} · {string.Format(Loc.MsgCheckedFormat, RelativeTimeFormatter.FormatAgo(last.Value))}"
                    : Loc.MsgOnlineUnavailable
            };
        }

        // ---- item VM pool --------------------------------------------------

        private MessageItemViewModel GetOrCreateItem(AppMessage message)
        {
            // A pooled view-model is returned as it is; Rebuild calls RefreshState on it
            // afterwards.
            if (_itemById.TryGetValue(message.Id, out var existing))
                return existing;

            var item = new MessageItemViewModel(
                message,
                _messageService,
                _navigationService != null ? OpenLibrary : null);
            _itemById[message.Id] = item;
            return item;
        }
    }
}
