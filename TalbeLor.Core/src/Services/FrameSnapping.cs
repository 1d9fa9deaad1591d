using TalbeLor.Core;
using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

/// <summary>
/// Magnetic edge snapping for artboard objects: while a photo is moved or resized, its
/// edges and centre lines attract to the other photos and to useful lines of the surface
/// itself (edges, safety margin, centre line, quarters) within a small distance.
/// </summary>
public static class FrameSnapping
{
    /// <summary>A line a dragged photo can lock onto (millimetres).</summary>
    public readonly record struct Guide(double PosMm, bool IsCentre);

    /// <summary>One equal-gap spacing marker between two neighbours, with the size of the gap.</summary>
    public readonly record struct GapMarker(bool Horizontal, double PosMm, double CrossStartMm, double CrossEndMm, double GapMm);

    public sealed record MoveResult(
        double X, double Y, Guide? GuideX, Guide? GuideY, IReadOnlyList<GapMarker> Markers,
        bool CaughtX = false, bool CaughtY = false);

    public sealed record ResizeResult(
        double Left, double Top, double Right, double Bottom, Guide? GuideX, Guide? GuideY, IReadOnlyList<GapMarker> Markers);

    public readonly record struct Surface(double WidthMm, double HeightMm, double SafeMarginMm);

    /// <summary>
    /// The photos other than the excluded ones that a dragged frame can snap to.
    /// Hidden photos and photos without size do not attract.
    /// </summary>
    public static List<PhotoBox> Attractors(IEnumerable<PhotoBox> frames, ICollection<string> excludeIds) =>
        frames.Where(b => !b.IsHidden && b.WidthMm > 0 && b.HeightMm > 0 && !excludeIds.Contains(b.Id)).ToList();

    public static MoveResult SnapMove(
        IEnumerable<PhotoBox> frames, ICollection<string> movingIds,
        double x, double y, double w, double h,
        Surface surface, double thresholdXmm, double thresholdYmm)
    {
        var others = Attractors(frames, movingIds);
        var markers = new List<GapMarker>();

        var (bestX, guideX, deltaX) = SnapAxis(x, w, others, thresholdXmm, surface, horizontal: true);
        // Caught stays true after a spacing snap even though the guide is cleared, so callers
        // cannot use the guide alone to tell whether the axis snapped.
        bool caughtX = guideX.HasValue;
        // Spacing snaps compete with edge/centre snaps per axis: the finer alignment wins.
        if (SpacingSnap(x, w, y, h, others, thresholdXmm, horizontal: true) is var (sx, spacingDeltaX, sMarkers) && spacingDeltaX <= deltaX)
        {
            bestX = sx;
            // A spacing snap has no single guide line, so the guide is cleared and the caught flag
            // alone reports the catch.
            guideX = null;
            caughtX = true;
            markers.AddRange(sMarkers);
        }

        var (bestY, guideY, deltaY) = SnapAxis(y, h, others, thresholdYmm, surface, horizontal: false);
        bool caughtY = guideY.HasValue;
        if (SpacingSnap(y, h, x, w, others, thresholdYmm, horizontal: false) is var (sy, spacingDeltaY, sMarkersY) && spacingDeltaY <= deltaY)
        {
            bestY = sy;
            guideY = null;
            caughtY = true;
            markers.AddRange(sMarkersY);
        }

        return new MoveResult(bestX, bestY, guideX, guideY, markers, caughtX, caughtY);
    }

