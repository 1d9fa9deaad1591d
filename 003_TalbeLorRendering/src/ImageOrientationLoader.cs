using SkiaSharp;

namespace TalbeLor.Rendering;

public static class ImageOrientationLoader
{
    public static SKBitmap? Load(string path, SKColorSpace? colorSpace = null) => throw new NotImplementedException();

    public static SKBitmap? LoadScaled(string path, int maxWidth, SKColorSpace? colorSpace) => throw new NotImplementedException();
}
