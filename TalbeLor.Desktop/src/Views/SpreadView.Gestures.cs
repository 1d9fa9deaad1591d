/*
 * Handles pointer movement, release, capture loss and wheel input for the spread editor, and draws
 * the advanced-mode overlays over a rendered spread. A pointer move first gives pan and hover a
 * chance, then waits for the pointer to travel past a threshold before dispatching on _gesture to
 * the matching FrameGestures call. Each call recomputes from _pressAt, _startRects and
 * _startCrops, so those fields must be filled before moves arrive. EndGesture reads the gesture
 * state, resets it through CancelGesture and then commits the undo step. Wheel zoom keeps its own
 * undo step in _wheelBefore, which a 600 ms timer closes once the wheel rests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

public sealed partial class SpreadView : Control
{
    /// <summary>
    /// Simple mode returns after its cursor and quick-framing work. Advanced mode tries, in order:
    /// pan, hover, the travel threshold, corner and overlay drags, pan-to-swap conversion, swap
    /// targeting and then the frame gestures.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // The hover badge follows the pointer only while no gesture runs, in both modes.
        if (_spread != null && _project != null && _gesture == GestureKind.None)
            HoverBadge(e.GetPosition(this));

        if (!_advanced)
        {
            UpdateEndCursor(e.GetPosition(this));
            // A frame drag is started only when MovedQuickFraming reports it did not handle the
            // move.
            if (!MovedQuickFraming(e)) StartFrameDragAsync(e);
            return;
        }

        if (_spread == null || _project == null) return;
        // A true result from MovedPan consumes the move before any hover or gesture handling.
        if (MovedPan(e)) return;

        var at = e.GetPosition(this);
        if (_gesture == GestureKind.None)
        {
            // While the space key is held, the hover cursor and highlights are left unchanged.
            if (!_spaceHeld) UpdateHover(at);
            return;
        }

        // A gesture only starts editing once the pointer has travelled a few pixels.
        if (!_travelled)
        {
            // The threshold is checked per axis, so the gesture stays idle until one axis alone
            // reaches TravelPx. A diagonal move of 3 px on each axis stays idle whenever TravelPx
            // is above 3.
            if (Math.Abs(at.X - _pressAt.X) < TravelPx && Math.Abs(at.Y - _pressAt.Y) < TravelPx) return;
            _travelled = true;
            // StartTravel runs once per gesture, because only CancelGesture clears _travelled
            // again.
            StartTravel();
        }

        // Offsets are measured from the press point, not from the previous move, so each move
        // recomputes from the start state and rounding never accumulates. At 4 px per mm, a 40 px
        // drag gives dx = 10 mm.
        double scale = PxPerMm;
        double dx = (at.X - _pressAt.X) / scale;
        double dy = (at.Y - _pressAt.Y) / scale;
        // Ctrl or Meta drags freely: it turns off snapping and lets a swap ignore an orientation
        // mismatch.
        bool free = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Corner and overlay drags are tried before the pan-to-swap check and the frame gestures,
        // and they end the move when they handle it.
        if (MovedCorner(at, e.KeyModifiers))
        {
            RequestRender();
            return;
        }
        if (MovedOverlay(dx, dy, shift))
        {
            RequestRender();
            return;
        }

        // A single-photo pan dragged out of its frame restores the crop and becomes a swap.
        if (_gesture == GestureKind.Pan && _startCrops.Count == 1
            && _anchorId is { } pannedId
            && _spread.Items.FirstOrDefault(b => b.Id == pannedId) is { } panned
            && !ScreenRect(panned).Contains(at))
        {
            // The saved offsets are written back, so the abandoned pan leaves the crop as it was
            // at the press. The switch to Swap then falls through into the swap block during this
            // same move.
            foreach (var (id, (offsetX, offsetY)) in _startCrops)
            {
                var box = _spread.Items.FirstOrDefault(b => b.Id == id);
                if (box == null) continue;
                box.Crop.OffsetX = offsetX;
                box.Crop.OffsetY = offsetY;
            }
            _gesture = GestureKind.Swap;
            _swapHover = null;
            Cursor = new Cursor(StandardCursorType.DragMove);
            RequestRender();
        }

        if (_gesture == GestureKind.Swap)
        {
            var anchor = _spread.Items.FirstOrDefault(b => b.Id == _anchorId);
            var target = FrameAt(at);
            // Hovering the dragged frame itself, or empty space, gives no swap target.
            if (anchor == null || target == anchor) target = null;
            // A target counts as blocked only when the drag is not free, the anchor shows a photo,
            // and that photo's pixel orientation differs from the target frame's millimetre
            // orientation.
            bool blocked = target != null && !free && anchor != null
                && PhotoOf(anchor) is { } photo
                && OrientationClassifier.IsMismatch(photo.WidthPx, photo.HeightPx, target.WidthMm, target.HeightMm);
            // Redraws happen only when the target, the blocked state or the free state changes,
            // not on every move.
            if (target != _swapHover || blocked != _swapBlocked || free != _swapForce)
            {
                _swapHover = target;
                _swapBlocked = blocked;
                _swapForce = free;
                InvalidateVisual();
            }
            return;
        }

        var surface = FrameGestures.SurfaceOf(_project.Album);
        // The snap distance is fixed in screen pixels and converted to millimetres. A SnapPx of 8
        // at 4 px per mm gives a tolerance of 2 mm.
        double tolerance = SnapPx / scale;
        switch (_gesture)
        {
            case GestureKind.Move:
                // Because ^ binds tighter than &&, Shift inverts the grid setting for a move, and
                // a free drag turns off both grid and guide snapping.
                _feedback = FrameGestures.Move(_spread, _startRects, _anchorId, dx, dy,
                    !free && SnapToGrid ^ shift, !free, surface, tolerance, tolerance);
                break;
            case GestureKind.Resize:
                // A resize needs the anchor's start rectangle. Without one, the move changes
                // nothing.
                if (_anchorId != null && _startRects.TryGetValue(_anchorId, out var start))
                    _feedback = FrameGestures.Resize(_spread, _anchorId, start, _handle, dx, dy,
                        !free && SnapToGrid, !free, shift, surface, tolerance, tolerance);
                break;
            case GestureKind.GroupResize:
                // A group resize returns no snap feedback, so _feedback keeps its current value.
                FrameGestures.ResizeGroup(_spread, _startRects, _groupStart, _handle, dx, dy,
                    !free && SnapToGrid, shift, surface);
                break;
            case GestureKind.Divider:
                if (_divider != null)
                    _dividerDelta = FrameGestures.DragDivider(_spread, _divider, _startRects, dx, dy);
                break;
            case GestureKind.Pan:
                var (frameW, frameH) = _panFrameMm;
                FrameGestures.Pan(_spread, _startCrops, dx, dy, frameW, frameH);
                break;
        }
        RequestRender();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A pending drag frame is dropped on every release, even when no gesture is running.
        _pendingDragFrame = null;
        // A release that ends a pan is consumed before any gesture is closed.
        if (ReleasedPan(e)) return;
        if (_gesture != GestureKind.None)
        {
            e.Pointer.Capture(null);
            EndGesture();
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture can be lost without a release, for example when another element takes the
        // pointer. The gesture is still closed and committed here.
        EndGesture();
    }

    /// <summary>
    /// Closes the gesture the press opened: the whole drag becomes one undo step, a swap drag hands
    /// its two frames to the host, and a moved group keeps its sliding picture until a render
    /// started after the commit replaces it. Ending when no gesture runs does nothing, so the
    /// release and the capture loss that follows it end a gesture only once.
    /// </summary>
    private void EndGesture()
    {
        if (_gesture == GestureKind.None) return;
        // Everything the commit needs is copied first, because CancelGesture clears these fields.
        var kind = _gesture;
        var travelled = _travelled;
        var before = _before;
        var anchor = _spread?.Items.FirstOrDefault(b => b.Id == _anchorId);
        var target = _swapHover;
        // A swap is requested only for an unblocked drop onto a frame other than the anchor.
        bool swap = kind == GestureKind.Swap && anchor != null && target != null && !_swapBlocked;
        bool force = _swapForce;
        CancelGesture();
        // The move's pictures stay on screen until the commit's own render lands.
        if (kind == GestureKind.Move && (_slidePicture != null || _slidePending))
        {
            _slideHeld = true;
            _slideUntilSerial = _renderSerial;
        }
        else ClearSlide();
        // FramesEdited is raised only when the editor reports that the gesture step changed
        // something.
        if (before != null && Editor != null && Editor.EndGesture(before)) FramesEdited?.Invoke();
        // The swap is the host's own edit, recorded after the drag's step is closed.
        if (swap) SwapRequested?.Invoke(anchor!, target!, force);
        // A press that never travelled has edited nothing, so it needs no re-render.
        if (travelled) RequestRender();
    }

    /// <summary>
    /// Resets the gesture state without committing anything. _anchorId, _handle, _pressAt and
    /// _swapForce are left as they are and are next set by the following press or move.
    /// </summary>
    private void CancelGesture()
    {
        _gesture = GestureKind.None;
        _travelled = false;
        _before = null;
        _divider = null;
        _dividerDelta = 0;
        _feedback = FrameGestures.Feedback.None;
        _startRects = new Dictionary<string, FrameRect>();
        _startCrops = new Dictionary<string, (double, double)>();
        _swapHover = null;
        _swapBlocked = false;
        _cornerChip = "";
        InvalidateVisual();
    }

    /// <summary>Picks the cursor for what lies under the pointer and tracks the hovered divider and radius dot.</summary>
    private void UpdateHover(Point p)
    {
        string? handle = HandleAt(p);
        string? elementHandle = handle == null ? ElementHandleAt(p) : null;
        bool onHandle = handle != null || elementHandle != null;
        string? dot = onHandle ? null : DotAt(p);
        FrameDividers.Divider? divider = onHandle || dot != null ? null : DividerAt(p);
        string? rotate = onHandle || dot != null || divider != null ? null : RotateZoneAt(p);
        // A repaint is requested only when the hovered divider or dot changes, because both are
        // drawn as highlights.
        if (!Equals(divider, _hoverDivider) || dot != _hoverDot)
        {
            _hoverDivider = divider;
            _hoverDot = dot;
            InvalidateVisual();
        }

        object? layer = onHandle || dot != null || rotate != null ? null : LayerAt(p);
        // Where a divider lies over a photo frame, the divider wins, so the resize cursor shows.
        if (layer is PhotoBox && divider != null) layer = null;

        Cursor cursor;
        if (handle != null)
            cursor = EditCursors.Resize(EditCursors.HandleDegrees(handle) + (_selection.Count == 1 ? _selection[0].FrameRotationDeg : 0));
        else if (elementHandle != null)
            cursor = EditCursors.Resize(EditCursors.HandleDegrees(elementHandle) + (_element?.RotationDeg ?? 0));
        else if (dot != null)
            cursor = EditCursors.Radius;
        else if (rotate != null && CornerTool() is { } corner)
            cursor = EditCursors.Rotate(EditCursors.HandleDegrees(rotate) + corner.Deg);
        else if (layer is TextItem text)
            cursor = text == _text ? EditCursors.Move : EditCursors.Select;
        else if (layer is ElementItem element)
            cursor = element == _element ? EditCursors.Move : EditCursors.Select;
        else if (divider != null)
            cursor = new Cursor(divider.Vertical ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth);
        else if (layer is PhotoBox framed && framed == _reframe)
            cursor = new Cursor(StandardCursorType.Hand);
        else if (layer is PhotoBox box)
            cursor = _selection.Contains(box) ? EditCursors.Move : EditCursors.Select;
        else
            cursor = Cursor.Default;
        Cursor = cursor;
    }

    /// <summary>
    /// The wheel goes first to the strip in simple mode (when no quick-zoom frame is under the
    /// pointer), then to view zoom and overlays in advanced mode, and otherwise to crop zoom.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        var quick = QuickZoomFrame(e.GetPosition(this));
        if (!_advanced && quick == null && WheelStrip(e)) return;
        if (_advanced && _project != null && WheelView(e)) return;
        if (_advanced && Editor != null && _spread != null && WheelOverlay(e)) return;

        PhotoBox? box = null;
        if (Editor != null && _spread != null)
            box = _advanced ? FrameAt(e.GetPosition(this)) : quick;
        if (box == null || !HasPhoto(box))
        {
            // Frames without a photo leave the event unhandled, so it passes to the base control.
            base.OnPointerWheelChanged(e);
            return;
        }

        e.Handled = true;
        // One undo step per wheel gesture; the timer closes it once the wheel rests.
        if (_wheelBefore == null)
        {
            // Only the first notch of a wheel burst opens an undo step, and GestureStarting fires
            // before it opens.
            GestureStarting?.Invoke();
            _wheelBefore = Editor!.BeginGesture();
        }
        AnchorCropWhereItShows(box);
        // While reframing, the finer notch factor gives smaller zoom steps.
        double notch = box == _reframe ? WheelNotchFine : WheelNotch;
        // The zoom factor is notch raised to the wheel delta. A notch of 1.1 with Delta.Y = 2
        // gives 1.21, and a negative delta gives the reciprocal, which zooms out.
        if (FrameGestures.ZoomCrop(box, Math.Pow(notch, e.Delta.Y))) RequestRender();
        RestartWheelTimer();
    }

    private void RestartWheelTimer()
    {
        // The timer is created once and restarted on every notch, so EndWheel fires 600 ms after
        // the last notch.
        _wheelTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) => EndWheel());
        _wheelTimer.Stop();
        _wheelTimer.Start();
    }

    /// <summary>
    /// This is true in advanced mode during a travelled gesture other than a swap, or while a wheel
    /// step is open.
    /// </summary>
    private bool DraftRenders =>
        _advanced && ((_gesture is not (GestureKind.None or GestureKind.Swap) && _travelled) || _wheelBefore != null);

    private void EndWheel()
    {
        _wheelTimer?.Stop();
        var before = _wheelBefore;
        // Without an open wheel step or an editor there is nothing to close. Either way the timer
        // has already stopped.
        if (before == null || Editor == null) return;
        _wheelBefore = null;
        if (Editor.EndGesture(before)) FramesEdited?.Invoke();
        // When _frameCoarse is set, one further render is requested after the wheel step closes.
        if (_frameCoarse) RequestRender();
    }

    private void AnchorCropWhereItShows(PhotoBox box)
    {
        if (_project != null) AnchorCrop(_project, box);
    }

    /// <summary>
    /// An untouched crop (no offset, no zoom) is first moved onto the photo's focus point,
    /// so zooming starts from the spot the frame is meant to show.
    /// </summary>
    public static void AnchorCrop(AlbumProject project, PhotoBox box)
    {
        // The method leaves the crop unchanged when the photo or its focus point is missing, when
        // the photo has no positive size, or when the crop has already been moved or zoomed.
        var photo = project.Photos.FirstOrDefault(p => p.Id == box.PhotoId);
        if (photo?.FocusX is not double focusX || photo.FocusY is not double focusY) return;
        if (photo.WidthPx <= 0 || photo.HeightPx <= 0) return;
        if (Math.Abs(box.Crop.OffsetX) >= 1e-6 || Math.Abs(box.Crop.OffsetY) >= 1e-6 || Math.Abs(box.Crop.Zoom - 1) >= 1e-6) return;

        // A frame with zero or negative size is passed on as 1 mm on that side.
        var (offsetX, offsetY) = ImageFitService.ComputeOffsetForFocus(photo.WidthPx, photo.HeightPx,
            box.WidthMm > 0 ? box.WidthMm : 1, box.HeightMm > 0 ? box.HeightMm : 1, focusX, focusY, 1);
        box.Crop.OffsetX = offsetX;
        box.Crop.OffsetY = offsetY;
    }

    private void RenderAdvanced(DrawingContext context, Rect display)
    {
        var album = _project!.Album;
        // The scale is in pixels per millimetre, taken from the display width over the full spread
        // width.
        double scale = display.Width / album.SpreadWidthMm;
        RenderBleedBand(context, display, scale);

        using (context.PushClip(display))
        {
            if (SnapToGrid)
            {
                var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(48, 77, 163, 255)), 1);
                // Grid lines run every 10 mm and start at 10, so the spread edges get none. A 300
                // mm wide spread gets 29 vertical lines.
                for (double x = 10; x < album.SpreadWidthMm; x += 10)
                    context.DrawLine(gridPen, new Point(display.X + x * scale, display.Top), new Point(display.X + x * scale, display.Bottom));
                for (double y = 10; y < album.PageHeightMm; y += 10)
                    context.DrawLine(gridPen, new Point(display.Left, display.Y + y * scale), new Point(display.Right, display.Y + y * scale));
            }
            if (_showGuides)
            {
                double safe = album.SafeMarginMm * scale;
                // The guides treat the spread as two equal pages, with a safe-margin box inset on
                // each page.
                double pageWidth = display.Width / 2;
                var safePen = new Pen(new SolidColorBrush(Color.FromArgb(180, 34, 211, 238)), 1, new DashStyle(new double[] { 5, 4 }, 0));
                context.DrawRectangle(null, safePen, new Rect(display.X + safe, display.Y + safe, pageWidth - 2 * safe, display.Height - 2 * safe));
                context.DrawRectangle(null, safePen, new Rect(display.X + pageWidth + safe, display.Y + safe, pageWidth - 2 * safe, display.Height - 2 * safe));
                context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(144, 128, 128, 128)), 1, new DashStyle(new double[] { 2, 3 }, 0)),
                    new Point(display.X + pageWidth, display.Top), new Point(display.X + pageWidth, display.Bottom));
            }
        }

        // Every visible locked frame gets a padlock chip at its top-left corner.
        foreach (var locked in _spread!.Items.Where(b => b.Locked && !b.IsHidden))
        {
            var lockedRect = ScreenRect(locked);
            DrawChip(context, "🔒", new Point(lockedRect.X + 6, lockedRect.Y + 6), Brushes.White, 11, false);
        }

        // Swap target: green, or red when the orientations differ.
        if (_gesture == GestureKind.Swap && _swapHover is { } hover)
        {
            var hoverRect = ScreenRect(hover);
            var tint = _swapBlocked ? Color.FromArgb(128, 229, 57, 53) : Color.FromArgb(128, 46, 184, 92);
            context.DrawRectangle(new SolidColorBrush(tint), new Pen(new SolidColorBrush(Color.FromArgb(255, tint.R, tint.G, tint.B)), 3), hoverRect);
            // The swap label is drawn only when the target is wider than 120 px and taller than
            // BadgeBesidePx.
            if (hoverRect.Width > 120 && hoverRect.Height > BadgeBesidePx)
                DrawChip(context, _swapBlocked ? Strings.OrientationDiffersHoldCtrlToSwapAnyway : Strings.SwapPhotos,
                    new Point(hoverRect.X + 8, hoverRect.Bottom - 30), Brushes.White, 12, false);
        }

        var selectionPen = new Pen(Gold, 2);
        double pxPerPt = PxPerPt;
        foreach (var selected in _selection)
        {
            var selectedRect = ScreenRect(selected);
            using (Turned(context, selected, selectedRect))
            {
                // Corner radii apply only to rectangle masks and are converted from points to
                // pixels. Other masks get a square outline.
                var radius = FrameStyle.NormalizeMaskShape(selected.MaskShape) == "rectangle"
                    ? new CornerRadius(selected.CornerRadiusTLPt * pxPerPt, selected.CornerRadiusTRPt * pxPerPt,
                        selected.CornerRadiusBRPt * pxPerPt, selected.CornerRadiusBLPt * pxPerPt)
                    : default;
                context.DrawRectangle(null, selectionPen, new RoundedRect(selectedRect, radius));
            }
        }

        // The reframe outline is drawn only while its frame is still on the spread. Its hint sits
        // above the frame, or below it when the frame is within 30 px of the display top.
        if (_reframe is { } reframe && _spread.Items.Contains(reframe))
        {
            var reframeRect = ScreenRect(reframe);
            using (Turned(context, reframe, reframeRect))
            {
                context.DrawRectangle(null, new Pen(ReframeCyan, 2.5, new DashStyle(new double[] { 6, 4 }, 0)), reframeRect.Inflate(2));
            }
            string hint = Strings.ReframingDragThePhotoWheelToZoomEscOrDouble;
            DrawChip(context, hint, new Point(reframeRect.X, reframeRect.Y > display.Y + 30 ? reframeRect.Y - 28 : reframeRect.Bottom + 6), ReframeCyan, 12, false);
        }
        else if (_selection.Count == 1 && !_selection[0].Locked)
        {
            var single = _selection[0];
            var singleRect = ScreenRect(single);
            foreach (var name in Handles)
                DrawHandle(context, Turn(single, singleRect, HandlePoint(singleRect, name)));
        }
        else if (_selection.Count > 1)
        {
            var group = GroupScreenRect();
            context.DrawRectangle(null, new Pen(Gold, 1, new DashStyle(new double[] { 4, 3 }, 0)), group.Inflate(3));
            if (_selection.All(b => !b.Locked))
            {
                foreach (var name in Handles)
                    DrawHandle(context, HandlePoint(group.Inflate(3), name));
            }
        }

        if (_feedback.GuideX is { } guideX)
        {
            // Snap guides are stored in spread millimetres and mapped through the same scale and
            // origin.
            double x = display.X + guideX.PosMm * scale;
            context.DrawLine(new Pen(guideX.IsCentre ? CentreGuide : FrameGuide, 1), new Point(x, display.Top), new Point(x, display.Bottom));
        }
        if (_feedback.GuideY is { } guideY)
        {
            double y = display.Y + guideY.PosMm * scale;
            context.DrawLine(new Pen(guideY.IsCentre ? CentreGuide : FrameGuide, 1), new Point(display.Left, y), new Point(display.Right, y));
        }
        foreach (var marker in _feedback.Markers)
            DrawGapMeasure(context, display, scale, marker);

        RenderOverlaySelection(context);

        if (_highlightPage is "left" or "right")
        {
            double half = display.Width / 2;
            var page = new Rect(_highlightPage == "left" ? display.X : display.X + half, display.Y, half, display.Height);
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(34, 242, 194, 62)),
                new Pen(Gold, 2, new DashStyle(new double[] { 6, 4 }, 0)), page.Deflate(1));
        }

        RenderRulers(context, display, scale);

        // During a divider drag, the dragged divider is drawn shifted by the live delta. Otherwise
        // the hovered divider, if any, is drawn in place.
        var divider = _gesture == GestureKind.Divider ? _divider : _hoverDivider;
        if (divider == null) return;
        double centre = divider.CentreMm + (_gesture == GestureKind.Divider ? _dividerDelta : 0);
        var dividerPen = new Pen(Gold, 3);
        if (divider.Vertical)
            context.DrawLine(dividerPen, new Point(display.X + centre * scale, display.Y + divider.SpanStartMm * scale),
                new Point(display.X + centre * scale, display.Y + divider.SpanEndMm * scale));
        else
            context.DrawLine(dividerPen, new Point(display.X + divider.SpanStartMm * scale, display.Y + centre * scale),
                new Point(display.X + divider.SpanEndMm * scale, display.Y + centre * scale));
    }

    /// <summary>Rotates the drawing about the frame's centre when the frame is turned.</summary>
    private static IDisposable Turned(DrawingContext context, PhotoBox box, Rect rect)
    {
        // An unturned frame gets a no-op disposable, so callers can always wrap their drawing in a
        // using block.
        if (Math.Abs(box.FrameRotationDeg) < 0.01) return new NoTransform();
        var centre = rect.Center;
        // The matrices apply left to right: the centre moves to the origin, the drawing rotates by
        // the frame angle, and then it moves back.
        return context.PushTransform(Matrix.CreateTranslation(-centre.X, -centre.Y)
            * Matrix.CreateRotation(box.FrameRotationDeg * Math.PI / 180)
            * Matrix.CreateTranslation(centre.X, centre.Y));
    }

    private static void DrawHandle(DrawingContext context, Point at)
    {
        // Each handle is a HandlePx square centred on the given point, with slightly rounded
        // corners.
        var rect = new Rect(at.X - HandlePx / 2, at.Y - HandlePx / 2, HandlePx, HandlePx);
        context.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(26, 29, 36)), 1.2), rect, 1.5, 1.5);
    }
}
