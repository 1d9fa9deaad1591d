/*
 * Drives FrameGestures and the frame commands of AlbumEditor on two 100 × 80 mm frames at y 20: a
 * at x 20 and b at x 200. Gestures take starting rectangles from Start, so each delta is measured
 * from where the gesture began, and they write the result straight into the PhotoBox. The editor
 * commands return whether anything moved, and NudgeFrames also goes through the undo history.
 */
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
using Xunit;

namespace TalbeLor.Tests.Editor;

/// <summary>Frames on a 600 × 300 mm spread with a 10 mm safe margin, as the spread view and the
/// arrow keys move them.</summary>
public class FrameGesturesTests
{
    /// <summary>
    /// Editor(0) builds no collages, so the constructor's spread is the only one. xUnit makes a new
    /// instance per test, so every test starts from these positions.
    /// </summary>
    private readonly AlbumEditor _editor = TestAlbum.Editor(0);
    private readonly Spread _spread = new() { Id = "spread_001", IsFreeform = true };
    private readonly PhotoBox _a = new() { Id = "a", XMm = 20, YMm = 20, WidthMm = 100, HeightMm = 80 };
    private readonly PhotoBox _b = new() { Id = "b", XMm = 200, YMm = 20, WidthMm = 100, HeightMm = 80 };

    public FrameGesturesTests()
    {
        _spread.Items.AddRange([_a, _b]);
        _editor.Project.Spreads.Add(_spread);
    }

    private FrameSnapping.Surface Surface => FrameGestures.SurfaceOf(_editor.Project.Album);

    private Dictionary<string, FrameRect> Start(params PhotoBox[] boxes) => boxes.ToDictionary(b => b.Id, FrameRect.Of);

    private static FrameRect Rect(PhotoBox box) => FrameRect.Of(box);

    [Fact]
    public void Move_SnapsToGuidesOrTheGridAndStopsAtTheSpreadEdge()
    {
        var (a, both) = (Start(_a), Start(_a, _b));
        // a's right edge lands at 197.5, within 3 mm of b's left edge at 200, and its top at 21 is
        // within 3 of 20. So a lands at (100, 20), with a guide at y 20.
        var snapped = FrameGestures.Move(_spread, a, "a", 77.5, 1, false, true, Surface, 3, 3);
        Assert.Equal((100, 20), (_a.XMm, _a.YMm));
        Assert.Equal(20, snapped.GuideY!.Value.PosMm);

        // With the two flags swapped there is no guide feedback, and 97.5 and 33 come out as 100
        // and 30.
        var free = FrameGestures.Move(_spread, a, "a", 77.5, 13, true, false, Surface, 3, 3);
        Assert.Same(FrameGestures.Feedback.None, free);
        Assert.Equal((100, 30), (_a.XMm, _a.YMm));

        // The group moves as one and stops when its outermost frame meets the edge.
        FrameGestures.Move(_spread, both, "a", 400, -50, false, false, Surface, 3, 3);
        // b's right edge would reach 700, so the x travel stops at 300, and y stops at 0.
        Assert.Equal((320, 500, 0), (_a.XMm, _b.XMm, _a.YMm));
    }

    [Fact]
    public void Resize_StopsAtTheMinimumAndTheEdgeAndCanKeepTheShape()
    {
        // The right edge at 198 snaps to b's left edge at 200, which gives a width of 180.
        var guide = FrameGestures.Resize(_spread, "a", Rect(_a), "R", 78, 0, false, true, false, Surface, 3, 3);
        Assert.Equal((180, 200), (_a.WidthMm, guide.GuideX!.Value.PosMm));

        FrameGestures.Resize(_spread, "a", new FrameRect(20, 20, 100, 80), "R", -200, 0, false, false, false, Surface, 3, 3);
        // Moving the right edge 200 mm left would invert the frame, so the width stops at
        // MinFrameMm.
        Assert.Equal(new FrameRect(20, 20, AlbumEditor.MinFrameMm, 80), Rect(_a));

        // The left edge would reach −30 and stops at 0 while the right edge holds at 120. The top
        // rises by 5.
        FrameGestures.Resize(_spread, "a", new FrameRect(20, 20, 100, 80), "LT", -50, -5, false, false, false, Surface, 3, 3);
        Assert.Equal(new FrameRect(0, 15, 120, 85), Rect(_a));

        // With the shape kept, doubling the width to 200 doubles the height to 160.
        FrameGestures.Resize(_spread, "a", new FrameRect(20, 20, 100, 80), "RB", 100, 0, false, false, true, Surface, 3, 3);
        Assert.Equal(new FrameRect(20, 20, 200, 160), Rect(_a));
    }

    [Fact]
    public void ResizeGroup_ScalesEveryFrameWithTheGroup()
    {
        var start = Start(_a, _b);
        // The group spans x 20 to 300, and dragging its right edge 280 mm doubles that span.
        // Offsets from x 20 and widths double, so b moves from 200 to 380.
        FrameGestures.ResizeGroup(_spread, start, FrameAlignment.Bounds(start.Values), "R", 280, 0, false, false, Surface);

        Assert.Equal(new FrameRect(20, 20, 200, 80), Rect(_a));
        Assert.Equal(new FrameRect(380, 20, 200, 80), Rect(_b));
    }

