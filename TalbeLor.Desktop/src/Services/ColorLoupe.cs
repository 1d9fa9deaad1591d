using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// The pipette's magnifier on Windows: a small window beside the pointer that shows the screen's
/// pixels around it enlarged, the pixel under the cross ringed, so one pixel can be aimed at.
/// Reading the screen goes through the Windows GDI; on any other system
/// <see cref="CaptureScreen"/> throws <see cref="PlatformNotSupportedException"/>, and the
/// picker does not open the loupe there.
/// </summary>
public static class ColorLoupe
{
    /// <summary>Cells across and down the magnifier; the middle one is the pixel taken.</summary>
    private const int Columns = 17, Rows = 5;
    private const int CellPx = 12;
    private static readonly SKColor Cross = new(0x2E, 0xCC, 0x71);
    private static readonly SKColor Halo = new(0x80, 0x80, 0x80);

    /// <summary>When set, every reading around the pointer is also saved there as a PNG.</summary>
    private static string? SampleFile = null;

    /// <summary>While a pick runs, the keys reach this first (the picker's own key handling).</summary>
    private static Func<Key, bool>? Filter;

    private static PixelPoint _at;
    private static Task<Shot?> _around = Task.FromResult<Shot?>(null);
    private static Magnifier? _open;

    /// <summary>The screen pixel the loupe rests on.</summary>
    public static PixelPoint Position => _at;

    /// <summary>Moves the loupe to a screen pixel and reads the screen around it again.</summary>
    public static void MoveTo(int x, int y)
    {
        _at = new PixelPoint(x, y);
        var bounds = new PixelRect(x - Columns / 2, y - Rows / 2, Columns, Rows);
        var file = SampleFile;
        _around = Task.Run<Shot?>(() =>
        {
            try
            {
                var shot = CaptureScreen(bounds, 1);
                if (file is not null) shot.Save(file);
                return shot;
            }
            catch (Exception ex) when (ex is not PlatformNotSupportedException)
            {
                Log.Error("loupe capture failed", ex);
                return null;
            }
        });
        _around.ContinueWith(_ => _open?.Refresh(), TaskScheduler.Default);
    }

    /// <summary>Completes once the screen around the loupe has been read.</summary>
    public static Task WhenReady() => _around;

    public static Task WhenReadyAsync() => _around;

    /// <summary>The colour under the loupe as "#RRGGBB"; null until the screen has been read.</summary>
    public static string? ColourHere() =>
        _around.IsCompletedSuccessfully && _around.Result is { } shot ? shot.Hex(Columns / 2, Rows / 2) : null;

    /// <summary>Lets a key reach the running pick first; true when it took it.</summary>
    public static bool Route(Key key) => Filter?.Invoke(key) == true;

    /// <summary>Hands the keys to <paramref name="filter"/> while a pick runs; null hands them back.</summary>
    public static void RouteKeys(Func<Key, bool>? filter) => Filter = filter;

    /// <summary>
    /// Opens the magnifier at a screen pixel, hidden until <see cref="Magnifier.Present"/>. With
    /// <paramref name="followPointer"/> it follows the system pointer. <paramref name="swatches"/>
    /// are shown under the cells; <paramref name="stop"/> is asked on every step whether the pick
    /// has ended; <paramref name="picked"/> runs when a click takes the colour and
    /// <paramref name="closed"/> when the magnifier goes.
    /// </summary>
    public static Magnifier OpenMagnifier(int x, int y, bool followPointer, IEnumerable<string>? swatches,
        Func<bool> stop, Action picked, Action closed)
    {
        _open?.Close();
        MoveTo(x, y);
        _open = new Magnifier(followPointer, swatches?.ToList() ?? [], stop, picked, closed);
        return _open;
    }

    /// <summary>The magnifier's window while it is open.</summary>
    private static Window? AppWindow() => _open?.Window;

    /// <summary>Closes the magnifier and hands the keys back.</summary>
    public static void Dispose()
    {
        _open?.Close();
        _open = null;
        Filter = null;
    }

