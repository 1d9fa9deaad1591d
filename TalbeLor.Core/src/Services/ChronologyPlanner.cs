using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeLor.Core.Services;

/// <summary>
/// Breaks a batch of photos into chronological phases for collage generation: walks their timestamps in
/// order, finds gaps at least <see cref="MinGap" /> long that are unusually long (>= 4x the median gap), and
/// splits them. Gaps below 25 minutes are ignored as too small to matter; at most
/// <see cref="DefaultMaxPhases" /> - 1 breaks are kept by default (6 - 1 = 5 breaks, 6 chronological
/// groups), the rest do not split.
/// Deterministic: timestamps in, phase labels out.
/// </summary>
public static class ChronologyPlanner
{
    /// <summary>Gaps shorter than this are never actually groupings — they wouldn't warrant a division on
    /// a contact sheet. 25 minutes = <see cref="TimeSpan.FromMinutes" />(25).</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(25);

    /// <summary>Default ceiling on the number of phases.</summary>
    public const int DefaultMaxPhases = 6;

    /// <summary>
    /// A gap only counts as a "break" when its duration is at least this many multiples of the median
    /// gap. The median is clamped to <see cref="MedianFloor" /> from below (5s) so a pile of identical
    /// timestamps can't drag the median to ~0 and turn every gap into a "break".
    /// </summary>
    private const double GapRatioThreshold = 4.0;

    /// <summary>Floor for the median gap so identical timestamps can't make the median 0.</summary>
    private static readonly TimeSpan MedianFloor = TimeSpan.FromSeconds(5);

    /// <summary>Result of phase detection: <see cref="PhaseOfPhoto" /> is parallel to the input
    /// timestamps (same count, same order), <see cref="PhaseCount" /> is the number of distinct phases
    /// (0 for no inputs, otherwise at least 1).</summary>
    public readonly record struct PhaseResult(IReadOnlyList<int> PhaseOfPhoto, int PhaseCount);

    /// <summary>
    /// Detect phases from a non-decreasing sequence of timestamps. Algorithm:
    /// <list type="number">
    /// <item>Compute the N-1 consecutive deltas.</item>
    /// <item>Find candidate break indices i (the gap between photo i and photo i+1) where
    /// <c>delta &gt;= MinGap</c> AND <c>delta &gt;= GapRatioThreshold * Median(deltas)</c>.</item>
    /// <item>If more candidates exist than <c>maxPhases - 1</c>, keep only the largest <c>maxPhases -
    /// 1</c> (the rest do not split). Picking by largest-first is a deliberate heuristic: the
    /// most distinctive break is the one most worth marking.</item>
    /// <item>Walk the timestamps in order; increment the phase index after every kept break.</item>
    /// </list>
    /// Degenerate inputs: no timestamps → no phases; one timestamp → one phase (no break is possible from
    /// a single photo); <c>maxPhases &lt;= 1</c> → everything in phase 0. Determinism: same input order
    /// in, same labels out.
    /// </summary>
    /// <param name="timestampsInOrder">Timestamp per photo, non-decreasing. Length 0 is allowed.</param>
    /// <param name="maxPhases">Hard ceiling on the returned phase count.</param>
    /// <returns>The parallel phase labels and the count of distinct phases they cover.</returns>
    public static PhaseResult DetectPhases(
        IReadOnlyList<DateTime> timestampsInOrder,
        int maxPhases = DefaultMaxPhases)
    {
        int n = timestampsInOrder.Count;
        if (n == 0) return new PhaseResult(Array.Empty<int>(), 0);
        // With no gaps, or no room for a second phase, every photo is labelled phase 0.
        if (n == 1 || maxPhases <= 1)
            return new PhaseResult(Enumerable.Repeat(0, n).ToArray(), 1);

        var deltas = new TimeSpan[n - 1];
        // Deltas are not checked for sign; input out of order gives negative gaps, which never
        // pass the MinGap test.
        for (int i = 1; i < n; i++) deltas[i - 1] = timestampsInOrder[i] - timestampsInOrder[i - 1];

        // Clamp median from below (not cap): a same-second stream would otherwise drag the median
        // to ~0 and make every gap a "break".
        long medianTicks = deltas.Select(d => d.Ticks).OrderBy(t => t).ToList()[deltas.Length / 2];
        // With a 5-second floor, a gap must be at least 20 seconds to pass the ratio test, but
        // MinGap is the stricter rule unless the median exceeds 6.25 minutes.
        long medianForThreshold = System.Math.Max(medianTicks, MedianFloor.Ticks);

        var candidates = new List<int>();
        for (int i = 0; i < deltas.Length; i++)
        {
            if (deltas[i] < MinGap) continue;
            // The comparison is done in double, so a gap of exactly 4× the median still counts as
            // a break.
            if (deltas[i].Ticks < GapRatioThreshold * medianForThreshold) continue;
            candidates.Add(i);
        }

        // Largest gaps win the limited break slots. For equal gaps, the stable sort keeps the
        // earlier index.
        var keep = candidates
            .OrderByDescending(i => deltas[i])
            .Take(System.Math.Max(0, maxPhases - 1))
            .OrderBy(i => i)
            .ToHashSet();

        var phases = new int[n];
        int currentPhase = 0;
        for (int i = 1; i < n; i++)
        {
            // Break index i sits between photo i and i+1, so the phase changes at photo i+1. Photo
            // 0 is always phase 0.
            if (keep.Contains(i - 1)) currentPhase++;
            phases[i] = currentPhase;
        }

        // Phases are numbered consecutively from 0, so the last label plus one is the count.
        return new PhaseResult(phases, currentPhase + 1);
    }
}
