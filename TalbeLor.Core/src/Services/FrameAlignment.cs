namespace TalbeLor.Core.Services;

/// <summary>
/// Geometry for the align and distribute tools. The same two computations back
/// the sheet's tools and the picture editor's, so their behaviour cannot drift
/// apart as they are tuned. Pure geometry: it neither reads nor writes frames.
/// </summary>
public static class FrameAlignment
{
    public enum AlignMode { Left, HorizontalCentre, Right, Top, VerticalCentre, Bottom }

    /// <summary>
    /// Positions every frame on one shared edge or centre line. With no
    /// <paramref name="target"/> the line comes from the selection's own
    /// bounding box, so the frames settle against one another; a target is what
    /// the picture editor passes, a box it has already worked out for itself.
    /// </summary>
    public static Dictionary<string, FrameRect> Align(
        IReadOnlyList<(string Id, FrameRect Rect)> frames,
        AlignMode mode,
        FrameRect? target = null)
    {
        var positions = new Dictionary<string, FrameRect>();
        if (frames.Count == 0)
            return positions;

        // A supplied target replaces the selection's own bounds, so the frames line up against
        // that box rather than against one another. Bounds is only reached with at least one
        // frame, so its infinite starting values never come back.
        var bounds = target ?? Bounds(frames.Select(f => f.Rect));

        foreach (var (id, r) in frames)
            positions[id] = mode switch
            {
                AlignMode.Left             => r with { X = bounds.X },
                AlignMode.HorizontalCentre => r with { X = bounds.X + (bounds.Width - r.Width) / 2 },
                AlignMode.Right            => r with { X = bounds.Right - r.Width },
                AlignMode.Top              => r with { Y = bounds.Y },
                AlignMode.VerticalCentre   => r with { Y = bounds.Y + (bounds.Height - r.Height) / 2 },
                _                          => r with { Y = bounds.Bottom - r.Height },
            };

        return positions;
    }

    /// <summary>
    /// Spaces frames evenly along one axis, the first and last keeping their
    /// places. Fewer than three frames are left where they are - two cannot be
    /// spread.
    /// </summary>
    public static Dictionary<string, FrameRect> Distribute(
        IReadOnlyList<(string Id, FrameRect Rect)> frames,
        bool horizontal)
    {
        var positions = frames.ToDictionary(f => f.Id, f => f.Rect);
        if (frames.Count < 3)
            return positions;

        double Start(FrameRect r) => horizontal ? r.X : r.Y;
        double Size(FrameRect r) => horizontal ? r.Width : r.Height;

        // Frames with the same start are ordered by ordinal Id, so repeated runs give the same
        // result.
        var ordered = frames.OrderBy(f => Start(f.Rect)).ThenBy(f => f.Id, StringComparer.Ordinal).ToList();
        var originEdge = Start(ordered[0].Rect);
        var end = Start(ordered[^1].Rect) + Size(ordered[^1].Rect);
        var occupied = ordered.Sum(f => Size(f.Rect));
        // Whatever room is left over is the gap between any two neighbours.
        var gap = (end - originEdge - occupied) / (ordered.Count - 1);

        // Laying out starts at the first frame's own edge, so it stays put, and the last frame
        // ends where it began.
        var edge = originEdge;
        foreach (var (id, r) in ordered)
        {
            positions[id] = horizontal ? r with { X = edge } : r with { Y = edge };
            edge += Size(r) + gap;
        }

        return positions;
    }

    /// <summary>Smallest rectangle holding every one of <paramref name="rects"/>.</summary>
    public static FrameRect Bounds(IEnumerable<FrameRect> rects)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;

        foreach (var r in rects)
        {
            minX = Math.Min(minX, r.X);
            minY = Math.Min(minY, r.Y);
            maxX = Math.Max(maxX, r.Right);
            maxY = Math.Max(maxY, r.Bottom);
        }

        return new FrameRect(minX, minY, maxX - minX, maxY - minY);
    }
}
