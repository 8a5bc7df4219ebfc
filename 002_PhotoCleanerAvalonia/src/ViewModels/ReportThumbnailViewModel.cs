/*
 * Represents one cell of the report's thumbnail grid. The cell is either a photo tile built from a
 * file path or a "+N" overflow tile built from a count. A photo tile starts with no image. Calling
 * LoadThumbnailAsync decodes the image on a worker thread and then publishes it through Image.
 * That change also raises HasImage, so the view can swap out its placeholder.
 */
using System.Threading.Tasks;
using PhotoCleaner.Avalonia.Services;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PhotoOrganizer.Core.Models;
namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// A single thumbnail cell on the processing report: a decoded photo, or the trailing
    /// "+N" cell. Images are decoded on demand (<see cref="LoadThumbnailAsync"/>).
    /// </summary>
    public class ReportThumbnailViewModel : BaseViewModel
    {
        public string FilePath { get; }

        /// <summary>True for the trailing "+N" cell; that cell shows <see cref="MoreText"/>.</summary>
        public bool IsMoreTile { get; }

        /// <summary>The "+N" label, meaningful only when <see cref="IsMoreTile"/>.</summary>
        public string MoreText { get; }

        private Bitmap? _image;

        public Bitmap? Image
        {
            get => _image;
            private set
            {
                // HasImage is computed from _image, so it is re-announced only when the stored
                // bitmap actually changes.
                if (SetProperty(ref _image, value))
                    OnPropertyChanged(nameof(HasImage));
            }
        }

        /// <summary>Drives the placeholder fallback when no thumbnail is available.</summary>
        public bool HasImage => _image != null;

        public ReportThumbnailViewModel(string filePath)
        {
            FilePath = filePath;
            MoreText = string.Empty;
        }

        public ReportThumbnailViewModel(int moreCount)
        {
            FilePath = string.Empty;
            IsMoreTile = true;
            MoreText = $"+{moreCount}";
        }

        /// <summary>Decodes (off the UI thread) and publishes this tile's image.</summary>
        public async Task LoadThumbnailAsync()
        {
            // Overflow tiles and tiles with an empty path have nothing to decode, so the call
            // returns without touching Image.
            if (IsMoreTile || FilePath.Length == 0) return;

            Bitmap? bmp =
                await Task.Run(() => ReceivedPhotoItem.CreateThumbnail(FilePath, null));

            Dispatcher? dispatcher = Dispatcher.UIThread;
            if (dispatcher == null)
            {
                Image = bmp;
            }
            else
            {
                // Assigning through the dispatcher keeps the property-change notifications on the
                // UI thread. A null bitmap leaves HasImage false.
                await dispatcher.InvokeAsync(() => Image = bmp);
            }
        }
    }
}
