/*
 * Sets up the desktop app once the framework is ready: service notes and errors go to the
 * program's log, bundled fonts are installed, and the main window is created. Later
 * single-instance activations are forwarded to that window on the UI thread.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace TalbeLor.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // What the services note or fail at goes to the program's log.
        TalbeLor.Services.ServiceHost.Note = Services.Log.Note;
        TalbeLor.Services.ServiceHost.Error = (what, ex) => Services.Log.Error(what, ex);

        Services.FontManager.UseBundled();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new Views.MainWindow { OpenOnStart = SingleInstance.ActivateArg };
            // Posting to the dispatcher runs the window call on the UI thread whichever thread
            // raises Activated; the as-cast skips the call if MainWindow is no longer a
            // MainWindow.
            SingleInstance.Activated = arg => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => (desktop.MainWindow as Views.MainWindow)?.ActivateFromOutside(arg));
        }

        base.OnFrameworkInitializationCompleted();
    }
}
