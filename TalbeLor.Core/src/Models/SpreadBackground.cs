namespace TalbeLor.Core.Models;

/// <summary>
/// Flat colour or image under everything on the spread. Fill may override it.
/// </summary>
public sealed partial class SpreadBackground
{
    /// <summary>
    /// White by default.
    /// </summary>
    public string ColorHex { get; set; } = "#FFFFFF";
    /// <summary>
    /// Null means no background image.
    /// </summary>
    public string? ImagePath { get; set; }
    /// <summary>Whole-page fill; overlays the flat <see cref="ColorHex"/>/
    /// <see cref="ImagePath"/> channels. Null on data authored before the feature —
    /// behaves as "none": the photo group's inherited fill shows through.</summary>
    public PageFill? Fill { get; set; }

}
