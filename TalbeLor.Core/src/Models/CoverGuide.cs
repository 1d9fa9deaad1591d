/*
 * A straight guide line on the cover wrap, placed at a position in mm.
 */
namespace TalbeLor.Core.Models;

public sealed class CoverGuide
{
    public bool Vertical { get; set; }
    public double PositionMm { get; set; }
}
