/*
 * Copies a SkiaSharp bitmap's pixels into an Avalonia WriteableBitmap. A caller's bitmap is reused
 * when its pixel size matches; otherwise a new 96-DPI BGRA premultiplied one is made, locked, and
 * filled directly by Skia.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

public static class BitmapBridge
{
    /// <summary>Copies an SKBitmap into an Avalonia writable bitmap without an intermediate PNG.</summary>
    public static Avalonia.Media.Imaging.WriteableBitmap ToAvalonia(SKBitmap source, Avalonia.Media.Imaging.WriteableBitmap? reuse = null)
    {
        var target = reuse is not null && reuse.PixelSize.Width == source.Width && reuse.PixelSize.Height == source.Height
            ? reuse
            : new Avalonia.Media.Imaging.WriteableBitmap(new PixelSize(source.Width, source.Height), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        using ILockedFramebuffer destination = target.Lock();
        // Describes the destination in the BGRA premultiplied layout the new bitmap is created
        // with, so Skia converts from the source's own colour type while copying.
        var destinationInfo = new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        source.PeekPixels().ReadPixels(destinationInfo, destination.Address, destination.RowBytes);
        return target;
    }
}
