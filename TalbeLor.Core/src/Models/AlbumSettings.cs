/*
 * Album page geometry and print parameters. CreateForPageSize checks the sizes, derives the spread
 * width and sets fixed bleed, safe-margin and gutter values.
 */
namespace TalbeLor.Core.Models;

public sealed class AlbumSettings
{
    public double PageWidthMm { get; set; }
    public double PageHeightMm { get; set; }
    public double SpreadWidthMm { get; set; }
    public int Dpi { get; set; }
    public double BleedMm { get; set; }
    public double SafeMarginMm { get; set; }
    public double GutterMm { get; set; }

    public static AlbumSettings CreateDefaultAlbum()
    {
        return CreateForPageSize(300, 300);
    }

    /// <summary>
    /// A zero or negative width, height or DPI throws ArgumentOutOfRangeException before any
    /// settings object is built.
    /// </summary>
    public static AlbumSettings CreateForPageSize(double pageWidthMm, double pageHeightMm, int dpi = 300)
    {
        if (pageWidthMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageWidthMm), "Page width must be greater than zero.");
        }

        if (pageHeightMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageHeightMm), "Page height must be greater than zero.");
        }

        if (dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi), "DPI must be greater than zero.");
        }

        // Example: CreateForPageSize(300, 200) gives a 600 mm spread at 300 DPI, with 3 mm bleed,
        // a 10 mm safe margin and no gutter.
        return new AlbumSettings
        {
            PageWidthMm = pageWidthMm,
            PageHeightMm = pageHeightMm,
            // Assumption for the first project model: one spread contains two facing pages.
            SpreadWidthMm = pageWidthMm * 2,
            Dpi = dpi,
            BleedMm = 3,
            SafeMarginMm = 10,
            GutterMm = 0
        };
    }
}
