/*
 * Assigns reading-order numbers to the visible photo boxes of a spread: left page first, then rows
 * from top to bottom and left to right within each row. Each box's position and size are given as
 * fractions of the spread width and page height.
 */
using TalbeLor.Core.Models;

namespace TalbeLor.Rendering;

public static class ProofPhotoNumbering
{
    public readonly record struct NumberedPhoto(
        int Number,
        string BoxId,
        double X,
        double Y,
        double Width,
        double Height);

    private const double RowToleranceMm = 3;

    public static IReadOnlyList<NumberedPhoto> Number(Spread spread, AlbumSettings album)
    {
        var width = album.SpreadWidthMm;
        var height = album.PageHeightMm;
        if (width <= 0 || height <= 0)
        {
            return Array.Empty<NumberedPhoto>();
        }

        var photos = new List<(PhotoBox Box, double X, double Y, double Right, double Bottom)>();
        foreach (var item in spread.Items)
        {
            if (item.IsHidden || item.PhotoId is null)
            {
                continue;
            }

            // Fractions are clamped to 0..1, so a box that lies wholly outside the spread ends up
            // with zero size and is skipped below.
            var x = Math.Clamp(item.XMm / width, 0d, 1d);
            var y = Math.Clamp(item.YMm / height, 0d, 1d);
            var right = Math.Clamp((item.XMm + item.WidthMm) / width, 0d, 1d);
            var bottom = Math.Clamp((item.YMm + item.HeightMm) / height, 0d, 1d);
            if (right - x <= 0 || bottom - y <= 0)
            {
                continue;
            }

            photos.Add((item, x, y, right, bottom));
        }

        var ordered = new List<(PhotoBox Box, double X, double Y, double Right, double Bottom)>(photos.Count);
        var fold = width / 2;
        // Key 0 is the left page, meaning the box's horizontal centre lies left of the fold.
        foreach (var page in photos.GroupBy(f => f.Box.XMm + f.Box.WidthMm / 2 < fold ? 0 : 1).OrderBy(g => g.Key))
        {
            var band = page.OrderBy(f => f.Box.YMm).ThenBy(f => f.Box.XMm).ToList();
            var index = 0;
            while (index < band.Count)
            {
                var rowTop = band[index].Box.YMm;
                // Each row is measured from its first top, not chained between neighbours: tops of
                // 10, 12 and 14 mm put 10 and 12 in one row (2 ≤ 3) and start a new row at 14 (4 >
                // 3).
                var row = band.Skip(index).TakeWhile(f => f.Box.YMm - rowTop <= RowToleranceMm).ToList();
                ordered.AddRange(row.OrderBy(f => f.Box.XMm));
                index += row.Count;
            }
        }

        return ordered
            .Select((f, i) => new NumberedPhoto(i + 1, f.Box.Id, f.X, f.Y, f.Right - f.X, f.Bottom - f.Y))
            .ToList();
    }
}
