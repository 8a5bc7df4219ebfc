/*
 * Code-behind that only builds the control's visual tree from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Desktop.Common.Services;
using PhotoCleaner.Shared.Services;

namespace PhotoCleaner.Avalonia.Views;

/// <summary>
/// 客户端下载页面
/// </summary>
public partial class AgentDownloadView : UserControl

{
    public AgentDownloadView()
    {
        // Without this call the controls defined in the markup are never created.
        InitializeComponent();
    }
}
