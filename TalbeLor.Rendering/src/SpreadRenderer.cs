using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Core.Texts;
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Draws a spread or a cover from the model with SkiaSharp — the one pipeline behind export,
/// proofs, social pictures, print preview and the canvas, so every picture of a collage agrees.
/// Layers are drawn in <see cref="SpreadStack"/> order over the background: photo frames with
/// their crop, tilt, mask, effects, border and shadow; elements (shapes, SVG paths, PNG images);
/// texts. Geometry is taken as stored: mirroring and flipping are already applied to it by the
/// editor. Print renders (<see cref="Render"/>, <see cref="RenderCover"/>) read the original
/// files; previews read the <see cref="IPhotoImageSource"/> the renderer was given. A renderer
/// keeps no state between calls, but its photo source may need the caller's lock.
/// </summary>
public sealed class SpreadRenderer
{
    private const double MmPerInch = 25.4;
    private const double MmPerPoint = MmPerInch / 72;

    private static readonly SKSamplingOptions HighQuality = new(SKCubicResampler.Mitchell);

    /// <summary>Faces found for a font list and style, kept for the process: the font manager
    /// hands out shared faces, so they are never disposed.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SKTypeface> Typefaces = new();

    private readonly IPhotoImageSource? _photos;

    /// <param name="photos">Where previews get their photos (the preview cache, the thumbnails);
    /// null reads the files themselves, as print does.</param>
    public SpreadRenderer(IPhotoImageSource? photos) => _photos = photos;

    /// <summary>
    /// The resolution a preview <paramref name="pixelWidth"/> wide prints the spread at; e.g. a
    /// 600 mm spread 2362 px wide is at 100 DPI.
    /// </summary>
    public static int PreviewDpi(AlbumSettings album, int pixelWidth) =>
        album.SpreadWidthMm > 0 ? Math.Max(1, (int)Math.Round(pixelWidth * MmPerInch / album.SpreadWidthMm)) : album.Dpi;

    /// <summary>
    /// The spread as the print file: at the album DPI, with the bleed when
    /// <see cref="ExportOptions.IncludeBleed"/> asks for it, in the export colour space, from the
    /// original files. Photos that print soft or cannot be read are reported in
    /// <paramref name="warnings"/>. The watermark is the exporter's to stamp.
    /// </summary>
    public SKBitmap Render(AlbumProject project, Spread spread, ExportOptions options, List<string> warnings)
    {
        var album = project.Album;
        var bleedMm = options.IncludeBleed ? Math.Max(0, album.BleedMm) : 0;
        var pass = new Pass(this, project, album.Dpi / MmPerInch, options.ColorSpace.ToSkia(), true,
            options.LowResolutionTolerance, warnings, $"{EngineStrings.Spread} {spread.Index}");
        return pass.Draw(spread, album.SpreadWidthMm, album.PageHeightMm, bleedMm, Look.Texts);
    }

    /// <summary>
    /// The cover wrap as the print file: <see cref="Cover.WidthPx"/> by <see cref="Cover.HeightPx"/>
    /// at the cover's own DPI (300 when it has none), which already spans any bleed the
    /// producer's template carries.
    /// </summary>
    public SKBitmap RenderCover(AlbumProject project, Cover cover, ExportOptions options, List<string> warnings)
    {
        if (cover.WidthPx <= 0 || cover.HeightPx <= 0)
            throw new InvalidOperationException("The cover has no size.");
        var dpi = cover.Dpi > 0 ? cover.Dpi : 300;
        var pass = new Pass(this, project, dpi / MmPerInch, options.ColorSpace.ToSkia(), true,
            options.LowResolutionTolerance, warnings, EngineStrings.Cover);
        var layers = new Spread { Background = cover.Background, Items = cover.Items, Texts = cover.Texts };
        return pass.Draw(layers, cover.WidthPx / pass.PxPerMm, cover.HeightPx / pass.PxPerMm, 0, Look.Texts,
            new SKSizeI(cover.WidthPx, cover.HeightPx));
    }

    /// <summary>
    /// A screen picture of the spread whose trimmed width is <paramref name="pixelWidth"/>; the
    /// bleed, when included, is added around it. Photos come from the renderer's photo source.
    /// </summary>
    /// <param name="options">Colour space and watermark (stamped when it asks for one); sRGB and no
    /// watermark when null.</param>
    /// <param name="warnings">Photos that could not be read, when given.</param>
    /// <param name="includeBleed">Draw the bleed band around the spread.</param>
    /// <param name="solidBleed">Show the bleed as it prints; otherwise it is veiled, as what the
    /// trim cuts away.</param>
    /// <param name="coreOnly">Only the photo frames, on a transparent picture: no background,
    /// elements, texts or placeholders.</param>
    /// <param name="gridLines">Empty frames show as light placeholders, so an unfilled layout
    /// still shows its grid; print never draws them.</param>
    /// <param name="stampLabels">Draw the texts; false leaves them out.</param>
    /// <param name="advanced">As the advanced editor shows it: the bleed and, over everything,
    /// the fold and each page's safe area as guide lines.</param>
    public SKBitmap RenderPreview(AlbumProject project, Spread spread, int pixelWidth,
        ExportOptions? options = null, List<string>? warnings = null, bool includeBleed = false,
        bool solidBleed = false, bool coreOnly = false, bool gridLines = true, bool stampLabels = true,
        bool advanced = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pixelWidth, 1);
        var album = project.Album;
        if (album.SpreadWidthMm <= 0 || album.PageHeightMm <= 0)
            throw new ArgumentException("The album has no size.", nameof(project));

