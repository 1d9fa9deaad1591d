/*
 * Handles the advanced-mode editing surface: which photo frames are selected, which one is being
 * fitted by hand, and how a pointer press turns into a gesture. Frames are hit-tested by mapping
 * screen points into each frame's own unrotated rectangle and by converting screen pixels to
 * spread millimetres. AdvancedPressed tries the possible targets in a fixed order of precedence,
 * then calls Begin, which takes an undo snapshot from the editor and captures the pointer.
 * StartTravel then records the starting rectangles or crops that the chosen gesture works from.
 * The fields _selection, _selected, _reframe, _gesture and _anchorId are shared across all of
 * these steps.
 */
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TalbeLor.Desktop.Views;

public sealed partial class SpreadView : Control
{
    private const double HandlePx = 9.0;
    /// <summary>
    /// HandleAt tests against half of this on each side, so the grab square is 18 px, twice the 9
    /// px handle that is drawn.
    /// </summary>
    private const double HandleHitPx = 18.0;
    private const double SnapPx = 7.0;
    /// <summary>
    /// DividerAt divides this by PxPerMm, so the tolerance stays 6 screen pixels at any zoom.
    /// </summary>
    private const double DividerHitPx = 6.0;
    private const double TravelPx = 4.0;   // a click never settles a crop by the pointer moving this little
    private const double WheelNotch = 1.04;
    private const double WheelNotchFine = 1.015;
    private PhotoBox? _swapHover;
    private bool _swapBlocked;
    private bool _swapForce;
    private bool _advanced;
    private bool _showGuides;
    private PhotoBox? _reframe;             // a photo is wearing its frame, its corners on show
    private GestureKind _gesture;
    private bool _travelled;                // the pointer moved
    private Point _pressAt;                 // where the pointer went down, for the click/drag telling
    private string? _before;                // the editor snapshots for undo
    // what the current gesture was started on.
    private string? _anchorId;
    /// <summary>
    /// Bounds of the start rectangles for Move and GroupResize, filled by StartTravel.
    /// </summary>
    private FrameRect _groupStart;
    /// <summary>
    /// The join grabbed by a Divider gesture; StartTravel records the rectangles of every frame in
    /// its AllIds.
    /// </summary>
    private FrameDividers.Divider? _divider;
    private double _dividerDelta;
    /// <summary>
    /// Width and height in millimetres of the anchor frame when a Pan starts.
    /// </summary>
    private (double Width, double Height) _panFrameMm;
    private FrameDividers.Divider? _hoverDivider;
    private string? _wheelBefore;
    private DispatcherTimer? _wheelTimer;
    private string? _highlightPage;       // a page is chosen in the panel, its spread is drawn to show where
    private const double PlusColumn = 52.0;
    private int _dropBeside;
    private bool _isFirst = true;
    private bool _isLast = true;
    private Bitmap? _coverPicture;
    private bool _hasCover;
    private double _coverAspect = 1.4;
    private const double CornerDotInsetPx = 14;
    private const double CornerDotHitPx = 7;
    private const double CornerDotsMinSidePx = 64;
    private const double RotateZonePx = 24;
    private const double RotateRestDeg = 3;
    // Which corner the pointer is on, for the drawing.
    private string? _hoverDot;
    private double _turnStartDeg;                 // the grabbed frame's own turn
    private double _turnFromRad;                  // the pointer's angle from the page centre at grab
    private double _radiusStartPx;                // the frame's corner rounding
    private Point _cornerPointer;
    private SpreadRenderer? _renderer;
    private bool _frameCoarse;          // the last frame was half detail, so the exact one is still owed
    private int _renderSerial;          // so a paint that finishes late cannot put an old frame up
    private AlbumProject? _project;
    private Spread? _spread;
    private WriteableBitmap? _frame;
    private bool _frameStale;           // the spread changed since the frame was painted, paint it again before trusting it
    private bool _quickShown;           // what is on screen is a half-detail frame the exact one should now cover
    private Bitmap? _standIn;
    private Bitmap? _fadeFrom;
    private Stopwatch? _pageFade;
    private int _version;               // bumped by the editor when the album really changes, so a repaint knows

