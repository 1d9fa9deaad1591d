using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalbeLor.Desktop.Services;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;

namespace TalbeLor.Desktop.Views;

public sealed partial class SpreadView : Control
{
    /// <summary>
    /// Where to put a page, snapped to the screen pixel it will be painted on.
    /// When the bitmap covers the target in whole pixels, the result is
    /// byte-for-byte the 1:1 resampling of the source, so flipping between a
    /// cached render and the full one moves nothing. Anything else is left
    /// alone.
    /// </summary>
    private Rect OnPixels(Rect rect, Bitmap bitmap)
    {
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Up to 1.5 device pixels of slack on each axis, so a bitmap rendered for this size still
        // counts as covering the target after rounding.
        bool covers = Math.Abs(bitmap.PixelSize.Width - rect.Width * scale) <= 1.5
            && Math.Abs(bitmap.PixelSize.Height - rect.Height * scale) <= 1.5;
        if (!covers) return rect;
        // The control's offset in the window is needed because pixel snapping happens in window
        // space, not in local space.
        Point origin = this.TranslatePoint(default, TopLevel.GetTopLevel(this)) ?? default;
        // Each edge is rounded to a whole device pixel in window coordinates and then taken back
        // to local ones. For example, at scale 1.5 with origin.X 10 and rect.X 3.2, 13.2 × 1.5 =
        // 19.8 rounds to 20, and 20 / 1.5 − 10 gives a left of about 3.333.
        double left = Math.Round((origin.X + rect.X) * scale) / scale - origin.X;
        double top = Math.Round((origin.Y + rect.Y) * scale) / scale - origin.Y;
        // The size comes from the bitmap's own pixels rather than from rect, so each source pixel
        // lands on exactly one screen pixel.
        return new Rect(left, top, bitmap.PixelSize.Width / scale, bitmap.PixelSize.Height / scale);
    }

    private void ClearDropHover()
    {
        // Nothing to clear means no repaint is requested.
        if (_dropFrame == null && _dropShape == null && !_dropOnPill && _dropNeighbour == 0 && _dropBeside == 0) return;
        _dropFrame = null;
        _dropShape = null;
        _dropOnPill = false;
        _dropNeighbour = 0;
        _dropBeside = 0;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The view takes focus on every press, so keys go here even when the press does nothing
        // else.
        Focus();

        if (_spread == null)
        {
            return;
        }

        // The count badge is a separate mark, so a click on it is not a
        // change of page.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            && DotAt(e.GetPosition(this)) == null
            && PressedBadge(e.GetPosition(this)))
        {
            e.Handled = true;
            return;
        }

        if (_advanced)
        {
            AdvancedPressed(e);
            return;
        }

