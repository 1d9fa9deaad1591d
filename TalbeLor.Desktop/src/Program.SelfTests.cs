/*
 * Self-tests that drive real Avalonia windows, reaching private members by reflection where
 * needed, and return how many of their checks failed. ColorPickerSelfTest starts the screen
 * eyedropper from a colour picker and compares its overlays with the screens. SpreadViewSelfTest
 * opens a main window on a one-spread album and saves a rendered frame as a PNG under ux.
 * PackageTransferSelfTest builds a sample album and looks for an enabled handoff button in the
 * finishing window. Check prints an ok or FAIL line per condition and bumps a local counter, which
 * the method returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using TalbeLor.Core.Layout;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;

namespace TalbeLor.Desktop;

internal static partial class Program
{
    static async Task<int> ColorPickerSelfTest()
    {
        int failures = 0;

        // A failed check only counts and prints, so every later check in the same run still
        // executes.
        void Check(bool ok, string what) { Console.WriteLine((ok ? "  ok   " : "  FAIL ") + what); if (!ok) failures++; }

        var flags = BindingFlags.NonPublic | BindingFlags.Instance;

        var picker = new ColorPickerWindow(TalbeLor.Desktop.Texts.LanguageCulture.UkEnglish);
        // The Opened handler cancels this in its finally block, and the await at the end waits on
        // it, so the method returns only after the handler has finished, whether its checks passed
        // or threw.
        var done = new CancellationTokenSource();
        picker.Opened += async (_, _) =>
        {
            try
            {
                // The delays give the window, then the eyedropper's overlays, time to appear
                // before they are inspected; StartEyedropper is private, so it is reached by
                // reflection.
                await Task.Delay(400);
                typeof(ColorPickerWindow).GetMethod("StartEyedropper", flags).Invoke(picker, Array.Empty<object>());
                await Task.Delay(800);

                var dropper = typeof(ColorPickerWindow).GetField("_dropper", flags).GetValue(picker) as ScreenEyedropper;
                Check(dropper != null, "Pick from screen starts the eyedropper");

                // With no dropper the list is empty, so the count check below fails whenever there
                // is at least one screen, and the loop does nothing.
                var overlays = dropper == null ? new List<Window>() : (List<Window>)typeof(ScreenEyedropper).GetField("_overlays", flags).GetValue(dropper);
                var screens = picker.Screens.All;
                Check(overlays.Count == screens.Count, $"one still picture per screen ({overlays.Count} for {screens.Count})");

                // Overlays and screens are paired by index, and only as many pairs as the shorter
                // list holds are checked.
                for (int i = 0; i < Math.Min(overlays.Count, screens.Count); i++)
                {
                    var overlay = overlays[i];
                    var screen = screens[i];
                    var topLeft = overlay.PointToScreen(new Point(0, 0));
                    var bottomRight = overlay.PointToScreen(new Point(overlay.Bounds.Width, overlay.Bounds.Height));
                    Console.WriteLine($"  ..   screen {screen.Bounds} ×{screen.Scaling:0.##}; overlay {topLeft} – {bottomRight}, visible {overlay.IsVisible}, topmost {overlay.Topmost}");
                    // Both corners are mapped to screen pixels and compared with the screen
                    // bounds, allowing 2 px at the top-left and 3 px at the bottom-right; for a
                    // screen at X 1920 and 1920 wide, a top-left at 1921 passes but a right edge
                    // at 3844 is 4 px past 3840 and fails.
                    Check(overlay.IsVisible
                            && Math.Abs(topLeft.X - screen.Bounds.X) <= 2 && Math.Abs(topLeft.Y - screen.Bounds.Y) <= 2
                            && Math.Abs(bottomRight.X - screen.Bounds.Right) <= 3 && Math.Abs(bottomRight.Y - screen.Bounds.Bottom) <= 3,
                        $"screen {i + 1}: the still picture covers it exactly");
                }

                Check(ScreenEyedropper.TryCursor(out var cursor), $"the pointer is read from the system ({cursor})");

                // Closing is expected to clear the picker's _dropper field and hide every overlay,
                // which is checked after a short wait.
                dropper?.Close();
                await Task.Delay(200);
                Check(typeof(ColorPickerWindow).GetField("_dropper", flags).GetValue(picker) == null
                    && overlays.All(o => !o.IsVisible), "closing it takes the screen back");
            }
            catch (Exception e) { Console.WriteLine("  FAIL " + e); failures++; }
            finally { picker.Close(); done.Cancel(); }
        };
        picker.Show();
        // Waits until the handler cancels the token; the OperationCanceledException this throws is
        // the normal way out.
        try { await Task.Delay(Timeout.Infinite, done.Token); }
        catch (OperationCanceledException) { }

        return failures;
    }

    static async Task<int> SpreadViewSelfTest()
    {
        int failures = 0;
        void Check(bool ok, string what) { Console.WriteLine((ok ? "  ok   " : "  FAIL ") + what); if (!ok) failures++; }

        // Screenshots and the session file go in a ux folder beside the executable.
        var dir = Path.Combine(AppContext.BaseDirectory, "ux");
        Directory.CreateDirectory(dir);
        TestBootstrap.InstallPrinter();

        var session = new AlbumSession
        {
            Project = new AlbumProject { Album = new AlbumSize(1250, 850, 80), Spreads = new List<Spread> { new Spread(new List<PhotoBox>(), fromMockup: true) } },
            FilePath = Path.Combine(dir, "t.talbelor"),
        };

        var main = new MainWindow(session) { Opacity = 0.05 };
        main.Show();
        SpreadView spreadView = main.FindDescendantOfType<SpreadView>();
        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
        var items = main.Session.Project.Spreads[0].Items;
        string firstId = items.FirstOrDefault()?.Id;
        main.ShowFrameInspector();
        var inspector = main.FindDescendantOfType<FrameInspector>();
        var galleryView = main.FindDescendantOfType<PhotoGallery>();
        var coverEditor = main.OwnedWindows.OfType<CoverEditorWindow>().FirstOrDefault();
        var custom = main.OwnedWindows.OfType<CustomSizeWindow>().FirstOrDefault();
        PhotoBox framed = items.FirstOrDefault();

        void Shot(Window window, string name)
        {
            // A render diagnostic, not an assertion.
            foreach (var view in window.GetVisualDescendants().OfType<SpreadView>()) view.InvalidateVisual();
            // Three rounds of a 150 ms wait plus a forced headless render tick, so the invalidated
            // views are drawn before the frame is captured.
            for (int i = 0; i < 3; i++) { Wait(150); AvaloniaHeadlessPlatform.ForceRenderTimerTick(1); }
            window.CaptureRenderedFrame()?.Save(Path.Combine(dir, name));
            Console.WriteLine("saved " + name);
        }

        // A named button counts as enabled when it is effectively visible; a button that is not
        // found gives false.
        bool Enabled(string n) => main.FindControl<Button>(n)?.IsEffectivelyVisible ?? false;
        object Invoke(string name, params object[] args) =>
            typeof(MainWindow).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(main, args);
        InfoDialog Dialog() => main.OwnedWindows.OfType<InfoDialog>().FirstOrDefault();
        PhotoBox Box(string id) => main.Session.Project.Spreads[0].Items.First(b => b.Id == id);

        // Converts spread millimetres to window coordinates; with a display rect 1000 px wide and
        // a 500 mm spread, pxPerMm is 2, so (10, 20) mm lands at the rect origin plus (20, 40)
        // before translation into the window.
        Point At(double xMm, double yMm)
        {
            var rect = spreadView.Display();
            var pxPerMm = rect.Width / main.Session.Project.Album.SpreadWidthMm;
            return spreadView.TranslatePoint(new Point(rect.X + xMm * pxPerMm, rect.Y + yMm * pxPerMm), main).Value;
        }

        // Presses, moves a quarter of the way, then the full distance; the optional screenshot is
        // taken before release, so it shows the drag still in progress.
        void DragBand(Point from, Vector by, RawInputModifiers mods = RawInputModifiers.None, string shot = null)
        {
            main.MouseDown(from, MouseButton.Left, mods);
            Wait(60);
            main.MouseMove(from + by / 4, mods);
            Wait(60);
            main.MouseMove(from + by, mods);
            Wait(300);
            if (shot != null) Shot(main, shot);
            main.MouseUp(from + by, MouseButton.Left, mods);
            Wait(500);
        }

        void Click(Point at)
        {
            main.MouseDown(at, MouseButton.Left);
            main.MouseUp(at, MouseButton.Left);
            Wait(300);
        }
        void Key(Key key, RawInputModifiers mods = RawInputModifiers.None)
        {
            main.KeyPress(key, mods, PhysicalKey.None, null);
            main.KeyRelease(key, mods, PhysicalKey.None, null);
            Wait(400);
        }
        object Field(string name) =>
            typeof(SpreadView).GetField(name, flags).GetValue(spreadView);
        // Calls a private hit-test method of SpreadView with a point in view coordinates and
        // returns its result unchanged.
        object Hit(string method, Point inView) =>
            typeof(SpreadView).GetMethod(method, flags).Invoke(spreadView, new object[] { inView });

        // The same millimetre conversion as At, but left in the spread view's own coordinates.
        Point onView(double xMm, double yMm)
        {
            var rect = spreadView.Display();
            double px = rect.Width / main.Session.Project.Album.SpreadWidthMm;
            return new Point(rect.X + xMm * px, rect.Y + yMm * px);
        }
        Point inWindow(Point inView) => spreadView.TranslatePoint(inView, main).Value;
        (string, Point)? RotateZoneNear(double x, double y, double w, double h)
        {
            foreach (var (dx, dy, nx, ny) in new[]
            {
                (x + w, y + h, 1, 1), (x, y, -1, -1), (x + w, y, 1, -1), (x, y + h, -1, 1)
            })
                for (double by = 10; by <= 16; by += 2)
                {
                    // The corner is in millimetres, but the offset is in view units; for the
                    // bottom-right corner at step 10 the probe sits 10 right and 10 below it.
                    var inView = onView(dx, dy) + new Vector(nx * by, ny * by);
                    if (Hit("RotateZoneAt", inView) is string zone
                        && Hit("DividerAt", inView) == null
                        && Hit("HandleAt", inView) == null
                        && Hit("ElementHandleAt", inView) == null)
                        return (zone, inView);
                }
            return null;
        }
        // The box counts only if the layer hit at its centre is that very object, compared by
        // reference.
        bool Cuttable(PhotoBox b) => b.Id != firstId && !b.IsHidden && !b.Locked && Hit("LayerAt", onView(b.XMm + b.WidthMm / 2, b.YMm + b.HeightMm / 2)) == (object)b;
        bool Movable(PhotoBox b) => b.Id != firstId && b.PhotoId != null && !b.IsHidden && b.WidthMm > 40 && b.HeightMm > 40;
        int[] Pixels(params Point[] at)
        {
            spreadView.InvalidateVisual();

            for (int i = 0; i < 3; i++) { Wait(150); AvaloniaHeadlessPlatform.ForceRenderTimerTick(1); }

            using var frame = main.CaptureRenderedFrame();
            using var pixels = frame.Lock();
            // Scale converts window units to frame pixels; a 1600 px frame of an 800-wide window
            // gives 2.
            double scale = frame.PixelSize.Width / main.Bounds.Width;
            // Each point is scaled and truncated, then read as four bytes per pixel; (10.6, 5) at
            // scale 2 reads row 10, column 21, at offset 10 × RowBytes + 84.
            return at.Select(p => Marshal.ReadInt32(pixels.Address, (int)(p.Y * scale) * pixels.RowBytes + (int)(p.X * scale) * 4)).ToArray();
        }
        bool DropTarget(PhotoBox b) => b.Id != firstId && b.PhotoId != null && !b.IsHidden && b.WidthMm > 20;
        IEnumerable<PhotoBox> CutCells(PhotoBox a) => items;

        // Finds the label text, climbs to its nearest enclosing Grid and takes the first Slider
        // among that grid's direct children.
        Slider SliderFor(string label) =>
            inspector.GetVisualDescendants().OfType<TextBlock>().First(t => TextOf(t) == label)
                .FindAncestorOfType<Grid>().Children.OfType<Slider>().First();
        Button ButtonWith(string caption) =>
            inspector.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == caption)
                .FindAncestorOfType<Button>();
        // Matches the caption that Language.Count builds from the number of currently selected
        // frames.
        bool FramesCaption(TextBlock t) =>
            t.Text == Language.Count(spreadView.SelectedFrames.Count, Strings.Frame, Strings.FramesChangesGoToAllOfThem);
        T CoverField<T>(string name) =>
            (T)typeof(CoverEditorWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(coverEditor);
        // Gallery cell borders are recognised by the runtime type name of their Tag.
        Border[] CellParts() =>
            galleryView.GetVisualDescendants().OfType<Border>().Where(b => b.Tag?.GetType().Name == "CellParts").ToArray();
        Point TopOf(Control c) => c.TranslatePoint(new Point(c.Bounds.Width / 2, 20), main).Value;
        Task<(List<PhotoAsset>, int)> Reload() => PhotoImporter.ReloadAsync(session, false);
        Point ViewPoint(double x, double y) => spreadView.TranslatePoint(new Point(x, y), main).Value;
        bool IsFramed(PhotoBox b) => b.Id == framed.Id;

        (int, double) ShownMenu()
        {
            // The open menu is held in a private field, and its popup is read through a property
            // looked up as both non-public and public.
            var menu = typeof(MainWindow).GetField("_shownMenu", flags).GetValue(main) as MenuFlyout;
            var popup = typeof(PopupFlyoutBase).GetProperty("Popup", flags | BindingFlags.Public)?.GetValue(menu) as Popup;
            // Returns item count and height only while the menu is open and its popup holds an
            // item list, otherwise (0, 0).
            if (menu != null && menu.IsOpen && popup?.Child is ItemsControl list)
                return (list.ItemCount, list.Bounds.Height);
            return (0, 0);
        }
        void HideMenu() =>
            (typeof(MainWindow).GetField("_shownMenu", flags).GetValue(main) as MenuFlyout)?.Hide();
        void ClickButton(Button button)
        {
            var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), main).Value;
            main.MouseDown(at, MouseButton.Left);
            main.MouseUp(at, MouseButton.Left);
        }
        string CustomText(string name) => custom.FindControl<TextBox>(name)?.Text;

        Shot(main, "VisibleFrame.png");

        // Closes the main window and gives it a short moment before returning.
        main.Close();
        await Task.Delay(200);

        return failures;
    }

    static async Task<int> PackageTransferSelfTest()
    {
        int failures = 0;

        void Check(bool ok, string what) { Console.WriteLine((ok ? "  ok   " : "  FAIL ") + what); if (!ok) failures++; }

        string dir = Path.Combine(AppContext.BaseDirectory, "ux");
        Directory.CreateDirectory(dir);

        // The first three sample photos are selected with flags 5, 3 and 0, matching what the
        // handoff check below expects.
        var album = SampleAlbum(Path.Combine(dir, "handoff.talbelor"),
            select: new[] { SamplePhotos[0], SamplePhotos[1], SamplePhotos[2] },
            flags: new[] { 5, 3, 0 });

        {
            // The window and its view model each get their own copy of the album size, and the
            // model is initialised before being attached.
            var window = new FinishingWindow(album.Session.Project.Album.Copy());
            var model = new FinishingViewModel(album.Session.Project.Album.Copy());
            await model.InitialiseAsync();
            window.SetModel(model);

            // The handoff button is identified by its caption text and must also be enabled to be
            // found.
            var button = window.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(b => b.Content as string == Strings.BuildMyAlbumWithIt && b.IsEnabled);
            Check(button != null && button.IsEnabled, "the handoff button is enabled once photos are chosen, marked one star or more");
        }
        // Cleanup runs after the window block, whatever the check found.
        album.Cleanup();

        return failures;
    }
}