    private bool _renderBusy;
    private bool _renderAgain;
    private System.Threading.Tasks.TaskCompletionSource? _renderDone;

    private PhotoBox? _selected;
    private System.Collections.Generic.IReadOnlyDictionary<string, int>? _proofNumbers;
    private double _fileNameOpacity;
    private double _frameBleedMm;
    private PhotoBox? _dragFrom, _dropFrame;
    private ElementItem? _dropShape;
    private bool _dropOnPill;
    private PhotoBox? _pendingDragFrame;     // a press on a photo that waits to know if it is a click or a drag
    private Avalonia.Input.PointerPressedEventArgs? _pendingDragPress;

    private const double NeighbourGap = 28;
    private const double SlideMs = 440;
    private const double DwellMs = 240;
    private const double SameTurnMs = 110;
    private const double FadeMs = 170;
    private const double NeighbourOpacity = 0.82;
    private Bitmap? _previousPreview;
    private Bitmap? _nextPreview;
    private bool _peekNeighbours;
    private int _dropNeighbour;
    private Bitmap? _departed;
    private int _departedSide;
    private Bitmap? _outgoing;
    private int _endsLeaving;
    private double _slide;
    private double _slideFrom;
    private Stopwatch? _slideClock;
    private DispatcherTimer? _ticker;
    private double _wheelRun;
    private DateTime _wheelAt;
    private DateTime _stepAt;
    private int _pendingSide;
    private TextItem? _text;
    private ElementItem? _element;
    private (double X, double Y) _startPoint;                      // where the grab was, in fractions of the box
    private (double, double, double, double) _startBox;

    private const double ReflowMs = 420;
    private const double ReflowStaggerMs = 28;
    private const double ReflowStaggerMaxMs = 168;
    private string? _shownSpreadId;                   // the spread on screen, so a switch to another spread is not animated
    private List<(string Id, Avalonia.Rect Rect)>? _shownGeometry;
    private Bitmap? _reflowBare, _reflowOld;
    private double _reflowOldBleedMm;     // the old spread's bleed
    private Stopwatch? _reflowClock;
    private Bitmap? _slideBack;
    private Bitmap? _slidePicture;
    private Avalonia.Rect _slideRect;

    private int _slideToken;
    private bool _slidePending;
    private bool _slideHeld;
    private int _slideUntilSerial;

    public const string OrientationWarning = "orientation";
    public const string FoldWarning = "fold";
    private const double BadgeSize = 18;
    private const double BadgeMargin = 5;
    private const double BadgeBesidePx = 40;
    private string? _badgeTip;
    private const double MinZoom = 0.25;
    private const double MaxZoom = 4;
    private const double TopRulerPx = 18;
    private const double LeftRulerPx = 24;
    private Vector _pan;
    private bool _spaceHeld;
    private bool _panning;
    private Point _panFrom;
    private Vector _panStart;

