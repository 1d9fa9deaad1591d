using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Desktop.Services;
using TalbeLor.Editor;
using TalbeLor.Core.Models;
using TalbeLor.Rendering;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SkiaSharp;
using System.Threading.Tasks;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

public sealed partial class SpreadView : Control
{
    /// <summary>
    /// Whether the spread about to be shown moved, added or dropped a box against the
    /// geometry on screen, so the change should reflow rather than simply appear.
    /// </summary>
    private bool ReflowsFromShown(TalbeLor.Core.Models.Spread spread, List<(string Id, Rect Rect)> geometry)
    {
        // A rotated picture rules the crossfade out.
        if (_advanced || _frameStale || _frame is null || _shownSpreadId != spread.Id || _shownGeometry is not {} shown
            || spread.Items.Any(b => Math.Abs(b.FrameRotationDeg) > 0.05)) return false;
        // Once the counts match, finding every shown id again also means no box was added, since
        // ids map one to one.
        if (shown.Count != geometry.Count) return true;
        for (int i = 0; i < shown.Count; i++)
        {
            var (id, rect) = shown[i];
            // Boxes are compared by id, not by position in the list, so reordering alone does not
            // trigger a reflow. A box whose id is missing, or whose edges moved more than 0.3 mm,
            // does.
            var match = geometry.FirstOrDefault(g => g.Id == id);
            if (match.Item1 is null || Math.Abs(rect.X - match.Item2.X) > 0.3 || Math.Abs(rect.Y - match.Item2.Y) > 0.3
                || Math.Abs(rect.Width - match.Item2.Width) > 0.3 || Math.Abs(rect.Height - match.Item2.Height) > 0.3) return true;
        }
        return false;
    }

    private void StartReflow(Bitmap bare, List<(string Id, Rect Rect)> to)
    {
        _reflowBare = bare;
        _reflowOld = _frame;
        _reflowOldBleedMm = _frameBleedMm;
        _reflowFrom = _shownGeometry ?? new();
        _reflowTo = to;
        _reflowClock = Stopwatch.StartNew();
        EnsureTicking();
    }

    private bool ReflowShown()
    {
        EndReflowIfDone();
        return Reflowing;
    }

    /// <summary>Releases the reflow's two bitmaps once the last staggered box has finished - checked only while a paint asks.</summary>
    private void EndReflowIfDone()
    {
        if (_reflowClock is { } clock && clock.Elapsed.TotalMilliseconds > ReflowMs + ReflowStaggerMaxMs)
        {
            _reflowClock = null;
            _reflowBare = null;
            _reflowOld = null;
        }
    }