    public static ResizeResult SnapResize(
        IEnumerable<PhotoBox> frames, string resizingId, FrameRect start,
        double left, double top, double right, double bottom,
        string handle, Surface surface, double thresholdXmm, double thresholdYmm)
    {
        // Only the frame being resized is excluded, so the start rect is used instead of its
        // current box for the neighbour search.
        var others = Attractors(frames, [resizingId]);
        var markers = new List<GapMarker>();
        Guide? guideX = null, guideY = null;

        // A corner handle such as TL or BR snaps both axes; L wins over R and T over B if a handle
        // string holds both.
        if (handle.Contains('L'))
        {
            var (v, g) = SnapEdge(left, EdgeSide.Start, true, others, start, top, bottom, surface, thresholdXmm, markers);
            left = v; guideX = g;
        }
        else if (handle.Contains('R'))
        {
            var (v, g) = SnapEdge(right, EdgeSide.End, true, others, start, top, bottom, surface, thresholdXmm, markers);
            right = v; guideX = g;
        }

        if (handle.Contains('T'))
        {
            var (v, g) = SnapEdge(top, EdgeSide.Start, false, others, start, left, right, surface, thresholdYmm, markers);
            top = v; guideY = g;
        }
        else if (handle.Contains('B'))
        {
            var (v, g) = SnapEdge(bottom, EdgeSide.End, false, others, start, left, right, surface, thresholdYmm, markers);
            bottom = v; guideY = g;
        }

        return new ResizeResult(left, top, right, bottom, guideX, guideY, markers);
    }

    // --------------------------------------------------------------- internals

    /// <summary>A snap line on the surface itself.</summary>
    private readonly record struct SurfaceLine(double PosMm, bool IsCentre, bool EdgesSnap, bool CentreSnaps);

    /// <summary>
    /// The useful lines of the surface along one axis: edges, edges of the safety margin,
    /// the centre line, and (horizontally) the quarter lines that only a moving rect's centre snaps to.
    /// </summary>
    private static IEnumerable<SurfaceLine> SurfaceLines(double extent, double safeMarginMm, bool horizontal)
    {
        if (extent <= 0) yield break;
        yield return new SurfaceLine(0, false, true, false);      // left / top
        yield return new SurfaceLine(extent, false, true, false); // right / bottom
        // Margin lines are only added while the two margins don't meet or cross; at exactly half
        // the extent they would coincide with the centre line.
        if (safeMarginMm > 0 && safeMarginMm < extent / 2)
        {
            yield return new SurfaceLine(safeMarginMm, false, true, false);
            yield return new SurfaceLine(extent - safeMarginMm, false, true, false);
        }
        // The centre line snaps both the rect's centre and its edges, unlike the quarter lines,
        // which snap the centre only.
        yield return new SurfaceLine(extent / 2, true, true, true);
        if (horizontal)
        {
            yield return new SurfaceLine(extent / 4, true, false, true);
            yield return new SurfaceLine(extent * 3 / 4, true, false, true);
        }
    }

    /// <summary>
    /// Moving axis: the frame slides to the nearest alignment - any of its own edges
    /// against surface lines and other photos' edges, or its centre against those
    /// photos' centres and the surface's centre and quarter lines - with the snapped line reported.
    /// </summary>
    private static (double pos, Guide? guide, double delta) SnapAxis(
        double pos, double size, List<PhotoBox> others, double threshold, Surface surface, bool horizontal)
    {
        double extent = horizontal ? surface.WidthMm : surface.HeightMm;
        double best = pos;
        Guide? guide = null;
        double bestDelta = double.PositiveInfinity;

        // A candidate is a start position for the frame; `line` is the guide it aligns with.
        void Consider(double candidate, Guide line)
        {
            double delta = Math.Abs(candidate - pos);
            // Strict < keeps the first candidate at equal distance, so surface lines beat photo
            // edges on ties because they are considered first.
            if (delta <= threshold && delta < bestDelta) { bestDelta = delta; best = candidate; guide = line; }
        }

        foreach (var line in SurfaceLines(extent, surface.SafeMarginMm, horizontal))
        {
            var g = new Guide(line.PosMm, line.IsCentre);
            // Centre and quarter lines snap the rect's centre; edges, safety margin and
            // centre line snap its edges.
            if (line.CentreSnaps) Consider(line.PosMm - size / 2, g);
            // Both the start edge and the end edge can lock onto the same line; the end is aligned
            // by starting size before it.
            if (line.EdgesSnap) { Consider(line.PosMm, g); Consider(line.PosMm - size, g); }
        }

        foreach (var b in others)
        {
            double o = horizontal ? b.XMm : b.YMm;
            double e = o + (horizontal ? b.WidthMm : b.HeightMm);
            Consider(o, new Guide(o, false));              // my start -> their start
            Consider(e - size, new Guide(e, false));       // my end   -> their end
            Consider(e, new Guide(e, false));              // my start -> their end
            Consider(o - size, new Guide(o, false));       // my end   -> their start
            // The guide is drawn at the other photo's centre while the candidate is this frame's
            // start that puts both centres together.
            Consider((o + e - size) / 2, new Guide((o + e) / 2, false)); // my centre -> their centre
        }

        return (best, guide, bestDelta);
    }

