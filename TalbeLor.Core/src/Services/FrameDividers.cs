namespace TalbeLor.Core.Services;

using TalbeLor.Core.Models;

/// <summary>
/// Finds the seam between frames and grows it into a whole divider - the
/// straight run of daylight you can drag to resize the frames either side of
/// it. Both the sheet and the picture editor work this out from the frames
/// alone, which is why this layer owns it rather than either editor.
///
/// A seam is two frames facing each other across a small gap at one common
/// edge; a divider is every frame that gap runs along, on both sides of it.
/// </summary>
public static class FrameDividers
{
    /// <summary>
    /// Widest gap that still reads as a seam between frames rather than two
    /// frames that merely happen to sit near one another.
    /// </summary>
    public const double MaxGapMm = 15;

    /// <summary>
    /// How far off a single shared edge frames can sit a moment after one of
    /// them has been dragged, before we stop counting them as one line.
    /// </summary>
    public const double EdgeToleranceMm = 0.6;

    /// <summary>
    /// BeforeIds end at BeforeEdgeMm and AfterIds start at AfterEdgeMm. The span is the stretch
    /// across the seam where at least one frame from each side faces the other.
    /// </summary>
    public sealed record Divider(
        bool Vertical,
        double BeforeEdgeMm,
        double AfterEdgeMm,
        double SpanStartMm,
        double SpanEndMm,
        IReadOnlyList<string> BeforeIds,
        IReadOnlyList<string> AfterIds)
    {
        /// <summary>Centreline of the seam - where the divider line is drawn.</summary>
        public double CentreMm => (BeforeEdgeMm + AfterEdgeMm) / 2;

        public IEnumerable<string> AllIds => BeforeIds.Concat(AfterIds);
    }

    /// <summary>
    /// The divider under a point on the sheet, or <c>null</c> if there is none.
    /// The point is on the sheet in millimetres.
    /// </summary>
    public static Divider? FindAt(
        IReadOnlyList<PhotoBox> frames,
        double xMm,
        double yMm,
        double hitToleranceMm)
    {
        // Hidden frames and frames with no area cannot take part in a seam or be resized by one.
        var usable = frames.Where(f => !f.IsHidden && f.WidthMm > 0 && f.HeightMm > 0).ToList();

        // A vertical divider sits in the gap between two frames side by side:
        // the cursor's x is in the gap, its y inside the run it covers. A
        // horizontal divider is the transpose of that.
        (PhotoBox First, PhotoBox Second, bool Vertical)? best = null;
        var bestDistance = double.PositiveInfinity;

        // Both orientations are tried, and only a strictly nearer hit replaces one already found.
        // On a tie the vertical divider and the earlier pair in the list win.
        foreach (var vertical in new[] { true, false })
        {
            var along = vertical ? xMm : yMm;
            var across = vertical ? yMm : xMm;

            foreach (var a in usable)
                foreach (var b in usable)
                {
                    // The same record can appear only once as a pair. Identity is by reference,
                    // not by Id.
                    if (ReferenceEquals(a, b))
                        continue;

                    var aEnd = End(a, vertical);
                    var bStart = Start(b, vertical);
                    var gap = bStart - aEnd;
                    // A slight overlap, up to the edge tolerance, still counts as a seam. Without
                    // this, frames nudged a fraction too far would lose their divider.
                    if (gap < -EdgeToleranceMm || gap > MaxGapMm)
                        continue;

                    var aCross = (CrossStart(a, vertical), CrossEnd(a, vertical));
                    var bCross = (CrossStart(b, vertical), CrossEnd(b, vertical));
                    var runStart = Math.Max(aCross.Item1, bCross.Item1);
                    var runEnd = Math.Min(aCross.Item2, bCross.Item2);
                    // Frames must face each other along at least 1 mm, so corner-to-corner
                    // neighbours give no divider.
                    if (runEnd - runStart < 1)
                        continue;

                    // The point has to be in the strip between the two frames
                    // and within their shared edge run, or it is up in whitespace.
                    if (across < runStart || across > runEnd)
                        continue;

                    // The hit strip covers the gap, or the overlap when the frames cross, widened
                    // by the hit tolerance on both sides.
                    var lo = Math.Min(aEnd, bStart) - hitToleranceMm;
                    var hi = Math.Max(aEnd, bStart) + hitToleranceMm;
                    if (along < lo || along > hi)
                        continue;

                    // Where several seams are in reach, the one whose centreline is nearest the
                    // pointer wins.
                    var distance = Math.Abs(along - (aEnd + bStart) / 2);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = (a, b, vertical);
                    }
                }
        }

