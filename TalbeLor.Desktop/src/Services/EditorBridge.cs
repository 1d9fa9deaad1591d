using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// What the headless editor core asks of the desktop: the size a text takes when it is drawn,
/// and a collage's colours read from its photos.
/// </summary>
public static class EditorBridge
{
    private const double MmPerPoint = 25.4 / 72.0;

    /// <summary>The text's width as the renderer lays it out: its own width when it has one, else its longest line.</summary>
    public static double TextWidthMm(TextItem text)
    {
        if (text.WidthMm > 0) return text.WidthMm;
        using var font = Font(text);
        return Lines(text).Max(line => (double)font.MeasureText(line));
    }

    /// <summary>The text's height as the renderer lays it out: one line of 1.2 times its size per line.</summary>
    public static double TextHeightMm(TextItem text) => Lines(text).Length * SizeMm(text) * 1.2;

    /// <summary>
    /// The leading colours of the photos on a collage, ranked by <see cref="PaletteExtractor"/>;
    /// read from the thumbnails, so a collage whose photos are not read yet gives fewer.
    /// </summary>
    public static IReadOnlyList<Rgb> CollagePalette(Spread spread, AlbumSession session, ThumbnailService thumbnails)
    {
        // Each channel is cut to 16 steps; a bin stands for the middle of its step.
        var counts = new Dictionary<(int R, int G, int B), long>();
        foreach (var photo in spread.Items.Where(b => !b.IsHidden && b.PhotoId is not null)
                     .Select(b => session.Photo(b.PhotoId!)).OfType<PhotoAsset>().DistinctBy(p => p.Id))
        {
            using var lease = thumbnails.Load(photo.Path, SKColorSpace.CreateSrgb());
            if (lease.Bitmap is not { } bitmap) continue;
            // About 64 samples across the longer side are plenty for a palette.
            int step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 64);
            for (int y = 0; y < bitmap.Height; y += step)
                for (int x = 0; x < bitmap.Width; x += step)
                {
                    var c = bitmap.GetPixel(x, y);
                    var key = (c.Red >> 4, c.Green >> 4, c.Blue >> 4);
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }
        }
        return PaletteExtractor.Rank(counts.Select(kv =>
            new ColorBin(kv.Value, new Rgb((byte)(kv.Key.R * 16 + 8), (byte)(kv.Key.G * 16 + 8), (byte)(kv.Key.B * 16 + 8)))));
    }

    private static string[] Lines(TextItem text) => (text.Text ?? "").Replace("\r", "").Split('\n');

    private static double SizeMm(TextItem text) => text.FontSizePt * Math.Max(0.01, text.Scale) * MmPerPoint;

    /// <summary>The font the renderer draws the text with: the first installed family of its list.</summary>
    private static SKFont Font(TextItem text)
    {
        bool bold = text.Bold || text.Functions.Any(f => f.Equals("bold", StringComparison.OrdinalIgnoreCase));
        bool italic = text.Italic || text.Functions.Any(f => f.Equals("italic", StringComparison.OrdinalIgnoreCase));
        var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        SKTypeface? face = null;
        foreach (var family in (text.FontFamily ?? "").Split(',').Select(f => f.Trim().Trim('"', '\'')).Where(f => f.Length > 0))
        {
            // A generic name takes whatever the system gives for it; a named family must be that family.
            var match = SKFontManager.Default.MatchFamily(family, style);
            bool generic = family is "serif" or "sans-serif" or "monospace" or "cursive" or "fantasy";
            if (match is not null && (generic || match.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase)))
            {
                face = match;
                break;
            }
        }
        face ??= SKTypeface.FromFamilyName(null, style) ?? SKTypeface.CreateDefault();
        return new SKFont(face, (float)SizeMm(text)) { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None };
    }
}