    private enum EdgeSide { Start, End }

    /// <summary>
    /// Resizing axis: only the edge being dragged moves, so it snaps to whichever
    /// surface line or other photo's edge (or centre) is nearest, or to the position
    /// that makes its gap to the nearest neighbour equal a reference gap.
    /// </summary>
    private static (double value, Guide? guide) SnapEdge(
        double value, EdgeSide side, bool horizontal,
        List<PhotoBox> others, FrameRect start,
        double crossStart, double crossEnd,
        Surface surface, double threshold, List<GapMarker> markers)
    {
        double best = value;
        Guide? guide = null;
        List<GapMarker>? bestMarkers = null;
        double bestDelta = double.PositiveInfinity;

        // A frame's span along the moving axis and its band along the cross axis.
        double Start(PhotoBox b) => horizontal ? b.XMm : b.YMm;
        double Extent(PhotoBox b) => horizontal ? b.WidthMm : b.HeightMm;
        double End(PhotoBox b) => Start(b) + Extent(b);
        double CrossStart(PhotoBox b) => horizontal ? b.YMm : b.XMm;
        double CrossExtent(PhotoBox b) => horizontal ? b.HeightMm : b.WidthMm;
        bool SharesBand(PhotoBox b) => CrossStart(b) < crossEnd && CrossEnd(b) > crossStart;
        double CrossEnd(PhotoBox b) => CrossStart(b) + CrossExtent(b);

        void Consider(double candidate, Guide? line, List<GapMarker>? candidateMarkers)
        {
            double delta = Math.Abs(candidate - value);
            if (delta <= threshold && delta < bestDelta)
            {
                bestDelta = delta;
                best = candidate;
                guide = line;
                bestMarkers = candidateMarkers;
            }
        }

        // 1. the surface lines (edges, safety margin, centre) and other frames' edges/centres
        foreach (var line in SurfaceLines(horizontal ? surface.WidthMm : surface.HeightMm, surface.SafeMarginMm, horizontal))
            if (line.EdgesSnap) Consider(line.PosMm, new Guide(line.PosMm, line.IsCentre), null);
        foreach (var b in others)
        {
            Consider(Start(b), new Guide(Start(b), false), null);
            Consider(End(b), new Guide(End(b), false), null);
            double c = (Start(b) + End(b)) / 2;
            // When resizing, a photo's centre attracts the dragged edge itself, not the frame's
            // centre.
            Consider(c, new Guide(c, false), null);
        }

        // 2. equal gaps: place the dragged edge so its gap to the nearest frame on that side
        //    equals one of the reference gaps.
        double startEdge = horizontal ? (side == EdgeSide.Start ? start.X : start.Right) : (side == EdgeSide.Start ? start.Y : start.Bottom);
        var neighbour = side == EdgeSide.End
            ? others.Where(b => SharesBand(b) && Start(b) >= startEdge - 0.5).OrderBy(Start).FirstOrDefault()
            : others.Where(b => SharesBand(b) && End(b) <= startEdge + 0.5).OrderByDescending(End).FirstOrDefault();
        if (neighbour is not null)
        {
            double bandMin = Math.Max(crossStart, CrossStart(neighbour));
            double bandMax = Math.Min(crossEnd, CrossEnd(neighbour));
            var refGaps = ReferenceGaps(others, horizontal);
            foreach (var (gap, _) in refGaps)
            {
                double mine = side == EdgeSide.End ? Start(neighbour) - gap : End(neighbour) + gap;
                // The marker sits halfway across the gap between the dragged edge and the
                // neighbour.
                double posMm = side == EdgeSide.End ? Start(neighbour) - gap / 2 : End(neighbour) + gap / 2;
                Consider(mine, null, [new GapMarker(horizontal, posMm, bandMin, bandMax, gap), .. SameGaps(refGaps, gap)]);
            }
        }

        // Only the markers of the winning candidate are added; an edge or surface line that wins
        // leaves the list unchanged.
        if (bestMarkers is not null) markers.AddRange(bestMarkers);
        return (best, guide);
    }

