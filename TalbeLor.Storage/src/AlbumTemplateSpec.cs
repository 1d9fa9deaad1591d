namespace TalbeLor.Storage;

/// <summary>
/// An album page size read from a lab's PSD template: the single page in mm, its bleed and safe margin, and
/// whether those numbers reproduce the file's own pixel size.
/// </summary>
public sealed class AlbumTemplateSpec
{
    /// <summary>The file name without its extension.</summary>
    public string Name { get; init; } = string.Empty;
    public int WidthPx { get; init; }
    public int HeightPx { get; init; }
    public int Dpi { get; init; }
    /// <summary>One page, trimmed, in mm.</summary>
    public double PageWidthMm { get; init; }
    public double PageHeightMm { get; init; }
    /// <summary>Null when the file carries no cut lines.</summary>
    public double? BleedMm { get; init; }
    /// <summary>Null when no safe-area guides were found.</summary>
    public double? SafeMarginMm { get; init; }
    public bool FoldFound { get; init; }
    /// <summary>True when the page size, bleed and DPI give back the file's pixel counts.</summary>
    public bool MatchesTemplatePixels { get; set; }
    /// <summary>What the reader had to assume, for the user to read.</summary>
    public List<string> Notes { get; } = [];
}
