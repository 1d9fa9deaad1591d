using TalbeLor.Core.Models;

namespace TalbeLor.Editor;

/// <summary>
/// FRAME STYLE — the photo-frame effects, on top of what a frame can already
/// do (corners, border, rotation, opacity, crop):
///
///   BLACK &amp; WHITE — GrayscaleAmount / Contrast on the photo.
///   FADE              — an opacity ramp along an aimed axis of the image.
///   SHADOW            — the frame's drop shadow.
///   MASK              — the photo clipped to a shape. A rectangle is the
///                       default.
/// </summary>
public static class FrameStyle
{
    /// <summary>Preset mask shapes. Not "custom": that value means an
    /// imported image.</summary>
    public static readonly string[] MaskShapes = ["square", "ellipse", "diamond", "star", "heart"];

    /// <summary>Canonical, lower-case shape name; anything unknown reads as
    /// "rectangle".</summary>
    public static string NormalizeMaskShape(string? value)
    {
        // A null value reads as "rectangle"; surrounding whitespace and case are ignored, so "
        // Ellipse " comes back as "ellipse".
        var shape = (value ?? "rectangle").Trim().ToLowerInvariant();
        // Accepts "custom" and "triangle" too, which MaskShapes leaves out, so a stored value of
        // either survives normalizing.
        return shape is "square" or "custom" or "ellipse" or "diamond"
            or "triangle" or "star" or "heart" ? shape : "rectangle";
    }

    /// <summary>Is this effect in play on this frame?</summary>
    public static bool IsActive(PhotoBox box, FrameEffect effect) => effect switch
    {
        FrameEffect.BlackAndWhite => box.GrayscaleAmount > 0.001 || Math.Abs(box.Contrast) > 0.001,
        FrameEffect.Fade => box.FadeEnabled,
        FrameEffect.Shadow => box.ShadowEnabled,
        _ => NormalizeMaskShape(box.MaskShape) != "rectangle",
    };

    /// <summary>Switch an effect on with a SENSIBLE default — a slider
    /// sitting at 0 against a switched-on effect does nothing and looks
    /// broken. Idempotent: never overwrites values the user set BEFORE.</summary>
    public static void Activate(PhotoBox box, FrameEffect effect)
    {
        // Fade and Shadow only flip a switch, so their stored settings come back exactly as they
        // were left.
        switch (effect)
        {
            case FrameEffect.BlackAndWhite:
                // A blank slate switched on means full-strength black and white.
                if (!IsActive(box, effect)) box.GrayscaleAmount = 1; break;
            case FrameEffect.Fade:
                box.FadeEnabled = true; break;
            case FrameEffect.Shadow:
                box.ShadowEnabled = true; break;
            case FrameEffect.Mask:
                // Only a rectangular frame gets the ellipse; an existing shape or imported image
                // is kept.
                if (!IsActive(box, effect)) { box.MaskShape = "ellipse"; box.MaskImagePath = null; }
                break;
        }
    }

    /// <summary>Switch an effect off. For the shape mask that returns the
    /// frame to RECTANGULAR — the default — and clears its image, rotation,
    /// inversion and offset; the corners and border the user dialled in are
    /// untouched.</summary>
    public static void Deactivate(PhotoBox box, FrameEffect effect)
    {
        switch (effect)
        {
            case FrameEffect.BlackAndWhite:
                // Both must be zero, because IsActive treats either one above 0.001 as still on.
                box.GrayscaleAmount = 0; box.Contrast = 0; break;
            case FrameEffect.Fade:
                box.FadeEnabled = false; break;
            case FrameEffect.Shadow:
                box.ShadowEnabled = false; break;
            case FrameEffect.Mask:
                // Without clearing the path, a "custom" mask could come back on the next
                // switch-on.
                box.MaskShape = "rectangle"; box.MaskImagePath = null;
                // Folding the mask OUT clears its aim too — a stale aim on a
                // later switch-on would surprise.
                box.MaskRotationDeg = 0; box.MaskInverse = false;
                box.MaskOffsetX = 0; box.MaskOffsetY = 0;
                break;
        }
    }

    // ---- The fade's GESTURES ----

    /// <summary>Aim the fade along a frame-local direction ("up" runs from
    /// the lower part toward the top edge). <paramref name="length"/> is the
    /// band length as a fraction of the photo's length along that direction;
    /// all coordinates stay in [0,1].</summary>
    public static void AimFade(PhotoBox box, string direction, double length, double intensity)
    {
        // The 0.02 floor keeps the band from collapsing to a point, which would give the fade no
        // direction.
        length = Math.Clamp(length, 0.02, 1.0);
        (box.FadeX1, box.FadeY1, box.FadeX2, box.FadeY2) = direction switch
        {
            "up" => (0.5, length, 0.5, 0.0),
            "left" => (length, 0.5, 0.0, 0.5),
            "right" => (1.0 - length, 0.5, 1.0, 0.5),
            _ => (0.5, 1.0 - length, 0.5, 1.0), // down
        };
        // Every aim also resets the start opacity to 1, so a start value set elsewhere is
        // replaced.
        SetFadeIntensity(box, intensity);
    }

