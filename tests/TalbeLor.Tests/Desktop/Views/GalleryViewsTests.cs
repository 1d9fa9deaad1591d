/*
 * Headless UI tests for the photo gallery, the collage strip, grid and timeline, the zoom image,
 * and the photo and print preview windows. Each test runs inside HeadlessUi.Run. Most tests build
 * an album of small real JPEGs in a temporary folder with Album and show the control in a window
 * with Host. They then drive it with simulated mouse, key, button and drag events. Thumbnails,
 * previews and layout arrive asynchronously, so every wait goes through Pump, which runs
 * dispatcher jobs and render ticks until a condition holds and fails the test if it never does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using TalbeLor.Desktop;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Views;
using TalbeLor.Tests.Editor;
using TalbeLor.Tests.Services;
using Xunit;

namespace TalbeLor.Tests.Desktop.Views;

/// <summary>The gallery, the collage strip, grid and timeline, and the photo and print previews.</summary>
public sealed class GalleryViewsTests
{
    /// <summary>An album file with <paramref name="photos"/> real JPEGs built into two collages.</summary>
    private static AlbumSession Album(TempFolder folder, int photos)
    {
        var project = TestAlbum.Editor(photos, 2).Project;
        project.Album.Dpi = 60;
        foreach (var photo in project.Photos)
        {
            // Each photo is pointed at a real file in the temporary folder, because thumbnails,
            // previews and print resolution are read from these files.
            photo.Path = folder.File(photo.FileName);
            // Integer division to a tenth of the photo's pixel size keeps the files small, so a
            // 4000 x 3000 photo gets a 400 x 300 JPEG.
            using var bitmap = new SKBitmap(photo.WidthPx / 10, photo.HeightPx / 10);
            // The byte cast keeps only the low 8 bits of the red value, so a path length of 70
            // gives 2800, which wraps to 240.
            bitmap.Erase(new SKColor((byte)(photo.Path.Length * 40), 120, 200));
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
            File.WriteAllBytes(photo.Path, data.ToArray());
        }
        return AlbumSession.Create(folder.File("test.acalbum"), project);
    }

    /// <summary>
    /// Waits until layout has given the content a real width, so later TranslatePoint calls and hit
    /// tests see actual bounds.
    /// </summary>
    private static Window Host(Control content, double width = 900, double height = 600)
    {
        var window = new Window { Width = width, Height = height, Content = content };
        window.Show();
        Pump(() => content.Bounds.Width > 0);
        return window;
    }

    /// <summary>Runs the UI thread (and the render timer) until <paramref name="done"/> holds, for at most 10 s.</summary>
    private static void Pump(Func<bool> done)
    {
        // The limit is 500 rounds of 20 ms, about 10 s. The loop stops as soon as done holds. The
        // render timer is ticked by hand because headless rendering only advances when forced.
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Thread.Sleep(20);
        }
        // A condition still false after the last round fails the test here, instead of the test
        // asserting against a half-loaded view.
        Assert.True(done());
    }

    /// <summary>
    /// Cells are recognised by the type name of their Tag, compared as a string, so renaming that
    /// type breaks every gallery lookup.
    /// </summary>
    private static Border[] Cells(PhotoGallery gallery) =>
        gallery.GetVisualDescendants().OfType<Border>().Where(b => b.Tag?.GetType().Name == "CellParts").ToArray();

    private static void Click(Window window, Control target, Point? at = null, int times = 1)
    {
        // The default point is the target's centre. It is translated into window coordinates
        // because the headless mouse events are raised on the window.
        var point = target.TranslatePoint(at ?? new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        // Repeated presses at the same point count as a multi-click, so times: 2 makes a
        // double-click.
        for (var i = 0; i < times; i++)
        {
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
        }
    }

    /// <summary>The gallery cell of a photo, found by the file name its tip starts with.</summary>
    private static Border Cell(PhotoGallery gallery, string id) =>
        Cells(gallery).Single(c => ToolTip.GetTip(c) is string tip && tip.StartsWith(id + ".jpg\n"));

    /// <summary>Drags photo p05 in from the gallery and drops it at <paramref name="at"/>.</summary>
    private static void DropPhotos(Window window, Point at)
    {
        // Enter, over and drop are sent in order, as a real drag would send them. Each carries
        // photo p05 with the Copy effect.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(at, step, DragFormats.ForPhotos(["p05"]), DragDropEffects.Copy);
    }

    private static List<string> Visible(PhotoGallery gallery) => gallery.Visible.Select(p => p.Id).ToList();

    [Fact]
    public void Gallery_shows_the_photos_filters_them_and_marks_the_selection() => HeadlessUi.Run(() =>
    {
        using var folder = new TempFolder();
        var session = Album(folder, 6);
        var photos = session.Project.Photos;
        (photos[0].Rating, photos[1].Rating, photos[3].Rating) = (5, 3, 4);
        (photos[2].ColorLabel, photos[3].ColorLabel) = ("Red", "Blue");
        var gallery = new PhotoGallery();
        var window = Host(gallery);
        var changes = 0;
        gallery.ViewChanged += () => changes++;
        gallery.Show(session, new ThumbnailService(session));
        // Waits for all six cells and for each cell's first Image to have a source, so the
        // thumbnails have loaded before filtering.
        Pump(() => Cells(gallery).Length == 6 && Cells(gallery).All(c => c.GetVisualDescendants().OfType<Image>().First().Source is not null));

        // Upper-case "P01" still matches p01, so the name filter ignores case.
        gallery.NameFilter = "P01";
        Assert.Equal(["p01"], Visible(gallery));
        gallery.NameFilter = "";
        // A minimum rating of 4 keeps p00 (rated 5) and p03 (rated 4) and drops p01 (rated 3).
        gallery.MinRating = 4;
        Assert.Equal(["p00", "p03"], Visible(gallery));
        // Only p03 carries the Blue label, so adding that colour narrows the two rated photos to
        // one.
        gallery.ToggleColor("Blue");
        Assert.Equal(["p03"], Visible(gallery));
        Assert.True(gallery.FiltersActive);
        gallery.ClearFilters();
        Assert.Equal(6, gallery.Visible.Count);
        Assert.False(gallery.FiltersActive);
        Assert.Empty(gallery.ColorFilter);
        Assert.Equal(6, changes);

        // Nothing selected: nothing to mark. A click selects one photo, P marks it, again unmarks.
        Assert.Null(gallery.TogglePickOnSelection());
        var picks = 0;
        gallery.PicksChanged += () => picks++;
        // The cells are waited for again after ClearFilters so the click below lands on a rebuilt
        // cell.
        Pump(() => Cells(gallery).Length == 6);
        Click(window, Cell(gallery, "p02"));
        Assert.Equal(["p02"], gallery.SelectedIds);
        Assert.Equal((1, true), gallery.TogglePickOnSelection());
        Assert.True(photos[2].Picked);
        photos[4].Picked = true;
        gallery.ClearPicks();
        Assert.DoesNotContain(photos, p => p.Picked);
        // PicksChanged was subscribed after the null toggle, so the 2 are the pick of p02 and the
        // ClearPicks that unpicks p02 and p04.
        Assert.Equal(2, picks);

        // A filter that hides a selected photo drops it from the selection.
        gallery.MinRating = 5;
        // Only p00 is rated 5, so p02 is hidden and leaves the selection.
        Assert.Empty(gallery.SelectedIds);
        window.Close();
    });

    [Fact]
    public void Gallery_shift_click_selects_the_run_and_double_click_asks_for_the_preview() => HeadlessUi.Run(() =>
    {
        using var folder = new TempFolder();
        var session = Album(folder, 5);
        // With 80 px thumbnails, the point (40, 40) used for the shift-click lies inside a cell.
        var gallery = new PhotoGallery { ThumbnailSize = 80 };
        var window = Host(gallery);
        gallery.Show(session, new ThumbnailService(session));
        Pump(() => Cells(gallery).Length == 5);
        string? previewed = null;
        gallery.PreviewRequested += id => previewed = id;
        Click(window, Cell(gallery, "p01"));
        var shift = Cell(gallery, "p03").TranslatePoint(new Point(40, 40), window)!.Value;
        // Shift on the press extends the selection from the earlier click on p01 to p03, taking
        // p02 in between.
        window.MouseDown(shift, MouseButton.Left, RawInputModifiers.Shift);
        window.MouseUp(shift, MouseButton.Left, RawInputModifiers.Shift);
        Assert.Equal(["p01", "p02", "p03"], gallery.SelectedIds);
        gallery.Deselect(["p02"]);
        Assert.Equal(["p01", "p03"], gallery.SelectedIds);
        // Two clicks at one point make a double-click, which raises PreviewRequested with that
        // cell's photo.
        Click(window, Cell(gallery, "p04"), times: 2);
        Assert.Equal("p04", previewed);
        gallery.ClearSelection();
        Assert.Empty(gallery.SelectedIds);
        window.Close();
    });

    [Fact]
    public void Zoom_image_fits_shows_100_percent_and_keeps_its_size_when_swapped() => HeadlessUi.Run(() =>
    {
        var view = new ZoomImage();
        var window = Host(view, 400, 300);
        double zoom = 0;
        view.ZoomChanged += z => zoom = z;
        // At 96 DPI one pixel is one layout unit, so the zoom ratios below are plain pixel ratios.
        WriteableBitmap Picture(int w, int h) => new(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);

        // An 800 x 600 picture fits the 400 x 300 window at 400 / 800 = 0.5.
        view.Show(Picture(800, 600), keepView: false);
        Assert.Equal(0.5, zoom, 6);
        view.Actual();
        Assert.Equal(1, zoom, 6);
        // The full file at twice the pixels takes the thumbnail's place at the same size.
        view.Swap(Picture(1600, 1200));
        Assert.Equal(0.5, zoom, 6);
        // Fitting 1600 px into 400 px gives 0.25.
        view.Fit();
        Assert.Equal(0.25, zoom, 6);
        // A double-click goes to 100 % and the next one back to fit.
        Click(window, view, times: 2);
        Assert.Equal(1, zoom, 6);
        // (A little aside, so it is a new double-click and not a third click.)
        Click(window, view, new Point(220, 160), times: 2);
        Assert.Equal(0.25, zoom, 6);
        window.Close();
    });

    [Fact]
    public void Photo_preview_opens_on_the_chosen_photo_and_steps_to_the_next() => HeadlessUi.Run(() =>
    {
        using var folder = new TempFolder();
        var session = Album(folder, 3);
        // A damaged thumbnail of the photo it opens on is passed over for the full image.
        var opened = session.Project.Photos[1];
        // Three bytes replace the cached thumbnail of p01, so its decode fails and the preview
        // must load the full image instead.
        File.WriteAllBytes(session.Thumbnails.GetCachePath(opened.Path, opened.ExifOrientation)!, [1, 2, 3]);
        var owner = Host(new Panel());
        // Index 1 opens the preview on p01.
        var preview = new PhotoPreviewWindow(session.Project.Photos, 1, new ThumbnailService(session));
        preview.Show(owner);
        bool Shows(string text) => preview.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text);

        // A text ending in '%' is the zoom readout, which shows once an image is on screen.
        Pump(() => Shows("p01.jpg") && preview.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.EndsWith('%') == true));
        Assert.Contains("p01.jpg", preview.Title);
        // The Right arrow steps from index 1 to index 2, which is p02.
        preview.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        Pump(() => Shows("p02.jpg"));
        preview.Close();
        owner.Close();
    });

    [Fact]
    public void Print_preview_opens_on_the_collage_and_switches_modes() => HeadlessUi.Run(() =>
    {
        using var folder = new TempFolder();
        var session = Album(folder, 4);
        var owner = Host(new Panel());
        var preview = new PrintPreviewWindow(session.Project, 1);
        // The dialog task is discarded, not awaited, so the test keeps driving the UI while the
        // dialog is open.
        _ = preview.ShowDialog(owner);
        T Named<T>(string name) where T : Control => preview.FindControl<T>(name)!;
        // The window is idle when its busy panel is hidden and the page info has text.
        bool Idle() => !Named<Border>("BusyPanel").IsVisible && !string.IsNullOrEmpty(Named<TextBlock>("PageInfo").Text);

        Pump(Idle);
        // Collage index 1 of two shows as "2 / 2".
        Assert.Equal("2 / 2", Named<TextBlock>("PositionText").Text);
        Assert.Contains("accent", Named<Button>("FullButton").Classes);
        // The full-mode page info is kept so the switch to trimmed mode can be seen as a change of
        // that text.
        var full = Named<TextBlock>("PageInfo").Text;

        Named<Button>("TrimmedButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump(() => Idle() && Named<TextBlock>("PageInfo").Text != full);
        Assert.Contains("accent", Named<Button>("TrimmedButton").Classes);

        // The print resolution reads the originals; these small JPEGs print soft.
        Named<Button>("PrintButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waits until the resolution title has left its initial text, i.e. the originals have been
        // read.
        Pump(() => Idle() && Named<TextBlock>("ResolutionTitle").Text != TalbeLor.Desktop.Texts.Strings.Resolution);
        Assert.NotEqual(TalbeLor.Desktop.Texts.Strings.ReadyToPrint, Named<TextBlock>("ResolutionTitle").Text);
        preview.Close();
        owner.Close();
    });

    [Fact]
    public void Strip_grid_and_timeline_show_the_album_collages() => HeadlessUi.Run(async () =>
    {
        using var folder = new TempFolder();
        var session = Album(folder, 6);
        var thumbnails = new ThumbnailService(session);
        var previews = new CollagePreviews();
        previews.Reset(session, thumbnails);
        var strip = new CollageStrip();
        var grid = new CollageGrid { Columns = 4 };
        var timeline = new TimelineStrip();
        var panel = new DockPanel();
        DockPanel.SetDock(strip, Dock.Bottom);
        DockPanel.SetDock(timeline, Dock.Bottom);
        panel.Children.AddRange([strip, timeline, grid]);
        var window = Host(panel);

        strip.Show(session, thumbnails, 1);
        // Drawn is awaited first, then the two collage images are pumped for, since drawing and
        // loading happen at different times.
        await strip.Drawn;
        Pump(() => strip.GetVisualDescendants().OfType<Image>().Count(i => i.Source is not null) == 2);
        Assert.Equal(2, strip.TileCount);
        // Photos dropped on the middle of a strip tile are placed on that collage, not between.
        (int, bool, IReadOnlyList<string>)? onStrip = null;
        strip.PhotosDropped += (i, between, ids) => onStrip = (i, between, ids);
        var second = strip.GetVisualDescendants().OfType<Border>().Single(b => b.Tag is 1);
        // The drop point is the tile's horizontal middle, 30 px down, which the strip treats as on
        // the collage (between is false).
        DropPhotos(window, second.TranslatePoint(new Point(second.Bounds.Width / 2, 30), window)!.Value);
        Assert.Equal((1, false), (onStrip?.Item1, onStrip?.Item2));

        grid.Show(session, previews, 0);
        // Columns asks for 4, but only two collages exist, so only 2 columns are used.
        Assert.Equal(2, grid.ColumnsInUse);
        Pump(() => grid.GetVisualDescendants().OfType<Image>().Count(i => i.Source is not null) == 2);
        // Grid tiles carry their collage index as an int Tag, which sets them apart from other
        // Borders.
        var tiles = grid.GetVisualDescendants().OfType<Border>().Where(b => b.Tag is int).ToList();
        int? chosen = null, opened = null;
        (int, IReadOnlyList<string>)? dropped = null;
        grid.CollageChosen += i => chosen = i;
        grid.CollageOpened += i => opened = i;
        grid.PhotosDropped += (i, ids) => dropped = (i, ids);
        // A double-click on the second tile raises both CollageChosen and CollageOpened with index
        // 1.
        Click(window, tiles[1], times: 2);
        Assert.Equal((1, 1), (chosen, opened));
        var onFirst = tiles[0].TranslatePoint(new Point(20, 20), window)!.Value;
        DropPhotos(window, onFirst);
        Assert.Equal(0, dropped?.Item1);
        Assert.Equal(["p05"], dropped?.Item2);

        var editor = session.Editor;
        // The timeline gets one list of photo ids per spread, taken from the editor.
        timeline.Render(session, thumbnails, session.Project.Spreads.Select(s => (IReadOnlyList<string>)editor.TimelinePhotos(s)).ToList(), 0);
        // Timeline photo tiles carry a string Tag, so six such Borders mean one tile for each of
        // the six photos.
        Pump(() => timeline.GetVisualDescendants().OfType<Border>().Count(b => b.Tag is string) == 6);
        window.Close();
    });
}

