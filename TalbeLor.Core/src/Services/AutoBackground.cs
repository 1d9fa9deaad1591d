using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

/// <summary>
/// How the background colour is chosen for Auto Decorate.
/// </summary>
public enum AutoBackground
{
    /// <summary>Solid white.</summary>
    White,

    /// <summary>A fixed colour chosen for the request (not derived from the image).</summary>
    Fixed,

    /// <summary>The image's dominant colour.</summary>
    Dominant,

    /// <summary>
    /// A gradient based on the dominant colour.
    /// </summary>
    DominantGradient,
}
