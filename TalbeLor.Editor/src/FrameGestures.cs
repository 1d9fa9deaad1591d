using TalbeLor.Core.Models;
using TalbeLor.Core.Services;

namespace TalbeLor.Editor;

/// <summary>
/// The frame geometry behind the pointer and the arrow keys: move, resize, group resize, divider
/// drag, photo pan and zoom inside a frame, and nudge. Every drag is applied afresh from the
/// rectangles recorded at the press, so rounding never accumulates. Frames stay on the spread,
/// never shrink below <see cref="AlbumEditor.MinFrameMm"/>, and snap to the grid and to the guides
/// of <see cref="FrameSnapping"/>.
/// </summary>
public static class FrameGestures
{
    /// <summary>The snap grid, in millimetres; the spread view draws its lines at the same
    /// spacing.</summary>
    private const double GridMm = 10;

    /// <summary>The deepest a photo can be zoomed inside its frame.</summary>
    private const double MaxCropZoom = 4;

    /// <summary>What a drag shows while it runs: the guide lines caught on each axis and the
    /// equal-gap markers.</summary>
    public sealed record Feedback(
        FrameSnapping.Guide? GuideX, FrameSnapping.Guide? GuideY, IReadOnlyList<FrameSnapping.GapMarker> Markers)
    {
        public static Feedback None { get; } = new(null, null, []);
    }

    /// <summary>The surface frames snap to: the whole spread with the album's safety
    /// margin.</summary>
    public static FrameSnapping.Surface SurfaceOf(AlbumSettings album) =>
        new(album.SpreadWidthMm, album.PageHeightMm, album.SafeMarginMm);

    /// <summary>The page a frame sits on: the half of the spread that holds its centre.</summary>
    public static FrameRect PageRectFor(PhotoBox box, FrameSnapping.Surface surface)
    {
        double page = surface.WidthMm / 2;
        // A frame centred exactly on the fold belongs to the right page.
        double x = box.XMm + box.WidthMm / 2 < page ? 0 : page;
        return new FrameRect(x, 0, page, surface.HeightMm);
    }

    /// <summary>A left edge that keeps the frame on the spread; a frame wider than the spread
    /// starts at its left edge.</summary>
    public static double ClampX(PhotoBox box, double xMm, double spreadWidthMm) =>
        Math.Clamp(xMm, 0, Math.Max(0, spreadWidthMm - box.WidthMm));

    /// <summary>A top edge that keeps the frame on the page height.</summary>
    public static double ClampY(PhotoBox box, double yMm, double pageHeightMm) =>
        Math.Clamp(yMm, 0, Math.Max(0, pageHeightMm - box.HeightMm));

    /// <summary>
    /// Moves the frames recorded at the press by the pointer's travel. The pressed frame (or, with
    /// no anchor, the group's bounds) snaps to guides and then to the grid, and the whole group
    /// stops at the spread's edges.
    /// </summary>
    public static Feedback Move(
        Spread spread, Dictionary<string, FrameRect> startRects, string? anchorId, double dxMm, double dyMm,
        bool snapToGrid, bool snapToGuides, FrameSnapping.Surface surface, double toleranceXmm, double toleranceYmm)
    {
        if (startRects.Count == 0) return Feedback.None;
        FrameRect bounds = FrameAlignment.Bounds(startRects.Values);
        FrameRect lead = anchorId is not null && startRects.TryGetValue(anchorId, out var anchor) ? anchor : bounds;
        double x = lead.X + dxMm, y = lead.Y + dyMm;
        Feedback feedback = Feedback.None;
        bool caughtX = false, caughtY = false;
        if (snapToGuides)
        {
            FrameSnapping.MoveResult snap = FrameSnapping.SnapMove(spread.Items, startRects.Keys,
                x, y, lead.Width, lead.Height, surface, toleranceXmm, toleranceYmm);
            (x, y, caughtX, caughtY) = (snap.X, snap.Y, snap.CaughtX, snap.CaughtY);
            feedback = new Feedback(snap.GuideX, snap.GuideY, snap.Markers);
        }

        // An axis a guide caught keeps the guide: lining up with a photo is finer than the grid.
        if (snapToGrid && !caughtX) x = Math.Round(x / GridMm) * GridMm;
        if (snapToGrid && !caughtY) y = Math.Round(y / GridMm) * GridMm;
        double shiftX = Stay(bounds.X, bounds.Width, x - lead.X, surface.WidthMm);
        double shiftY = Stay(bounds.Y, bounds.Height, y - lead.Y, surface.HeightMm);
        foreach ((string id, FrameRect start) in startRects)
        {
            if (spread.Items.FirstOrDefault(b => b.Id == id) is { } box)
            {
                (box.XMm, box.YMm) = (start.X + shiftX, start.Y + shiftY);
            }
        }

        return feedback;
    }

