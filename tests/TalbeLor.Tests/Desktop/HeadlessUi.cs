using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

namespace TalbeLor.Tests.Desktop;

/// <summary>
/// Runs test code on one dedicated Avalonia UI thread on the headless platform with Skia drawing,
/// the way the program's own headless modes (Program.2.cs) set the app up.
/// </summary>
public static class HeadlessUi
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessUi));

    // The program's App (App.axaml.cs) builds with MainWindow (step 7); until then a plain
    // application with the Fluent theme hosts the windows.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>()
        .AfterSetup(builder => builder.Instance!.Styles.Add(new FluentTheme()))
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont();

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public static T Run<T>(Func<T> action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    // The session has no Dispatch(Func<Task>): handing it the task as a result would return before
    // the task ends and lose its failures, so the task is awaited on the UI thread.
    public static void Run(Func<Task> action) => Session.Dispatch(async () => { await action(); return true; }, CancellationToken.None).GetAwaiter().GetResult();
}