    /// <summary>The reflow: this page's render behind, then a per-box crossfade from each box's old geometry to its new one, staggered by the box's order.</summary>
    private void RenderReflow(DrawingContext context, Rect display, Rect imageRect)
    {
        if (_reflowBare is null || _frame is null || _project is null || _reflowClock is not { } clock) return;
        context.DrawImage(_reflowBare, new Rect(0, 0, _reflowBare.PixelSize.Width, _reflowBare.PixelSize.Height), imageRect);
        var album = _project.Album;
        var mm = display.Width / album.SpreadWidthMm;
        var ms = clock.Elapsed.TotalMilliseconds;
        // Cubic ease-out: t = 0.5 gives 1 - 0.5^3 = 0.875, so most of the motion happens early and
        // it settles slowly.
        double Ease(double t) { t = Math.Clamp(t, 0, 1); return 1 - Math.Pow(1 - t, 3); }
        Rect P(Rect mmRect) => new(display.X + mmRect.X * mm, display.Y + mmRect.Y * mm, mmRect.Width * mm, mmRect.Height * mm);
        Rect Scaled(Rect rect, double scale) => new(rect.Center.X - rect.Width * scale / 2, rect.Center.Y - rect.Height * scale / 2, rect.Width * scale, rect.Height * scale);

        // Boxes that have left fade out while folding down - slow enough to read.
        if (_reflowOld is not null)
        {
            foreach (var (photoId, r0) in _reflowFrom)
            {
                if (_reflowTo.Any(t => t.Id == photoId)) continue;
                // Leaving boxes finish at 70% of ReflowMs, shrinking to 82% of their size as they
                // fade out.
                var t = Ease(ms / (ReflowMs * 0.7));
                using var _ = context.PushOpacity(1 - t);
                context.DrawImage(_reflowOld, PixelRectInFrame(_reflowOld, _reflowOldBleedMm, r0, album), Scaled(P(r0), 1 - 0.18 * t));
            }
        }
        var i = 0;
        foreach (var (photoId, to) in _reflowTo)
        {
            // Boxes start 28 ms apart in list order, capped at ReflowStaggerMaxMs: the fifth box
            // waits 112 ms, and a long list stops spreading out once it reaches the cap.
            var delay = Math.Min(i++ * ReflowStaggerMs, ReflowStaggerMaxMs);
            // A negative time clamps to zero inside Ease, so a box that has not started yet is
            // drawn at its old geometry, or fully transparent if it is new.
            var t = Ease((ms - delay) / ReflowMs);
            var sourcePx = PixelRectInFrame(_frame, _frameBleedMm, to, album);
            var toOnScreen = P(to);
            // A box is matched to its old geometry by id; the default tuple has a null Id, which
            // marks a box that has just arrived.
            var old = _reflowFrom.FirstOrDefault(f => f.Id == photoId);
            if (old.Item1 is not null)
            {
                var r0 = P(old.Item2);
                var box = new Rect(r0.X + (toOnScreen.X - r0.X) * t, r0.Y + (toOnScreen.Y - r0.Y) * t,
                                   r0.Width + (toOnScreen.Width - r0.Width) * t, r0.Height + (toOnScreen.Height - r0.Height) * t);
                context.DrawImage(_frame, sourcePx, box);
            }
            else
            {
                // A new image arrives by fading up on a slight scale.
                using var _ = context.PushOpacity(t);
                context.DrawImage(_frame, sourcePx, Scaled(toOnScreen, 0.86 + 0.14 * t));
            }
        }
    }

    /// <summary>Where a box given in millimetres lies in a rendered frame's own pixels: the frame
    /// carries <paramref name="bleedMm"/> of bleed around the spread on every side.</summary>
    private static Rect PixelRectInFrame(Bitmap frame, double bleedMm, Rect mmRect, AlbumSettings album)
    {
        double perMm = frame.PixelSize.Width / (album.SpreadWidthMm + 2 * bleedMm);
        return new Rect((mmRect.X + bleedMm) * perMm, (mmRect.Y + bleedMm) * perMm, mmRect.Width * perMm, mmRect.Height * perMm);
    }

