using System.Text.Json.Serialization;

namespace TalbeLor.Core.Models;

/// <summary>
/// A cataloged cover template — SERVER-owned, produced by
/// `scripts/import-cover-template.mjs`, fetched in the Library tree's Covers
/// section and consumed by cover editing.
///
/// Exporting a cover needs the PSD's artwork: its EMBEDDED thumbnail
/// (<c>compressed.jpg</c>) is a whole-wrap JPEG and becomes the cover's one gray
/// background image. (The separate <c>{File}.eps/{File}.jpg</c> folders often hold
/// ~11KB *zone markers* — never the artwork source.) Older catalog rows carry no
/// artwork and export cleanly without it.
/// </summary>
public sealed class CoverTemplate
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ProducerName { get; set; } = string.Empty;
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public double Dpi { get; set; } = 300;
    /// <summary>
    /// These are computed from the pixel size and DPI, and JsonIgnore keeps them out of the catalog
    /// JSON.
    /// </summary>
    [JsonIgnore] public double WidthMm => Dpi > 0 ? WidthPx / Dpi * 25.4 : 0;
    [JsonIgnore] public double HeightMm => Dpi > 0 ? HeightPx / Dpi * 25.4 : 0;

    /// <summary>Absolute path on the Studio host (resolved from the folder's
    /// <c>folderPath</c> + <c>source_psd_path</c> at fetch time) so the renderer parses
    /// the PSD at open. Null on catalog rows that carry no artwork — they cannot be
    /// exported until re-imported with the embedded artwork.</summary>
    public string? SourcePsdPath { get; set; }

    /// <summary>
    /// Cover.FromTemplate copies these guides and rectangles. The template keeps its own.
    /// </summary>
    public List<CoverGuide> Guides { get; set; } = new();
    public CoverRect? SafeRectMm { get; set; }
    public CoverRect? PhotoRectMm { get; set; }
}
