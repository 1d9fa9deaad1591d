/*
 * Checks a layout's slot aspect ratios (width over height) against a saved filter choice and gives
 * the filter's label. An unknown saved value falls back to showing all layouts.
 */
using TalbeLor.Core.Texts;

namespace TalbeLor.Core.Services;

public static class LayoutFilters
{
    /// <summary>
    /// Measured in natural-log units, so a frame may sit about 5% above or below 3:2.
    /// </summary>
    private const double ThreeToTwoTolerance = 0.05;

    public static bool HasSquareFrame(IReadOnlyList<double> slotAspects)
    {
        foreach (var aspect in slotAspects)
        {
            // Null, non-positive or non-finite aspects also count as square here, through ShapeOf.
            if (LayoutMatcher.ShapeOf(aspect) == SlotShape.Square) return true;
        }
        return false;
    }

    public static bool AllFrames3To2(IReadOnlyList<double> slotAspects)
    {
        // A layout with no frames never counts as all 3:2.
        if (slotAspects.Count == 0) return false;

        foreach (var aspect in slotAspects)
        {
            if (aspect <= 0d || !double.IsFinite(aspect)) return false;
            // Portrait frames are folded to their landscape value, so 0.667 becomes 1.5.
            var fold = aspect >= 1d ? aspect : 1d / aspect;
            // A frame of 1.55 gives |ln(1.033)| ≈ 0.033 and passes. A frame of 1.6 gives ≈ 0.065
            // and fails.
            if (Math.Abs(Math.Log(fold / 1.5)) > ThreeToTwoTolerance) return false;
        }
        return true;
    }

    public static bool Passes(LayoutFilter filter, IReadOnlyList<double> slotAspects) => filter switch
    {
        LayoutFilter.NoSquareFrames => !HasSquareFrame(slotAspects),
        LayoutFilter.Only3To2Frames => AllFrames3To2(slotAspects),
        _ => true,
    };

    public static string Label(LayoutFilter filter) => filter switch
    {
        LayoutFilter.NoSquareFrames => EngineStrings.NoSquareFrames,
        LayoutFilter.Only3To2Frames => EngineStrings.ThreeToTwoFramesOnly,
        _ => EngineStrings.AllLayouts,
    };

    /// <summary>
    /// Parsing ignores case. A null or unrecognised value yields All.
    /// </summary>
    public static LayoutFilter Parse(string? saved) =>
        Enum.TryParse<LayoutFilter>(saved, true, out var filter) ? filter : LayoutFilter.All;
}