    /// <summary>0..1 strength → the far end's opacity; the start stays fully
    /// opaque.</summary>
    public static void SetFadeIntensity(PhotoBox box, double intensity)
    {
        box.FadeStartOpacity = 1.0;
        // Strength 0.3 gives an end opacity of 0.7; strengths outside 0..1 are clamped first.
        box.FadeEndOpacity = 1.0 - Math.Clamp(intensity, 0, 1);
    }

    /// <summary>Hold the END fixed and change how far back the fade reaches.</summary>
    public static void SetFadeLength(PhotoBox box, double length)
    {
        var dx = box.FadeX2 - box.FadeX1;
        var dy = box.FadeY2 - box.FadeY1;
        var norm = Math.Sqrt(dx * dx + dy * dy);
        double ux, uy;
        // A near-zero axis has no direction to keep, so it falls back to pointing down (+Y).
        if (norm < 0.001) { ux = 0; uy = 1; } else { ux = dx / norm; uy = dy / norm; }
        length = Math.Clamp(length, 0.02, 1.0);
        // Clamping each coordinate on its own can leave the band shorter than asked for near an
        // edge: with end (1, 0.5) aimed right and length 1.5, the start becomes (0, 0.5), a length
        // of 1.
        box.FadeX1 = Math.Clamp(box.FadeX2 - ux * length, 0.0, 1.0);
        box.FadeY1 = Math.Clamp(box.FadeY2 - uy * length, 0.0, 1.0);
    }

    /// <summary>Read the fade back as the three GESTURES: strength (0..1 — the
    /// far end's opacity cut), length, and the dominant direction of the
    /// band's own axis. READ-ONLY — a refresh of the readouts must never push
    /// anything into the model.</summary>
    public static (double Strength, double Length, string Direction) ReadFade(PhotoBox box)
    {
        var dx = box.FadeX2 - box.FadeX1;
        var dy = box.FadeY2 - box.FadeY1;
        // On a tie, as on a diagonal, the horizontal direction wins.
        var dir = Math.Abs(dx) >= Math.Abs(dy)
            ? (dx >= 0 ? "right" : "left")
            : (dy >= 0 ? "down" : "up");
        // The length comes back clamped to the same 0.02..1 range the setters use, so a readout
        // never shows a length they would reject.
        return (Math.Clamp(1.0 - box.FadeEndOpacity, 0, 1),
            Math.Clamp(Math.Sqrt(dx * dx + dy * dy), 0.02, 1.0), dir);
    }

    /// <summary>RESET EDITS: every edit back to the default, placement
    /// untouched.</summary>
    public static void ResetEdits(PhotoBox box)
    {
        box.Crop = new CropSettings();
        box.CornerRadiusTLPt = box.CornerRadiusTRPt =
            box.CornerRadiusBRPt = box.CornerRadiusBLPt = 0;
        box.BorderPt = 0;
        box.BorderColor = "#FFFFFF";
        box.ShadowEnabled = false;
        box.ShadowAngle = 315;
        box.ShadowDistancePt = 4;
        box.ShadowBlurPt = 6;
        box.ShadowColor = "#000000";
        box.ShadowOpacity = 0.5;
        box.RotationDeg = 0;
        box.Opacity = 1;
        box.GrayscaleAmount = 0;
        box.Contrast = 0;
        box.FadeEnabled = false;
        // Back to the default left-to-right axis.
        box.FadeX1 = 0.0; box.FadeY1 = 0.5; box.FadeX2 = 1.0; box.FadeY2 = 0.5;
        // And the default opaque-to-clear ramp.
        box.FadeStartOpacity = 1.0; box.FadeEndOpacity = 0.0;
        // Reusing Deactivate keeps the mask reset identical to switching the mask off by hand.
        Deactivate(box, FrameEffect.Mask);
    }

    /// <summary>Copy the corner treatment onto another frame.</summary>
    public static void CopyCorners(PhotoBox from, PhotoBox to)
    {
        to.CornerRadiusTLPt = from.CornerRadiusTLPt;
        to.CornerRadiusTRPt = from.CornerRadiusTRPt;
        to.CornerRadiusBRPt = from.CornerRadiusBRPt;
        to.CornerRadiusBLPt = from.CornerRadiusBLPt;
    }

    /// <summary>Copy a shadow's full recipe — the switch and all five knobs,
    /// so the other frame draws the SAME shadow.</summary>
    public static void CopyShadow(PhotoBox from, PhotoBox to)
    {
        // The switch is copied as well, so copying from a frame with no shadow turns the target's
        // shadow off.
        to.ShadowEnabled = from.ShadowEnabled;
        to.ShadowAngle = from.ShadowAngle;
        to.ShadowDistancePt = from.ShadowDistancePt;
        to.ShadowBlurPt = from.ShadowBlurPt;
        to.ShadowColor = from.ShadowColor;
        to.ShadowOpacity = from.ShadowOpacity;
    }
}
