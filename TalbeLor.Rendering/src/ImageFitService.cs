using TalbeLor.Core.Models;
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Fill-mode framing maths: which part of a photo a box shows. The box is always filled; its
/// crop zooms in from that fill (zoom 1 shows as much of the photo as the box's shape allows)
/// and slides the window with offsets from -1 (left or top edge) to 1 (right or bottom edge).
/// </summary>
public static class ImageFitService
{
    /// <summary>
    /// The part of the photo, in its upright pixels, that the box shows. An untouched crop (no
    /// offset, zoom 1) is centred on the photo's focus point when it has one, the same place
    /// <see cref="ComputeOffsetForFocus"/> anchors it to once it is edited. Empty when the photo
    /// or the box has no size.
    /// </summary>
    public static SKRect GetSourceRect(int photoWidthPx, int photoHeightPx, double boxWidthMm, double boxHeightMm,
        CropSettings crop, double? focusX, double? focusY)
    {
        if (photoWidthPx <= 0 || photoHeightPx <= 0 || boxWidthMm <= 0 || boxHeightMm <= 0)
        {
            return SKRect.Empty;
        }

        var zoom = crop.Zoom > 1 ? crop.Zoom : 1;
        var (width, height) = Window(photoWidthPx, photoHeightPx, boxWidthMm, boxHeightMm, zoom);

        var (offsetX, offsetY) = (crop.OffsetX, crop.OffsetY);
        var untouched = Math.Abs(offsetX) < 1e-6 && Math.Abs(offsetY) < 1e-6 && Math.Abs(crop.Zoom - 1) < 1e-6;
        if (untouched && (focusX is not null || focusY is not null))
        {
            (offsetX, offsetY) = ComputeOffsetForFocus(photoWidthPx, photoHeightPx, boxWidthMm, boxHeightMm,
                focusX ?? 0.5, focusY ?? 0.5, zoom);
        }

        // Offsets map -1..1 onto the slack the window can travel; e.g. offset 0 centres it.
        var left = (Math.Clamp(offsetX, -1, 1) + 1) / 2 * (photoWidthPx - width);
        var top = (Math.Clamp(offsetY, -1, 1) + 1) / 2 * (photoHeightPx - height);
        return SKRect.Create((float)left, (float)top, (float)width, (float)height);
    }

    /// <summary>
    /// The crop offsets that centre the window on the focus point (fractions 0..1 of the photo),
    /// as near as the photo's edges allow. An axis with no slack gets 0.
    /// </summary>
    public static (double OffsetX, double OffsetY) ComputeOffsetForFocus(int photoWidthPx, int photoHeightPx,
        double boxWidthMm, double boxHeightMm, double focusX, double focusY, double zoom)
    {
        if (photoWidthPx <= 0 || photoHeightPx <= 0 || boxWidthMm <= 0 || boxHeightMm <= 0)
        {
            return (0, 0);
        }

        var (width, height) = Window(photoWidthPx, photoHeightPx, boxWidthMm, boxHeightMm, zoom > 1 ? zoom : 1);
        return (Offset(focusX * photoWidthPx, width, photoWidthPx - width),
            Offset(focusY * photoHeightPx, height, photoHeightPx - height));
    }

    /// <summary>The window's size in photo pixels: the box's shape, as large as fits, over zoom.</summary>
    private static (double Width, double Height) Window(int photoWidthPx, int photoHeightPx,
        double boxWidthMm, double boxHeightMm, double zoom)
    {
        var boxAspect = boxWidthMm / boxHeightMm;
        // A photo wider than the box is cut at the sides, a taller one at top and bottom.
        return (double)photoWidthPx / photoHeightPx > boxAspect
            ? (photoHeightPx * boxAspect / zoom, photoHeightPx / zoom)
            : (photoWidthPx / zoom, photoWidthPx / boxAspect / zoom);
    }

    private static double Offset(double centre, double window, double slack) =>
        slack > 1e-9 ? Math.Clamp(2 * Math.Clamp(centre - window / 2, 0, slack) / slack - 1, -1, 1) : 0;
}