    /// <summary>Bakes a move's two pictures on a thread of its own - the spread without the moved boxes, and the moved boxes alone - so a drag can slide one over the other until the commit renders for real.</summary>
    private void StartSlide(IReadOnlyCollection<string> ids)
    {
        ClearSlide();
        if (_project is null || _spread is null || ids.Count == 0 || Bounds.Width < 10) return;
        var token = _slideToken;
        _slidePending = true;
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var display = Display();
        // The bake width is clamped to 64 to 4096 device pixels, so very small or very large views
        // stay within a usable bitmap size.
        var pixelWidth = Math.Clamp((int)Math.Round(display.Width * scale), 64, 4096);
        var bleedMm = ViewBleedMm;
        var rect = display.Inflate(bleedMm * PxPerMm);   // the bleed-inflated rect, so offsetting the picture by the model's delta lands it where the real box will be
        var project = _project;
        var back = _spread.Clone();
        back.Items.RemoveAll(b => ids.Contains(b.Id));     // every other layer is still there
        var alone = _spread.Clone();
        alone.Items.RemoveAll(b => !ids.Contains(b.Id));   // the moved boxes alone, with no texts or elements
        alone.Texts.Clear();
        alone.Elements.Clear();
        // Start positions are recorded before the bake. SlideOffset then reads the live delta
        // against them, so movement that happens during the bake is still applied.
        var start = _spread.Items.Where(b => ids.Contains(b.Id)).ToDictionary(b => b.Id, b => (b.XMm, b.YMm));
        _ = Task.Run(() =>
        {
            SKBitmap backBitmap = null, picture = null;
            try
            {
                // The lock is shared with the real render, so the bake waits for it. The token is
                // checked only after the lock is taken, which means a bake that a newer drag has
                // superseded never renders at all.
                lock (_renderLock)    // the real render is in flight: queue behind it, and a newer drag's own bake is skipped once the token moves on
                {
                    if (token != _slideToken) return;
                    backBitmap = _renderer.RenderPreview(project, back, pixelWidth, null, null, bleedMm > 0, solidBleed: true);
                    picture = _renderer.RenderPreview(project, alone, pixelWidth, null, null, bleedMm > 0, solidBleed: true, coreOnly: true);
                }
            }
            catch (Exception exception)
            {
                Log.Error("slide pictures failed", exception);  // the drag still moves the real render at commit; nothing is lost, so no alert
            }
            // This is posted even on failure, so the pending flag always clears on the UI thread.
            // The using blocks dispose the SKBitmaps whichever path returns, after ToAvalonia has
            // converted them.
            Dispatcher.UIThread.Post(() =>
            {
                using (backBitmap)
                using (picture)
                {
                    if (token != _slideToken) return;   // a newer gesture started while this bake ran
                    _slidePending = false;
                    if (backBitmap is null || picture is null)
                    {
                        RequestRender();    // no fallback frame worth drawing - the next real render gets there
                        return;
                    }
                    _slideBack = BitmapBridge.ToAvalonia(backBitmap);
                    _slidePicture = BitmapBridge.ToAvalonia(picture);
                    _slideStart = start;
                    _slideRect = rect;
                    // Mid-move pictures that do not answer the live offset are of no use: drop them and let the real render catch up.
                    if (!SlideOffset().HasValue && _gesture == GestureKind.Move)
                    {
                        ClearSlide();
                        RequestRender();
                        return;
                    }
                    InvalidateVisual();   // only now - the first time anything differs from the intact frame
                }
            });
        });
    }

    private void ClearSlide()
    {
        // Bumping the token invalidates any bake still in flight, both inside the lock and in the
        // posted callback.
        _slideToken++;
        _slidePending = false;
        _slideHeld = false;
        _slideBack = null;
        _slidePicture = null;
        _slideStart = new();
    }

    /// <summary>The live move's pixel delta - or null when the live picture cannot be told apart from stale ones, in which case the caller keeps the intact frame everywhere: a fresh picture is only ever used when every one of them agrees.</summary>
    private Vector? SlideOffset()
    {
        if (_slidePicture is null || _slideBack is null || _spread is null || _project is null
            || (_gesture != GestureKind.Move && !_slideHeld)) return null;   // settled: once unheld the next render has caught up
        var display = Display();
        var rect = display.Inflate(ViewBleedMm * PxPerMm);
        // The pictures were baked for one on-screen rect. If a zoom, pan or resize has moved it by
        // more than half a pixel, the offset would place them wrongly.
        if (Math.Abs(rect.X - _slideRect.X) > 0.5 || Math.Abs(rect.Y - _slideRect.Y) > 0.5
            || Math.Abs(rect.Width - _slideRect.Width) > 0.5) return null;
        (double X, double Y)? delta = null;
        foreach (var (id, (sx, sy)) in _slideStart)
        {
            var box = _spread.Items.FirstOrDefault(b => b.Id == id);
            if (box is null) return null;
            var d = (box.XMm - sx, box.YMm - sy);
            // Every moved box has to share one delta within 0.01 mm. If they disagree, a single
            // translated picture cannot represent them all.
            if (delta is {} previous && (Math.Abs(previous.Item1 - d.Item1) > 0.01 || Math.Abs(previous.Item2 - d.Item2) > 0.01)) return null;
            delta = d;
        }
        if (delta is not {} dm) return null;
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var mm = PxPerMm;
        // The offset is rounded to whole device pixels and then converted back. At 2x scaling, 3.3
        // px becomes 6.6 device px, rounds to 7, and gives 3.5, so the picture is not drawn
        // blurred by resampling.
        return new Vector(Math.Round(dm.Item1 * mm * scale) / scale, Math.Round(dm.Item2 * mm * scale) / scale);
    }

