namespace TalbeLor.Core.Services;

/// <summary>
/// Buckets a layout slot by its own width-to-height ratio.
/// </summary>
public enum SlotShape
{
    /// <summary>
    /// Landscape is the first member, so it is the default value of SlotShape.
    /// </summary>
    Landscape,
    Portrait,
    Square,
}
