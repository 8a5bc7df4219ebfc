/*
 * Entry point: lets Velopack handle pending updates and install hooks first, then starts the
 * Avalonia desktop app, forcing software rendering on macOS.
 */
using System;
using Avalonia;
using Velopack;

namespace PhotoCleaner.Avalonia;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any UI, since Velopack may apply an update and restart or exit the process
        // here.
        VelopackApp.Build().Run();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

        if (OperatingSystem.IsMacOS())
        {
            // Listing only Software leaves no GPU mode to try.
            builder = builder.With(new AvaloniaNativePlatformOptions{ 
                RenderingMode = new [] {
                   AvaloniaNativeRenderingMode.Software }
            });
        }

        return builder;
    }
}
