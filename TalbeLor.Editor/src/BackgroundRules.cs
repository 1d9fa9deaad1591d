using System;
using System.Linq;
using TalbeLor.Core.Models;

namespace TalbeLor.Editor
{
    /// <summary>The page-background rules the spread editor enforces. Pure so they
    /// are testable without the shell.</summary>
    public static class BackgroundRules
    {
        /// <summary>The upper end of the gap slider — far enough to clear a real
        /// binding on both the cover and the spreads inside.</summary>
        public const double MaxGapPt = 16;

        /// <summary>What the editor draws for the spread in front of it, normalised to
        /// the two scopes the controls offer.</summary>
        public static string ScopeOf(SpreadBackground background, string preferred)
            => !background.PerPage ? "whole"
             : preferred is "left" or "right" ? preferred
             : "left";

        /// <summary>The fill currently driving that part of the spread.</summary>
        public static PageFill ActiveFill(SpreadBackground background, string scope)
            => background.PerPage ? scope == "right" ? background.Right : background.Left
                                  : background.Whole;

        /// <summary>
        /// Moves between one fill for the whole spread and one per page. Choosing
        /// per-page seeds both sides from the current fill, so the page does not
        /// suddenly change when its owner starts to look at one side; choosing one
        /// fill keeps the side being seen. Returns whether anything changed.
        /// </summary>
        public static bool SelectScope(SpreadBackground background, string scope, string currentScope)
        {
            bool perPage = scope != "whole";
            // Asking for the scope already in force changes nothing, so the caller can skip saving
            // and redrawing.
            if (background.PerPage == perPage) return false;
            if (perPage)
            {
                // Sides that already match the whole fill are left as they are; any other side
                // is reseeded from it.
                if (!SameFill(background.Whole, background.Left))
                {
                    background.Left = background.Whole.Clone();
                }
                if (!SameFill(background.Whole, background.Right))
                {
                    background.Right = background.Whole.Clone();
                }
            }
            else
            {
                // The side being looked at becomes the single fill, so the visible page stays the
                // same.
                background.Whole = (currentScope == "right" ? background.Right : background.Left).Clone();
            }
            background.PerPage = perPage;
            return true;
        }

        /// <summary>
        /// Changing the kind keeps a fill the picked swatches never touched visible.
        /// Left as it was, switching to a gradient would show no gradient at all,
        /// because both stops were still the solid swatch's own value.
        /// </summary>
        public static void SetKind(PageFill fill, string kind)
        {
            fill.Kind = kind;
            // Only identical stops are replaced; a gradient whose stops already differ keeps its
            // colours.
            if (kind == "gradient" && string.Equals(fill.Color1, fill.Color2, StringComparison.OrdinalIgnoreCase))
            {
                fill.Color1 = "#000000";
                fill.Color2 = "#FFFFFF";
            }
        }

        /// <summary>
        /// Sets the margin between the two photo strips, growing or shrinking every
        /// free-form photo so the gap opens without the photos leaving their place.
        /// Template pages already change gap through their slot rectangles.
        /// </summary>
        public static void SetGap(Spread spread, double gapPt)
        {
            gapPt = System.Math.Clamp(gapPt, 0, MaxGapPt);
            if (spread.IsFreeform)
            {
                // Points to millimetres at 72 pt per inch: widening the gap by 7.2 pt shrinks each
                // box by about 2.54 mm.
                double shrink = (gapPt - spread.GapPt) * 25.4 / 72;
                foreach (var box in spread.Items)
                {
                    // Boxes never go below 5 mm a side, so a large gap stops shrinking small
                    // photos rather than inverting them.
                    double w = System.Math.Max(5, box.WidthMm - shrink);
                    double h = System.Math.Max(5, box.HeightMm - shrink);
                    // Moving by half the change keeps each box centred in place.
                    box.XMm += (box.WidthMm - w) / 2;
                    box.YMm += (box.HeightMm - h) / 2;
                    box.WidthMm = w; box.HeightMm = h;
                }
            }
            // The gap is stored even for template pages, whose slot rectangles carry the spacing.
            spread.GapPt = gapPt;
        }

        static bool SameFill(PageFill a, PageFill b)
            => System.Text.Json.JsonSerializer.Serialize(a) == System.Text.Json.JsonSerializer.Serialize(b);
    }
}
