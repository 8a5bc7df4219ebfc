/*
 * Drives the library source picker. Rebuild reads the library service's list and its default
 * library, then builds a master list of one "all libraries" item plus one item per library, and
 * records which entry each item id stands for. FilterText narrows the bound Options to the master
 * items whose display name or path contains the search. Opening the dropdown clears the search.
 * Picking an item closes the dropdown and sets SelectedEntry, with null meaning every library,
 * which re-raises the trigger's derived properties and re-marks the selected item before the
 * constructor's callback receives the new value. Options stays empty until Rebuild has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// Trigger + dropdown model for the Library tab's source picker: a compact pill
    /// showing the current selection that expands, in place, into a searchable,
    /// path-aware catalogue of every registered library.
    public class LibraryFilterPickerViewModel : BaseViewModel
    {
        private readonly ILibraryService _libraryService;
        /// <summary>
        /// Receives the new SelectedEntry after every pick, with null when the all-libraries item
        /// was chosen.
        /// </summary>
        private readonly Action<LibraryEntry?> _picked;
        private readonly List<LibraryPickerItemViewModel> _allOptions = new();
        /// <summary>
        /// Turns a picked item back into its LibraryEntry; it is cleared and refilled on every
        /// Rebuild, so it only knows the libraries present at the last rebuild.
        /// </summary>
        private readonly Dictionary<string, LibraryEntry> _entryByItemId = new();
        private string? _defaultId;
        private bool _isOpen;
        private string _filterText = string.Empty;
        private LibraryEntry? _selectedEntry;

        public ObservableCollection<LibraryPickerItemViewModel> Options { get; } = new();

        public LibraryFilterPickerViewModel(ILibraryService libraryService, Action<LibraryEntry?> picked)
        {
            _libraryService = libraryService;
            _picked = picked;
            ToggleCommand = new RelayCommand(() => IsOpen = !IsOpen);
        }

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                // Only a change from closed to open resets the search, so each opening shows the
                // full catalogue; closing leaves the old text in place until the next opening.
                if (SetProperty(ref _isOpen, value) && value)
                {
                    FilterText = string.Empty;
                }
            }
        }

        public string FilterText
        {
            get => _filterText;
            set { if (SetProperty(ref _filterText, value)) ApplyFilter(); }
        }

        /// Null means "All libraries".
        public LibraryEntry? SelectedEntry
        {
            get => _selectedEntry;
            set
            {
                // SetProperty returns false when the value equals the current one, so re-selecting
                // the same entry raises no notifications and leaves the marks as they are.
                if (!SetProperty(ref _selectedEntry, value)) return;
                RefreshTrigger();
                MarkSelected();
            }
        }

        /// <summary>
        /// A library whose name is blank falls back to a name derived from its directory path, and
        /// no selection shows the localized all-libraries label.
        /// </summary>
        public string DisplayName => SelectedEntry is { } entry
            ? (string.IsNullOrWhiteSpace(entry.Name)
                ? LibraryPickerItemViewModel.GetDisplayName(entry.DirectoryPath)
                : entry.Name)
            : Loc.LibFilterAll;

        /// <summary>
        /// With nothing selected, the subtitle shows the number of registered libraries, read at
        /// the time the property is read.
        /// </summary>
        public string Subtitle => SelectedEntry?.DirectoryPath
            ?? string.Format(Loc.LibFilterAllDescFormat, _libraryService.Libraries.Count);

        public bool IsAllSelected => SelectedEntry is null;

        /// <summary>
        /// The non-null Id check keeps an entry with a null Id from matching a null _defaultId when
        /// no default library exists.
        /// </summary>
        public bool IsDefaultSelected => SelectedEntry is { } entry && entry.Id != null && entry.Id == _defaultId;

        public bool IsPlainSelected => SelectedEntry is not null && !IsDefaultSelected;

        public string BadgeText => Loc.LibDefault;

        public ICommand ToggleCommand { get; }

        /// <summary>
        /// The default id is captured before the items are built so that each item knows whether it
        /// is the default. ApplyFilter repopulates Options, MarkSelected restores the check mark on
        /// the new item instances, and RefreshTrigger re-raises the trigger text because the
        /// library count and the default may have changed.
        /// </summary>
        public void Rebuild()
        {
            _defaultId = _libraryService.DefaultLibrary?.Id;
            var auto = _libraryService.IsDefaultAuto;

            _allOptions.Clear();
            _entryByItemId.Clear();
            _allOptions.Add(LibraryPickerItemViewModel.AllLibraries(
                _libraryService.Libraries.Count, OnPicked));

            foreach (var entry in _libraryService.Libraries)
            {
                var item = new LibraryPickerItemViewModel(
                    entry, entry.Id == _defaultId, auto, OnPicked);
                _allOptions.Add(item);
                _entryByItemId[item.Id] = entry;
            }

            ApplyFilter();
            MarkSelected();
            RefreshTrigger();
        }

        private void OnPicked(LibraryPickerItemViewModel item)
        {
            IsOpen = false;
            // An item id that is missing from the map yields null, which the picker then treats as
            // "All libraries".
            SelectedEntry = item.IsAll ? null : _entryByItemId.GetValueOrDefault(item.Id);
            _picked(SelectedEntry);
        }

        private void ApplyFilter()
        {
            Options.Clear();
            // Trimming means a whitespace-only search shows every option. For example, "  vac "
            // becomes "vac" and matches a library named "Vacation" or a path containing "vac",
            // ignoring case.
            var search = FilterText.Trim();
            foreach (var option in _allOptions)
            {
                if (search.Length == 0
                    || option.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || option.Path.Contains(search, StringComparison.OrdinalIgnoreCase))
                {
                    Options.Add(option);
                }
            }
        }

        private void MarkSelected()
        {
            foreach (var option in _allOptions)
            {
                // With an entry selected, only items whose Id equals that entry's Id are marked;
                // with none selected, only the all-libraries item is marked.
                option.IsSelected = SelectedEntry is { } selected
                    ? option.Id == selected.Id
                    : option.IsAll;
            }
        }

        /// <summary>
        /// These properties are computed from SelectedEntry and _defaultId, so SetProperty on the
        /// backing field does not notify them and they must be raised here.
        /// </summary>
        private void RefreshTrigger()
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(IsAllSelected));
            OnPropertyChanged(nameof(IsDefaultSelected));
            OnPropertyChanged(nameof(IsPlainSelected));
        }
    }
}
