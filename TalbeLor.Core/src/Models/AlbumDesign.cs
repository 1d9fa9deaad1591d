namespace TalbeLor.Core.Models;

/// <summary>
/// A chosen album design: the named, complete visual package that
/// runs a project album's pages — its layout set (the shared library the spread
/// inspector picks from) plus its SUGGESTED spread pages (sample collage by book
/// position → book spreads). Spreads ride as a PURE LayoutDefinition list, dense slot
/// grids first then background-only pages.
/// </summary>
public sealed class AlbumDesign
{
    /// <summary>
    /// Display name of the design.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Grouping category.
    /// </summary>
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Free-text description.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Web fonts the design's texts reference.
    /// </summary>
    public List<FontLink> Fonts { get; set; } = new();
    /// <summary>Suggested spread pages, book order (dense grids first; background-only last).</summary>
    public List<LayoutDefinition> Spreads { get; set; } = new();
    /// <summary>Aspect the authored size/position values were drawn for; null when
    /// unknown.</summary>
    public double? AuthoredAspect { get; set; }
    /// <summary>Authored spread width in mm; 0 = unknown → fall back to the sides ratio.</summary>
    public double AuthoredSpreadWidthMm { get; set; }
    /// <summary>Authored page height in mm; 0 = unknown: resizing then falls back to
    /// the uniform ratio path.</summary>
    public double AuthoredPageHeightMm { get; set; }
    /// <summary>The bundled sample design's marker on imported layouts — the
    /// spread-prototype library admission signature; user designs leave it null.</summary>
    public string? ArtSlug { get; set; }
}
