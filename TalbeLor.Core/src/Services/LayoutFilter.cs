namespace TalbeLor.Core.Services;

/// <summary>
/// Which built-in layouts are allowed to be picked for a decorated
/// spread's fronts and backs.
/// </summary>
public enum LayoutFilter
{
    /// <summary>Every built-in layout eligible for the spread's role.</summary>
    All,

    /// <summary>
    /// Built-in layouts whose every slot is non-square (landscape or
    /// portrait) — no 1:1 frames at all.
    /// </summary>
    NoSquareFrames,

    /// <summary>
    /// Built-in layouts where every slot is landscape (3:2) or
    /// portrait (2:3).
    /// </summary>
    Only3To2Frames,
}
