/*
 * Holds one picked folder or loose-file batch for the import screen. It is created pending, and
 * Complete later stores the probed file list, skipped counts and thumbnails, then applies the
 * both-types filter. ApplyFilter rebuilds the counts, size, year span and the summary, skipped and
 * file-list texts from the kept files, then raises change notifications for them. The skipped
 * figures come from the probe and stay the same under every filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Models;
using PhotoOrganizer.Core.Models;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>One picked folder / file batch. Starts pending, then carries the file probe + thumbnail results.</summary>
    public sealed partial class ImportSourceViewModel : BaseViewModel
    {
        public ImportSourceKind Kind { get; }
        public string Name { get; }
        /// <summary>
        /// A GUID in "N" format, which is 32 hex digits without hyphens, so each batch has its own
        /// id.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public ICommand RemoveCommand { get; }

        /// <summary>True until the background probe completes — drives the pending spinner row.</summary>
        private bool _isPending = true;
        public bool IsPending { get => _isPending; set => SetProperty(ref _isPending, value); }

        public IReadOnlyList<ImportStagedFile> Files { get; private set; } = Array.Empty<ImportStagedFile>();
        public int PhotoCount { get; private set; }
        public int VideoCount { get; private set; }
        public long Bytes { get; private set; }
        public int? YearFrom { get; private set; }
        public int? YearTo { get; private set; }
        public int SkippedCount { get; private set; }
        public bool HasSkipped => SkippedCount > 0;
        public IReadOnlyList<string> SkippedExtensions { get; private set; } = Array.Empty<string>();
        public ObservableCollection<Bitmap> Thumbnails { get; } = new();

        public string MetaText { get; private set; } = string.Empty;
        public string SkippedText { get; private set; } = string.Empty;
        public string SkippedTooltip { get; private set; } = string.Empty;
        public string FilesTooltip { get; private set; } = string.Empty;
        public bool HasFilesTooltip => FilesTooltip.Length > 0;
        public bool IsFolder => Kind == ImportSourceKind.Folder;
        /// <summary>
        /// Unfiltered probe results. ApplyFilter always derives the public values from these, so
        /// switching filters never loses files.
        /// </summary>
        private IReadOnlyList<ImportStagedFile> _allFiles = Array.Empty<ImportStagedFile>();
        private int _baseSkippedCount;
        private IReadOnlyList<string> _baseSkippedExtensions = Array.Empty<string>();

        public ImportSourceViewModel(ImportSourceKind kind, string name, Action<ImportSourceViewModel> remove)
        {
            Kind = kind;
            Name = name;
            // The command passes this instance to the owner's callback, which performs the
            // removal.
            RemoveCommand = new RelayCommand(() => remove(this));
        }

        /// <summary>Filled in once the background probe + thumbnailing completes.</summary>
        public void Complete(IReadOnlyList<ImportStagedFile> files, int skippedCount, IReadOnlyList<string> skippedExtensions, IReadOnlyList<Bitmap> thumbnails)
        {
            _allFiles = files;
            _baseSkippedCount = skippedCount;
            _baseSkippedExtensions = skippedExtensions;
            // Thumbnails are added to the observable collection one at a time, and each add raises
            // a collection change.
            foreach (var t in thumbnails) Thumbnails.Add(t);
            IsPending = false;
            // The first summary covers every probed file, because the filter starts at both types.
            ApplyFilter(ImportMediaFilter.All);
        }

        public void ApplyFilter(ImportMediaFilter filter)
        {
            // All reuses the stored list. Video keeps files whose IsVideo is true, any other
            // value keeps the non-videos, and both of these build a new list.
            Files = filter == ImportMediaFilter.All ? _allFiles
                : _allFiles.Where(f => f.IsVideo == (filter == ImportMediaFilter.Video)).ToList();

            PhotoCount = Files.Count(f => !f.IsVideo);
            VideoCount = Files.Count(f => f.IsVideo);
            Bytes = Files.Sum(f => f.Size);
            SkippedCount = _baseSkippedCount;
            SkippedExtensions = _baseSkippedExtensions;

            // Years come from each file's modified stamp in local time, so a stamp near midnight
            // at a year boundary can land in the neighboring year.
            var years = Files.Select(f => f.ModifiedUtc.ToLocalTime().Year).ToList();
            YearFrom = years.Count > 0 ? years.Min() : null;
            YearTo = years.Count > 0 ? years.Max() : null;

            var parts = new List<string>();
            if (PhotoCount > 0) parts.Add($"{PhotoCount} {(PhotoCount == 1 ? Loc.ImportPhotoOne : Loc.ImportPhotoMany)}");
            if (VideoCount > 0) parts.Add($"{VideoCount} {(VideoCount == 1 ? Loc.ImportVideoOne : Loc.ImportVideoMany)}");
            if (Bytes > 0) parts.Add(LibraryViewModel.FormatSize(Bytes));
            // A single year shows alone, such as "2019", and a span shows as "2015–2021".
            if (YearFrom.HasValue) parts.Add(YearFrom == YearTo ? $"{YearFrom}" : $"{YearFrom}–{YearTo}");
            // Zero-valued parts are left out, and an empty list yields an empty string.
            MetaText = string.Join(" · ", parts);

            SkippedText = SkippedCount > 0 ? string.Format(Loc.ImportSkippedFormat, SkippedCount) : string.Empty;
            if (SkippedCount > 0)
            {
                var extList = string.Join(", ", SkippedExtensions.Select(e => "." + e));
                // Each extension gets a leading dot, so "jpg" becomes ".jpg". The ellipsis is
                // added when more files were skipped than extensions listed, for example 5 files
                // with 2 extensions.
                SkippedTooltip = string.Format(Loc.ImportSkippedTooltipFormat, extList + (SkippedCount > SkippedExtensions.Count ? "…" : ""));
            }
            // Only loose-file batches get this tooltip: the first 8 file names, one per line, plus
            // a "…" line when there are more.
            FilesTooltip = Kind == ImportSourceKind.LooseFiles && Files.Count > 0
                ? string.Join("\n", Files.Take(8).Select(f => Path.GetFileName(f.Path))) + (Files.Count > 8 ? "\n…" : "")
                : string.Empty;

            // The recomputed properties have plain private setters, so these explicit
            // notifications are what update the bindings.
            OnPropertyChanged(nameof(Files));
            OnPropertyChanged(nameof(PhotoCount));
            OnPropertyChanged(nameof(VideoCount));
            OnPropertyChanged(nameof(Bytes));
            OnPropertyChanged(nameof(SkippedCount));
            OnPropertyChanged(nameof(HasSkipped));
            OnPropertyChanged(nameof(MetaText));
            OnPropertyChanged(nameof(SkippedText));
            OnPropertyChanged(nameof(SkippedTooltip));
            OnPropertyChanged(nameof(FilesTooltip));
            OnPropertyChanged(nameof(HasFilesTooltip));
        }
    }
}