    /// <summary>True while the live picture answers this frame - so during a move its repaints do not bake the full composite, and after it, the commit's render can.</summary>
    private bool SlideCarries()
    {
        if (_gesture != GestureKind.Move) return false;
        if (_slidePending) return true;   // its pictures are rendering off-thread: keep drawing the intact frame, which nothing has moved from, and keep asking until they land
        if (_slidePicture is null) return false;
        if (SlideOffset() is not null) return true;
        ClearSlide();   // mid-move, but the live picture no longer answers - drop it so repaints stop trying
        return false;
    }

    /// <summary>Draws the spread without the moved boxes, then the moved boxes offset by the live move; false when the pictures do not answer this frame.</summary>
    private bool RenderSlide(DrawingContext context, Rect imageRect)
    {
        if (SlideOffset() is not {} delta || _slideBack is null || _slidePicture is null) return false;
        // The moved picture is drawn above everything else on the spread.
        context.DrawImage(_slideBack, new Rect(0, 0, _slideBack.PixelSize.Width, _slideBack.PixelSize.Height), OnPixels(imageRect, _slideBack));
        context.DrawImage(_slidePicture, new Rect(0, 0, _slidePicture.PixelSize.Width, _slidePicture.PixelSize.Height),
            OnPixels(imageRect, _slidePicture).Translate(delta));
        return true;
    }

    public event System.Action<TalbeLor.Core.Models.PhotoBox, string>? WarningClicked;
    public List<(TalbeLor.Core.Models.PhotoBox Box, string Kind, Rect Rect)> WarningBadges()
    {
        var badges = new List<(TalbeLor.Core.Models.PhotoBox, string, Rect)>();
        if (_project is null || _spread is null) return badges;
        // One point in screen pixels.
        var pxPerPt = PxPerPt;
        foreach (var box in _spread.Items)
        {
            if (box.IsHidden || box.WidthMm <= 0) continue;
            var photo = PhotoOf(box);
            if (photo is null) continue;
            bool Face() => FoldGuard.FaceAtRisk(_project.Album.SpreadWidthMm, box, photo);
            var rect = ScreenRect(box);
            // Boxes under 36 px on either side get no badges, since two 18 px dots would not fit.
            if (rect.Width < 2 * BadgeSize || rect.Height < 2 * BadgeSize) continue;
            var rounded = FrameStyle.NormalizeMaskShape(box.MaskShape) == "rectangle";
            var y = rect.Bottom - BadgeSize - BadgeMargin;
            // How far a badge sits in from its corner: clear of the corner's rounding, never past the box's middle.
            double Beside(double radiusPt) => Math.Clamp(Math.Max(BadgeBesidePx, (rounded ? radiusPt * pxPerPt : 0) + CornerDotInsetPx), CornerDotInsetPx, Math.Max(CornerDotInsetPx, rect.Width / 2 - BadgeSize / 2 - 2));
            if (OrientationClassifier.IsMismatch(photo.WidthPx, photo.HeightPx, box.WidthMm, box.HeightMm))
                badges.Add((box, OrientationWarning, new Rect(rect.Right - Beside(box.CornerRadiusBRPt) - BadgeSize / 2, y, BadgeSize, BadgeSize)));
            if (Face())
                badges.Add((box, FoldWarning, new Rect(rect.X + Beside(box.CornerRadiusBLPt) - BadgeSize / 2, y, BadgeSize, BadgeSize)));
        }
        return badges;
    }
    private PhotoAsset? PhotoOf(PhotoBox box)
    {
        var id = box.PhotoId;
        return id is null ? null : _project?.Photos.FirstOrDefault(p => p.Id == id);
    }
    private (TalbeLor.Core.Models.PhotoBox Box, string Kind)? BadgeAt(Point p)
    {
        foreach (var (box, kind, rect) in WarningBadges())
        {
            // A small margin around the 18px dot, so a click near it still opens the popover.
            var hit = rect.Inflate(2);
            if (hit.Contains(p)) return (box, kind);
        }
        return null;
    }
    private bool PressedBadge(Point p)
    {
        if (BadgeAt(p) is not (var box, var kind)) return false;
        WarningClicked?.Invoke(box, kind);
        return true;
    }
    /// <summary>The badge's explanation as a hover tooltip - the dot is too small to carry it.</summary>
    private void HoverBadge(Point p)
    {
        var tip = BadgeAt(p) is (_, var kind)
            ? kind switch
            {
                OrientationWarning => Strings.OrientationMismatchClickForDetails, FoldWarning => Strings.ADetectedFaceSitsCloseToTheSpreadSCentreFold,
                _ => null,
            }
            : null;
        // The tooltip is only touched when the text changes, so moving within one badge does not
        // reset it.
        if (tip == _badgeTip) return;
        _badgeTip = tip;
        ToolTip.SetTip(this, tip);
        if (tip is null) ToolTip.SetIsOpen(this, false);
    }
    private void RenderWarnings(DrawingContext context)
    {
        foreach (var (_, kind, rect) in WarningBadges())
        {
            var face = kind == FoldWarning;
            context.DrawEllipse(face ? FoldBrush : OrientationBrush, BadgePen, rect.Center, BadgeSize / 2, BadgeSize / 2);
            var glyph = new FormattedText(face ? "!" : "i", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face ? BadgeFace : InfoFace, face ? 11 : 12, Brushes.White);
            context.DrawText(glyph, new Point(rect.Center.X - glyph.Width / 2, rect.Center.Y - glyph.Height / 2));
        }
    }
    // The theme's field and dim-text brushes; the fallbacks cover a detached control.
    private IBrush RulerBack => this.FindResource("FieldBrush") as IBrush ?? Brushes.Black;
    private IBrush RulerTick => this.FindResource("DimTextBrush") as IBrush ?? Brushes.Gray;