    /// <summary>
    /// Begin dereferences this without a check, so AdvancedPressed only starts a left-button
    /// gesture once it has seen that Editor is set.
    /// </summary>
    public AlbumEditor? Editor { get; set; }
    public bool SnapToGrid { get; set; }
    public bool ShowGuides
    {
        get => _showGuides;
        // The setter does not compare against the old value, so setting the same value still
        // re-renders and raises DisplayChanged.
        set
        {
            _showGuides = value;
            RequestRender();
            DisplayChanged?.Invoke(Display());
        }
    }
    public event Action<PhotoBox?>? AdvancedRequested;
    public event Action? AdvancedExitRequested;
    public event Action? FramesEdited;
    public event Action<double>? PaperClicked;
    public string? HighlightPage
    {
        get => _highlightPage;
        // Unlike ShowGuides, this only invalidates the visual and does not call RequestRender.
        set
        {
            _highlightPage = value;
            InvalidateVisual();
        }
    }
    public event Action? GestureStarting;
    public event Action<PhotoBox?>? FrameMenuRequested;
    public bool Advanced
    {
        get => _advanced;
        set
        {
            if (_advanced == value) return;
            // Any running gesture is cancelled before the flag flips, so it ends under the mode it
            // started in.
            CancelGesture();
            _advanced = value;
            _zoom = 1; _pan = default;
            _reframe = null; _text = null; _element = null; _hoverDivider = null;
            ClearSlide();
            Cursor = Avalonia.Input.Cursor.Default;
            // A multi-selection is only allowed in advanced mode, so leaving it passes just
            // _selected to Select.
            if (!value && _selection.Count > 1) Select(_selected);
            RequestRender();
            DisplayChanged?.Invoke(Display());
            ZoomChanged?.Invoke(_zoom);
        }
    }
    // The photos the edit register has selected. Most things read one frame: that is _selected,
    // which is what this list last ended on.
    public IReadOnlyList<PhotoBox> SelectedFrames => _selection;
    // The frame that is being fitted by hand, or null.
    public PhotoBox? Reframing => _reframe;
    public void SelectFrames(IEnumerable<PhotoBox> boxes)
    {
        // Selecting frames drops any text or element selection, so only one kind of thing is
        // selected at a time.
        _text = null; _element = null;
        _selection.Clear();
        // Distinct removes duplicate boxes; with an empty input, _selected becomes null.
        _selection.AddRange(boxes.Distinct());
        _selected = _selection.LastOrDefault();
        // This keeps the rule that a frame being fitted by hand is always part of the selection.
        if (_reframe != null && !_selection.Contains(_reframe)) _reframe = null;
        InvalidateVisual();
        SelectionChanged?.Invoke(_selected);
    }

    public void SetReframe(PhotoBox? box)
    {
        // If the box is not already selected, it is selected first so the reframe rule holds;
        // passing null clears fitting but leaves the selection alone.
        if (box != null && !_selection.Contains(box)) SelectFrames([box]);
        _reframe = box;
        InvalidateVisual();
    }

    private void KeepAdvancedStateFor(Spread? spread, bool sameSpread)
    {
        KeepOverlaySelection(spread, sameSpread);
        // A different spread, or no spread, starts from a clean slate.
        if (spread == null || !sameSpread)
        {
            CancelGesture();
            _selection.Clear();
            _reframe = null;
            _hoverDivider = null;
            return;
        }
        // Ids are captured first because the frames are matched again by Id, not by reference. The
        // selection therefore follows frames when the spread holds new PhotoBox objects with the
        // same ids, and ids no longer on the spread drop out.
        var ids = _selection.Select(b => b.Id).ToHashSet();
        var primaryId = _selected?.Id ?? _selection.LastOrDefault()?.Id;
        var reframeId = _reframe?.Id;
        _selection.Clear();
        _selection.AddRange(spread.Items.Where(b => ids.Contains(b.Id)));
        // Outside advanced mode, an existing _selected is left as it is; it is only re-picked when
        // null.
        if (_advanced || _selected == null)
            _selected = spread.Items.FirstOrDefault(b => b.Id == primaryId) ?? _selection.LastOrDefault();
        // Hand fitting survives only if the frame is still present and still has a photo.
        _reframe = reframeId == null ? null : spread.Items.FirstOrDefault(b => b.Id == reframeId && HasPhoto(b));
    }

    /// <summary>
    /// Pixels per millimetre: a 600 px wide display over a 300 mm spread gives 2. It is 1 when
    /// there is no project.
    /// </summary>
    private double PxPerMm => _project != null ? Display().Width / _project.Album.SpreadWidthMm : 1;

    /// <summary>
    /// Math.Max keeps this from dividing by zero; at 2 px/mm this is 0.5 mm per screen pixel.
    /// </summary>
    public double MmPerScreenPx => 1 / Math.Max(1e-6, PxPerMm);

