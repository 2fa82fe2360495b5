/*
 * Starts the desktop app: Main configures App with platform detection and trace logging, then runs
 * it under the classic desktop lifetime.
 */
using Avalonia;

namespace HomeManager.Avalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    // También lo usa el diseñador visual.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
