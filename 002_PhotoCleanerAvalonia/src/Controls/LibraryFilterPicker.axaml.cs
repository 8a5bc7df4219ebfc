/*
 * Loads the picker's XAML layout; the layout's bindings resolve against whatever DataContext the
 * control inherits.
 */
using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Controls;

/// <summary>
/// 媒体库筛选选择控件：触发器 + Popup + 可搜索列表。
///
/// <para>
/// 搜索串绑定到 <c>FilterText</c>，列表项由 <c>Options</c> 提供，点选项执行其 <c>SelectCommand</c>。
/// </para>
/// </summary>
public partial class LibraryFilterPicker : UserControl
{
    public LibraryFilterPicker()
    {
        // Builds the XAML tree, including the named Trigger button.
        InitializeComponent();
    }
}
