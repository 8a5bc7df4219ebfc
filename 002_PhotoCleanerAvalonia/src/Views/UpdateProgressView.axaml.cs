/*
 * Builds the update-progress control by loading its markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
#nullable disable
namespace PhotoCleaner.Avalonia.Views;

public partial class UpdateProgressView : UserControl
{
    public UpdateProgressView()
    {
        this.InitializeComponent(true);
    }

}
