/*
 * Draws a translucent, outlined text watermark onto a bitmap in place. The text repeats in
 * staggered rows across a grid rotated thirty degrees about the center.
 */
using SkiaSharp;

namespace TalbeLor.Rendering;

public static class TrialWatermark
{
    public static void Stamp(SKBitmap bitmap, string text)
    {
        // Blank text or a bitmap with no area returns without drawing.
        if (string.IsNullOrWhiteSpace(text) || bitmap.Width <= 0 || bitmap.Height <= 0) return;
        using var canvas = new SKCanvas(bitmap);
        float width = bitmap.Width;
        float height = bitmap.Height;
        // Both loops run from minus the diagonal to twice it, so the rotated grid still reaches
        // every corner; a 300x400 bitmap gives a diagonal of 500.
        var diagonal = MathF.Sqrt(width * width + height * height);
        // Text size is 3% of the longer side, so a 400-pixel side gives 12.
        var textSize = MathF.Max(width, height) * 0.03f;
        using var typeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
        using var font = new SKFont(typeface, textSize);
        using var fill = new SKPaint { Color = new SKColor(255, 255, 255, 66), IsAntialias = true };
        using var outline = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = MathF.Max(1f, textSize * 0.03f),
            Color = new SKColor(0, 0, 0, 48),
            IsAntialias = true
        };
        // Each copy is spaced by the text width plus a gap of 3.5 times the text size.
        var stepX = font.MeasureText(text) + textSize * 3.5f;
        var stepY = textSize * 5f;
        canvas.Save();
        canvas.RotateDegrees(-30f, width / 2f, height / 2f);
        var row = 0;
        for (var y = -diagonal; y < diagonal * 2f; y += stepY, row++)
        {
            // Odd rows shift by half a step, so the copies stagger.
            var offset = row % 2 == 0 ? 0f : stepX / 2f;
            for (var x = -diagonal; x < diagonal * 2f; x += stepX)
            {
                // The outline is drawn first so the fill sits on top of it.
                canvas.DrawText(text, x + offset, y, font, outline);
                canvas.DrawText(text, x + offset, y, font, fill);
            }
        }
        canvas.Restore();
    }
}
