/*
 * Starts the Avalonia desktop app with the Inter font and ReactiveUI, and logs any exception that
 * ends it as fatal before rethrowing it.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Serilog;

namespace PelraLio;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs first so that a failure while building or running the app is still logged.
        App.InitializeLogging();
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "A aplicação terminou com erro");
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "avares://Avalonia.Fonts.Inter/Assets#Inter" })
            .LogToTrace()
            .UseReactiveUI();
}
