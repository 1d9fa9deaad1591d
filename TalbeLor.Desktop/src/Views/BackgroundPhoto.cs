namespace TalbeLor.Desktop.Views;

/// <summary>
/// The photo chosen in <see cref="BackgroundPhotoWindow"/>: a photo of the album by its id, or a
/// file from disk by its path, which the caller imports.
/// </summary>
public sealed class BackgroundPhoto
{
    /// <summary>The album photo's id; null when a file was imported instead.</summary>
    public string? PhotoId { get; init; }

    /// <summary>The photo's file. For an album photo it is the photo's own path.</summary>
    public string? PhotoPath { get; init; }
}
