namespace TalbeLor.Core.Models;

/// <summary>
/// A stored layout-library entry. Two kinds share one structure:
/// <see cref="LayoutKind.System"/> layouts are out-of-the-box samples shipped by Studio;
/// <see cref="LayoutKind.User"/> layouts are photographer-authored presets/template pages,
/// which may also carry authored <see cref="Elements"/> and <see cref="Texts"/>.
/// </summary>
public sealed class LayoutDefinition
{
    /// <summary>
    /// A layout entry. Slots give the photo positions, and Elements and Texts are authored
    /// decorations.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Entries with no Kind set load as System layouts.
    /// </summary>
    public LayoutKind Kind { get; set; } = LayoutKind.System;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<TextItem> Texts { get; set; } = new();
    public List<FontLink> Fonts { get; set; } = new();
    public List<LayoutElement> Elements { get; set; } = new();
    /// <summary>
    /// Slot coordinates are in the 0–1000 normalised box. They are not mm.
    /// </summary>
    public List<LayoutSlot> Slots { get; set; } = new();
    /// <summary>Gap between two slots (pt).</summary>
    public double GapPt { get; set; }
    /// <summary>Width/height the layout fractions are authored against — width = both
    /// pages of a spread together, height = one page. Null on sample layouts, which are
    /// square: fraction geometry is inseparable from the page aspect it was authored
    /// against, so the applier stretches a layout to the live canvas unless its
    /// authoring aspect matches.</summary>
    public double? AuthoredAspect { get; set; }
    /// <summary>
    /// Authored spread width in mm, which goes with AuthoredAspect.
    /// </summary>
    public double AuthoredSpreadWidthMm { get; set; }
    /// <summary>
    /// Authored page height in mm.
    /// </summary>
    public double AuthoredPageHeightMm { get; set; }
    public SpreadBackground? Background { get; set; }
    /// <summary>Stamped on every Spread the canvas applies this layout to — the spread
    /// inspector's signature (art/version follow when the inspector replaces the design).</summary>
    public string? ArtSlug { get; set; }
    /// <summary>
    /// Stamped on spreads together with ArtSlug.
    /// </summary>
    public int? ArtVersion { get; set; }
}

/// <summary>A brushed shape on a preset layout. The path is
/// fractions of the design's authoring page (its spread when authored, else one
/// page) — one-piece relative to those whatever size it lands at. <see cref="Path"/>
/// SVG path data; the core draws it filled then stroked.</summary>
public sealed class LayoutElement
{
    /// <summary>
    /// SVG path data. It is empty when Shape names a stock outline.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    /// <summary>Named stock outline for tree-library inserts (no SVG path). Known
    /// values: <c>ellipse</c>, <c>triangle</c>, <c>diamond</c>, <c>star</c>,
    /// <c>heart</c> — mirrors the canvas <see cref="ElementItem.Shape"/> vocabulary.</summary>
    public string? Shape { get; set; }
    /// <summary>
    /// Fill and stroke alphas combine with Opacity at paint time.
    /// </summary>
    public string FillColor { get; set; } = "#FFFFFF";
    public double FillOpacity { get; set; } = 1;
    public string StrokeColor { get; set; } = "#333333";
    /// <summary>Stroke width (pt at print size).</summary>
    public double StrokePt { get; set; }
    /// <summary>Uniform element opacity (0–1), applied over the fill/stroke alphas.</summary>
    public double Opacity { get; set; } = 1;
    /// <summary>Corner radius (mm) — optional rounded bounds around the shape itself.</summary>
    public double CornerRadiusMm { get; set; }
    // Placement + free rotation ride on the element. X/Y/W/H and RotationDeg are
    // optional with defaults meaning "full page, unrotated", so designs authored before
    // free placement read and render exactly as before.
    public double X { get; set; }
    /// <summary>
    /// Together with X, W, H and RotationDeg, these all default to 0 and are read as full page,
    /// unrotated.
    /// </summary>
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>
    /// Free rotation in degrees.
    /// </summary>
    public double RotationDeg { get; set; }
}

/// <summary>A photographer-linked web font riding a user layout/preset/template:
/// the family name text boxes reference and the stylesheet URL the renderers reference.
/// Stock fonts carry none.</summary>
public sealed class FontLink
{
    /// <summary>
    /// The family name that TextItem.FontFamily references.
    /// </summary>
    public string Family { get; set; } = string.Empty;
    /// <summary>
    /// The stylesheet URL that the renderers load.
    /// </summary>
    public string Url { get; set; } = string.Empty;
}

/// <summary>One editable photo position inside a layout. Coordinates are authored in a
/// normalized 1000-unit box (0–1000 on each axis) and scaled to the target page at
/// application time, so the same layout fits different album sizes. When
/// <see cref="Styled"/> is false the remaining fields carry the defaults and the
/// layout behaves as a plain "photos first" grid.</summary>
public sealed class LayoutSlot
{
    /// <summary>
    /// X, Y, W and H are in the normalised 0–1000 box and are scaled to the target page.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>
    /// When false, the style fields below keep their defaults.
    /// </summary>
    public bool Styled { get; set; }

