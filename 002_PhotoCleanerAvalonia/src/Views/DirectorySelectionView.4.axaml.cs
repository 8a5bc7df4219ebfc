/*
 * Loads the view's markup when constructed, and provides a helper that creates a vertical
 * StackPanel with two units of spacing between children.
 */
using Avalonia.Controls;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.ViewModels.Settings;

namespace PhotoCleaner.Avalonia.Views;

public partial class DirectorySelectionView : UserControl
{
	public DirectorySelectionView()
	{
		InitializeComponent();
	}

	private static StackPanel CreateSpacedPanel()
	{
		var panel = new StackPanel();
		// Spacing is set between BeginInit and EndInit so the panel finishes initialization with
		// it already applied.
		panel.BeginInit();
		panel.Spacing = 2d;
		panel.EndInit();
		return panel;
	}
}
