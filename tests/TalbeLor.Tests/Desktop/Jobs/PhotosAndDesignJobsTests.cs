/*
 * Drives photo import, gallery filtering, picking, collage navigation, timeline edits, layout
 * tools and album creation through a headless MainWindow, by raising clicks, keys, pointer moves
 * and drag-and-drop on real controls. The system pickers are preloaded with Pickers.Use and
 * Pickers.Answer, so each Answer comes before the click that opens a picker. The async Until and
 * Dialog helpers poll by forcing render ticks and awaiting short delays, which lets debounce
 * timers and awaited work move on. The album session and the _reloading field are read or set
 * through reflection on private MainWindow members. Leave closes each window and discards unsaved
 * changes when asked.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;
using Xunit;
using static TalbeLor.Tests.Desktop.MainWindowTests;

namespace TalbeLor.Tests.Desktop.Jobs;

/// <summary>
/// The photo and gallery jobs, collage browsing and the quick design tools, each
/// reached from the main window the way a user reaches it: its buttons, menus, keys, mouse and
/// drops, with the system pickers answered by <see cref="Pickers"/>.
/// </summary>
[Collection("LicenceState")]
public class PhotosAndDesignJobsTests
{
    /// <summary>
    /// Photos arrive by the button, a folder import and drops; duplicates and non-photos add
    /// nothing. The gallery then filters by stars, colour and name, and keeps its thumbnail size
    /// and tile shape.
    /// </summary>
    [Fact]
    public void PhotosComeInByButtonFolderOrDrop_AndTheGalleryFiltersAndShowsThem()
    {
        var folder = DesktopData.Folder();
        var album = Album(folder, 2);
        var more = Path.Combine(folder, "more");
        // The album starts with six photos. Adding x0 gives 7, importing the folder adds only x1
        // and x2 for 9, and the late folder adds y0 for 10.
        for (int i = 0; i < 3; i++) DesktopData.Photo(Path.Combine(more, $"x{i}.jpg"), 80, 60);
        DesktopData.Photo(Path.Combine(folder, "late", "y0.png"), 60, 80);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "no photo");
        HeadlessUi.Run(async () =>
        {
            Pickers.Use();
            var window = Open(new MainWindow { OpenOnStart = album });
            var gallery = window.FindControl<PhotoGallery>("Gallery")!;
            // Builds the expected toast with the singular or plural photo count, so Added(1) and
            // Added(2) word it the way the app does.
            string Added(int n) => string.Format(Strings.AddedToTheGallery, Language.Count(n, Strings.PhotoCountOne, Strings.PhotoCountOther));

            // The picker answer has to be queued before the click that opens the picker.
            Pickers.Answer(Path.Combine(more, "x0.jpg"));
            Click(Find(window, Strings.AddPhotos));
            await Until(() => gallery.Visible.Count == 7);
            Assert.Equal(Added(1), Text(window, "ToastText"));
            Pickers.Answer(more);
            Click(Find(window, Strings.ImportFolder2));
            await Until(() => gallery.Visible.Count == 9);
            Assert.Equal(Added(2), Text(window, "ToastText"));
            Drop(window, gallery, Path.Combine(folder, "late"));
            await Until(() => gallery.Visible.Count == 10);
            // The same folder again adds nothing; a file that is no photo neither.
            Drop(window, gallery, more);
            await Until(() => Text(window, "ToastText") == Strings.ThosePhotosAreAlreadyInTheAlbum);
            Drop(window, gallery, Path.Combine(folder, "notes.txt"));
            await Until(() => Text(window, "ToastText") == Strings.NoPhotosFoundThereJPGOrPNG);
            Assert.Equal(string.Format(Strings.GalleryStats, 10, 6, 4), Text(window, "GalleryStats"));

            // Stars: three shows the photos rated three and up; three again shows all.
            (gallery.Visible[0].Rating, gallery.Visible[1].ColorLabel) = (4, "Blue");
            var stars = window.FindControl<StackPanel>("StarFilterPanel")!.Children.OfType<Button>().ToList();
            // The third star button filters to photos rated three or more, which leaves the one
            // rated 4 out of 10.
            Click(stars[2]);
            Assert.Single(gallery.Visible);
            Assert.Equal(string.Format(Strings.OfShown, 1, 10), Text(window, "FilterCountText"));
            Click(stars[2]);
            Assert.Equal(10, gallery.Visible.Count);
            // The colour swatch is a Border tagged with its colour name and is clicked with the
            // mouse rather than by a raised event.
            Mouse(window, window.FindControl<StackPanel>("ColorFilterPanel")!.Children.OfType<Border>().Single(d => (string?)d.Tag == "Blue"));
            Assert.Equal("Blue", Assert.Single(gallery.Visible).ColorLabel);
            Click(window.FindControl<Button>("ClearFiltersButton")!);
            // With every filter off, the clear button disables itself.
            Assert.False(window.FindControl<Button>("ClearFiltersButton")!.IsEnabled);
            // The name search waits for the typing to pause; Esc clears it at once.
            var search = window.FindControl<TextBox>("GallerySearchBox")!;
            search.Text = "X1";
            // Right after typing, nothing has been filtered yet; only after the pause does "X1"
            // leave one photo, so the match ignores case.
            Assert.Equal(10, gallery.Visible.Count);
            await Until(() => gallery.Visible.Count == 1);
            search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            Assert.Equal(10, gallery.Visible.Count);
            Assert.Equal("", search.Text);

            // The thumbnail size is kept once the slider settles; so is the tile shape.
            window.FindControl<Slider>("ThumbnailSizeSlider")!.Value = 90;
            Assert.Equal(90, gallery.ThumbnailSize);
            await Until(() => { SettingsStore.Load(); return SettingsStore.Current.GalleryThumbnailSize == 90; });
            // Unlike the slider, the tile shape is saved as soon as the button is clicked, so one
            // reload is enough.
            Click(window.FindControl<Button>("ViewActualButton")!);
            Assert.True(gallery.ActualShape);
            SettingsStore.Load();
            Assert.True(SettingsStore.Current.GalleryActualShape);
            Click(window.FindControl<Button>("ViewUniformButton")!);
            Assert.False(gallery.ActualShape);
            await Leave(window);
        });
    }

    /// <summary>
    /// Photos moved away are found again in their new folder, while a same-named file elsewhere is
    /// refused; reloading from disk and reactivating the window read changed files again.
    /// </summary>
    [Fact]
    public void MissingPhotosAreFoundInTheirNewFolder_AndChangedFilesAreReadAgain()
    {
        var folder = DesktopData.Folder();
        var album = Album(folder, 2);
        var moved = Path.Combine(folder, "moved");
        // Moving the shoot folder leaves all six photos of the album missing.
        Directory.Move(Path.Combine(folder, "shoot"), moved);
        // The same name with other bytes is another photo.
        DesktopData.Photo(Path.Combine(folder, "other", "p00.jpg"), 300, 200);
        HeadlessUi.Run(async () =>
        {
            Pickers.Use();
            var window = Open(new MainWindow { OpenOnStart = album });
            var find = window.FindControl<Button>("FindPhotosButton")!;
            Assert.True(find.IsVisible);
            Assert.Equal(string.Format(Strings.FindPhotosMissing, 6), Text(window, "FindPhotosText"));
            // This folder only has a p00.jpg with other content, so nothing is found and the six
            // stay missing.
            Pickers.Answer(Path.Combine(folder, "other"));
            Click(find);
            await Until(() => Text(window, "ToastText") == Strings.NoMissingPhotosWereFoundInThatFolder);
            Assert.Equal(6, Session(window).MissingPhotoCount);
            Pickers.Answer(moved);
            Click(find);
            await Until(() => Text(window, "ToastText") == string.Format(Strings.FoundPhotos, 6));
            Assert.False(find.IsVisible);
            Assert.All(Session(window).Project.Photos, p => Assert.StartsWith(moved, p.Path));

            // Reload from disk asks first; the photo retouched meanwhile is read again.
            var photo = Session(window).Project.Photos[0];
            // The first photo is rewritten at 200×100, so its stored width shows whether it was
            // read again.
            DesktopData.Photo(photo.Path, 200, 100, SKColors.Red);
            MenuClick(window, Strings.Edit, Strings.ReloadPhotosFromDisk);
            Answer(await Dialog<InfoDialog>(window), "CancelButton");
            await Until(() => window.OwnedWindows.Count == 0);
            // After Cancel the width is still the 90 read when the album opened.
            Assert.Equal(90, photo.WidthPx);
            MenuClick(window, Strings.Edit, Strings.ReloadPhotosFromDisk);
            Answer(await Dialog<InfoDialog>(window), "OkButton");
            await Until(() => photo.WidthPx == 200);
            // And when the window comes back to the front.
            DesktopData.Photo(photo.Path, 300, 100, SKColors.Red);
            // Activating another window and then the main one makes the main window re-read its
            // photos on activation.
            var other = new Window();
            other.Show();
            other.Activate();
            window.Activate();
            await Until(() => photo.WidthPx == 300);
            other.Close();
            await Leave(window);
        });
    }

    /// <summary>
    /// P marks the selected photos and is saved with the album; more than ten marks need a yes
    /// before they are cleared. Also checks preview paging and the gallery in its own window.
    /// </summary>
    [Fact]
    public void PMarksTheSelection_ThePreviewPages_AndTheGalleryMovesToItsOwnWindow()
    {
        var album = Album(DesktopData.Folder(), 4);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            var gallery = window.FindControl<PhotoGallery>("Gallery")!;
            // A four-collage album holds twelve photos; the cells are awaited because the gallery
            // fills asynchronously.
            await Until(() => Cells(gallery).Length == 12);
            int Picked() => Session(window).Project.Photos.Count(p => p.Picked);

            Mouse(window, Cells(gallery)[1]);
            window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");
            Assert.Equal(1, Picked());
            Assert.Equal(string.Format(Strings.Marked, Language.Count(1, Strings.T1Photo, Strings.Photos)), Text(window, "ToastText"));
            // The pick is kept in the album file.
            window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
            Assert.True(AlbumSession.Open(album).Project.Photos[1].Picked);
            // A second P on the same selection removes its mark.
            window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");
            Assert.Equal(0, Picked());

            // More than ten marks are cleared only after a yes.
            Mouse(window, Cells(gallery)[0]);
            // A click on cell 0 and a Shift-click on cell 10 select eleven photos, one over the
            // ten that needs confirmation.
            Mouse(window, Cells(gallery)[10], modifiers: RawInputModifiers.Shift);
            window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");
            Assert.Equal(11, Picked());
            Click(window.FindControl<Button>("ClearPicksButton")!);
            Answer(await Dialog<InfoDialog>(window), "CancelButton");
            await Until(() => window.OwnedWindows.Count == 0);
            Assert.Equal(11, Picked());
            Click(window.FindControl<Button>("ClearPicksButton")!);
            Answer(await Dialog<InfoDialog>(window), "OkButton");
            await Until(() => Picked() == 0);

            // A double click opens the preview, which pages on through the gallery.
            Mouse(window, Cells(gallery)[2], times: 2);
            var preview = await Dialog<PhotoPreviewWindow>(window);
            Assert.StartsWith("p02.jpg", preview.Title);
            Click(preview.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "›"));
            Assert.StartsWith("p03.jpg", preview.Title);
            preview.Close();

            // The gallery, header and all, moves into a window of its own and back when it closes.
            var host = window.FindControl<ContentControl>("GalleryHost")!;
            MenuClick(window, Strings.View, Strings.PhotoGalleryInItsOwnWindow);
            var own = await Dialog<Window>(window);
            Assert.Equal(Strings.PhotoGallery, own.Title);
            Assert.Null(host.Content);
            Assert.Contains(gallery, own.GetVisualDescendants());
            own.Close();
            Assert.Contains(gallery, host.GetVisualDescendants());
            await Leave(window);
        });
    }

    /// <summary>
    /// The View menu's file-name settings drive SpreadView.FileNameOpacity, where labels show, and
    /// the opacity stored for proofs.
    /// </summary>
    [Fact]
    public void OriginalFileNames_ShowWhereAndHowStronglyTheViewMenuSays()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            var spread = window.FindControl<SpreadView>("Spread")!;
            var names = new[] { Strings.View, Strings.OriginalFileNamesOnPhotos };
            // Labels start at full opacity; ShowLabels toggles them to 0 and back to 1.
            Assert.Equal(1, spread.FileNameOpacity);
            MenuClick(window, [.. names, Strings.ShowLabels]);
            Assert.Equal(0, spread.FileNameOpacity);
            MenuClick(window, [.. names, Strings.ShowLabels]);
            // Transparency 50 gives an opacity of 0.5.
            MenuClick(window, [.. names, string.Format(Strings.Transparency, 50)]);
            Assert.Equal(0.5, spread.FileNameOpacity);
            // The proof setting takes the current opacity of 0.5 into the settings store.
            MenuClick(window, [.. names, Strings.InProofsSentToClients]);
            Assert.Equal(0.5, SettingsStore.Current.ProofFileNameOpacity);
            // Off in the collages view, still on in the editor.
            MenuClick(window, [.. names, Strings.InTheCollagesView]);
            Assert.Equal(0, spread.FileNameOpacity);
            MenuClick(window, Strings.Edit, Strings.EditThisCollage);
            Assert.Equal(0.5, spread.FileNameOpacity);
            await Leave(window);
            File.Delete(SettingsStore.FilePath); // the defaults again for the tests after
            SettingsStore.Load();
        });
    }

    /// <summary>
    /// Collages are reached by buttons, keys, strip tiles, a click on the peeking neighbour and the
    /// grid, and the view choice and column count are kept in settings.
    /// </summary>
    [Fact]
    public void CollagesAreReachedByButtonsKeysStripAndNeighbours_InEachViewAndTheTimeline()
    {
        var album = Album(DesktopData.Folder(), 4);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            string At(int n) => string.Format(Strings.CollageOf, n, 4);
            Click(window.FindControl<Button>("NextButton")!);
            Assert.Equal(At(2), Text(window, "CollageText"));
            Click(window.FindControl<Button>("PreviousButton")!);
            // On the first collage Previous is disabled.
            Assert.False(window.FindControl<Button>("PreviousButton")!.IsEnabled);
            // Starting at 1, the keys go 2, 3, 4, 3, 2, 1 in turn; each step is checked against
            // the counter text.
            foreach (var (key, at) in new[] { (Key.PageDown, 2), (Key.Right, 3), (Key.End, 4), (Key.Left, 3), (Key.PageUp, 2), (Key.Home, 1) })
            {
                window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
                Assert.Equal(At(at), Text(window, "CollageText"));
            }
            var strip = window.FindControl<CollageStrip>("Strip")!;
            // Strip tiles carry their zero-based index as an int Tag, so Tag 2 is collage 3.
            await Until(() => strip.GetVisualDescendants().OfType<Border>().Count(t => t.Tag is int) == 4);
            Mouse(window, strip.GetVisualDescendants().OfType<Border>().First(t => t.Tag is 2));
            Assert.Equal(At(3), Text(window, "CollageText"));
            // The next collage peeks in on the right of the open one; a click goes there.
            var spread = window.FindControl<SpreadView>("Spread")!;
            var display = spread.Display();
            // A point 30 units right of the displayed collage, on its centre line, falls on the
            // neighbour peeking in.
            var right = spread.TranslatePoint(new Point(display.Right + 30, display.Center.Y), window)!.Value;
            window.MouseDown(right, MouseButton.Left);
            window.MouseUp(right, MouseButton.Left);
            Assert.Equal(At(4), Text(window, "CollageText"));

            // Every collage as a grid, its columns kept; a double click opens one in the last single view.
            var grid = window.FindControl<CollageGrid>("AllGrid")!;
            Click(window.FindControl<Button>("ViewAllButton")!);
            Assert.True(grid.IsVisible);
            // Two columns are applied at once and stored together with the All view.
            window.FindControl<Slider>("AllColumnsSlider")!.Value = 2;
            Assert.Equal(2, grid.Columns);
            Assert.Equal(("All", 2), (SettingsStore.Current.CollageView, SettingsStore.Current.AllColumns));
            Pump();
            var tiles = grid.GetVisualDescendants().OfType<Border>().Where(t => t.Tag is int).ToList();
            Mouse(window, tiles[1]);
            Assert.Equal(At(2), Text(window, "CollageText"));
            // A double click on the first tile returns to the single view with neighbours peeking,
            // the last single view used.
            Mouse(window, tiles[0], times: 2);
            Assert.True(spread.IsVisible && spread.PeekNeighbours);
            Assert.Equal(At(1), Text(window, "CollageText"));
            Click(window.FindControl<Button>("ViewOneButton")!);
            // The One view turns the peeking off and is stored as "One".
            Assert.False(spread.PeekNeighbours);
            Assert.Equal("One", SettingsStore.Current.CollageView);
            Click(window.FindControl<Button>("ViewStripButton")!);

            // The timeline and the collage strip take turns in the same place.
            Click(window.FindControl<Button>("StripTimelineButton")!);
            Assert.True(window.FindControl<TimelineStrip>("Timeline")!.IsVisible);
            Assert.False(strip.IsVisible);
            Click(window.FindControl<Button>("StripCollagesButton")!);
            Assert.True(strip.IsVisible);
            await Leave(window);
        });
    }

    /// <summary>
    /// On the timeline a cut splits a collage, a double click on the handle merges two, and
    /// dragging the handle moves photos across; a merge that would go past 25 photos asks first.
    /// </summary>
    [Fact]
    public void TheTimelineSplitsMergesAndShiftsCollages_AndAsksBeforeCrowdingOne()
    {
        // Nine collages hold 27 photos; the album is rebuilt and saved before the window opens,
        // which leaves two collages.
        var album = Album(DesktopData.Folder(), 9);
        var twoOfThem = AlbumSession.Open(album);
        twoOfThem.Editor.BuildAutoAlbum(new AutoBuildPlan(2, true, true, AutoDensity.Medium));
        twoOfThem.Save();
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            var timeline = window.FindControl<TimelineStrip>("Timeline")!;
            Click(window.FindControl<Button>("StripTimelineButton")!);
            // Counts the timeline photos of each collage from the live session after every change.
            List<int> Sizes() => Session(window).Project.Spreads.Select(s => Session(window).Editor.TimelinePhotos(s).Count).ToList();
            Border Handle() => Tipped(timeline, Strings.DragToMovePhotosBetweenTheseTwoCollages).First();
            var sizes = Sizes();
            Assert.Equal(27, sizes.Sum());

            Pump();
            // The first cut mark splits after the first photo: sizes [a, b] become [1, a − 1, b],
            // and collage 2 of 3 is open.
            Mouse(window, Tipped(timeline, Strings.CutTheCollageHereThePhotosAfterThisPoint).First());
            Assert.Equal([1, sizes[0] - 1, sizes[1]], Sizes());
            Assert.Equal(string.Format(Strings.CollageOf, 2, 3), Text(window, "CollageText"));
            Pump();
            // A double click on the first handle merges the first two collages back into the
            // starting sizes.
            Mouse(window, Handle(), times: 2);
            Assert.Equal(sizes, Sizes());

            // Dragging the cut past two photos of the next collage moves them over.
            Pump();
            // Photo tiles on the timeline carry a string Tag, which tells them apart from handles
            // and marks.
            var tiles = timeline.GetVisualDescendants().OfType<Border>().Where(b => b.Tag is string).ToList();
            var from = Handle().TranslatePoint(new Point(7, 29), window)!.Value;
            // The drag ends near the right edge of the second photo of the next collage, so two
            // photos move across; sizes [13, 14] would become [15, 12].
            var to = tiles[sizes[0] + 1].TranslatePoint(new Point(tiles[sizes[0] + 1].Bounds.Width - 2, 20), window)!.Value;
            window.MouseDown(from, MouseButton.Left);
            window.MouseMove(to, RawInputModifiers.LeftMouseButton);
            window.MouseUp(to, MouseButton.Left);
            Assert.Equal([sizes[0] + 2, sizes[1] - 2], Sizes());

            // All 27 on one collage is past 25: it asks, and only a yes crowds them.
            Pump();
            // Merging all 27 into one collage goes past 25, so a confirmation comes up and Cancel
            // keeps two collages.
            Mouse(window, Handle(), times: 2);
            Answer(await Dialog<InfoDialog>(window), "CancelButton");
            await Until(() => window.OwnedWindows.Count == 0);
            Assert.Equal(2, Sizes().Count);
            await Task.Delay(600); // past the double-click time, or the next two clicks count as the third and fourth
            // Only Add them anyway crowds all 27 into one collage.
            Mouse(window, Handle(), times: 2);
            var ask = await Dialog<InfoDialog>(window);
            Assert.Equal(Strings.AddThemAnyway, ask.FindControl<Button>("OkButton")!.Content);
            Answer(ask, "OkButton");
            await Until(() => Sizes().Count == 1);
            Assert.Equal([27], Sizes());
            await Leave(window);
        });
    }

    /// <summary>
    /// Changes the collage's layout by picking, shuffling forward and back and asking the engine,
    /// then mirrors and flips it, checking each change on the spread model.
    /// </summary>
    [Fact]
    public void TheCollageTakesAnotherLayout_PickedShuffledByTheEngineMirroredOrFlipped()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            var spread = Session(window).Project.Spreads[0];
            Assert.True(window.FindControl<Control>("CollagePill")!.IsVisible);

            Click(window.FindControl<Button>("PillLayouts")!);
            var picker = await Dialog<LayoutPickerWindow>(window);
            // Choices are taken only once the previews are drawn; they are the bordered elements
            // with a cursor and a Grid child.
            await picker.PreviewsDrawn;
            var choices = picker.GetVisualDescendants().OfType<Border>().Where(b => b.Cursor is not null && b.Child is Grid).ToList();
            Assert.True(choices.Count > 1);
            // Choosing the second layout closes the picker and can be undone.
            Mouse(picker, choices[1]);
            await Until(() => !picker.IsVisible);
            var chosen = spread.LayoutId;
            Assert.False(string.IsNullOrEmpty(chosen));
            Assert.True(window.FindControl<Button>("UndoButton")!.IsEnabled);
            // Closed without a choice, the picker leaves the collage as it was.
            MenuClick(window, Strings.Template, Strings.LayoutsForThisCollage2);
            picker = await Dialog<LayoutPickerWindow>(window);
            picker.Close();
            await Until(() => window.OwnedWindows.Count == 0);
            Assert.Equal(chosen, spread.LayoutId);

            // Shuffle steps through the saved layouts for three photos: the button and ↓ forward, ↑ back.
            Click(Find(window, Strings.Shuffle));
            var first = spread.LayoutId;
            Assert.Contains(Language.Count(3, Strings.PhotoCountOne, Strings.PhotoCountOther), Text(window, "ToastText"));
            // Down moves on to another layout and Up comes back to the first one.
            window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
            Assert.NotEqual(first, spread.LayoutId);
            window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
            Assert.Equal(first, spread.LayoutId);

            // The frame geometry is captured so the engine's layouts can be seen to change at
            // least one frame.
            var boxes = spread.Items.Select(b => (b.XMm, b.YMm, b.WidthMm, b.HeightMm)).ToList();
            Click(Find(window, Strings.AILayouts));
            Assert.NotEqual(boxes, spread.Items.Select(b => (b.XMm, b.YMm, b.WidthMm, b.HeightMm)).ToList());

            Click(window.FindControl<Button>("MirrorButton")!);
            Click(window.FindControl<Button>("FlipButton")!);
            Assert.True(spread.Mirrored && spread.FlippedVertically);
            // When mirrored, the button's tooltip switches to offering a way back.
            Assert.Equal(Strings.MirroredClickToFlipThisCollageBack, ToolTip.GetTip(window.FindControl<Button>("MirrorButton")!));
            Click(window.FindControl<Button>("MirrorButton")!);
            Assert.False(spread.Mirrored);
            await Leave(window);
        });
    }

    /// <summary>
    /// Redesigning the album can be undone. Chronological changes nothing while photos lack capture
    /// times, and sorts the collages by time once times are set.
    /// </summary>
    [Fact]
    public void TheAlbumIsRedesigned_OrArrangedByCaptureTime_OnceThePhotosCarryOne()
    {
        var album = Album(DesktopData.Folder(), 4);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            var session = Session(window);
            MenuClick(window, Strings.Edit, Strings.RedesignAlbum);
            Assert.Equal(Strings.AlbumRedesignedPressAgainForAnotherPassCtrlZ, Text(window, "ToastText"));
            Assert.True(session.Editor.History.CanUndo);

            // Without capture times there is nothing to go by.
            var order = session.Project.Spreads.SelectMany(s => session.Editor.TimelinePhotos(s)).ToList();
            // After the first OK a second dialog without Cancel reports that there is nothing to
            // go by; the order stays as it was.
            Click(Find(window, Strings.Chronological));
            Answer(await Dialog<InfoDialog>(window), "OkButton");
            await Until(() => window.OwnedWindows.OfType<InfoDialog>().Any(d => !d.FindControl<Button>("CancelButton")!.IsVisible));
            window.OwnedWindows[0].Close();
            await Until(() => window.OwnedWindows.Count == 0);
            Assert.Equal(order, session.Project.Spreads.SelectMany(s => session.Editor.TimelinePhotos(s)));

            // The files carry no capture time, so the window's re-reading of them on every activation
            // would take the times set here away again: it is held as if a reading were under way.
            var reloading = typeof(MainWindow).GetField("_reloading", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // The flag is awaited until it is free, then set, so no re-read on activation
            // overwrites the times set below.
            await Until(() => !(bool)reloading.GetValue(window)!);
            reloading.SetValue(window, true);
            // Taken in the reverse of the album's order, in two sittings a day apart.
            for (int i = 0; i < order.Count; i++)
                session.Photo(order[i])!.DateTaken = new DateTime(2024, 6, i < 6 ? 2 : 1, 10, 0, 0).AddMinutes(-i);
            DateTime[] Dates(Spread s) => session.Editor.TimelinePhotos(s).Select(id => session.Photo(id)!.DateTaken!.Value).ToArray();
            var filled = () => session.Project.Spreads.Where(s => s.Items.Count > 0).ToList();
            // Collages are in time order when every filled collage ends no later than the next one
            // starts.
            bool InTimeOrder() => filled().Zip(filled().Skip(1)).All(p => Dates(p.First).Max() <= Dates(p.Second).Min());
            Assert.False(InTimeOrder());
            Click(Find(window, Strings.Chronological));
            Answer(await Dialog<InfoDialog>(window), "OkButton");
            await Until(InTimeOrder);
            // Each collage then holds photos from one day only, and collage 1 is open.
            Assert.All(filled(), s => Assert.Single(Dates(s).Select(d => d.Day).Distinct()));
            Assert.Equal(string.Format(Strings.CollageOf, 1, session.Project.Spreads.Count), Text(window, "CollageText"));
            await Leave(window);
        });
    }

    /// <summary>
    /// Create from picks refuses while nothing is marked; with two photos marked, the plan window
    /// describes them and replaces the four collages with one.
    /// </summary>
    [Fact]
    public void TheMarkedPhotos_BecomeTheAlbum_AfterThePlanIsAgreed()
    {
        var album = Album(DesktopData.Folder(), 4);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            var gallery = window.FindControl<PhotoGallery>("Gallery")!;
            var create = window.FindControl<Button>("CreateFromPicksButton")!;
            Click(create);
            var none = await Dialog<InfoDialog>(window);
            Assert.Equal(Strings.NoPhotosAreMarkedYet, none.FindControl<TextBlock>("TitleText")!.Text);
            none.Close();
            // The wait includes the twelve cells, since selection clicks need laid-out cells.
            await Until(() => window.OwnedWindows.Count == 0 && Cells(gallery).Length == 12);

            // A click on cell 3 and a Shift-click on cell 4 select p03 and p04, and P marks them.
            Mouse(window, Cells(gallery)[3]);
            Mouse(window, Cells(gallery)[4], modifiers: RawInputModifiers.Shift);
            window.KeyPress(Key.P, RawInputModifiers.None, PhysicalKey.P, "p");
            Click(create);
            var plan = await Dialog<AutoAlbumWindow>(window);
            Assert.Equal(string.Format(Strings.PhotosReady, Language.Count(2, Strings.PhotoCountOne, Strings.PhotoCountOther))
                + Strings.TheOnesSelectedInTheGallery, plan.FindControl<TextBlock>("PhotoCountText")!.Text);
            Assert.Equal(string.Format(Strings.CollagesAreReplaced, Language.Count(4, Strings.CollageCountOne, Strings.CollageCountOther)),
                plan.FindControl<TextBlock>("ReplaceNote")!.Text);
            Click(Find(plan, Strings.CreateAlbum));
            await Until(() => Session(window).Project.Spreads.Count == 1);
            var session = Session(window);
            // The single new collage holds exactly the two marked photos in gallery order.
            Assert.Equal(["p03", "p04"], session.Editor.TimelinePhotos(session.Project.Spreads[0]).Select(id => Path.GetFileNameWithoutExtension(session.Photo(id)!.FileName)));
            Assert.Equal(string.Format(Strings.AlbumBuiltCollagesFromPhotos, 1, 2), Text(window, "ToastText"));
            await Leave(window);
        });
    }

    /// <summary>
    /// An automatic album from a folder, with empty and oversized folders, and an album from a
    /// client's list given by numbers and names, kept in the list's order.
    /// </summary>
    [Fact]
    public void AnAlbumIsMadeFromAFolder_OrFromTheClientsSelectionInTheirOrder()
    {
        var folder = DesktopData.Folder();
        var wedding = Path.Combine(folder, "wedding");
        for (int i = 0; i < 8; i++) DesktopData.Photo(Path.Combine(wedding, $"IMG_{i:0000}.jpg"), 90, 60);
        var huge = Path.Combine(folder, "huge");
        // 301 tiny photos are one more than the 300 a folder is cut to.
        for (int i = 0; i < 301; i++) DesktopData.Photo(Path.Combine(huge, $"h{i:000}.jpg"), 4, 4);
        Directory.CreateDirectory(Path.Combine(folder, "empty"));
        var albums = Path.Combine(folder, "albums");
        HeadlessUi.Run(async () =>
        {
            Pickers.Use();
            var window = Open(new MainWindow());
            // Every new-album dialog is pointed at the same albums folder, so the file path below
            // is known.
            async Task<NewAlbumWindow> Named()
            {
                var named = await Dialog<NewAlbumWindow>(window);
                named.FindControl<TextBox>("FolderBox")!.Text = albums;
                return named;
            }

            Pickers.Answer(Path.Combine(folder, "empty"));
            Click(Find(window, Strings.AutomaticAlbum2));
            Assert.Equal(Strings.NoPhotosFound, (await Dialog<InfoDialog>(window)).FindControl<TextBlock>("TitleText")!.Text);
            window.OwnedWindows[0].Close();
            // A very large folder is cut to its first 300 photos.
            Pickers.Answer(huge);
            Click(Find(window, Strings.AutomaticAlbum2));
            // A warning about the size is answered with OK; the naming dialog then reports 300
            // photos.
            Answer(await Dialog<InfoDialog>(window), "OkButton");
            Assert.Contains("300", (await Named()).FindControl<TextBlock>("SubText")!.Text);
            window.OwnedWindows[0].Close();
            await Until(() => window.OwnedWindows.Count == 0);

            Pickers.Answer(wedding);
            Click(Find(window, Strings.AutomaticAlbum2));
            var named = await Named();
            // The name defaults to the folder's name, which also names the album file.
            Assert.Equal("wedding", named.FindControl<TextBox>("NameBox")!.Text);
            Click(named.FindControl<Button>("CreateButton")!);
            Click(Find(await Dialog<AutoAlbumWindow>(window), Strings.CreateAlbum));
            await Until(() => Photos(window) == 8 && Session(window).Project.Spreads.Any(s => s.Items.Count > 0));
            Assert.Equal(8, Session(window).Project.Photos.Count);
            Assert.Equal(Path.Combine(albums, "wedding.acalbum"), Session(window).FilePath);

            // The client's list, in the client's order; what is not in the folder is named first.
            await Leave(window);
            window = Open(new MainWindow());
            Click(Find(window, Strings.NewFromClientSelection));
            var chosen = await Dialog<SelectionImportWindow>(window);
            Pickers.Answer(wedding);
            Click(Find(chosen, Strings.Browse));
            await Until(() => chosen.GetVisualDescendants().OfType<TextBox>().First().Text == wedding);
            // The list mixes commas, spaces, numbers and a file name; 99 matches no photo and is
            // reported before the album is named.
            chosen.GetVisualDescendants().OfType<TextBox>().ElementAt(1).Text = "5, 2 IMG_0007 99";
            chosen.GetVisualDescendants().OfType<RadioButton>().Last().IsChecked = true;
            Click(Find(chosen, Strings.Next));
            var missing = await Dialog<InfoDialog>(window);
            Assert.Contains("99", missing.FindControl<TextBlock>("MessageText")!.Text);
            Answer(missing, "OkButton");
            named = await Named();
            Assert.Equal(string.Format(Strings.FromTheClientSSelectionSubtitle, Language.Count(3, Strings.PhotoCountOne, Strings.PhotoCountOther))
                + Strings.ThenChooseHowItIsBuiltDash, named.FindControl<TextBlock>("SubText")!.Text);
            Click(named.FindControl<Button>("CreateButton")!);
            Click(Find(await Dialog<AutoAlbumWindow>(window), Strings.CreateAlbum));
            await Until(() => Photos(window) == 3 && Session(window).Project.Spreads.Any(s => s.Items.Count > 0));
            // Photos 5 and 2 and IMG_0007 are kept in the order the client listed them.
            Assert.Equal(["IMG_0005.jpg", "IMG_0002.jpg", "IMG_0007.jpg"], Session(window).Project.Photos.Select(p => p.FileName));
            await Leave(window);
        });
    }

    /// <summary>Closes the main window without saving what changed.</summary>
    private static async Task Leave(MainWindow window)
    {
        // Closing asks about unsaved changes when there are any; MiddleButton is the answer that
        // closes without saving.
        window.Close();
        await Until(() => !window.IsVisible || window.OwnedWindows.OfType<InfoDialog>().Any());
        if (window.IsVisible) Answer(window.OwnedWindows.OfType<InfoDialog>().Single(), "MiddleButton");
        await Until(() => !window.IsVisible);
    }

    /// <summary>
    /// Clicks a dialog button by its control name: OkButton, CancelButton or MiddleButton.
    /// </summary>
    private static void Answer(InfoDialog dialog, string button) => Click(dialog.FindControl<Button>(button)!);

    /// <summary>
    /// Session is a private property, so it is read by reflection; a rename breaks every test that
    /// calls this.
    /// </summary>
    private static AlbumSession Session(MainWindow window) =>
        (AlbumSession)typeof(MainWindow).GetProperty("Session", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    /// <summary>
    /// Gives 0 while no album is open.
    /// </summary>
    private static int Photos(MainWindow window) => Session(window)?.Project.Photos.Count ?? 0;

    /// <summary>
    /// Gallery cells are the borders whose Tag is of a type named CellParts.
    /// </summary>
    private static Border[] Cells(PhotoGallery gallery) =>
        gallery.GetVisualDescendants().OfType<Border>().Where(b => b.Tag?.GetType().Name == "CellParts").ToArray();

    private static IEnumerable<Border> Tipped(Control within, string tip) =>
        within.GetVisualDescendants().OfType<Border>().Where(b => ToolTip.GetTip(b) as string == tip);

    /// <summary>The button showing this text, as its content or its label.</summary>
    private static Button Find(Window window, string text) => window.GetLogicalDescendants().OfType<Button>().First(b =>
        b.Content as string == text || b.Content is Panel p && p.Children.OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// Raises the click routed event directly without pumping, so the caller awaits any
    /// asynchronous result.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Clicks a row of the main menu, its submenus opened on the way as the user opens them.</summary>
    private static void MenuClick(MainWindow window, params string[] path)
    {
        // The walk starts at the main menu, and each item on the path is opened and pumped before
        // its children are searched.
        ItemsControl at = window.FindControl<Menu>("MainMenu")!;
        var opened = new List<MenuItem>();
        foreach (var header in path)
        {
            if (at is MenuItem item)
            {
                item.IsSubMenuOpen = true;
                opened.Add(item);
                Pump();
            }
            at = at.Items.OfType<MenuItem>().Single(i => (string?)i.Header == header);
        }
        // The final row must be enabled, since a raised click would reach its handler either way.
        Assert.True(at.IsEnabled);
        at.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Every submenu opened on the way is closed again, so the next walk starts from a closed
        // menu.
        opened.ForEach(item => item.IsSubMenuOpen = false);
        Pump();
    }

    /// <summary>Presses the mouse on the middle of a control (<paramref name="times"/> for a double click).</summary>
    private static void Mouse(Window window, Control target, int times = 1, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Pumping first makes the target's bounds current before its centre is translated into
        // window coordinates.
        Pump();
        Press(window, target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value,
            times: times, modifiers: modifiers);
    }

    /// <summary>Drags files from outside the program onto a control and lets go.</summary>
    private static void Drop(Window window, Control target, string path)
    {
        // The dropped item is built from the path by Pickers.Item, as a file from outside would
        // be.
        var files = new DataTransfer();
        files.Add(DataTransferItem.CreateFile(Pickers.Item(path)));
        var at = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        // Enter, over and drop are sent at the target's centre, the order in which a real drag
        // arrives.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(at, step, files, DragDropEffects.Copy);
    }

    /// <summary>The window of this kind the main window opened, once it shows.</summary>
    private static async Task<T> Dialog<T>(Window owner) where T : Window
    {
        // Waits until a window of type T is visible and returns the most recent visible one.
        await Until(() => owner.OwnedWindows.OfType<T>().Any(w => w.IsVisible));
        return owner.OwnedWindows.OfType<T>().Last(w => w.IsVisible);
    }

    /// <summary>Lets the UI thread run (awaits, timers, layout) until <paramref name="done"/> holds, at most 15 s.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Forcing a render tick and awaiting 20 ms each round lets layout, timers and awaited
        // continuations move on, for at most 15 s.
        for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 15000;)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(20);
        }
        // The final assert fails the test when the time ran out before the condition held.
        Assert.True(done());
    }
}
