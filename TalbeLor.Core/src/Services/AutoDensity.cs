namespace TalbeLor.Core.Services;

/// <summary>
/// How full each decorated spread is allowed to get.
/// </summary>
public enum AutoDensity
{
    /// <summary>
    /// Few photos per side.
    /// </summary>
    Airy,

    /// <summary>
    /// A moderate number of photos per side.
    /// </summary>
    Medium,

    /// <summary>
    /// Many photos per side.
    /// </summary>
    Busy,
}