    /// <summary>
    /// Drags one edge or corner of a frame. The dragged edges snap to guides, or else to the grid;
    /// <paramref name="keepShape"/> holds the frame's proportions on a corner. The dragged edges
    /// stay on the spread and stop <see cref="AlbumEditor.MinFrameMm"/> short of the opposite ones.
    /// </summary>
    public static Feedback Resize(
        Spread spread, string frameId, FrameRect start, string handle, double dxMm, double dyMm,
        bool snapToGrid, bool snapToGuides, bool keepShape, FrameSnapping.Surface surface,
        double toleranceXmm, double toleranceYmm)
    {
        if (spread.Items.FirstOrDefault(b => b.Id == frameId) is not { } box) return Feedback.None;
        (double left, double top, double right, double bottom) = Dragged(start, handle, dxMm, dyMm);
        Feedback feedback = Feedback.None;
        // Guides and a held shape would pull the two axes apart, so a shape-keeping drag only
        // follows the grid.
        if (snapToGuides && !keepShape)
        {
            FrameSnapping.ResizeResult snap = FrameSnapping.SnapResize(spread.Items, frameId, start,
                left, top, right, bottom, handle, surface, toleranceXmm, toleranceYmm);
            (left, top, right, bottom) = (snap.Left, snap.Top, snap.Right, snap.Bottom);
            feedback = new Feedback(snap.GuideX, snap.GuideY, snap.Markers);
        }

        if (snapToGrid)
        {
            (left, top, right, bottom) = OnGrid(left, top, right, bottom, handle, feedback);
        }

        FrameRect rect = Settle(start, handle, left, top, right, bottom, keepShape,
            AlbumEditor.MinFrameMm, AlbumEditor.MinFrameMm, surface);
        (box.XMm, box.YMm, box.WidthMm, box.HeightMm) = (rect.X, rect.Y, rect.Width, rect.Height);
        return feedback;
    }

    /// <summary>
    /// Drags a handle of the rectangle around several frames: the group's bounds change as one
    /// frame's would, and every frame scales with them, keeping its place in the group. No frame
    /// gets narrower or lower than <see cref="AlbumEditor.MinFrameMm"/>.
    /// </summary>
    public static void ResizeGroup(
        Spread spread, Dictionary<string, FrameRect> startRects, FrameRect groupStart, string handle,
        double dxMm, double dyMm, bool snapToGrid, bool keepShape, FrameSnapping.Surface surface)
    {
        if (startRects.Count == 0 || groupStart.Width <= 0 || groupStart.Height <= 0) return;
        (double left, double top, double right, double bottom) = Dragged(groupStart, handle, dxMm, dyMm);
        if (snapToGrid)
        {
            (left, top, right, bottom) = OnGrid(left, top, right, bottom, handle, Feedback.None);
        }

        // The group may shrink only until its slimmest frame reaches the minimum on each axis.
        double minWidth = groupStart.Width * AlbumEditor.MinFrameMm / Math.Max(1e-6, startRects.Values.Min(r => r.Width));
        double minHeight = groupStart.Height * AlbumEditor.MinFrameMm / Math.Max(1e-6, startRects.Values.Min(r => r.Height));
        FrameRect group = Settle(groupStart, handle, left, top, right, bottom, keepShape, minWidth, minHeight, surface);
        double scaleX = group.Width / groupStart.Width;
        double scaleY = group.Height / groupStart.Height;
        foreach ((string id, FrameRect r) in startRects)
        {
            if (spread.Items.FirstOrDefault(b => b.Id == id) is { } box)
            {
                box.XMm = group.X + (r.X - groupStart.X) * scaleX;
                box.YMm = group.Y + (r.Y - groupStart.Y) * scaleY;
                box.WidthMm = r.Width * scaleX;
                box.HeightMm = r.Height * scaleY;
            }
        }
    }

