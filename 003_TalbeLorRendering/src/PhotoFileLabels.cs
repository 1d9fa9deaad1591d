using SkiaSharp;

namespace TalbeLor.Rendering;

public static class PhotoFileLabels
{
    public static void Draw(SKCanvas canvas, int width, int height,
        IEnumerable<(string BoxId, double X, double Y, double Width, double Height)> boxes,
        IReadOnlyDictionary<string, string> names, double opacity) => throw new NotImplementedException();

    public static string Fit(string name, Func<string, double> measure, double maxWidth) => throw new NotImplementedException();
}
