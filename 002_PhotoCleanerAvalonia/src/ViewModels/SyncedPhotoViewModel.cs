/*
 * Wraps one synced-photo record for the gallery grid and detail panel. The constructor copies the
 * record's fields and works out the folder, origin icon, video flag and breadcrumb once; these
 * never change afterwards. Three lazy loaders fill in the rest off the UI thread:
 * LoadThumbnailAsync sets Image, LoadFullImageAsync sets FullImage, and LoadMetadataAsync sets
 * size, camera and capture time. Each loader passes its result back through the UI dispatcher. The
 * setters re-raise the derived display properties, so bindings stay in step, and ToEntry rebuilds
 * a record from the constructor-time fields only.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Core.Helpers;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Avalonia.ViewModels;

/// <summary>
/// UI wrapper around a SyncedPhotoEntry used by the phone-sync gallery.
/// Carries per-photo metadata (resolution, camera, capture time) for the detail panel.
/// </summary>
public class SyncedPhotoViewModel : BaseViewModel
{
    /// <summary>
    /// Width and Height stay null until LoadMetadataAsync fills them, so ResolutionText and
    /// HasDimensions read as empty before that.
    /// </summary>
    private int? _width;
    private int? _height;
    private string? _cameraModel;
    private DateTime? _exifTaken;
    private Bitmap? _image;
    private Bitmap? _fullImage;
    private bool _isSelected;
    private bool _isCurrent;
    /// <summary>
    /// Guards LoadMetadataAsync so the file's metadata is read at most once per item.
    /// </summary>
    private bool _metadataLoaded;

    public SyncedPhotoViewModel(
        SyncedPhotoEntry entry,
        string deviceDisplayName,
        string libraryName,
        string? libraryPath = null)
    {
        FilePath = entry.FilePath;
        // Falls back to the full file path when GetDirectoryName returns null, for example for a
        // root path, so FolderPath is never null.
        FolderPath = Path.GetDirectoryName(FilePath) ?? FilePath;
        FileName = entry.FileName;
        ThumbPath = entry.ThumbPath;
        Bytes = entry.FileSizeBytes;
        // The received time is shown in local time here; ToEntry converts it back with
        // ToUniversalTime.
        Taken = entry.ReceivedAtUtc.ToLocalTime();
        DeviceId = entry.DeviceId;
        SessionDevice = deviceDisplayName;
        // The origin icon is picked from the normalized source value.
        var normalizedSource = SyncedPhotoSource.Normalize(entry.Source);
        // Any normalized source other than import, organize or transfer, including unknown values,
        // gets the phone icon.
        var originKey = normalizedSource switch
        {
            "import" => "IcoImport",
            "organize" => "IcoOrganize",
            "transfer" => "IcoDirectories", // sender-owned folder transfer
            _ => "IcoMobile" // phone
        };
        OriginIcon = IconResources.Resolve(originKey);
        LibraryId = entry.LibraryId;
        LibraryName = libraryName;
        LibraryPath = libraryPath;
        Source = entry.Source;
        IsVideo = MediaTypeHelper.IsVideoFile(FilePath);
        if (libraryPath != null)
        {
            string rel;
            // If GetRelativePath throws, the absolute folder path is split instead, so the
            // breadcrumb then starts at the root segment.
            try { rel = Path.GetRelativePath(libraryPath, FolderPath); }
            catch { rel = FolderPath; }
            // Empty segments are dropped, so doubled or trailing separators add no blank crumbs.
            // Example: library "/lib", folder "/lib/2024/05" and file "a.jpg" give the relative
            // path "2024/05" and the breadcrumb "2024  ›  05  ›  a.jpg".
            var parts = rel
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                    StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            parts.Add(FileName);
            BreadcrumbText = string.Join("  ›  ", parts);
        }
        else
        {
            // Without a library path the breadcrumb is just the full file path.
            BreadcrumbText = FilePath;
        }
    }

    /// <summary>
    /// Id is the file path itself; there is no separate key.
    /// </summary>
    public string Id => FilePath;
    public string FilePath { get; }
    public string FolderPath { get; }
    public string FileName { get; }
    public string? ThumbPath { get; }
    public long Bytes { get; }
    public string SizeText => LibraryViewModel.FormatSize(Bytes);
    public DateTime Taken { get; }
    public string DeviceId { get; }
    public string SessionDevice { get; }
    public string LibraryId { get; }
    public string LibraryName { get; }
    public bool HasLibraryName => !string.IsNullOrWhiteSpace(LibraryName);
    public string? LibraryPath { get; }
    public bool IsVideo { get; }
    public string? Source { get; }
    public string BreadcrumbText { get; }
    /// <summary>
    /// "IMG_1.heic" gives "HEIC"; a name without an extension gives an empty badge.
    /// </summary>
    public string FormatBadge => Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant();

    public int? Width
    {
        get => _width;
        private set
        {
            // ResolutionText and HasDimensions depend on both dimensions, so a change to either
            // one re-raises them.
            if (SetProperty(ref _width, value))
            {
                OnPropertyChanged(nameof(ResolutionText));
                OnPropertyChanged(nameof(HasDimensions));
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
                OnPropertyChanged(nameof(HasDimensions));
            }
        }
    }

    public bool HasDimensions => Width != null && Height != null;

    /// <summary>
    /// Megapixels come from width times height, cast to double first so large dimensions cannot
    /// overflow int. Example: 4000 × 3000 = 12,000,000 pixels, shown as "12.0 MP". The text stays
    /// empty until both dimensions are known.
    /// </summary>
    public string ResolutionText =>
        Width is { } w && Height is { } h
            ? $"{w * (double)h / 1_000_000.0:0.0} MP"
            : string.Empty;

    /// <summary>
    /// The camera string read from the file's metadata, kept as-is.
    /// </summary>
    public string? CameraModel
    {
        get => _cameraModel;
        private set
        {
            if (SetProperty(ref _cameraModel, value))
            {
                OnPropertyChanged(nameof(HasCameraModel));
                // IsMobileOrigin is derived from the camera string, so it is re-raised whenever
                // that string changes.
                OnPropertyChanged(nameof(IsMobileOrigin));
            }
        }
    }

    public bool HasCameraModel => !string.IsNullOrWhiteSpace(CameraModel);

    /// <summary>True when <see cref="CameraModel"/> matches the mobile-device keyword table
    /// of <see cref="CameraOriginHelper"/>.</summary>
    public bool IsMobileOrigin => CameraOriginHelper.IsMobileDevice(CameraModel);

    /// <summary>EXIF capture time — distinct from <see cref="Taken"/>
    /// (the file's received time). Populated lazily
    /// via <see cref="LoadMetadataAsync"/>.</summary>
    public DateTime? ExifTaken
    {
        get => _exifTaken;
        private set
        {
            if (SetProperty(ref _exifTaken, value))
            {
                OnPropertyChanged(nameof(TakenText));
                OnPropertyChanged(nameof(HasTakenText));
            }
        }
    }

    /// <summary>
    /// Formatted with the "g" short date/time pattern of the app's current culture; empty until
    /// LoadMetadataAsync finds a capture time.
    /// </summary>
    public string TakenText => ExifTaken is { } t
        ? t.ToString("g", LocalizationManager.Instance.Culture)
        : string.Empty;

    public bool HasTakenText => ExifTaken != null;

    public Bitmap? Image
    {
        get => _image;
        private set
        {
            // Image feeds DisplayImage, so the fallback binding updates when the thumbnail
            // arrives.
            if (SetProperty(ref _image, value))
                OnPropertyChanged(nameof(DisplayImage));
        }
    }

    /// <summary>
    /// Larger preview decode of the same file, loaded lazily.
    /// </summary>
    public Bitmap? FullImage
    {
        get => _fullImage;
        private set
        {
            if (SetProperty(ref _fullImage, value))
                OnPropertyChanged(nameof(DisplayImage));
        }
    }

    /// <summary>Best available bitmap: the larger preview once loaded, else the
    /// small grid thumbnail.</summary>
    public Bitmap? DisplayImage => FullImage ?? Image;

    /// <summary>
    /// Plain bindable flags with no logic of their own; they are set from outside this class.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    /// <summary>Marks the item the gallery's selection anchor is on.</summary>
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

    /// <summary>Icon showing where this photo came from (phone / import / organize / transfer).</summary>
    public StreamGeometry OriginIcon { get; }

    /// <summary>Decodes a thumbnail for the grid. With <paramref name="large"/> the file is decoded
    /// through <see cref="OrientedBitmapLoader.LoadGridThumbAsync"/> at
    /// <paramref name="largeDecodeSize"/>; otherwise the small thumbnail decode is used.</summary>
    public async Task LoadThumbnailAsync(bool large = false, int largeDecodeSize = 1024)
    {
        // The decode runs on the thread pool. In the large case Task.Run gets a Task-returning
        // lambda and awaits the inner task, so both branches yield a Bitmap; the small path
        // decodes synchronously on the pool thread.
        var bmp = await Task.Run(() => large
            ? OrientedBitmapLoader.LoadGridThumbAsync(FilePath, IsVideo, maxSize: largeDecodeSize)
            : Task.FromResult(ReceivedPhotoItem.CreateThumbnail(FilePath, ThumbPath)));
        // With no UI dispatcher the property is set on the current thread. Otherwise the
        // assignment is sent to the UI thread, so change notifications reach bindings there.
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher is null) { Image = bmp; return; }
        await dispatcher.InvokeAsync(() => Image = bmp);
    }

    public async Task LoadFullImageAsync()
    {
        // Returns early once a large preview is loaded, so repeated calls after that do no work.
        if (_fullImage != null) return;

        var bmp = await Task.Run(() => OrientedBitmapLoader.LoadLargePreviewAsync(FilePath, IsVideo));
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher is null) { FullImage = bmp; return; }
        await dispatcher.InvokeAsync(() => FullImage = bmp);
    }

    /// <summary>Reads width, height, camera and capture time once per item.</summary>
    public async Task LoadMetadataAsync()
    {
        if (_metadataLoaded) return;
        // Set before the read so an overlapping second call returns at once instead of reading the
        // file again. If the read throws, the flag stays set and the metadata is not read again
        // for this item.
        _metadataLoaded = true;

        var info = await Task.Run(() => MediaMetadataReader.Read(FilePath, IsVideo));
        var camera = info.CameraModel;
        var dispatcher = Dispatcher.UIThread;
        if (dispatcher is null)
        {
            Width = info.Width;
            Height = info.Height;
            CameraModel = camera;
            ExifTaken = info.DateTaken;
            return;
        }

        // All four values are applied in a single UI-thread callback.
        await dispatcher.InvokeAsync(() =>
        {
            Width = info.Width;
            Height = info.Height;
            CameraModel = camera;
            ExifTaken = info.DateTaken;
        });
    }

    /// <summary>
    /// Rebuilds the record from constructor-time values only. Width, height, camera, capture time
    /// and any loaded bitmaps are not carried into it, and the local Taken is converted back to
    /// UTC.
    /// </summary>
    public SyncedPhotoEntry ToEntry() => new()
    {
        FilePath = FilePath,
        FileName = FileName,
        ThumbPath = ThumbPath,
        ReceivedAtUtc = Taken.ToUniversalTime(),
        DeviceId = DeviceId,
        FileSizeBytes = Bytes,
        LibraryId = LibraryId,
        Source = Source
    };
}