    public event Action<double>? ZoomChanged;
    public double Zoom => _zoom;

    private bool ShowRulers => _advanced;

    /// <summary>The bleed the view shows around the spread, in mm - only in Advanced with guides on; the fit grows by it.</summary>
    private double ViewBleedMm => _advanced && _showGuides && _project is not null ? Math.Max(0, _project.Album.BleedMm) : 0;

    /// <summary>Zooms about a screen point (null = the centre of the fit area), keeping that point where it is on screen.</summary>
    public void ZoomBy(double factor, Point? anchor = null)
    {
        if (_project is null) return;
        var display = Display();
        var p = anchor ?? FitArea().Center;
        // The factor is rounded to 4 places so repeated steps do not drift, and clamped between
        // MinZoom and 4. If the clamp leaves the zoom unchanged, the method returns without any
        // work.
        var z = Math.Clamp(Math.Round(_zoom * factor, 4), MinZoom, MaxZoom);
        if (Math.Abs(z - _zoom) < 1E-6) return;
        // The anchor's fractional position in the current display is taken before the zoom
        // changes. It is then used to rebuild the pan so that point stays fixed on screen; an
        // empty display falls back to the centre.
        double u = display.Width > 0 ? (p.X - display.X) / display.Width : 0.5, v = display.Height > 0 ? (p.Y - display.Y) / display.Height : 0.5;
        _zoom = z;
        var fit = FitRect();
        var w = fit.Width * z;
        var h = fit.Height * z;
        var px = p.X - u * w;
        var py = p.Y - v * h;
        // The pan is measured as the zoomed rect's centre offset from the fit centre, matching how
        // ClampPan bounds it.
        _pan = new Vector(px + w / 2 - fit.Center.X, py + h / 2 - fit.Center.Y);
        ClampPan();
        AfterViewChange();
    }

    public void ZoomTo(double zoom) => ZoomBy(zoom / _zoom);
    public void ResetZoom()
    {
        if (_zoom == 1 && _pan == default) return;
        _zoom = 1;
        _pan = default;
        AfterViewChange();
    }
    private void AfterViewChange()
    {
        RequestRender();
        DisplayChanged?.Invoke(Display());
        ZoomChanged?.Invoke(_zoom);
    }

    private void PanBy(Vector delta)
    {
        // Below 100% zoom the spread stays centred, so panning is ignored.
        if (_zoom <= 1) return;
        _pan += delta;
        ClampPan();
        InvalidateVisual();
        DisplayChanged?.Invoke(Display());
    }

