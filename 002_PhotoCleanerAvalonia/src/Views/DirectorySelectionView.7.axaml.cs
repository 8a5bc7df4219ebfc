using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Views;

public partial class DirectorySelectionView : UserControl;
