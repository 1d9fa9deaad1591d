using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Decodes photos upright: the EXIF orientation is applied to the pixels, so every caller works
/// with the photo as it was meant to be seen, the same way <see cref="PhotoMetadataReader"/>
/// reports its size. Unreadable files give null rather than throwing.
/// </summary>
public static class ImageOrientationLoader
{
    private static readonly SKSamplingOptions HighQuality = new(SKCubicResampler.Mitchell);

    /// <summary>The whole photo at full resolution, in <paramref name="colorSpace"/> (sRGB when null).</summary>
    public static SKBitmap? Load(string path, SKColorSpace? colorSpace = null) => Decode(path, int.MaxValue, colorSpace);

    /// <summary>
    /// The photo at most <paramref name="maxWidth"/> pixels wide once upright (never enlarged),
    /// decoded at a reduced size where the codec can, so large JPEGs load quickly.
    /// </summary>
    public static SKBitmap? LoadScaled(string path, int maxWidth, SKColorSpace? colorSpace) =>
        Decode(path, Math.Max(1, maxWidth), colorSpace);

    private static SKBitmap? Decode(string path, int maxWidth, SKColorSpace? colorSpace)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is null) return null;
            var origin = codec.EncodedOrigin;
            var turned = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
                or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
            var stored = codec.Info.Size;
            var uprightWidth = turned ? stored.Height : stored.Width;
            var scale = Math.Min(1.0, (double)maxWidth / uprightWidth);
            var target = new SKSizeI(
                Math.Max(1, (int)Math.Round(stored.Width * scale)),
                Math.Max(1, (int)Math.Round(stored.Height * scale)));

            // The codec decodes straight to a reduced size where it can (JPEG: 1/2, 1/4, 1/8), as
            // long as that is not smaller than the target.
            var decodeSize = codec.GetScaledDimensions((float)scale);
            if (decodeSize.Width < target.Width || decodeSize.Height < target.Height) decodeSize = stored;
            var info = new SKImageInfo(decodeSize.Width, decodeSize.Height, SKColorType.Rgba8888,
                SKAlphaType.Premul, colorSpace ?? SKColorSpace.CreateSrgb());
            var bitmap = new SKBitmap(info);
            var result = codec.GetPixels(info, bitmap.GetPixels());
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            {
                bitmap.Dispose();
                return null;
            }

            if (decodeSize != target)
            {
                var resized = bitmap.Resize(info.WithSize(target.Width, target.Height), HighQuality);
                bitmap.Dispose();
                if (resized is null) return null;
                bitmap = resized;
            }

            return Upright(bitmap, origin);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns the stored pixels upright. Takes ownership of <paramref name="stored"/>: it is
    /// returned as is when already upright, otherwise disposed once redrawn.
    /// </summary>
    private static SKBitmap Upright(SKBitmap stored, SKEncodedOrigin origin)
    {
        float w = stored.Width, h = stored.Height;
        // Maps a stored pixel (x, y) onto its upright place; the quarter turns swap the sides.
        SKMatrix? matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            _ => null,
        };
        if (matrix is not { } m) return stored;

        var swap = origin >= SKEncodedOrigin.LeftTop;
        var upright = new SKBitmap(stored.Info.WithSize(swap ? stored.Height : stored.Width, swap ? stored.Width : stored.Height));
        using (var canvas = new SKCanvas(upright))
        {
            canvas.SetMatrix(m);
            canvas.DrawBitmap(stored, 0, 0);
        }
        stored.Dispose();
        return upright;
    }
}
