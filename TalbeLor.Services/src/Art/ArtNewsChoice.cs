namespace TalbeLor.Services.Art;

/// <summary>The answer to the "new in ART" notice; closing it gives <see cref="None"/>.</summary>
public enum ArtNewsChoice
{
    None,
    Open,
    Mute,
}
