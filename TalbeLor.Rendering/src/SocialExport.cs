/*
 * Turns a spread into social-media bitmaps, either the whole spread as one picture or split at the
 * middle into two page halves. Each picture is sharpened and can be signed with a translucent
 * pill-shaped badge. In the carousel layout, each picture is also padded into the allowed aspect
 * range. Render hands the finished bitmaps to the caller and disposes each intermediate bitmap as
 * it is replaced. Save then encodes them as JPEG at quality 90 under file names that do not
 * overwrite existing files.
 */
using TalbeLor.Core.Models;
using SkiaSharp;

namespace TalbeLor.Rendering;

public sealed record SocialExportOptions(
    SocialLayout Layout,
    string? Signature,
    SignatureCorner Corner,
    SKBitmap? Logo = null);

public static class SocialExport
{
    public const int LongSide = 2048;
    public const double TallestAspect = 0.8;
    public const double WidestAspect = 1.91;

    public static string SignatureLine(string? studio) =>
        string.IsNullOrWhiteSpace(studio) ? "Powered by GALREVIK" : studio.Trim() + " · Powered by GALREVIK";

    public static List<SKBitmap> Render(
        AlbumProject project,
        Spread spread,
        SocialExportOptions options,
        SpreadRenderer renderer,
        int longSide = LongSide)
    {
        var album = project.Album;
        // Spread width over page height, with Math.Max guarding a zero height; a 600 × 300 mm
        // spread gives 2.
        var aspect = album.SpreadWidthMm / Math.Max(1, album.PageHeightMm);
        List<SKBitmap> pictures;
        if (options.Layout == SocialLayout.FullSpread)
        {
            // A spread wider than it is tall gets the full long side; a taller one is scaled, so
            // aspect 0.75 gives 1536 px.
            var width = aspect >= 1 ? longSide : (int)Math.Round(longSide * aspect);
            pictures = [renderer.RenderPreview(project, spread, Math.Max(16, width), gridLines: false, stampLabels: true)];
        }
        else
        {
            // Any layout other than FullSpread is split. Half is one page's aspect, so aspect 2
            // gives pageWidth 2048 and a 4096 px render that is cut in two.
            var half = aspect / 2;
            var pageWidth = half >= 1 ? longSide : (int)Math.Round(longSide * half);
            using var whole = renderer.RenderPreview(project, spread, Math.Max(16, pageWidth * 2), gridLines: false, stampLabels: true);
            // The right part takes the remainder, so a 4097 px render splits into 2048 and 2049.
            pictures =
            [
                Part(whole, 0, whole.Width / 2),
                Part(whole, whole.Width / 2, whole.Width - whole.Width / 2),
            ];
        }

        for (var i = 0; i < pictures.Count; i++)
        {
            // Sharpen returns a new bitmap, so the old one is disposed and its list slot is
            // replaced.
            var sharpened = Sharpen(pictures[i]);
            pictures[i].Dispose();
            pictures[i] = sharpened;
        }

        if (options.Signature is { Length: > 0 })
        {
            // With two pictures, a left corner signs the left page and a right corner signs the
            // right page, so the badge stays at the spread's outer edge.
            var target = pictures.Count == 1 || options.Corner is SignatureCorner.TopLeft or SignatureCorner.BottomLeft
                ? 0
                : 1;
            Sign(pictures[target], options.Signature, options.Logo, options.Corner);
        }

        if (options.Layout == SocialLayout.Carousel)
        {
            for (var i = 0; i < pictures.Count; i++)
            {
                // PadForInstagram returns the same instance when no padding is needed. Disposing
                // in that case would destroy the bitmap being returned.
                var padded = PadForInstagram(pictures[i]);
                if (!ReferenceEquals(padded, pictures[i]))
                {
                    pictures[i].Dispose();
                    pictures[i] = padded;
                }
            }
        }

        return pictures;
    }

    public static List<string> Save(
        IReadOnlyList<SKBitmap> pictures,
        string folder,
        string baseName)
    {
        Directory.CreateDirectory(folder);
        var paths = new List<string>();
        for (var i = 0; i < pictures.Count; i++)
        {
            // A single picture keeps baseName; several get the suffixes _1, _2 and so on.
            var name = pictures.Count == 1 ? baseName : $"{baseName}_{i + 1}";
            var path = FreePath(folder, name);
            using var image = SKImage.FromBitmap(pictures[i]);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
            using (var file = File.Create(path))
            {
                data.SaveTo(file);
            }

            paths.Add(path);
        }

        return paths;
    }

