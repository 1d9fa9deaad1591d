/*
 * Exercises the collage-level commands of AlbumEditor on small albums from TestAlbum.Editor. That
 * helper lays the photos out with BuildAutoAlbum and then clears the history, so any undo step a
 * test sees was recorded by the command under test. Each test reads the returned EditOutcome and
 * compares photo sets through TestAlbum.PhotosOn, sorted with Order where placement order does not
 * matter. It checks History.CanUndo to tell recorded edits from refusals. Photo ids run p00, p01
 * and on, with even indexes landscape and odd ones portrait, and the swap and composition checks
 * rely on that.
 */
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
using Xunit;

namespace TalbeLor.Tests.Editor;

public class CollageJobsTests
{
    [Fact]
    public void ApplyLayout_PlacesTheLayoutOnce()
    {
        var editor = TestAlbum.Editor(3);
        var spread = editor.Project.Spreads[0];
        // This is the first layout offered for three photos. Apply is expected to return Done, so
        // it must differ from the layout BuildAutoAlbum picked, because reapplying the active
        // layout returns NoChange.
        var layout = editor.PresentableLayouts(spread, 3)[0];

        Assert.Equal(EditOutcome.Done, editor.ApplyLayout(spread, layout.Id).Outcome);
        Assert.Equal(layout.Id, editor.ActiveLayoutId(spread));
        // Order sorts the ids, so this checks that the same three photos remain, wherever the
        // layout put them.
        Assert.Equal(["p00", "p01", "p02"], TestAlbum.PhotosOn(spread).Order());
        // Reapplying the active layout, or an unknown one, changes nothing and records no step.
        Assert.Equal(EditOutcome.NoChange, editor.ApplyLayout(spread, layout.Id).Outcome);
        Assert.Equal(EditOutcome.NoChange, editor.ApplyLayout(spread, "no-such-layout").Outcome);
        // One successful undo followed by an empty history proves that the two NoChange calls
        // added no steps.
        Assert.True(editor.Undo());
        Assert.False(editor.History.CanUndo);
    }

    [Fact]
    public void CycleLayout_ShufflesThroughThePresentableLayoutsAndWraps()
    {
        var editor = TestAlbum.Editor(2);
        var spread = editor.Project.Spreads[0];

        // CycleLayout steps forward by default. It returns a nullable value with a one-based
        // Position, the Layout and a Total, and the ! asserts that a value came back.
        var first = editor.CycleLayout(spread)!.Value;
        var second = editor.CycleLayout(spread)!.Value;
        var back = editor.CycleLayout(spread, -1)!.Value;

        // Two forward steps land on positions 1 and 2. The step back from 2 returns to the layout
        // at 1.
        Assert.Equal((1, 2), (first.Position, second.Position));
        Assert.NotEqual(first.Layout.Id, second.Layout.Id);
        Assert.Equal(first.Layout.Id, back.Layout.Id);
        // Total counts the same list that PresentableLayouts returns for two photos.
        Assert.Equal(first.Total, editor.PresentableLayouts(spread, 2).Count);
        // From the first layout, one step back wraps to the last.
        Assert.Equal(first.Total, editor.CycleLayout(spread, -1)!.Value.Position);
    }

    [Fact]
    public void AddPhotos_LaysTheCollageOutAgainWithTheNewPhotosOnly()
    {
        var editor = TestAlbum.Editor(6, 2);
        var spread = editor.Project.Spreads[0];
        var before = TestAlbum.PhotosOn(spread);

        // before[0] is already on the spread, and unknown is not in the project. The expected set
        // shows both are skipped and only p05 is added.
        var result = editor.AddPhotos(spread, ["p05", before[0], "unknown"]);

        Assert.Equal(EditOutcome.Done, result.Outcome);
        Assert.Equal(before.Append("p05").Order(), TestAlbum.PhotosOn(spread).Order());
        // p05 is now present, so a second add has nothing to do.
        Assert.Equal(EditOutcome.NoChange, editor.AddPhotos(spread, ["p05"]).Outcome);
    }

