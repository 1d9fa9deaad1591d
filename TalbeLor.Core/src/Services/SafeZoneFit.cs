/*
 * Fits a group's box into a safe zone: it shrinks the box uniformly only when it is too large,
 * keeps it centred on its old centre, then clamps it inside the zone.
 */
namespace TalbeLor.Core.Services;

public static class SafeZoneFit
{
    public readonly record struct Placement(double Scale, double X, double Y);

    public static Placement Place(
        double groupX,
        double groupY,
        double groupWidth,
        double groupHeight,
        double safeX,
        double safeY,
        double safeWidth,
        double safeHeight)
    {
        if (groupWidth <= 0 || groupHeight <= 0 || safeWidth <= 0 || safeHeight <= 0)
            return new Placement(1, groupX, groupY);

        // Never enlarges: a 200×100 group in a 100×100 zone gets min(1, 0.5, 1) = 0.5.
        var scale = Math.Min(1, Math.Min(safeWidth / groupWidth, safeHeight / groupHeight));
        var w = groupWidth * scale;
        var h = groupHeight * scale;
        var left = groupX + (groupWidth - w) / 2;
        var top = groupY + (groupHeight - h) / 2;
        // Scaling keeps w within safeWidth, so the clamp's upper bound never falls below its lower
        // bound.
        left = Math.Clamp(left, safeX, safeX + safeWidth - w);
        top = Math.Clamp(top, safeY, safeY + safeHeight - h);

        return new Placement(scale, left, top);
    }
}
