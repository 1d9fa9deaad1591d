using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

/// <summary>
/// Mirrors the contents of a spread horizontally or vertically: positions,
/// and rotations where they apply. Callers own undo registration and the
/// surrounding transaction.
/// </summary>
public static class SpreadMirror
{
    /// <summary>
    /// Only X changes; width, height and Y are kept, and rotation is left to the caller.
    /// </summary>
    public static FrameRect Flip(FrameRect rect, double spreadWidthMm) =>
        rect with { X = FlipX(rect.X, rect.Width, spreadWidthMm) };

    /// <summary>
    /// Right edge becomes mirrored left edge: xPrime = W - (xMm + width).
    /// </summary>
    public static double FlipX(double xMm, double widthMm, double spreadWidthMm) =>
        spreadWidthMm - xMm - widthMm;

    public static FrameRect FlipVertical(FrameRect rect, double pageHeightMm) =>
        rect with { Y = FlipY(rect.Y, rect.Height, pageHeightMm) };

    /// <summary>
    /// Bottom edge becomes mirrored top edge: yPrime = H - (yMm + height).
    /// </summary>
    public static double FlipY(double yMm, double heightMm, double pageHeightMm) =>
        pageHeightMm - yMm - heightMm;

    /// <summary>
    /// A mirrored rotation is the negated angle; it is not normalized.
    /// </summary>
    public static double FlipRotation(double rotationDeg) => -rotationDeg;

    /// <summary>
    /// Positions only; rotations of photo boxes are mirrored separately by FlipRotations, so
    /// calling both is needed for a full mirror.
    /// </summary>
    public static void FlipPositions(IEnumerable<PhotoBox> boxes, double spreadWidthMm)
    {
        foreach (var box in boxes)
            box.XMm = FlipX(box.XMm, box.WidthMm, spreadWidthMm);
    }

    /// <summary>
    /// Elements mirror position and rotation together, unlike photo boxes.
    /// </summary>
    public static void FlipElements(IEnumerable<ElementItem> elements, double spreadWidthMm)
    {
        foreach (var element in elements)
        {
            element.XMm = FlipX(element.XMm, element.WidthMm, spreadWidthMm);
            element.RotationDeg = FlipRotation(element.RotationDeg);
        }
    }

    public static void FlipElementsVertical(IEnumerable<ElementItem> elements, double pageHeightMm)
    {
        foreach (var element in elements)
        {
            element.YMm = FlipY(element.YMm, element.HeightMm, pageHeightMm);
            // A vertical mirror also negates the angle, the same as a horizontal one.
            element.RotationDeg = FlipRotation(element.RotationDeg);
        }
    }

    public static void FlipPositionsVertical(IEnumerable<PhotoBox> boxes, double pageHeightMm)
    {
        foreach (var box in boxes)
            box.YMm = FlipY(box.YMm, box.HeightMm, pageHeightMm);
    }

    public static void FlipRotations(IEnumerable<PhotoBox> boxes)
    {
        foreach (var box in boxes)
        {
            box.RotationDeg = FlipRotation(box.RotationDeg);
            box.FrameRotationDeg = FlipRotation(box.FrameRotationDeg);
        }
    }

    /// <summary>
    /// Text width is measured by the caller because a text item carries no stored width here; the
    /// flip is only as exact as that measurement.
    /// </summary>
    public static void FlipTexts(
        IEnumerable<TextItem> texts, double spreadWidthMm, Func<TextItem, double> measureWidthMm)
    {
        foreach (var text in texts)
            text.XMm = FlipX(text.XMm, measureWidthMm(text), spreadWidthMm);
    }

    public static void FlipTextsVertical(
        IEnumerable<TextItem> texts, double pageHeightMm, Func<TextItem, double> measureHeightMm)
    {
        foreach (var text in texts)
            text.YMm = FlipY(text.YMm, measureHeightMm(text), pageHeightMm);
    }
}
