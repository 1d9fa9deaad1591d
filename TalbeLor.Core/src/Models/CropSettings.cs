/*
 * A photo's crop inside its box: a zoom factor, 1 by default, plus offsets.
 */
namespace TalbeLor.Core.Models;

public sealed class CropSettings
{
    public double Zoom { get; set; } = 1;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
}
