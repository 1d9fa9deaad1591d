using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;

namespace TalbeLor.Core.Services;

/// <summary>
/// A template is drawn for one page shape, and the engine stretches it to
/// whatever page the print was cut to. A small ask is invisible; a page far
/// narrower or wider than the authored shape reduces the picture to a stripe.
///
/// The designer announces the problem before anyone prints. It is advice,
/// not a rule: the choice stays with the printer.
/// </summary>
public static class PageAspectFit
{
    /// <summary>
    /// How far the page may fall short of, or outrun, the shape a template
    /// was authored for, as a share of the page aspect.
    /// </summary>
    public const double Tolerance = 0.1;

    /// <summary>The aspect of an open page: two pages side by side, width over height.</summary>
    public static double PageAspect(double spreadWidthMm, double pageHeightMm)
    {
        // A missing, zero or NaN size gives 2, two square pages side by side. The negated
        // comparisons also catch NaN.
        return !(spreadWidthMm > 0) || !(pageHeightMm > 0) ? 2d : spreadWidthMm / pageHeightMm;
    }

    /// <summary>
    /// Whether a layout fits a page of that aspect. A custom template, which
    /// states none, is taken as fitting: the album has been designing around
    /// its own pages all along.
    /// </summary>
    public static bool Suits(LayoutDefinition layout, double pageAspect) =>
        Suits(layout.AuthoredAspect, pageAspect);

    public static bool Suits(double? authoredAspect, double pageAspect)
    {
        // No authored aspect, or an unusable one, counts as suiting. So does an unusable page
        // aspect.
        if (authoredAspect is not { } aspect || aspect <= 0 || !double.IsFinite(aspect) || !(pageAspect > 0))
            return true;
        // The tolerance scales with the page. On a 2:1 spread, templates authored from 1.8 to 2.2
        // suit.
        return Math.Abs(aspect - pageAspect) <= Tolerance * pageAspect;
    }

    /// <summary>
    /// The warning to show when a layout does not suit the page, or an empty
    /// string when it does.
    /// </summary>
    public static string Note(double? authoredAspect, double pageAspect)
    {
        if (Suits(authoredAspect, pageAspect)) return "";
        // Reached only when Suits failed, which requires a valid authored aspect, so Value is
        // present.
        return authoredAspect!.Value > pageAspect ? EngineStrings.DesignedForAWiderPage : EngineStrings.DesignedForATallerPage;
    }
}
