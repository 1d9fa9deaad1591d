using TalbeLor.Core.Models;
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Proof JPEG rendering: the album renders one spread at a time and each result is
/// downscaled and budget-compressed. Returns JPEG bytes in spread order; writing files is
/// the caller's decision.
/// </summary>
public sealed class ProofExporter
{
    private readonly SpreadRenderer _renderer = new(null);
    private static readonly SKSamplingOptions HighQuality = new(SKCubicResampler.Mitchell);

    /// <summary>
    /// One spread's proof JPEG plus the number of each photo on it.
    /// </summary>
    public readonly record struct SpreadJpeg(
        int Order,
        byte[] Jpeg,
        string SpreadId,
        IReadOnlyList<ProofPhotoNumbering.NumberedPhoto> Photos);

    /// <param name="onlyOrders">1-based spread indexes (after the included-only selection) to
    /// render; null renders all. Only chosen spreads are rasterised.</param>
    public IReadOnlyList<SpreadJpeg> RenderSpreads(
        AlbumProject project,
        IReadOnlyCollection<int>? onlyOrders = null,
        int maxWidthPx = 1500,
        int targetMaxBytes = 220_000,
        IProgress<(int Done, int Total)>? progress = null,
        double fileNameOpacity = 0)
    {
        var options = new ExportOptions { IncludeBleed = false };
        var spreads = ExportService.SelectSpreads(project, options);
        var warnings = new List<string>();
        var results = new List<SpreadJpeg>();
        // When onlyOrders is given, the total counts the requested orders, including any that
        // match no spread.
        int total = onlyOrders?.Count ?? spreads.Count;
        int order = 0, done = 0;
        foreach (var spread in spreads)
        {
            // The order is counted before filtering, so the numbers stay tied to each spread's
            // position among all selected spreads.
            order++;
            if (onlyOrders is not null && !onlyOrders.Contains(order)) continue;
            using SKBitmap full = _renderer.Render(project, spread, options, warnings);
            using SKBitmap small = Downscale(full, maxWidthPx);
            var photos = ProofPhotoNumbering.Number(spread, project.Album);
            if (fileNameOpacity > 0)
                StampFileNames(small, spread, project, photos, fileNameOpacity);
            results.Add(new SpreadJpeg(order, EncodeJpeg(small, targetMaxBytes), spread.Id, photos));
            progress?.Report((++done, total));
        }
        return results;
    }

    /// <summary>Draws each placed photo's asset filename over its box, baked into the
    /// rendered JPEG.</summary>
    private static void StampFileNames(
        SKBitmap bitmap, Spread spread, AlbumProject project,
        IReadOnlyList<ProofPhotoNumbering.NumberedPhoto> photos, double opacity)
    {
        var names = new Dictionary<string, string>();
        foreach (var item in spread.Items)
        {
            if (item.PhotoId is not { } photoId) continue;
            // The lookup scans project.Photos once per item; items without a non-empty file name
            // get no label.
            var asset = project.Photos.FirstOrDefault(p => p.Id == photoId);
            if (asset?.FileName is { Length: > 0 })
                names[item.Id] = asset.FileName;
        }
        // Returning here avoids creating a canvas when nothing would be drawn.
        if (names.Count == 0) return;

        using var canvas = new SKCanvas(bitmap);
        PhotoFileLabels.Draw(
            canvas,
            bitmap.Width,
            bitmap.Height,
            photos.Select(p => (p.BoxId, p.X, p.Y, p.Width, p.Height)),
            names,
            opacity);
    }

    private static SKBitmap Downscale(SKBitmap src, int maxWidthPx)
    {
        // A copy is returned even when no scaling is needed, because the caller disposes both the
        // full and small bitmaps.
        if (src.Width <= maxWidthPx) return src.Copy();
        double scale = (double)maxWidthPx / src.Width;
        // The height keeps the aspect ratio, for example 6000x2000 at 1500 px wide gives 500; it
        // is at least 1.
        int width = maxWidthPx, height = Math.Max(1, (int)Math.Round(src.Height * scale));
        var info = new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul, SKColorSpace.CreateSrgb());
        var dest = new SKBitmap(info);
        using var canvas = new SKCanvas(dest);
        using var image = SKImage.FromBitmap(src);
        // Mitchell cubic keeps the large downscale to proof size free of visible aliasing.
        canvas.DrawImage(image, SKRect.Create(0, 0, width, height), HighQuality);
        return dest;
    }

    /// <summary>JPEG quality steps down until the encoding fits the budget; proofs are not
    /// print files.</summary>
    private static byte[] EncodeJpeg(SKBitmap bitmap, int targetMaxBytes)
    {
        using var image = SKImage.FromBitmap(bitmap);
        // Quality drops in five steps; the last step is returned even if it is over budget, so the
        // result is never empty for lack of fit.
        int[] qualities = [85, 78, 70, 62, 55];
        foreach (int quality in qualities)
        {
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            if (data.Size <= targetMaxBytes || quality == qualities[^1]) return data.ToArray();
        }
        // This fallback is only reached if the loop never returns, which the last-quality check
        // prevents.
        using var fallback = image.Encode(SKEncodedImageFormat.Jpeg, qualities[^1]);
        return fallback.ToArray();
    }
}
