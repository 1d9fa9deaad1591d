using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Core;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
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
    /// The card of one layout for the open collage: its picture with the collage's photos, how it
    /// treats those photos (<paramref name="photos"/>, their aspects in frame order), how it suits
    /// the page (<paramref name="pageAspect"/>), and what the editor knows of it.
    /// </summary>
    public LayoutChoice(LayoutDefinition layout, IReadOnlyList<double?> photos, double pageAspect, AlbumEditor editor, Spread spread)
        : this(layout.Id, layout.Name, PreviewOf(layout, editor, spread), editor.ActiveLayoutId(spread) == layout.Id,
               layout.Kind == LayoutKind.User, LayoutCatalog.Heading(layout),
               LayoutMatcher.Match(photos, editor.SlotAspects(layout)).KeepsOrder,
               LayoutMatcher.Detail(LayoutMatcher.Match(photos, editor.SlotAspects(layout))),
               editor.Preferences.OpinionOf(layout.Id), editor.TemplateUsesInAlbum(layout.Id),
               LayoutFilters.HasSquareFrame(editor.SlotAspects(layout)), LayoutFilters.AllFrames3To2(editor.SlotAspects(layout)),
               PageAspectFit.Note(layout.AuthoredAspect, pageAspect))
    {
    }

    /// <summary>
    /// A copy of the collage with the layout placed on it. A second editor over the same album
    /// places it, so the app's listeners (the missing-font offer) hear nothing of a mere picture.
    /// </summary>
    private static Spread PreviewOf(LayoutDefinition layout, AlbumEditor editor, Spread spread)
    {
        var preview = spread.Clone();
        new AlbumEditor(editor.Project, editor.Layouts).ApplyLayoutToSpread(preview, layout);
        return preview;
    }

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