    [Fact]
    public void DragDivider_TradesSpaceAcrossTheSeamDownToTheMinimum()
    {
        // The 5 mm gap from 120 to 125 puts the seam at 122.5.
        _b.XMm = 125;
        var divider = FrameDividers.FindAt(_spread.Items, 122.5, 50, 3)!;
        var start = Start(_a, _b);

        // All 20 mm pass: a grows to 120, and b shrinks to 80 with its left edge at 145.
        Assert.Equal(20, FrameGestures.DragDivider(_spread, divider, start, 20, 99));
        Assert.Equal((120, 145, 80), (_a.WidthMm, _b.XMm, _b.WidthMm));
        // Only 90 of the 500 mm pass, which leaves b at 100 − 90 mm, the minimum width.
        Assert.Equal(90, FrameGestures.DragDivider(_spread, divider, start, 500, 0));
        Assert.Equal(AlbumEditor.MinFrameMm, _b.WidthMm);
    }

    [Fact]
    public void PanAndZoom_MoveTheCropWithinItsRange()
    {
        // Offsets move against the drag: 25 mm left raises OffsetX to 0.5, and 20 mm down lowers
        // OffsetY to −0.5.
        FrameGestures.Pan(_spread, new() { ["a"] = (0, 0) }, -25, 20, 100, 80);
        Assert.Equal((0.5, -0.5), (_a.Crop.OffsetX, _a.Crop.OffsetY));
        // From 0.5, a long drag stops at 1.
        FrameGestures.Pan(_spread, new() { ["a"] = (0.5, 0) }, -500, 0, 100, 80);
        Assert.Equal(1, _a.Crop.OffsetX);

        // Zooming below the starting scale is refused, and the largest request ends clamped at 4.
        Assert.False(FrameGestures.ZoomCrop(_a, 0.5));
        Assert.True(FrameGestures.ZoomCrop(_a, 2));
        Assert.True(FrameGestures.ZoomCrop(_a, 10));
        Assert.Equal(4, _a.Crop.Zoom);
    }

    [Fact]
    public void NudgeFrames_JoinsQuickNudgesIntoOneStepAndStopsAtTheEdge()
    {
        _b.Locked = true;
        // b is locked, so only a moves. The second nudge joins the first step, and from x 0 a
        // further nudge is refused.
        Assert.True(_editor.NudgeFrames(_spread, [_a, _b], -10, 0, newStep: true));
        Assert.True(_editor.NudgeFrames(_spread, [_a, _b], -10, 0, newStep: false));
        Assert.False(_editor.NudgeFrames(_spread, [_a], -1, 0, newStep: false));
        Assert.Equal((0, 200), (_a.XMm, _b.XMm));

        // One undo returns a to 20 and empties the history, so the joined nudges were a single
        // step.
        Assert.True(_editor.Undo());
        Assert.Equal(20, _editor.Project.Spreads[0].Items[0].XMm);
        Assert.False(_editor.History.CanUndo);
    }

    [Fact]
    public void AlignAndDistribute_LineFramesUpWithEachOtherOrTheirPage()
    {
        _b.YMm = 60;
        // Both tops move to the higher one, at 20.
        Assert.True(_editor.AlignFrames(_spread, [_a, _b], FrameAlignment.AlignMode.Top));
        Assert.Equal((20, 20), (_a.YMm, _b.YMm));
        // A lone frame centres on the page that holds its centre.
        _b.XMm = 350;
        // b's centre at 400 lies on the right page, x 300 to 600, whose centre at 450 puts the
        // frame at x 400.
        Assert.True(_editor.AlignFrames(_spread, [_b], FrameAlignment.AlignMode.HorizontalCentre));
        Assert.Equal(400, _b.XMm);

        var c = new PhotoBox { Id = "c", XMm = 540, YMm = 20, WidthMm = 50, HeightMm = 80 };
        _spread.Items.Add(c);
        // Two frames cannot be distributed. Three frames get equal gaps between them.
        Assert.False(_editor.DistributeFrames(_spread, [_a, c], true));
        Assert.True(_editor.DistributeFrames(_spread, [_a, _b, c], true));
        Assert.Equal(c.XMm - _b.Right(), _b.XMm - _a.Right(), 6);
    }

    [Fact]
    public void PasteAndFitToSafeArea_KeepFramesOnThePage()
    {
        // The copy of b would land at (600, −20), and it is pulled back to (500, 0) inside the
        // spread.
        var pasted = _editor.PasteFrames(_spread, [_b], 400, -40);
        Assert.Equal((500, 0), (pasted[0].XMm, pasted[0].YMm));

        Assert.True(_editor.FitToSafeArea(_spread));
        var bounds = FrameAlignment.Bounds(_spread.Items.Select(FrameRect.Of));
        Assert.True(bounds.X >= 10 && bounds.Y >= 10 && bounds.Right <= 590 && bounds.Bottom <= 290);
        // Everything is already within the 10 mm margin, so the second call changes nothing.
        Assert.False(_editor.FitToSafeArea(_spread));
    }
}

internal static class BoxEdges
{
    /// <summary>
    /// The right edge of a box, used by the distribution check.
    /// </summary>
    public static double Right(this PhotoBox box) => box.XMm + box.WidthMm;
}
