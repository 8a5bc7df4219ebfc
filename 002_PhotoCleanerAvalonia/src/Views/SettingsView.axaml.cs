using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace PhotoCleaner.Avalonia.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        this.InitializeComponent();
    }
    
}