    /// <summary>
    /// Moves a divider with the pointer across its axis, growing the frames on one side and
    /// shrinking those on the other, never below <see cref="AlbumEditor.MinFrameMm"/>. Returns how
    /// far the divider actually moved, so the view can draw it there.
    /// </summary>
    public static double DragDivider(
        Spread spread, FrameDividers.Divider divider, Dictionary<string, FrameRect> startRects, double dxMm, double dyMm)
    {
        double delta = FrameDividers.ClampDelta(divider, startRects, divider.Vertical ? dxMm : dyMm, AlbumEditor.MinFrameMm);
        foreach ((string id, FrameRect rect) in FrameDividers.Resize(divider, startRects, delta))
        {
            if (spread.Items.FirstOrDefault(b => b.Id == id) is { } box)
            {
                (box.XMm, box.YMm, box.WidthMm, box.HeightMm) = (rect.X, rect.Y, rect.Width, rect.Height);
            }
        }

        return delta;
    }

    /// <summary>
    /// Pans the photos inside their frames with the pointer: the photo moves in the pointer's
    /// direction, so a drag to the left shows what was on the right. A drag across the whole frame
    /// sweeps the offset over its whole range (-1 to 1); offsets stop at either end.
    /// </summary>
    public static void Pan(
        Spread spread, Dictionary<string, (double X, double Y)> startCrops, double dxMm, double dyMm,
        double frameWidthMm, double frameHeightMm)
    {
        if (frameWidthMm <= 0 || frameHeightMm <= 0) return;
        foreach ((string id, (double x, double y)) in startCrops)
        {
            if (spread.Items.FirstOrDefault(b => b.Id == id) is { } box)
            {
                box.Crop.OffsetX = Math.Clamp(x - 2 * dxMm / frameWidthMm, -1, 1);
                box.Crop.OffsetY = Math.Clamp(y - 2 * dyMm / frameHeightMm, -1, 1);
            }
        }
    }

    /// <summary>Zooms the photo inside its frame by <paramref name="factor"/>, between the plain
    /// fit (1) and <see cref="MaxCropZoom"/>. Returns whether the zoom changed.</summary>
    public static bool ZoomCrop(PhotoBox box, double factor)
    {
        double zoom = Math.Clamp(box.Crop.Zoom * factor, 1, MaxCropZoom);
        if (Math.Abs(zoom - box.Crop.Zoom) < 1e-9) return false;
        box.Crop.Zoom = zoom;
        return true;
    }

    /// <summary>Shifts frames together by an offset; the group stops at the spread's edges.
    /// Returns whether any frame moved.</summary>
    public static bool Nudge(List<PhotoBox> boxes, double dxMm, double dyMm, FrameSnapping.Surface surface)
    {
        if (boxes.Count == 0) return false;
        FrameRect bounds = FrameAlignment.Bounds(boxes.Select(FrameRect.Of));
        double shiftX = Stay(bounds.X, bounds.Width, dxMm, surface.WidthMm);
        double shiftY = Stay(bounds.Y, bounds.Height, dyMm, surface.HeightMm);
        if (Math.Abs(shiftX) < 1e-9 && Math.Abs(shiftY) < 1e-9) return false;
        foreach (PhotoBox box in boxes)
        {
            box.XMm += shiftX;
            box.YMm += shiftY;
        }

        return true;
    }

    // --------------------------------------------------------------- internals

