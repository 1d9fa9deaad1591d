using System.Text.Json.Serialization;

namespace TalbeLor.Core.Models;

public sealed class PhotoBox
{
    /// <summary>
    /// Must be unique within the spread.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// "photo" by default.
    /// </summary>
    public string Type { get; set; } = "photo";
    /// <summary>
    /// Null when the box is empty.
    /// </summary>
    public string? PhotoId { get; set; }
    /// <summary>
    /// Position and size in mm on the page.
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
    /// A locked box refuses edits.
    /// </summary>
    public bool Locked { get; set; }
    /// <summary>
    /// Hidden item — inspector's hide/show: no paint,
    /// no render, out of hit-testing; restored only from the shapes tree.
    /// </summary>
    public bool IsHidden { get; set; }
    /// <summary>Explicit stacking order (higher = in front); null for data authored
    /// before reorder existed → array index.</summary>
    public int? Z { get; set; }
    /// <summary>Per-corner rounding — radius in pt at print size per corner
    /// (see <see cref="LayoutSlot.CornerRadiusTLPt"/>); <see cref="CornersUniform"/>
    /// tells whether a single widget value should rewrite all four.</summary>
    public double CornerRadiusTLPt { get; set; }
    /// <summary>
    /// Per-corner radius in pt.
    /// </summary>
    public double CornerRadiusTRPt { get; set; }
    /// <summary>
    /// Bottom-right radius in pt.
    /// </summary>
    public double CornerRadiusBRPt { get; set; }
    /// <summary>
    /// Bottom-left radius in pt.
    /// </summary>
    public double CornerRadiusBLPt { get; set; }

