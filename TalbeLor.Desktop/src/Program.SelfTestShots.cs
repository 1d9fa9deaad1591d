using Avalonia.Controls;
using TalbeLor.Desktop.Views;

namespace TalbeLor.Desktop;

internal static partial class Program
{
    /// <summary>Compune captura dialogului centrată peste fereastra principală
    /// întunecată, cu umbră estompată dedesubt, și o salvează ca PNG sub numele dat.</summary>
    private static void ym(MainWindow main, Window dialog, string name,
        ref Program.bg a)
    {
        // Both captures are taken before any drawing; if either is missing, no composite is built
        // and yl receives null in place of image bytes.
        byte[]? bg = yk(main);
        byte[]? dl = yk(dialog);
        if (bg is null || dl is null)
        {
            yl(null, name, ref a);
            return;
        }
        using var bb = SkiaSharp.SKBitmap.Decode(bg);
        using var sb = SkiaSharp.SKBitmap.Decode(dl);
        // The output takes the main window's size, so a dialog larger than it gets negative
        // offsets and is clipped at the edges.
        using var out_ = SkiaSharp.SKSurface.Create(
            new SkiaSharp.SKImageInfo(bb.Width, bb.Height));
        var canvas = out_.Canvas;
        canvas.DrawBitmap(bb, 0f, 0f);
        using (var dim = new SkiaSharp.SKPaint
        {
            Color = new SkiaSharp.SKColor(0, 0, 0, 120),
        })
            canvas.DrawRect(0f, 0f, bb.Width, bb.Height, dim);
        // Centring offsets, e.g. 1200 wide main and 400 wide dialog give x = 400.
        float x = (bb.Width - sb.Width) / 2f, y = (bb.Height - sb.Height) / 2f;
        // The blurred rectangle sits 10 pixels lower and is drawn before the dialog, so only the
        // blur spreading past the dialog's edges stays visible.
        using (var sh = new SkiaSharp.SKPaint
        {
            Color = new SkiaSharp.SKColor(0, 0, 0, 150),
            ImageFilter = SkiaSharp.SKImageFilter.CreateBlur(28f, 28f),
        })
            canvas.DrawRect(x, y + 10f, sb.Width, sb.Height, sh);
        canvas.DrawBitmap(sb, x, y);
        using var enc = out_.Snapshot().Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        yl(enc.ToArray(), name, ref a);
    }
}