    // From the screen back into the frame's own unrotated rectangle.
    private static Point Unturn(PhotoBox box, Avalonia.Rect rect, Point p)
    {
        // Turns below 0.01 degrees are treated as none, which skips the trigonometry.
        if (Math.Abs(box.FrameRotationDeg) < 0.01) return p;
        // Rotates the point by the negative of the frame's turn about the rectangle centre. For a
        // frame turned 90°, a point 10 px right of centre comes back 10 px above centre.
        var angle = -box.FrameRotationDeg * Math.PI / 180;
        var centre = rect.Center;
        double dx = p.X - centre.X, dy = p.Y - centre.Y;
        return new Point(
            centre.X + dx * Math.Cos(angle) - dy * Math.Sin(angle),
            centre.Y + dx * Math.Sin(angle) + dy * Math.Cos(angle));
    }

    // From the frame's own unrotated rectangle out to the screen.
    private static Point Turn(PhotoBox box, Avalonia.Rect rect, Point p)
    {
        if (Math.Abs(box.FrameRotationDeg) < 0.01) return p;
        // This is the exact inverse of Unturn, rotating by the positive turn about the same
        // centre.
        var angle = box.FrameRotationDeg * Math.PI / 180;
        var centre = rect.Center;
        double dx = p.X - centre.X, dy = p.Y - centre.Y;
        return new Point(
            centre.X + dx * Math.Cos(angle) - dy * Math.Sin(angle),
            centre.Y + dx * Math.Sin(angle) + dy * Math.Cos(angle));
    }

    private bool Contains(PhotoBox box, Point p)
    {
        // Testing in the frame's unrotated space means a rotated frame is hit only inside its
        // turned outline, not inside its axis-aligned box.
        var rect = ScreenRect(box);
        return rect.Contains(Unturn(box, rect, p));
    }
    // The point a handle is dragged by: centre where an axis is free.
    private static Point HandlePoint(Avalonia.Rect rect, string handle) =>
        new(
            handle.Contains('L') ? rect.Left : handle.Contains('R') ? rect.Right : rect.Center.X,
            handle.Contains('T') ? rect.Top : handle.Contains('B') ? rect.Bottom : rect.Center.Y);

    // The same eight grips as a single frame, over the rectangle the group makes.
    private Avalonia.Rect GroupScreenRect()
    {
        // Group bounds are worked out in millimetres and then scaled and offset from the page
        // origin into screen pixels.
        var bounds = FrameAlignment.Bounds(_selection.Select(FrameRect.Of));
        var page = Display();
        var per = PxPerMm;
        return new Avalonia.Rect(
            page.X + bounds.X * per, page.Y + bounds.Y * per, bounds.Width * per, bounds.Height * per);
    }
    private string? HandleAt(Point p)
    {
        // While a photo is being fitted, the handles are neither drawn nor hit.
        if (_reframe != null) return null;   // wearing a frame takes the handles' place
        if (_selection.Count == 1 && !_selection[0].Locked)
        {
            var box = _selection[0];
            var rect = ScreenRect(box);
            // The pointer is unturned so that the grips of a rotated frame sit on its rotated
            // corners and edges.
            var local = Unturn(box, rect, p);
            // When handles overlap on a small frame, the first match in Handles order wins.
            return Handles.FirstOrDefault(h =>
            {
                var point = HandlePoint(rect, h);
                return Math.Abs(point.X - local.X) <= HandleHitPx / 2 && Math.Abs(point.Y - local.Y) <= HandleHitPx / 2;
            });
        }
        // The group rectangle is axis-aligned, so no unturning is needed here; one locked frame in
        // the group removes all the group grips.
        if (_selection.Count > 1 && _selection.All(b => !b.Locked))
        {
            var rect = GroupScreenRect();
            return Handles.FirstOrDefault(h =>
            {
                var point = HandlePoint(rect, h);
                return Math.Abs(point.X - p.X) <= HandleHitPx / 2 && Math.Abs(point.Y - p.Y) <= HandleHitPx / 2;
            });
        }
        return null;
    }

