/*
 * Builds the update-progress control by loading its markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
#nullable disable
namespace PhotoCleaner.Avalonia.Views;

public class UpdateProgressView : UserControl
{
    public UpdateProgressView()
    {
        this.InitializeComponent(true);
    }

    /// <summary>
    /// With loadXaml false, no markup loads and the control stays empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
