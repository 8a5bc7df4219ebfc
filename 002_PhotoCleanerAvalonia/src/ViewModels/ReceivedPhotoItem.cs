/*
 * Represents one photo or video received from a phone. It either starts as a placeholder for a
 * transfer in progress or is built from a file already on disk. StartTransfer and SetProgress
 * drive the placeholder's circular progress angle, and Complete fills in the file details and
 * clears the placeholder state. LoadThumbnailAsync decodes thumbnails off the UI thread and
 * UnloadThumbnail releases them; the IsTrimmed flag they share stops a decode that finishes late
 * from being shown. OpenPhotoCommand hands a finished file to the system's default viewer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Core.Helpers;

namespace PhotoCleaner.Avalonia.ViewModels;

public class ReceivedPhotoItem : BaseViewModel
{
    private Bitmap? _thumbnail;
    private bool _isPlaceholder;
    private bool _isVideo;
    private bool _isTransferring;
    private bool _isTrimmed;
    private double _transferProgress;

    public ReceivedPhotoItem(string assetId, string fileName, string deviceName, bool isVideo, Guid? transferId = null)
    {
        AssetId = assetId;
        // Uses the caller's transfer id when one is given, otherwise a new random one, so every
        // item has an id.
        TransferId = transferId ?? Guid.NewGuid();
        FileName = fileName;
        DeviceName = deviceName;
        IsVideo = isVideo;
        IsPlaceholder = true;
        OpenPhotoCommand = new RelayCommand(OpenPhoto);
    }

    public ReceivedPhotoItem(string fileName, string filePath, DateTime receivedAt, string deviceName, string? thumbPath = null)
    {
        AssetId = string.Empty;
        TransferId = Guid.NewGuid();
        FileName = fileName;
        FilePath = filePath;
        ThumbPath = thumbPath;
        ReceivedAt = receivedAt;
        DeviceName = deviceName;
        // Whether the item is a video is worked out from the file path by MediaTypeHelper, not
        // taken from the caller.
        IsVideo = PhotoCleaner.Core.Helpers.MediaTypeHelper.IsVideoFile(filePath);
        IsPlaceholder = false;
        OpenPhotoCommand = new RelayCommand(OpenPhoto);
    }

    public string AssetId { get; init; }

    public Guid TransferId { get; init; }

    public string FileName { get; private set; }

    public string FilePath { get; private set; } = string.Empty;

    public string? ThumbPath { get; private set; }

    public DateTime ReceivedAt { get; private set; }

    public string DeviceName { get; private set; }

    public bool IsVideo
    {
        get => _isVideo;
        private set
        {
            // The icon flags depend on IsVideo, so they are re-announced only when the value
            // actually changes.
            if (SetProperty(ref _isVideo, value))
            {
                OnPropertyChanged(nameof(IsPhotoIconVisible));
                OnPropertyChanged(nameof(IsVideoIconVisible));
            }
        }
    }

    public bool IsPlaceholder
    {
        get => _isPlaceholder;
        private set => SetProperty(ref _isPlaceholder, value);
    }

    public bool IsTransferring
    {
        get => _isTransferring;
        private set
        {
            if (SetProperty(ref _isTransferring, value))
            {
                OnPropertyChanged(nameof(IsProgressVisible));
            }
        }
    }

    public double TransferProgress
    {
        get => _transferProgress;
        private set
        {
            if (SetProperty(ref _transferProgress, value))
            {
                // Progress from 0 to 1 maps to 0 to 360 degrees: 0.25 gives 90.
                OnPropertyChanged(nameof(ProgressAngle));
            }
        }
    }

    public double ProgressAngle => 360.0 * _transferProgress;

    /// <summary>
    /// The ring shows only while the item is still a placeholder and a transfer is running;
    /// Complete clears both.
    /// </summary>
    public bool IsProgressVisible => IsPlaceholder && _isTransferring;

    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Setting or clearing the bitmap also changes which fallback icon shows, since the
            // icons appear only when there is no thumbnail.
            if (SetProperty(ref _thumbnail, value))
            {
                OnPropertyChanged(nameof(HasThumbnail));
                OnPropertyChanged(nameof(IsPhotoIconVisible));
                OnPropertyChanged(nameof(IsVideoIconVisible));
            }
        }
    }

    public bool HasThumbnail => _thumbnail != null;

    public bool IsPhotoIconVisible => !IsVideo && !HasThumbnail;

    public bool IsVideoIconVisible => IsVideo && !HasThumbnail;

    public ICommand OpenPhotoCommand { get; }

    public void StartTransfer()
    {
        IsTransferring = true;
        // Resets near-zero progress to exactly 0 but keeps progress already reported, so calling
        // StartTransfer after SetProgress does not move the ring backwards.
        if (_transferProgress < 0.0001)
        {
            TransferProgress = 0;
        }
    }

    public void SetProgress(double value)
    {
        IsTransferring = true;
        // Out-of-range values are clamped, so 1.3 becomes 1 and -0.2 becomes 0; any progress
        // report also marks the item as transferring.
        TransferProgress = Math.Clamp(value, 0, 1);
    }

    public void Complete(string filePath, DateTime receivedAt, string? thumbPath)
    {
        FilePath = filePath;
        ReceivedAt = receivedAt;
        ThumbPath = thumbPath;
        // The video flag is worked out again from the final path, which replaces the flag the
        // placeholder was given.
        IsVideo = PhotoCleaner.Core.Helpers.MediaTypeHelper.IsVideoFile(filePath);
        IsPlaceholder = false;
        IsTransferring = false;
    }

    /// <summary>
    /// True when this item is scrolled away and has no thumbnail bitmap.
    /// Set/cleared from the UI thread only.
    /// </summary>
    public bool IsTrimmed
    {
        get => _isTrimmed;
        private set => SetProperty(ref _isTrimmed, value);
    }

    /// <summary>Marks the item as untrimmed. UI thread only.</summary>
    public void ResetTrimmed() => IsTrimmed = false;

    public async Task LoadThumbnailAsync()
    {
        // Decoding runs on the thread pool and reads FilePath and ThumbPath at that moment; for a
        // placeholder FilePath is still empty.
        var bmp = await Task.Run(() => CreateThumbnail(FilePath, ThumbPath));
        var dispatcher = Dispatcher.UIThread;

        if (dispatcher == null)
        {
            // No UI dispatcher available: assign directly.
            if (!IsTrimmed)
            {
                Thumbnail = bmp;
            }

            return;
        }

        // The trim check and the assignment run together on the UI thread, so they cannot
        // interleave with UnloadThumbnail, which is also UI-thread only.
        await dispatcher.InvokeAsync(() =>
        {
            if (IsTrimmed)
            {
                // The item was trimmed while decoding: drop the bitmap
                // without ever showing it.
                bmp?.Dispose();
                return;
            }
            Thumbnail = bmp;
        });
    }

    /// <summary>
    /// Releases the thumbnail bitmap and marks the item as trimmed so a
    /// late-finishing decode will not resurrect it. UI thread only.
    /// </summary>
    public void UnloadThumbnail()
    {
        // The flag is set before the early return, so an item with no bitmap yet still blocks a
        // decode that is in flight.
        IsTrimmed = true;
        if (_thumbnail == null)
        {
            return;
        }

        // Clearing the property first lets bindings drop the bitmap before it is disposed.
        var victim = _thumbnail;
        Thumbnail = null;
        victim.Dispose();
    }

    private void OpenPhoto()
    {
        // Placeholders and files that no longer exist are ignored without notice.
        if (!IsPlaceholder && File.Exists(FilePath))
        {
            // UseShellExecute opens the file with whatever application the system associates with
            // it.
            ShellCommands.Start(new ProcessStartInfo
            {
                FileName = FilePath,
                UseShellExecute = true
            });
        }
    }

    internal static Bitmap? CreateThumbnail(string path, string? thumbPath)
    {
        // Use the known sidecar thumbnail when it exists, otherwise look one up.
        if (string.IsNullOrWhiteSpace(thumbPath) || !File.Exists(thumbPath))
        {
            // Falls back to a lookup when the given sidecar path is blank or its file is gone.
            thumbPath = PhotoCleaner.Core.Helpers.InternalFolderHelper.GetExistingThumbnailPath(path);
        }

        if (!string.IsNullOrWhiteSpace(thumbPath) && File.Exists(thumbPath))
        {
            try
            {
                using var file = File.OpenRead(thumbPath);
                if (MediaTypeHelper.HasDecodableRasterHeader(file))
                {
                    // The header check reads from the stream, so the stream is rewound before
                    // decoding; thumbnails are scaled to 160 pixels wide.
                    file.Position = 0;
                    return Bitmap.DecodeToWidth(file, 160, BitmapInterpolationMode.HighQuality);
                }
            }
            catch
            {
                // Fall through to the original file.
            }
        }

        // Validate the real header instead of trusting the file name.
        if (MediaTypeHelper.IsVideoFile(path))
        {
            return VideoThumbnailExtractor.TryExtract(path, 160);
        }

        try
        {
            using var fallback = File.OpenRead(path);
            // A file with no known raster header that does not count as RAW gets no thumbnail, and
            // any read or decode error also yields null.
            if (!MediaTypeHelper.HasDecodableRasterHeader(fallback) &&
                !MediaTypeHelper.IsRawFile(path))
            {
                return null;
            }
            return OrientedBitmapLoader.DecodeOriented(path, 160);
        }
        catch
        {
            return null;
        }
    }
}
