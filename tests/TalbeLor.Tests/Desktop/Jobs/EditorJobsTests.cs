/*
 * Drives the real MainWindow on the headless UI thread as a user would. Run opens a 1440×900
 * window on an album file, waits for the spread to render, runs one job and closes the window.
 * Helpers raise Click events, send keys, turn frame millimetres into window points, and feed drag
 * and drop through the window. DragSession stands in for the platform's drag source, so a drag the
 * program starts can be carried to a point and dropped there. The tests share the "LicenceState"
 * collection, which keeps xUnit from running them alongside each other, because one of them sets
 * the static LicenseState.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Core.Texts;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;
using TalbeLor.Editor;
using TalbeLor.Services.Licensing;
using TalbeLor.Tests.Storage;
using Xunit;
using static TalbeLor.Tests.Desktop.MainWindowTests;

namespace TalbeLor.Tests.Desktop.Jobs;

/// <summary>The jobs of placing photos, the collage editor and the cover, each
/// done from the main window as a user does it: its buttons, menus, keys and drags.</summary>
[Collection("LicenceState")]
public class EditorJobsTests
{
    /// <summary>
    /// The album starts with three collages.
    /// </summary>
    [Fact]
    public void Collages_AreAddedDuplicatedMovedAndDeleted() => Run(Album(DesktopData.Folder(), 3), (window, session, view) =>
    {
        var spreads = session.Project.Spreads;
        var first = spreads[0].Id;
        // Adds after the current (first) collage and moves to it: "2 of 4".
        Click(Tipped(window, Strings.AddANewEmptyCollageAfterThisOne));
        Assert.Equal(string.Format(Strings.CollageOf, 2, 4), Text(window, "CollageText"));
        Assert.Empty(spreads[1].Items);
        Assert.True(session.IsDirty);
        // The duplicate is added too, making five.
        Click(Tipped(window, Strings.DuplicateThisCollage));
        Assert.Equal(5, spreads.Count);

        // The strip: a tile's menu moves the first collage right, dragging a tile to the front moves it back.
        Click(Item(Tile(window, 0).ContextMenu!.Items, Strings.MoveRight));
        Assert.Equal(first, spreads[1].Id);
        // A collage drag for index 1, dropped 5% into tile 0 from its left edge, goes in front of
        // that tile.
        Drop(window, Centre(window, Tile(window, 0), 0.05), DragFormats.ForCollage(1));
        Assert.Equal(first, spreads[0].Id);
        // The add tile after the last one, and the "+" beside the last spread, add at the end.
        Press(window, Centre(window, Tile(window, null)));
        Assert.Equal((6, string.Format(Strings.CollageOf, 6, 6)), (spreads.Count, Text(window, "CollageText")));
        // Waits for a render, so that Display() gives the spread's drawn rectangle.
        Pump(view.Rendered);
        // 54 px right of the spread's right edge, at its middle height: the "+" beside the last
        // spread.
        Press(window, OnView(window, new Point(view.Display().Right + 54, view.Display().Center.Y)));
        Assert.Equal(7, spreads.Count);

        // A collage with photos goes only once the user confirms; Ctrl+Z brings it back.
        KeyDown(window, Key.Home);
        Click(Tipped(window, Strings.DeleteThisCollage2));
        // Nothing is deleted until the dialog is confirmed.
        Assert.Equal(7, spreads.Count);
        Click(Dialog<InfoDialog>(window).FindControl<Button>("OkButton")!);
        Assert.Equal(6, spreads.Count);
        Assert.DoesNotContain(spreads, s => s.Id == first);
        KeyDown(window, Key.Z, RawInputModifiers.Control);
        // Read again through the window's session, so the check does not rely on the undo reusing
        // the list captured above.
        Assert.Equal(first, Session(window).Project.Spreads[0].Id);
    });

    [Fact]
    public void PhotosFromTheGallery_LandOnAShapeAFrameANeighbourATileOrANewCollage() => Run(Prepared(4, s =>
        s.Editor.AddShape(s.Project.Spreads[0], "star", true)), (window, session, view) =>
    {
        var spreads = session.Project.Spreads;
        // Photo i of a collage in timeline order; each photo below comes from a different collage.
        string Photo(int collage, int i) => session.Editor.TimelinePhotos(spreads[collage])[i];
        var (fromTwo, fromThree, fromFour, alsoFromFour) = (Photo(1, 0), Photo(2, 0), Photo(3, 0), Photo(3, 1));
        var star = spreads[0].Elements[0];
        var rect = view.Display();
        // Window pixels per millimetre of the spread. For example, 1200 px over a 600 mm spread
        // gives 2 px/mm.
        var perMm = rect.Width / session.Project.Album.SpreadWidthMm;

        // A photo dropped on the shape fills it; on a frame, away from its replace pill, it joins the collage.
        Drop(window, OnView(window, new Point(rect.X + (star.XMm + star.WidthMm / 2) * perMm, rect.Y + (star.YMm + star.HeightMm / 2) * perMm)),
            DragFormats.ForPhotos([fromTwo]));
        // The shape is used up, and a frame holding the photo takes its place.
        Assert.Empty(spreads[0].Elements);
        Assert.Contains(spreads[0].Items, b => b.PhotoId == fromTwo);
        var frames = spreads[0].Items.Count;
        // A frame other than the one just filled.
        Drop(window, At(window, spreads[0].Items.First(b => b.PhotoId != fromTwo), 0.12, 0.12), DragFormats.ForPhotos([fromThree]));
        Assert.Equal(frames + 1, spreads[0].Items.Count);

        // Beside the first spread it starts a new collage; on the next collage peeking in, it goes there.
        Drop(window, OnView(window, new Point(rect.X - 60, rect.Center.Y)), DragFormats.ForPhotos([fromFour]));
        Assert.Equal((5, string.Format(Strings.CollageOf, 1, 5)), (spreads.Count, Text(window, "CollageText")));
        Assert.Equal(fromFour, Assert.Single(spreads[0].Items).PhotoId);
        // Reads the private _nextPreview field; until the next collage's preview exists, a drop
        // right of the spread has nothing to land on.
        WaitFor(() => typeof(SpreadView).GetField("_nextPreview", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view) is not null);
        Drop(window, OnView(window, new Point(rect.Right + 100, rect.Center.Y)), DragFormats.ForPhotos([alsoFromFour]));
        Assert.Contains(spreads[1].Items, b => b.PhotoId == alsoFromFour);
        Assert.Equal(string.Format(Strings.CollageOf, 2, 5), Text(window, "CollageText"));

        // On a strip tile it joins that collage; between two tiles it makes one there.
        Drop(window, Centre(window, Tile(window, 4)), DragFormats.ForPhotos([fromTwo]));
        Assert.Contains(spreads[4].Items, b => b.PhotoId == fromTwo);
        // 3% into tile 2 is its left edge, between tiles 1 and 2, so a new collage is made at
        // index 2 with only this photo.
        Drop(window, Centre(window, Tile(window, 2), 0.03), DragFormats.ForPhotos([fromThree]));
        Assert.Equal(6, spreads.Count);
        Assert.Equal(fromThree, Assert.Single(spreads[2].Items).PhotoId);
    });

    [Fact]
    public void ACrowdedDrop_AsksFirst_AMockupAsksWhereTheRestGo_AndANewCollageTakesAtMost25() => Run(Prepared(9, s =>
    {
        // The last collage becomes a mock-up page with one free frame.
        s.Project.Spreads[8].FromMockup = true;
        s.Project.Spreads[8].Items[0].PhotoId = null;
    }), (window, session, view) =>
    {
        var spreads = session.Project.Spreads;
        // Every placed photo from collages 2 to 9; with the 3 frames already on the first collage,
        // a drop makes 26, one past 25.
        var others = spreads.Skip(1).SelectMany(s => s.Items).Select(b => b.PhotoId).OfType<string>().ToList();
        var frame = At(window, spreads[0].Items[0], 0.12, 0.12);
        // Past 25 photos the collage asks; "Cancel" adds nothing, "Add them anyway" adds them all.
        Drop(window, frame, DragFormats.ForPhotos(others));
        Click(Dialog<InfoDialog>(window).FindControl<Button>("CancelButton")!);
        Assert.Equal(3, spreads[0].Items.Count);
        Drop(window, frame, DragFormats.ForPhotos(others));
        var ask = Dialog<InfoDialog>(window);
        Assert.Contains(string.Format(EngineStrings.CrowdingConsent, 26, 25), Shown(ask));
        Click(ask.FindControl<Button>("OkButton")!);
        Assert.Equal(26, spreads[0].Items.Count);

        // More photos than a mock-up page has free frames: flowing on puts the rest in a new collage after it.
        KeyDown(window, Key.End);
        // Three photos for one free frame.
        Drop(window, At(window, spreads[8].Items[0]), DragFormats.ForPhotos(others.Take(3)));
        // The accent button flows the rest on.
        Click(Dialog<MockupOverflowWindow>(window).GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("accent")));
        Assert.Equal(10, spreads.Count);
        // The free frame is filled and the other two go to a new tenth collage after the mock-up.
        Assert.Equal((0, 2), (spreads[8].Items.Count(b => b.PhotoId is null), spreads[9].Items.Count));

        // A new collage between two tiles refuses 26 photos and says why.
        Drop(window, Centre(window, Tile(window, 1), 0.03), DragFormats.ForPhotos(session.Project.Photos.Select(p => p.Id).Take(26)));
        var refused = Dialog<InfoDialog>(window);
        Assert.Contains(string.Format(EngineStrings.TooManyPhotosMessage, 25, 26), Shown(refused));
        refused.Close();
        Assert.Equal(10, spreads.Count);
    });

    [Fact]
    public void PlacedPhotos_Swap_MoveToANeighbourBesideOrATile_AndDeleteTakesOneOut() => Run(Album(DesktopData.Folder(), 3), (window, session, view) =>
    {
        var spreads = session.Project.Spreads;
        // Puts DragSession in as the platform drag source, so that DragPlaced can carry the
        // program's own drags.
        DragSession.Use();
        // Delete (or Backspace) takes the selected photo out of the collage.
        var left = spreads[0].Items.Count(p => p.PhotoId is not null);
        // The press selects the third frame before Backspace.
        Press(window, At(window, spreads[0].Items[2]));
        KeyDown(window, Key.Back);
        Assert.Equal(left - 1, spreads[0].Items.Count(p => p.PhotoId is not null));

        var (a, b) = (spreads[0].Items[0], spreads[0].Items[1]);
        var (photoA, photoB) = (a.PhotoId, b.PhotoId);
        // Dragged onto another frame with Ctrl (whatever its shape), the two photos change places.
        DragPlaced(window, At(window, a), At(window, b), RawInputModifiers.Control);
        Assert.Equal((photoB, photoA), (spreads[0].Items[0].PhotoId, spreads[0].Items[1].PhotoId));
        // Onto the next collage peeking in, the photo moves there.
        WaitFor(() => typeof(SpreadView).GetField("_nextPreview", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view) is not null);
        var next = spreads[1];
        // Taken at 30% of the frame, not its centre, and let go 100 px right of the spread, on the
        // next collage's preview.
        DragPlaced(window, At(window, spreads[0].Items[0], 0.3, 0.3), OnView(window, new Point(view.Display().Right + 100, view.Display().Center.Y)));
        Assert.Contains(next.Items, p => p.PhotoId == photoB);
        Assert.DoesNotContain(spreads[0].Items, p => p.PhotoId == photoB);
        // Beside the first spread it starts a collage of its own; the emptied collage goes.
        KeyDown(window, Key.Home);
        // After the move, the first collage holds a single photo, so taking it out empties it.
        var (emptied, last) = (spreads[0].Id, Assert.Single(spreads[0].Items).PhotoId);
        DragPlaced(window, At(window, spreads[0].Items[0], 0.3, 0.3), OnView(window, new Point(view.Display().X - 60, view.Display().Center.Y)));
        Assert.Equal(last, Assert.Single(spreads[0].Items).PhotoId);
        // One collage is added and the emptied one removed, so three remain.
        Assert.Equal(3, spreads.Count);
        Assert.DoesNotContain(spreads, s => s.Id == emptied);
        // Onto a strip tile, to that collage.
        var (moving, target) = (spreads[0].Items[0], spreads[2]);
        // Dropped straight on the tile with a placed-photo payload, without going through
        // DragSession.
        Drop(window, Centre(window, Tile(window, 2)), DragFormats.ForPlacedPhoto(moving.Id, spreads[0].Id));
        Assert.Contains(target.Items, p => p.PhotoId == last);
    });

    [Fact]
    public void WarningBadges_ExplainTheOrientation_AndNudgeAFaceOffTheFold() => Run(Prepared(1, s =>
    {
        var spread = s.Project.Spreads[0];
        // Freeform, so that the frames can be placed by hand below.
        s.Editor.BakeToFreeform(spread);
        var (w, h) = (s.Project.Album.SpreadWidthMm, s.Project.Album.PageHeightMm);
        // One photo wider than 80 px and one narrower, from the test album.
        var (landscape, portrait) = (spread.Items.First(b => s.Photo(b.PhotoId!)!.WidthPx > 80), spread.Items.First(b => s.Photo(b.PhotoId!)!.WidthPx < 80));
        spread.Items.RemoveAll(b => b != landscape && b != portrait);
        (landscape.XMm, landscape.YMm, landscape.WidthMm, landscape.HeightMm) = (w / 2 - 130, 40, 260, 200);
        (portrait.XMm, portrait.YMm, portrait.WidthMm, portrait.HeightMm) = (10, 20, 150, 100);
        (s.Photo(landscape.PhotoId!)!.FocusX, s.Photo(landscape.PhotoId!)!.FocusY) = (0.5, 0.5);
    }), (window, session, view) =>
    {
        var badges = view.WarningBadges();
        var fold = badges.Single(b => b.Kind == SpreadView.FoldWarning);
        // Pressing the fold badge shifts the crop, counts as an undo step, and clears the badge.
        Press(window, OnView(window, fold.Rect.Center));
        Assert.NotEqual(0, session.Project.Spreads[0].Items.Single(b => b.Id == fold.Box.Id).Crop.OffsetX);
        Assert.True(window.FindControl<Button>("UndoButton")!.IsEnabled);
        Assert.DoesNotContain(view.WarningBadges(), b => b.Kind == SpreadView.FoldWarning);

        // The orientation badge is not expected to change anything; it opens an explanation.
        Press(window, OnView(window, badges.Single(b => b.Kind == SpreadView.OrientationWarning).Rect.Center));
        var help = Dialog<InfoDialog>(window);
        Assert.Contains(Strings.OrientationMismatch, Shown(help));
        help.Close();
    });

    [Fact]
    public void TheEditor_OpensOnAPhoto_EditsFramesByButtonsKeysAndMenus_WithItsViewAids() => Run(Album(DesktopData.Folder(), 2), (window, session, view) =>
    {
        var spread = session.Project.Spreads[0];
        // A double-click on a frame opens the advanced editor with that frame selected.
        Press(window, At(window, spread.Items[0]), times: 2);
        Assert.True(window.FindControl<Control>("AdvancedTools")!.IsVisible);
        Assert.True(window.FindControl<FrameInspector>("Inspector")!.IsVisible);
        Assert.Same(spread.Items[0], Assert.Single(view.SelectedFrames));
        KeyDown(window, Key.Escape);
        Assert.False(window.FindControl<Control>("AdvancedTools")!.IsVisible);
        Press(window, At(window, spread.Items[2]), MouseButton.Right);
        // The frame's context menu reopens the editor after Esc has closed it.
        ClickMenu(window, Strings.EditThisCollage);
        Assert.True(window.FindControl<Control>("AdvancedTools")!.IsVisible);
        Pump(view.Rendered);

        // The frame's own menu: reframe (Esc ends it first), bring to front, take the photo out;
        // reset framing; fit into the safe area.
        var photo = spread.Items[1];
        Press(window, At(window, photo), MouseButton.Right);
        ClickMenu(window, Strings.ReframePhoto);
        Assert.Same(photo, view.Reframing);
        KeyDown(window, Key.Escape);
        Assert.Null(view.Reframing);
        // Set by hand so that the reset has something to undo.
        photo.Crop.OffsetX = 0.4;
        view.SelectFrames([photo]);
        Click(Tipped(window, Strings.ResetFramingTheSelectedPhotosBackToTheir));
        Assert.Equal(0, photo.Crop.OffsetX);
        Press(window, At(window, photo), MouseButton.Right);
        ClickMenu(window, Strings.BringToFront);
        // Bring to front is expected to move the frame to the end of Items.
        Assert.Same(photo, spread.Items[^1]);
        Press(window, At(window, photo), MouseButton.Right);
        ClickMenu(window, Strings.RemovePhoto);
        // Removing the photo keeps the frame, now empty.
        Assert.Null(photo.PhotoId);
        // 40 mm past the left edge, so fitting has work to do.
        photo.XMm = -40;
        Click(Tipped(window, Strings.FitToSafeAreaBringEveryFrameInsideTheSafe));
        Assert.True(photo.XMm >= 0);

        // Add a frame; Shift+→ moves it 10 mm; Ctrl+A, C, V, D; Delete; each is one undo step.
        Click(Item(((MenuFlyout)window.FindControl<Button>("AddMenuButton")!.Flyout!).Items, Strings.Frame));
        var added = Assert.Single(view.SelectedFrames);
        Assert.Equal((4, true, true), (spread.Items.Count, session.IsDirty, window.FindControl<Button>("UndoButton")!.IsEnabled));
        var x = added.XMm;
        KeyDown(window, Key.Right, RawInputModifiers.Shift);
        // Compared to 3 decimal places, since the step is in floating point.
        Assert.Equal(x + 10, added.XMm, 3);
        // All 4 are selected; paste adds 4 (8), duplicate adds 4 more (12), and Delete takes the 4
        // then selected (8).
        KeyDown(window, Key.A, RawInputModifiers.Control);
        Assert.Equal(4, view.SelectedFrames.Count);
        KeyDown(window, Key.C, RawInputModifiers.Control);
        KeyDown(window, Key.V, RawInputModifiers.Control);
        KeyDown(window, Key.D, RawInputModifiers.Control);
        Assert.Equal(12, spread.Items.Count);
        KeyDown(window, Key.Delete);
        Assert.Equal(8, spread.Items.Count);
        KeyDown(window, Key.Z, RawInputModifiers.Control);
        // Undo is read through the window's session; redo gives back 8.
        Assert.Equal(12, Session(window).Project.Spreads[0].Items.Count);
        KeyDown(window, Key.Y, RawInputModifiers.Control);
        // Fetched again, so that the align steps act on the spread the redo left in the project.
        spread = session.Project.Spreads[0];
        Assert.Equal(8, spread.Items.Count);

        // Align and distribute from the Align button's menu; distributing needs three frames.
        view.SelectFrames(spread.Items.Take(2));
        var align = ((MenuFlyout)window.FindControl<Button>("AlignButton")!.Flyout!).Items;
        Click(Item(align, Strings.DistributeHorizontally));
        Assert.Equal(Strings.SelectThreeOrMoreFramesToSpaceThemEvenly, Text(window, "ToastText"));
        Click(Item(align, Strings.AlignTop));
        Assert.Equal(spread.Items[0].YMm, spread.Items[1].YMm, 3);

        // Zoom by keys and buttons, Space held to pan, snap, guides, the left panel, preview quality.
        KeyDown(window, Key.OemPlus, RawInputModifiers.Control);
        Assert.Equal("125%", Text(window, "ZoomText"));
        KeyDown(window, Key.D0, RawInputModifiers.Control);
        Assert.Equal("100%", Text(window, "ZoomText"));
        // Pressed and released straight through the window, because the KeyDown helper never
        // releases a key.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.True(view.SpaceHeld);
        window.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.False(view.SpaceHeld);
        var (snap, guides) = (view.SnapToGrid, view.ShowGuides);
        Click(window.FindControl<Button>("SnapButton")!);
        Click(window.FindControl<Button>("GuidesButton")!);
        // The snap toggle is also expected to be stored in the settings.
        Assert.Equal((!snap, !guides, !snap), (view.SnapToGrid, view.ShowGuides, SettingsStore.Current.SnapToGrid));
        var width = window.FindControl<Control>("LeftPanel")!.Width;
        Click(window.FindControl<Button>("LeftPanelToggle")!);
        Assert.NotEqual(width, window.FindControl<Control>("LeftPanel")!.Width);
        // Toggled back, so the panel is left at its first width.
        Click(window.FindControl<Button>("LeftPanelToggle")!);
        // Rows opens each submenu so that its items exist before one is picked.
        Click(Item(Rows(Item(Rows(Menu(window, Strings.View)), Strings.PreviewQuality)), string.Format(Strings.Px, Strings.Fast, 400)));
        Assert.Equal((400, 400), (view.PhotoDecodeWidth, SettingsStore.Current.PreviewQuality));
        Click(window.FindControl<Button>("BackToCollagesButton")!);
        Assert.False(window.FindControl<Control>("AdvancedTools")!.IsVisible);
    });

    [Fact]
    public void ThePanels_StyleFramesTextsShapesLayersAndTheBackground() => Run(Album(DesktopData.Folder(), 2), (window, session, view) =>
    {
        var spread = session.Project.Spreads[0];
        // Enters hand editing, where the inspector shows for a pressed frame.
        Click(Tipped(window, Strings.EditThisCollageByHandMoveResizeAndReframeIts));
        Pump(view.Rendered);
        Press(window, At(window, spread.Items[0]));
        var inspector = window.FindControl<FrameInspector>("Inspector")!;
        // The slider that shares a Grid with the "Border pt" label.
        SliderBeside(inspector, Strings.BorderPt).Value = 5;
        // The colour picker offers the collage's colours; "Pick from screen" needs Windows or macOS.
        Click(Tipped(inspector, Strings.BorderColour));
        var picker = Dialog<ColorPickerWindow>(window);
        Assert.Contains(Strings.FromThisCollage, Shown(picker));
        Click(picker.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.PickFromScreen));
        // Picking from the screen only shows a notice where the system has no eyedropper.
        if (!ScreenEyedropper.IsAvailable) Assert.Contains(Strings.ThisSystemCannotTakeAColourFromTheScreen, Shown(picker));
        picker.GetVisualDescendants().OfType<TextBox>().Single().Text = "#C03020";
        // Lets the typed colour reach the picker before OK reads it.
        Pump();
        Click(picker.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.OK));
        Assert.Equal((5d, "#C03020"), (spread.Items[0].BorderPt, spread.Items[0].BorderColor));

        // A text: added from the Add menu, typed into on the spread after a double-click.
        Click(Item(((MenuFlyout)window.FindControl<Button>("AddMenuButton")!.Flyout!).Items, Strings.Text));
        var text = Assert.Single(spread.Texts);
        Assert.True(window.FindControl<TextInspector>("TextPanel")!.IsVisible);
        Assert.False(string.IsNullOrEmpty(text.FontFamily));
        // A double-click on the text's centre opens an editing TextBox in the overlay, and Enter
        // commits it.
        Press(window, OnView(window, view.TextScreenRect(text).Center), times: 2);
        window.FindControl<Canvas>("SpreadOverlay")!.Children.OfType<TextBox>().Single().Text = "Summer";
        KeyDown(window, Key.Enter);
        Assert.Equal("Summer", text.Text);

        // A star from the panel's shape row, and a PNG from the Add menu.
        Click(Tipped(window, string.Format(Strings.AddAColourShapeDropAPhotoOnItAndItBecomesA, Strings.AStar)));
        var frames = spread.Items.Count;
        // Turning the star into a frame adds one frame and leaves no shapes.
        Click(Tipped(window.FindControl<ElementInspector>("ElementPanel")!, Strings.TheShapeBecomesAnEmptyPhotoFrameCutToIts));
        Assert.Equal((frames + 1, 0), (spread.Items.Count, spread.Elements.Count));
        Pickers.Use();
        // The next file picker returns a new 40×20 PNG.
        Pickers.Answer(DesktopData.Photo(Path.Combine(DesktopData.Folder(), "leaf.png"), 40, 20));
        Click(Item(((MenuFlyout)window.FindControl<Button>("AddMenuButton")!.Flyout!).Items, Strings.ImagePNG2));
        Assert.EndsWith("leaf.png", Assert.Single(spread.Elements).Path);

        // The layers: a row for each, and its eye hides the frame.
        var settings = window.FindControl<CollagePanel>("CollageSettings")!;
        Assert.Contains("Summer", Shown(settings.Layers));
        // The first eye button in the layers list hides exactly one frame.
        Click(Tipped(settings.Layers, Strings.HideThisFrameItIsNotPrintedWhileHidden));
        Assert.Single(spread.Items, b => b.IsHidden);

        // The collage: the gap, a background per page, a gradient, a photo.
        Pump();
        // The first slider in the collage panel sets the gap, in points.
        settings.GetVisualDescendants().OfType<Slider>().First().Value = 9;
        Assert.Equal(9d, spread.GapPt);
        Click(Tipped(settings, Strings.ABackgroundOfItsOwnForTheLeftPage));
        Assert.True(spread.Background.PerPage);
        // The swatch is a Border with a tooltip, pressed rather than clicked.
        Press(window, Centre(window, settings.GetVisualDescendants().OfType<Border>().First(b => ToolTip.GetTip(b) as string == Strings.Gradient)));
        var gradient = Dialog<GradientEditorWindow>(window);
        gradient.FindControl<Slider>("AngleSlider")!.Value = 90;
        Click(gradient.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.OK));
        Assert.Equal(("gradient", 90d), (BackgroundRules.ActiveFill(spread.Background, "left").Kind, BackgroundRules.ActiveFill(spread.Background, "left").Angle));
        Press(window, Centre(window, settings.GetVisualDescendants().OfType<Border>().First(b => ToolTip.GetTip(b) as string == Strings.PhotoBackground)));
        // The first button without text content is a photo tile, not a labelled button.
        Click(Dialog<BackgroundPhotoWindow>(window).GetVisualDescendants().OfType<Button>().First(b => b.Content is not string));
        Assert.Equal("photo", BackgroundRules.ActiveFill(spread.Background, "left").Kind);
        Assert.NotNull(BackgroundRules.ActiveFill(spread.Background, "left").PhotoId);
    });

    [Fact]
    public void TheCover_IsMadeFromALabTemplate_ExportedAndRemoved() => Run(Album(DesktopData.Folder(), 2), (window, session, view) =>
    {
        Pickers.Use();
        Press(window, Centre(window, Tile(window, "cover")));
        var editor = Dialog<CoverEditorWindow>(window);
        // 30 × 20 cm at 300 DPI, imported into the data folder's cover templates.
        Pickers.Answer(PsdFile.Write(3543, 2362, 300, (1654, true), (1890, true)));
        Click(editor.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.ImportPSD));
        // The import is expected to copy one template file into the data folder.
        Assert.Single(Directory.GetFiles(Path.Combine(AppPaths.DataDir, "cover-templates")));
        Click(editor.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.ChoosePhoto));
        // The first photo tile, which the cover is then expected to hold.
        Click(Dialog<BackgroundPhotoWindow>(window).GetVisualDescendants().OfType<Button>().First(b => b.Content is not string));
        Click(editor.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Strings.SaveCover));
        Assert.Equal(3543, session.Project.Cover?.WidthPx);
        Assert.Equal(session.Project.Photos[0].Id, session.Project.Cover!.Items[0].PhotoId);
        Assert.True(session.IsDirty);

        // The cover tile's menu now exports it (the self-test licence lets the album out) and removes it.
        var menu = Tile(window, "cover").ContextMenu!.Items.OfType<MenuItem>().ToList();
        // Every cover item is enabled; the second exports, the third removes.
        Assert.Equal([true, true, true], menu.Select(i => i.IsEnabled));
        var file = Path.Combine(DesktopData.Folder(), "Seaside_cover.jpg");
        Pickers.Answer(file);
        Click(menu[1]);
        // The toast adds the export's first warning (a test photo is far below print size).
        WaitFor(() => Text(window, "ToastText") is { } toast && toast.StartsWith(Strings.CoverExported + " — "), 20000);
        // The exported JPEG is as wide as the template.
        using (var exported = SKBitmap.Decode(file)) Assert.Equal(3543, exported.Width);
        Click(menu[2]);
        // Removing asks first; the undo after it brings the cover back.
        Click(Dialog<InfoDialog>(window).FindControl<Button>("OkButton")!);
        Assert.Null(session.Project.Cover);
        KeyDown(window, Key.Z, RawInputModifiers.Control);
        Assert.NotNull(Session(window).Project.Cover);
    });

    [Fact]
    public void TheCoverExport_WaitsForTheUnlock_WhichTheStandInRefuses() => Run(Prepared(1, s =>
        s.Project.Cover = new Cover { WidthPx = 600, HeightPx = 400, Dpi = 100 }), (window, session, view) =>
    {
        Pickers.Use();
        var file = Path.Combine(DesktopData.Folder(), "Seaside_cover.jpg");
        Pickers.Answer(file);
        LicenseState.Current = new StoredLicense { Key = "GALREVIK-TEST-" + Guid.NewGuid().ToString("N")[..8], LicenseType = "credits", Plan = "credits" };
        try
        {
            Click(Item(Tile(window, "cover").ContextMenu!.Items, Strings.ExportCover));
            // Up to 20 s for the refusal.
            var refused = Dialog<InfoDialog>(window, 20000);
            Assert.Contains(Strings.ThisAlbumCanTGoOut, Shown(refused));
            refused.Close();
            Pump();
            Assert.False(File.Exists(file));
        }
        finally { LicenseState.Current = null; }
    });

    [Fact]
    public void AltUsedWithTheMouse_LeavesTheKeysToTheCollage_WhileAnAltTapOpensTheMenu() => Run(Album(DesktopData.Folder(), 2), (window, session, view) =>
    {
        var photo = session.Project.Spreads[0].Items[0];
        var menu = window.FindControl<Menu>("MainMenu")!;
        // A double-click opens the editor with the photo selected, so arrow keys move it.
        Press(window, At(window, photo), times: 2);
        window.KeyPress(Key.LeftAlt, RawInputModifiers.Alt, PhysicalKey.AltLeft, null);
        // Alt is held through a mouse drag and then let go.
        window.MouseDown(At(window, photo), MouseButton.Left, RawInputModifiers.Alt);
        window.MouseMove(At(window, photo, 0.6), RawInputModifiers.LeftMouseButton | RawInputModifiers.Alt);
        window.MouseUp(At(window, photo, 0.6), MouseButton.Left, RawInputModifiers.Alt);
        window.KeyRelease(Key.LeftAlt, RawInputModifiers.None, PhysicalKey.AltLeft, null);
        Pump();
        // An Alt used with the mouse must not open the main menu, and the arrow key then still
        // moves the photo.
        Assert.False(menu.IsOpen);
        var x = photo.XMm;
        KeyDown(window, Key.Right);
        Assert.True(photo.XMm > x);

        // A bare Alt tap, with nothing between press and release.
        window.KeyPress(Key.LeftAlt, RawInputModifiers.Alt, PhysicalKey.AltLeft, null);
        window.KeyRelease(Key.LeftAlt, RawInputModifiers.None, PhysicalKey.AltLeft, null);
        Pump();
        Assert.True(menu.IsOpen);
    });

    // ----- the window, as the user works it -------------------------------------------------

    private static void Run(string album, Action<MainWindow, AlbumSession, SpreadView> job) => HeadlessUi.Run(() =>
    {
        // A fixed window size, so the points worked out from the layout come out the same on every
        // run.
        var window = Open(new MainWindow { Width = 1440, Height = 900 });
        window.OpenAlbum(album);
        var view = window.FindControl<SpreadView>("Spread")!;
        Pump(view.Rendered);
        // The window is closed even if the job fails, so it does not stay open on the shared UI
        // thread.
        try { job(window, Session(window), view); }
        finally { window.Close(); }
    });

    /// <summary>An album made by <see cref="Album"/>, changed and saved before the window opens it.</summary>
    private static string Prepared(int collages, Action<AlbumSession> change)
    {
        // Edits are saved to disk, so the window opens them as an ordinary saved album.
        var session = AlbumSession.Open(Album(DesktopData.Folder(), collages));
        change(session);
        session.Save();
        return session.FilePath;
    }

    /// <summary>
    /// The window's private Session property, read by reflection; this is the session now open.
    /// </summary>
    private static AlbumSession Session(MainWindow window) =>
        (AlbumSession)typeof(MainWindow).GetProperty("Session", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

    private static void Click(Control control)
    {
        // Raises the Click event directly instead of pointer input; a MenuItem has its own
        // ClickEvent.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Pump();
    }

    /// <summary>A row of the context menu open on the window, clicked (which closes the menu).</summary>
    private static void ClickMenu(Window window, string header)
    {
        // The first MenuItem anywhere in the window with this exact header.
        var item = Item(window.GetVisualDescendants().OfType<MenuItem>(), header);
        Click(item);
        ((ContextMenu)item.Parent!).Close();
        Pump();
    }

    private static Button Tipped(Visual root, string tip) =>
        root.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == tip);

    private static MenuItem Item(IEnumerable<object?> items, string header) => items.OfType<MenuItem>().First(i => i.Header as string == header);

    private static MenuItem Menu(Window window, string header) => Item(window.FindControl<Menu>("MainMenu")!.Items, header);

    /// <summary>The rows of a menu, filled in as it opens.</summary>
    private static IEnumerable<object?> Rows(MenuItem menu)
    {
        menu.IsSubMenuOpen = true;
        Pump();
        return menu.Items;
    }

    private static T Dialog<T>(Window owner, int waitMs = 2000) where T : Window
    {
        // WaitFor asserts, so a dialog that does not show within waitMs fails the test; Single
        // also fails if two are open.
        WaitFor(() => owner.OwnedWindows.OfType<T>().Any(), waitMs);
        return owner.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>
    /// A TextBlock with no text gives "", so Contains can check the list.
    /// </summary>
    private static List<string> Shown(Visual root) => root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    private static void KeyDown(Window window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // A press with no release and no physical key, then one pump of the UI thread.
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        Pump();
    }

    /// <summary>A point of a frame on the open spread (its centre unless told), in the window.</summary>
    private static Point At(MainWindow window, PhotoBox box, double fx = 0.5, double fy = 0.5)
    {
        var view = window.FindControl<SpreadView>("Spread")!;
        var d = view.Display();
        // Example: Display at x 100, 1200 px wide over a 600 mm spread, gives 2 px/mm. A frame at
        // 50 mm, 100 mm wide, at fx 0.5 maps to 100 + (50 + 50) × 2 = 300 in the view.
        var perMm = d.Width / Session(window).Project.Album.SpreadWidthMm;
        return OnView(window, new Point(d.X + (box.XMm + box.WidthMm * fx) * perMm, d.Y + (box.YMm + box.HeightMm * fy) * perMm));
    }

    private static Point OnView(Window window, Point p) => window.FindControl<SpreadView>("Spread")!.TranslatePoint(p, window)!.Value;

    private static Point Centre(Window window, Control control, double fx = 0.5)
    {
        // Scrolls the tile into the strip's view before measuring, or its point may fall off
        // screen.
        control.BringIntoView();
        Pump();
        return control.TranslatePoint(new Point(control.Bounds.Width * fx, control.Bounds.Height / 2), window)!.Value;
    }

    /// <summary>A strip tile: a collage by its index, the cover by "cover", the add tile by null.</summary>
    private static Border Tile(Window window, object? tag) => window.FindControl<CollageStrip>("Strip")!.GetVisualDescendants().OfType<Border>()
        .Last(b => Equals(b.Tag, tag) && (tag is not null || b.Width == 44));

    /// <summary>
    /// The first slider in the grid that holds the label.
    /// </summary>
    private static Slider SliderBeside(Visual root, string label) =>
        root.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == label).FindAncestorOfType<Grid>()!.Children.OfType<Slider>().First();

    /// <summary>What another window or the gallery drags in, dropped at a point of the window.</summary>
    private static void Drop(Window window, Point at, IDataTransfer data, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Enter, over and drop in turn, as a real drag goes, offering copy or move.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(at, step, data, DragDropEffects.Copy | DragDropEffects.Move, modifiers);
        Pump();
    }

    /// <summary>A placed photo pressed, pulled out of its frame and let go at a point.</summary>
    private static void DragPlaced(Window window, Point from, Point to, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Armed before the press, so the drag the program starts is held for DropAt instead of
        // ending at once.
        DragSession.Arm();
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Vector(6, 0), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        Pump();
        // Only the drop gets the modifiers, so Ctrl counts at the moment of the drop.
        DragSession.DropAt(window, to, modifiers);
        window.MouseUp(to, MouseButton.Left);
        Pump();
    }

    private static void WaitFor(Func<bool> done, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 20 ms and pumps the UI thread, so the awaited work can run on it.
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Thread.Sleep(20);
            Pump();
        }
        // Fails if time ran out before the condition held.
        Assert.True(done());
    }

    /// <summary>The system's drag session: a drag the program starts is carried to where the test
    /// lets it go. Unarmed, a drag ends at once, as it does with no system to carry it.</summary>
    public class DragSession : DispatchProxy
    {
        /// <summary>
        /// Static, so that Invoke and DropAt share one drag; only one drag can be carried at a
        /// time.
        /// </summary>
        private static IDataTransfer? _data;
        private static TaskCompletionSource<DragDropEffects>? _done;
        private static bool _armed;

        /// <summary>
        /// Creates a proxy that implements IPlatformDragSource, so each call on it lands in Invoke,
        /// and registers it with Avalonia.
        /// </summary>
        public static void Use() => Bind(Create<IPlatformDragSource, DragSession>());

        public static void Arm() => _armed = true;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Unarmed, the drag ends at once, with no effect.
            if (!_armed) return Task.FromResult(DragDropEffects.None);
            (_armed, _data, _done) = (false, (IDataTransfer)args![1]!, new());
            return _done.Task;
        }

        public static void DropAt(Window window, Point at, RawInputModifiers modifiers)
        {
            Drop(window, at, _data!, modifiers);
            // Completing with Move after the drop tells the program its drag moved the item.
            _done!.SetResult(DragDropEffects.Move);
            Pump();
        }
    }

    /// <summary>Puts a platform service in Avalonia's locator, where the framework looks for it.</summary>
    private static void Bind<T>(T service)
    {
        // Reached by reflection: CurrentMutable, then Bind<T>() and ToConstant(service), which
        // replaces the service for the rest of the process.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        var bind = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(T)).Invoke(locator, null)!;
        bind.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(T)).Invoke(bind, [service]);
    }
}
