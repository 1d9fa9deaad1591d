using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The open spread, rendered by the shared renderer and edited in place.
/// </summary>
public sealed partial class SpreadView : Control
{
    // A gap's measurement: a bar with end ticks and its size in millimetres.
    private static void DrawGapMeasure(DrawingContext context, Rect display, double mm, FrameSnapping.GapMarker m)
    {
        var pen = new Pen(SpacingGuide, 2, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
        double cross = (m.CrossStartMm + m.CrossEndMm) / 2;
        string label = $"{m.GapMm:0.#} mm";
        if (m.Horizontal)
        {
            double x0 = display.X + (m.PosMm - m.GapMm / 2) * mm;
            double x1 = display.X + (m.PosMm + m.GapMm / 2) * mm;
            double y = display.Y + cross * mm;
            context.DrawLine(pen, new Point(x0, y), new Point(x1, y));
            context.DrawLine(pen, new Point(x0, y - 5), new Point(x0, y + 5));
            context.DrawLine(pen, new Point(x1, y - 5), new Point(x1, y + 5));
            DrawChip(context, label, new Point((x0 + x1) / 2, y - 5 - 2), SpacingGuide, 11, centreAbove: true);
        }
        else
        {
            double y0 = display.Y + (m.PosMm - m.GapMm / 2) * mm;
            double y1 = display.Y + (m.PosMm + m.GapMm / 2) * mm;
            double x = display.X + cross * mm;
            context.DrawLine(pen, new Point(x, y0), new Point(x, y1));
            context.DrawLine(pen, new Point(x - 5, y0), new Point(x + 5, y0));
            context.DrawLine(pen, new Point(x - 5, y1), new Point(x + 5, y1));
            DrawChip(context, label, new Point(x + 5 + 4, (y0 + y1) / 2 - 9), SpacingGuide, 11);
        }
    }

    /// <summary>A small pill of text; its left top corner at <paramref name="at"/> unless <paramref name="centreAbove"/>.</summary>
    private static void DrawChip(DrawingContext context, string text, Point at, IBrush foreground, double size, bool centreAbove = false)
    {
        var label = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, UiFace, size, foreground);
        double width = label.Width + 10;
        double height = label.Height + 4;
        var corner = centreAbove ? new Point(at.X - width / 2, at.Y - height) : at;
        context.DrawRectangle(ChipBack, null, new Rect(corner.X, corner.Y, width, height), 4, 4);
        context.DrawText(label, new Point(corner.X + 5, corner.Y + 2));
    }

    /// <summary>Files dropped beside the spread: -1 on its left, +1 on its right.</summary>
    public event Action<int, IReadOnlyList<string>>? PhotosDroppedBeside;
    public event Action<int, string>? PlacedPhotoDroppedOnNeighbour;
    public event Action<int, string>? PlacedPhotoDroppedBeside;
    /// <summary>A new blank collage beside the spread: -1 at the start of the album, +1 at its end.</summary>
    public event Action<int>? AddCollageRequested;
    /// <summary>The cover, asked for from its picture beside the first spread.</summary>
    public event Action? CoverRequested;
    /// <summary>Whether the spread is the first or last, whether the album has a cover, what it looks like and how tall it is.</summary>
    public void SetEnds(bool first, bool last, bool hasCover, Avalonia.Media.Imaging.Bitmap? coverPicture, double coverAspect)
    {
        _isFirst = first;
        _isLast = last;
        _hasCover = hasCover;
        _coverPicture = coverPicture;
        _coverAspect = coverAspect;
        InvalidateVisual();
    }
    /// <summary>Beside the first spread the cover and an add show; beside the last, an add.</summary>
    bool ShowsStart => ShowsNeighbours && _isFirst;
    bool ShowsEnd => ShowsNeighbours && _isLast;

