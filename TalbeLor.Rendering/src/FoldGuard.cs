using TalbeLor.Core.Models;
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Keeps a detected face away from the fold of a spread. It moves the crop, not the subject
/// anchor: the anchor stays the real detected coordinate.
/// </summary>
public static class FoldGuard
{
    /// <summary>
    /// Keep-out band either side of the fold, mm.
    /// </summary>
    public const double MarginMm = 12.0;

    /// <summary>
    /// Whether <paramref name="photo"/>'s detected face would sit within <see cref="MarginMm"/> of
    /// the vertical fold — the same anchor <see cref="NudgeClear"/> will move, so flag and fix
    /// cannot disagree about which photos are at risk. False when the box does not reach the fold.
    /// </summary>
    public static bool FaceAtRisk(double spreadWidthMm, PhotoBox box, PhotoAsset photo)
    {
        var face = FaceX(spreadWidthMm, box, photo);

        // A face within 12 mm either side of the centre counts as at risk. On a 600 mm spread,
        // that is x between 288 and 312.
        return face is { } fx && Math.Abs(fx - spreadWidthMm / 2) < MarginMm;
    }

    /// <summary>
    /// Slide a fill-mode crop horizontally so its face lands past the fold, clamped so the visible
    /// region never leaves the source. Offsets only: the zoom is untouched. Returns false when the
    /// offsets would not change, or when there is no usable subject anchor.
    /// </summary>
    public static bool NudgeClear(double spreadWidthMm, PhotoBox box, PhotoAsset photo)
    {
        if (FaceX(spreadWidthMm, box, photo) is not { } faceMm
            || photo.FocusX is not { } nx)
        {
            return false;
        }

        var fold = spreadWidthMm / 2;
        var source = ImageFitService.GetSourceRect(
            photo.WidthPx, photo.HeightPx, box.WidthMm, box.HeightMm, box.Crop, photo.FocusX, photo.FocusY);

        // The face is pushed away from the fold on the side it already sits; a face exactly on the
        // fold goes left.
        var sign = faceMm > fold ? 1.0 : -1.0;
        var faceSourceX = nx * photo.WidthPx;

        // One millimetre past the margin, so the face settles clear of the band rather than on its edge.
        var target = fold + sign * (MarginMm + 1);
        // The target's fraction across the box, clamped so it stays inside the box.
        var needed = Math.Clamp((target - box.XMm) / box.WidthMm, 0.0, 1.0);

        var slackX = photo.WidthPx - source.Width;
        var slackY = photo.HeightPx - source.Height;

        // The crop's left edge is chosen so the face lands at that fraction, clamped to the
        // available slack.
        var ox = Math.Clamp(faceSourceX - needed * source.Width, 0.0, Math.Max(0f, slackX));
        // The left edge is mapped from 0..slack onto an offset of -1..1; with no slack the offset
        // is centred at 0.
        var offsetX = slackX > 0f ? Math.Clamp(2 * ox / slackX - 1, -1.0, 1.0) : 0.0;
        // The vertical offset is recomputed from the current source rect, so only the horizontal
        // position changes.
        var offsetY = slackY > 0f ? Math.Clamp(2f * source.Top / slackY - 1f, -1f, 1f) : 0f;

        // A non-positive zoom still counts as a change, so it gets normalized to 1 below.
        if (Math.Abs(offsetX - box.Crop.OffsetX) < 1e-9 && Math.Abs(offsetY - box.Crop.OffsetY) < 1e-9
            && box.Crop.Zoom > 0)
        {
            return false;
        }

        box.Crop.OffsetX = offsetX;
        box.Crop.OffsetY = offsetY;

        if (box.Crop.Zoom <= 0)
        {
            box.Crop.Zoom = 1;
        }

        return true;
    }

    /// <summary>
    /// <paramref name="photo"/>'s detected face x in spread mm, or null when there is no anchor,
    /// the box has no area, or the box does not reach the fold.
    /// </summary>
    private static double? FaceX(double spreadWidthMm, PhotoBox box, PhotoAsset photo)
    {
        if (photo.FocusX is not { } nx
            || photo.WidthPx <= 0 || photo.HeightPx <= 0
            || box.WidthMm <= 0 || box.HeightMm <= 0)
        {
            return null;
        }

        var fold = spreadWidthMm / 2;

        // A box lying entirely on one side of the fold cannot put a face on it.
        if (box.XMm >= fold || box.XMm + box.WidthMm <= fold)
        {
            return null;
        }

        var source = ImageFitService.GetSourceRect(
            photo.WidthPx, photo.HeightPx, box.WidthMm, box.HeightMm, box.Crop, photo.FocusX, photo.FocusY);

        if (source.Width <= 0)
        {
            return null;
        }

        var faceSourceX = nx * photo.WidthPx;

        // Face outside the visible region — nothing to guard.
        return faceSourceX < source.Left || faceSourceX > source.Left + source.Width
            ? null
            : box.XMm + (faceSourceX - source.Left) / source.Width * box.WidthMm;
    }
}
