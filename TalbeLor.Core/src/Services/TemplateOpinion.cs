namespace TalbeLor.Core.Services;

/// <summary>
/// A user's like/dislike on one applied built-in layout.
/// </summary>
public enum TemplateOpinion
{
    /// <summary>
    /// None is the default value, so a layout with no recorded opinion reads as None.
    /// </summary>
    None,
    Liked,
    Disliked,
}