    /// <summary>
    /// Spacing snap for a dragged (not resized) frame: on an axis it snaps to sit centred between
    /// its two neighbours, or so that its gap to one neighbour equals a gap between two other
    /// frames. The two neighbours are the nearest other frames whose band overlaps the frame's
    /// cross extent.
    /// </summary>
    private static (double pos, double delta, List<GapMarker> markers)? SpacingSnap(
        double pos, double size, double crossPos, double crossSize,
        List<PhotoBox> others, double threshold, bool horizontal)
    {
        double Start(PhotoBox b) => horizontal ? b.XMm : b.YMm;
        double Extent(PhotoBox b) => horizontal ? b.WidthMm : b.HeightMm;
        double CrossStart(PhotoBox b) => horizontal ? b.YMm : b.XMm;
        double CrossExtent(PhotoBox b) => horizontal ? b.HeightMm : b.WidthMm;
        bool SharesBand(PhotoBox b) => CrossStart(b) < crossPos + crossSize && CrossStart(b) + CrossExtent(b) > crossPos;

        // An equal-gap line next to the moving frame: its band is where the frame and the
        // neighbour overlap.
        GapMarker MovingMarker(PhotoBox neighbour, double posMm, double gapMm) => new(horizontal, posMm,
            Math.Max(crossPos, CrossStart(neighbour)), Math.Min(crossPos + crossSize, CrossStart(neighbour) + CrossExtent(neighbour)), gapMm);

        double centre = pos + size / 2;
        PhotoBox? before = null, after = null;
        foreach (var b in others)
        {
            if (!SharesBand(b)) continue;
            // A frame counts as before when its centre is at or left of the moving frame's centre;
            // among those the one ending furthest right is kept, so overlapping frames can still
            // be the neighbour.
            if (Start(b) + Extent(b) / 2 <= centre) { if (before is null || Start(b) + Extent(b) > Start(before) + Extent(before)) before = b; }
            else if (after is null || Start(b) < Start(after)) after = b;
        }

        // The 0 fallback is never read: every use of beforeEnd or afterStart is guarded by the
        // matching null check.
        double beforeEnd = before is null ? 0 : Start(before) + Extent(before);
        double afterStart = after is null ? 0 : Start(after);

        var refGaps = ReferenceGaps(others, horizontal);

        // (start position, snap shift, markers)
        var candidates = new List<(double pos, double snap, List<GapMarker> markers)>();

        // centred: equal gaps to both neighbours (the snap shift is how far the positions differ,
        // so the tighter of two competing lines wins)
        if (before is not null && after is not null)
        {
            // Free space left once the frame sits between the two neighbours; e.g. neighbours
            // ending at 10 and starting at 60 with a 20 mm frame give total 30, so the frame snaps
            // to 25 with 15 mm each side.
            double total = afterStart - beforeEnd - size;
            // With 0.2 mm or less of room there is no visible gap to centre in, so no centred
            // candidate is offered.
            if (total > 0.2)
            {
                double p = beforeEnd + total / 2;
                double shift = Math.Abs(p - pos);
                if (shift <= threshold)
                    candidates.Add((p, shift, [MovingMarker(before, beforeEnd + total / 4, total / 2),
                        MovingMarker(after, afterStart - total / 4, total / 2), .. SameGaps(refGaps, total / 2)]));
            }
        }

        // right of the neighbour before it: the gap to it equals the reference gap
        if (before is not null)
            foreach (var (refGap, _) in refGaps)
            {
                double p = beforeEnd + refGap;
                // The 0.2 mm slack lets the frame touch the far neighbour without this candidate
                // being dropped for a rounding overlap.
                if (after is not null && p + size > afterStart + 0.2) continue; // must stay clear of both
                double shift = Math.Abs(p - pos);
                if (shift <= threshold)
                    candidates.Add((p, shift, [MovingMarker(before, beforeEnd + refGap / 2, refGap), .. SameGaps(refGaps, refGap)]));
            }

        // left of the neighbour after it: the gap to it equals the reference gap
        if (after is not null)
            foreach (var (refGap, _) in refGaps)
            {
                double p = afterStart - size - refGap;
                if (before is not null && p < beforeEnd - 0.2) continue;
                double shift = Math.Abs(p - pos);
                if (shift <= threshold)
                    candidates.Add((p, shift, [MovingMarker(after, afterStart - refGap / 2, refGap), .. SameGaps(refGaps, refGap)]));
            }

        if (candidates.Count == 0) return null;
        // The smallest shift wins; on a tie OrderBy keeps the earliest, so a centred candidate
        // beats an equal-gap one at the same distance.
        var chosen = candidates.OrderBy(c => c.snap).First();
        return (chosen.pos, chosen.snap, chosen.markers);
    }

