using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Core;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Rendering;
using TalbeLor.Storage;

namespace TalbeLor.Desktop.Views;

// One card in the picker: the layout, its preview, and how it's labelled.
public sealed record LayoutChoice(
    string                   LayoutId,
    string                   Name,
    Spread                   Preview,
    bool                     IsCurrent,
    bool                     IsUserTemplate,
    string                   Heading,         // the group it's listed under
    bool                     KeepsOrder,
    string                   Detail,          // what that group is, in a line
    TemplateOpinion          Opinion,
    int                      Uses,
    bool                     HasSquareFrame,
    bool                     AllFrames3To2,   // every photo frame 3∶2
    string                   PageFitNote)
{
    /// <summary>
    /// True for the plain "ART" heading and for any heading that begins with "ART · ", so grouped
    /// art headings count too. The match is ordinal and case-sensitive, so "Art" or "ART·" without
    /// the spaces is not art. A null Heading would throw here.
    /// </summary>
    public bool IsArt => Heading == "ART" || Heading.StartsWith("ART · ", StringComparison.Ordinal);

    // The picker's own filter.
    public bool Passes(LayoutFilter filter) => filter switch
    {
        LayoutFilter.NoSquareFrames => !HasSquareFrame,
        LayoutFilter.Only3To2Frames => AllFrames3To2,
        _                        => true, // nothing hides
    };
}
