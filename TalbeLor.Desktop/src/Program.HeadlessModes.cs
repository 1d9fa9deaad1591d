/*
 * Drives the main window on Avalonia's headless platform with real Skia drawing, both to time the
 * advanced editor and to save screenshots, and collects the helpers those modes use. Each mode
 * follows the same order: point LAYON_DATA_DIR at its own folder, configure the app with
 * SetupWithoutStarting, set MainWindow.SkipLicenseGate, then create and show the window. No main
 * loop runs, so Pump, PumpFor and PumpFrames process dispatcher jobs and force render ticks by
 * hand. Private members of the window and its controls are reached through reflection. A byte
 * builder also writes a minimal PSD header carrying resolution and guides.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Mixins;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalbeLor.Core.Models;
using TalbeLor.Rendering;
using TalbeLor.Storage;
using TalbeLor.Desktop.Views;
using SkiaSharp;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TalbeLor.Desktop;

internal static partial class Program
{
    // A PSD header with the print resolution (1005) and the guides (1032), version 1, one byte of orientation per
    // guide; the section is padded to an even length.
    private static byte[] LabTemplatePsd(int width, int height, int dpi, (double Mm, bool Horizontal)[] guides)
    {
        // Both writers emit big-endian values, as PSD requires, and simply truncate v to 16 or 32
        // bits.
        static void U16(List<byte> to, int v) { var b = new byte[2]; System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)v); to.AddRange(b); }
        static void U32(List<byte> to, long v) { var b = new byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b, (uint)v); to.AddRange(b); }
        var psd = new List<byte>();
        // Signature, version 1, six reserved zero bytes, then three channels.
        psd.AddRange("8BPS"u8.ToArray()); U16(psd, 1); psd.AddRange(new byte[6]); U16(psd, 3);
        // Height comes before width in the header, then 8 bits per channel and colour mode 3,
        // which is RGB.
        U32(psd, height); U32(psd, width); U16(psd, 8); U16(psd, 3);
        // The colour mode data section is empty, so only its zero length is written.
        U32(psd, 0);
        var resources = new List<byte>();
        // Each resource is its signature, its id, an empty name padded to two bytes, and its data
        // length.
        resources.AddRange("8BIM"u8.ToArray()); U16(resources, 1005); resources.Add(0); resources.Add(0); U32(resources, 16); // resolution 1005: 16 bytes
        // The resolution is 16.16 fixed point, so 300 dpi is written as 19660800; unit 1 means
        // pixels per inch and 1 means inches, for both axes.
        U32(resources, dpi * 65536L); U16(resources, 1); U16(resources, 1); U32(resources, dpi * 65536L); U16(resources, 1); U16(resources, 1);
        resources.AddRange("8BIM"u8.ToArray()); U16(resources, 1032); resources.Add(0); resources.Add(0); // guides 1032
        var guideBlock = new List<byte>();
        // The guide block starts with version 1, two zero words, and the guide count, which makes
        // 16 bytes before the guides.
        U32(guideBlock, 1); U32(guideBlock, 0); U32(guideBlock, 0); U32(guideBlock, guides.Length);
        // Guide positions are stored as pixels times 32 and rounded, so millimetres are converted with the dpi first.
        // The orientation byte is 1 for a guide that is not horizontal and 0 for a horizontal one.
        foreach (var (mm, h) in guides) { U32(guideBlock, (long)Math.Round(mm / 25.4 * dpi * 32)); guideBlock.Add((byte)(!h ? 1 : 0)); }
        // The length is written before any padding, and every guide adds 5 bytes; one guide gives
        // 21 bytes, which is odd and so gets one pad byte.
        U32(resources, guideBlock.Count); resources.AddRange(guideBlock);
        if (guideBlock.Count % 2 != 0) resources.Add(0); // the section itself is padded to an even length
        // This is the length of the whole resources section, written once every resource has been
        // appended to resources.
        U32(psd, resources.Count); psd.AddRange(resources);
        return psd.ToArray();
    }

    /// <summary>
    /// The normal desktop configuration, with the platform detected at run time, unlike the
    /// headless setups below.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private static int AdvancedTiming(string album, string[] hide)
    {
        // The data folder is set before the app is configured, so the run uses its own settings
        // and not the user's.
        Environment.SetEnvironmentVariable("LAYON_DATA_DIR", Path.Combine(Path.GetTempPath(), "layon-advtiming-data"));
        long busyMs = 0; var clock = Stopwatch.StartNew();
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();
        MainWindow.SkipLicenseGate = true;
        var window = new MainWindow { Width = 1440, Height = 900 };
        window.Show();

        var spread = window.FindControl<SpreadView>("Spread")!;

        // Every measurement starts here.
        clock = Stopwatch.StartNew(); busyMs = 0;
        // Every status line from the spread view is stamped with the time since the last clock
        // reset.
        spread.Status += s => Console.WriteLine($"  {clock.ElapsedMilliseconds,6} ms  {s}");
        Console.WriteLine("open:");
        window.OpenAlbum(album);
        PumpFor(4000);

        foreach (var name in hide)
            if (window.FindControl<Control>(name) is { } hidden) { hidden.IsVisible = false; Console.WriteLine($"hidden for the experiment: {name}"); }
        PumpFor(1500);
        // The same enter and exit is done twice, so the second pass shows the cost of going back
        // into an editor that was already built once.
        foreach (var run in new[] { 1, 2 })
        {
            // First throws if the first spread has no box with a photo.
            var first = window.Session.Project.Spreads[0].Items.First(b => b.PhotoId is not null);
            Console.WriteLine($"enter the advanced editor ({run}):");
            clock.Restart(); busyMs = 0;
            // EnterAdvanced is private, so it is reached through reflection and given the first
            // photo box.
            typeof(MainWindow).GetMethod("EnterAdvanced", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(window, new object[] { first });
            Console.WriteLine($"  {clock.ElapsedMilliseconds,6} ms  EnterAdvanced returned");

            PumpFor(2500);
            Console.WriteLine($"  UI thread busy {busyMs} ms in all");
            var galleryNow = window.FindControl<PhotoGallery>("Gallery")!;
            // The gallery's private _realized dictionary counts the cells it has built; a missing
            // field ends in a null reference.
            var realized = (System.Collections.IDictionary)typeof(PhotoGallery).GetField("_realized",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .GetValue(galleryNow)!;
            // Horizontal stack panels directly inside a content presenter are counted as gallery
            // rows that exist in the visual tree.
            int realizedRows = galleryNow.GetVisualDescendants().OfType<StackPanel>()
                .Count(sp => sp.Orientation == Orientation.Horizontal && sp.Parent is ContentPresenter);
            int visibleRows = galleryNow.GetVisualDescendants().OfType<ContentPresenter>()
                .Count(cp => cp.IsVisible && cp.Child is StackPanel);
            var panel = galleryNow.GetVisualDescendants().OfType<VirtualizingStackPanel>().FirstOrDefault();
            var items = galleryNow.GetVisualDescendants().OfType<ItemsPresenter>().FirstOrDefault();
            var scroller = galleryNow.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            Console.WriteLine($"  items panel: {items?.Panel?.GetType().Name ?? "none"} {items?.Panel?.Bounds.Height:0} high; scroll viewer {scroller?.Bounds.Height:0} high, extent {scroller?.Extent.Height:0}, chain: " +
                string.Join(" > ", (items is not null ? items.GetVisualAncestors() : Array.Empty<Visual>()).TakeWhile(a => a != galleryNow).Select(a => a.GetType().Name).Reverse()));
            Console.WriteLine($"  gallery {galleryNow.Bounds.Width:0}×{galleryNow.Bounds.Height:0}, cells in the dictionary: {realized.Count}, " +
                $"row presenters in the tree: {realizedRows} ({visibleRows} visible), panel {panel?.Bounds.Height:0} high, viewport " +
                $"{panel?.GetType().GetProperty("Viewport", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(panel)}");

            Console.WriteLine("back to collages:");
            clock.Restart(); busyMs = 0;
            typeof(MainWindow).GetMethod("ExitAdvanced", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(window, Array.Empty<object>());
            PumpFor(2500);
            Console.WriteLine($"  UI thread busy {busyMs} ms in all");
        }
        return 0;
    }

    /// <summary>
    /// Documentation screenshots without a display: the window is created on the headless platform with Skia drawing,
    /// and the picture is captured from its rendered frame.
    /// </summary>
    private static int Shots(string outDir, string? album)
    {
        void Shoot(MainWindow window, string name)
        {
            // Three rounds of jobs and render ticks before capture, so layout and drawing have
            // settled.
            for (int i = 0; i < 3; i++) { Pump(null); AvaloniaHeadlessPlatform.ForceRenderTimerTick(1); }
            var bitmap = window.CaptureRenderedFrame();
            bitmap?.Save(Path.Combine(outDir, name));
            Console.WriteLine(bitmap is null ? $"no frame for {name}" : $"saved {name} {bitmap.PixelSize.Width}x{bitmap.PixelSize.Height}");
        }

        Environment.SetEnvironmentVariable("LAYON_DATA_DIR", Path.Combine(outDir, "data"));
        Directory.CreateDirectory(outDir);
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();
        MainWindow.SkipLicenseGate = true;
        var window = new MainWindow { Width = 1440, Height = 900 };
        window.Show();
        Shoot(window, "1_start.png");

        // Without an album only the start screen is saved.
        if (album is null) return 0;
        var clock = Stopwatch.StartNew();
        window.OpenAlbum(album);
        Pump(null);
        // Pump waits for the task and simply returns on timeout, so a slow render does not stop
        // the run.
        Pump(window.FindControl<SpreadView>("Spread")!.Rendered);
        Console.WriteLine($"album open + first collage drawn: {clock.ElapsedMilliseconds} ms");
        // The miniature strip gets up to two minutes instead of the default 30 seconds.
        Pump(window.FindControl<CollageStrip>("Strip")!.Drawn, 120000);
        Console.WriteLine($"all collage miniatures drawn: {clock.ElapsedMilliseconds} ms");
        Thread.Sleep(1500);
        Pump(null);
        Shoot(window, "2_album.png");
        typeof(MainWindow).GetMethod("GoTo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(window, new object[] { 5 });
        Pump(window.FindControl<SpreadView>("Spread")!.Rendered);
        Shoot(window, "3_collage6.png");
        return 0;
    }

    /// <summary>Screenshots of every collage, the advanced editor, the export dialog and the art gallery.</summary>
    private static int StoreShots(string outDir, string? album, string? language)
    {
        Directory.CreateDirectory(outDir);
        var root = Directory.CreateDirectory(Path.Combine(outDir, "data")).FullName;
        Environment.SetEnvironmentVariable("LAYON_DATA_DIR", root);
        // File names are hidden and the language, when given, is written as a raw string value in
        // the settings before the app starts.
        File.WriteAllText(Path.Combine(root, "settings.json"), "{\"ShowFileNames\": false" + (language is null ? "" : ", \"Language\": \"" + language + "\"") + "}");
        var projectDir = Directory.CreateDirectory(Path.Combine(outDir, "album")).FullName;
        var path = Path.Combine(projectDir, Path.GetFileName(album)!);
        // The album is copied into the output folder and opened from there; album must be given,
        // since a null path makes the path building throw.
        File.Copy(album!, path, overwrite: true);

        void Save(byte[]? png, string name)
        {
            if (png is null) { Console.WriteLine($"no frame for {name}"); return; }
            File.WriteAllBytes(Path.Combine(outDir, name), png);
            // The PNG is decoded only to report its size.
            using var bmp = SKBitmap.Decode(png);
            Console.WriteLine($"saved {name} {bmp.Width}x{bmp.Height}");
        }

        void SaveDialog(MainWindow owner, Window dialog, string name)
        {
            // A dialog is captured from its own rendered frame, not from the main window.
            var png = CapturePng(dialog);
            if (png is null) { Console.WriteLine($"no frame for {name}"); return; }
            File.WriteAllBytes(Path.Combine(outDir, name), png);
            using var bmp = SKBitmap.Decode(png);
            Console.WriteLine($"saved {name} {bmp.Width}x{bmp.Height}");
        }

        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont()
            .SetupWithoutStarting();
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        MainWindow.SkipLicenseGate = true;
        // Unlike the other modes, this window is 1920×1080.
        var window = new MainWindow { Width = 1920, Height = 1080 };
        window.Show();
        Save(CapturePng(window), "start.png");

        window.OpenAlbum(path);
        var spread = window.FindControl<SpreadView>("Spread")!;
        PumpFrames(spread.Rendered);
        PumpFrames(window.FindControl<CollageStrip>("Strip")!.Drawn, 120000);
        Thread.Sleep(2500);
        PumpFrames();
        int count = window.Session.Project.Spreads.Count;
        for (int i = 0; i < count; i++)
        {
            // Each collage is opened through the private GoTo, and files are numbered from 1.
            typeof(MainWindow).GetMethod("GoTo", flags)!.Invoke(window, new object[] { i });
            PumpFrames(spread.Rendered);
            Thread.Sleep(800);
            Save(CapturePng(window), $"collage_{i + 1}.png");
        }

        // The first collage is opened again so the editor starts from a known spread.
        typeof(MainWindow).GetMethod("GoTo", flags)!.Invoke(window, new object[] { 0 });
        PumpFrames(spread.Rendered);
        var first = window.Session.Project.Spreads[0].Items.FirstOrDefault(b => b.PhotoId is not null);
        typeof(MainWindow).GetMethod("EnterAdvanced", flags)!.Invoke(window, new object[] { first! });
        Thread.Sleep(1500);
        PumpFrames();
        Save(CapturePng(window), "editor.png");
        typeof(MainWindow).GetMethod("ExitAdvanced", flags)!.Invoke(window, Array.Empty<object>());
        Thread.Sleep(800);
        PumpFrames();

        // The export dialog is shown owned by the main window only to be captured, then closed.
        var export = new ExportWindow(count, 1, window.Session.Project.Cover is not null, window.Session.Project.Album, false);
        export.Show(window);
        PumpFrames();
        SaveDialog(window, export, "export.png");
        export.Close();
        PumpFrames();

        // The returned task is not awaited; the gallery window is found instead by polling the
        // owned windows every 100 ms for up to 20 seconds.
        typeof(MainWindow).GetMethod("OpenArtGalleryAsync", flags)!.Invoke(window, new object?[] { null, false });
        ArtGalleryWindow? gallery = null;
        var wait = Stopwatch.StartNew();
        while (gallery is null && wait.ElapsedMilliseconds < 20000)
        {
            PumpFrames();
            Thread.Sleep(100);
            gallery = window.OwnedWindows.OfType<ArtGalleryWindow>().FirstOrDefault();
        }
        if (gallery is not null)
        {
            // After waiting up to 20 seconds for the pictures, the dialog is saved whether or not
            // they have finished.
            var task = gallery.PicturesLoaded;
            var limit = Stopwatch.StartNew();
            while (!task.IsCompleted && limit.ElapsedMilliseconds < 20000)
            {
                PumpFrames();
                Thread.Sleep(100);
            }
            SaveDialog(window, gallery, "art.png");
            gallery.Close();
            PumpFrames();
        }
        // A gallery that never appeared gives no art.png and the mode still returns 0.
        return 0;
    }

    /// <summary>Runs the UI thread's jobs for the given time.</summary>
    internal static void PumpFor(int ms = 400)
    {
        var clock = Stopwatch.StartNew();
        // Always runs for the full time, even when no job is waiting.
        while (clock.ElapsedMilliseconds < ms)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(15);
        }
    }

    /// <summary>Invokes the delegate held in a private field, if it holds one.</summary>
    internal static void InvokeHandler(object target, string name, params object?[] args)
    {
        // Only instance fields declared on the runtime type are found; a missing field throws, an
        // empty one does nothing.
        var field = target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?? throw new MissingFieldException(name);
        ((Delegate?)field.GetValue(target))?.DynamicInvoke(args);
    }

    /// <summary>
    /// A missing method ends in a null reference; exceptions from the method arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    internal static void Call(object target, string name, params object?[] args)
        => target.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Same lookup as Call, but the return value is handed back, null for a void method.
    /// </summary>
    internal static object? CallResult(object target, string name, params object?[] args)
        => target.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>The boxes of a spread as position and size in millimetres, one box after the other.</summary>
    internal static string Geometry(Spread s)
        => string.Join(";", s.Items.Select(b => $"{b.XMm:0.0},{b.YMm:0.0},{b.WidthMm:0.0},{b.HeightMm:0.0}"));

    /// <summary>The longest side, read from the header without decoding the pixels.</summary>
    internal static int LongestSide(string file)
    {
        // Only the codec's image info is read, so a large file costs no pixel decoding.
        using var codec = SKCodec.Create(file);
        return Math.Max(codec.Info.Width, codec.Info.Height);
    }

    internal static Point Rotate(Point p, Point c, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        double dx = p.X - c.X, dy = p.Y - c.Y;
        // With screen coordinates, where y points down, a positive angle turns clockwise; (10, 0)
        // about (0, 0) by 90 degrees becomes about (0, 10).
        return new Point(c.X + dx * Math.Cos(radians) - dy * Math.Sin(radians), c.Y + dx * Math.Sin(radians) + dy * Math.Cos(radians));
    }

    /// <summary>The sum of the differences of the three colour channels.</summary>
    internal static int ColorDistance(int a, int b)
        => Enumerable.Range(0, 3).Sum(i => Math.Abs((a >> i * 8 & 255) - (b >> i * 8 & 255)));

    internal static string? TextOf(TextBlock t)
        => t.Text ?? (t.Inlines is { } inlines ? string.Concat(inlines.OfType<Run>().Select(r => r.Text)) : null);

    internal static void Click(Button button)
    {
        // The click event is raised directly, not through pointer input, and 500 ms of jobs let
        // its handlers finish.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        PumpFor(500);
    }

    internal static string LayerId(object layer) => layer switch
    {
        PhotoBox box => box.Id,
        ElementItem element => element.Id,
        TextItem text => text.Id,
        _ => "?",
    };

    /// <summary>Runs the UI thread's jobs until the task is done, at most for the given time.</summary>
    internal static void Pump(Task? until = null, int ms = 30000)
    {
        var clock = Stopwatch.StartNew();
        // The loop runs once even when ms is 0, and leaves at once when no task is given.
        do
        {
            Dispatcher.UIThread.RunJobs();
            if (until is null || until.IsCompleted) break;
            Thread.Sleep(15);
        }
        while (clock.ElapsedMilliseconds < ms);
        // One more round after the loop runs the continuations that were queued when the task
        // completed.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Like <see cref="Pump"/>, with a render tick after each round of jobs.</summary>
    internal static void PumpFrames(Task? until = null, int ms = 30000)
    {
        var clock = Stopwatch.StartNew();
        do
        {
            Dispatcher.UIThread.RunJobs();
            // The tick makes the headless renderer produce a frame after each round of jobs.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick(1);
            if (until is null || until.IsCompleted) break;
            Thread.Sleep(15);
        }
        while (clock.ElapsedMilliseconds < ms);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The rendered frame as PNG bytes; the main window is taken without its owner and version chips.</summary>
    internal static byte[]? CapturePng(TopLevel window)
    {
        if (window is MainWindow main)
        {
            // The chips stay hidden afterwards, so later captures of the window lack them as well.
            main.FindControl<Control>("OwnerChip")!.IsVisible = false;
            main.FindControl<Control>("VersionChip")!.IsVisible = false;
        }
        // Four rounds let the hidden chips and pending layout reach the frame before capture.
        for (int i = 0; i < 4; i++) { PumpFrames(); AvaloniaHeadlessPlatform.ForceRenderTimerTick(1); }
        using var png = new MemoryStream();
        window.CaptureRenderedFrame()?.Save(png);
        // When the window has no frame the stream stays empty and null is returned.
        return png.Length > 0 ? png.ToArray() : null;
    }
}
