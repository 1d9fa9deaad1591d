using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace TalbeLor.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Bundled fonts are set up before the main window is created.
        Services.FontManager.UseBundled();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Views.MainWindow();
            // The activation callback may fire off the UI thread, so it is posted to the
            // dispatcher; a null main window is ignored.
            SingleInstance.Activated = arg => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => (desktop.MainWindow as Views.MainWindow)?.ActivateFromOutside(arg));
        }

        base.OnFrameworkInitializationCompleted();
    }
}