    /// <summary>The round add at a page's outward edge, clear of the corner dots.</summary>
    Rect AddRect(int side)
    {
        var d = Display();
        var size = Math.Min(42, d.Height * 0.3);
        // The add sits 28 px out plus another 26 px, so its centre clears the corner dots at the
        // page edge; the start add mirrors the end one.
        double x = side < 0 ? d.X - 28 - 26 : d.Right + 28 + 26;
        return new Rect(x - size / 2, d.Center.Y - size / 2, size, size);
    }
    /// <summary>The cover: a page's height, as proportional as it is on the book.</summary>
    Rect CoverRect()
    {
        var d = Display();
        // Without a known cover shape the width falls back to 0.42 of the page height; a known
        // aspect is held to 0.42..1.5 so a freak picture cannot swamp or vanish beside the spread.
        double w = d.Height * (_hasCover && _coverAspect > 0 ? Math.Clamp(_coverAspect, 0.42, 1.5) : 0.42);
        // The cover stands to the left of the start add's column, with a dot inset more of gap, so
        // the two never overlap.
        double x = d.X - 28 - PlusColumn - CornerDotInsetPx - w;
        return new Rect(x, d.Y, w, d.Height);
    }
    /// <summary>Which end a point is over: the start add, the cover or the end add; nothing when it misses them.</summary>
    string? EndAt(Point p)
    {
        if (ShowsStart)
        {
            // The hit area is 6 px wider all round than the drawn disc, so a near miss still
            // counts.
            var a = AddRect(-1).Inflate(6);
            if (a.Contains(p))
            {
                return "+start";
            }
        }

        // The add is tested before the cover, so where the two would meet the add wins.
        if (ShowsStart && CoverRect().Contains(p))
        {
            return "cover";
        }

        return ShowsEnd && AddRect(1).Inflate(6).Contains(p) ? "+end" : null;
    }
    bool PressedEnd(Point p)
    {
        switch (EndAt(p))
        {
            case "cover": CoverRequested?.Invoke(); return true;
            case "+start": AddCollageRequested?.Invoke(-1); return true;
            case "+end": AddCollageRequested?.Invoke(1); return true;
            default: return false;
        }
    }
    /// <summary>Which side beyond the spread the pointer is on, clear of the neighbour pages; left -1, right 1, otherwise 0.</summary>
    int BesideAt(Point p)
    {
        // A drop beside the spread only counts when the pointer is not over a neighbour page, and
        // never in advanced mode.
        if (_advanced || _spread is null || NeighbourAt(p) != 0)
        {
            return 0;
        }

        var d = Display();
        return p.X < d.X ? -1 : p.X > d.Right ? 1 : 0;
    }
    /// <summary>Tracks which neighbour or side a drag is over; true when it is over one.</summary>
    bool DragAround(Point p, bool canDrop)
    {
        // Neighbour and side are worked out only when the drag carries something droppable;
        // otherwise both reset to 0 and the highlight clears.
        int side = canDrop && !_advanced ? NeighbourAt(p) : 0;
        int beside = canDrop && side == 0 ? BesideAt(p) : 0;
        // Repaints only when the target changes, not on every drag move.
        if (side != _dropNeighbour || beside != _dropBeside)
        {
            _dropNeighbour = side;
            _dropBeside = beside;
            InvalidateVisual();
        }

        return side != 0 || beside != 0;
    }
    void RenderEnds(DrawingContext context)
    {
        var d = Display();
        if (ShowsStart)
        {
            RenderStart(context);
        }
        else if (_endsLeaving < 0 && Sliding)
        {
            // While the spread slides away, the ends of the spread being left are drawn one page
            // width plus the 28 px gap further out, so they travel with it.
            using var move = context.PushTransform(Matrix.CreateTranslation(-(d.Width + NeighbourGap), 0));
            RenderStart(context);
        }

        if (ShowsEnd)
        {
            DrawPlus(context, AddRect(1));
        }
        else if (_endsLeaving > 0 && Sliding)
        {
            using var move = context.PushTransform(Matrix.CreateTranslation(d.Width + NeighbourGap, 0));
            DrawPlus(context, AddRect(1));
        }

        if (_dropBeside != 0)
        {
            // A bar on the side the drop would go.
            var x = _dropBeside < 0 ? d.X - CornerDotInsetPx : d.Right + CornerDotInsetPx;
            var bar = new Rect(x - 2.5, d.Y, 5, d.Height);
            context.DrawRectangle(Gold, new Pen(Brushes.White, 1), bar, 2.5, 2.5);
        }
    }
    void RenderStart(DrawingContext context)
    {
        var d = CoverRect();
        if (_coverPicture is not null)
        {
            context.DrawImage(_coverPicture, new Rect(0, 0, _coverPicture.PixelSize.Width, _coverPicture.PixelSize.Height), d);
            // A dark band along the cover picture's foot keeps the white label readable on it.
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), null, new Rect(d.X, d.Bottom - 26, d.Width, 26));
        }
        else
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x20, 0x24, 0x2B)), new Pen(new SolidColorBrush(Color.FromRgb(0x4A, 0x53, 0x60), 1), 1), d, 3, 3);
        }
        var label = new FormattedText(_hasCover ? Strings.Cover2 : Strings.Cover, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, UiFace, 12, Brushes.White);
        // With a picture the label sits in that band; without one it is centred on the
        // placeholder.
        context.DrawText(label, new Point(d.Center.X - label.Width / 2, _coverPicture is null ? d.Center.Y - label.Height / 2 : d.Bottom - 20));
        DrawPlus(context, AddRect(-1));
    }
    /// <summary>The round add at an outward edge: a dark disc with a light rim and a white plus.</summary>
    static void DrawPlus(DrawingContext context, Rect circle)
    {
        context.DrawEllipse(new SolidColorBrush(Color.FromArgb(0xE6, 0x24, 0x2A, 0x34)), new Pen(new SolidColorBrush(Color.FromArgb(0x90, 255, 255, 255), 1), 1.5), circle.Center, circle.Width / 2, circle.Height / 2);
        var r = circle.Width * 0.24;
        var pen = new Pen(Brushes.White, 2.5, null, PenLineCap.Round, PenLineJoin.Miter, 10);
        context.DrawLine(pen, circle.Center - new Vector(r, 0), circle.Center + new Vector(r, 0));
        context.DrawLine(pen, circle.Center - new Vector(0, r), circle.Center + new Vector(0, r));
    }
    void UpdateEndCursor(Point p)
    {
        if (_advanced)
        {
            return;
        }

        var frame = FrameAt(p);
        // Over a photo only counts inside the display area, so a frame reaching past the page edge
        // gives no hand there.
        bool insidePhoto = frame is not null && HasPhoto(frame) && Display().Contains(p);
        Cursor = EndAt(p) is not null || NeighbourAt(p) != 0 || insidePhoto
            ? new Cursor(StandardCursorType.Hand)
            : Cursor.Default;
    }

    /// <summary>The unlocked element, or the single unlocked and shown photo, whose corners can be
    /// turned and rounded; none outside advanced mode or while reframing.</summary>
    CornerTarget? CornerTool()
    {
        if (!_advanced || _spread is null || _reframe is not null)
        {
            return null;
        }

        // The element must still be on the spread; a stale reference from a removed element gives
        // no tool.
        if (_element is { Locked: false } e && _spread.Elements.Contains(e))
        {
            return new CornerTarget(null, e, ElementScreenRect(e), e.RotationDeg);
        }
        if (_selection.Count == 1 && _selection[0] is { Locked: false, IsHidden: false } f && _spread.Items.Contains(f))
        {
            return new CornerTarget(f, null, ScreenRect(f), f.FrameRotationDeg);
        }

        return null;
    }
    // Millimetres in a point.
    double PxPerPt => 0.35277777777777775 * PxPerMm;

    double RadiusPx(CornerTarget t, string corner)
    {
        if (t.Frame is { } f)
        {
            return (corner switch { "LT" => f.CornerRadiusTLPt, "RT" => f.CornerRadiusTRPt, "RB" => f.CornerRadiusBRPt, _ => f.CornerRadiusBLPt }) * PxPerPt;
        }

        return t.Element!.CornerRadiusMm * PxPerMm;
    }
    /// <summary>Corner order LT RT RB BL; inwards unit (along x, along y) for each dot.</summary>
    static (int, int) Inward(string corner) => corner switch
    {
        "LT" => (1, 1),
        "RT" => (-1, 1),
        "RB" => (-1, -1),
        _ => (1, -1),
    };
    /// <summary>Half the shorter side: past this the corner is a half circle, no further travel.</summary>
    static double MaxRadiusPx(Rect rect) => Math.Min(rect.Width, rect.Height) / 2;
    /// <summary>A corner's dot, on the diagonal inward of the corner in local space.</summary>
    static Point DotLocal(Rect rect, string corner, double radiusPx)
    {
        var (sx, sy) = Inward(corner);
        // The dot follows the arc: at zero radius the corner is square and the dot
        // sits CornerDotInsetPx in; as the corner rounds it slides inwards with it.
        var offset = Math.Min(CornerDotInsetPx + radiusPx / 2, MaxRadiusPx(rect) - 3);
        var rel = HandlePoint(rect, corner);
        return new Point(rel.X + sx * offset, rel.Y + sy * offset);
    }
    /// <summary>Roundable targets show their dots, unless too small for them to be grabbed.</summary>
    static bool ShowsDots(CornerTarget t) => t.Roundable && Math.Min(t.Rect.Width, t.Rect.Height) >= CornerDotsMinSidePx;
    static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    string? DotAt(Point p)
    {
        if (CornerTool() is not { } t || !ShowsDots(t))
        {
            return null;
        }

        // Turning the pointer back by the target's angle lets the hit test work in the unrotated
        // frame.
        var local = Spin(t.Rect, p, -t.Deg);
        return Corners4.FirstOrDefault(c => Distance(DotLocal(t.Rect, c, RadiusPx(t, c)), local) <= CornerDotHitPx);
    }
    /// <summary>A click just outside a corner, near it, turns it.</summary>
    string? RotateZoneAt(Point p)
    {
        if (CornerTool() is not { } t)
        {
            return null;
        }

        var local = Spin(t.Rect, p, -t.Deg);
        // Only points outside the frame count, within 24 px of a corner, so a click inside stays a
        // move.
        return t.Rect.Contains(local) ? null : Corners4.FirstOrDefault(c => Distance(HandlePoint(t.Rect, c), local) <= RotateZonePx);
    }

    bool PressedCorner(PointerPressedEventArgs e, Point p)
    {
        // An element's own handle takes precedence over corner dots and rotation.
        if (CornerTool() is not { } t || ElementHandleAt(p) is not null)
        {
            return false;
        }
        if (DotAt(p) is { } dot)
        {
            Begin(GestureKind.Radius, p, e);
            _corner = dot;
            _radiusStartPx = RadiusPx(t, dot);
            _hoverDot = dot;
            return true;
        }
        // A divider near the corner wins over rotation.
        if (DividerAt(p) is null && RotateZoneAt(p) is { } corner)
        {
            Begin(GestureKind.Rotate, p, e);
            _corner = corner;
            _turnStartDeg = t.Deg;
            var c = t.Rect.Center;
            _turnFromRad = Math.Atan2(p.Y - c.Y, p.X - c.X);
            return true;
        }
        return false;
    }
    bool MovedCorner(Point p, KeyModifiers mods)
    {
        if (_gesture is not (GestureKind.Rotate or GestureKind.Radius))
        {
            return false;
        }
        if (CornerTool() is not { } t)
        {
            // Returning true still swallows the move, so nothing else starts mid-gesture.
            return true; // the element went; the gesture just ends, quietly
        }
        _cornerPointer = p;
        if (_gesture == GestureKind.Rotate)
        {
            var c = t.Rect.Center;
            // The angle swept around the middle since the press.
            var deg = Turn360(_turnStartDeg + (Math.Atan2(p.Y - c.Y, p.X - c.X) - _turnFromRad) * 180 / Math.PI);
            bool free = mods.HasFlag(KeyModifiers.Control) || mods.HasFlag(KeyModifiers.Meta);
            // Shift snaps to 15° steps; otherwise within 3° of a right angle it snaps to it,
            // unless Control or Meta asks for a free angle.
            if (mods.HasFlag(KeyModifiers.Shift))
            {
                deg = Math.Round(deg / 15) * 15;
            }
            else if (!free && Math.Abs(deg - Math.Round(deg / 90) * 90) <= RotateRestDeg)
            {
                deg = Math.Round(deg / 90) * 90;
            }
            // Rounding to a tenth of a degree can land on 180 or a whisker off zero, so the result
            // folds into range once more.
            deg = Turn360(Math.Round(deg, 1));
            if (t.Frame is { } f)
            {
                f.FrameRotationDeg = deg;
            }
            else
            {
                t.Element!.RotationDeg = deg;
            }
            _cornerChip = $"{deg:0.#}°";
            Cursor = EditCursors.Rotate(EditCursors.HandleDegrees(_corner) + deg);
            return true;
        }
        var (sx, sy) = Inward(_corner);
        var start = Spin(t.Rect, _pressAt, -t.Deg);
        var now = Spin(t.Rect, p, -t.Deg);
        // Travel along the corner's inward diagonal.
        double along = ((now.X - start.X) * sx + (now.Y - start.Y) * sy) / 2;
        // The radius never goes below 0 nor past a half circle of the shorter side.
        double px = Math.Clamp(_radiusStartPx + along * 2, 0, MaxRadiusPx(t.Rect));
        if (t.Frame is { } f2)
        {
            // Frame radii are stored in whole points; Alt sets all four corners to the same value.
            var pt = Math.Round(px / PxPerPt); // whole points
            bool all = mods.HasFlag(KeyModifiers.Alt);
            if (all)
            {
                f2.CornerRadiusTLPt = f2.CornerRadiusTRPt = f2.CornerRadiusBRPt = f2.CornerRadiusBLPt = pt;
            }
            else
            {
                switch (_corner)
                {
                    case "LT": f2.CornerRadiusTLPt = pt; break;
                    case "RT": f2.CornerRadiusTRPt = pt; break;
                    case "RB": f2.CornerRadiusBRPt = pt; break;
                    default: f2.CornerRadiusBLPt = pt; break;
                }
            }
            _cornerChip = all ? string.Format(Strings.PtAllFourCorners, pt) : string.Format(Strings.PtForAllFour, pt, OperatingSystem.IsMacOS() ? "⌥" : "Alt");
        }
        else
        {
            // Element radii snap to half millimetres: 3.3 mm becomes 3.5.
            double mm = Math.Round(px / PxPerMm * 2) / 2; // half millimetres
            t.Element!.CornerRadiusMm = mm;
            _cornerChip = $"{mm:0.#} mm";
        }
        return true;
    }
    /// <summary>-180..180; a whisker off zero folds to zero.</summary>
    static double Turn360(double degrees)
    {
        // Adding 540 before the second modulo keeps negative inputs positive: -190 gives 170, 190
        // gives -170.
        double d = ((degrees % 360) + 540) % 360 - 180;
        return Math.Abs(d) < 0.05 ? 0 : d;
    }

    void RenderCornerTools(DrawingContext context)
    {
        // Dots hide during rotation and moves, and show while a radius is dragged.
        if (CornerTool() is { } t && ShowsDots(t) && _gesture is GestureKind.None or GestureKind.Radius)
        {
            foreach (var corner in Corners4)
            {
                var p = Spin(t.Rect, DotLocal(t.Rect, corner, RadiusPx(t, corner)), t.Deg);
                bool lit = (corner == _hoverDot && _gesture == GestureKind.None)
                    || (_gesture == GestureKind.Radius && corner == _corner);
                double r = lit ? 5.5 : 4.3;
                context.DrawEllipse(lit ? Gold : Brushes.White, DotEdge, p, r, r);
                context.DrawEllipse(lit ? Brushes.White : DotEdge.Brush, null, p, 1.3, 1.3);
            }
        }
        // The value follows the pointer while the gesture runs.
        if ((_gesture is GestureKind.Rotate or GestureKind.Radius) && _travelled && _cornerChip.Length > 0)
        {
            DrawChip(context, _cornerChip, _cornerPointer + new Vector(18, 16), Brushes.White, 12);
        }
    }



    readonly List<PhotoBox> _selection = [];
    string _handle = "";
    Dictionary<string, FrameRect> _startRects = [];
    Dictionary<string, (double X, double Y)> _startCrops = [];
    FrameGestures.Feedback _feedback = FrameGestures.Feedback.None;
    string _corner = "";
    string _cornerChip = "";
    // ---- Rendering ----
    // Decoded pictures, within a 450 MB budget.
    PreviewPhotoCache _photos = new(1600, 471859200L);
    readonly object _renderLock = new();
    int _decodeWidth = 1600;
    List<string> _prefetch = [];
    IReadOnlyList<int> _highlightedProofNumbers = [];
    public Task Rendered { get; private set; } = Task.CompletedTask;
    readonly Stopwatch[] _neighbourFades = new Stopwatch[2];
    List<(string Id, Rect Rect)> _reflowFrom = [], _reflowTo = [];
    Dictionary<string, (double X, double Y)> _slideStart = [];

    double _zoom = 1;

    public SpreadView()
    {
        _renderer = new SpreadRenderer(_photos);
        ClipToBounds = true;
        AddHandler(PointerTouchPadGestureMagnifyEvent, OnMagnify, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Focusable = true;

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => ClearDropHover(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    public event Action<string>? Status;
    public event Action<PhotoBox, IReadOnlyList<string>, bool>? PhotosDropped;
    /// <summary>A picture to put inside the shape: (shape, paths).</summary>
    public event Action<ElementItem, IReadOnlyList<string>>? PhotosDroppedOnShape;
    /// <summary>A photo moved onto another: swap them.</summary>
    public event Action<PhotoBox, PhotoBox, bool>? SwapRequested;
    public event Action<PhotoBox?>? SelectionChanged;
    public event Action<Rect>? DisplayChanged;

    public Spread? Spread => _spread;
    public IReadOnlyDictionary<string, int> ProofNumbers
    {
        get => _proofNumbers;
        set { _proofNumbers = value; InvalidateVisual(); }
    }

    /// <summary>0..1, how strongly the file names show.</summary>
    public double FileNameOpacity { get => _fileNameOpacity; set { _fileNameOpacity = value; InvalidateVisual(); } }
    public int PhotoDecodeWidth
    {
        get => _decodeWidth;
        set
        {
            var width = Math.Clamp(value, 200, 4096);
            if (width == _decodeWidth) return;
            _decodeWidth = width;
            PreviewPhotoCache old;
            // Cache and renderer are swapped together under the render lock, so a render in
            // progress never pairs a new renderer with the old cache; the old cache is disposed
            // only after it is out of use.
            lock (_renderLock) { old = _photos; _photos = new PreviewPhotoCache(width, 471859200L); _renderer = new SpreadRenderer(_photos); }
            old.Dispose();
            ClearSlide();
            Refresh();
        }
    }
    /// <summary>Drops the decoded pictures and renders again.</summary>
    public void ForgetPhotos() { _photos.Clear(); Refresh(); }
    public Func<string, string>? FileNameOf { get; set; }
    public event Action? CollageMenuRequested;

    public IReadOnlyList<int>? HighlightedProofNumbers
    {
        get => _highlightedProofNumbers;
        // Null (the numbers shown with nothing to pick out) highlights none.
        set { _highlightedProofNumbers = value ?? []; InvalidateVisual(); }
    }
    /// <summary>A shared picture source the app gives this view.</summary>
    public IPhotoImageSource? QuickPhotos { get; set; }

    /// <summary>The pictures coming up, so they are decoded before the view shows them.</summary>
    public void Prefetch(IEnumerable<string> paths) =>
        _prefetch = paths.Where(path => !_photos.Contains(path)).Take(16).ToList();
    public PhotoBox? Selected => _selected;

    public void Select(PhotoBox? box)
    {
        _selected = box;
        _selection.Clear();
        if (box is not null) _selection.Add(box);
        InvalidateVisual();
        SelectionChanged?.Invoke(box);
    }

    public void Show(AlbumProject project, Spread spread)
    {
        // The same spread, or one with the same id, keeps what was measured and selected.
        bool sameSpread = _spread == spread || (_spread?.Id == spread.Id);
        _project = project;
        _spread = spread;
        if (!sameSpread)
        {
            _frameStale = true;
            _quickShown = false;
            // Raising the version marks any render still running as stale, so its result is
            // dropped.
            _version++; // a render still running is for the old spread
            ClearSlide();
        }
        // The selection is kept only when it is still an item of the spread shown.
        if (!sameSpread || _selected is null || !spread.Items.Contains(_selected)) _selected = null;
        KeepAdvancedStateFor(spread, sameSpread);
        RequestRender();
        DisplayChanged?.Invoke(Display());
    }

    public void Clear()
    {
        _project = null;
        _spread = null;
        _frame = null;
        _standIn = null;
        _fadeFrom = null;
        _reflowClock = null;
        _shownSpreadId = null;
        _frameStale = false;
        _selected = null;
        _version++;
        ClearSlide();
        KeepAdvancedStateFor(null, false);
        InvalidateVisual();
    }

    public void Refresh() => RequestRender();

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        RequestRender();
        DisplayChanged?.Invoke(Display());
    }
}
