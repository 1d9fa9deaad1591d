namespace TalbeLor.Core.Models;

/// <summary>A rectangle on the cover canvas (mm from the top-left of the wrap).</summary>
public sealed class CoverRect
{
    /// <summary>
    /// All values are in mm, measured from the top-left of the wrap.
    /// </summary>
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
}
