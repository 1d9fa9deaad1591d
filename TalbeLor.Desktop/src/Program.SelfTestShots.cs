using Avalonia.Controls;
using TalbeLor.Desktop.Views;

namespace TalbeLor.Desktop;

internal static partial class Program
{
    /// <summary>Compune captura dialogului centrată peste fereastra principală
    /// întunecată, cu umbră estompată dedesubt, și o salvează ca PNG sub numele dat.</summary>
    private static void SaveDialogOverWindowShot(MainWindow main, Window dialog, string name,
        ref Program.ShotTally shots)
    {
        // Both captures are taken before any drawing; if either is missing, no composite is built
        // and SaveShot receives null in place of image bytes.
        byte[]? windowPng = CapturePng(main);
        byte[]? dialogPng = CapturePng(dialog);
        if (windowPng is null || dialogPng is null)
        {
            SaveShot(null, name, ref shots);
            return;
        }
        using var windowBitmap = SkiaSharp.SKBitmap.Decode(windowPng);
        using var dialogBitmap = SkiaSharp.SKBitmap.Decode(dialogPng);
        // The output takes the main window's size, so a dialog larger than it gets negative
        // offsets and is clipped at the edges.
        using var surface = SkiaSharp.SKSurface.Create(
            new SkiaSharp.SKImageInfo(windowBitmap.Width, windowBitmap.Height));
        var canvas = surface.Canvas;
        canvas.DrawBitmap(windowBitmap, 0f, 0f);
        using (var dim = new SkiaSharp.SKPaint
        {
            Color = new SkiaSharp.SKColor(0, 0, 0, 120),
        })
            canvas.DrawRect(0f, 0f, windowBitmap.Width, windowBitmap.Height, dim);
        // Centring offsets, e.g. 1200 wide main and 400 wide dialog give x = 400.
        float x = (windowBitmap.Width - dialogBitmap.Width) / 2f, y = (windowBitmap.Height - dialogBitmap.Height) / 2f;
        // The blurred rectangle sits 10 pixels lower and is drawn before the dialog, so only the
        // blur spreading past the dialog's edges stays visible.
        using (var shadow = new SkiaSharp.SKPaint
        {
            Color = new SkiaSharp.SKColor(0, 0, 0, 150),
            ImageFilter = SkiaSharp.SKImageFilter.CreateBlur(28f, 28f),
        })
            canvas.DrawRect(x, y + 10f, dialogBitmap.Width, dialogBitmap.Height, shadow);
        canvas.DrawBitmap(dialogBitmap, x, y);
        using var png = surface.Snapshot().Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        SaveShot(png.ToArray(), name, ref shots);
    }
}
