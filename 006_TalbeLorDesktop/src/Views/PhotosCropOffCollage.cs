namespace TalbeLor.Desktop.Views;

/// <summary>The guard an applied layout answers to: the collage's photos, all of which must stay on it.</summary>
public sealed class PhotosCropOffCollage
{
    public PhotosCropOffCollage(int photos) => Photos = photos;

    /// <summary>How many photos the collage holds.</summary>
    public int Photos { get; }
}