    /// <summary>
    /// Border colour for the slot's frame, stored as hex.
    /// </summary>
    public string BorderColor { get; set; } = "#FFFFFF";
    /// <summary>Border width (pt at print size) — per item, inherited by photos it holds.</summary>
    public double BorderPt { get; set; }
    /// <summary>Per-corner rounding — radius in pt at print size per corner. A simple
    /// "corner radius" applies the same value to all four so the click-path (and
    /// templates that author one radius) set the uniform manner; the UI may diverge
    /// them for tab-style corners (first corner up, second corner down).</summary>
    public double CornerRadiusTLPt { get; set; }
    /// <summary>
    /// One radius per corner, in pt. They are kept separate so tab-style corners can differ.
    /// </summary>
    public double CornerRadiusTRPt { get; set; }
    /// <summary>
    /// Bottom-right radius, in pt.
    /// </summary>
    public double CornerRadiusBRPt { get; set; }
    /// <summary>
    /// Bottom-left radius, in pt.
    /// </summary>
    public double CornerRadiusBLPt { get; set; }
    /// <summary>
    /// Shadows are off by default. The fields below matter only when this is enabled.
    /// </summary>
    public bool ShadowEnabled { get; set; }
    /// <summary>
    /// Shadow angle in degrees. The default is 315.
    /// </summary>
    public double ShadowAngle { get; set; } = 315;
    /// <summary>
    /// Per-item shadow model: distance = HOW FAR the shadow
    /// sits from the item, blur = HOW DIFFUSE its edges are — render offset and blur
    /// are decoupled so the inspector's two sliders mean what they say.
    /// </summary>
    public double ShadowDistancePt { get; set; } = 4;
    /// <summary>
    /// Blur is independent of distance.
    /// </summary>
    public double ShadowBlurPt { get; set; } = 6;
    /// <summary>
    /// Shadow colour, stored as hex.
    /// </summary>
    public string ShadowColor { get; set; } = "#000000";
    /// <summary>
    /// Shadow alpha from 0 to 1.
    /// </summary>
    public double ShadowOpacity { get; set; } = 0.5;
    /// <summary>
    /// Uniform item opacity from 0 to 1.
    /// </summary>
    public double Opacity { get; set; } = 1;
    /// <summary>Frame tilt in degrees (negative = counter-clockwise).</summary>
    public double RotationDeg { get; set; }
    /// <summary>
    /// Photo tilt independent of the frame: OFF
    /// means the viewport does not inherit the frame's rotation, so the photo keeps
    /// its OWN tilt while the frame turns under it (smart-import baselines and legacy
    /// decks ride ON — the old single angle tilted both together).
    /// </summary>
    public double FrameRotationDeg { get; set; }
    /// <summary>
    /// True by default, so the photo turns with the frame.
    /// </summary>
    public bool PhotoFollowsFrame { get; set; } = true;
    /// <summary>Whole-item mayLeavePage: photo and frame paint past
    /// the page edges instead of clipping at them. Per item, template/layout/preset
    /// authored and inherited by imported photos until the photo overrides it
    /// ("pages may clip images": album-wide off).</summary>
    public bool MayLeavePage { get; set; }
    /// <summary>
    /// Image effect fields: grayscale amount 0–1 (0 off, 1 full);
    /// contrast shifts the viewport photo fill from mid-gray.
    /// </summary>
    public double GrayscaleAmount { get; set; }
    /// <summary>
    /// 0 leaves contrast unchanged.
    /// </summary>
    public double Contrast { get; set; }

    /// <summary>
    /// Fade to background: a linear gradient over the frame from
    /// start (X1,Y1)@start-opacity to end (X2,Y2)@end-opacity, independent of the
    /// photo mask; the frame fill is the gradient anchor when set.
    /// </summary>
    public bool FadeEnabled { get; set; }
    /// <summary>
    /// Gradient endpoints are in 0–1 frame fractions. The default runs horizontally along the
    /// middle line.
    /// </summary>
    public double FadeX1 { get; set; }
    /// <summary>
    /// Y of the gradient start, in frame fractions.
    /// </summary>
    public double FadeY1 { get; set; } = 0.5;
    /// <summary>
    /// X of the gradient end, in frame fractions.
    /// </summary>
    public double FadeX2 { get; set; } = 1;
    /// <summary>
    /// Y of the gradient end, in frame fractions.
    /// </summary>
    public double FadeY2 { get; set; } = 0.5;
    /// <summary>
    /// Opacity at the gradient start.
    /// </summary>
    public double FadeStartOpacity { get; set; } = 1;
    /// <summary>
    /// Opacity at the gradient end. The default is 0.
    /// </summary>
    public double FadeEndOpacity { get; set; }

    /// <summary>
    /// Mask: a built-in shape (<see cref="MaskShape"/>) or a custom path
    /// (<see cref="MaskImagePath"/>, same wire shape as layout elements) clipping the
    /// photo inside the frame; mask resize/rotate/inverse/move/center are
    /// per-item values.
    /// </summary>
    public string MaskShape { get; set; } = "rectangle";
    /// <summary>
    /// A custom mask path. It is null when MaskShape is a built-in shape.
    /// </summary>
    public string? MaskImagePath { get; set; }
    /// <summary>
    /// Mask rotation in degrees.
    /// </summary>
    public double MaskRotationDeg { get; set; }
    /// <summary>
    /// Inverts the mask's clip.
    /// </summary>
    public bool MaskInverse { get; set; }
    /// <summary>
    /// Mask X offset.
    /// </summary>
    public double MaskOffsetX { get; set; }
    /// <summary>
    /// Mask Y offset.
    /// </summary>
    public double MaskOffsetY { get; set; }
}
