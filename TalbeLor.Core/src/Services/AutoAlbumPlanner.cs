using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeLor.Core.Services;

/// <summary>
/// One-tap ("Auto") planner: turns a photo count or a <see cref="AutoDensity"/> choice into how many
/// collages to make and how many photos go on each.
///
/// Each density has a fixed photo-per-collage figure, and the collage count scales linearly with the
/// library size, so a large library produces enough collages for each one to breathe.
/// </summary>
public static class AutoAlbumPlanner
{
    /// <summary>
    /// How many photos a collage holds at a given density. Constants, not a function of library size:
    /// Airy holds 4, Busy holds 8, everything else holds 6.
    /// </summary>
    public static int PhotosPerCollage(AutoDensity density) => density switch
    {
        AutoDensity.Airy => 4,
        AutoDensity.Busy => 8,
        _ => 6,
    };

    /// <summary>
    /// "Auto" count: derive how many collages a run should be split into from its size and a density, so a
    /// single button picks a sensible number.
    ///
    /// Linear in the photo count, rounded half away from zero and never below 1. At the default 6 per
    /// collage: 1–8 photos → 1, 11 → 2, 60 → 10, 1000 → 167.
    /// </summary>
    public static int SuggestCollageCount(int photoCount, AutoDensity density)
    {
        // Empty or negative input means no collages at all, not the minimum of 1 that non-empty
        // input gets.
        if (photoCount <= 0) return 0;
        int desiredPerCollage = PhotosPerCollage(density);
        // Dividing as double keeps the fraction for rounding. For example, 9 photos at 6 per
        // collage is 1.5, which rounds up to 2. The Max guards the 1..2 photo range, where 1/6 or
        // 2/6 would otherwise round to 0.
        return System.Math.Max(1, (int)System.Math.Round((double)photoCount / desiredPerCollage, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Split <paramref name="photoCount"/> photos into <paramref name="collageCount"/> groups of
    /// (nearly) equal size, returned in order: each group size is either
    /// ⌊photoCount / collageCount⌋ or one more, and the larger groups come first.
    /// <paramref name="collageCount"/> is clamped to [1, photoCount] so no group is ever empty.
    /// </summary>
    /// <example>
    /// Allocate(30, 1) → [30]; Allocate(30, 3) → [10, 10, 10]; Allocate(10, 3) → [4, 3, 3];
    /// Allocate(5, 4) → [2, 1, 1, 1].
    /// </example>
    public static List<int> Allocate(int photoCount, int collageCount)
    {
        if (photoCount <= 0) return new List<int>();
        // Clamping to photoCount keeps every group at least 1. Clamping to 1 avoids dividing by
        // zero when the requested count is 0 or negative.
        int count = System.Math.Clamp(collageCount, 1, photoCount);
        int baseSize = photoCount / count;
        // The first `remainder` groups take one extra photo each. For example, 10 into 3 gives
        // base 3, remainder 1, so [4, 3, 3].
        int remainder = photoCount % count;
        var groups = new List<int>(count);
        for (int i = 0; i < count; i++)
            groups.Add(baseSize + (i < remainder ? 1 : 0));
        return groups;
    }

    /// <summary>
    /// Largest-remainder weighted allocation: each element gets
    /// floor(totalUnits * weights[i] / sum(weights)) units, and the leftover units (from flooring) are
    /// handed out one at a time to the elements with the biggest fractional remainder, ties broken by
    /// ascending index. Result lengths match <c>weights.Count</c>. When <c>totalUnits</c> is at least the
    /// number of non-zero weights, any zero entries with a non-zero weight are bumped to 1 by stealing one
    /// unit back from the largest entry; a weight of 0 stays 0.
    /// <paramref name="weights"/> must be non-negative (0 means the element gets nothing).
    /// </summary>
    public static List<int> AllocateWeighted(IReadOnlyList<int> weights, int totalUnits)
    {
        int n = weights.Count;
        var result = new int[n];
        // The result always has one entry per weight, even on these early exits, so callers can
        // index it in parallel.
        if (n == 0 || totalUnits <= 0) return result.ToList();
        int weightTotal = weights.Sum();
        // An all-zero weight total would divide by zero below, so every entry stays 0.
        if (weightTotal <= 0) return result.ToList();

        // 1. Floor part.
        var remainders = new double[n];
        int distributed = 0;
        for (int i = 0; i < n; i++)
        {
            if (weights[i] <= 0) continue; // result stays 0
            // The multiply is done in double so that totalUnits * weight cannot overflow int. For
            // example, 10 units over weights [1, 1, 1] gives 3.33 each.
            double exact = (double)totalUnits * weights[i] / weightTotal;
            int floor = (int)System.Math.Floor(exact);
            result[i] = floor;
            remainders[i] = exact - floor;
            // The floors sum to at most totalUnits, so the gap left to hand out is below the
            // number of positive weights.
            distributed += floor;
        }

        // 2. Leftover units to the largest fractional remainders (ties broken by ascending index).
        var order = Enumerable.Range(0, n).Where(i => weights[i] > 0)
            .OrderByDescending(i => remainders[i])
            .ToList();
        // OrderByDescending is a stable sort, so equal remainders keep ascending index order. For
        // example, 10 over [1, 1, 1] gives the spare unit to index 0, for [4, 3, 3].
        for (int k = 0; distributed < totalUnits && k < order.Count; distributed++, k++)
            result[order[k]]++;

        // 3. Minimum-one guarantee: if there are enough units to cover every non-zero weight, bump each
        //    zero-result entry to at least 1 by stealing one unit from the current largest (which by then
        //    will always be > 1, since there are enough units to go around).
        int nonZeroCount = weights.Count(w => w > 0);
        // Below this many units, some positive-weight entry must stay at 0, so no bumping is
        // attempted.
        if (totalUnits >= nonZeroCount)
        {
            for (int i = 0; i < n; i++)
            {
                if (weights[i] <= 0 || result[i] != 0) continue;
                int largest = 0;
                // The search starts at index 0, so on a tie the lowest index is the one that loses
                // a unit.
                for (int j = 1; j < n; j++)
                    if (result[j] > result[largest]) largest = j;
                // Moving one unit, rather than adding one, keeps the total equal to totalUnits.
                result[largest]--;
                result[i]++;
            }
        }

        return result.ToList();
    }
}