        // Anywhere on the page, not only on a frame: an empty collage has no
        // frame to reach for, and a right-click is the natural way to start one.
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed && Display().Contains(e.GetPosition(this)))
        {
            e.Handled = true;
            CollageMenuRequested?.Invoke();
            return;
        }

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (PressedEnd(e.GetPosition(this)))
        {
            return;
        }

        // A visible neighbour is checked before the page bounds, since it lies outside them.
        int side = NeighbourAt(e.GetPosition(this));
        if (side != 0)
        {
            // A glimpse is a way to leave the page, and that is all a click on
            // one means.
            GoToNeighbour(side);
            return;
        }

        if (!Display().Contains(e.GetPosition(this)))
        {
            Select(null);
            return;
        }

        PhotoBox frame = FrameAt(e.GetPosition(this));
        Select(frame);

        // A double click also passes through Select, so the advanced editor opens with the frame
        // already chosen.
        if (e.ClickCount == 2)
        {
            AdvancedRequested?.Invoke(frame);
            return;
        }

        // An empty frame has no photo to pan or move, so the press ends with selecting it.
        if (frame == null || !HasPhoto(frame))
        {
            return;
        }

        // One press does two things at once. Dragged out of the frame it is a
        // move; left inside it, it is framing.
        BeginQuickFraming(frame, e);
    }

    private async System.Threading.Tasks.Task StartFrameDragAsync(PointerEventArgs e)
    {
        if (_pendingDragFrame is not { } frame
            || _pendingDragPress is not { } press
            || _spread == null
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        Point start = press.GetPosition(this);
        Point now = e.GetPosition(this);
        // Under 5 pixels on both axes is still a click, not a drag.
        if (Math.Abs(now.X - start.X) < 5 && Math.Abs(now.Y - start.Y) < 5)
        {
            return;
        }

        // Clearing the pending frame before the await means further moves during the drag cannot
        // start a second one.
        _pendingDragFrame = null;
        _dragFrom = frame;
        try
        {
            await DragDrop.DoDragDropAsync(press, DragFormats.ForPlacedPhoto(frame.Id, _spread.Id), DragDropEffects.Move);
        }
        catch (Exception fault)
        {
            // A move that throws is logged like every other drag start here.
            Log.Crash("collage drag", fault);
        }
        finally
        {
            // This runs whether the drag completed, was cancelled or threw, so no drop highlight
            // or drag source outlives it.
            _dragFrom = null;
            ClearDropHover();
        }
    }

    /// <summary>
    /// The pages either side as small slices, shown only where an editor
    /// turns peeking on.
    /// </summary>
    public bool PeekNeighbours
    {
        get => _peekNeighbours;
        set
        {
            if (_peekNeighbours == value) return;
            _peekNeighbours = value;
            RequestRender();
            DisplayChanged?.Invoke(Display());
        }
    }

    public event Action<int>? NeighbourChosen;

    /// <summary>
    /// A photo set dragged from the library onto a page that is not this one.
    /// The view cannot put them there itself - the page is not its spread
    /// until the slide brings it forward - so it names the page and leaves the
    /// rest to the host.
    /// </summary>
    public event Action<int, IReadOnlyList<string>>? PhotosDroppedOnNeighbour;

    public void SetNeighbours(Bitmap? previous, Bitmap? next)
    {
        // A neighbour that was not there before arrives with a quick pop-in
        // in place.
        FadeInIfNew(0, -1, _previousPreview, previous);
        FadeInIfNew(1, 1, _nextPreview, next);
        _previousPreview = previous;
        _nextPreview = next;

        // The page the view stopped painting ends at the moment the gap is
        // filled by the picture that replaced it.
        if (_departed is { } departed &&
            ((_departedSide < 0 ? previous : next) is not null))
        {
            _departed = null;
        }

        // Only one wheel step is followed at a time: a turn that arrives while
        // the page is still sliding, or while the pictures for it have not come
        // back yet, waits and goes when this one lands.
        if (_pendingSide != 0 && _slideClock == null && HasNeighbour(_pendingSide))
        {
            // The step is taken from _pendingSide before posting, so a second SetNeighbours call
            // cannot post it twice.
            int deferred = _pendingSide;
            _pendingSide = 0;
            // Posted rather than run here, so the neighbour fields set above are complete before
            // the slide begins.
            Dispatcher.UIThread.Post(() =>
            {
                // A slide that started meanwhile keeps the step waiting.
                if (_slideClock == null)
                {
                    GoToNeighbour(deferred);
                }
                else
                {
                    _pendingSide = deferred;
                }
            });
        }

        InvalidateVisual();
    }

    // Whether the strip and the sliver are in play at all, and whether such a
    // page exists to be shown or to be answered for.

    private bool ShowsNeighbours => _peekNeighbours && !_advanced && _spread != null;

    private bool HasNeighbour(int side) =>
        side >= 0 ? _nextPreview != null : _previousPreview != null;

    private bool NeighbourExists(int side) => side >= 0 ? !_isLast : !_isFirst;

    /// <summary>
    /// The finished picture of this page as it is being shown, or, while that
    /// picture is stale and not rendered again yet, the picture standing in
    /// for it.
    /// </summary>
    private Bitmap? PageOnScreen => _frameStale && _frame == null && _standIn != null ? _standIn : _frame;

    /// <summary>Step to the page on that side: it slides in over the one
    /// being left.</summary>
    private void GoToNeighbour(int side)
    {
        if (!HasNeighbour(side)) return;

        Bitmap picture = side > 0 ? _nextPreview! : _previousPreview!;

        // The page moving off on the far side, or the one departed earlier
        // when there is none.
        _outgoing = side > 0 ? _previousPreview : _nextPreview;
        // Taking _departed only when it was left on the opposite side from the step keeps a page
        // from sliding out on the side the new one comes in from.
        if (_outgoing == null && _departedSide == -side) _outgoing = _departed;
        // Nonzero only when stepping off the first page forwards (−1) or off the last page
        // backwards (1). It is cleared again when the slide lands.
        _endsLeaving = side > 0 && _isFirst ? -1 : side < 0 && _isLast ? 1 : 0;

        // The page being left: whatever is on screen now becomes the other
        // half while the page slides in over it.
        _departed = PageOnScreen;
        _departedSide = -side;

        // When the step was taken, so a wheel run close behind it is not taken
        // as another.
        _stepAt = DateTime.UtcNow;

        // The page being left keeps no picture and no fade of its own.
        _frame = null;
        _fadeFrom = null;
        _pageFade = null;

        // No reflow carries over to the page that arrives.
        _reflowClock = null;

        NeighbourChosen?.Invoke(side);

        // The neighbour's picture stands in for this page until the full one
        // arrives.
        _standIn = picture;
        SlideFrom(side);
    }

    /// <summary>
    /// A wheel notch or a trackpad's two-finger swipe, a page step at a time.
    /// The run builds up and resets after a pause; a step close behind the
    /// last one is dropped, and one that cannot be shown yet waits.
    /// </summary>
    private bool WheelStrip(PointerWheelEventArgs e)
    {
        if (!ShowsNeighbours || e.KeyModifiers != KeyModifiers.None)
        {
            return false;
        }

        DateTime now = DateTime.UtcNow;
        // The first event of a session sees a default _wheelAt, so the gap is huge and the run
        // starts from zero.
        double gap = (now - _wheelAt).TotalMilliseconds;
        // A pause longer than 400 ms starts a new run, so leftover trackpad movement never adds
        // onto a later gesture.
        if (gap > 400)
        {
            _wheelRun = 0;
        }

        _wheelAt = now;
        // Only the dominant axis counts, so a sideways swipe and a vertical notch both turn pages.
        _wheelRun += System.Math.Abs(e.Delta.X) > System.Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
        e.Handled = true;

        // Small trackpad deltas add up until they reach 0.9. For example, three deltas of 0.3 give
        // a step on the third, while a single mouse notch of 1 steps at once.
        if (System.Math.Abs(_wheelRun) < 0.9)
        {
            return true;
        }

        // A negative run, which is scrolling down or swiping left, goes to the next page.
        int side = _wheelRun < 0 ? 1 : -1;
        _wheelRun = 0;

        // A step arriving within the same turn and less than 680 ms after the last step is inertia
        // from that step, so it is dropped rather than queued.
        if (gap < SameTurnMs && (now - _stepAt).TotalMilliseconds < 680)
        {
            return true;
        }

        // A step is queued only while sliding, or when the page exists but its picture has not
        // arrived yet. With no page on that side, GoToNeighbour simply returns.
        if (_slideClock != null || (!HasNeighbour(side) && NeighbourExists(side)))
        {
            _pendingSide = side;
            return true;
        }

        GoToNeighbour(side);
        return true;
    }

    /// <summary>Start the slide one page in from <paramref name="side"/>: the whole
    /// area glides over <see cref="SlideMs"/>, with that page already on screen
    /// and this one riding in with it, in one motion.</summary>
    private void SlideFrom(int side)
    {
        if (!ShowsNeighbours) return;
        Rect area = Display();
        // The 28 is the gap also used in NeighbourRect and NeighbourRoom. For an area 800 wide,
        // the slide starts 828 away.
        _slideFrom = side * (area.Width + NeighbourGap);
        _slide = _slideFrom;
        _slideClock = Stopwatch.StartNew();
        EnsureTicking();
        InvalidateVisual();
    }

    /// <summary>Start the clock that drives slides, fades and reflows, unless
    /// it is already running; every start goes through here.</summary>
    private void EnsureTicking()
    {
        _ticker ??= new DispatcherTimer(System.TimeSpan.FromMilliseconds(16), DispatcherPriority.Render,
            (_, _) => Tick());
        _ticker.Start();
    }

    private void Tick()
    {
        Stopwatch? clock = _slideClock;
        if (clock != null)
        {
            double elapsed = clock.Elapsed.TotalMilliseconds;
            double t = System.Math.Min(1, elapsed / SlideMs);
            // One ease in and out, applied once over the whole move.
            double eased = t < 0.5 ? 4 * t * t * t : 1 - System.Math.Pow(-2 * t + 2, 3) / 2;
            _slide = _slideFrom * (1 - eased);
            if (t >= 1)
            {
                _slide = 0;
                _outgoing = null;
                _endsLeaving = 0;
            }

            // The clock stays set until 680 ms, even after the slide lands at SlideMs. That keeps
            // queued steps and new wheel steps waiting for the same interval the wheel uses to
            // drop repeats.
            if (elapsed >= 680)
            {
                _slideClock = null;
                if (_pendingSide != 0 && HasNeighbour(_pendingSide))
                {
                    int next = _pendingSide;
                    _pendingSide = 0;
                    GoToNeighbour(next);
                }
                else if (_pendingSide != 0 && !NeighbourExists(_pendingSide))
                {
                    _pendingSide = 0;
                }
            }
        }

        // A reflow that has run its course between ticks ends here.
        EndReflowIfDone();

        InvalidateVisual();

        // The timer stops only when no slide, fade or reflow remains; EnsureTicking restarts it.
        if (_slideClock == null && !Fading && !Reflowing)
        {
            _ticker?.Stop();
        }
    }

    /// <summary>A slide is in progress right now.</summary>
    private bool Sliding => _slideClock != null && System.Math.Abs(_slide) > 0.5;

    /// <summary>How far the slide has got, 0 at the start and 1 when it lands:
    /// the current distance measured against where it began, so nothing has to
    /// be stored just for this.</summary>
    private double SlideProgress => Sliding && System.Math.Abs(_slideFrom) > 0.5
        ? 1 - System.Math.Abs(_slide / _slideFrom)
        : 1;

    /// <summary>The page's own strength while neighbours are shown: it rises
    /// from the neighbours' strength as the slide lands.</summary>
    private double PageOpacity => ShowsNeighbours ? NeighbourOpacity + (1 - NeighbourOpacity) * SlideProgress : 1;

    /// <summary>How much of the area to the side of the page is held back for
    /// the neighbours. The side is held whether or not a neighbour is present,
    /// so the page does not move when one arrives.</summary>
    private double NeighbourRoom(double areaWidth) =>
        ShowsNeighbours
            ? System.Math.Clamp(areaWidth * 0.08, 56, 160) + NeighbourGap
            : 0;

    /// <summary>Where the adjacent page sits, just beyond the area's edge.</summary>
    private Rect NeighbourRect(int side)
    {
        Rect area = Display();
        return side < 0
            ? new Rect(area.X - NeighbourGap - area.Width, area.Y, area.Width, area.Height)
            : new Rect(area.Right + NeighbourGap, area.Y, area.Width, area.Height);
    }

    /// <summary>The neighbouring pages beside this one, dimmed, popping in as their pictures
    /// arrive; the page just left stands in a side until its own picture comes, and the page
    /// beyond it slides off with it.</summary>
    private void RenderNeighbours(DrawingContext context)
    {
        if (!ShowsNeighbours) return;
        DrawNeighbour(context, _previousPreview ?? (_departedSide < 0 ? _departed : null), NeighbourRect(-1), FadeOf(_neighbourFades[0]), _dropNeighbour < 0);
        DrawNeighbour(context, _nextPreview ?? (_departedSide > 0 ? _departed : null), NeighbourRect(1), FadeOf(_neighbourFades[1]), _dropNeighbour > 0);
        if (_outgoing is { } outgoing && Sliding)
        {
            // The slide comes in from the step's side, so the page beyond the one left lies one
            // more page out on the other side.
            int side = _slideFrom > 0 ? -1 : 1;
            var rect = NeighbourRect(side);
            DrawNeighbour(context, outgoing, rect.Translate(new Vector(side * (rect.Width + NeighbourGap), 0)), 1, false);
        }
    }

    private static void DrawNeighbour(DrawingContext context, Bitmap? picture, Rect rect, double fade, bool dropTarget)
    {
        if (picture == null) return;
        using (context.PushOpacity(NeighbourOpacity * fade))
            context.DrawImage(picture, new Rect(0, 0, picture.PixelSize.Width, picture.PixelSize.Height), rect);
        if (dropTarget) context.DrawRectangle(null, new Pen(Gold, 3), rect.Inflate(2));
    }

    private int NeighbourAt(Point p)
    {
        if (!ShowsNeighbours)
        {
            return 0;
        }

        // The previous page is tested first. The two rectangles lie on opposite sides of the area,
        // so the order only matters if they were ever to overlap.
        if (_previousPreview != null && NeighbourRect(-1).Contains(p))
        {
            return -1;
        }

        return _nextPreview != null && NeighbourRect(1).Contains(p) ? 1 : 0;
    }

    /// <summary>Start the pop-in for a neighbour's picture that arrives where
    /// there was none, unless the page just departed already stands on that
    /// <paramref name="side"/>.</summary>
    private void FadeInIfNew(int slot, int side, Bitmap? before, Bitmap? now)
    {
        // A pop-in plays only for a picture arriving in an empty slot, and not when the departed
        // page is already painted on that side.
        if (before == null && (side != _departedSide || _departed == null) && now != null)
        {
            _neighbourFades[slot] = Stopwatch.StartNew();
            EnsureTicking();
        }
    }

    /// <summary>The pop-in's position: 1 once it is settled, or there was never
    /// one to play.</summary>
    private static double FadeOf(Stopwatch? clock)
        => clock == null ? 1 : System.Math.Min(1, clock.Elapsed.TotalMilliseconds / FadeMs);

    /// <summary>Whether any pop-in, or the page's own fade, is still playing
    /// out.</summary>
    private bool Fading => FadeOf(_neighbourFades[0]) < 1 || FadeOf(_neighbourFades[1]) < 1 ||
        (_fadeFrom != null && FadeOf(_pageFade) < 1);

    private bool DropOnNeighbour(IReadOnlyList<string> ids)
    {
        int side = _dropNeighbour;
        if (side == 0)
        {
            return false;
        }

        // The highlight is cleared before the host is told, so the view does not keep showing the
        // drop target afterwards.
        _dropNeighbour = 0;
        InvalidateVisual();
        PhotosDroppedOnNeighbour?.Invoke(side, ids);
        return true;
    }

    // Text and pictures laid over the page as floating layers. Selection is
    // single and held here.

    /// <summary>Raised for a double-click on a text: the host opens the
    /// in-place box over it and feeds the result back as a changed text.</summary>
    public event Action<TextItem, Rect>? TextEditRequested;

    /// <summary>The layer the handles and move are working on, or null. Read by
    /// the host to show its toolbox.</summary>
    public TextItem? SelectedText => _text;
    public ElementItem? SelectedElement => _element;

    /// <summary>Select a layer, dropping any other selection.</summary>
    public void SelectText(TextItem text)
    {
        // Frames and overlays share one selection: choosing a text clears any frame, reframe or
        // element. SelectionChanged gets null because no frame is selected.
        _selection.Clear();
        _selected = null;
        _reframe = null;
        _element = null;
        _text = text;
        InvalidateVisual();
        SelectionChanged?.Invoke(null);
    }

    public void SelectElement(ElementItem element)
    {
        _selection.Clear();
        _selected = null;
        _reframe = null;
        _text = null;
        _element = element;
        InvalidateVisual();
        SelectionChanged?.Invoke(null);
    }

    /// <summary>Where a layer's box sits on the screen right now, so the host's
    /// editor can go over it exactly.</summary>
    public Rect TextScreenRect(TextItem text)
    {
        Rect d = Display();
        double pxMm = PxPerMm;
        return new Rect(
            d.X + text.XMm * pxMm,
            d.Y + text.YMm * pxMm,
            EditorBridge.TextWidthMm(text) * pxMm,
            EditorBridge.TextHeightMm(text) * pxMm);
    }

    private Rect ElementScreenRect(ElementItem element)
    {
        Rect d = Display();
        double pxMm = PxPerMm;
        return new Rect(
            d.X + element.XMm * pxMm,
            d.Y + element.YMm * pxMm,
            element.WidthMm * pxMm,
            element.HeightMm * pxMm);
    }

    /// <summary>A point in a rectangle's own coordinates, for one that has been
    /// turned about its centre.</summary>
    private static Point Spin(Rect rect, Point p, double degrees)
    {
        // Below 0.01 degrees the trigonometry is skipped and the point is returned unchanged.
        if (System.Math.Abs(degrees) < 0.01)
        {
            return p;
        }

        // This rotates about the centre by the given angle. Callers pass the negative of the
        // element's rotation to move a screen point into the element's unturned box.
        double a = degrees * System.Math.PI / 180;
        Point centre = rect.Center;
        double dx = p.X - centre.X;
        double dy = p.Y - centre.Y;
        return new Point(
            centre.X + dx * System.Math.Cos(a) - dy * System.Math.Sin(a),
            centre.Y + dx * System.Math.Sin(a) + dy * System.Math.Cos(a));
    }

    /// <summary>What is on the page at this point, topmost first: a text, an
    /// element or a frame.</summary>
    private object? LayerAt(Point p)
    {
        if (_spread == null)
        {
            return null;
        }

        var order = SpreadStack.Order(_spread);
        // The stack is walked from the end, so the last-drawn layer is hit first.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            switch (order[i])
            {
                case TextItem text:
                    // A little larger than the box itself: a one-pixel strip
                    // along the bottom of a single line is not something to aim at.
                    Rect hit = TextScreenRect(text);
                    hit = hit.Inflate(3);
                    if (hit.Contains(p)) return text;
                    continue;
                case ElementItem element:
                    // A locked element is passed over, so what lies under it
                    // can be reached.
                    if (element.Locked) continue;
                    Rect rect = ElementScreenRect(element);
                    if (rect.Contains(Spin(rect, p, -element.RotationDeg))) return element;
                    continue;
                case PhotoBox frame:
                    // A hidden or empty frame is not there to hit; a locked one
                    // is passed over only in the advanced editor.
                    if (frame.IsHidden || frame.WidthMm <= 0) continue;
                    // Outside the advanced editor a locked frame still takes the press.
                    if (_advanced && frame.Locked) continue;
                    if (Contains(frame, p)) return frame;
                    continue;
            }
        }

        return null;
    }

    private TextItem? TextAt(Point p) => LayerAt(p) as TextItem;
    private ElementItem? ElementAt(Point p) => LayerAt(p) as ElementItem;

    /// <summary>The element at a point when it is a shape.</summary>
    private ElementItem? ShapeAt(Point p) => LayerAt(p) as ElementItem is { IsShape: true } el ? el : null;

    /// <summary>The resize handle under a point on the selected element, in
    /// local coordinates so a turned element still grabs its own handles.</summary>
    private string? ElementHandleAt(Point p)
    {
        ElementItem? el = _element;
        if (el == null || el.Locked) return null;
        Rect rect = ElementScreenRect(el);
        Point local = Spin(rect, p, -el.RotationDeg);
        // A handle is grabbed within 9 pixels on each axis, measured in the element's unturned
        // coordinates.
        return Handles.FirstOrDefault(h =>
            Math.Abs(HandlePoint(rect, h).X - local.X) <= HandleHitPx / 2 &&
            Math.Abs(HandlePoint(rect, h).Y - local.Y) <= HandleHitPx / 2);
    }

    /// <summary>Press on an overlay: the selected layer's handle first (a
    /// corner overlaps nothing else worth choosing between), then a layer
    /// under the point. False means none of the overlays was there at all, so
    /// the press can fall through to the spread's own frames untouched.</summary>
    private bool PressedOverlay(PointerPressedEventArgs e, Point p)
    {
        string? handle = ElementHandleAt(p);
        if (handle != null && _element is { } el)
        {
            Begin(GestureKind.ResizeElement, p, e);
            _handle = handle;
            _startBox = (el.XMm, el.YMm, el.WidthMm, el.HeightMm);
            return true;
        }

        if (TextAt(p) is { } text)
        {
            if (!ReferenceEquals(_text, text))
            {
                SelectText(text);
            }

            if (e.ClickCount == 2)
            {
                TextEditRequested?.Invoke(text, TextScreenRect(text));
                return true;
            }

            Begin(GestureKind.MoveText, p, e);
            _startPoint = (text.XMm, text.YMm);
            return true;
        }

        if (ElementAt(p) is { } element)
        {
            if (!ReferenceEquals(_element, element))
            {
                SelectElement(element);
            }

            Begin(GestureKind.MoveElement, p, e);
            _startPoint = (element.XMm, element.YMm);
            return true;
        }

        return false;
    }

    /// <summary>A drag already begun, against the overlay it began on.</summary>
    private bool MovedOverlay(double dxMm, double dyMm, bool shift)
    {
        switch (_gesture)
        {
            case GestureKind.MoveText when _text is { } text:
                text.XMm = _startPoint.X + dxMm;
                text.YMm = _startPoint.Y + dyMm;
                return true;
            case GestureKind.MoveElement when _element is { } element:
                element.XMm = _startPoint.X + dxMm;
                element.YMm = _startPoint.Y + dyMm;
                return true;
            case GestureKind.ResizeElement when _element is { } element:
                // A shape keeps its ratio only while shift is held; any other
                // element keeps it unless shift is held.
                OverlayGestures.ResizeElement(element, _startBox, _handle,
                    dxMm, dyMm, element.IsShape ? shift : !shift);
                return true;
            default:
                return false;
        }
    }

    /// <summary>A wheel notch over an overlay: scale that layer about its
    /// centre. False passes the wheel on, to other overlays and then to the
    /// pages behind them.</summary>
    private bool WheelOverlay(PointerWheelEventArgs e)
    {
        ElementItem? el = _element;
        if (el == null || el.Locked || _project == null ||
            !ReferenceEquals(ElementAt(e.GetPosition(this)), el))
        {
            return false;
        }

        e.Handled = true;

        // Only the first notch of a run opens an undo gesture, so the whole run undoes as one
        // step.
        if (_wheelBefore == null)
        {
            GestureStarting?.Invoke();
            _wheelBefore = Editor.BeginGesture();
        }

        // Shift gives a fine step of 1.01 per notch. A delta of 2 scales by 1.01² = 1.0201.
        double factor = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 1.01 : WheelNotch;
        double scaled = System.Math.Pow(factor, e.Delta.Y);
        // The render is requested only when ScaleElement reports a change.
        if (OverlayGestures.ScaleElement(el, scaled, _project.Album.SpreadWidthMm))
        {
            RequestRender();
        }

        RestartWheelTimer();
        return true;
    }

    /// <summary>The layer overlay's own selection outline. Locked elements
    /// always get a small lock chip, even unselected: a locked thing must be
    /// findable without selecting it first, because a locked thing you cannot
    /// find is one you will try to move.</summary>
    private void RenderOverlaySelection(DrawingContext context)
    {
        // Lock chips are drawn for every locked element, selected or not.
        foreach (ElementItem locked in _spread!.Elements.Where(el => el.Locked))
        {
            Rect r = ElementScreenRect(locked);
            DrawChip(context, "🔒", new Point(r.X + 4, r.Y + 4), Brushes.White, 11, false);
        }

        // The selection is drawn only while the item is still on this spread.
        if (_text is { } text && _spread.Texts.Contains(text))
        {
            // A dashed border, so it reads as selection and not as a frame.
            context.DrawRectangle(null, new Pen(Gold, 1.5,
                    new DashStyle(new double[] { 4, 3 }, 0)), TextScreenRect(text).Inflate(4));
        }

        if (_element is { } el && _spread.Elements.Contains(el))
        {
            Rect rect = ElementScreenRect(el);
            Point centre = rect.Center;
            using (context.PushTransform(Matrix.CreateTranslation(-centre.X, -centre.Y) *
                                         Matrix.CreateRotation(el.RotationDeg * System.Math.PI / 180) *
                                         Matrix.CreateTranslation(centre.X, centre.Y)))
            {
                context.DrawRectangle(null, new Pen(Gold, 2), rect);
            }

            if (!el.Locked)
            {
                // Handles turn with the element.
                foreach (string handle in Handles)
                {
                    DrawHandle(context, Spin(rect, HandlePoint(rect, handle), el.RotationDeg));
                }
            }
        }
    }

    /// <summary>A different spread has no layers with these ids on it: clear
    /// the overlay selection outright, since the ribbon's selection controls
    /// read the current spread and must not see a text that is no longer there.</summary>
    private void KeepOverlaySelection(Spread? spread, bool sameSpread)
    {
        if (spread == null || !sameSpread)
        {
            _text = null;
            _element = null;
            return;
        }

        // The same spread may hold new objects, so the selection is found again by id. It becomes
        // null when that id has gone.
        _text = _text == null ? null : spread.Texts.FirstOrDefault(t => t.Id == _text.Id);
        _element = _element == null ? null : spread.Elements.FirstOrDefault(el => el.Id == _element.Id);
    }

    /// <summary>Take the press for a drag that pans the frame while it stays
    /// inside it and moves the frame once it leaves.</summary>
    private void BeginQuickFraming(PhotoBox frame, PointerPressedEventArgs e)
    {
        _pendingDragFrame = frame;
        _pendingDragPress = e;
        // The press starts as a pan. It turns into a move only once it leaves the frame.
        Begin(GestureKind.Pan, e.GetPosition(this), e);
        _anchorId = frame.Id;
    }

    /// <summary>A movement that is now decided to be a pan: the crop moves the
    /// photograph in its own direction, so a left drag shows what was on the
    /// right. Recomputed from where the drag began every time, so reversing
    /// direction can never spin it end over end.</summary>
    private bool MovedQuickFraming(PointerEventArgs e)
    {
        if (_gesture != GestureKind.Pan || _spread == null || _anchorId is not { } id)
        {
            return false;
        }

        PhotoBox? frame = _spread.Items.FirstOrDefault(b => b.Id == id);
        if (frame == null)
        {
            return false;
        }

        Point now = e.GetPosition(this);
        // Nothing pans until the pointer travels 5 pixels, so a plain click leaves the crop
        // untouched.
        if (!_travelled)
        {
            if (System.Math.Abs(now.X - _pressAt.X) < 5 &&
                System.Math.Abs(now.Y - _pressAt.Y) < 5)
            {
                return true;
            }

            _travelled = true;
            StartTravel();
        }

        // Dragged out of its own frame, a framing drag becomes a move without
        // a second press: the crops are put back where the drag began, the
        // pan is cancelled, and the drag carries on as a move.
        if (!ScreenRect(frame).Contains(now))
        {
            // The offsets stored at the press are written back, so a photo dragged out leaves its
            // crop as it was.
            using (var enumerator = _startCrops.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var (boxId, (offsetX, offsetY)) = enumerator.Current;
                    PhotoBox? restore = _spread.Items.FirstOrDefault(b => b.Id == boxId);
                    if (restore != null)
                    {
                        restore.Crop.OffsetX = offsetX;
                        restore.Crop.OffsetY = offsetY;
                    }
                }
            }

            CancelGesture();
            // Capture is released before the drag starts, so the pan no longer holds the pointer.
            e.Pointer.Capture(null);
            RequestRender();
            // Not awaited: the drag runs on its own and logs its own failures.
            _ = StartFrameDragAsync(e);
            return true;
        }

        double pxMm = PxPerMm;
        FrameGestures.Pan(
            _spread,
            _startCrops,
            (now.X - _pressAt.X) / pxMm, (now.Y - _pressAt.Y) / pxMm,
            _panFrameMm.Width, _panFrameMm.Height);

        RequestRender();
        return true;
    }

    /// <summary>The selected frame holding a photo when the point lies on it,
    /// for the quick zoom; null in the advanced editor or anywhere else.</summary>
    private PhotoBox? QuickZoomFrame(Point p) =>
        _advanced || _selected is not { } frame || !HasPhoto(frame) ||
        !ReferenceEquals(FrameAt(p), frame)
            ? null
            : frame;

    /// <summary>The slots are still easing up from their placeholder ground, so
    /// a finished picture may not land on the page yet. It lands the moment
    /// convergence ends.</summary>
    private bool Reflowing => _reflowClock != null && _reflowBare != null;

    /// <summary>The slot geometry of a spread: where every slot with a photo
    /// lands and how many there are.</summary>
    private static List<(string PhotoId, Rect Rect)> GeometryOf(Spread spread) =>
        spread.Items.Where(b => !b.IsHidden && b.PhotoId != null && b.WidthMm > 0 && b.HeightMm > 0)
            .Select(b => (b.PhotoId!, new Rect(b.XMm, b.YMm, b.WidthMm, b.HeightMm)))
            .ToList();
}
