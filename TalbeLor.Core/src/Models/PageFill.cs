namespace TalbeLor.Core.Models;

/// <summary>
/// Whole-page background of a spread/page/cover. <see cref="Kind"/> drives which channels apply:
/// "solid" → <see cref="Color1"/>;
/// "lgradient"/"rgradient" → <see cref="Color1"/>/<see cref="Color2"/> with
/// <see cref="Midpoint"/> (0–1, 0.5 = even); "image" → the chosen photo through the
/// photo group's background transform (<see cref="Blur"/>/<see cref="Zoom"/>/offset/
/// angle); "none" runs the photo group's inherited card background (the palette
/// array) — the per-group default for legacy decks.
/// </summary>
public sealed class PageFill
{
    /// <summary>
    /// Kind picks which of the fields below are read: solid, lgradient, rgradient, image or none.
    /// </summary>
    public string Kind { get; set; } = "solid";
    /// <summary>
    /// First colour, used by solid and gradient fills.
    /// </summary>
    public string Color1 { get; set; } = "#FFFFFF";
    /// <summary>
    /// Second colour, used only by gradients.
    /// </summary>
    public string Color2 { get; set; } = "#000000";
    /// <summary>
    /// The chosen photo's id. It is used only when Kind is image.
    /// </summary>
    public string? PhotoId { get; set; }
    /// <summary>Library path of the chosen photo — local filesystem path on desktop,
    /// source URL on the web host (same convention as <see cref="PhotoBox.MaskImagePath"/>).</summary>
    public string? PhotoPath { get; set; }
    /// <summary>
    /// Blur, Zoom, OffsetX, OffsetY and Angle form the image-background transform.
    /// </summary>
    public double Blur { get; set; }
    /// <summary>
    /// Scale of the background image. 1 means unscaled.
    /// </summary>
    public double Zoom { get; set; } = 1;
    /// <summary>
    /// Horizontal offset of the background image.
    /// </summary>
    public double OffsetX { get; set; }
    /// <summary>
    /// Vertical offset of the background image.
    /// </summary>
    public double OffsetY { get; set; }
    /// <summary>
    /// Rotation of the background image.
    /// </summary>
    public double Angle { get; set; }
    /// <summary>Gradient midpoint (0–1; 0.5 = even split).</summary>
    public double Midpoint { get; set; } = 0.5;
    /// <summary>Whole-fill opacity (0–1) for every Kind, applied over
    /// <see cref="Opacity1"/>/<see cref="Opacity2"/> at paint time so the legacy
    /// fields keep their meaning (older decks carry 0.5/1 gradient splits).</summary>
    public double Opacity { get; set; } = 1;
    /// <summary>
    /// Per-colour alphas, each multiplied by Opacity.
    /// </summary>
    public double Opacity1 { get; set; } = 1;
    /// <summary>
    /// Second colour's alpha.
    /// </summary>
    public double Opacity2 { get; set; } = 1;

    /// <summary>
    /// Every field is a string, a double or null, so this member-by-member copy gives full
    /// independence.
    /// </summary>
    public PageFill Clone() => new()
    {
        Kind = Kind,
        Color1 = Color1,
        Color2 = Color2,
        PhotoId = PhotoId,
        PhotoPath = PhotoPath,
        Blur = Blur,
        Zoom = Zoom,
        OffsetX = OffsetX,
        OffsetY = OffsetY,
        Angle = Angle,
        Midpoint = Midpoint,
        Opacity = Opacity,
        Opacity1 = Opacity1,
        Opacity2 = Opacity2
    };
}