    /// <summary>Keeps a zoomed spread within reach: the pan may run at most half a fit past the zoomed spread's own overhang. At 100% or less the spread stays centred.</summary>
    private void ClampPan()
    {
        var fit = FitRect();
        // Allowed pan is the zoomed overhang plus a quarter of the fit width. At zoom 2 with a 400
        // px fit, that is 200 + 100 = 300 px either way.
        var px = Math.Max(0, (fit.Width * _zoom - fit.Width) / 2 + fit.Width / 2 * 0.5);
        var py = Math.Max(0, (fit.Height * _zoom - fit.Height) / 2 + fit.Height / 2 * 0.5);
        _pan = _zoom <= 1 ? default : new Vector(Math.Clamp(_pan.X, -px, px), Math.Clamp(_pan.Y, -py, py));
    }

    private Rect FitArea()
    {
        var leftRuler = ShowRulers ? LeftRulerPx : 0;
        var topRuler = ShowRulers ? TopRulerPx : 0;
        var x = leftRuler + 16;
        var y = topRuler + 16;
        var w = Math.Max(0, Bounds.Width - leftRuler - 32);
        // The bottom keeps room for the badges that sit inside the box's lower edge.
        var h = Math.Max(0, Bounds.Height - topRuler - 16 - BadgeBesidePx);
        return new Rect(x, y, w, h);
    }

    private Rect FitRect()
    {
        var album = _project!.Album;
        var area = FitArea();
        var b = ViewBleedMm;
        var w = album.SpreadWidthMm + 2 * b;
        // The height is at least 1, so the division above never runs on zero.
        var h = Math.Max(1, album.PageHeightMm + 2 * b);
        var room = NeighbourRoom(area.Width);
        // Pixels per mm is the smaller of the width and height ratios. The width is reduced by the
        // neighbour room on both sides and the bleed counts in the fitted size, but the returned
        // rect covers only the trimmed spread.
        var mm = Math.Max(0, Math.Min((area.Width - 2 * room) / w, area.Height / h));
        var pw = album.SpreadWidthMm * mm;
        var ph = album.PageHeightMm * mm;
        return new Rect(area.X + (area.Width - pw) / 2, area.Y + (area.Height - ph) / 2, pw, ph);
    }

    public bool SpaceHeld => _spaceHeld;

    /// <summary>Held while space is down, in Advanced only; shows the hand cursor.</summary>
    public void HoldSpace(bool held)
    {
        // Holding space is refused outside Advanced. Releasing it is always allowed, so the hand
        // cursor cannot get stuck.
        if (_spaceHeld == held || (held && !_advanced)) return;
        _spaceHeld = held;
        Cursor = held ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_advanced && e.Key == Key.Space) { HoldSpace(true); e.Handled = true; return; }
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.Key == Key.Space && _spaceHeld) { HoldSpace(false); e.Handled = true; return; }
        base.OnKeyUp(e);
    }

    /// <summary>Pan start - middle button anywhere, or space+drag.</summary>
    private bool PressedPan(PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Panning is only possible in Advanced and above 100% zoom; in any other case the press
        // falls through to the normal gestures.
        if (!_advanced || _zoom <= 1 || !(point.Properties.IsMiddleButtonPressed || (_spaceHeld && point.Properties.IsLeftButtonPressed))) return false;
        _panning = true;
        _panFrom = e.GetPosition(this);
        _panStart = _pan;
        // Capturing the pointer keeps the move and release events coming to this control even when
        // the pointer leaves its bounds.
        e.Pointer.Capture(this);
        e.Handled = true;
        return true;
    }

    private bool MovedPan(PointerEventArgs e)
    {
        if (!_panning) return false;
        var p = e.GetPosition(this);
        // The pan is rebuilt from the press-time values rather than added step by step, so
        // clamping at an edge does not drift the grab point.
        _pan = _panStart + (p - _panFrom);
        ClampPan();
        InvalidateVisual();
        DisplayChanged?.Invoke(Display());
        return true;
    }

    private bool ReleasedPan(PointerReleasedEventArgs e)
    {
        if (!_panning) return false;
        _panning = false;
        e.Pointer.Capture(null);
        RequestRender(); // settle the panned-in area with a full render
        return true;
    }
}
