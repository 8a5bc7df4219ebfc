/*
 * Models for a virtualised library grid. LibraryRowsCollection presents a read-only list whose
 * length and rows come from delegates supplied by its owner; it builds each row on first access
 * and keeps at most 128 of them in least-recently-used order. Photo rows that leave the cache, or
 * that are dropped by Reset, are deactivated, which hands each of their photos to the owner's
 * deactivate callback. The row kinds are group headers, a header row with an adjustable spacer, a
 * load-more row and photo rows holding a slice of LibraryPhotoViewModel. Each photo loads its
 * thumbnail, full preview and camera metadata on a worker thread and applies them on the UI
 * thread, using generation counters so that a result arriving after a release or a newer load is
 * disposed instead of shown.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels
{
    public abstract class LibraryGridRowViewModel : BaseViewModel
    {
        protected LibraryGridRowViewModel(int rowIndex)
        {
            RowIndex = rowIndex;
        }

        /// <summary>
        /// LibraryRowsCollection.IndexOf returns this value directly, so the factory must create
        /// each row with the same index it was asked for.
        /// </summary>
        public int RowIndex { get; }
    }

    public class LibraryGroupHeaderRowViewModel : LibraryGridRowViewModel
    {
        public LibraryGroupHeaderRowViewModel(
            int rowIndex,
            string label,
            string countText,
            System.Windows.Input.ICommand toggleGroupCommand)
            : base(rowIndex)
        {
            Label = label;
            CountText = countText;
            ToggleGroupCommand = toggleGroupCommand;
        }

        public string Label { get; }
        public string CountText { get; }
        public System.Windows.Input.ICommand? ToggleGroupCommand { get; }
    }

    public class LibraryHeaderRowViewModel : LibraryGridRowViewModel
    {
        private double _filterSpacerHeight;

        public LibraryHeaderRowViewModel(int rowIndex, double filterSpacerHeight)
            : base(rowIndex)
        {
            _filterSpacerHeight = filterSpacerHeight;
        }

        public double FilterSpacerHeight
        {
            get => _filterSpacerHeight;
            // Notifies, so the spacer height can change on a row that is already displayed without
            // rebuilding the row.
            set => SetProperty(ref _filterSpacerHeight, value);
        }
    }

    public class LibraryJumpMarkViewModel
    {
        public LibraryJumpMarkViewModel(int year, double fraction)
        {
            Year = year;
            Fraction = fraction;
        }

        public int Year { get; }
        public double Fraction { get; }
    }

    public class LibraryLoadMoreRowViewModel : LibraryGridRowViewModel
    {
        public LibraryLoadMoreRowViewModel(int rowIndex, System.Windows.Input.ICommand loadMoreCommand)
            : base(rowIndex)
        {
            LoadMoreCommand = loadMoreCommand;
        }

        public System.Windows.Input.ICommand LoadMoreCommand { get; }
    }

    public class LibraryPhotoRowViewModel : LibraryGridRowViewModel
    {
        private readonly Action<LibraryPhotoViewModel> _activatePhoto;
        private readonly Action<LibraryPhotoViewModel> _deactivatePhoto;
        private readonly Func<LibraryPhotoViewModel, string> _captionFor;
        private readonly Action<PhotoTileViewModel> _openTile;
        private readonly Action<PhotoTileViewModel> _toggleTile;
        /// <summary>
        /// Built once, the first time Tiles is read; null until then.
        /// </summary>
        private IReadOnlyList<PhotoTileViewModel>? _tiles;
        /// <summary>
        /// Guards Activate and Deactivate, so each photo's callbacks run at most once per
        /// activation.
        /// </summary>
        private bool _active;

        public LibraryPhotoRowViewModel(
            int rowIndex,
            IReadOnlyList<LibraryPhotoViewModel> photos,
            double tileSize,
            double rowHeight,
            Func<LibraryPhotoViewModel, string> captionFor,
            Action<PhotoTileViewModel> openTile,
            Action<PhotoTileViewModel> toggleTile,
            Action<LibraryPhotoViewModel> activatePhoto,
            Action<LibraryPhotoViewModel> deactivatePhoto)
            : base(rowIndex)
        {
            Photos = photos;
            TileSize = tileSize;
            RowHeight = rowHeight;
            _captionFor = captionFor;
            _openTile = openTile;
            _toggleTile = toggleTile;
            _activatePhoto = activatePhoto;
            _deactivatePhoto = deactivatePhoto;
        }

        public IReadOnlyList<LibraryPhotoViewModel> Photos { get; }
        public double TileSize { get; }
        public double RowHeight { get; }

        /// <summary>
        /// Tiles are created on first access and reused afterwards, so each caption is computed
        /// once, at that moment, through _captionFor.
        /// </summary>
        public IReadOnlyList<PhotoTileViewModel> Tiles => _tiles ??= Photos
            .Select(photo => new PhotoTileViewModel(photo, _captionFor(photo), _openTile, _toggleTile))
            .ToList();

        /// <summary>
        /// Repeated calls do nothing until Deactivate runs. The row cache calls Deactivate when it
        /// evicts or resets a row, so a row that is rebuilt later is a new instance that starts out
        /// inactive.
        /// </summary>
        public void Activate()
        {
            if (_active) return;
            _active = true;
            foreach (var photo in Photos)
            {
                _activatePhoto(photo);
            }
        }

        public void Deactivate()
        {
            if (!_active) return;
            _active = false;
            foreach (var photo in Photos)
            {
                _deactivatePhoto(photo);
            }
        }
    }

    public class LibraryPhotoViewModel : BaseViewModel
    {
        /// <summary>
        /// Every load or release of the thumbnail increments this counter; a finished load applies
        /// its bitmap only if the counter still holds the value that load took.
        /// </summary>
        private int _thumbnailGeneration;
        private Bitmap? _image;
        private int _fullImageGeneration;
        private Bitmap? _fullImage;
        private string? _cameraModel;
        private DateTime? _exifTaken;
        private int? _width;
        private int? _height;
        private bool _isSelected;
        private bool _isCurrent;
        private bool _metadataLoaded;

        /// <summary>
        /// The file path doubles as the id, so two view models for the same file have the same Id.
        /// </summary>
        public string Id => FilePath;
        public string FilePath { get; }
        public string FileName { get; }
        public string ThumbPath { get; }
        public long Bytes { get; }
        public string SizeText => LibraryViewModel.FormatSize(Bytes);
        public DateTime Taken { get; }
        public bool IsVideo { get; }
        public string LibraryId { get; }
        public string LibraryName { get; }
        public string LibraryPath { get; }
        public string FolderSub { get; }
        public string BreadcrumbText { get; }
        /// <summary>
        /// Upper-cases the extension without its dot: "IMG_1.jpeg" gives "JPEG", and a name with no
        /// extension gives an empty string.
        /// </summary>
        public string FormatBadge => System.IO.Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant();

        public Bitmap? Image
        {
            get => _image;
            private set
            {
                if (SetProperty(ref _image, value))
                {
                    OnPropertyChanged(nameof(DisplayImage));
                }
            }
        }

        public Bitmap? FullImage
        {
            get => _fullImage;
            private set
            {
                if (SetProperty(ref _fullImage, value))
                {
                    OnPropertyChanged(nameof(DisplayImage));
                }
            }
        }

        /// <summary>
        /// The full preview wins over the thumbnail whenever it is present; both setters raise this
        /// property so that the displayed image switches when either one changes.
        /// </summary>
        public Bitmap? DisplayImage => FullImage ?? Image;

        public string? CameraModel
        {
            get => _cameraModel;
            private set
            {
                if (SetProperty(ref _cameraModel, value))
                {
                    OnPropertyChanged(nameof(IsMobileOrigin));
                }
            }
        }

        public DateTime? ExifTaken
        {
            get => _exifTaken;
            private set
            {
                if (SetProperty(ref _exifTaken, value))
                {
                    OnPropertyChanged(nameof(TakenText));
                }
            }
        }

        /// <summary>
        /// EXIF date from the metadata when it has been loaded and is present, otherwise the
        /// local-time file date, formatted with the "g" pattern in the app's current culture.
        /// </summary>
        public string TakenText => (ExifTaken ?? Taken)
            .ToString("g", Services.LocalizationManager.Instance.Culture);

        public bool IsMobileOrigin => CameraOriginHelper.IsMobileDevice(CameraModel);

        public int? Width
        {
            get => _width;
            private set
            {
                if (SetProperty(ref _width, value))
                {
                    OnPropertyChanged(nameof(ResolutionText));
                }
            }
        }

        public int? Height
        {
            get => _height;
            private set
            {
                if (SetProperty(ref _height, value))
                {
                    OnPropertyChanged(nameof(ResolutionText));
                }
            }
        }

        /// <summary>
        /// Casting to double before multiplying keeps large dimensions from overflowing int. For
        /// example, 4000 × 3000 gives 12.0 MP; if either value is unknown the text is empty.
        /// </summary>
        public string ResolutionText => Width is { } w && Height is { } h
            ? $"{(double)w * h / 1_000_000:0.0} MP"
            : "";

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool IsCurrent
        {
            get => _isCurrent;
            set => SetProperty(ref _isCurrent, value);
        }

        public LibraryPhotoViewModel(LibraryContentEntry entry, LibraryEntry library)
        {
            FilePath = entry.FilePath;
            FileName = entry.FileName;
            ThumbPath = entry.ThumbPath;
            Bytes = entry.FileSizeBytes;
            // Taken is kept in local time for display; ToEntry converts it back to UTC.
            Taken = entry.TakenDateUtc.ToLocalTime();
            IsVideo = entry.IsVideo;
            LibraryId = library.Id;
            LibraryName = string.IsNullOrWhiteSpace(library.Name)
                ? LibraryPickerItemViewModel.GetDisplayName(library.DirectoryPath)
                : library.Name;
            LibraryPath = library.DirectoryPath;
            // GetDirectoryName returns null for a root path, and then the library folder stands
            // in; if no relative path can be computed, the absolute folder is used.
            var folder = System.IO.Path.GetDirectoryName(FilePath) ?? LibraryPath;
            try { FolderSub = System.IO.Path.GetRelativePath(LibraryPath, folder); }
            catch { FolderSub = folder; }
            // Example: a library at C:\Pics and a file at C:\Pics\2020\Trip\a.jpg give FolderSub
            // "2020\Trip" and the breadcrumb "2020  ›  Trip  ›  a.jpg".
            var segments = FolderSub
                .Split(new[] { System.IO.Path.DirectorySeparatorChar,
                               System.IO.Path.AltDirectorySeparatorChar },
                       StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            segments.Add(FileName);
            BreadcrumbText = string.Join("  ›  ", segments);
        }

        /// <summary>
        /// Rebuilds a content entry from the stored fields, converting Taken back to UTC.
        /// </summary>
        public LibraryContentEntry ToEntry() => new()
        {
            FilePath = FilePath,
            FileName = FileName,
            TakenDateUtc = Taken.ToUniversalTime(),
            ThumbPath = ThumbPath,
            FileSizeBytes = Bytes,
            IsVideo = IsVideo
        };

        /// <summary>
        /// The large path decodes the file itself through OrientedBitmapLoader at largeDecodeSize;
        /// otherwise ReceivedPhotoItem builds the thumbnail from ThumbPath. The generation is taken
        /// before the await and compared afterwards on the UI thread. For example, a load that
        /// takes generation 1 and is followed by a release that raises the counter to 2 finds 1 ≠ 2
        /// when it finishes, so it disposes its bitmap instead of showing it.
        /// </summary>
        public async Task LoadThumbnailAsync(bool large = false, int largeDecodeSize = 1024)
        {
            var generation = System.Threading.Interlocked.Increment(ref _thumbnailGeneration);
            var bmp = await Task.Run(() => large
                ? OrientedBitmapLoader.LoadGridThumbAsync(FilePath, IsVideo, largeDecodeSize)
                : Task.FromResult(ReceivedPhotoItem.CreateThumbnail(FilePath, ThumbPath)));
            await SetOnUiAsync(() =>
            {
                if (generation == System.Threading.Volatile.Read(ref _thumbnailGeneration))
                {
                    Image = bmp;
                }
                else
                {
                    bmp?.Dispose();
                }
            });
        }

        /// Cancel any in-flight thumbnail load and free the bitmap.
        public void ReleaseThumbnail()
        {
            // Incrementing the generation makes any load still running discard its result when it
            // completes.
            System.Threading.Interlocked.Increment(ref _thumbnailGeneration);
            var bmp = Image;
            // Bindings are told the image is gone before the bitmap is disposed, so none keeps
            // showing a disposed bitmap.
            Image = null;
            bmp?.Dispose();
        }

        public async Task LoadFullImageAsync()
        {
            // Skips the work only once a preview is stored; two calls made while nothing is stored
            // both decode, and only the later generation's bitmap is kept.
            if (_fullImage is not null) return;

            var generation = System.Threading.Interlocked.Increment(ref _fullImageGeneration);
            var bmp = await Task.Run(() => OrientedBitmapLoader.LoadLargePreviewAsync(FilePath, IsVideo));
            await SetOnUiAsync(() =>
            {
                if (generation == System.Threading.Volatile.Read(ref _fullImageGeneration))
                {
                    FullImage = bmp;
                }
                else
                {
                    bmp?.Dispose();
                }
            });
        }

        public void ReleaseFullImage()
        {
            System.Threading.Interlocked.Increment(ref _fullImageGeneration);
            var bmp = FullImage;
            FullImage = null;
            bmp?.Dispose();
        }

        public async Task LoadMetadataAsync()
        {
            // The flag is set before the await, so a call made while a read is still running
            // returns at once; it is never reset, so metadata is read at most once per instance.
            if (_metadataLoaded) return;
            _metadataLoaded = true;

            var info = await Task.Run(() => MediaMetadataReader.Read(FilePath, IsVideo));
            await SetOnUiAsync(() =>
            {
                CameraModel = info.CameraModel;
                Width = info.Width;
                Height = info.Height;
                ExifTaken = info.DateTaken;
            });
        }

        /// <summary>
        /// Runs the update directly when no UI dispatcher exists, otherwise marshals it onto the UI
        /// thread and waits for it to finish.
        /// </summary>
        private static async Task SetOnUiAsync(System.Action apply)
        {
            var dispatcher = Dispatcher.UIThread;
            if (dispatcher is null)
            {
                apply();
                return;
            }

            await dispatcher.InvokeAsync(apply);
        }
    }

    internal sealed class LibraryRowGroupInfo
    {
        public int StartRow { get; set; }
        public int StartEntryIndex { get; set; }
        public int EntryCount { get; set; }
        public int PhotoRowCount { get; set; }
        /// <summary>
        /// Exclusive end of this group's photo rows: StartRow 10 with 4 photo rows gives 14.
        /// </summary>
        public int EndRow => StartRow + PhotoRowCount;
        public string Label { get; set; } = "";
        public string CountText { get; set; } = "";
    }

    /// <summary>
    /// Implements the non-generic IList as well, so that the list control can index rows without
    /// enumerating them. It is read-only and only ever raises Reset.
    /// </summary>
    public sealed class LibraryRowsCollection : IList<LibraryGridRowViewModel>, System.Collections.IList, INotifyCollectionChanged
    {
        private const int CacheCapacity = 128;
        private readonly Func<int> _count;
        private readonly Func<int, LibraryGridRowViewModel> _factory;
        /// <summary>
        /// _cache, _cacheNodes and _cacheUseOrder always hold the same set of indices; the use
        /// order keeps the most recently read index at the front.
        /// </summary>
        private readonly Dictionary<int, LibraryGridRowViewModel> _cache = new();
        private readonly Dictionary<int, LinkedListNode<int>> _cacheNodes = new();
        private readonly LinkedList<int> _cacheUseOrder = new();

        public LibraryRowsCollection(Func<int> count, Func<int, LibraryGridRowViewModel> factory)
        {
            _count = count;
            _factory = factory;
        }

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        /// <summary>
        /// The count is read from the owner on every call and nothing else raises notifications, so
        /// the owner must call Reset whenever the count changes.
        /// </summary>
        public int Count => _count();
        public bool IsReadOnly => true;
        public bool IsFixedSize => true;
        public bool IsSynchronized => false;
        public object SyncRoot => this;

        public LibraryGridRowViewModel this[int index]
        {
            get
            {
                // The unsigned comparison rejects negative indices and indices past the end in a
                // single check.
                if ((uint)index >= (uint)Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }

                if (_cache.TryGetValue(index, out var row))
                {
                    TouchCacheEntry(index);
                    return row;
                }

                // On a miss, the row is built, placed at the front of the use order, and rows are
                // evicted from the back until at most 128 remain. For example, reading a 129th
                // distinct row evicts the row read least recently.
                row = _factory(index);
                _cache[index] = row;
                _cacheNodes[index] = _cacheUseOrder.AddFirst(index);
                while (_cache.Count > CacheCapacity && _cacheUseOrder.Last is { } lru)
                {
                    _cacheUseOrder.RemoveLast();
                    _cacheNodes.Remove(lru.Value);
                    if (_cache.Remove(lru.Value, out var evicted) &&
                        evicted is LibraryPhotoRowViewModel photoRow)
                    {
                        // Evicting a photo row deactivates it, so its photos go through the
                        // owner's deactivate callback.
                        photoRow.Deactivate();
                    }
                }
                return row;
            }
            set => throw new NotSupportedException();
        }

        object? System.Collections.IList.this[int index]
        {
            get => this[index];
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Deactivates every cached photo row before the cache is cleared, then raises Reset so the
        /// view re-reads the count and every row it shows.
        /// </summary>
        public void Reset()
        {
            foreach (var photoRow in _cache.Values.OfType<LibraryPhotoRowViewModel>())
            {
                photoRow.Deactivate();
            }
            _cache.Clear();
            _cacheNodes.Clear();
            _cacheUseOrder.Clear();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void TouchCacheEntry(int index)
        {
            if (!_cacheNodes.TryGetValue(index, out var node)) return;
            _cacheUseOrder.Remove(node);
            _cacheUseOrder.AddFirst(node);
        }

        internal int CachedRowCount => _cache.Count;

        /// <summary>
        /// Each row comes through the indexer, so enumerating a long list builds every row and
        /// evicts earlier ones beyond the capacity of 128.
        /// </summary>
        public IEnumerator<LibraryGridRowViewModel> GetEnumerator()
        {
            for (var i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Answers from the row's own RowIndex, checked only against Count, without looking the row
        /// up in the cache.
        /// </summary>
        public int IndexOf(LibraryGridRowViewModel item) => item.RowIndex < Count ? item.RowIndex : -1;
        public int IndexOf(object? value) => value is LibraryGridRowViewModel row ? IndexOf(row) : -1;
        /// <summary>
        /// Only rows currently cached count as contained.
        /// </summary>
        public bool Contains(LibraryGridRowViewModel item) => _cache.Values.Contains(item);
        public bool Contains(object? value) => value is LibraryGridRowViewModel row && Contains(row);

        public void CopyTo(LibraryGridRowViewModel[] array, int arrayIndex)
        {
            for (var i = 0; i < Count; i++)
            {
                array[arrayIndex + i] = this[i];
            }
        }

        public void CopyTo(Array array, int index)
        {
            for (var i = 0; i < Count; i++)
            {
                array.SetValue(this[i], index + i);
            }
        }

        public void Add(LibraryGridRowViewModel item) => throw new NotSupportedException();
        public int Add(object? value) => throw new NotSupportedException();
        public void Insert(int index, LibraryGridRowViewModel item) => throw new NotSupportedException();
        public void Insert(int index, object? value) => throw new NotSupportedException();
        public bool Remove(LibraryGridRowViewModel item) => throw new NotSupportedException();
        public void Remove(object? value) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
    }
}
