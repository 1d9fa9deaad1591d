/*
 * Drives the main window on Avalonia's headless platform through whole user flows: opening an
 * album, the menus, an album opened at start or handed on later, and the licence gate. Each test
 * first builds a real album on disk with Album. Then, inside HeadlessUi.Run, it shows the window
 * through Open, which turns the static SkipLicenseGate on and expects LicenseState.Current to be
 * filled. Nothing runs the UI loop by itself here, so every step is followed by Pump. Both static
 * values are changed by these tests, which is why the class sits in the "LicenceState" xUnit
 * collection.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;
using TalbeLor.Services.Licensing;
using Xunit;

namespace TalbeLor.Tests.Desktop;

/// <summary>The main window on the headless platform, opened the way the program's headless modes
/// open it (Program.HeadlessModes.cs): the licence gate skipped, so the self-test licence is in place.</summary>
[Collection("LicenceState")]
public class MainWindowTests
{
    [Fact]
    public void TheWindow_OpensAnAlbumAndShowsItsCollages()
    {
        // The album is built before HeadlessUi.Run: six collages by default, over eighteen photos.
        var album = Album(DesktopData.Folder());
        HeadlessUi.Run(() =>
        {
            var window = Open(new MainWindow { Width = 1440, Height = 900 });
            // The start panel is what shows before any album is open.
            Assert.True(window.FindControl<Control>("StartPanel")!.IsVisible);

            window.OpenAlbum(album);
            var strip = window.FindControl<CollageStrip>("Strip")!;
            // Waits for the spread's Rendered task and then the strip's Drawn task, so the asserts
            // below see finished drawing; if either takes more than 30 s, Pump gives up silently
            // and the asserts fail instead.
            Pump(window.FindControl<SpreadView>("Spread")!.Rendered);
            Pump(strip.Drawn);
            Assert.False(window.FindControl<Control>("StartPanel")!.IsVisible);
            Assert.Equal(6, strip.TileCount);
            // Built from the same resource format, "collage 1 of 6", so the check holds in any
            // language.
            Assert.Equal(string.Format(Strings.CollageOf, 1, 6), Text(window, "CollageText"));
            Assert.Equal("Seaside", Text(window, "AlbumTitle"));
            Assert.NotNull(window.CaptureRenderedFrame());

            // The click is raised as a routed event rather than as mouse input; Pump then lets the
            // handler and bindings update the text to 2 of 6.
            window.FindControl<Button>("NextButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Pump();
            Assert.Equal(string.Format(Strings.CollageOf, 2, 6), Text(window, "CollageText"));
            window.Close();
        });
    }

    [Fact]
    public void TheMenus_AfterFile_AreBuiltForTheAlbumAsTheyOpen()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(() =>
        {
            var window = Open(new MainWindow());
            var menus = window.FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>().ToList();
            Assert.Equal([Strings.File, Strings.Edit, Strings.View, Strings.Template, Strings.Proofing, Strings.Help],
                menus.Select(m => (string)m.Header!));

            // Opens the submenu and pumps, because the rows are built as the menu opens; Single
            // fails on a missing or repeated header; the menu is closed again before the row is
            // returned.
            MenuItem Row(MenuItem menu, string header)
            {
                menu.IsSubMenuOpen = true;
                Pump();
                var row = menu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == header);
                menu.IsSubMenuOpen = false;
                return row;
            }
            // menus[1] is Edit and menus[2] is View, by the order asserted above; with no album
            // open, the edit row is disabled.
            Assert.False(Row(menus[1], Strings.EditThisCollage).IsEnabled);
            window.OpenAlbum(album);
            Pump();
            Assert.True(Row(menus[1], Strings.EditThisCollage).IsEnabled);
            Assert.False(Row(menus[2], Strings.Timeline).IsChecked);

            // No Pump is needed between the click and the visibility check; Row reopens View so
            // the check mark is read from freshly built rows.
            Row(menus[2], Strings.Timeline).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.True(window.FindControl<Control>("Timeline")!.IsVisible);
            Assert.True(Row(menus[2], Strings.Timeline).IsChecked);
            window.Close();
        });
    }

    [Fact]
    public void AnAlbumNamedAtStart_OrHandedOnByALaterStart_Opens()
    {
        var first = Album(DesktopData.Folder(), 2);
        var second = Album(DesktopData.Folder(), 3, "Harbour");
        HeadlessUi.Run(() =>
        {
            // OpenOnStart is set before Open calls Show, so the album is already open when Open's
            // Pump returns.
            var window = Open(new MainWindow { OpenOnStart = first });
            Assert.Equal("Seaside", Text(window, "AlbumTitle"));

            // A second album, with three collages and another title, replaces the first once the
            // dispatcher has run.
            window.ActivateFromOutside(second);
            Pump();
            Assert.Equal("Harbour", Text(window, "AlbumTitle"));
            window.Close();
        });
    }

    [Fact]
    public void TheGate_RefusedByTheServer_ShowsTheActivationWindow_AndOpensNothing()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(() =>
        {
            // The licence file goes to the shared data directory; the finally block deletes it
            // even when an assert fails.
            var store = new LicenseStore(AppPaths.DataDir);
            store.Save(new StoredLicense { Key = "GALREVIK-TEST-" + Guid.NewGuid().ToString("N")[..8] });
            // The gate is turned on and any current licence is cleared; Open is not used below
            // because it would skip the gate again.
            MainWindow.SkipLicenseGate = false;
            LicenseState.Current = null;
            try
            {
                var window = new MainWindow { OpenOnStart = album };
                var closed = false;
                window.Closed += (_, _) => closed = true;
                window.Show();
                ActivationWindow? activation = null;
                var clock = Stopwatch.StartNew();
                // Pumps for up to 20 s until the window owns an ActivationWindow; the gate's
                // result can take several passes to arrive.
                while (activation is null && clock.ElapsedMilliseconds < 20000)
                {
                    Pump();
                    activation = window.OwnedWindows.OfType<ActivationWindow>().FirstOrDefault();
                }

                Assert.NotNull(activation);
                Assert.False(string.IsNullOrEmpty(activation.FindControl<TextBlock>("InfoText")!.Text));
                // After the refusal the saved key is gone from the store, no licence is current,
                // and the album named in OpenOnStart has not replaced the start panel.
                Assert.Null(store.Load());
                Assert.Null(LicenseState.Current);
                Assert.True(window.FindControl<Control>("StartPanel")!.IsVisible);

                // Leaving the activation window without a licence closes the program.
                activation.Close();
                // Pump lets the close of the activation window reach the main window's Closed
                // handler.
                Pump();
                Assert.True(closed);
            }
            finally
            {
                store.Delete();
            }
        });
    }

    /// <summary>The window shown with the gate skipped, as the headless modes show it.</summary>
    internal static MainWindow Open(MainWindow window)
    {
        // Set before Show, because the gate is checked when the window is shown.
        MainWindow.SkipLicenseGate = true;
        window.Show();
        Pump();
        Assert.NotNull(LicenseState.Current);
        return window;
    }

    /// <summary>
    /// Throws a NullReferenceException if there is no TextBlock of that name.
    /// </summary>
    internal static string? Text(Window window, string name) => window.FindControl<TextBlock>(name)!.Text;

    /// <summary>Runs the UI thread's jobs, with render ticks, until the task is done (at most 30 s).</summary>
    internal static void Pump(Task? until = null)
    {
        // Runs at least one pass; with no task it stops after that one pass, otherwise it sleeps
        // 15 ms between passes until the task completes or 30 s pass, without throwing on timeout.
        var clock = Stopwatch.StartNew();
        do
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (until is null || until.IsCompleted) break;
            Thread.Sleep(15);
        }
        while (clock.ElapsedMilliseconds < 30000);
        // Runs the jobs queued by the last render tick or by the task's continuations.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses and lets go of a mouse button at a point of the window (<paramref name="times"/>
    /// for a double click), then lets the window answer.</summary>
    internal static void Press(Window window, Point at, MouseButton button = MouseButton.Left, int times = 1,
        RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Work left over from the last step would run between the presses of a double click and
        // could stretch them past the double-click time, so it runs first.
        if (times > 1) Pump(Task.Delay(300));
        for (var i = 0; i < times; i++)
        {
            window.MouseDown(at, button, modifiers);
            window.MouseUp(at, button, modifiers);
        }
        // Lets the window handle the presses before the caller checks anything.
        Pump();
    }

    /// <summary>An album of <paramref name="collages"/> collages over three photos each, made here
    /// and saved in <paramref name="folder"/>; returns its file.</summary>
    internal static string Album(string folder, int collages = 6, string name = "Seaside")
    {
        // Three photos per collage, named p00, p01 and so on; even indexes are 90×60, odd ones
        // 60×90, and red is 12·i, so i = 3 gives 60×90 in (36, 120, 200).
        for (int i = 0; i < collages * 3; i++)
            DesktopData.Photo(Path.Combine(folder, "shoot", $"p{i:00}.jpg"), i % 2 == 0 ? 90 : 60, i % 2 == 0 ? 60 : 90,
                new SKColor((byte)(12 * i), 120, 200));
        // The album file is the name plus ".acalbum", on a 300×300 page.
        var session = AlbumSession.Create(Path.Combine(folder, name + ".acalbum"),
            new AlbumProject { ProjectName = name, Album = AlbumSettings.CreateForPageSize(300, 300) });
        // The import is waited on synchronously, so the album is complete before it is built and
        // saved.
        PhotoImporter.ImportAsync(session, [Path.Combine(folder, "shoot")]).GetAwaiter().GetResult();
        session.Editor.BuildAutoAlbum(new AutoBuildPlan(collages, true, true, AutoDensity.Medium));
        session.Save();
        // The saved file's path is what tests hand to OpenAlbum, OpenOnStart or
        // ActivateFromOutside.
        return session.FilePath;
    }
}
