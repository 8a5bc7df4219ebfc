/*
 * Code-behind for the device row, whose markup binds Name, Meta and ForgetCommand.
 */
using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Views;

public partial class AgentInstalledView : UserControl
{
    public AgentInstalledView()
    {
        // Builds the row's controls from the paired markup.
        InitializeComponent();
    }
}
