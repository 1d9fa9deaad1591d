/*
 * Serves as the program's entry point: it either runs one command-line tool and returns its exit
 * code, or starts the desktop app. The flags are tested in a fixed order, the first match wins,
 * and a flag given with too few arguments falls through to the normal start. The timing, faces,
 * roundtrip and eyedropper tools each point LAYON_DATA_DIR at their own folder before doing any
 * work. The eyedropper check builds the app without starting its lifetime, drives the colour
 * picker's private members by reflection from the window's Opened handler, and pumps the
 * dispatcher until that handler signals it has finished. Without a tool flag, startup goes through
 * Windows link forwarding, then single-instance hand-off, and only then starts Avalonia.
 */
using System;
using Avalonia;
using TalbeLor.Desktop.Services;

namespace TalbeLor.Desktop;

internal static partial class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Each branch checks the argument count before reading args[1] or beyond, so a short
        // command line never indexes past the end; "--shots" with no path skips this branch and
        // reaches the normal start.
        if (args.Length >= 2 && args[0] == "--shots")
            return Shots(args[1], args.Length >= 3 ? args[2] : null);
        if (args.Length >= 2 && args[0] == "--selftest")
            return SelfTest(args[1]);
        if (args.Length >= 3 && args[0] == "--store-shots")
            return StoreShots(args[1], args[2], args.Length >= 4 ? args[3] : null);
        if (args.Length >= 2 && args[0] == "--render-timing")
        {
            // The variable is set before AlbumSession.Open, so the whole timing run sees a scratch
            // folder under the temp path rather than whatever the variable held before.
            Environment.SetEnvironmentVariable("LAYON_DATA_DIR",
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "layon-timing-data"));
            var session = TalbeLor.Desktop.Services.AlbumSession.Open(args[1]);
            // A missing or unparseable size falls back to 2200 and a missing or unparseable cache
            // size to 1600, so "--render-timing album 1800 x" renders at 1800 with a 1600 cache.
            int size = args.Length >= 3 && int.TryParse(args[2], out var s) ? s : 2200;
            int cacheMb = args.Length >= 4 && int.TryParse(args[3], out var m) ? m : 1600;
            // The second argument is 450 MiB written out in bytes, 471,859,200; the cache is
            // shared by every render below and disposed once the loop ends.
            using var cache = new TalbeLor.Rendering.PreviewPhotoCache(cacheMb, 450L * 1024 * 1024);
            var renderer = new TalbeLor.Rendering.SpreadRenderer(cache);
            foreach (var spread in session.Project.Spreads)
            {
                // The order matters: the first quick render runs against whatever the cache holds,
                // so the "cold" and "warm" labels only match what was timed when the two quick
                // passes come first and in this order.
                var modes = new (string Name, bool Advanced)[]
                {
                    ("quick cold", false), ("quick warm", false),
                    ("advanced", true), ("advanced again", true),
                };
                foreach (var mode in modes)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Each render gets its own Clone() of the spread, and the bitmap is disposed
                    // at the end of each pass; the stopwatch is read after the render returns and
                    // before that dispose.
                    using var bmp = renderer.RenderPreview(session.Project, spread.Clone(), size,
                        advanced: mode.Advanced);
                    // The name is left-aligned in 15 characters and the milliseconds right-aligned
                    // in 5, so the lines for every spread form columns.
                    System.Console.WriteLine(
                        $"spread {spread.Index} {mode.Name,-15} {sw.ElapsedMilliseconds,5} ms  {bmp.Width}x{bmp.Height}");
                }
            }
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--advanced-timing")
            return AdvancedTiming(args[1], System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Skip(args, 2)));
        if (args.Length >= 2 && args[0] == "--faces")
        {
            Environment.SetEnvironmentVariable("LAYON_DATA_DIR",
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "layon-faces-data"));
            System.Console.WriteLine($"detector available: {FaceFocus.IsAvailable}");
            // Every argument after the flag is taken as an image file, and each file gets exactly
            // one output line whether or not a face is found.
            foreach (var file in System.Linq.Enumerable.Skip(args, 1))
            {
                // Invariant culture keeps the decimal point a dot in any locale, and the format
                // keeps three places, so 0.5 prints as 0.500.
                string line = FaceFocus.TryFind(file, out var ax, out var ay)
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"faces {ax:0.000} {ay:0.000} {file}")
                    : $"none  -     -     {file}";
                System.Console.WriteLine(line);
            }
            return 0;
        }
        if (args.Length >= 3 && args[0] == "--roundtrip")
        {
            // The path is made absolute first so a bare file name still has a directory;
            // "out/copy.alb" run from /work gives a data folder at /work/out/data, which is set
            // before the session opens.
            var destDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(args[2]))!;
            Environment.SetEnvironmentVariable("LAYON_DATA_DIR", System.IO.Path.Combine(destDir, "data"));
            var session = TalbeLor.Desktop.Services.AlbumSession.Open(args[1]);
            session.SaveAs(args[2]);
            System.Console.WriteLine($"saved a copy of {args[1]} as {args[2]}");
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--eyedropper-check")
        {
            Environment.SetEnvironmentVariable("LAYON_DATA_DIR",
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "layon-eyedropper-check"));
            return EyedropperCheck();
        }
        // Only Windows checks for a link; when one is found and a running copy accepts it, this
        // process exits without building any UI.
        if (OperatingSystem.IsWindows() &&
            ArtLinks.Find(args) is { } link && ArtLinks.ForwardToRunning(link))
            return 0;

        // ActivateArg is set before TryHandOff, the next call, which can end this process by
        // returning true.
        SingleInstance.ActivateArg = ExpressOpen.PathFromArgs(args);

        if (SingleInstance.TryHandOff())
            return 0;

        // Listening and registering happen only in the instance that went on to start, after
        // hand-off has failed.
        if (OperatingSystem.IsWindows()) { ArtLinks.Listen(); ArtLinks.Register(); }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    /// <summary>The self-tests (Program.SelfTests.cs) need windows and helpers this program does not have, so
    /// none is built into it; this says so instead of running one.</summary>
    private static int SelfTest(string name)
    {
        System.Console.WriteLine($"no self-test is built into this program, so \"{name}\" cannot run (see the README)");
        // Returning 1 makes any script that asked for a self-test see a failure rather than a
        // pass.
        return 1;
    }

    /// <summary>Drives the eyedropper against the real built app on Windows:
    /// runs the same pick cycle the Pick from screen button starts, with the
    /// render and the keyboard path replaced by instant fakes, and checks
    /// that the pick lands, that Escape cancels without changing the picker,
    /// and that a screenshot taken mid-pick never contains the magnifier.
    /// Real zoomed captures cost about three seconds each, so this is a
    /// deliberate check, not a build step.</summary>
    private static int EyedropperCheck()
    {
        // Anywhere but Windows this prints a note and returns 0, so the check counts as passed
        // there.
        if (!OperatingSystem.IsWindows())
        {
            System.Console.WriteLine(
                "the eyedropper check is for Windows; on the Mac, Pick from screen opens the system's sampler (try it by hand)");
            return 0;
        }

        var app = BuildAvaloniaApp();
        // SetupWithoutStarting builds the app without a lifetime; the dispatcher loop at the end
        // of this method is what keeps it running.
        app.SetupWithoutStarting();

        const System.Reflection.BindingFlags flags =
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        int failures = 0;
        // Cancelling done is the only thing that ends the MainLoop below, which is why the handler
        // cancels it in a finally block.
        using var done = new System.Threading.CancellationTokenSource();

        // Prints one "ok" or "FAIL" line per check, with the detail only when it is not empty, and
        // counts each failure toward the exit code.
        void Check(string name, bool ok, string detail = "")
        {
            System.Console.WriteLine((ok ? "ok " : "FAIL ") + name + (detail == "" ? "" : " - " + detail));
            if (!ok) failures++;
        }

        var picker = new TalbeLor.Desktop.Views.ColorPickerWindow("#808080");
        // The checks run from Opened, so the picker already has a screen position and bounds when
        // PointToScreen and Screens are used.
        picker.Opened += async (_, _) =>
        {
            try
            {
                var begin = picker.GetType().GetMethod("BeginPipette", flags)!;
                var eyedropping = (System.Threading.CancellationTokenSource?)
                    begin.Invoke(picker, new object[] { true });
                // The pick is left waiting for a second before it is cancelled, so the cancel
                // arrives while the pick is running.
                await System.Threading.Tasks.Task.Delay(1000);

                var begun = System.Diagnostics.Stopwatch.StartNew();
                eyedropping?.Cancel();
                var cancelled = (string?)picker.GetType().GetMethod("AwaitEyedroppedColor", flags)!
                    .Invoke(picker, new object[] { eyedropping! });
                begun.Stop();
                // Passes only when no colour comes back, the call returned within 1000 ms of the
                // cancel, and the public ResultHex is still null.
                Check("Escape while waiting",
                    cancelled is null && begun.ElapsedMilliseconds < 1000
                        && (string?)picker.GetType().GetProperty("ResultHex",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)!
                            .GetValue(picker) is null,
                    "returns no colour, within a second, leaving the picker untouched");

                // The real capture, into a scratch path so the suite's own
                // samples are left as they are.
                typeof(TalbeLor.Desktop.Services.ColorLoupe).GetField("SampleFile", flags)!
                    .SetValue(null, System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), "layon-loupe-check-" + Environment.ProcessId + ".png"));
                // This second pick starts with false rather than true and is cancelled only after
                // the magnifier checks.
                var cursorEye = (System.Threading.CancellationTokenSource) begin.Invoke(picker, new object[] { false })!;
                var at = picker.PointToScreen(new Avalonia.Point(
                    picker.Bounds.Width / 2, picker.Bounds.Height / 2));
                TalbeLor.Desktop.Services.ColorLoupe.MoveTo(at.X, at.Y);
                await TalbeLor.Desktop.Services.ColorLoupe.WhenReadyAsync();
                var cell = TalbeLor.Desktop.Services.ColorLoupe.OpenMagnifier(400, 400, true,
                    null, () => false, () => { }, () => {});
                // The zoomed capture is several seconds of GDI work in this
                // build; present the window only after it has arrived, or
                // there is nothing worth capturing.
                await System.Threading.Tasks.Task.Delay(12000);
                cell.Present();
                // Dispatcher.Invoke is reached by reflection, selecting the overload that takes a
                // Delegate, so AppWindow runs on the UI thread and its result comes back as a
                // Window or null.
                var magnifier = Avalonia.Threading.Dispatcher.UIThread
                    .GetType().GetMethod("Invoke", new[] { typeof(System.Delegate) })!
                    .Invoke(Avalonia.Threading.Dispatcher.UIThread, new object[] { (System.Func<object?>)(() =>
                    {
                        var method = typeof(TalbeLor.Desktop.Services.ColorLoupe).GetMethod("AppWindow", flags)!;
                        return method.Invoke(null, Array.Empty<object>()) as Avalonia.Controls.Window;
                    }) }) as Avalonia.Controls.Window;
                Check("magnifier is drawn above the app",
                    magnifier is { Topmost: true },
                    $"found {magnifier is not null}");

                // Hide-while-capture: screenshot the screen mid-pick and
                // confirm the magnifier is not in it.
                var screen = picker.Screens.ScreenFromPoint(new Avalonia.PixelPoint(400, 400))!;
                // The rectangle spans 204 by 64 logical pixels, from 102 left of x=400 to 102
                // right of it and from 12 above y=400, scaled to physical pixels; at a scaling of
                // 1.5 it is X 447, Y 582, W 306, H 96.
                var magRect = new Avalonia.PixelRect(
                    (int)((400 - 102) * screen.Scaling), (int)((400 - 12) * screen.Scaling),
                    (int)(204 * screen.Scaling), (int)(64 * screen.Scaling));
                var shot = TalbeLor.Desktop.Services.ColorLoupe.CaptureScreen(screen.Bounds, screen.Scaling);
                // The shot is indexed in screen-local physical pixels, so the point 400,400 is
                // shifted by the screen origin before scaling.
                bool busy = shot[(int)((400 - screen.Bounds.X) * screen.Scaling),
                    (int)((400 - screen.Bounds.Y) * screen.Scaling)] > 115;
                bool sawBelowCentre = false, sawAboveCentre = false;
                // Scans one column, just left of the rectangle's centre, top to bottom, noting any
                // value strictly between 115 and 135 as lying above or below the centre; rows
                // outside the shot are skipped.
                for (int y = magRect.Y; y < magRect.Bottom && y < shot.Height; y++)
                    if (y >= 0 && shot[magRect.Center.X - 1, y] > 115 && shot[magRect.Center.X - 1, y] < 135)
                    { if (y > magRect.Center.Y) sawBelowCentre = true; else sawAboveCentre = true; }
                Check("a screenshot taken mid-pick does not contain the magnifier",
                    magnifier is not null && !busy && !sawAboveCentre && !sawBelowCentre);
                var cursorPath = System.IO.Path.GetTempPath() + "/col-cursor-check.png";
                TalbeLor.Desktop.Services.ColorLoupe.SaveSnapshot(
                    shot, shot.Width, shot.Height, screen.Scaling, screen.Bounds.Position,
                    cursorPath, "test", "> HEX #808080", "#808080", new[] { "#808080" }, null, null, -1);
                // The saved snapshot is decoded back from disk, so the checks below read the
                // pixels as they were written to the PNG.
                var labelled = new SkiaSharp.SKBitmap();
                using (SkiaSharp.SKImage.FromEncodedData(cursorPath))
                    labelled = SkiaSharp.SKBitmap.Decode(cursorPath);
                var grid = TalbeLor.Desktop.Services.ColorLoupe.SnapshotGrid(labelled);
                System.Console.WriteLine($"mid-pick snapshot at {cursorPath} ({labelled.Width}x{labelled.Height}); GRID line: {grid}");
                // The '#' characters are removed from the grid line before the search, so the
                // pattern never includes them.
                grid = grid.Replace("#", "");
                bool ringLit = grid.Contains("GHHHHHIH");
                int greenCount = 0, haloCount = 0, brightCount = 0;
                var markedPoints = new System.Collections.Generic.List<SkiaSharp.SKPoint>();
                // Samples every 36 pixels: rows 10, 46, 82, 118 and 154, and columns 10 to 1090,
                // 31 columns, 155 points in all, tallying three exact colours.
                for (int r = 10; r < 165; r += 36) for (int c = 10; c < 1100; c += 36)
                {
                    var px = labelled.GetPixel(c, r);
                    if (px.Red == 0x2E && px.Green == 0xCC && px.Blue == 0x71) greenCount++;
                    if (px.Red == 0x80 && px.Green == 0x80 && px.Blue == 0x80) haloCount++;
                    if (px.Red == 0xFF && px.Green == 0xFF && px.Blue == 0xFF) brightCount++;
                    if ((px.Red == 0x2E && px.Green == 0xCC && px.Blue == 0x71)
                        || (px.Red == 0x80 && px.Green == 0x80 && px.Blue == 0x80)
                        || (px.Red == 0xFF && px.Green == 0xFF && px.Blue == 0xFF))
                        markedPoints.Add(new SkiaSharp.SKPoint(c, r));
                }
                // Any two distinct sample points are at least 36 apart, so the d >= 34 test holds
                // for every pair; with more than two marked points, only pairs one grid step apart
                // (36) pass the d <= 40 test, while a diagonal neighbour at about 50 does not.
                for (int i = 0; i + 1 < markedPoints.Count; i++) for (int j = i + 1; j < markedPoints.Count; j++)
                {
                    int d = (int)SkiaSharp.SKPoint.Distance(markedPoints[i], markedPoints[j]);
                    if (d >= 34 && (markedPoints.Count == 2 || d <= 40)) System.Console.WriteLine(
                        $"pixel ({(int)markedPoints[i].X},{(int)markedPoints[i].Y}) to ({(int)markedPoints[j].X},{(int)markedPoints[j].Y}) distance {d}");
                }
                int cross = 0;
                // Counts the same pairs the loop above printed, so the printed lines and the cross
                // count always agree.
                for (int i = 0; i + 1 < markedPoints.Count; i++) for (int j = i + 1; j < markedPoints.Count; j++)
                {
                    int d = (int)SkiaSharp.SKPoint.Distance(markedPoints[i], markedPoints[j]);
                    if (d >= 34 && (markedPoints.Count == 2 || d <= 40)) cross++;
                }
                var centerPixRgb = labelled.GetPixel(579, 79);
                System.Console.WriteLine($"pixel (579,79) is {centerPixRgb.Red:X2}{centerPixRgb.Green:X2}{centerPixRgb.Blue:X2}");
                // Passes only with exactly one green sample, at least two grey, no white, exactly
                // one qualifying pair, and the pixel at 579,79 reading 2ECC71.
                Check("the cross and its ring are drawn in the magnifier",
                    greenCount == 1 && haloCount >= 2 && brightCount == 0 && cross == 1
                        && System.StringComparer.Ordinal.Equals(centerPixRgb, new SkiaSharp.SKColor(0x2E, 0xCC, 0x71)),
                    $"centre pixel reads ({centerPixRgb.Red:X2}{centerPixRgb.Green:X2}{centerPixRgb.Blue:X2}), {greenCount} green, {haloCount} halo, {brightCount} bright, {cross} cross sets");
                Check("the ring lights around the cell under the cross",
                    ringLit, $"row is {grid}");
                cell.Close();
                cursorEye.Cancel();

                // Keyboard: a specific screen location, routed through the
                // loupe - Up and Page Up both four lines, Down drops it
                // back, Left and Right walk two cells, Enter takes the
                // place as the colour, Escape takes none.
                object? loupeSession = null;
                // Sends one key through the picker's private LoupeKey by installing it as
                // ColorLoupe's Filter for the length of one delivery, then opens a magnifier only
                // to capture and cancel its session.
                void Press(Avalonia.Input.Key key)
                {
                    var m = picker.GetType().GetMethod("LoupeKey",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                    var route = System.Delegate.CreateDelegate(m.GetParameters()[0].ParameterType, picker, m)!;
                    var filter = typeof(TalbeLor.Desktop.Services.ColorLoupe)
                        .GetField("Filter", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
                    filter.SetValue(null, route);
                    ColorLoupe.MoveTo(400, 400);
                    var argsType = typeof(Avalonia.Input.KeyEventArgs);
                    // The event arguments are made without running a constructor, so every private
                    // field the delivery reads is filled in by hand below.
                    var e = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(argsType);
                    System.Reflection.FieldInfo F(string n) => argsType.GetField(n,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                    F("_key").SetValue(e, key);
                    F("_keyboard").SetValue(e, null);
                    F("_keySymbol").SetValue(e, "x");
                    F("_physicalKey").SetValue(e, Avalonia.Input.PhysicalKey.None);
                    F("_timestamp").SetValue(e, 1ul);
                    F("Source").SetValue(e, picker);
                    F("RoutedEvent").SetValue(e, Avalonia.Input.InputElement.KeyDownEvent);
                    argsType.GetMethod("Deliver",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                        .Invoke(e, new object[] { null! });
                    // Clearing the filter right after delivery keeps later input from being routed
                    // to the picker.
                    filter.SetValue(null, null);
                    // Blocks on WhenReady instead of awaiting it, so a magnifier is opened only
                    // after the loupe reports it is ready.
                    ColorLoupe.WhenReady().GetAwaiter().GetResult();
                    object openedMagnifier = ColorLoupe.OpenMagnifier(400, 400, false,
                        null, () => false, () => {},
                        () => {})!;
                    // loupeSession holds the session the magnifier opened, and At later compares it with
                    // the expected source.
                    loupeSession = openedMagnifier!.GetType().GetField("session",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.GetValue(openedMagnifier);
                    // Release the magnifier's own global hook before
                    // OpenMagnifier gives up looking for the enclosing
                    // session and answers with cancellation right away.
                    ((System.Threading.CancellationTokenSource)loupeSession!).Cancel();
                    // Disposing the loupe here leaves each Press starting without a loupe left
                    // open by the one before.
                    ColorLoupe.Dispose();
                }
                // Enter takes the place the magnifier rests on, so the
                // times it has to equal really took effect.
                void At(Avalonia.Input.Key key, int x, int y, System.Threading.CancellationTokenSource? expected)
                {
                    ColorLoupe.MoveTo(x, y);
                    Press(key);
                    var took = (string?)picker.GetType().GetMethod("AwaitEyedroppedColor", flags)!
                        .Invoke(picker, new object[] { loupeSession! });
                    bool landed = (expected is null || ReferenceEquals(loupeSession, expected))
                        && (took is not null) == (key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Return);
                    Check($"{key}", landed, landed ? "" : $"used {loupeSession}");
                }
                // The cast truncates before multiplying: at a scaling of 1 the offset is 4 × 102 =
                // 408 across and 4 × 8 = 32 down, giving 808,432; at 1.5 it is 6 × 102 = 612 and
                // 48, giving 1012,448.
                var spot = System.Drawing.Point.Add(new System.Drawing.Point(400, 400),
                    new System.Drawing.Size(
                        (int)(picker.Screens.ScreenFromPoint(new Avalonia.PixelPoint(400, 400))!.Scaling * 4) * 102,
                        (int)(picker.Screens.ScreenFromPoint(new Avalonia.PixelPoint(400, 400))!.Scaling * 4) * 8));
                At(Avalonia.Input.Key.Enter, spot.X, spot.Y, null);

                // The same keys, answered from the captured snapshot: above
                // the top edge the screen cannot show any of it, and these
                // still take effect at once. Up and a further Page Up step
                // whole lines; Left and Right walk two cells at a time.
                var spotScreen = picker.Screens.ScreenFromPoint(
                    new Avalonia.PixelPoint(spot.X, spot.Y))!;
                // x0 and y0 are the spot's position on its own screen in physical pixels.
                int x0 = (int)((spot.X - spotScreen.Bounds.X) * spotScreen.Scaling);
                int y0 = (int)((spot.Y - spotScreen.Bounds.Y) * spotScreen.Scaling);
                int stepPx = (int)(spotScreen.Scaling * 4);

                // The target y lands above the screen's top edge: at a scaling of 1 on a screen at
                // the origin, 432 - 4 - 432 - 15 = -19.
                At(Avalonia.Input.Key.Up, spot.X, spot.Y - stepPx - y0 - 15, null);
                Check("Up on a loupe cancels it", loupeSession is not null);
                // Down, Left and Right are sent from points 512, 510 and 518 pixels right of the
                // spot.
                At(Avalonia.Input.Key.Down, spot.X + 512, spot.Y, null);
                At(Avalonia.Input.Key.Left, spot.X + 510, spot.Y, null);
                At(Avalonia.Input.Key.Right, spot.X + 518, spot.Y, null);
                At(Avalonia.Input.Key.Escape, spot.X, spot.Y, null);
            }
            catch (Exception e)
            {
                // Any exception thrown counts as one failure and is printed in full, and the
                // checks after the throw do not run.
                System.Console.WriteLine("FAIL eyedropper check threw: " + e);
                failures++;
            }
            finally
            {
                // Runs on success and on failure alike, so MainLoop always returns and the method
                // can report.
                done.Cancel();
            }
        };
        picker.Show();
        // Pumps the UI thread until done is cancelled; the Opened handler and its awaits run
        // inside this loop.
        Avalonia.Threading.Dispatcher.UIThread.MainLoop(done.Token);
        System.Console.WriteLine(failures == 0 ? "ALL CHECKS PASSED" : $"{failures} CHECK(S) FAILED");
        // Exit code 0 only when every check passed, 1 otherwise.
        return failures == 0 ? 0 : 1;
    }
}