    /// <summary>
    /// Legacy read-only debris: a deck authored when the field was singular hydrates
    /// its value into ALL FOUR corners and is never written under its old name again.
    /// </summary>
    [JsonPropertyName("cornerRadiusPt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double CornerRadiusPt
    {
        // Always reads 0, so WhenWritingDefault never writes the old name back.
        get => 0;
        // One legacy value fills all four corners.
        set { CornerRadiusTLPt = CornerRadiusTRPt = CornerRadiusBRPt = CornerRadiusBLPt = value; }
    }

    /// <summary>
    /// Exact double equality. Radii that differ by any amount count as non-uniform.
    /// </summary>
    [JsonIgnore] public bool CornersUniform =>
        CornerRadiusTLPt == CornerRadiusTRPt
        && CornerRadiusTRPt == CornerRadiusBRPt
        && CornerRadiusBRPt == CornerRadiusBLPt;
    /// <summary>
    /// Border width in pt.
    /// </summary>
    public double BorderPt { get; set; }
    /// <summary>
    /// Border colour, stored as hex.
    /// </summary>
    public string BorderColor { get; set; } = "#FFFFFF";
    /// <summary>
    /// Shadows are off by default.
    /// </summary>
    public bool ShadowEnabled { get; set; }
    /// <summary>
    /// Shadow angle in degrees. The default is 315.
    /// </summary>
    public double ShadowAngle { get; set; } = 315;
    /// <summary>
    /// Distance/blur shadow model (see <see cref="LayoutSlot.ShadowDistancePt"/>).
    /// </summary>
    public double ShadowDistancePt { get; set; } = 4;
    /// <summary>
    /// Blur in pt, independent of distance.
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
    /// <summary>Frame tilt in degrees (negative = counter-clockwise).</summary>
    public double RotationDeg { get; set; }
    /// <summary>
    /// Photo tilt independent of the frame:
    /// OFF keeps the photo's own tilt (<see cref="PhotoTiltDeg"/>) while the frame
    /// turns. Defaults ON (<see cref="Models.LayoutSlot.PhotoFollowsFrame">PhotoFollowsFrame</see>)
    /// like every authored deck and the layout/template pipeline.
    /// </summary>
    public double FrameRotationDeg { get; set; }

    /// <summary>
    /// ON by default, matching LayoutSlot.
    /// </summary>
    public bool PhotoFollowsFrame { get; set; } = true;
    /// <summary>Whole-item mayLeavePage (see <see cref="LayoutSlot.MayLeavePage"/>).</summary>
    public bool MayLeavePage { get; set; }
    /// <summary>
    /// The photo's tilt INSIDE its rotating viewport
    /// — with follow-frame on the photo takes the whole frame tilt, off
    /// the frame rotation is taken out of it.
    /// </summary>
    [JsonIgnore] public double PhotoTiltDeg =>
        RotationDeg - (PhotoFollowsFrame ? 0 : FrameRotationDeg);
    /// <summary>
    /// Uniform item opacity from 0 to 1.
    /// </summary>
    public double Opacity { get; set; } = 1;
    /// <summary>
    /// Image effects (see <see cref="LayoutSlot.GrayscaleAmount"/>).
    /// </summary>
    public double GrayscaleAmount { get; set; }
    /// <summary>
    /// 0 leaves contrast unchanged.
    /// </summary>
    public double Contrast { get; set; }

    /// <summary>
    /// Legacy v1.x boolean the generic settings dialog wrote
    /// (<c>type: box → grayscale: not|must</c>): reads false; a written true folds to full
    /// grayscale so a freshly walked
    /// v1 copy renders like v1 — already-hydrated collages round-trip as
    /// <c>grayscaleAmount</c>.
    /// </summary>
    [JsonPropertyName("grayscale")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Grayscale
    {
        // Always reads false, so a save never writes the legacy key.
        get => false;
        // A written false is ignored, so it never clears an existing GrayscaleAmount.
        set { if (value) GrayscaleAmount = 1; }
    }
    /// <summary>Fade to background (see <see cref="LayoutSlot.FadeEnabled"/>).</summary>
    public bool FadeEnabled { get; set; }
    /// <summary>
    /// Gradient endpoints in frame fractions, as in LayoutSlot.
    /// </summary>
    public double FadeX1 { get; set; }
    /// <summary>
    /// Y of the gradient start.
    /// </summary>
    public double FadeY1 { get; set; } = 0.5;
    /// <summary>
    /// X of the gradient end.
    /// </summary>
    public double FadeX2 { get; set; } = 1;
    /// <summary>
    /// Y of the gradient end.
    /// </summary>
    public double FadeY2 { get; set; } = 0.5;
    /// <summary>
    /// Opacity at the gradient start.
    /// </summary>
    public double FadeStartOpacity { get; set; } = 1;
    /// <summary>
    /// Opacity at the gradient end.
    /// </summary>
    public double FadeEndOpacity { get; set; }

    /// <summary>
    /// Mask (see <see cref="LayoutSlot.MaskShape"/>).
    /// </summary>
    public string MaskShape { get; set; } = "rectangle";
    /// <summary>
    /// A custom mask path. It is null for built-in shapes.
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

    /// <summary>
    /// Each box owns its own CropSettings.
    /// </summary>
    public CropSettings Crop { get; set; } = new();

    /// <summary>
    /// Crop is rebuilt, so the clone shares no mutable state with the original.
    /// </summary>
    public PhotoBox Clone() => new()
    {
        Id = Id,
        Type = Type,
        PhotoId = PhotoId,
        XMm = XMm,
        YMm = YMm,
        WidthMm = WidthMm,
        HeightMm = HeightMm,
        Locked = Locked,
        IsHidden = IsHidden,
        CornerRadiusTLPt = CornerRadiusTLPt,
        CornerRadiusTRPt = CornerRadiusTRPt,
        CornerRadiusBRPt = CornerRadiusBRPt,
        CornerRadiusBLPt = CornerRadiusBLPt,
        BorderPt = BorderPt,
        BorderColor = BorderColor,
        ShadowEnabled = ShadowEnabled,
        ShadowAngle = ShadowAngle,
        ShadowDistancePt = ShadowDistancePt,
        ShadowBlurPt = ShadowBlurPt,
        ShadowColor = ShadowColor,
        ShadowOpacity = ShadowOpacity,
        RotationDeg = RotationDeg,
        FrameRotationDeg = FrameRotationDeg,
        PhotoFollowsFrame = PhotoFollowsFrame,
        MayLeavePage = MayLeavePage,
        Opacity = Opacity,
        GrayscaleAmount = GrayscaleAmount,
        Contrast = Contrast,
        FadeEnabled = FadeEnabled,
        FadeX1 = FadeX1,
        FadeY1 = FadeY1,
        FadeX2 = FadeX2,
        FadeY2 = FadeY2,
        FadeStartOpacity = FadeStartOpacity,
        FadeEndOpacity = FadeEndOpacity,
        MaskShape = MaskShape,
        MaskImagePath = MaskImagePath,
        MaskRotationDeg = MaskRotationDeg,
        MaskInverse = MaskInverse,
        MaskOffsetX = MaskOffsetX,
        MaskOffsetY = MaskOffsetY,
        Z = Z,
        Crop = new CropSettings
        {
            Zoom = Crop.Zoom,
            OffsetX = Crop.OffsetX,
            OffsetY = Crop.OffsetY
        }
    };
}