    [Fact]
    public void AddPhotos_PastTwentyFiveNeedsConsentAndPastAHundredIsRefused()
    {
        // Twenty-seven photos are spread over two collages, and all lists every id, including
        // those already on the first collage.
        var editor = TestAlbum.Editor(27, 2);
        var spread = editor.Project.Spreads[0];
        var all = editor.Project.Photos.Select(p => p.Id).ToList();

        var asked = editor.AddPhotos(spread, all);
        Assert.Equal((EditOutcome.NeedsCrowdingConsent, 27, 25), (asked.Outcome, asked.Requested, asked.Limit));
        // The consent request is a refusal, not an edit, so nothing enters the history.
        Assert.False(editor.History.CanUndo);
        // Consent is given per spread. The same add then goes through and is recorded.
        editor.AllowCrowding(spread);
        Assert.Equal(EditOutcome.Done, editor.AddPhotos(spread, all).Outcome);
        Assert.Equal(27, TestAlbum.PhotosOn(spread).Count);
        Assert.True(editor.History.CanUndo);
        // Even after consent, 101 is past the hard cap. CheckCapacity returns a nullable result,
        // and ! asserts that it reports one.
        Assert.Equal(EditOutcome.TooManyPhotos, editor.CheckCapacity(spread, 101)!.Value.Outcome);
    }

    [Fact]
    public void SwapPhotos_RefusesOppositeShapesUnlessForced()
    {
        var editor = TestAlbum.Editor(2);
        var spread = editor.Project.Spreads[0];
        // In TestAlbum p00 is 3000 × 2000 px and p01 is 2000 × 3000 px, so these two frames hold
        // opposite shapes.
        var landscape = spread.Items.Single(b => b.PhotoId == "p00");
        var portrait = spread.Items.Single(b => b.PhotoId == "p01");

        Assert.Equal(EditOutcome.OrientationClash, editor.SwapPhotos(spread, landscape, portrait).Outcome);
        Assert.Equal(EditOutcome.Done, editor.SwapPhotos(spread, landscape, portrait, force: true).Outcome);
        // force exchanges only the PhotoIds: each box object stays in place and takes the other's
        // photo.
        Assert.Equal(("p01", "p00"), (landscape.PhotoId, portrait.PhotoId));
    }

    [Fact]
    public void MovePhoto_CarriesAPhotoToAnotherCollageOrANewOne()
    {
        var editor = TestAlbum.Editor(4, 2);
        var (first, second) = (editor.Project.Spreads[0], editor.Project.Spreads[1]);
        string moved = TestAlbum.PhotosOn(first)[0];

        var result = editor.MovePhoto(first.Items.First(b => b.PhotoId == moved), first, second);
        // Index is 1, the position of second in Project.Spreads, where the photo landed.
        Assert.Equal((EditOutcome.Done, 1), (result.Outcome, result.Index));
        Assert.Contains(moved, TestAlbum.PhotosOn(second));
        Assert.DoesNotContain(moved, TestAlbum.PhotosOn(first));

        // The last photo leaving a collage takes the collage with it; no target makes a new one.
        var last = first.Items.Single(b => b.PhotoId != null);
        // last is the only photo left on first. The new collage is inserted at 2, after second,
        // and once first is removed it sits at 1, which leaves two spreads.
        Assert.Equal(1, editor.MovePhoto(last, first, null, insertAt: 2).Index);
        Assert.Equal(2, editor.Project.Spreads.Count);
        Assert.DoesNotContain(first, editor.Project.Spreads);
        // Moving a box into its own collage is not a move.
        Assert.Equal(EditOutcome.NoChange, editor.MovePhoto(second.Items[0], second, second).Outcome);
    }

    [Fact]
    public void RemovePhoto_RelaysTheRestAndLeavesOneEmptyFrameAtTheEnd()
    {
        var editor = TestAlbum.Editor(2);
        var spread = editor.Project.Spreads[0];

        // The first removal lays out the remaining photo again. The second leaves the collage with
        // no photos.
        editor.RemovePhoto(spread, spread.Items[0]);
        Assert.Single(TestAlbum.PhotosOn(spread));
        editor.RemovePhoto(spread, spread.Items[0]);

        // The emptied collage is kept, holding one sized empty frame and an auto grid of one.
        var empty = Assert.Single(spread.Items);
        Assert.Null(empty.PhotoId);
        Assert.Equal(1, spread.AutoGridCount);
        Assert.True(empty.WidthMm > 0);
        // A box that is not on the spread is ignored.
        Assert.Equal(EditOutcome.NoChange, editor.RemovePhoto(spread, new PhotoBox()).Outcome);
    }

