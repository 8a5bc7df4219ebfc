/*
 * Keeps the scans that are running now, keyed by library folder path, each with its display name,
 * the number of items seen while walking the folder, the number indexed, and photo and video
 * counts. Begin adds a scan, ReportWalk updates its seen count, Report counts one indexed entry,
 * and End removes the scan. Each of these changes the table under a lock, then Refresh rebuilds
 * IsActive and StatusText from a copy of the table, and the matching event fires afterwards. Scans
 * are handed PauseToken; the pause command flips the shared source between paused and running, and
 * it is resumed automatically once no scan remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Core.Helpers;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// App-global record of which library folders are being scanned right now, and
    /// a cooperative pause/resume for those scans.
    public sealed class LibraryScanStatusViewModel : BaseViewModel
    {
        private readonly object _gate = new();
        /// <summary>
        /// Per-scan tuple: Name is the display name, Seen is the walk count, Indexed is the number
        /// of reported entries, and Photos plus Videos always equals Indexed.
        /// </summary>
        private readonly Dictionary<string, (string Name, int Seen, int Indexed, int Photos, int Videos)> _active = new();
        private readonly PauseTokenSource _pauseSource = new();
        private bool _isActive;
        private bool _isPaused;
        private string _statusText = string.Empty;

        public LibraryScanStatusViewModel()
        {
            TogglePauseCommand = new RelayCommand(TogglePause);
        }

        public event Action<string>? ScanStarted;
        public event Action<string, int, int>? ScanCountsChanged;
        public event Action<string>? ScanEnded;

        public bool IsActive
        {
            get => _isActive;
            private set => SetProperty(ref _isActive, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public PauseToken PauseToken => _pauseSource.Token;

        public bool IsPaused
        {
            get => _isPaused;
            private set
            {
                if (SetProperty(ref _isPaused, value))
                {
                    OnPropertyChanged(nameof(PauseTooltip));
                }
            }
        }

        public string PauseTooltip => IsPaused
            ? Loc.ScanResume
            : Loc.ScanPause;

        public ICommand TogglePauseCommand { get; }

        private LocalizationManager Loc => LocalizationManager.Instance;

        public void Begin(string libraryPath, string displayName)
        {
            lock (_gate)
            {
                // Calling Begin again for a path that is already active restarts that scan's
                // counts at zero.
                _active[libraryPath] = (displayName, 0, 0, 0, 0);
            }
            Refresh();
            ScanStarted?.Invoke(libraryPath);
        }

        public void ReportWalk(string libraryPath, int seen)
        {
            lock (_gate)
            {
                // Reports for a path that was never begun, or has already ended, are ignored and
                // trigger no refresh.
                if (!_active.TryGetValue(libraryPath, out var state)) return;
                _active[libraryPath] = (state.Name, seen, state.Indexed, state.Photos, state.Videos);
            }
            Refresh();
        }

        public void Report(string libraryPath, LibraryContentEntry entry)
        {
            int scanPhotos, scanVideos;
            lock (_gate)
            {
                if (!_active.TryGetValue(libraryPath, out var state)) return;

                // Example: with 3 photos and 1 video counted so far, a video entry gives 3 photos,
                // 2 videos and one more indexed.
                var photos = state.Photos + (entry.IsVideo ? 0 : 1);
                var videos = state.Videos + (entry.IsVideo ? 1 : 0);
                _active[libraryPath] = (state.Name, state.Seen, state.Indexed + 1, photos, videos);
                // The counts are copied out under the lock so the event carries the values from
                // this report even if another report follows at once.
                scanPhotos = photos;
                scanVideos = videos;
            }
            Refresh();
            ScanCountsChanged?.Invoke(libraryPath, scanPhotos, scanVideos);
        }

        public void End(string libraryPath)
        {
            lock (_gate)
            {
                // Removing a path that is not active is harmless; the status is still refreshed
                // and ScanEnded is still raised.
                _active.Remove(libraryPath);
            }
            Refresh();
            ScanEnded?.Invoke(libraryPath);
        }

        private void TogglePause()
        {
            if (IsPaused)
            {
                _pauseSource.Resume();
                IsPaused = false;
            }
            else
            {
                _pauseSource.Pause();
                IsPaused = true;
            }
        }

        private void Refresh()
        {
            List<(string Name, int Seen, int Indexed, int Photos, int Videos)> snapshot;
            lock (_gate)
            {
                // The table is copied under the lock so that sums and formatting run without
                // holding it.
                snapshot = _active.Values.ToList();
            }

            // Once nothing is scanning, the pause is lifted so that the next scan does not start
            // paused.
            if (snapshot.Count == 0 && IsPaused)
            {
                _pauseSource.Resume();
                IsPaused = false;
            }

            IsActive = snapshot.Count > 0;

            var seen = snapshot.Sum(s => s.Seen);
            var indexed = snapshot.Sum(s => s.Indexed);

            // Example: two scans with seen counts 120 and 80 and indexed counts 50 and 30 use the
            // many-scans format with 2, 200 and 80; a single scan shows its own name instead of a
            // count.
            StatusText = snapshot.Count switch
            {
                0 => string.Empty,
                1 => string.Format(
                    LocalizationManager.Instance.ScanStatusOneFormat,
                    snapshot[0].Name, seen, indexed),
                _ => string.Format(
                    LocalizationManager.Instance.ScanStatusManyFormat,
                    snapshot.Count, seen, indexed)
            };
        }
    }
}