    /// <summary>The shift a span may take and stay within 0..extent. A span already past an edge
    /// may still move inward, and is not pulled in.</summary>
    private static double Stay(double start, double size, double shift, double extent) =>
        Math.Clamp(shift, Math.Min(0, -start), Math.Max(0, extent - start - size));

    /// <summary>The edges after a handle is dragged: only the edges the handle names move.</summary>
    private static (double Left, double Top, double Right, double Bottom) Dragged(
        FrameRect start, string handle, double dxMm, double dyMm) =>
        (handle.Contains('L') ? start.X + dxMm : start.X,
         handle.Contains('T') ? start.Y + dyMm : start.Y,
         handle.Contains('R') ? start.Right + dxMm : start.Right,
         handle.Contains('B') ? start.Bottom + dyMm : start.Bottom);

    /// <summary>Rounds the dragged edges to the grid, except on an axis a guide already
    /// caught.</summary>
    private static (double, double, double, double) OnGrid(
        double left, double top, double right, double bottom, string handle, Feedback feedback)
    {
        static double Round(double v) => Math.Round(v / GridMm) * GridMm;
        if (feedback.GuideX is null)
        {
            if (handle.Contains('L')) left = Round(left);
            else if (handle.Contains('R')) right = Round(right);
        }

        if (feedback.GuideY is null)
        {
            if (handle.Contains('T')) top = Round(top);
            else if (handle.Contains('B')) bottom = Round(bottom);
        }

        return (left, top, right, bottom);
    }

    /// <summary>
    /// Holds the dragged edges to their limits: on the spread and at least the minimum size from
    /// the opposite edge. A shape-keeping corner scales the starting rectangle instead, the axis the
    /// pointer moved further leading, within the same limits.
    /// </summary>
    private static FrameRect Settle(FrameRect start, string handle, double left, double top, double right,
        double bottom, bool keepShape, double minWidthMm, double minHeightMm, FrameSnapping.Surface surface)
    {
        // A frame already smaller than the minimum keeps its size as the floor, so it does not
        // jump. The room runs up to the spread's edge; an edge already beyond it at the press is
        // not pulled back in.
        minWidthMm = Math.Min(minWidthMm, start.Width);
        minHeightMm = Math.Min(minHeightMm, start.Height);
        double roomLeft = Math.Min(0, start.X), roomTop = Math.Min(0, start.Y);
        double roomRight = Math.Max(surface.WidthMm, start.Right), roomBottom = Math.Max(surface.HeightMm, start.Bottom);
        if (keepShape && handle.Length == 2 && start.Width > 0 && start.Height > 0)
        {
            double scaleX = (right - left) / start.Width, scaleY = (bottom - top) / start.Height;
            double low = Math.Max(minWidthMm / start.Width, minHeightMm / start.Height);
            double roomX = handle.Contains('L') ? start.Right - roomLeft : roomRight - start.X;
            double roomY = handle.Contains('T') ? start.Bottom - roomTop : roomBottom - start.Y;
            double high = Math.Max(low, Math.Min(roomX / start.Width, roomY / start.Height));
            double scale = Math.Clamp(Math.Abs(scaleX - 1) >= Math.Abs(scaleY - 1) ? scaleX : scaleY, low, high);
            double w = start.Width * scale, h = start.Height * scale;
            // The corner opposite the handle stays where it was.
            double x = handle.Contains('L') ? start.Right - w : start.X;
            double y = handle.Contains('T') ? start.Bottom - h : start.Y;
            return new FrameRect(x, y, w, h);
        }

        if (handle.Contains('L')) left = Math.Clamp(left, roomLeft, right - minWidthMm);
        if (handle.Contains('R')) right = Math.Clamp(right, left + minWidthMm, roomRight);
        if (handle.Contains('T')) top = Math.Clamp(top, roomTop, bottom - minHeightMm);
        if (handle.Contains('B')) bottom = Math.Clamp(bottom, top + minHeightMm, roomBottom);
        return new FrameRect(left, top, right - left, bottom - top);
    }
}