    [Fact]
    public void MirrorAndFlip_ReflectAFreeformCollageAndToggleBack()
    {
        var editor = TestAlbum.Editor(3);
        var spread = editor.Project.Spreads[0];
        var box = spread.Items[0];
        var (x, y) = (box.XMm, box.YMm);
        var album = editor.Project.Album;

        editor.ToggleMirror(spread);
        editor.ToggleFlip(spread);
        Assert.True(spread.Mirrored && spread.FlippedVertically);
        // Mirroring reflects x across the whole spread width as SpreadWidthMm − x − width.
        // Flipping reflects y across the page height the same way. The 6 is the decimal precision
        // of the comparison.
        Assert.Equal(album.SpreadWidthMm - x - box.WidthMm, box.XMm, 6);
        Assert.Equal(album.PageHeightMm - y - box.HeightMm, box.YMm, 6);

        editor.ToggleMirror(spread);
        editor.ToggleFlip(spread);
        // Toggling each a second time reflects the frame back to its start.
        Assert.Equal(x, box.XMm, 6);
        Assert.Equal(y, box.YMm, 6);
    }

    [Fact]
    public void RedesignAlbum_RecomposesEveryCollageWithItsOwnPhotosInOneStep()
    {
        var editor = TestAlbum.Editor(9, 3);
        var photos = editor.Project.Spreads.Select(TestAlbum.PhotosOn).ToList();

        Assert.Equal(EditOutcome.Done, editor.RedesignAlbum().Outcome);
        // Each collage keeps its own photo set, whatever layout it ends up with.
        Assert.Equal(photos.Select(p => p.Order()), editor.Project.Spreads.Select(s => TestAlbum.PhotosOn(s).Order()));
        // One undo takes back every collage and empties the history, so the redesign was a single
        // step.
        Assert.True(editor.Undo());
        Assert.False(editor.History.CanUndo);

        // An album with no photos has nothing to compose.
        Assert.Equal(EditOutcome.NothingPlaced, TestAlbum.Editor(0).RedesignAlbum().Outcome);

        // A mirrored composition keeps each photo in the cell shaped for it.
        double[] aspects = [1.5, 0.667, 0.667];
        // The aspects are one landscape and two portraits. The second call passes the first
        // result's SelectedSignature as one to avoid, so it must pick another composition.
        // Comparing W and H by PhotoIndex checks that each photo keeps a cell of the same size.
        var plain = CollageComposer.ComposeAvoidingRepeats(aspects, 2, []);
        var mirrored = CollageComposer.ComposeAvoidingRepeats(aspects, 2, [plain.SelectedSignature]);
        Assert.Equal(plain.Placements.OrderBy(p => p.PhotoIndex).Select(p => (p.W, p.H)), mirrored.Placements.OrderBy(p => p.PhotoIndex).Select(p => (p.W, p.H)));
    }

    [Fact]
    public void ArrangeChronologically_SortsThePhotosIntoTheCollagesBySession()
    {
        // Eight photos in two collages. The loop below overwrites TestAlbum's dates.
        var editor = TestAlbum.Editor(8, 2);
        // Odd photos were taken a week after even ones, so each collage mixes the two sessions.
        foreach (var (photo, i) in editor.Project.Photos.Select((p, i) => (p, i)))
            photo.DateTaken = new DateTime(2024, 5, 1).AddHours(i).AddDays(i % 2 * 7);

        // With a week between even and odd photos, the evens fill the first collage and the odds
        // the second.
        Assert.Equal(EditOutcome.Done, editor.ArrangeChronologically().Outcome);
        Assert.Equal(["p00", "p02", "p04", "p06"], TestAlbum.PhotosOn(editor.Project.Spreads[0]).Order());
        Assert.Equal(["p01", "p03", "p05", "p07"], TestAlbum.PhotosOn(editor.Project.Spreads[1]).Order());
    }

    [Fact]
    public void ArrangeChronologically_NeedsDatesAndABreakInTime()
    {
        // Every photo is an hour after the one before, so the dates have no break to split at.
        var editor = TestAlbum.Editor(8, 2);
        foreach (var (photo, i) in editor.Project.Photos.Select((p, i) => (p, i)))
            photo.DateTaken = new DateTime(2024, 5, 1).AddHours(i);
        Assert.Equal(EditOutcome.NoPauses, editor.ArrangeChronologically().Outcome);

        // Only p00 to p02 keep a date. The refusal reports 8 photos against 3 dated ones and
        // records no step.
        foreach (var photo in editor.Project.Photos.Skip(3)) photo.DateTaken = null;
        var refused = editor.ArrangeChronologically();
        Assert.Equal((EditOutcome.NotEnoughDates, 8, 3), (refused.Outcome, refused.Requested, refused.Limit));
        Assert.False(editor.History.CanUndo);
    }

