/*
 * The installed-agent page: markup holds the device row, AgentInstalledView.cs builds the page and
 * AgentInstalledView.2.axaml.cs the transfer row.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class AgentInstalledView : UserControl
{
    public AgentInstalledView()
    {
        // Loads the row template first; BuildLayout then sets the page as Content.
        InitializeComponent();
        BuildLayout();
    }

    private Control CreateTransferItem(AgentTransferItemViewModel? item) => BuildAgentRow();

    private Control CreateDeviceItem(AgentDeviceItemViewModel? item) =>
        ((IDataTemplate)Resources["DeviceRow"]!).Build(item)!;
}
