/*
 * Starts the desktop app: builds an Avalonia app around App with platform detection, the Inter
 * font and trace logging, then runs the classic desktop lifetime.
 */
using Avalonia;
using System;

namespace SyneRen.DownloadAssistant;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.

    static AppBuilder BuildAvaloniaApp()

        => AppBuilder.Configure<App>()

            .UsePlatformDetect()

            .WithInterFont()

            .LogToTrace();

}
