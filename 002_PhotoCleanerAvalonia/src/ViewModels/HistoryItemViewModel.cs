/*
 * Wraps one ProcessingHistory record for a list row, with a bindable IsSelected flag plus display
 * values derived from the record on every read.
 */
using System;
using System.IO;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels
{
    public class HistoryItemViewModel : BaseViewModel
    {
        private readonly ProcessingHistory _history;
        private bool _isSelected;

        public HistoryItemViewModel(ProcessingHistory history)
        {
            _history = history;
        }

        public ProcessingHistory OriginalHistory => _history;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public string StartTimeFormatted => _history.StartTime.ToString("dd/MM/yyyy HH:mm:ss");
        
        public string DurationFormatted
        {
            get
            {
                var duration = _history.EndTime - _history.StartTime;
                // Minutes and Seconds are shown zero-padded, so a run of 2 min 5 s reads 02:05;
                // runs of an hour or more are prefixed with the whole hours.
                if (duration.TotalHours >= 1)
                    return $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
                return $"{duration.Minutes:00}:{duration.Seconds:00}";
            }
        }

        /// <summary>
        /// F0 rounds to a whole number, so 97.6 becomes 98%.
        /// </summary>
        public string SuccessRateFormatted => $"{_history.SuccessRate:F0}%";
        public string SourceDirectory => _history.SourceDirectory;
        public string DestinationDirectory => _history.DestinationDirectory;
        /// <summary>
        /// A stored total of zero or less falls back to PhotoCount.
        /// </summary>
        public int TotalPhotosInRun => _history.TotalPhotosInRun > 0 ? _history.TotalPhotosInRun : _history.PhotoCount;
        public int TotalVideosInRun => _history.TotalVideosInRun;
        public int PhotoCount => _history.PhotoCount;
        public string YearRange => _history.YearRange;
        /// <summary>
        /// Trailing slashes or backslashes are trimmed first so GetFileName returns the last folder
        /// name, e.g. D:\Photos\Trips\ gives Trips. The full path is used if GetFileName yields
        /// null or an empty string.
        /// </summary>
        public string SourceDirectoryName => Path.GetFileName(_history.SourceDirectory.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : _history.SourceDirectory;
        public string DestinationDirectoryName => Path.GetFileName(_history.DestinationDirectory.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : _history.DestinationDirectory;
        public bool IsMobileSource => _history.IsMobileSource;
        public string MobileDeviceName => _history.MobileDeviceName;

        /// <summary>Returns device name for mobile sources, folder name for directory sources.</summary>
        public string SourceDisplayText => _history.IsMobileSource ? _history.MobileDeviceName : SourceDirectoryName;
    }
}
