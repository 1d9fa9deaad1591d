using Avalonia;
using System;

namespace TalbeLor.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The path from the command line is recorded before the hand-off check, so a running
        // instance can receive it.
        SingleInstance.ActivateArg = ExpressOpen.PathFromArgs(args);

        // When another instance takes over, this one exits without building a window.
        if (SingleInstance.TryHandOff())
        {
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
                     .UsePlatformDetect()
                     .WithInterFont()
                     .LogToTrace();
}
