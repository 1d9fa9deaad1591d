using System.Text.Json.Serialization;

namespace TalbeLor.Core.Models;

/// <summary>A positionable overlay shape: a drawn SVG path OR a named stock
/// outline. Draw/rotate/drag like text; the page/spread inspector edits
/// fill/stroke/corner-radius.</summary>
public sealed class ElementItem
{
    /// <summary>
    /// Must be unique within the spread.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>SVG path data (same grammar as <see cref="LayoutElement.Path"/>).
    /// Empty when the element draws a named <see cref="Shape"/>.</summary>
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Fill colour, stored as hex.
    /// </summary>
    public string FillColor { get; set; } = "#FFFFFF";
    /// <summary>
    /// Fill alpha, multiplied by Opacity.
    /// </summary>
    public double FillOpacity { get; set; } = 1;
    /// <summary>
    /// Stroke colour, stored as hex.
    /// </summary>
    public string StrokeColor { get; set; } = "#333333";
    /// <summary>
    /// Stroke width in pt.
    /// </summary>
    public double StrokePt { get; set; }
    /// <summary>
    /// Uniform opacity from 0 to 1.
    /// </summary>
    public double Opacity { get; set; } = 1;
    /// <summary>
    /// Corner radius in mm.
    /// </summary>
    public double CornerRadiusMm { get; set; }

    // Stock shape vocabulary — the drawn SVG
    // equivalents stay the rendering truth; the name lets inserts be a library action.
    public string? Shape { get; set; }
    /// <summary>Stacking order (higher = in front); null for data authored before
    /// reorder existed → array index.</summary>
    public int? Z { get; set; }

    /// <summary>
    /// A whitespace-only Shape counts as none, so Path is drawn instead.
    /// </summary>
    [JsonIgnore] public bool IsShape => !string.IsNullOrWhiteSpace(Shape);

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
    /// <summary>
    /// Rotation in degrees.
    /// </summary>
    public double RotationDeg { get; set; }
    /// <summary>
    /// A locked element refuses edits.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>Named outline stock shapes — circle/triangle/diamond/star/heart.</summary>
    public static readonly string[] OutlineShapes =
        { EllipseShape, TriangleShape, DiamondShape, StarShape, HeartShape };

    /// <summary>
    /// Rectangle is a known shape name but is not in OutlineShapes.
    /// </summary>
    public const string RectangleShape = "rectangle";
    /// <summary>
    /// Stock shape name.
    /// </summary>
    public const string EllipseShape = "ellipse";
    /// <summary>
    /// Stock shape name.
    /// </summary>
    public const string TriangleShape = "triangle";
    /// <summary>
    /// Stock shape name.
    /// </summary>
    public const string DiamondShape = "diamond";
    /// <summary>
    /// Stock shape name.
    /// </summary>
    public const string StarShape = "star";
    /// <summary>
    /// Stock shape name.
    /// </summary>
    public const string HeartShape = "heart";

    /// <summary>
    /// A shallow copy is enough because every field is a string, a value type or a nullable int.
    /// </summary>
    public ElementItem Clone() => (ElementItem)MemberwiseClone();
}