    /// <summary>Reads a rectangle of the screen, in device pixels.</summary>
    public static Shot CaptureScreen(PixelRect bounds, double scaling)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Reading the screen needs Windows.");
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, bounds.Width, bounds.Height);
        try
        {
            var old = SelectObject(memory, bitmap);
            BitBlt(memory, 0, 0, bounds.Width, bounds.Height, screen, bounds.X, bounds.Y, 0x00CC0020 | 0x40000000);
            SelectObject(memory, old);
            // A negative height asks for the rows top down.
            var header = new BitmapInfoHeader { Size = 40, Width = bounds.Width, Height = -bounds.Height, Planes = 1, BitCount = 32 };
            var pixels = new byte[bounds.Width * bounds.Height * 4];
            GetDIBits(memory, bitmap, 0, (uint)bounds.Height, pixels, ref header, 0);
            return new Shot(bounds.Width, bounds.Height, scaling, pixels);
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>
    /// Saves a screen reading as a PNG with the magnifier drawn where the loupe rests and the
    /// caption lines under it, for checking by eye what the pick saw.
    /// </summary>
    public static void SaveSnapshot(Shot shot, int width, int height, double scaling, PixelPoint origin, string path,
        string title, string line, string hex, IReadOnlyList<string> swatches, string? note, PixelPoint? cursor, int selected)
    {
        using var picture = shot.ToBitmap();
        using var canvas = new SKCanvas(picture);
        var at = cursor ?? _at;
        var near = new PixelPoint(at.X - origin.X, at.Y - origin.Y);
        var cells = Cells(shot, near);
        var left = Math.Clamp(near.X - Columns * CellPx / 2, 0, Math.Max(0, width - Columns * CellPx));
        var top = Math.Clamp(near.Y + 24, 0, Math.Max(0, height - Rows * CellPx - 60));
        DrawCells(canvas, cells, left, top, swatches, selected);
        using var font = new SKFont(SKTypeface.Default, (float)(13 * scaling));
        using var paint = new SKPaint { Color = SKColors.White };
        var y = top + Rows * CellPx + 18f;
        foreach (var text in new[] { title, line, hex, note }.Where(t => !string.IsNullOrEmpty(t)))
        {
            canvas.DrawText(text!, left, y, font, paint);
            y += 16;
        }
        using var data = picture.Encode(SKEncodedImageFormat.Png, 100);
        using var file = System.IO.File.Create(path);
        data.SaveTo(file);
    }

    /// <summary>
    /// The magnifier's middle row read back from a snapshot, a letter per cell from its
    /// brightness ('A' dark … 'Z' light), each after a '#': how the ring shows around the cell
    /// under the cross.
    /// </summary>
    public static string SnapshotGrid(SKBitmap snapshot)
    {
        // The magnifier is where its cross colour is.
        for (int y = 0; y < snapshot.Height; y++)
            for (int x = 0; x < snapshot.Width; x++)
            {
                if (snapshot.GetPixel(x, y) != Cross) continue;
                var row = new System.Text.StringBuilder();
                int first = x - Columns / 2 * CellPx;
                for (int c = 0; c < Columns; c++)
                {
                    int px = first + c * CellPx + 2;
                    if (px < 0 || px >= snapshot.Width) continue;
                    var colour = snapshot.GetPixel(px, y);
                    row.Append('#').Append((char)('A' + Luminance(colour.Red, colour.Green, colour.Blue) * 25 / 255));
                }
                return row.ToString();
            }
        return "";
    }

    private static int Luminance(int r, int g, int b) => (r * 299 + g * 587 + b * 114) / 1000;

    /// <summary>The cells around a point of a reading; outside it they are black.</summary>
    private static SKColor[,] Cells(Shot shot, PixelPoint centre)
    {
        var cells = new SKColor[Columns, Rows];
        for (int c = 0; c < Columns; c++)
            for (int r = 0; r < Rows; r++)
            {
                int x = centre.X - Columns / 2 + c, y = centre.Y - Rows / 2 + r;
                cells[c, r] = x >= 0 && y >= 0 && x < shot.Width && y < shot.Height ? shot.Colour(x, y) : SKColors.Black;
            }
        return cells;
    }

    /// <summary>The enlarged cells, the middle one ringed with the cross on it, and the swatches
    /// under them (the selected one outlined).</summary>
    private static void DrawCells(SKCanvas canvas, SKColor[,] cells, float left, float top, IReadOnlyList<string> swatches, int selected)
    {
        using var fill = new SKPaint();
        for (int c = 0; c < Columns; c++)
            for (int r = 0; r < Rows; r++)
            {
                fill.Color = cells[c, r];
                canvas.DrawRect(left + c * CellPx, top + r * CellPx, CellPx, CellPx, fill);
            }
        float mx = left + Columns / 2 * CellPx, my = top + Rows / 2 * CellPx;
        using var line = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = Halo };
        canvas.DrawRect(mx - 1, my - 1, CellPx + 2, CellPx + 2, line);
        line.Color = Cross;
        line.StrokeWidth = 1;
        canvas.DrawLine(mx + CellPx / 2f, my + 2, mx + CellPx / 2f, my + CellPx - 2, line);
        canvas.DrawLine(mx + 2, my + CellPx / 2f, mx + CellPx - 2, my + CellPx / 2f, line);
        for (int i = 0; i < swatches.Count; i++)
        {
            if (!SKColor.TryParse(swatches[i], out var colour)) continue;
            fill.Color = colour;
            var square = SKRect.Create(left + i * (CellPx + 2), top + Rows * CellPx + 2, CellPx, CellPx);
            canvas.DrawRect(square, fill);
            if (i == selected) { line.Color = SKColors.White; canvas.DrawRect(square, line); }
        }
    }

    /// <summary>A reading of the screen: BGRA rows, top down.</summary>
    public sealed class Shot(int width, int height, double scaling, byte[] bgra)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
        public double Scaling { get; } = scaling;

        /// <summary>A pixel's brightness, 0 to 255.</summary>
        public int this[int x, int y]
        {
            get
            {
                var c = Colour(x, y);
                return Luminance(c.Red, c.Green, c.Blue);
            }
        }

        public SKColor Colour(int x, int y)
        {
            int i = (y * Width + x) * 4;
            return new SKColor(bgra[i + 2], bgra[i + 1], bgra[i]);
        }

        public string Hex(int x, int y)
        {
            var c = Colour(x, y);
            return $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
        }

        public SKBitmap ToBitmap()
        {
            var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            Marshal.Copy(bgra, 0, bitmap.GetPixels(), bgra.Length);
            return bitmap;
        }

        public void Save(string path)
        {
            using var bitmap = ToBitmap();
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            using var file = System.IO.File.Create(path);
            data.SaveTo(file);
        }
    }

    /// <summary>The magnifier window. Cancelling its session closes it.</summary>
    public sealed class Magnifier
    {
        private readonly CancellationTokenSource session = new();
        private readonly List<string> _swatches;
        private readonly Func<bool> _stop;
        private readonly Action _closed;
        private readonly DispatcherTimer? _follow;
        private readonly Avalonia.Controls.Image _cells = new() { Width = Columns * CellPx, Height = Rows * CellPx + CellPx + 4 };

        internal Magnifier(bool followPointer, List<string> swatches, Func<bool> stop, Action picked, Action closed)
        {
            _swatches = swatches;
            _stop = stop;
            _closed = closed;
            Window = new Window
            {
                WindowDecorations = WindowDecorations.None,
                Topmost = true,
                ShowActivated = false,
                ShowInTaskbar = false,
                CanResize = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = _cells,
            };
            Window.PointerPressed += (_, _) => { picked(); Close(); };
            Window.KeyDown += (_, e) => e.Handled = Route(e.Key);
            session.Token.Register(() => Dispatcher.UIThread.Post(Close));
            if (followPointer)
            {
                _follow = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Input, (_, _) =>
                {
                    if (_stop()) { Close(); return; }
                    if (Views.ScreenEyedropper.TryCursor(out var p) && p != _at) MoveTo(p.X, p.Y);
                });
                _follow.Start();
            }
        }

        public Window Window { get; }

        /// <summary>Shows the magnifier beside the loupe.</summary>
        public void Present()
        {
            Place();
            Window.Show();
        }

        /// <summary>Redraws the cells from the latest reading and follows the loupe.</summary>
        internal void Refresh() => Dispatcher.UIThread.Post(() =>
        {
            if (session.IsCancellationRequested || !_around.IsCompletedSuccessfully || _around.Result is not { } shot) return;
            using var picture = new SKBitmap(Columns * CellPx, Rows * CellPx + CellPx + 4);
            using (var canvas = new SKCanvas(picture))
            {
                canvas.Clear(new SKColor(0x1A, 0x1D, 0x24));
                DrawCells(canvas, Cells(shot, new PixelPoint(Columns / 2, Rows / 2)), 0, 0, _swatches, -1);
            }
            _cells.Source = Views.BitmapBridge.ToAvalonia(picture);
            Place();
        });

        private void Place()
        {
            var scaling = Window.Screens.ScreenFromPoint(_at)?.Scaling ?? 1;
            // Under the pointer, centred on it, clear of the cursor's own picture.
            Window.Position = new PixelPoint(_at.X - (int)(Columns * CellPx / 2 * scaling), _at.Y + (int)(24 * scaling));
        }

        public void Close()
        {
            if (!session.IsCancellationRequested) session.Cancel();
            _follow?.Stop();
            if (Window.IsVisible) Window.Close();
            if (ReferenceEquals(_open, this)) _open = null;
            _closed();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
}
