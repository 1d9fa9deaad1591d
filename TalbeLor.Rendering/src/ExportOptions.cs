namespace TalbeLor.Rendering;

/// <summary>
/// Settings for a print-output export.
/// </summary>
public sealed class ExportOptions
{
    /// <summary>
    /// Selects the output format setting.
    /// </summary>
    public ExportFormat Format { get; set; } = ExportFormat.Jpg;

    /// <summary>
    /// Spread indices to export (0-based into <c>AlbumProject.Spreads</c>). Null or empty means all spreads.
    /// </summary>
    public IReadOnlyList<int>? SpreadIndices { get; set; }

    /// <summary>Include the bleed area around each spread (default true — for professional printing).</summary>
    public bool IncludeBleed { get; set; } = true;

    public bool IncludeCover { get; set; } = false;

    /// <summary>
    /// Stored unclamped; every encoder path clamps it to 1..100 before use.
    /// </summary>
    public int JpegQuality { get; set; } = 95;

    /// <summary>The color space written into the export; PDF exports fall back to sRGB.</summary>
    public ExportColorSpace ColorSpace { get; set; } = ExportColorSpace.Srgb;

    /// <summary>
    /// Fraction of the (smaller) editing-DPI cell below which a photo is treated as low-resolution
    /// when preparing an export, so it can be swapped for a full-size load.
    /// </summary>
    public double LowResolutionTolerance { get; set; } = 0.05;

    /// <summary>
    /// Stamp the export with the trial watermark.
    /// </summary>
    public bool ApplyWatermark { get; set; } = false;

    /// <summary>The label painted across the export when <see cref="ApplyWatermark"/> is set.</summary>
    public string WatermarkText { get; set; } = Core.Texts.EngineStrings.TrialWatermark;

    /// <summary>
    /// Copies every setting and swaps only the color space, so the caller's options object is never
    /// changed; a property added to this class must also be copied here.
    /// </summary>
    public ExportOptions WithColorSpace(ExportColorSpace space) => new()
    {
        Format = Format,
        SpreadIndices = SpreadIndices,
        IncludeBleed = IncludeBleed,
        IncludeCover = IncludeCover,
        JpegQuality = JpegQuality,
        ColorSpace = space,
        LowResolutionTolerance = LowResolutionTolerance,
        ApplyWatermark = ApplyWatermark,
        WatermarkText = WatermarkText,
    };
}