    /// <summary>Markers for the reference gaps that match the chosen one, so every equal gap is shown.</summary>
    private static IEnumerable<GapMarker> SameGaps(List<(double gap, GapMarker marker)> refGaps, double gapMm) =>
        refGaps.Where(r => Math.Abs(r.gap - gapMm) <= 0.05).Select(r => r.marker);

    /// <summary>
    /// The reference spacing an equal-gap snap matches: for each frame, the gap to the nearest
    /// frame after it whose band overlaps its own, with a marker at the middle of that gap.
    /// </summary>
    private static List<(double gap, GapMarker marker)> ReferenceGaps(List<PhotoBox> others, bool horizontal)
    {
        double Start(PhotoBox b) => horizontal ? b.XMm : b.YMm;
        double Extent(PhotoBox b) => horizontal ? b.WidthMm : b.HeightMm;
        double CrossStart(PhotoBox b) => horizontal ? b.YMm : b.XMm;
        double CrossExtent(PhotoBox b) => horizontal ? b.HeightMm : b.WidthMm;
        bool Overlap(PhotoBox a, PhotoBox b) => CrossStart(a) < CrossStart(b) + CrossExtent(b) && CrossStart(b) < CrossStart(a) + CrossExtent(a);

        var gaps = new List<(double gap, GapMarker marker)>();
        foreach (var a in others)
        {
            PhotoBox? next = null;
            foreach (var b in others)
                if (!ReferenceEquals(a, b) && Overlap(a, b) && Start(b) >= Start(a) + Extent(a) - 0.01 && (next is null || Start(b) < Start(next))) next = b;
            if (next is null) continue;
            double d = Start(next) - (Start(a) + Extent(a));
            // Gaps of 0.2 mm or less are treated as touching and give no reference, so abutting
            // frames never offer a near-zero gap to copy.
            if (d <= 0.2) continue;
            // The marker spans only the cross range both frames share, which is non-empty because
            // they overlap.
            double cs = Math.Max(CrossStart(a), CrossStart(next));
            double ce = Math.Min(CrossStart(a) + CrossExtent(a), CrossStart(next) + CrossExtent(next));
            // marker at the middle of the gap, across the band both frames share
            gaps.Add((d, new GapMarker(horizontal, Start(a) + Extent(a) + d / 2, cs, ce, d)));
        }
        return gaps;
    }
}
