namespace TalbeLor.Core.Models;

public sealed class PhotoAsset
{
    /// <summary>
    /// The photographer's rating.
    /// </summary>
    public int Rating { get; set; }
    /// <summary>
    /// Optional colour label. Null when none is set.
    /// </summary>
    public string? ColorLabel { get; set; }
    /// <summary>Times placed in the album.</summary>
    public int UsedCount { get; set; }
    /// <summary>Photo pipeline, all additive + nullable —
    /// every photo already in a saved album hydrates them as exactly today's unset
    /// state. <see cref="Fingerprint"/>: album-local content identity (display px +
    /// FNV-1a of the persisted thumbnail), the relink matcher's input.
    /// <see cref="FocusX"/>/<see cref="FocusY"/>: face-priority centering focus
    /// point (0–1 each).</summary>
    public string? Fingerprint { get; set; }
    /// <summary>
    /// Null when no focus point has been computed.
    /// </summary>
    public double? FocusX { get; set; }
    /// <summary>
    /// Null when no focus point has been computed.
    /// </summary>
    public double? FocusY { get; set; }
    /// <summary>EXIF DateTimeOriginal (UTC) for timeline grouping; null when absent.</summary>
    public DateTime? DateTaken { get; set; }
    /// <summary>Byte size of the source file at last capture — cheap relink/timeline
    /// hint; null when unknown.</summary>
    public long? FileSizeBytes { get; set; }
    /// <summary>Source file's last-write time at capture (UTC); cheap relink/timeline hint.</summary>
    public DateTime? FileModifiedUtc { get; set; }
    /// <summary>
    /// Marks the photo as chosen.
    /// </summary>
    public bool Picked { get; set; }
    /// <summary>
    /// Id that PhotoBox.PhotoId refers to.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Source file location.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// File name of the source.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Pixel size. The orientation fields below tell how to display it.
    /// </summary>
    public int WidthPx { get; set; }
    /// <summary>
    /// Pixel height of the source.
    /// </summary>
    public int HeightPx { get; set; }
    /// <summary>
    /// "landscape" by default.
    /// </summary>
    public string Orientation { get; set; } = "landscape";
    /// <summary>EXIF orientation tag 1–8 (1 = upright); 0 = unknown, assume upright.</summary>
    public int ExifOrientation { get; set; } = 1;
}