    // The divider under the pointer, in board millimetres.
    private FrameDividers.Divider? DividerAt(Point p)
    {
        // Only visible, unrotated frames can form joins, and the pointer is converted to
        // millimetres from the page's top-left.
        if (_spread == null || _project == null || _reframe != null) return null;
        var page = Display();
        var per = PxPerMm;
        var divider = FrameDividers.FindAt(
            _spread.Items.Where(b => !b.IsHidden && Math.Abs(b.FrameRotationDeg) < 0.01).ToList(),
            (p.X - page.X) / per, (p.Y - page.Y) / per, DividerHitPx / per);
        // a divider through a locked frame is the album's, not the user's
        return divider != null && divider.AllIds.Any(id =>
            (_spread.Items.FirstOrDefault(b => b.Id == id)?.Locked ?? false)) ? null : divider;
    }

    private void AdvancedPressed(PointerPressedEventArgs e)
    {
        // Panning the view takes precedence over everything else.
        if (PressedPan(e)) return;
        var pointer = e.GetCurrentPoint(this);
        var at = e.GetPosition(this);
        var frame = FrameAt(at);

        // Right-click picks text first, then an element, then a frame. A frame already in the
        // selection keeps the whole selection, so the menu applies to all of it.
        if (pointer.Properties.IsRightButtonPressed)
        {
            var text = TextAt(at);
            if (text != null) { SelectText(text); return; }
            var element = ElementAt(at);
            if (element != null) { SelectElement(element); return; }
            if (frame != null && !_selection.Contains(frame)) SelectFrames([frame]);
            FrameMenuRequested?.Invoke(frame);
            return;
        }
        if (!pointer.Properties.IsLeftButtonPressed || Editor == null || _spread == null) return;

        if (_selection.Count > 0)
        {
            // Resize handles are tested before corners, overlays and double-clicks, so a grip over
            // another target still resizes.
            var handle = HandleAt(at);
            if (handle != null)
            {
                Begin(_selection.Count == 1 ? GestureKind.Resize : GestureKind.GroupResize, at, e);
                _handle = handle;
                _anchorId = _selection.Count == 1 ? _selection[0].Id : null;
                return;
            }
        }
        if (PressedCorner(e, at)) return;
        if (PressedOverlay(e, at)) return;

        if (e.ClickCount == 2)
        {
            // A double-click on the frame already being fitted, or on a frame without a photo,
            // ends fitting; on another photo frame it starts fitting that one.
            if (frame != null) SetReframe(ReferenceEquals(_reframe, frame) || !HasPhoto(frame) ? null : frame);
            else if (DividerAt(at) == null) AdvancedExitRequested?.Invoke();
            return;
        }

        var modifiers = e.KeyModifiers;
        if (HandleAt(at) is { } hit)
        {
            Begin(_selection.Count == 1 ? GestureKind.Resize : GestureKind.GroupResize, at, e);
            _handle = hit; _anchorId = _selection.Count == 1 ? _selection[0].Id : null; return;
        }
        // a join takes precedence over the frame under it
        if (DividerAt(at) is { } divider)
        {
            Begin(GestureKind.Divider, at, e);
            _divider = divider;
            _hoverDivider = null;
            return;
        }

        // A press on bare paper clears both fitting and selection, then reports the x position in
        // millimetres from the page's left edge.
        if (frame == null) { SetReframe(null); SelectFrames([]); PaperClicked?.Invoke((at.X - Display().X) / PxPerMm); return; }

        // Control, Shift or Meta toggles the frame in or out of the selection and starts no
        // gesture.
        if (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Shift) || modifiers.HasFlag(KeyModifiers.Meta))
        {
            var selection = _selection.ToList();
            if (!_selection.Contains(frame)) selection.Add(frame);
            else selection = selection.Where(b => !ReferenceEquals(b, frame)).ToList();
            SelectFrames(selection);
            return;
        }
        // A plain press on a frame that is already selected keeps the group and only moves the
        // primary, so the whole group can be dragged.
        if (!_selection.Contains(frame)) SelectFrames([frame]); else _selected = frame;
        // The photo is panned inside its frame when that frame is being fitted, or when Alt is
        // held.
        if (HasPhoto(frame) && (ReferenceEquals(_reframe, frame) || modifiers.HasFlag(KeyModifiers.Alt)))
        { Begin(GestureKind.Pan, at, e); _anchorId = frame.Id; return; }
        // Pressing a different frame ends any fitting before the move starts.
        if (_reframe != null) SetReframe(null);
        Begin(GestureKind.Move, at, e);
        _anchorId = frame.Id;
        StartSlide(_selection.Where(b => !b.Locked).Select(b => b.Id).ToList());
    }

    private void Begin(GestureKind kind, Point p, PointerPressedEventArgs e)
    {
        // Listeners hear about the gesture before any state changes.
        GestureStarting?.Invoke();
        _gesture = kind;
        _travelled = false;
        _pressAt = p;
        // Holds the editor's snapshot so the gesture can later be recorded for undo.
        _before = Editor!.BeginGesture();
        _feedback = FrameGestures.Feedback.None;
        if (kind is GestureKind.Move or GestureKind.ShapeStart or GestureKind.ShapeEnd) Cursor = EditCursors.Move;
        // Capturing the pointer keeps the move and release events coming to this control even when
        // the pointer leaves its bounds.
        e.Pointer.Capture(this);
    }

    private void StartTravel()
    {
        var spread = _spread!;
        // Shape, radius and element-rotation gestures need no starting rectangles, so they return
        // before any preparation.
        if (_gesture is GestureKind.ShapeStart or GestureKind.ShapeEnd or GestureKind.ShapeScale or GestureKind.Radius || (_gesture == GestureKind.Rotate && _element != null)) return;
        // Panning only moves the crop, so the spread is not prepared for hand editing.
        if (_gesture != GestureKind.Pan) Editor!.PrepareForHandEditing(spread);
        switch (_gesture)
        {
            case GestureKind.Move or GestureKind.GroupResize:
                // Only unlocked frames still on the spread are recorded; these start rectangles
                // are what a drag is measured against.
                _startRects = _selection.Where(b => !b.Locked && spread.Items.Contains(b)).ToDictionary(b => b.Id, FrameRect.Of);
                _groupStart = FrameAlignment.Bounds(_startRects.Values);
                break;
            case GestureKind.Resize:
                // A single-frame resize records only the first selected frame.
                _startRects = _selection.Take(1).ToDictionary(b => b.Id, FrameRect.Of);
                break;
            case GestureKind.Divider:
                _startRects = _divider!.AllIds
                    .Select(id => spread.Items.FirstOrDefault(b => b.Id == id))
                    .OfType<PhotoBox>().ToDictionary(b => b.Id, FrameRect.Of);
                break;
            case GestureKind.Pan:
                // First expects the anchor frame to be on the spread, and it throws if none has
                // _anchorId.
                var anchor = spread.Items.First(b => b.Id == _anchorId);
                // The whole photo-bearing selection pans together only when the anchor belongs to
                // a selection of more than one frame; otherwise only the anchor pans.
                List<PhotoBox> panned = _selection.Count <= 1 || !_selection.Contains(anchor)
                    ? [anchor]
                    : _selection.Where(HasPhoto).ToList();
                foreach (var box in panned) AnchorCropWhereItShows(box);
                // The starting crop offsets are read after AnchorCropWhereItShows has run on each
                // box.
                _startCrops = panned.ToDictionary(b => b.Id, b => (b.Crop.OffsetX, b.Crop.OffsetY));
                _panFrameMm = (anchor.WidthMm, anchor.HeightMm);
                break;
        }
    }
}
