using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Hand-drawn pointers for the photo-edit surface. The shapes are kept in
/// one place (<see cref="DrawSelect"/>, <see cref="DrawMove"/>) so the live
/// cursors and <see cref="Sheet"/> can never drift apart.
///
/// Where the OS has a matching pointer (the straight resize arrows, the
/// diagonal ones and the four-way arrow on Windows), that one is used.
/// </summary>
internal static partial class EditCursors
{
    /// <summary>
    /// Every drawn cursor is this many pixels square, and the Centre hot spot at (16, 16) assumes
    /// it.
    /// </summary>
    private const int Size = 32;

    /// <summary>The default pointer, for where no edit control is.</summary>
    public static Cursor Select => Get("select", () => Drawn(DrawSelect, ArrowTip));

    /// <summary>A four-way arrow, for moving: the OS's own on Windows.</summary>
    public static Cursor Move => OperatingSystem.IsWindows()
        ? System(StandardCursorType.SizeAll)
        : Get("move", () => Drawn(DrawMove, Centre));

    /// <summary>
    /// Drawn on every OS; there is no system pointer for a rounded corner.
    /// </summary>
    public static Cursor Radius => Get("radius", () => Drawn(DrawRadius, ArrowTip));

    /// <summary>The double arrow along a resize handle's pointing direction,
    /// snapped to the OS's straight and, on Windows, diagonal arrows.</summary>
    public static Cursor Resize(double degrees)
    {
        // A period of 180 folds opposite handles together: 270 becomes 90 and 225 becomes 45,
        // since a double arrow looks the same either way.
        var step = Step(degrees, 180);
        return step switch
        {
            0 => System(StandardCursorType.SizeWestEast),
            90 => System(StandardCursorType.SizeNorthSouth),
            45 when OperatingSystem.IsWindows() => System(StandardCursorType.TopLeftCorner),
            135 when OperatingSystem.IsWindows() => System(StandardCursorType.TopRightCorner),
            _ => Get($"resize{step}", () => Drawn(c => DrawResize(c, step), Centre)),
        };
    }

    /// <summary>The double arc at a rotate handle's angle: you go round.</summary>
    public static Cursor Rotate(double degrees)
    {
        // Unlike resize, rotate keeps the full circle, because the arc faces out from its handle
        // and so differs on opposite sides.
        var step = Step(degrees, 360);
        return Get($"rotate{step}", () => Drawn(c => DrawRotate(c, step), Centre));
    }

    /// <summary>The degrees out from the centre a named handle sits at,
    /// clockwise from east, y pointing down the screen.</summary>
    public static double HandleDegrees(string handle) => handle switch
    {
        "R" => 0,
        "RB" => 45,
        "B" => 90,
        "LB" => 135,
        "L" => 180,
        "LT" => 225,
        "T" => 270,
        _ => 315, // "RT"
    };

