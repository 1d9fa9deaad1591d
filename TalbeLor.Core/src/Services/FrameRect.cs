/*
 * Immutable millimetre rectangle whose right and bottom edges are derived as position plus size.
 */
using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

/// <summary>
/// Geometry in millimetres, nothing else.
/// </summary>
public readonly record struct FrameRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// Copies only the box's position and size; whether it is hidden is not carried over.
    /// </summary>
    public static FrameRect Of(PhotoBox box) =>
        new(box.XMm, box.YMm, box.WidthMm, box.HeightMm);
}
