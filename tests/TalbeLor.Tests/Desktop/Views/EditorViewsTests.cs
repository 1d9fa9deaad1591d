/*
 * Drives the editor's views with simulated mouse input and direct control changes, then checks
 * both the screen and the album model. The views are the spread view, the side panels and the
 * colour, gradient, cover and photo dialogs, and the checks include what undo restores. Album
 * gives an editor whose photos are small real files, and Host shows a control in a 1000×700 window
 * and lets layout run. The finder helpers locate buttons by their text and sliders by the label
 * beside them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;
using TalbeLor.Editor;
using TalbeLor.Editor.Geometry;
using TalbeLor.Tests.Editor;
using TalbeLor.Tests.Storage;
using Xunit;

namespace TalbeLor.Tests.Desktop.Views;

public class EditorViewsTests
{
    /// <summary>An album of <paramref name="photos"/> real photo files in one collage.</summary>
    private static AlbumEditor Album(int photos)
    {
        // Each recorded photo gets a real file at a twentieth of its recorded pixel size by
        // integer division, and its path is pointed at that file.
        var editor = TestAlbum.Editor(photos);
        var folder = DesktopData.Folder();
        foreach (var photo in editor.Project.Photos)
            photo.Path = DesktopData.Photo(Path.Combine(folder, photo.FileName), photo.WidthPx / 20, photo.HeightPx / 20);
        return editor;
    }

    private static Window Host(Control content)
    {
        // Each view gets a window of fixed size. Layout runs before returning, so display
        // rectangles and hit tests have real sizes.
        var window = new Window { Width = 1000, Height = 700, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Unlike the dialog tests' Click, this one runs no dispatcher jobs afterwards.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static Button ButtonSaying(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

    /// <summary>
    /// The label's nearest Grid ancestor is searched for its first direct Slider child, so the
    /// label and slider must share that Grid.
    /// </summary>
    private static Slider SliderBeside(Visual root, string label) =>
        root.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == label)
            .FindAncestorOfType<Grid>()!.Children.OfType<Slider>().First();

    [Fact]
    public void TheSpreadView_ShowsASpread_AndADragMovesTheFrameAsOneUndoStep() => HeadlessUi.Run(async () =>
    {
        var editor = Album(3);
        var spread = editor.Project.Spreads[0];
        var view = new SpreadView { Editor = editor };
        var window = Host(view);
        // Advanced is set before Show, so the spread is shown in the advanced mode.
        view.Advanced = true;
        view.Show(editor.Project, spread);
        await view.Rendered;
        Assert.True(view.Display().Width > 100);

        var (a, b) = (spread.Items[0], spread.Items[1]);
        var (id, x, y) = (a.Id, a.XMm, a.YMm);
        // Pixels per millimetre come from the drawn spread's width, which lets Centre turn a
        // frame's millimetres into window points.
        double perMm = view.Display().Width / editor.Project.Album.SpreadWidthMm;
        Point Centre(PhotoBox box) => new(view.Display().X + (box.XMm + box.WidthMm / 2) * perMm, view.Display().Y + (box.YMm + box.HeightMm / 2) * perMm);
        int edits = 0;
        view.FramesEdited += () => edits++;

        var from = Centre(a);
        // The drag ends 60 px right and 20 px down in two moves. The checks allow 8 px either way
        // in millimetres.
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Vector(30, 0));
        window.MouseMove(from + new Vector(60, 20));
        window.MouseUp(from + new Vector(60, 20), MouseButton.Left);
        var moved = spread.Items.First(f => f.Id == id);
        Assert.InRange(moved.XMm - x, 52 / perMm, 68 / perMm);
        Assert.InRange(moved.YMm - y, 12 / perMm, 28 / perMm);
        // The whole drag, however many moves it has, is reported as one frame edit.
        Assert.Equal(1, edits);

        // A click selects a frame and records nothing.
        window.MouseDown(Centre(b), MouseButton.Left);
        window.MouseUp(Centre(b), MouseButton.Left);
        Assert.Same(b, Assert.Single(view.SelectedFrames));
        Assert.Equal(1, edits);
        Assert.True(editor.Undo());
        // One undo returns the frame to its starting x, compared to three decimals.
        Assert.Equal(x, editor.Project.Spreads[0].Items.First(f => f.Id == id).XMm, 3);

        // Alt pans the photo; dragged out onto another frame (Ctrl: whatever its shape) it asks for a swap.
        view.Show(editor.Project, editor.Project.Spreads[0]);
        (a, b) = (view.Spread!.Items[0], view.Spread.Items[1]);
        (PhotoBox, PhotoBox, bool)? swap = null;
        view.SwapRequested += (one, other, force) => swap = (one, other, force);
        // Alt on the press starts a pan. Control held as the drag ends over the other frame makes
        // the swap request carry true.
        window.MouseDown(Centre(a), MouseButton.Left, RawInputModifiers.Alt);
        window.MouseMove(Centre(a) + new Vector(8, 0), RawInputModifiers.Alt);
        window.MouseMove(Centre(b), RawInputModifiers.Control);
        window.MouseUp(Centre(b), MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal((a, b, true), swap);
        window.Close();
    });

    [Fact]
    public void ThePanels_ShowTheirSelection_AndAFrameEditIsCommittedOnce() => HeadlessUi.Run(() =>
    {
        var editor = Album(2);
        var spread = editor.Project.Spreads[0];
        // A text and a star shape are added, so the layers list has rows beyond the photo frames.
        var text = editor.AddText(spread);
        text.Text = "Summer";
        var star = editor.AddShape(spread, "star", false);
        var frames = spread.Items.Where(b => b.PhotoId != null).ToList();

        var collage = new CollagePanel();
        var inspector = new FrameInspector();
        var texts = new TextInspector();
        var element = new ElementInspector();
        var window = Host(new StackPanel { Children = { collage, inspector, texts, element } });
        collage.Show(editor, spread);
        collage.Layers.Show(editor, spread, null, frames);
        inspector.Show(editor, editor.Project, spread, frames);
        texts.Show(editor, spread, text);
        element.Show(editor, spread, star);
        Dispatcher.UIThread.RunJobs();

        // Null texts become empty strings, so the Contains checks never meet null.
        string[] Shown(Visual panel) => panel.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
        Assert.Contains(string.Format(Strings.ColourHex, BackgroundRules.ActiveFill(spread.Background, "whole").Color1), Shown(collage));
        // Both frames are selected, so the inspector shows the many-frames wording chosen by the
        // count of 2.
        Assert.Contains(Language.Count(frames.Count, Strings.Frame, Strings.FramesChangesGoToAllOfThem), Shown(inspector));
        Assert.Equal("Summer", texts.GetVisualDescendants().OfType<TextBox>().First().Text);
        Assert.Contains(AlbumEditor.ShapeName(star), Shown(element));
        // Every layer of the spread has its row: frames, the text and the shape.
        Assert.Subset(Shown(collage.Layers).ToHashSet(), frames.Select(f => editor.FindPhoto(f.PhotoId)!.FileName).Append("Summer").Append(AlbumEditor.ShapeName(star)).ToHashSet());

        int committed = 0;
        inspector.Committed += () => committed++;
        // The slider is moved twice before one Commit. The frames end at 8, one Committed event
        // fires, and one undo takes them back to 0.
        SliderBeside(inspector, Strings.BorderPt).Value = 6;
        SliderBeside(inspector, Strings.BorderPt).Value = 8;
        inspector.Commit();
        Assert.All(frames, f => Assert.Equal(8, f.BorderPt));
        Assert.Equal(1, committed);
        Assert.True(editor.Undo());
        Assert.All(editor.Project.Spreads[0].Items.Where(b => b.PhotoId != null), f => Assert.Equal(0, f.BorderPt));
        window.Close();
    });

    [Fact]
    public void TheColourPicker_TakesATypedHexOrACollageColour() => HeadlessUi.Run(async () =>
    {
        var owner = Host(new Panel());
        // The second collage colour does not parse and must not become a swatch.
        var picker = new ColorPickerWindow("#808080", ["#112233", "not a colour"]);
        var shown = picker.ShowDialog<string?>(owner);
        Dispatcher.UIThread.RunJobs();
        var hex = picker.GetVisualDescendants().OfType<TextBox>().First();
        Assert.Equal("#808080", hex.Text);

        // Hex typed without # is taken. ff8000 puts Red at 255 and Green at 0x80 = 128.
        hex.Text = "ff8000";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(255, SliderBeside(picker, Strings.Red).Value);
        Assert.Equal(128, SliderBeside(picker, Strings.Green).Value);
        // Blue 64 is 0x40, so the hex box is rewritten in upper case as #FF8040.
        SliderBeside(picker, Strings.Blue).Value = 64;
        Assert.Equal("#FF8040", hex.Text);

        // The collage's colours follow the basic ones; one that does not parse is left out.
        var swatches = picker.GetVisualDescendants().OfType<Border>().Where(b => b.Tag is string).ToList();
        Assert.Equal("#112233", swatches.Last().Tag);
        // A point 5 px inside the last swatch is translated into picker coordinates, so the press
        // lands on it.
        var at = swatches.Last().TranslatePoint(new Point(5, 5), picker)!.Value;
        picker.MouseDown(at, MouseButton.Left);
        picker.MouseUp(at, MouseButton.Left);

        // No screen can be read here, and the picker says so.
        Click(ButtonSaying(picker, Strings.PickFromScreen));
        // The message is only checked where the screen can't be read; elsewhere the button's
        // effect goes unchecked.
        if (!ScreenEyedropper.IsAvailable)
            Assert.Contains(Strings.ThisSystemCannotTakeAColourFromTheScreen, picker.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

        Click(ButtonSaying(picker, Strings.OK));
        // OK answers the colour picked from the swatch, and ResultHex keeps the same value after
        // closing.
        Assert.Equal("#112233", await shown);
        Assert.Equal("#112233", picker.ResultHex);
        owner.Close();
    });

    [Theory]
    [InlineData("#abc", "#AABBCC")]
    [InlineData("12AB34", "#12AB34")]
    [InlineData(" #80FF0000 ", "#FF0000")]
    [InlineData("#12345", null)]
    [InlineData("red", null)]
    [InlineData("", null)]
    public void AColourParses_OnlyFromHex(string text, string? expected) =>
        Assert.Equal(expected, ColorPickerWindow.Parse(text) is { } c ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : null);

    [Fact]
    public void TheGradientEditor_AnswersTheGradientSet_OrNothing() => HeadlessUi.Run(async () =>
    {
        var owner = Host(new Panel());
        // The fill starts solid, and OK turns it into a gradient that keeps both colours.
        var fill = new PageFill { Kind = "solid", Color1 = "#102030", Color2 = "#FFFFFF", Opacity1 = 1, Opacity2 = 1, Midpoint = 0.5 };
        var gradient = new GradientEditorWindow(fill, ["#102030"]);
        var shown = gradient.ShowDialog<PageFill?>(owner);
        Dispatcher.UIThread.RunJobs();
        gradient.FindControl<Slider>("AngleSlider")!.Value = 90;
        gradient.FindControl<Slider>("Opacity2Slider")!.Value = 0.25;
        // A midpoint of 0.99 comes back as 0.95, so the window holds the midpoint at or below
        // 0.95.
        gradient.FindControl<Slider>("MidpointSlider")!.Value = 0.99;
        Click(ButtonSaying(gradient, Strings.OK));
        var result = await shown;
        Assert.NotNull(result);
        Assert.Equal(("gradient", "#102030", "#FFFFFF", 90d, 0.25, 0.95), (result.Kind, result.Color1, result.Color2, result.Angle, result.Opacity2, result.Midpoint));

        // Cancel answers null whatever the fill was.
        var cancelled = new GradientEditorWindow(fill, []);
        var none = cancelled.ShowDialog<PageFill?>(owner);
        Dispatcher.UIThread.RunJobs();
        Click(ButtonSaying(cancelled, Strings.Cancel));
        Assert.Null(await none);
        owner.Close();
    });

    [Fact]
    public void TheCoverEditor_StartsFromTheLabsPsdTemplate_AndSavesTheCover() => HeadlessUi.Run(async () =>
    {
        var editor = Album(1);
        var templates = DesktopData.Folder();
        // 30 × 20 cm at 300 DPI, spine guides at 14 and 16 cm.
        new CoverTemplateStore(templates).ImportFromPsd(PsdFile.Write(3543, 2362, 300, (1654, true), (1890, true)));
        var owner = Host(new Panel());
        // Both pickers answer null, so nothing beyond the template goes into the cover.
        var cover = new CoverEditorWindow(editor.Project, templates, _ => Task.FromResult<string?>(null), () => Task.FromResult<BackgroundPhoto?>(null));
        var shown = cover.ShowDialog<Cover?>(owner);
        Dispatcher.UIThread.RunJobs();
        // The imported template is the only one and starts selected in the single combo box.
        Assert.Equal("Lab Cover 30x20", Assert.Single(cover.GetVisualDescendants().OfType<ComboBox>()).SelectionBoxItem);

        Click(ButtonSaying(cover, Strings.SaveCover));
        var saved = await shown;
        Assert.NotNull(saved);
        // The cover keeps the PSD's pixel size, dpi and both spine guides.
        Assert.Equal((3543, 2362, 300d, 2), (saved.WidthPx, saved.HeightPx, saved.Dpi, saved.Guides.Count));
        // The cover's single item spans the cover's full width, to three decimals.
        Assert.Equal(saved.WidthMm, Assert.Single(saved.Items).WidthMm, 3);
        owner.Close();
    });

    [Fact]
    public void TheBackgroundPhotoWindow_OffersTheAlbumsPhotos_AndTheCoverTextWindowEditsItsText() => HeadlessUi.Run(async () =>
    {
        var editor = Album(3);
        var owner = Host(new Panel());
        var loaded = new List<string>();
        // The loader records each photo it is asked for and gives no bitmap, so no image decoding
        // is needed.
        var window = new BackgroundPhotoWindow(editor.Project.Photos, photo => { loaded.Add(photo.Id); return Task.FromResult<Avalonia.Media.Imaging.Bitmap?>(null); });
        var chosen = window.ShowDialog<BackgroundPhoto?>(owner);
        Dispatcher.UIThread.RunJobs();
        // Tiles are the buttons tagged with a photo id, one per album photo in album order.
        var tiles = window.GetVisualDescendants().OfType<Button>().Where(b => b.Tag is string).ToList();
        Assert.Equal(editor.Project.Photos.Select(p => p.Id), tiles.Select(t => (string)t.Tag!));
        // Each photo's picture is requested once as the window opens, in the same order.
        Assert.Equal(editor.Project.Photos.Select(p => p.Id), loaded);
        // Clicking the second tile closes the window with that photo's id and file path.
        Click(tiles[1]);
        var photo = await chosen;
        Assert.Equal((editor.Project.Photos[1].Id, editor.Project.Photos[1].Path), (photo?.PhotoId, photo?.PhotoPath));

        var text = new TextItem { Text = "Anna & Tom", FontSizePt = 36, ColorHex = "#FFFFFF" };
        // The window edits the given text item itself and answers true on OK.
        var dialog = new CoverTextWindow(text, () => Array.Empty<string>());
        var done = dialog.ShowDialog<bool>(owner);
        Dispatcher.UIThread.RunJobs();
        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = "Anna & Tom, 2024";
        // The first toggle is bold: after OK the item is bold, and its font size stays at 36.
        dialog.GetVisualDescendants().OfType<ToggleButton>().First().IsChecked = true;
        Click(ButtonSaying(dialog, Strings.OK));
        Assert.True(await done);
        Assert.Equal(("Anna & Tom, 2024", true, 36d), (text.Text, text.Bold, text.FontSizePt));
        owner.Close();
    });
}