        return best is not { } pair ? null : Grow(usable, pair.First, pair.Second, pair.Vertical);
    }

    /// <summary>
    /// Grows a seam found between two frames into the full divider: the frames
    /// lying on each side of it, out as far as the run of frames stretches.
    /// </summary>
    private static Divider Grow(
        List<PhotoBox> usable,
        PhotoBox first,
        PhotoBox second,
        bool vertical)
    {
        double Start(PhotoBox b) => vertical ? b.XMm : b.YMm;
        double End(PhotoBox b) => vertical ? b.XMm + b.WidthMm : b.YMm + b.HeightMm;

        // Both edge lines come from the seed pair, so every frame joining later is matched against
        // them, not against one another.
        var beforeEdge = End(first);
        var afterEdge = Start(second);

        var beforeSide = new List<PhotoBox> { first };
        var afterSide = new List<PhotoBox> { second };

        bool Overlaps(PhotoBox f, List<PhotoBox> side) =>
            side.Any(s => Math.Min(CrossEnd(f, vertical), CrossEnd(s, vertical))
                        - Math.Max(CrossStart(f, vertical), CrossStart(s, vertical)) >= 1);

        // Keep pulling frames onto a side while they share its edge line and
        // run alongside a frame already on the other side.
        bool grew;
        // The loop repeats until a full pass adds nothing, because each frame that joins one side
        // can bring a further frame on the other side into overlap.
        do
        {
            grew = false;
            foreach (var f in usable)
            {
                if (beforeSide.Contains(f) || afterSide.Contains(f))
                    continue;

                if (Math.Abs(End(f) - beforeEdge) <= EdgeToleranceMm && Overlaps(f, afterSide))
                {
                    beforeSide.Add(f);
                    grew = true;
                }
                else if (Math.Abs(Start(f) - afterEdge) <= EdgeToleranceMm && Overlaps(f, beforeSide))
                {
                    afterSide.Add(f);
                    grew = true;
                }
            }
        } while (grew);

        // The seed pair overlaps by at least 1 mm, so the span always ends up finite.
        var spanStart = double.PositiveInfinity;
        var spanEnd = double.NegativeInfinity;
        foreach (var a in beforeSide)
            foreach (var b in afterSide)
            {
                var start = Math.Max(CrossStart(a, vertical), CrossStart(b, vertical));
                var end = Math.Min(CrossEnd(a, vertical), CrossEnd(b, vertical));
                if (end - start < 1)
                    continue;
                spanStart = Math.Min(spanStart, start);
                spanEnd = Math.Max(spanEnd, end);
            }

        return new Divider(
            vertical,
            beforeEdge,
            afterEdge,
            spanStart,
            spanEnd,
            beforeSide.Select(b => b.Id).ToList(),
            afterSide.Select(b => b.Id).ToList());
    }

    private static double Start(PhotoBox b, bool vertical) => vertical ? b.XMm : b.YMm;

    private static double End(PhotoBox b, bool vertical) =>
        vertical ? b.XMm + b.WidthMm : b.YMm + b.HeightMm;

    private static double CrossStart(PhotoBox b, bool vertical) => vertical ? b.YMm : b.XMm;

    private static double CrossEnd(PhotoBox b, bool vertical) =>
        vertical ? b.YMm + b.HeightMm : b.XMm + b.WidthMm;

    private static double Size(FrameRect r, bool vertical) => vertical ? r.Width : r.Height;

    /// <summary>
    /// Clamps a pointer's movement of the divider so that no frame on either
    /// side of it shrinks below <paramref name="minSizeMm"/>. The divider takes
    /// space from the frames on one side and gives it to the other: once the
    /// slimmest frame on the shrinking side hits its floor the divider stops
    /// there, however far the cursor carries on.
    /// </summary>
    public static double ClampDelta(
        Divider divider,
        IReadOnlyDictionary<string, FrameRect> start,
        double deltaMm,
        double minSizeMm)
    {
        // Example: a 40 mm before-frame with a 10 mm minimum allows a movement of down to -30. A
        // 50 mm after-frame allows up to +40.
        var min = double.NegativeInfinity;
        var max = double.PositiveInfinity;

        // Frames lose size across the divider, on the side it moves towards.
        foreach (var id in divider.BeforeIds)
            if (start.TryGetValue(id, out var f))
                min = Math.Max(min, minSizeMm - Size(f, divider.Vertical));

        foreach (var id in divider.AfterIds)
            if (start.TryGetValue(id, out var f))
                max = Math.Min(max, Size(f, divider.Vertical) - minSizeMm);

        // No room in either direction: the divider stays where it is.
        if (min > max)
            return 0;

        // Zero always stays in range. Frames that are already below the minimum are not pushed
        // further, but they do not jump either.
        return Math.Clamp(deltaMm, Math.Min(0, min), Math.Max(0, max));
    }

    /// <summary>
    /// Moves a divider by <paramref name="deltaMm"/>, growing the frames on one
    /// side of it and shrinking the frames on the other. Returns new rects for
    /// every frame touched. The caller is responsible for clamping the delta
    /// first with <see cref="ClampDelta"/>.
    /// </summary>
    public static Dictionary<string, FrameRect> Resize(
        Divider divider,
        IReadOnlyDictionary<string, FrameRect> start,
        double deltaMm)
    {
        var result = new Dictionary<string, FrameRect>();

        foreach (var id in divider.BeforeIds)
        {
            if (!start.TryGetValue(id, out var r))
                continue;

            // Before-frames keep their start and grow at the seam edge.
            result[id] = divider.Vertical
                ? r with { Width = r.Width + deltaMm }
                : r with { Height = r.Height + deltaMm };
        }

        foreach (var id in divider.AfterIds)
        {
            if (!start.TryGetValue(id, out var r))
                continue;

            // After-frames move their start by the same amount they shrink, so their far edge
            // stays fixed. Ids missing from start are left out of the result.
            result[id] = divider.Vertical
                ? r with { X = r.X + deltaMm, Width = r.Width - deltaMm }
                : r with { Y = r.Y + deltaMm, Height = r.Height - deltaMm };
        }

        return result;
    }
}