    /// <summary>Every drawn shape at double size, on a light row and a dark
    /// row, so the shapes can be checked by eye.</summary>
    internal static RenderTargetBitmap Sheet()
    {
        // These are the shapes the live cursors draw, so a change to a drawing shows up here as
        // well.
        var shapes = new List<Action<DrawingContext>>
        {
            DrawSelect, DrawMove, DrawRadius,
            c => DrawResize(c, 45), c => DrawResize(c, 135), c => DrawResize(c, 30),
            c => DrawRotate(c, 45), c => DrawRotate(c, 135), c => DrawRotate(c, 225), c => DrawRotate(c, 315),
        };
        // Each shape is drawn at twice the 32 pixel size, 64 pixels, with an 8 pixel margin, which
        // fills an 80 pixel tile.
        const int tile = 80;
        var bitmap = new RenderTargetBitmap(new PixelSize(shapes.Count * tile, tile * 2));
        using var context = bitmap.CreateDrawingContext();
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xEE, 0xEC, 0xE8)), null,
            new Rect(0, 0, shapes.Count * tile, tile));
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x22, 0x24, 0x2A)), null,
            new Rect(0, tile, shapes.Count * tile, tile));
        // Each shape is drawn twice, over the light row and then the dark one, to show that the
        // white edge keeps it visible on both.
        for (var row = 0; row < 2; row++)
            for (var i = 0; i < shapes.Count; i++)
                using (context.PushTransform(
                           Matrix.CreateScale(2, 2) * Matrix.CreateTranslation(i * tile + 8, row * tile + 8)))
                    shapes[i](context);
        return bitmap;
    }

    // --- the drawings ---

    /// <summary>An arrow with a small box beside it.</summary>
    private static void DrawSelect(DrawingContext c)
    {
        Arrow(c);
        Shape(c, new RectangleGeometry(new Rect(18, 19, 6, 6)));
    }

    /// <summary>A four-way arrow, for grabbing a shape and moving it.</summary>
    private static void DrawMove(DrawingContext c)
        => Shape(c, Polygon((16, 4), (20.5, 9), (17.6, 9), (17.6, 14.4), (23, 14.4), (23, 11.5),
            (28, 16), (23, 20.5), (23, 17.6), (17.6, 17.6), (17.6, 23), (20.5, 23),
            (16, 28), (11.5, 23), (14.4, 23), (14.4, 17.6), (9, 17.6), (9, 20.5),
            (4, 16), (9, 11.5), (9, 14.4), (14.4, 14.4), (14.4, 9), (11.5, 9)));

    /// <summary>An arrow beside a rounded corner.</summary>
    private static void DrawRadius(DrawingContext c)
    {
        Arrow(c);
        var corner = new StreamGeometry();
        using (var path = corner.Open())
        {
            path.BeginFigure(new Point(17, 29), false);
            path.LineTo(new Point(17, 25), true);
            path.ArcTo(new Point(23, 19), new Avalonia.Size(6, 6), 0, false, SweepDirection.Clockwise, true);
            path.LineTo(new Point(28, 19), true);
            path.EndFigure(false);
        }
        // A wide white stroke goes down first and the thinner ink line goes on top, so the corner
        // stays visible on any background.
        c.DrawGeometry(null, new Pen(Brushes.White, 4.4,
            lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), corner);
        c.DrawGeometry(null, new Pen(Ink, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), corner);
    }

    /// <summary>A double headed arrow, turned to the handle's direction.</summary>
    private static void DrawResize(DrawingContext c, int step)
    {
        using (Turned(c, step))
            Shape(c, Polygon((4, 16), (10, 10), (10, 14), (22, 14), (22, 10),
                (28, 16), (22, 22), (22, 18), (10, 18), (10, 22)));
    }

    /// <summary>Turns what is drawn next by <paramref name="step"/> degrees about the tile's centre, until disposed.</summary>
    private static DrawingContext.PushedState Turned(DrawingContext c, int step) =>
        c.PushTransform(Matrix.CreateTranslation(-Size / 2.0, -Size / 2.0)
            * Matrix.CreateRotation(step * Math.PI / 180)
            * Matrix.CreateTranslation(Size / 2.0, Size / 2.0));

    /// <summary>An arc with a head at each end, turned to the handle's angle.</summary>
    private static void DrawRotate(DrawingContext c, int step)
    {
        // A point on a circle of radius 10 around (11, 16); the arc sits left of the tile's centre
        // so its heads fit inside 32 pixels.
        static Point At(double degrees) => new(
            11 + 10 * Math.Cos(degrees * Math.PI / 180),
            16 + 10 * Math.Sin(degrees * Math.PI / 180));

        static Vector Away(double degrees, int way)
        {
            var radians = degrees * Math.PI / 180;
            // This is the tangent at that angle, and way sets which end of the arc a head points
            // off along.
            return new Vector(-Math.Sin(radians), Math.Cos(radians)) * way;
        }

        // a head: its tip where the arc stops, its base a bit behind, seen
        // along the way it travels
        Geometry Head(Point at, Vector dir)
        {
            var side = new Vector(-dir.Y, dir.X);
            var tip = at + dir * 5;
            // The base sits 0.8 back along the arc so the head overlaps the stroke with no gap
            // where they meet.
            var behind = at - dir * 0.8;
            return Polygon(
                (tip.X, tip.Y),
                (behind.X + side.X * 4.2, behind.Y + side.Y * 4.2),
                (behind.X - side.X * 4.2, behind.Y - side.Y * 4.2));
        }

        using (Turned(c, step))
        {
            var start = At(-50);
            var end = At(50);
            var arc = new StreamGeometry();
            using (var path = arc.Open())
            {
                path.BeginFigure(start, false);
                path.ArcTo(end, new Avalonia.Size(10, 10), 0, false, SweepDirection.Clockwise, true);
                path.EndFigure(false);
            }
            var heads = new[] { Head(start, Away(-50, -1)), Head(end, Away(50, 1)) };
            // Order matters: all white edges go down before any ink, so a white edge never covers
            // the ink of the other part.
            c.DrawGeometry(null, new Pen(Brushes.White, 4.8,
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter), arc);
            foreach (var head in heads)
                c.DrawGeometry(null, Edge, head);
            c.DrawGeometry(null, new Pen(Ink, 2.2, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter), arc);
            foreach (var head in heads)
                c.DrawGeometry(Ink, null, head);
        }
    }

    /// <summary>The angle rounded to a step of 15 degrees and wrapped into
    /// the period, so a pointer does not creep with the handle.</summary>
    private static int Step(double degrees, int period)
    {
        // 15 degree steps cap the distinct cursors at 12 per period for resize and 24 for rotate,
        // so the cache stays small. Example: -100 rounds to -105, and with a period of 180 it
        // wraps to 75.
        var step = (int)Math.Round(degrees / 15) * 15 % period;
        return step < 0 ? step + period : step;
    }

    /// <summary>An OS cursor, cached so the same shape is one object — Avalonia
    /// redoes a pointer's platform work whenever it is a different object.</summary>
    private static Cursor System(StandardCursorType type)
        => Get("system" + type, () => new Cursor(type));

    private static Cursor Get(string key, Func<Cursor> make)
    {
        // Each cursor is built once per key. A build that fails is stored as the default pointer,
        // so the error is logged once and not tried again.
        if (!Made.TryGetValue(key, out var cursor))
        {
            try { cursor = make(); }
            catch (Exception exception)
            {
                Services.Log.Error($"pointer {key}", exception);
                cursor = Cursor.Default;
            }
            Made[key] = cursor;
        }
        return cursor;
    }

    /// <summary>
    /// The hot spot is the pixel that touches the screen point: the arrow's tip for pointers, the
    /// centre for symmetric shapes.
    /// </summary>
    private static Cursor Drawn(Action<DrawingContext> draw, PixelPoint hotSpot)
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(Size, Size));
        using (var context = bitmap.CreateDrawingContext())
            draw(context);
        return new Cursor(bitmap, hotSpot);
    }

    private static readonly PixelPoint Centre = new(16, 16);
    private static readonly PixelPoint ArrowTip = new(3, 2);
    /// <summary>
    /// The cache is a plain Dictionary with no lock, so it is only thread-safe if every call comes
    /// from one thread, such as the UI thread.
    /// </summary>
    private static readonly Dictionary<string, Cursor> Made = new();
    private static readonly IBrush Ink = Brushes.Black;
    private static readonly Pen Edge = new(Brushes.White, 2.4,
        lineJoin: PenLineJoin.Round, lineCap: PenLineCap.Flat);

    /// <summary>A pointer: ink with a white edge, so it shows on any page.</summary>
    private static void Arrow(DrawingContext context)
        => Shape(context, Polygon((3, 2), (3, 20), (7.5, 15.6), (10.6, 22.6), (13.6, 21.3),
            (10.6, 14.5), (16.6, 14.5)));

    /// <summary>
    /// The edge is stroked before the fill, so the fill covers the inner half of the stroke and
    /// only an outer white rim shows.
    /// </summary>
    private static void Shape(DrawingContext context, Geometry geometry)
    {
        context.DrawGeometry(null, Edge, geometry);
        context.DrawGeometry(Ink, null, geometry);
    }

    private static Geometry Polygon(params (double X, double Y)[] points)
    {
        var geometry = new StreamGeometry();
        using (var path = geometry.Open())
        {
            // Needs at least one point; an empty list throws. The figure is closed, so the last
            // point joins back to the first.
            path.BeginFigure(new Point(points[0].X, points[0].Y), true);
            foreach (var (x, y) in points.Skip(1))
                path.LineTo(new Point(x, y), true);
            path.EndFigure(true);
        }
        return geometry;
    }
}
