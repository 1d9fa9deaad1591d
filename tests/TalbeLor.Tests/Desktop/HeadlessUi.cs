using Avalonia;
using Avalonia.Dialogs;
using Avalonia.Headless;
using TalbeLor.Desktop;

namespace TalbeLor.Tests.Desktop;

/// <summary>
/// Runs test code on one dedicated Avalonia UI thread on the headless platform with Skia drawing,
/// the way the program's own headless modes (Program.HeadlessModes.cs) set the app up.
/// </summary>
public static class HeadlessUi
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessUi));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .UseManagedSystemDialogs();

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public static T Run<T>(Func<T> action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    // Dispatch has no overload for a plain Task: given one it would hand the task back unawaited,
    // so the test's own failures would be lost.
    public static void Run(Func<Task> action) => Session.Dispatch(async () => { await action(); return true; }, CancellationToken.None).GetAwaiter().GetResult();
}
