namespace TalbeLor.Core.Services;

public readonly record struct Rgb(byte R, byte G, byte B);

public readonly record struct ColorBin(long Count, Rgb Color);

/// <summary>
/// Picks an album's working colours out of a photo set's pixels.
///
/// Counting pixels alone is no use for this. The result is ranked instead
/// by how often a colour appears, weighted by how much colour it carries:
/// neutrals carry a fixed floor, so an all-black picture is not an empty
/// palette; tones taper off only close to black and white; chroma only
/// ever adds.
/// </summary>
public static class PaletteExtractor
{
    private const double NeutralFloor = 0.15;
    private const double ToneTaper = 0.12;
    private const double ToneFloor = 0.12;

    /// <summary>
    /// Two colours closer than this, summed over red, green and blue, are
    /// one idea wearing two values. Passes run from the widest spacing to
    /// the narrowest, so a short palette is still filled.
    /// </summary>
    private static readonly int[] SpreadPasses = [96, 48, 12];

    public static double Weight(Rgb color)
    {
        var r = color.R / 255.0;
        var g = color.G / 255.0;
        var b = color.B / 255.0;

        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        // Chroma is relative to brightness, so a dark pure red scores as saturated as a bright
        // one. Black gives 0 rather than dividing by zero.
        var chroma = max <= 0 ? 0 : (max - min) / max;

        // Tone reaches full weight only 12% away from black or white; nearer, it falls to a floor
        // of 0.12, never zero. For example, max 0.06 gives 0.5.
        var tone = Math.Clamp(Math.Min(max, 1 - max) / ToneTaper, ToneFloor, 1.0);
        // Pure black scores 0.15 × 0.12 = 0.018, so it ranks low but can still fill a palette.
        return (NeutralFloor + chroma) * tone;
    }

    public static List<Rgb> Rank(IEnumerable<ColorBin> bins, int maxColors = 5)
    {
        if (maxColors <= 0) return new List<Rgb>();

        var ranked = bins.Where(bin => bin.Count > 0)
            .OrderByDescending(bin => bin.Count * Weight(bin.Color))
            .ToList();

        var chosen = new List<Rgb>(maxColors);
        foreach (var minDistance in SpreadPasses)
        {
            foreach (var bin in ranked)
            {
                // Distance is the sum of channel differences. A colour taken in a wider pass is
                // never re-added, because its distance to itself is 0.
                if (chosen.Any(c => Distance(c, bin.Color) < minDistance)) continue;
                chosen.Add(bin.Color);
                if (chosen.Count == maxColors) return chosen;
            }
        }
        // With fewer distinct bins than maxColors, the result is shorter. With no bins, it is
        // empty.
        return chosen;
    }

    private static int Distance(Rgb a, Rgb b) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
}
