namespace TalbeLor.Desktop.Views;

/// <summary>
/// How an edit goes through <c>AlbumSession.ApplyUnlessPhotosCropOffAsync</c>: as a preview (the
/// layout picker trying a layout on the open collage), and the collage whose photos must not be
/// cropped off by it.
/// </summary>
public sealed class ApplyOptions
{
    public ApplyOptions(bool preview, PhotosCropOffCollage? detail = null)
    {
        Preview = preview;
        Detail = detail;
    }

    public bool Preview { get; }

    public PhotosCropOffCollage? Detail { get; }
}
