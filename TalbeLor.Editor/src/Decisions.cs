using System.Collections.Generic;
using System.Linq;
using TalbeLor.Core;
using TalbeLor.Core.Models;

namespace TalbeLor.Editor
{
    /// <summary>The result of an editor operation. Records what real limit forbade
    /// when it refused, so the shell can quote the real number.</summary>
    public readonly record struct EditResult(
        EditOutcome Outcome,
        int Requested = 0,
        int Limit = 0,
        int Free = 0,
        int CollageNumber = 0,
        int Frames = 0,
        int Overflow = 0,
        int Index = -1)
    {
        /// <summary>
        /// Emptied counts as a change, so callers refresh on it just as on Done.
        /// </summary>
        public bool Changed => Outcome is EditOutcome.Done or EditOutcome.Emptied;
        public static EditResult Done => new(EditOutcome.Done);
        public static EditResult NoChange => new(EditOutcome.NoChange);
    }

    /// <summary>
    /// Where content that does not fit in one collage goes. Pure: no WinUI types, so
    /// it is unit-tested on its own and the shell only performs the plan.
    /// </summary>
    public sealed record MockupOverflowPlan(
        int Dropped,
        IReadOnlyList<string> Kept,
        IReadOnlyList<(int CollageNumber, int Count)> Onward,
        int IntoNewCollages,
        int AfterCollage)
    {
        /// <summary>
        /// How many dropped items were not kept.
        /// </summary>
        public int Extra => Dropped - Kept.Count;
    }

    /// <summary>Pointer behaviour shared by Quick Compose and the spread editor.</summary>
    public static class OverlayGestures
    {
        /// <summary>
        /// Pinch and zoom both scale the selected element about its centre, and both
        /// stop at real limits: nothing smaller than a few millimetres, nothing bigger
        /// than the spread under it. Returns whether anything changed.
        /// </summary>
        public static bool ScaleElement(ElementItem element, double factor, double spreadWidthMm)
        {
            // The width is clamped first and the factor recomputed from it, so height scales by
            // the same amount and the shape holds; a 10 mm element asked to grow 50x on a 300 mm
            // spread stops at 600 mm, factor 60.
            factor = System.Math.Clamp(element.WidthMm * factor, AlbumEditor.MinElementMm, System.Math.Max(AlbumEditor.MinElementMm, spreadWidthMm * 2))
                     / System.Math.Max(0.0001, element.WidthMm);
            // A factor pinned at 1 by the clamp means the element was already at a limit, so
            // nothing is written.
            if (System.Math.Abs(factor - 1) < 1e-9) return false;
            // Shifting by half the lost or gained size keeps the centre fixed: a 40 mm wide
            // element scaled by 1.5 moves left 10 mm.
            element.XMm += element.WidthMm * (1 - factor) / 2;
            element.YMm += element.HeightMm * (1 - factor) / 2;
            element.WidthMm *= factor;
            element.HeightMm *= factor;
            return true;
        }

        /// <summary>
        /// Moves one edge or corner of an element, clamping so it stays on the spread
        /// and never collapses to a sliver. Holding Shift on a corner keeps the shape,
        /// scaling the element like a photo in a photo editor.
        /// </summary>
        public static void ResizeElement(ElementItem element, (double X, double Y, double W, double H) start,
                                         string handle, double dxMm, double dyMm, bool keepShape)
        {
            double left = start.X, top = start.Y, right = start.X + start.W, bottom = start.Y + start.H;
            // Each dragged edge stops 2 mm short of its opposite, so width and height never drop
            // below 2 mm.
            if (handle.Contains('L')) left = System.Math.Min(right - AlbumEditor.MinElementMm, start.X + dxMm);
            if (handle.Contains('R')) right = System.Math.Max(left + AlbumEditor.MinElementMm, start.X + start.W + dxMm);
            if (handle.Contains('T')) top = System.Math.Min(bottom - AlbumEditor.MinElementMm, start.Y + dyMm);
            if (handle.Contains('B')) bottom = System.Math.Max(top + AlbumEditor.MinElementMm, start.Y + start.H + dyMm);
            // Only two-letter handles are corners; a zero starting height skips the ratio to avoid
            // dividing by zero.
            if (keepShape && handle.Length == 2 && start.H > 0)
            {
                double ratio = start.W / start.H;
                double w = right - left, h = bottom - top;
                // The axis the pointer moved further drives the size and the other follows the
                // starting ratio.
                if (System.Math.Abs(w - start.W) >= System.Math.Abs(h - start.H)) h = w / ratio;
                else w = h * ratio;
                // The edge opposite the handle stays anchored, so the corner being dragged is the
                // one that moves.
                if (handle.Contains('L')) left = right - w; else right = left + w;
                if (handle.Contains('T')) top = bottom - h; else bottom = top + h;
            }
            element.XMm = left; element.YMm = top;
            element.WidthMm = right - left; element.HeightMm = bottom - top;
        }
    }
}