    public static void Sign(
        SKBitmap picture,
        string line,
        SKBitmap? logo,
        SignatureCorner corner)
    {
        var longSide = Math.Max(picture.Width, picture.Height);
        var shorter = Math.Min(picture.Width, picture.Height);
        // Text size follows the longest side, so 2048 px gives about 24 px, with a minimum of 10.
        var size = Math.Max(10f, longSide * 0.0117f);
        var plainFace = Typeface(SKFontStyle.Normal);
        var boldFace = Typeface(SKFontStyle.Bold);
        using var plain = new SKFont(plainFace, size, 1f, 0f);
        using var boldFont = new SKFont(boldFace, size, 1f, 0f);

        // A trailing GALREVIK is split off so it can be drawn bold right after the plain text.
        var plainText = line.EndsWith("GALREVIK", StringComparison.Ordinal)
            ? line[..^"GALREVIK".Length]
            : line;
        var brand = line.EndsWith("GALREVIK", StringComparison.Ordinal) ? "GALREVIK" : "";

        var plainWidth = plain.MeasureText(plainText);
        var brandWidth = brand.Length == 0 ? 0 : boldFont.MeasureText(brand);
        var height = size * 1.95f;
        var pad = size * 0.72f;
        var logoHeight = logo is null ? 0 : size * 1.4f;
        var logoWidth = logo is null ? 0 : logoHeight * logo.Width / Math.Max(1, logo.Height);
        var gap = logo is null ? 0 : size * 0.45f;
        // The logo is drawn 1.4 × size tall, keeping its aspect ratio.
        var width = pad + logoWidth + gap + plainWidth + brandWidth + pad;
        var margin = Math.Max(10f, shorter * 0.024f);
        // Right and bottom corners are measured back from the far edge; the margin is 2.4% of the
        // shorter side, with a minimum of 10.
        var left = corner is SignatureCorner.TopLeft or SignatureCorner.BottomLeft
            ? margin
            : picture.Width - margin - width;
        var top = corner is SignatureCorner.TopLeft or SignatureCorner.TopRight
            ? margin
            : picture.Height - margin - height;

        using var canvas = new SKCanvas(picture);
        using var shade = new SKPaint { Color = new SKColor(0, 0, 0, 0x60), IsAntialias = true };
        // A corner radius of half the height rounds the ends fully.
        canvas.DrawRoundRect(new SKRoundRect(new SKRect(left, top, left + width, top + height), height / 2), shade);

        var run = left + pad;
        if (logo is not null)
        {
            var logoTop = top + (height - logoHeight) / 2;
            using var logoImage = SKImage.FromBitmap(logo);
            canvas.DrawImage(
                logoImage,
                new SKRect(run, logoTop, run + logoWidth, logoTop + logoHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
            run += logoWidth + gap;
        }

        using var ink = new SKPaint { Color = new SKColor(255, 255, 255, 0xF2), IsAntialias = true };
        plain.GetFontMetrics(out var metrics);
        // Skia's Ascent is negative, so this centres the glyph extent on the badge's midline.
        var baseline = top + height / 2 - (metrics.Ascent + metrics.Descent) / 2;
        canvas.DrawText(plainText, run, baseline, plain, ink);
        if (brand.Length > 0)
        {
            // The bold text starts exactly where the measured plain text ends.
            canvas.DrawText(brand, run + plainWidth, baseline, boldFont, ink);
        }

        canvas.Flush();
    }

    private static SKTypeface Typeface(SKFontStyle style)
    {
        // Families are tried in order, and a face is accepted only when its reported family
        // matches the one requested, so a substituted face is rejected. After that come the
        // default family in the same style, then SKTypeface.Default.
        foreach (var family in new[] { "Helvetica Neue", "Segoe UI", "Arial" })
        {
            var face = SKTypeface.FromFamilyName(family, style);
            if (face is not null && string.Equals(face.FamilyName, family, StringComparison.OrdinalIgnoreCase))
            {
                return face;
            }
        }

        return SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
    }

    private static SKBitmap Part(SKBitmap whole, int x, int width)
    {
        // Copies the columns from x to x + width at full height into a new bitmap with the same
        // colour type, alpha type and colour space.
        var part = new SKBitmap(new SKImageInfo(width, whole.Height, whole.ColorType, whole.AlphaType, whole.ColorSpace));
        using var canvas = new SKCanvas(part);
        canvas.DrawBitmap(
            whole,
            new SKRect(x, 0, x + width, whole.Height),
            new SKRect(0, 0, width, whole.Height));
        return part;
    }

    private static SKBitmap Sharpen(SKBitmap picture)
    {
        const float weight = 0.48f;
        // The kernel sums to 1 (1 + 0.48 − 4 × 0.12), so flat areas keep their brightness while
        // edges gain contrast.
        var kernel = new[]
        {
            0f, -weight / 4, 0f,
            -weight / 4, 1 + weight, -weight / 4,
            0f, -weight / 4, 0f,
        };
        using var filter = SKImageFilter.CreateMatrixConvolution(
            new SKSizeI(3, 3), kernel, 1, 0, new SKPointI(1, 1), SKShaderTileMode.Clamp, false);
        using var paint = new SKPaint { ImageFilter = filter };
        var corrected = new SKBitmap(picture.Info);
        using var canvas = new SKCanvas(corrected);
        // The white background makes any transparent area come out white.
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(picture, 0, 0, paint);
        return corrected;
    }

    private static SKBitmap PadForInstagram(SKBitmap page)
    {
        var shape = page.Width / (double)page.Height;
        // A 1000 × 1500 page (0.667) widens to 1200 × 1500. A 2048 × 1000 page (2.048) grows to
        // 2048 × 1073, since 2048 / 1.91 is 1072.25, rounded up. The page is centred on white.
        var (width, height) = shape < TallestAspect
            ? ((int)Math.Ceiling(page.Height * TallestAspect), page.Height)
            : shape > WidestAspect
                ? (page.Width, (int)Math.Ceiling(page.Width / WidestAspect))
                : (page.Width, page.Height);
        if (width == page.Width && height == page.Height)
        {
            return page;
        }

        var padded = new SKBitmap(new SKImageInfo(width, height, page.ColorType, page.AlphaType, page.ColorSpace));
        using var canvas = new SKCanvas(padded);
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(page, (width - page.Width) / 2f, (height - page.Height) / 2f);
        return padded;
    }

    private static string FreePath(string folder, string name)
    {
        var path = Path.Combine(folder, name + ".jpg");
        // Counts up from " (2)" until it finds a name that no file uses yet.
        for (var copy = 2; File.Exists(path); copy++)
        {
            path = Path.Combine(folder, $"{name} ({copy}).jpg");
        }

        return path;
    }
}
