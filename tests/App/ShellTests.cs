/*
 * The program's start as App builds it: its container resolves the main view model, and every
 * sidebar page key leads to its page view model and its view inside the main window.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Avalonia;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.Views;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Selletix.Tests.App.TestApp))]

namespace Selletix.Tests.App;

/// <summary>
/// The assembly attribute above makes the headless test framework build the app through
/// BuildAvaloniaApp.
/// </summary>
public static class TestApp
{
    /// <summary>The App builds its own container at start; its data goes to a folder of its own.</summary>
    public static Avalonia.AppBuilder BuildAvaloniaApp()
    {
        // The variable is set for the whole test process. Each build creates a new, uniquely named
        // temp folder and points it there.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("selletix-app-").FullName);
        return Avalonia.AppBuilder.Configure<PhotoCleaner.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

public class ShellTests
{
    /// <summary>The container App.ConfigureServices builds, over a fresh data folder.</summary>
    internal static ServiceProvider BuildAppServices()
    {
        // Unlike PagesTests, nothing is overridden, so the container holds only the app's own
        // registrations.
        var services = new ServiceCollection();
        PhotoCleaner.Avalonia.App.ConfigureServices(services);
        return services.BuildServiceProvider();
    }

    [AvaloniaFact]
    public void Every_page_key_opens_its_view_model_and_view_in_the_main_window()
    {
        // With using, sp is disposed before host.
        using var host = new CoreHost();
        using var sp = BuildAppServices();
        var main = sp.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();

        // The order matters: Home comes last, right after Agent, so going back at the end is
        // expected to land on AgentDownloadViewModel.
        var pages = new (string Key, Type ViewModel, Type View)[]
        {
            ("Organize", typeof(DirectorySelectionViewModel), typeof(DirectorySelectionView)),
            ("Import", typeof(ImportViewModel), typeof(ImportView)),
            ("Library", typeof(LibraryViewModel), typeof(LibraryView)),
            ("Report", typeof(SummaryReportViewModel), typeof(SummaryReportView)),
            ("History", typeof(HistoryViewModel), typeof(HistoryView)),
            ("DirectoryStats", typeof(DirectoryStatisticsViewModel), typeof(DirectoryStatisticsView)),
            ("MobileReceive", typeof(MobileReceiveViewModel), typeof(MobileReceiveView)),
            ("Recent", typeof(RecentSyncViewModel), typeof(RecentSyncView)),
            ("Messages", typeof(MessagesViewModel), typeof(MessagesView)),
            ("Share", typeof(ShareViewModel), typeof(ShareView)),
            ("Settings", typeof(SettingsViewModel), typeof(SettingsView)),
            ("About", typeof(AboutViewModel), typeof(AboutView)),
            ("Agent", typeof(AgentDownloadViewModel), typeof(AgentDownloadView)),
            ("Home", typeof(HomeViewModel), typeof(HomeView)),
        };
        foreach (var (key, viewModel, view) in pages)
        {
            main.NavigateToCommand.Execute(key);
            // Pending UI jobs run so the page switch is complete before the asserts.
            Dispatcher.UIThread.RunJobs();
            Assert.IsType(viewModel, main.CurrentViewModel);
            // The content host is found by reference equality with the current view model; First
            // throws if none matches.
            var host2 = window.GetVisualDescendants().OfType<ContentControl>()
                .First(c => ReferenceEquals(c.Content, main.CurrentViewModel));
            // Layout is forced so the page's template is applied and its UserControl appears among
            // the descendants.
            host2.UpdateLayout();
            Assert.IsType(view, host2.GetVisualDescendants().OfType<UserControl>().First());
        }
        main.NavBackCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<AgentDownloadViewModel>(main.CurrentViewModel);
        window.Close();
    }
}
