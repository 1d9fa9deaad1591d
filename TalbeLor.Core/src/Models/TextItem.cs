namespace TalbeLor.Core.Models;

/// <summary>
/// A text overlay on a spread. Doubles as a template text block
/// when it carries a <see cref="Param"/>: the editor then shows a matching input
/// (text widget / photo picker) instead of editing <see cref="Text"/> directly.
/// </summary>
public sealed partial class TextItem
{
    /// <summary>
    /// Must be unique within the spread.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The shown text. For a template block it is filled from the Param input.
    /// </summary>
    public string Text { get; set; } = string.Empty;
    /// <summary>PHOTO/TEXT parameter name when this item is a template text block
    /// (e.g. GIVENNAME_TEXT); null for plain text the photographer typed.</summary>
    public string? Param { get; set; }
    /// <summary>
    /// A CSS-style family list with fallbacks.
    /// </summary>
    public string FontFamily { get; set; } = "Arial, Helvetica, sans-serif";
    /// <summary>
    /// Font size in pt.
    /// </summary>
    public double FontSizePt { get; set; } = 14;
    /// <summary>
    /// Text colour, stored as hex.
    /// </summary>
    public string ColorHex { get; set; } = "#000000";
    /// <summary>bold | italic | gradient (v1 groupTexts function palette, verbatim).</summary>
    public List<string> Functions { get; set; } = new();
    /// <summary>left | center | right.</summary>
    public string Alignment { get; set; } = "center";
    /// <summary>
    /// Position and size in mm.
    /// </summary>
    public double XMm { get; set; }
    /// <summary>
    /// Top edge in mm.
    /// </summary>
    public double YMm { get; set; }
    /// <summary>
    /// Width in mm.
    /// </summary>
    public double WidthMm { get; set; }
    /// <summary>
    /// Height in mm.
    /// </summary>
    public double HeightMm { get; set; }
    /// <summary>Clockwise text rotation in degrees.</summary>
    public double RotationDeg { get; set; }

    /// <summary>Text-group shadow (group textShadow*) — a group
    /// member's own per-text flags win over the slot decision field-by-field.</summary>
    public bool ShadowEnabled { get; set; }
    /// <summary>
    /// Same distance/blur shadow model as photo boxes.
    /// </summary>
    public double ShadowAngle { get; set; } = 315;
    /// <summary>
    /// Shadow distance in pt.
    /// </summary>
    public double ShadowDistancePt { get; set; } = 4;
    /// <summary>
    /// Shadow blur in pt.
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
    /// <summary>Whole-item mayLeavePage (see <see cref="LayoutSlot.MayLeavePage"/>):
    /// the block paints past the page edges instead of clipping at them.</summary>
    public bool MayLeavePage { get; set; }
    /// <summary>Text auto-height: the block's height is the
    /// tallest it AUTHORED (the album-wide sample shape) and renders the font —
    /// shrunk proportionally (light and dark axis together)
    /// when the text outlives the block, floored at 80%, never below the authored
    /// size when the live block got shorter.</summary>
    public bool AutoHeight { get; set; }
    /// <summary>Authored block height in mm for <see cref="AutoHeight"/>; 0 = unknown,
    /// fall back to the mm→px block heuristic.</summary>
    public double AuthoredHeightMm { get; set; }
    /// <summary>
    /// A locked text refuses edits.
    /// </summary>
    public bool Locked { get; set; }
    /// <summary>Explicit stacking order (higher = in front); null for data authored
    /// before reorder existed → array index.</summary>
    public int? Z { get; set; }

    /// <summary>
    /// Functions is copied into a new list, so the clone's styles change independently.
    /// </summary>
    public TextItem Clone() => new()
    {
        Id = Id,
        Text = Text,
        Param = Param,
        FontFamily = FontFamily,
        FontSizePt = FontSizePt,
        ColorHex = ColorHex,
        Functions = new List<string>(Functions),
        Alignment = Alignment,
        XMm = XMm,
        YMm = YMm,
        WidthMm = WidthMm,
        HeightMm = HeightMm,
        RotationDeg = RotationDeg,
        ShadowEnabled = ShadowEnabled,
        ShadowAngle = ShadowAngle,
        ShadowDistancePt = ShadowDistancePt,
        ShadowBlurPt = ShadowBlurPt,
        ShadowColor = ShadowColor,
        ShadowOpacity = ShadowOpacity,
        MayLeavePage = MayLeavePage,
        AutoHeight = AutoHeight,
        AuthoredHeightMm = AuthoredHeightMm,
        Locked = Locked,
        Z = Z,
        Scale = Scale,
        BorderPt = BorderPt,
        BorderColorHex = BorderColorHex,
        Bold = Bold,
        Italic = Italic
    };
}
