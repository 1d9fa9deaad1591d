namespace TalbeLor.Rendering;

/// <summary>
/// Collects what one export call wrote, along with its warnings.
/// </summary>
public sealed class ExportResult
{
    public List<string> Files { get; } = new();

    /// <summary>
    /// Counts every file written, so it includes the cover file and can exceed ExportedSpreads.
    /// </summary>
    public int FileCount => Files.Count;

    /// <summary>
    /// Set from the selected spread count once the loop completes, so it is never left partly
    /// counted.
    /// </summary>
    public int ExportedSpreads { get; set; }

    /// <summary>True when a cover file was also exported.</summary>
    public bool CoverExported { get; set; }

    /// <summary>Soft problems found during preflight (low-res photos, missing images, ...).</summary>
    public List<string> Warnings { get; } = new();
}
