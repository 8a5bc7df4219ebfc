/*
 * Represents one tile in a thumbnail strip. A real file tile is built from its path, and its Image
 * is filled in later through the generated observable property. A "+N" overflow tile is built from
 * a count, so 12 gives "+12"; its Path stays empty and IsMore is true.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// One picked media file in import-done's thumbnail strip. An item with a non-null
    /// <see cref="MoreLabel"/> is a closing "+N" tile standing for the rest of the picked
    /// files; it carries no file path.
    /// </summary>
    public sealed partial class ImportDoneThumbViewModel : BaseViewModel
    {
        public string Path { get; } = string.Empty;

        /// <summary>Decoded thumbnail.</summary>
        private Bitmap? _image;
        public Bitmap? Image { get => _image; set => SetProperty(ref _image, value); }

        /// <summary>Figure text shown on the closing "+N" tile; null for a real file item.</summary>
        public string? MoreLabel { get; }

        public bool IsMore => MoreLabel != null;

        public ImportDoneThumbViewModel(string path) => Path = path;

        public ImportDoneThumbViewModel(int moreCount) => MoreLabel = $"+{moreCount}";
    }
}
