using TalbeLor.Core.Models;

namespace TalbeLor.Editor;

/// <summary>
/// Front and Back jump to an end of the stacking order; Forward and Backward move one step.
/// </summary>
public enum ZMove { Front, Forward, Backward, Back }

public enum EditOutcome
{
    /// <summary>
    /// Callers branch on the outcome to decide what to show, so NoChange and similar values are
    /// normal results, not failures.
    /// </summary>
    Done, NoChange, NeedsCrowdingConsent, TooManyPhotos,
    MockupFull, MockupNoFrames, OrientationClash,
    /// <summary>Removing the last photo clears the album rather than leaving
    /// an emptied design behind.</summary>
    Emptied, AlreadyEmpty,
    /// <summary>A soft place adds nothing; its slot is held open.</summary>
    NothingPlaced,
    /// <summary>An action that needs dated photos, in an album that has
    /// none.</summary>
    NotEnoughDates,
    NoPauses, GroupingMismatch,
}

/// <summary>The photo-frame effects that earn a switch.</summary>
public enum FrameEffect { BlackAndWhite, Fade, Shadow, Mask }
