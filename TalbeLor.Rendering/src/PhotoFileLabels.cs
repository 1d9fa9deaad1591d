using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// File-name captions on photos: a small dark pill along the bottom-left of each frame, the name
/// shortened to fit. The canvas draws them live; proofs bake them into the picture.
/// </summary>
public static class PhotoFileLabels
{
    private const string Ellipsis = "…";

    /// <summary>
    /// Draws each named box's caption. Boxes are given as fractions (0..1) of the picture, as
    /// <see cref="ProofPhotoNumbering"/> numbers them; boxes without a name, or too small to hold
    /// a readable pill, get none. <paramref name="opacity"/> fades pill and text together.
    /// </summary>
    public static void Draw(SKCanvas canvas, int width, int height,
        IEnumerable<(string BoxId, double X, double Y, double Width, double Height)> boxes,
        IReadOnlyDictionary<string, string> names, double opacity)
    {
        var alpha = Math.Clamp(opacity, 0, 1);
        if (alpha <= 0 || width <= 0 || height <= 0) return;

        // The text scales with the picture: about 13 px on a 1500 px proof, never below 9 px.
        var size = Math.Max(9f, width * 0.0088f);
        using var font = new SKFont(SKTypeface.Default, size);
        using var back = new SKPaint { Color = new SKColor(0, 0, 0, (byte)Math.Round(0x99 * alpha)), IsAntialias = true };
        using var ink = new SKPaint { Color = new SKColor(255, 255, 255, (byte)Math.Round(255 * alpha)), IsAntialias = true };
        font.GetFontMetrics(out var metrics);
        var inset = size * 0.4f;
        var padding = size * 0.5f;
        var pillHeight = size * 1.35f;

        foreach (var box in boxes)
        {
            if (!names.TryGetValue(box.BoxId, out var name) || string.IsNullOrEmpty(name)) continue;
            var rect = SKRect.Create((float)(box.X * width), (float)(box.Y * height),
                (float)(box.Width * width), (float)(box.Height * height));
            if (rect.Height < pillHeight + inset * 2) continue;
            var text = Fit(name, t => font.MeasureText(t), rect.Width - inset * 2 - padding * 2);
            if (text.Length == 0) continue;

            var pill = SKRect.Create(rect.Left + inset, rect.Bottom - inset - pillHeight,
                font.MeasureText(text) + padding * 2, pillHeight);
            canvas.DrawRoundRect(pill, pillHeight / 2, pillHeight / 2, back);
            // Ascent is negative, so this centres the glyphs in the pill.
            var baseline = pill.MidY - (metrics.Ascent + metrics.Descent) / 2;
            canvas.DrawText(text, pill.Left + padding, baseline, font, ink);
        }
    }

    /// <summary>
    /// The name as it fits <paramref name="maxWidth"/> by <paramref name="measure"/>: whole when it
    /// fits, otherwise cut with an ellipsis before the extension ("holiday_bea….jpg"), or empty when
    /// not even that fits.
    /// </summary>
    public static string Fit(string name, Func<string, double> measure, double maxWidth)
    {
        if (string.IsNullOrEmpty(name) || maxWidth <= 0) return "";
        if (measure(name) <= maxWidth) return name;

        var extension = Path.GetExtension(name);
        // A long "extension" is no extension worth keeping; such names are cut at the end.
        if (extension.Length > 6) extension = "";
        var stem = name[..^extension.Length];
        // The longest stem prefix that still fits, found by halving.
        int low = 0, high = stem.Length - 1;
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            if (measure(stem[..mid] + Ellipsis + extension) <= maxWidth) low = mid;
            else high = mid - 1;
        }

        if (low > 0) return stem[..low] + Ellipsis + extension;
        return measure(Ellipsis + extension) <= maxWidth ? Ellipsis + extension : "";
    }
}