        var bleedMm = includeBleed || advanced ? Math.Max(0, album.BleedMm) : 0;
        var look = Look.None
            | (bleedMm > 0 && !solidBleed ? Look.VeilBleed : 0)
            | (coreOnly ? Look.CoreOnly : 0)
            | (gridLines && !coreOnly ? Look.Placeholders : 0)
            | (stampLabels && !coreOnly ? Look.Texts : 0)
            | (advanced ? Look.Guides : 0);
        var pass = new Pass(this, project, pixelWidth / album.SpreadWidthMm,
            (options?.ColorSpace ?? ExportColorSpace.Srgb).ToSkia(), false,
            options?.LowResolutionTolerance ?? 0, warnings, $"{EngineStrings.Spread} {spread.Index}");
        var bitmap = pass.Draw(spread, album.SpreadWidthMm, album.PageHeightMm, bleedMm, look, null, pixelWidth);
        if (options is { ApplyWatermark: true })
            TrialWatermark.Stamp(bitmap, options.WatermarkText);
        return bitmap;
    }

    /// <summary>What one render draws besides the design itself.</summary>
    [Flags]
    private enum Look
    {
        None = 0,
        VeilBleed = 1,
        CoreOnly = 2,
        Placeholders = 4,
        Texts = 8,
        Guides = 16,
    }

    /// <summary>
    /// One render call: the scale, colour space and the photos it has loaded, which it releases
    /// when the picture is done. Everything is drawn in millimetres on a canvas scaled to pixels.
    /// </summary>
    private sealed class Pass
    {
        private readonly SpreadRenderer _owner;
        private readonly AlbumProject _project;
        private readonly SKColorSpace _colorSpace;
        private readonly bool _print;
        private readonly double _tolerance;
        private readonly List<string>? _warnings;
        private readonly string _context;
        private readonly Dictionary<string, PhotoImageLease> _images = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<SKBitmap, SKImage> _pictures = new(ReferenceEqualityComparer.Instance);

        public Pass(SpreadRenderer owner, AlbumProject project, double pxPerMm, SKColorSpace colorSpace, bool print,
            double tolerance, List<string>? warnings, string context)
        {
            _owner = owner;
            _project = project;
            PxPerMm = pxPerMm;
            _colorSpace = colorSpace;
            _print = print;
            _tolerance = Math.Clamp(tolerance, 0, 1);
            _warnings = warnings;
            _context = context;
        }

        public double PxPerMm { get; }

        /// <summary>
        /// Draws the layers on a new picture. Its size is the trim plus the bleed on each side,
        /// each rounded on its own as the export dialog states them, unless given.
        /// </summary>
        public SKBitmap Draw(Spread spread, double widthMm, double heightMm, double bleedMm, Look look,
            SKSizeI? size = null, int? trimWidthPx = null)
        {
            if (widthMm <= 0 || heightMm <= 0 || PxPerMm <= 0)
                throw new ArgumentException("The spread has no size.", nameof(spread));

            var bleedPx = (int)Math.Round(bleedMm * PxPerMm);
            var pixels = size ?? new SKSizeI(
                (trimWidthPx ?? (int)Math.Round(widthMm * PxPerMm)) + bleedPx * 2,
                (int)Math.Round(heightMm * PxPerMm) + bleedPx * 2);
            var bitmap = new SKBitmap(new SKImageInfo(Math.Max(1, pixels.Width), Math.Max(1, pixels.Height),
                SKColorType.Rgba8888, SKAlphaType.Premul, _colorSpace));
            try
            {
                using var canvas = new SKCanvas(bitmap);
                canvas.Clear(look.HasFlag(Look.CoreOnly) ? SKColors.Transparent : SKColors.White);
                canvas.Translate(bleedPx, bleedPx);
                canvas.Scale((float)PxPerMm);
                // The whole picture in mm, so rounding the bleed to whole pixels leaves no bare edge.
                var edge = (float)(bleedPx / PxPerMm);
                var whole = new SKRect(-edge, -edge, (float)(bitmap.Width / PxPerMm) - edge, (float)(bitmap.Height / PxPerMm) - edge);

                if (!look.HasFlag(Look.CoreOnly))
                    DrawBackground(canvas, spread.Background, whole, (float)(widthMm / 2));

                foreach (var layer in SpreadStack.Order(spread))
                {
                    switch (layer)
                    {
                        case PhotoBox box:
                            DrawFrame(canvas, box, look);
                            break;
                        case ElementItem element when !look.HasFlag(Look.CoreOnly):
                            DrawElement(canvas, element);
                            break;
                        case TextItem text when look.HasFlag(Look.Texts):
                            DrawText(canvas, text);
                            break;
                    }
                }

                if (look.HasFlag(Look.VeilBleed) && bleedMm > 0)
                {
                    using var veil = new SKPaint { Color = new SKColor(255, 255, 255, 0x73) };
                    canvas.Save();
                    canvas.ClipRect(new SKRect(0, 0, (float)widthMm, (float)heightMm), SKClipOperation.Difference);
                    canvas.DrawRect(whole, veil);
                    canvas.Restore();
                }

                if (look.HasFlag(Look.Guides))
                    DrawGuides(canvas, widthMm, heightMm);
                return bitmap;
            }
            catch
            {
                bitmap.Dispose();
                throw;
            }
            finally
            {
                foreach (var picture in _pictures.Values) picture.Dispose();
                _pictures.Clear();
                foreach (var lease in _images.Values) lease.Dispose();
                _images.Clear();
            }
        }

        /// <summary>
        /// The flat colour and legacy image first, then the page fill over them: one fill for the
        /// whole spread, or one per page split at the fold. Each fill reaches into the bleed.
        /// </summary>
        private void DrawBackground(SKCanvas canvas, SpreadBackground? background, SKRect whole, float fold)
        {
            if (background is null) return;
            if (ParseColor(background.ColorHex, 1) is { } flat)
            {
                using var paint = new SKPaint { Color = flat };
                canvas.DrawRect(whole, paint);
            }
            if (!string.IsNullOrWhiteSpace(background.ImagePath) && Image(background.ImagePath, whole.Width) is { } legacy)
                DrawCovering(canvas, legacy, whole, 1, 0, 0, 0, 0, 1);
            if (background.Fill is { } overlay) DrawFill(canvas, overlay, whole);

            if (!background.PerPage)
            {
                if (background.Whole is { } fill) DrawFill(canvas, fill, whole);
                return;
            }
            if (background.Left is { } left) DrawFill(canvas, left, new SKRect(whole.Left, whole.Top, fold, whole.Bottom));
            if (background.Right is { } right) DrawFill(canvas, right, new SKRect(fold, whole.Top, whole.Right, whole.Bottom));
        }

        /// <summary>
        /// One <see cref="PageFill"/>: solid, linear gradient ("gradient"/"lgradient", along the
        /// angle through a blended midpoint stop, as the gradient editor shows it), radial
        /// gradient ("rgradient"), or a photo ("photo"/"image") covering the area with its zoom,
        /// offsets, angle and blur. "none" paints nothing.
        /// </summary>
        private void DrawFill(SKCanvas canvas, PageFill fill, SKRect area)
        {
            var opacity = Math.Clamp(fill.Opacity, 0, 1);
            switch (fill.Kind?.Trim().ToLowerInvariant())
            {
                case "solid":
                    if (ParseColor(fill.Color1, fill.Opacity1 * opacity) is { } color)
                    {
                        using var paint = new SKPaint { Color = color };
                        canvas.DrawRect(area, paint);
                    }
                    break;
                case "gradient" or "lgradient" or "rgradient":
                {
                    var a = ParseColor(fill.Color1, fill.Opacity1 * opacity) ?? SKColors.Black;
                    var b = ParseColor(fill.Color2, fill.Opacity2 * opacity) ?? SKColors.White;
                    var mid = new SKColor((byte)((a.Red + b.Red) / 2), (byte)((a.Green + b.Green) / 2),
                        (byte)((a.Blue + b.Blue) / 2), (byte)((a.Alpha + b.Alpha) / 2));
                    SKColor[] colors = [a, mid, b];
                    float[] stops = [0, (float)Math.Clamp(fill.Midpoint, 0.001, 0.999), 1];
                    SKShader shader;
                    if (fill.Kind.Trim().Equals("rgradient", StringComparison.OrdinalIgnoreCase))
                    {
                        var radius = MathF.Sqrt(area.Width * area.Width + area.Height * area.Height) / 2;
                        shader = SKShader.CreateRadialGradient(new SKPoint(area.MidX, area.MidY), radius, colors, stops, SKShaderTileMode.Clamp);
                    }
                    else
                    {
                        // 0° runs left to right, 90° top to bottom, across the whole area.
                        var angle = fill.Angle * Math.PI / 180;
                        float dx = (float)(Math.Cos(angle) * 0.5 * area.Width), dy = (float)(Math.Sin(angle) * 0.5 * area.Height);
                        shader = SKShader.CreateLinearGradient(new SKPoint(area.MidX - dx, area.MidY - dy),
                            new SKPoint(area.MidX + dx, area.MidY + dy), colors, stops, SKShaderTileMode.Clamp);
                    }
                    using (shader)
                    using (var paint = new SKPaint { Shader = shader, IsAntialias = true })
                        canvas.DrawRect(area, paint);
                    break;
                }
                case "photo" or "image":
                {
                    var path = !string.IsNullOrWhiteSpace(fill.PhotoPath) ? fill.PhotoPath
                        : _project.Photos.FirstOrDefault(p => p.Id == fill.PhotoId)?.Path;
                    if (path is null || Image(path, area.Width) is not { } image) break;
                    var zoom = Math.Max(1, fill.Zoom);
                    DrawCovering(canvas, image, area, zoom, fill.OffsetX, fill.OffsetY, fill.Angle, fill.Blur * MmPerPoint, opacity);
                    break;
                }
            }
        }

        /// <summary>
        /// A picture filling <paramref name="area"/> (clipped to it), zoomed, slid by offsets of
        /// -1..1 across its slack, turned about the centre and grown so the turn leaves no gap.
        /// </summary>
        private void DrawCovering(SKCanvas canvas, SKBitmap image, SKRect area, double zoom, double offsetX,
            double offsetY, double angleDeg, double blurMm, double opacity)
        {
            var source = ImageFitService.GetSourceRect(image.Width, image.Height, area.Width, area.Height,
                new CropSettings { Zoom = zoom, OffsetX = offsetX, OffsetY = offsetY }, null, null);
            if (source.IsEmpty) return;
            canvas.Save();
            canvas.ClipRect(area, SKClipOperation.Intersect, true);
            canvas.RotateDegrees((float)angleDeg, area.MidX, area.MidY);
            using var blur = blurMm > 0 ? SKImageFilter.CreateBlur((float)blurMm, (float)blurMm, SKShaderTileMode.Clamp) : null;
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255)), ImageFilter = blur };
            canvas.DrawImage(Picture(image), source, Grow(area, Coverage(area, angleDeg)), HighQuality, paint);
            canvas.Restore();
        }

        /// <summary>
        /// A photo frame: shadow, then the photo clipped to the frame's shape (corners or mask),
        /// with its crop and focus, its own tilt, black-and-white, contrast and fade, then the
        /// border inside the edge — all turned with the frame and faded by its opacity.
        /// </summary>
        private void DrawFrame(SKCanvas canvas, PhotoBox box, Look look)
        {
            if (box.IsHidden || box.WidthMm <= 0 || box.HeightMm <= 0) return;
            var rect = SKRect.Create((float)box.XMm, (float)box.YMm, (float)box.WidthMm, (float)box.HeightMm);
            var asset = box.PhotoId is { } id ? _project.Photos.FirstOrDefault(p => p.Id == id) : null;
            var photo = asset is null ? null : Photo(asset, box);
            if (photo is null)
            {
                if (look.HasFlag(Look.Placeholders)) DrawPlaceholder(canvas, box, rect);
                return;
            }

            using var shape = FrameShape(box, rect);
            var opacity = (byte)Math.Round(Math.Clamp(box.Opacity, 0, 1) * 255);
            canvas.Save();
            canvas.RotateDegrees((float)box.RotationDeg, rect.MidX, rect.MidY);
            if (box.ShadowEnabled && !look.HasFlag(Look.CoreOnly)) DrawShadow(canvas, shape, box.ShadowColor,
                box.ShadowOpacity * box.Opacity, box.ShadowAngle, box.ShadowDistancePt, box.ShadowBlurPt);
            using var layer = new SKPaint { Color = SKColors.White.WithAlpha(opacity) };
            if (opacity < 255) canvas.SaveLayer(layer);

            canvas.Save();
            canvas.ClipPath(shape, SKClipOperation.Intersect, true);
            if (box.FadeEnabled) canvas.SaveLayer();
            var source = ImageFitService.GetSourceRect(photo.Width, photo.Height, box.WidthMm, box.HeightMm,
                box.Crop, asset!.FocusX, asset.FocusY);
            if (_print) WarnIfSoft(asset, photo, source, rect.Width);
            // The photo's own tilt relative to the frame, grown so it still covers the frame.
            var tilt = box.PhotoTiltDeg - box.RotationDeg;
            canvas.Save();
            canvas.RotateDegrees((float)tilt, rect.MidX, rect.MidY);
            using (var filter = Effects(box.GrayscaleAmount, box.Contrast))
            using (var paint = new SKPaint { ColorFilter = filter })
                canvas.DrawImage(Picture(photo), source, Grow(rect, Coverage(rect, tilt)), HighQuality, paint);
            canvas.Restore();
            if (box.FadeEnabled) DrawFade(canvas, box, rect);
            if (box.BorderPt > 0 && ParseColor(box.BorderColor, 1) is { } border)
            {
                // Twice the width, half of it clipped away, so the border lies inside the edge.
                using var pen = new SKPaint { Style = SKPaintStyle.Stroke, Color = border, IsAntialias = true,
                    StrokeWidth = (float)(box.BorderPt * MmPerPoint * 2) };
                canvas.DrawPath(shape, pen);
            }
            canvas.Restore();
            if (opacity < 255) canvas.Restore();
            canvas.Restore();
        }

        /// <summary>The frame's outline: its mask shape, or a rectangle with its four corner radii.</summary>
        private static SKPath FrameShape(PhotoBox box, SKRect rect)
        {
            var mask = box.MaskShape?.Trim().ToLowerInvariant();
            if (mask is "ellipse" or "triangle" or "diamond" or "star" or "heart")
            {
                var path = ShapePath(mask, rect);
                if (Math.Abs(box.MaskRotationDeg) > 0.01)
                    path.Transform(SKMatrix.CreateRotationDegrees((float)box.MaskRotationDeg, rect.MidX, rect.MidY));
                return path;
            }
            static SKPoint Corner(double pt) => new((float)(pt * MmPerPoint), (float)(pt * MmPerPoint));
            var rounded = new SKRoundRect();
            rounded.SetRectRadii(rect, [Corner(box.CornerRadiusTLPt), Corner(box.CornerRadiusTRPt),
                Corner(box.CornerRadiusBRPt), Corner(box.CornerRadiusBLPt)]);
            var outline = new SKPath();
            outline.AddRoundRect(rounded);
            return outline;
        }

        /// <summary>The fade: the photo's alpha ramps from the start to the end opacity along the
        /// aimed axis (frame fractions).</summary>
        private static void DrawFade(SKCanvas canvas, PhotoBox box, SKRect rect)
        {
            SKPoint At(double x, double y) => new(rect.Left + (float)x * rect.Width, rect.Top + (float)y * rect.Height);
            using var shader = SKShader.CreateLinearGradient(At(box.FadeX1, box.FadeY1), At(box.FadeX2, box.FadeY2),
                [SKColors.Black.WithAlpha((byte)Math.Round(Math.Clamp(box.FadeStartOpacity, 0, 1) * 255)),
                 SKColors.Black.WithAlpha((byte)Math.Round(Math.Clamp(box.FadeEndOpacity, 0, 1) * 255))],
                SKShaderTileMode.Clamp);
            using var paint = new SKPaint { Shader = shader, BlendMode = SKBlendMode.DstIn };
            canvas.DrawRect(rect, paint);
            canvas.Restore();
        }

        /// <summary>Black-and-white (0..1 towards luminance) and contrast (0 unchanged, ±1 about mid-grey).</summary>
        private static SKColorFilter? Effects(double grayscale, double contrast)
        {
            var g = (float)Math.Clamp(grayscale, 0, 1);
            var c = (float)Math.Max(0, 1 + contrast);
            if (g < 0.001f && Math.Abs(c - 1) < 0.001f) return null;
            float[] luma = [0.2126f, 0.7152f, 0.0722f];
            var matrix = new float[20];
            for (var row = 0; row < 3; row++)
            {
                for (var col = 0; col < 3; col++)
                    matrix[row * 5 + col] = c * ((row == col ? 1 - g : 0) + g * luma[col]);
                matrix[row * 5 + 4] = 0.5f * (1 - c);
            }
            matrix[18] = 1;
            return SKColorFilter.CreateColorMatrix(matrix);
        }

        private static void DrawShadow(SKCanvas canvas, SKPath shape, string colorHex, double opacity,
            double angleDeg, double distancePt, double blurPt)
        {
            if (ParseColor(colorHex, opacity) is not { } color || color.Alpha == 0) return;
            // The angle points where the shadow falls, counter-clockwise from the right: 315° is
            // down and to the right.
            var angle = angleDeg * Math.PI / 180;
            var distance = distancePt * MmPerPoint;
            using var blur = blurPt > 0 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(blurPt * MmPerPoint / 2)) : null;
            using var paint = new SKPaint { Color = color, MaskFilter = blur, IsAntialias = true };
            canvas.Save();
            canvas.Translate((float)(Math.Cos(angle) * distance), (float)(-Math.Sin(angle) * distance));
            canvas.DrawPath(shape, paint);
            canvas.Restore();
        }

        private static void DrawPlaceholder(SKCanvas canvas, PhotoBox box, SKRect rect)
        {
            using var fill = new SKPaint { Color = new SKColor(0xEC, 0xEA, 0xE5), IsAntialias = true };
            using var line = new SKPaint { Color = new SKColor(0xB8, 0xB2, 0xA6), Style = SKPaintStyle.Stroke, IsAntialias = true,
                StrokeWidth = (float)(0.75 * MmPerPoint) };
            using var shape = FrameShape(box, rect);
            canvas.Save();
            canvas.RotateDegrees((float)box.RotationDeg, rect.MidX, rect.MidY);
            canvas.DrawPath(shape, fill);
            canvas.DrawPath(shape, line);
            canvas.Restore();
        }

        /// <summary>
        /// An element: a PNG (or other picture file) stretched over its box, a stock shape, or an
        /// SVG path scaled into its box; filled and stroked, turned about its centre.
        /// </summary>
        private void DrawElement(SKCanvas canvas, ElementItem element)
        {
            if (element.WidthMm <= 0 || element.HeightMm <= 0) return;
            var rect = SKRect.Create((float)element.XMm, (float)element.YMm, (float)element.WidthMm, (float)element.HeightMm);
            var opacity = (byte)Math.Round(Math.Clamp(element.Opacity, 0, 1) * 255);
            canvas.Save();
            canvas.RotateDegrees((float)element.RotationDeg, rect.MidX, rect.MidY);
            if (!element.IsShape && IsPictureFile(element.Path))
            {
                if (Image(element.Path, rect.Width) is { } picture)
                {
                    using var paint = new SKPaint { Color = SKColors.White.WithAlpha(opacity) };
                    canvas.DrawImage(Picture(picture), rect, HighQuality, paint);
                }
                canvas.Restore();
                return;
            }

            using var path = element.IsShape ? ShapePath(element.Shape!.Trim().ToLowerInvariant(), rect, element.CornerRadiusMm)
                : SKPath.ParseSvgPathData(element.Path);
            if (path is not null && !element.IsShape && path.Bounds is { Width: > 0, Height: > 0 } bounds)
                path.Transform(SKMatrix.CreateScaleTranslation(rect.Width / bounds.Width, rect.Height / bounds.Height,
                    rect.Left - bounds.Left * rect.Width / bounds.Width, rect.Top - bounds.Top * rect.Height / bounds.Height));
            if (path is not null)
            {
                using var layer = new SKPaint { Color = SKColors.White.WithAlpha(opacity) };
                if (opacity < 255) canvas.SaveLayer(layer);
                if (ParseColor(element.FillColor, element.FillOpacity) is { } fillColor)
                {
                    using var fill = new SKPaint { Color = fillColor, IsAntialias = true };
                    canvas.DrawPath(path, fill);
                }
                if (element.StrokePt > 0 && ParseColor(element.StrokeColor, 1) is { } strokeColor)
                {
                    using var stroke = new SKPaint { Color = strokeColor, Style = SKPaintStyle.Stroke, IsAntialias = true,
                        StrokeWidth = (float)(element.StrokePt * MmPerPoint), StrokeJoin = SKStrokeJoin.Round };
                    canvas.DrawPath(path, stroke);
                }
                if (opacity < 255) canvas.Restore();
            }
            canvas.Restore();
        }

        /// <summary>
        /// A text: its lines (no wrapping) in the first installed family of its list, at its
        /// size times its scale, bold and italic, aligned within its width, with the outline
        /// ("border") around the letters and the shadow under them, turned about its centre.
        /// </summary>
        private void DrawText(SKCanvas canvas, TextItem text)
        {
            if (string.IsNullOrEmpty(text.Text) || text.FontSizePt <= 0) return;
            var bold = text.Bold || text.Functions.Any(f => f.Equals("bold", StringComparison.OrdinalIgnoreCase));
            var italic = text.Italic || text.Functions.Any(f => f.Equals("italic", StringComparison.OrdinalIgnoreCase));
            using var font = new SKFont(Typeface(text.FontFamily, bold, italic), (float)(text.FontSizePt * Math.Max(0.01, text.Scale) * MmPerPoint))
            {
                // Sizes are in millimetres here, so hinting would round advances to whole mm.
                Subpixel = true,
                LinearMetrics = true,
                Hinting = SKFontHinting.None,
                Edging = SKFontEdging.Antialias,
            };
            var lines = text.Text.Replace("\r", "").Split('\n');
            var widths = lines.Select(l => font.MeasureText(l)).ToArray();
            var blockWidth = text.WidthMm > 0 ? (float)text.WidthMm : widths.Max();
            var lineHeight = font.Size * 1.2f;
            font.GetFontMetrics(out var metrics);
            var rect = SKRect.Create((float)text.XMm, (float)text.YMm, blockWidth, lineHeight * lines.Length);

            using var textPath = new SKPath();
            for (var i = 0; i < lines.Length; i++)
            {
                var x = text.Alignment?.Trim().ToLowerInvariant() switch
                {
                    "left" => rect.Left,
                    "right" => rect.Right - widths[i],
                    _ => rect.Left + (blockWidth - widths[i]) / 2,
                };
                // Ascent is negative: the glyphs sit centred in their line.
                var baseline = rect.Top + i * lineHeight + (lineHeight - metrics.Descent + metrics.Ascent) / 2 - metrics.Ascent;
                using var glyphs = font.GetTextPath(lines[i], new SKPoint(x, baseline));
                textPath.AddPath(glyphs);
            }

            canvas.Save();
            canvas.RotateDegrees((float)text.RotationDeg, rect.MidX, rect.MidY);
            if (text.ShadowEnabled)
                DrawShadow(canvas, textPath, text.ShadowColor, text.ShadowOpacity, text.ShadowAngle, text.ShadowDistancePt, text.ShadowBlurPt);
            if (text.BorderPt > 0 && ParseColor(text.BorderColorHex, 1) is { } outline)
            {
                // Stroked under the fill at twice the width, so the line shows around the letters.
                using var stroke = new SKPaint { Color = outline, Style = SKPaintStyle.Stroke, IsAntialias = true,
                    StrokeWidth = (float)(text.BorderPt * MmPerPoint * 2), StrokeJoin = SKStrokeJoin.Round };
                canvas.DrawPath(textPath, stroke);
            }
            using (var fill = new SKPaint { Color = ParseColor(text.ColorHex, 1) ?? SKColors.Black, IsAntialias = true })
                canvas.DrawPath(textPath, fill);
            canvas.Restore();
        }

        /// <summary>Thin guides over everything: each page's safe area and the fold.</summary>
        private void DrawGuides(SKCanvas canvas, double widthMm, double heightMm)
        {
            var album = _project.Album;
            using var pen = new SKPaint { Color = new SKColor(0x4D, 0xA3, 0xFF, 0xC0), Style = SKPaintStyle.Stroke, IsAntialias = true,
                StrokeWidth = (float)(1 / PxPerMm), PathEffect = SKPathEffect.CreateDash([(float)(4 / PxPerMm), (float)(3 / PxPerMm)], 0) };
            var half = (float)(widthMm / 2);
            var safe = (float)Math.Max(0, album.SafeMarginMm);
            if (safe > 0 && safe * 2 < half && safe * 2 < heightMm)
            {
                canvas.DrawRect(new SKRect(safe, safe, half - safe, (float)heightMm - safe), pen);
                canvas.DrawRect(new SKRect(half + safe, safe, (float)widthMm - safe, (float)heightMm - safe), pen);
            }
            pen.PathEffect = null;
            canvas.DrawLine(half, 0, half, (float)heightMm, pen);
        }

        /// <summary>
        /// The photo of a frame, upright. Print reads the original file (or the renderer's source
        /// when the file cannot be read); a preview reads the renderer's source, or the file at
        /// the size the frame needs when there is none. Null, after a warning, when unreadable.
        /// </summary>
        private SKBitmap? Photo(PhotoAsset asset, PhotoBox box)
        {
            if (string.IsNullOrEmpty(asset.Path)) return null;
            if (_images.TryGetValue(asset.Path, out var held)) return held.Bitmap;

            PhotoImageLease? lease = null;
            if (_print)
            {
                var full = ImageOrientationLoader.Load(asset.Path, _colorSpace);
                lease = full is not null ? new PhotoImageLease(full, true) : _owner._photos?.Load(asset.Path, _colorSpace);
            }
            else if (_owner._photos is { } source)
            {
                lease = source.Load(asset.Path, _colorSpace);
            }
            else
            {
                // The whole photo at the width that shows this frame's part at full sharpness.
                var window = ImageFitService.GetSourceRect(asset.WidthPx, asset.HeightPx, box.WidthMm, box.HeightMm, box.Crop, null, null);
                var wanted = window.Width > 0
                    ? box.WidthMm * PxPerMm * asset.WidthPx / window.Width
                    : _project.Album.SpreadWidthMm * PxPerMm;
                var scaled = ImageOrientationLoader.LoadScaled(asset.Path, (int)Math.Ceiling(wanted), _colorSpace);
                lease = new PhotoImageLease(scaled, true);
            }

            lease ??= new PhotoImageLease(null, true);
            _images[asset.Path] = lease;
            if (lease.Bitmap is null)
                _warnings?.Add($"{_context}: {string.Format(EngineStrings.CouldNotRead, Name(asset))}");
            return lease.Bitmap;
        }

        /// <summary>
        /// Reports a photo whose part in the frame has fewer pixels than the frame needs at the
        /// print DPI, beyond the export's tolerance; the need is stated as the whole photo's width.
        /// </summary>
        private void WarnIfSoft(PhotoAsset asset, SKBitmap photo, SKRect source, float frameWidthMm)
        {
            var needed = frameWidthMm * PxPerMm;
            if (source.Width <= 0 || source.Width >= needed * (1 - _tolerance)) return;
            var wholeWidth = (int)Math.Ceiling(needed * photo.Width / source.Width);
            _warnings?.Add($"{_context}: {Name(asset)} {string.Format(EngineStrings.IsLowResolutionOfTheNeededPixels, wholeWidth)}");
        }

        /// <summary>A picture file that is not a photo of the album (legacy background, PNG element).</summary>
        private SKBitmap? Image(string path, float widthMm)
        {
            if (_images.TryGetValue(path, out var held)) return held.Bitmap;
            var bitmap = _print
                ? ImageOrientationLoader.Load(path, _colorSpace)
                : ImageOrientationLoader.LoadScaled(path, Math.Max(1, (int)Math.Ceiling(widthMm * PxPerMm)), _colorSpace);
            _images[path] = new PhotoImageLease(bitmap, true);
            if (bitmap is null)
                _warnings?.Add($"{_context}: {string.Format(EngineStrings.CouldNotRead, Path.GetFileName(path))}");
            return bitmap;
        }

        /// <summary>
        /// A loaded bitmap as an image to draw from, made once per pass; the bitmap is marked
        /// immutable so the image shares its pixels instead of copying them.
        /// </summary>
        private SKImage Picture(SKBitmap bitmap)
        {
            if (_pictures.TryGetValue(bitmap, out var picture)) return picture;
            bitmap.SetImmutable();
            return _pictures[bitmap] = SKImage.FromBitmap(bitmap);
        }

        /// <summary>
        /// The first family of a CSS-style list ("Arial, Helvetica, sans-serif") that is
        /// installed, generic names included; the default face when none is.
        /// </summary>
        private static SKTypeface Typeface(string families, bool bold, bool italic)
        {
            var key = $"{families}|{bold}|{italic}";
            if (Typefaces.TryGetValue(key, out var cached)) return cached;
            var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            SKTypeface? found = null;
            foreach (var family in (families ?? "").Split(',').Select(f => f.Trim().Trim('"', '\'')).Where(f => f.Length > 0))
            {
                var generic = family is "serif" or "sans-serif" or "monospace" or "cursive" or "fantasy";
                var face = SKFontManager.Default.MatchFamily(family, style);
                if (face is not null && (generic || face.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase)))
                {
                    found = face;
                    break;
                }
            }
            found ??= SKTypeface.FromFamilyName(null, style) ?? SKTypeface.CreateDefault();
            return Typefaces.GetOrAdd(key, found);
        }

        private static string Name(PhotoAsset asset) =>
            string.IsNullOrEmpty(asset.FileName) ? Path.GetFileName(asset.Path) : asset.FileName;
    }

    /// <summary>
    /// Stock outlines in a box: rectangle (with a corner radius), ellipse, triangle, diamond,
    /// five-pointed star and heart. Unknown names give the rectangle.
    /// </summary>
    private static SKPath ShapePath(string shape, SKRect r, double cornerRadiusMm = 0)
    {
        var path = new SKPath();
        switch (shape)
        {
            case "ellipse" or "circle":
                path.AddOval(r);
                break;
            case "triangle":
                path.MoveTo(r.MidX, r.Top);
                path.LineTo(r.Right, r.Bottom);
                path.LineTo(r.Left, r.Bottom);
                path.Close();
                break;
            case "diamond":
                path.MoveTo(r.MidX, r.Top);
                path.LineTo(r.Right, r.MidY);
                path.LineTo(r.MidX, r.Bottom);
                path.LineTo(r.Left, r.MidY);
                path.Close();
                break;
            case "star":
                // Ten points alternating between the outer radius and 38% of it, from the top.
                for (var i = 0; i < 10; i++)
                {
                    var angle = -Math.PI / 2 + i * Math.PI / 5;
                    var scale = i % 2 == 0 ? 0.5 : 0.19;
                    var point = new SKPoint(r.MidX + (float)(Math.Cos(angle) * scale * r.Width),
                        r.MidY + (float)(Math.Sin(angle) * scale * r.Height));
                    if (i == 0) path.MoveTo(point); else path.LineTo(point);
                }
                path.Close();
                break;
            case "heart":
                SKPoint P(float x, float y) => new(r.Left + x * r.Width, r.Top + y * r.Height);
                path.MoveTo(P(0.5f, 0.25f));
                path.CubicTo(P(0.5f, 0.1f), P(0.35f, 0), P(0.25f, 0));
                path.CubicTo(P(0.1f, 0), P(0, 0.12f), P(0, 0.3f));
                path.CubicTo(P(0, 0.55f), P(0.3f, 0.75f), P(0.5f, 1));
                path.CubicTo(P(0.7f, 0.75f), P(1, 0.55f), P(1, 0.3f));
                path.CubicTo(P(1, 0.12f), P(0.9f, 0), P(0.75f, 0));
                path.CubicTo(P(0.65f, 0), P(0.5f, 0.1f), P(0.5f, 0.25f));
                path.Close();
                break;
            default:
                var radius = (float)Math.Clamp(cornerRadiusMm, 0, Math.Min(r.Width, r.Height) / 2);
                path.AddRoundRect(r, radius, radius);
                break;
        }
        return path;
    }

    /// <summary>How much a rectangle turned by <paramref name="angleDeg"/> must grow to still cover it.</summary>
    private static float Coverage(SKRect rect, double angleDeg)
    {
        if (Math.Abs(angleDeg) < 0.01 || rect.Width <= 0 || rect.Height <= 0) return 1;
        var a = angleDeg * Math.PI / 180;
        double c = Math.Abs(Math.Cos(a)), s = Math.Abs(Math.Sin(a)), w = rect.Width, h = rect.Height;
        return (float)Math.Max((w * c + h * s) / w, (w * s + h * c) / h);
    }

    private static SKRect Grow(SKRect rect, float factor) =>
        factor == 1 ? rect : SKRect.Create(rect.MidX - rect.Width * factor / 2, rect.MidY - rect.Height * factor / 2,
            rect.Width * factor, rect.Height * factor);

    private static bool IsPictureFile(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp";

    /// <summary>"#RRGGBB", "#AARRGGBB" or "#RGB" with its alpha scaled by <paramref name="opacity"/>; null when unreadable.</summary>
    private static SKColor? ParseColor(string? hex, double opacity)
    {
        if (string.IsNullOrWhiteSpace(hex) || !SKColor.TryParse(hex.Trim(), out var color)) return null;
        return color.WithAlpha((byte)Math.Round(color.Alpha * Math.Clamp(opacity, 0, 1)));
    }
}
