/*
 * Tests the template catalogue from loading to offering. LayoutLibrary.Load reads a template
 * folder and a user file into one list, which LayoutCatalog then orders and labels by kind.
 * LayoutMatcher scores how a row of photo aspect ratios fits a row of frame ratios, and
 * LayoutFilters decide which frame shapes a layout may have. The editor's PresentableLayouts joins
 * these with the user's likes and dislikes to give the layouts it offers for a spread.
 */
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
using TalbeLor.Tests.Editor;
using Xunit;

namespace TalbeLor.Tests.Core;

public class LayoutCatalogueTests
{
    /// <summary>
    /// One slot at x 0, y 0 with w and h of 1, spliced into each layout below so that it has a
    /// slot.
    /// </summary>
    private const string OneSlot = """[{ "x": 0, "y": 0, "w": 1, "h": 1 }]""";

    [Fact]
    public void Catalogue_LoadsEveryTierWithTheLaterOneWinningAndListsThemByKind()
    {
        // A fresh folder for each run, so no template left by an earlier run is read.
        var folder = Directory.CreateTempSubdirectory("talbelor-templates").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "trends"));
        // With the $$ raw string, {{OneSlot}} is interpolated while single braces stay literal
        // JSON.
        File.WriteAllText(Path.Combine(folder, "layouts.default.json"), $$"""[{ "id": "preset_1_01", "name": "Whole", "slots": {{OneSlot}} }]""");
        // The layout with no slots is expected to be dropped at load.
        File.WriteAllText(Path.Combine(folder, "trends", "soft_light.json"), $$"""[{ "id": "soft", "slots": {{OneSlot}} }, { "id": "no-slots" }]""");
        // Truncated JSON; the test expects Load to go on past this file instead of throwing.
        File.WriteAllText(Path.Combine(folder, "trends", "broken.json"), "[{ ");
        // The user file's entry says kind System in upper case; the asserts below expect it listed
        // as a User layout under its own spelling.
        File.WriteAllText(Path.Combine(folder, "mine.json"), $$"""[{ "id": "PRESET_2_01", "kind": "System", "slots": {{OneSlot}} }]""");

        var layouts = LayoutLibrary.Load(folder, Path.Combine(folder, "mine.json"));
        // The folder is deleted before any assert, so Load must have read every file by the time
        // it returns.
        Directory.Delete(folder, true);

        Assert.Equal("Whole", layouts.Single(l => l.Id == "preset_1_01").Name);
        // The `is` pattern compares case-sensitively, so this only rules out a lower-case copy of
        // the user's id.
        Assert.DoesNotContain(layouts, l => l.Id is "no-slots" or "preset_2_01");
        var ordered = LayoutCatalog.InCategoryOrder(layouts);
        // The user's own template is expected first in category order, then the trend, then the
        // rest.
        Assert.Equal(("PRESET_2_01", LayoutKind.User), (ordered[0].Id, ordered[0].Kind));
        Assert.Equal("Your templates", LayoutCatalog.Heading(ordered[0]));
        // The heading comes from the trend file's name: soft_light gives "Trend · Soft Light".
        Assert.Equal("Trend · Soft Light", LayoutCatalog.Heading(ordered[1]));
        Assert.All(ordered.Skip(2), l => Assert.Equal("System", LayoutCatalog.Heading(l)));
    }

    [Fact]
    public void Matcher_PutsEachPhotoInAFrameOfItsShapeAndRanksKeptOrderFirst()
    {
        // Width over height: 1.5 is a 3:2 landscape photo, 0.667 a 2:3 portrait one.
        double?[] photos = [1.5, 0.667];

        // Frames in the opposite order, so the best fit puts photo 1 in slot 0 and photo 0 in slot
        // 1.
        var swapped = LayoutMatcher.Match(photos, [0.667, 1.5]);
        var kept = LayoutMatcher.Match(photos, [1.5, 0.667]);
        var squares = LayoutMatcher.Match(photos, [1.0, 1.0]);

        Assert.Equal([1, 0], swapped.PhotoOfSlot);
        // Both photos leave their order (Moved 2), but neither lands in a frame of the other
        // orientation (Opposed 0).
        Assert.Equal((2, 0), (swapped.Moved, swapped.Opposed));
        Assert.Equal((0, 0, 0.0), (kept.Moved, kept.Opposed, kept.MeanCrop));
        // Both photos land in square frames, which counts as Demoted 2.
        Assert.Equal(2, squares.Demoted);
        // Ranks kept order with square frames ahead of matching shapes in swapped order, so
        // keeping the order outweighs the frame shape.
        Assert.Equal([kept, squares, swapped], new[] { swapped, squares, kept }.Order(LayoutMatcher.Best));
        // For these values, above 1 gives h, below 1 gives v, and an unknown (null) ratio gives s.
        Assert.Equal("hvs", LayoutMatcher.Signature([2.0, 0.5, null]));
    }

    [Fact]
    public void Filters_HideSquareOrNon3To2FramesAndParseTheirSavedName()
    {
        // One square frame (1.0) is enough to fail the no-square filter.
        Assert.False(LayoutFilters.Passes(LayoutFilter.NoSquareFrames, [1.5, 1.0]));
        // 1.55 still counts as 3:2 and 0.667 as its 2:3 portrait form, while 1.6 below does not.
        Assert.True(LayoutFilters.Passes(LayoutFilter.Only3To2Frames, [1.55, 0.667]));
        Assert.False(LayoutFilters.Passes(LayoutFilter.Only3To2Frames, [1.6]));
        // A layout with no frames fails the 3:2 filter.
        Assert.False(LayoutFilters.Passes(LayoutFilter.Only3To2Frames, []));
        Assert.True(LayoutFilters.Passes(LayoutFilter.All, [1.0]));
        // The saved name is read case-insensitively here, and an unknown name falls back to All.
        Assert.Equal(LayoutFilter.Only3To2Frames, LayoutFilters.Parse("only3to2frames"));
        Assert.Equal(LayoutFilter.All, LayoutFilters.Parse("gone"));
    }

    [Fact]
    public void PresentableLayouts_LeaveOutHiddenLayoutsAndIgnoreChipsThatHideEverything()
    {
        // An editor over a test album, giving the first spread to offer layouts for.
        var editor = TestAlbum.Editor(2);
        var spread = editor.Project.Spreads[0];
        var offered = editor.PresentableLayouts(spread, 2);
        // Disliking the first offered layout is expected to move it from the offered list to the
        // hidden one.
        editor.Preferences.Set(offered[0].Id, TemplateOpinion.Disliked);

        Assert.DoesNotContain(editor.PresentableLayouts(spread, 2), l => l.Id == offered[0].Id);
        Assert.Equal(offered[0].Id, Assert.Single(editor.HiddenLayouts(2)).Id);
        // Every layout offered for two photos is expected to have exactly two slots.
        Assert.All(editor.PresentableLayouts(spread, 2), l => Assert.Equal(2, l.Slots.Count));
        // An editor whose only layout is this one, so the filter has nothing else to leave.
        var square = new LayoutDefinition { Id = "squares", Slots = [new() { W = 0.25, H = 0.5 }, new() { W = 0.25, H = 0.5 }] };
        var squaresOnly = new AlbumEditor(editor.Project, [square]);
        // The test expects the NoSquareFrames chip to be set aside rather than leave nothing to
        // offer.
        Assert.Same(square, Assert.Single(squaresOnly.PresentableLayouts(spread, 2, LayoutFilter.NoSquareFrames)));
    }
}
