using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

/// <summary>
/// How one layout slot becomes the frame it places, and back. The gap is
/// subtracted from the slot's own width and height, and half of it (a
/// half-gap) goes to each side.
/// </summary>
public static class TemplateGeometry
{
    public const double MinSizeMm = 1;

    /// <summary>Half the gap, in millimetres, for a gap measured in points.</summary>
    public static double HalfGapMm(double gapPt) => gapPt * 25.4 / 72 / 2;

    /// <summary>
    /// The frame a layout slot places, sized to the slot's own width and
    /// height less the gap, with the gap's half on every side.
    /// </summary>
    public static FrameRect Place(
        LayoutSlot slot, double spreadWidthMm, double pageHeightMm, double gapPt)
    {
        // Gap is in points; 72 points per inch, 25.4 mm per inch, so a 10 pt gap is about 3.53 mm,
        // 1.76 mm per side.
        var half = HalfGapMm(gapPt);
        return new FrameRect(
            slot.X * spreadWidthMm + half,
            slot.Y * pageHeightMm + half,
            Math.Max(MinSizeMm, slot.W * spreadWidthMm - 2 * half),
            Math.Max(MinSizeMm, slot.H * pageHeightMm - 2 * half));
    }

    /// <summary>
    /// The slot a frame covers, restoring the gap's half on every side, as
    /// fractions of the spread. Clamped so a slot never extends past the
    /// spread by more than that half-gap.
    /// </summary>
    public static (double X, double Y, double W, double H) Capture(
        FrameRect rect, double spreadWidthMm, double pageHeightMm, double gapPt)
    {
        // A non-positive spread size is treated as 1 mm to avoid dividing by zero.
        var spreadW = spreadWidthMm > 0 ? spreadWidthMm : 1;
        var spreadH = pageHeightMm > 0 ? pageHeightMm : 1;
        var half = HalfGapMm(gapPt);
        var halfX = half / spreadW;
        var halfY = half / spreadH;
        return (
            Math.Clamp((rect.X - half) / spreadW, -halfX, 1 + halfX),
            Math.Clamp((rect.Y - half) / spreadH, -halfY, 1 + halfY),
            Math.Clamp((rect.Width + 2 * half) / spreadW, 0, 1 + 2 * halfX),
            Math.Clamp((rect.Height + 2 * half) / spreadH, 0, 1 + 2 * halfY));
    }
}
