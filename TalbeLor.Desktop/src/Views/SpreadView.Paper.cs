/*
 * Routes wheel and trackpad-pinch input for the spread editor into zoom, pan or native scrolling,
 * and paints the layers around the spread: a blueprint grid, a translucent bleed band and
 * centimetre rulers. The render methods share one convention: display is the spread's rectangle in
 * control pixels, and mm is pixels per millimetre, which RenderBlueprint derives itself from
 * display width over the album's spread width. Brushes and typefaces are static, so they are
 * created once for all instances. Small helper types name gesture kinds and the target of a
 * corner-radius edit.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Editor;
using TalbeLor.Rendering;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The live spread editor: paper, photo frames, bleed rendering, drag, pan and zoom.
/// </summary>
public sealed partial class SpreadView : Control
{
    // ---- brushes and faces -------------------------------------------------------------------

    private static readonly IBrush FrameGuide = new SolidColorBrush(Color.FromRgb(0x4D, 0xA3, 0xFF), 1);
    private static readonly IBrush CentreGuide = new SolidColorBrush(Color.FromRgb(0x39, 0xD3, 0x53), 1);
    private static readonly IBrush SpacingGuide = new SolidColorBrush(Color.FromRgb(0xF4, 0xC8, 0x4B), 1);
    private static readonly IBrush ReframeCyan = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE), 1);
    private static readonly IBrush ChipBack = new SolidColorBrush(Color.FromArgb(0xD8, 0x10, 0x12, 0x16), 1);
    /// <summary>
    /// Handle names run clockwise from the top-left corner; Corners4 keeps only the corners, in the
    /// same clockwise order.
    /// </summary>
    private static readonly string[] Handles = { "LT", "T", "RT", "R", "RB", "B", "LB", "L" };
    private static readonly string[] Corners4 = { "LT", "RT", "RB", "LB" };
    private static readonly IPen DotEdge = new Pen(new SolidColorBrush(Color.FromRgb(0x1A, 0x1D, 0x24), 1), 1.2);
    private static readonly IBrush Gold = new SolidColorBrush(Color.FromRgb(0xF2, 0xC2, 0x3E), 1);
    private static readonly Typeface UiFace = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
    private static readonly Typeface LabelFace = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    private static readonly IBrush LabelBack = new SolidColorBrush(Color.FromArgb(0xA6, 0x00, 0x00, 0x00), 1);
    private static readonly IBrush OrientationBrush = new SolidColorBrush(Color.FromArgb(0xC2, 0xF0, 0x6E, 0xA8), 1);
    private static readonly IBrush FoldBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35), 1);
    private static readonly IPen BadgePen = new Pen(new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF), 1), 1);
    private static readonly Typeface BadgeFace = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
    private static readonly Typeface InfoFace = new Typeface(new FontFamily("Georgia, Times New Roman, serif"), FontStyle.Italic, FontWeight.Bold, FontStretch.Normal);
    private static readonly IBrush BleedBand = new SolidColorBrush(Color.FromArgb(0x55, 0xE5, 0x48, 0x4D), 1);

    // ---- wheel / zoom / pan ------------------------------------------------------------------

    /// <summary>
    /// Custom wheel behaviour. Ctrl/Cmd wheel or Space zooms (in advanced mode the trackpad pinch gesture
    /// zooms too); at zoom 1x the wheel is left to native scrolling; Shift or a mostly horizontal wheel pans
    /// sideways; a plain wheel over a photo scrolls natively, anywhere else it pans vertically.
    /// </summary>
    private bool WheelView(PointerWheelEventArgs e)
    {
        var modifiers = e.KeyModifiers;
        // Control, Meta (Cmd on macOS) or a held Space all switch the wheel to zooming.
        bool toggled = modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta) || _spaceHeld;

        if (toggled)
        {
            // Each wheel unit multiplies by 1.15: a Delta.Y of 2 gives 1.3225, and -1 gives about
            // 0.870, so one notch in and one out cancel exactly.
            ZoomBy(Math.Pow(1.15, e.Delta.Y), e.GetPosition(this));
            e.Handled = true;
            return true;
        }

        // Returning false leaves the event unhandled so native scrolling gets it; returning true
        // means this method consumed it.
        if (_zoom <= 1.0)
            return false; // fit width: native vertical scrolling pans, nothing for us to do

        if (modifiers.HasFlag(KeyModifiers.Shift) || Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y))
        {
            // explicit sideways scrolling, or a trackpad momentum swipe whose horizontal axis dominates
            // (so a swipe that merely wobbles through vertical stays a clean vertical scroll)
            double dx = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
            PanBy(new Vector(dx * 60.0, 0));
            e.Handled = true;
            return true;
        }

        // Reached only above 1x zoom, with no zoom modifier and a mostly vertical wheel.
        var hovered = FrameAt(e.GetPosition(this));
        if (hovered is not null && HasPhoto(hovered))
            return false; // plain wheel over a photo: scroll the page natively, image stays put (like clicking)

        PanBy(new Vector(0, e.Delta.Y * 60.0)); // not over a photo: pan vertically
        e.Handled = true;
        return true;
    }

    private void OnMagnify(object? sender, PointerDeltaEventArgs e)
    {
        if (!_advanced)
            return;
        // trackpad pinch: Delta.X carries the incremental scale change
        ZoomBy(1.0 + e.Delta.X, e.GetPosition(this));
        e.Handled = true;
    }

    // ---- rendering: paper -------------------------------------------------------------------

    private void RenderBlueprint(DrawingContext context, Rect display)
    {
        // Uses the theme resource when it resolves to a brush; otherwise it builds a solid brush
        // of the fallback colour.
        IBrush FindBrush(string key, Color fallback) => this.FindResource(key) as IBrush ?? new SolidColorBrush(fallback, 1);

        // A positive spread width keeps the division below from dividing by zero.
        if (_project is not { Album: { SpreadWidthMm: > 0 } } || display.Width <= 0)
            return;

        context.FillRectangle(FindBrush("BlueprintBrush", Color.FromRgb(0x19, 0x2E, 0x45)), new Rect(Bounds.Size));
        // For example, a display 1200 px wide for a 600 mm spread gives 2 px per mm.
        double mm = display.Width / _project.Album.SpreadWidthMm;

        // grid step: the smallest round mm value spanning at least 11 px; every fifth line is major
        double step = new double[] { 1, 2, 5, 10, 20, 50, 100 }.FirstOrDefault(s => s * mm >= 11, 100) * mm;
        var minor = new Pen(FindBrush("BlueprintLineBrush", Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)), 1);
        var major = new Pen(FindBrush("BlueprintMajorLineBrush", Color.FromArgb(0x2C, 0xFF, 0xFF, 0xFF)), 1);

        // Starts at the first line at or left of the control's left edge, so the grid also covers
        // the area outside the spread. For example, display.X = -50 and step = 20 give floor(2.5)
        // = 2, putting the first line at x = -10.
        int firstX = (int)Math.Floor(-display.X / step);
        for (int i = firstX; display.X + i * step <= Bounds.Width; i++)
        {
            // Rounding and then adding 0.5 centres a 1 px line on a pixel so it stays sharp.
            double x = Math.Round(display.X + i * step) + 0.5;
            // The index counts from the spread's origin, so major lines stay anchored to it;
            // negative indices such as -5 still give a remainder of zero.
            context.DrawLine(i % 5 == 0 ? major : minor, new Point(x, 0), new Point(x, Bounds.Height));
        }
        int firstY = (int)Math.Floor(-display.Y / step);
        for (int i = firstY; display.Y + i * step <= Bounds.Height; i++)
        {
            double y = Math.Round(display.Y + i * step) + 0.5;
            context.DrawLine(i % 5 == 0 ? major : minor, new Point(0, y), new Point(Bounds.Width, y));
        }
    }

    private void RenderBleedBand(DrawingContext context, Rect display, double mm)
    {
        double bleedPx = ViewBleedMm * mm;
        if (bleedPx <= 0)
            return;
        // Grows each side by the bleed, giving the outer edge of the band.
        Rect spreadPageWide = display.Inflate(bleedPx);
        // one even-odd path: the outer bleed rectangle with the spread itself punched out -> the band
        var band = new PathGeometry();
        using (StreamGeometryContext g = band.Open())
        {
            // Under even-odd filling, the inner spread rectangle is enclosed twice, so it stays
            // unfilled and only the ring around it is painted.
            g.SetFillRule(FillRule.EvenOdd);
            g.BeginFigure(spreadPageWide.TopLeft, true);
            g.LineTo(spreadPageWide.TopRight, true);
            g.LineTo(spreadPageWide.BottomRight, true);
            g.LineTo(spreadPageWide.BottomLeft, true);
            g.EndFigure(true);
            g.BeginFigure(display.TopLeft, true);
            g.LineTo(display.TopRight, true);
            g.LineTo(display.BottomRight, true);
            g.LineTo(display.BottomLeft, true);
            g.EndFigure(true);
        }
        context.DrawGeometry(BleedBand, null, band);
        // Outlines the trim edge of the spread on top of the band.
        context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(0xC0, 0xE5, 0x48, 0x4D), 1), 1), display);
    }

    private void RenderRulers(DrawingContext context, Rect display, double mm)
    {
        if (!ShowRulers || _project is null)
            return;

        AlbumSettings album = _project.Album;
        context.FillRectangle(RulerBack, new Rect(0, 0, Bounds.Width, TopRulerPx));
        context.FillRectangle(RulerBack, new Rect(0, 0, LeftRulerPx, Bounds.Height));

        var pxPerCm = mm * 10.0;
        // Labels every n centimetres, where n is the smallest choice spanning at least 34 px: at
        // 20 px per cm, 1 cm is too narrow, so labels fall every 2 cm. The fallback is 50.
        int majorEvery = new[] { 1, 2, 5, 10, 20 }.FirstOrDefault(n => n * pxPerCm >= 34, 50);
        var tick = new Pen(RulerTick, 1);
        double bleedMm = ViewBleedMm;

        // Clipping to the strip right of the left ruler keeps top ticks out of the shared corner.
        using (context.PushClip(new Rect(LeftRulerPx, 0, Math.Max(0, Bounds.Width - LeftRulerPx), TopRulerPx)))
        {
            // x axis is page-local (0..SpreadWidth) and runs on into the bleed at either end
            for (int cm = (int)Math.Floor(-bleedMm / 10.0); cm * 10.0 <= album.SpreadWidthMm + bleedMm; cm++)
            {
                double x = display.X + cm * pxPerCm;
                bool major = cm % majorEvery == 0;
                context.DrawLine(tick, new Point(x, TopRulerPx), new Point(x, TopRulerPx - (major ? 8 : 4)));
                if (major)
                {
                    var t = new FormattedText(cm.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, UiFace, 9.5, RulerTick);
                    context.DrawText(t, new Point(x + 3, 1));
                }
                // Half-centimetre ticks appear only when a centimetre spans at least 24 px.
                if (pxPerCm >= 24)
                {
                    double half = x + pxPerCm / 2.0;
                    context.DrawLine(tick, new Point(half, TopRulerPx), new Point(half, TopRulerPx - 2.5));
                }
            }
        }

        // The vertical ruler repeats the same scheme over the page height, clipped below the top
        // ruler.
        using (context.PushClip(new Rect(0, TopRulerPx, LeftRulerPx, Math.Max(0, Bounds.Height - TopRulerPx))))
        {
            for (int cm = (int)Math.Floor(-bleedMm / 10.0); cm * 10.0 <= album.PageHeightMm + bleedMm; cm++)
            {
                double y = display.Y + cm * pxPerCm;
                bool major = cm % majorEvery == 0;
                context.DrawLine(tick, new Point(LeftRulerPx, y), new Point(LeftRulerPx - (major ? 8 : 4), y));
                if (major)
                {
                    var t = new FormattedText(cm.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, UiFace, 9.5, RulerTick);
                    context.DrawText(t, new Point(2, y + 2));
                }
                if (pxPerCm >= 24)
                {
                    double half = y + pxPerCm / 2.0;
                    context.DrawLine(tick, new Point(LeftRulerPx, half), new Point(LeftRulerPx - 2.5, half));
                }
            }
        }
    }

    // ---- helper types ------------------------------------------------------------------------

    private sealed class NoTransform : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Targets either a frame or an element. When Frame is null, Element must be non-null, because
    /// Roundable dereferences it.
    /// </summary>
    private readonly record struct CornerTarget(PhotoBox? Frame, ElementItem? Element, Rect Rect, double Deg)
    {
        /// <summary>
        /// Only rectangular shapes can be rounded; a frame's mask shape is normalised before the
        /// comparison.
        /// </summary>
        public bool Roundable => Frame is null
            ? Element!.Shape == "rectangle"
            : FrameStyle.NormalizeMaskShape(Frame.MaskShape) == "rectangle";
    }

    /// <summary>
    /// None is the default value, so a fresh field of this type means no gesture is in progress.
    /// </summary>
    private enum GestureKind
    {
        None,
        Move,
        Resize,
        GroupResize,
        Divider,
        Pan,
        Swap,
        MoveText,
        MoveElement,
        ResizeElement,
        Rotate,
        Radius,
        ShapeStart,
        ShapeEnd,
        ShapeScale,
    }
}
