using SkiaSharp;

namespace TalbeLor.Rendering;

public static class TiffWriter
{
    public static void Write(SKBitmap bitmap, Stream stream, int dpi, byte[]? iccProfile) => throw new NotImplementedException();
}