    [Fact]
    public void BuildAutoAlbum_SplitsThePhotosOverTheCollagesAndPaintsTheBackground()
    {
        var editor = TestAlbum.Editor(10, 3);
        // The palette hook is replaced so the gradient colours are known: (10, 20, 30) is #0A141E
        // and (200, 100, 0) is #C86400.
        editor.CollagePalette = _ => [new Rgb(10, 20, 30), new Rgb(200, 100, 0)];

        var result = editor.BuildAutoAlbum(new AutoBuildPlan(2, false, false, AutoDensity.Busy,
            Background: AutoBackground.DominantGradient), ["p01", "p02", "p03", "p04", "p05", "gone"]);

        Assert.Equal(EditOutcome.Done, result.Outcome);
        // The build replaces the existing collages and numbers the new ones from spread_001.
        Assert.Equal(["spread_001", "spread_002"], editor.Project.Spreads.Select(s => s.Id));
        // Only the five listed photos that exist are placed. gone is skipped, and the other photos
        // stay off the album.
        Assert.Equal(["p01", "p02", "p03", "p04", "p05"], editor.Project.Spreads.SelectMany(TestAlbum.PhotosOn).Order());
        var fill = editor.Project.Spreads[0].Background.Whole;
        Assert.Equal(("gradient", "#0A141E", "#C86400"), (fill.Kind, fill.Color1, fill.Color2));
        // A list with only unknown ids places nothing.
        Assert.Equal(EditOutcome.NothingPlaced, editor.BuildAutoAlbum(new AutoBuildPlan(1, true, true, AutoDensity.Airy), ["gone"]).Outcome);
    }

    [Fact]
    public void ApplyTimelineGroups_SplitsAndMergesCollages()
    {
        var editor = TestAlbum.Editor(6, 2);
        // Reading the album back as groups and applying them unchanged does nothing.
        var groups = editor.TimelineFromAlbum();

        Assert.Equal(EditOutcome.NoChange, editor.ApplyTimelineGroups(groups, 0).Outcome);
        // Splitting the first group turns two collages into three, each holding its group's
        // photos.
        var split = TimelineGroups.Split(groups, 0, 0);
        Assert.Equal(EditOutcome.Done, editor.ApplyTimelineGroups(split, 1).Outcome);
        Assert.Equal(3, editor.Project.Spreads.Count);
        Assert.Equal(split.Select(g => g.Photos.Order()), editor.Project.Spreads.Select(s => TestAlbum.PhotosOn(s).Order()));

        // Merging the first group of the three takes the album back to two collages.
        var merged = TimelineGroups.Merge(editor.TimelineFromAlbum(), 0);
        Assert.Equal(EditOutcome.Done, editor.ApplyTimelineGroups(merged, 0).Outcome);
        Assert.Equal(2, editor.Project.Spreads.Count);

        // Two fresh collages in one reading each get an id of their own.
        var last = editor.TimelineFromAlbum()[1].Photos;
        // The second group's photos are divided into two id-less groups: the first takes one photo
        // and the second takes the rest.
        editor.ApplyTimelineGroups([editor.TimelineFromAlbum()[0], new(null, last.Take(1).ToList()), new(null, last.Skip(1).ToList())], 0);
        Assert.Equal(3, editor.Project.Spreads.DistinctBy(s => s.Id).Count());
    }

    [Fact]
    public void UndoRedo_RestoreWholeAlbumsAndKeepWhatEditedFilesMeasure()
    {
        var editor = TestAlbum.Editor(4, 2);
        // replaced counts ProjectReplaced events, which fire as undo and redo swap in whole
        // albums.
        int replaced = 0;
        editor.ProjectReplaced += () => replaced++;

        editor.DeleteCollage(0);
        Assert.Single(editor.Project.Spreads);
        // The photographer retouched p00 since: a new size, stamp and shape.
        var live = editor.Project.Photos[0];
        (live.FileSizeBytes, live.WidthPx, live.HeightPx, live.Orientation) = (42, 1000, 1500, "portrait");
        // The rating is a project edit, not a reading of the file.
        live.Rating = 5;

        Assert.True(editor.Undo());
        Assert.Equal(2, editor.Project.Spreads.Count);
        var restored = editor.Project.Photos[0];
        // The restored photo keeps the live size, pixel width and orientation, but its rating
        // returns to the snapshot's 0.
        Assert.Equal((42L, 1000, "portrait", 0), (restored.FileSizeBytes, restored.WidthPx, restored.Orientation, restored.Rating));
        Assert.True(editor.Redo());
        Assert.Single(editor.Project.Spreads);
        // Nothing is left to redo. The failed call fires no event, so the count stays at 2.
        Assert.False(editor.Redo());
        Assert.Equal(2, replaced);
    }
}
