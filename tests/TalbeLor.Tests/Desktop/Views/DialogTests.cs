/*
 * Builds each dialog and window of the desktop app in a headless UI and fills in its boxes and
 * clicks its buttons. Each test then checks the answer the window closes with or the text it
 * shows. Album makes a real album on disk for the tests that need one. Answer opens a dialog
 * modally over a throwaway owner, runs the test's actions and requires the dialog to have closed
 * by then. Set and Click run the dispatcher's queued jobs after acting, so the window has caught
 * up before the next assertion reads it through Shown or FindControl.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Services.Art;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Proofing;
using TalbeLor.Services.Updates;
using Xunit;

namespace TalbeLor.Tests.Desktop.Views;

/// <summary>The dialogs and windows, each built the way the main window builds it, on an album
/// the test makes.</summary>
public class DialogTests
{
    [Fact]
    public void EachWindowOpensWithItsContent() => HeadlessUi.Run(async () =>
    {
        // One folder holds the photos, the album file and the licence store, so the test leaves
        // nothing elsewhere.
        var folder = DesktopData.Folder();
        var session = await Album(folder);
        var project = session.Project;
        var spread = project.Spreads[0];
        var store = new ProofingStore(AppPaths.DataDir);
        var design = new ArtDesignInfo { Id = "d1", Slug = "sea-light", Name = "Sea light", Kind = "page", PhotoFrames = 3, PublishedAt = DateTimeOffset.Now };
        // The licence gate keeps its state under this test's folder.
        var gate = new LicenseGate(new LicenseApiClient(), new LicenseStore(Path.Combine(folder, "licence")));
        // The window is expected to offer keeping the first 3, which is the number of ids given to
        // the plan.
        var plan = new MockupOverflowPlan(5, ["p00", "p01", "p02"], [(2, 2)], 0, 1);

        // Each window is paired with one text that must appear among its visible texts once it is
        // shown.
        var windows = new (Window Window, string Shows)[]
        {
            (new ActivationWindow(gate, "Your trial has ended"), string.Format(Strings.Device, DeviceIdentity.DeviceName)),
            (new ArtGalleryWindow([design], 2.0, _ => false, _ => Task.FromResult(true), (_, _) => Task.FromResult(true), false,
                (_, _) => Task.FromResult(true), collagePhotos: 3, events: new ArtEventLog(), installedVersion: _ => null), "Sea light"),
            (new ArtPresentationWindow(design, Strings.Download, true, Strings.AddThisDesignToYourTemplates), Strings.Download),
            (new ArtPublishDialog(string.Format(Strings.Design, 3), ["Summer"], [], Strings.SquarePages, 3), string.Format(Strings.Design, 3)),
            (new AutoAlbumWindow(project.Photos.Count, false, 0), Language.Count(project.Photos.Count, Strings.PhotoCountOne, Strings.PhotoCountOther)),
            (new MockupOverflowWindow(plan, 1, id => id + ".jpg"), string.Format(Strings.KeepOnlyTheFirstN, 3)),
            (new ProofingSendWindow(project, store), Language.Count(project.Spreads.Count, Strings.T1SpreadWillBeSent, Strings.SpreadsWillBeSent)),
            (new ProofingStatusWindow(() => project, store), "Seaside"),
            (new ProofingDashboardWindow(store, [session.FilePath], () => session.FilePath, () => project), "Seaside"),
            (new SelectionImportWindow(), Strings.FromTheClientSSelection),
            (new SocialExportWindow(project, spread, 1, new SocialExportChoice(SocialLayout.FullSpread, true, "Studio Mare", SignatureCorner.BottomRight),
                GalrevikMark.Bitmap), string.Format(Strings.CollageForSocialMedia, 1)),
            (new SupportTicketWindow("Ana", "ana@example.com"), "Ana"),
            (new TemplateNameDialog(string.Format(Strings.MyTemplate, 3), ["Summer"]), string.Format(Strings.MyTemplate, 3)),
            (new TextPromptWindow(Strings.YourStudioName, Strings.YourStudioName, "Studio Mare", Strings.Save), "Studio Mare"),
        };
        foreach (var (window, shows) in windows)
        {
            // Windows are shown and closed one at a time, so Shown only ever reads the window
            // under test.
            window.Show();
            // Running the queued jobs lets the window lay out and fill its texts before Shown
            // reads them.
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(shows, Shown(window));
            window.Close();
        }
        Assert.NotNull(GalrevikMark.Bitmap);
    });

    [Fact]
    public void NewAlbumWindowGivesTheAlbumToCreate() => HeadlessUi.Run(async () =>
    {
        var folder = DesktopData.Folder();
        // An empty file already holds the name, so creating Wedding has to pick another file name.
        File.WriteAllText(Path.Combine(folder, "Wedding.acalbum"), "");
        var created = await Answer<NewAlbum?>(new NewAlbumWindow(), w =>
        {
            Set(w, "NameBox", "Wedding"); Set(w, "FolderBox", folder);
            // The page is 250 mm wide; the spread is two pages, so its width comes back as 500 mm.
            Set(w, "WidthBox", "250"); Set(w, "HeightBox", "200"); Set(w, "DpiBox", "300");
            Set(w, "BleedBox", "3"); Set(w, "SafeBox", "12");
            Click(w, w.FindControl<Button>("CreateButton")!);
        });

        // An existing file is never overwritten; the new album starts as one empty collage.
        Assert.Equal(Path.Combine(folder, "Wedding (2).acalbum"), created!.FilePath);
        Assert.Equal("Wedding", created.Project.ProjectName);
        Assert.Equal(500, created.Project.Album.SpreadWidthMm);
        Assert.Equal(200, created.Project.Album.PageHeightMm);
        Assert.Equal(12, created.Project.Album.SafeMarginMm);
        // The new album holds exactly one collage.
        Assert.Single(created.Project.Spreads);

        // A page outside 50-1000 mm is refused and the window stays open.
        var window = new NewAlbumWindow();
        window.Show();
        // 20 mm is below the 50 mm minimum, so Create refuses.
        Set(window, "WidthBox", "20");
        Click(window, window.FindControl<Button>("CreateButton")!);
        Assert.True(window.IsVisible);
        Assert.Equal(Strings.CheckThePageSize501000MmAndDPI721200, window.FindControl<TextBlock>("ErrorText")!.Text);
        window.Close();
    });

    [Fact]
    public void CustomSizeWindowGivesTheSizeInMillimeters() => HeadlessUi.Run(async () =>
    {
        // Typed in centimeters, handed back in millimeters, with the preset's name.
        var size = await Answer<CustomSize?>(new CustomSizeWindow(300, 300, 300, 3, 10), w =>
        {
            // Cm is switched on before the sizes are typed, so 24 and 18,5 are read as
            // centimetres.
            w.FindControl<RadioButton>("UnitCm")!.IsChecked = true;
            // The comma in 18,5 is accepted as a decimal mark (185 mm), and the padded name is
            // trimmed.
            Set(w, "WidthBox", "24"); Set(w, "HeightBox", "18,5"); Set(w, "NameBox", " Lab 24x18 ");
            Click(w, Strings.UseThisSize);
        });
        // Bleed 3, safe margin 10 and dpi 300 come back unchanged from the window's constructor
        // arguments.
        Assert.Equal(new CustomSize(240, 185, 3, 10, 300, "Lab 24x18"), size);

        // A preset without a name, or a page without a width, is not taken.
        var window = new CustomSizeWindow(300, 300, 300, 3, 10);
        window.Show();
        Set(window, "NameBox", "");
        Click(window, Strings.UseThisSize);
        Assert.Equal(Strings.GiveThePresetAName, window.FindControl<TextBlock>("ErrorText")!.Text);
        // The name is still empty here, yet the size message wins, so the page size is checked
        // before the name.
        Set(window, "WidthBox", "");
        Click(window, Strings.UseThisSize);
        Assert.Equal(Strings.EnterThePageWidthAndHeight, window.FindControl<TextBlock>("ErrorText")!.Text);
        window.Close();
    });

    [Fact]
    public void ExportWindowGivesTheChosenOptions() => HeadlessUi.Run(async () =>
    {
        var album = AlbumSettings.CreateForPageSize(300, 200, 300);
        album.BleedMm = 3;
        // The window gets five collages, current collage 2 and the cover included. The pixel text
        // is 600 / 25.4 × 300 ≈ 7087 px, plus 2 × 35 px of bleed, which gives 7157.
        var options = await Answer<ExportOptions?>(new ExportWindow(5, 2, true, album), w =>
        {
            // 600 x 200 mm at 300 dpi and 3 mm (35 px) of bleed on every side.
            Assert.Contains("7157", w.FindControl<TextBlock>("OutputPixelText")!.Text);
            w.FindControl<RadioButton>("FormatTiff")!.IsChecked = true;
            w.FindControl<RadioButton>("ColorAdobeRgb")!.IsChecked = true;
            w.FindControl<RadioButton>("RangeCustom")!.IsChecked = true;
            // The range is typed backwards and past the end. It comes back ordered and clamped to
            // the five collages, as 3 to 5.
            Set(w, "RangeFrom", "9"); Set(w, "RangeTo", "3");
            Click(w, Strings.Export);
        });
        Assert.Equal(ExportFormat.Tiff, options!.Format);
        Assert.Equal(ExportColorSpace.AdobeRgb, options.ColorSpace);
        // The cover stays included, as given to the constructor, when a range is chosen.
        Assert.True(options.IncludeCover);
        Assert.Equal([3, 4, 5], options.SpreadIndices);

        // PDF is always sRGB; one collage only starts on that collage, without the cover.
        options = await Answer<ExportOptions?>(new ExportWindow(5, 2, true, album, currentOnly: true), w =>
        {
            // Adobe RGB is picked before PDF, so the assertion shows PDF overriding an earlier
            // colour choice.
            w.FindControl<RadioButton>("ColorAdobeRgb")!.IsChecked = true;
            w.FindControl<RadioButton>("FormatPdf")!.IsChecked = true;
            Click(w, Strings.Export);
        });
        Assert.Equal((ExportFormat.Pdf, ExportColorSpace.Srgb, false), (options!.Format, options.ColorSpace, options.IncludeCover));
        // Only the current collage, number 2, is exported.
        Assert.Equal([2], options.SpreadIndices);
    });

    [Fact]
    public void SelectionImportWindowGivesTheClientsPhotosAndTheMisses() => HeadlessUi.Run(async () =>
    {
        var folder = DesktopData.Folder();
        // Three real photos are written, so the client's list has files to match.
        foreach (var name in new[] { "p01.jpg", "p02.jpg", "p03.jpg" }) DesktopData.Photo(Path.Combine(folder, name), 60, 40);
        var selection = await Answer<SelectionImport?>(new SelectionImportWindow(), w =>
        {
            // The first text box takes the folder and the second the client's list.
            var boxes = w.GetLogicalDescendants().OfType<TextBox>().ToList();
            boxes[0].Text = folder;
            // Commas and semicolons both separate entries. The bare 1 comes back as p01.jpg, and
            // 99 matches nothing.
            boxes[1].Text = "p03.jpg, 1; 99";
            // The last radio button is the choice that comes back as Automatic.
            w.GetLogicalDescendants().OfType<RadioButton>().Last().IsChecked = true;
            Dispatcher.UIThread.RunJobs();
            Click(w, Strings.Next);
        });
        // In the client's order; what nothing answers comes along to be reported.
        Assert.Equal([Path.Combine(folder, "p03.jpg"), Path.Combine(folder, "p01.jpg")], selection!.Matched);
        Assert.Equal(["99"], selection.Missing);
        Assert.True(selection.Automatic);
    });

    [Fact]
    public void LayoutPickerListsTheLayoutsForTheCollage() => HeadlessUi.Run(async () =>
    {
        var session = await Album(DesktopData.Folder());
        var editor = session.Editor;
        var spread = editor.Project.Spreads[0];
        int count = spread.Items.Count;
        // The first layout offered for this many photos is applied, so the collage has a known
        // current layout.
        var first = editor.PresentableLayouts(spread, count)[0];
        editor.ApplyLayout(spread, first.Id);
        // The added layout carries a design text. Building its preview must still not fire
        // DesignTextsApplied, which fontOffers counts.
        editor.Layouts.Add(new LayoutDefinition { Id = "titled", Name = "Titled", Slots = first.Slots, Texts = [new TextItem { Text = "Seaside" }] });
        var options = editor.PresentableLayouts(spread, count, LayoutFilter.All);
        var photos = editor.PhotoAspects(spread, count);
        var album = session.Project.Album;
        double pageAspect = PageAspectFit.PageAspect(album.SpreadWidthMm, album.PageHeightMm);
        // Disliking the second option is what later hides it in the picker and sets its card's
        // opinion.
        editor.Preferences.Set(options[1].Id, TemplateOpinion.Disliked);
        // Each frame's photo, position and width are recorded, to show later that building the
        // previews changed nothing.
        var before = spread.Items.Select(b => (b.PhotoId, b.XMm, b.WidthMm)).ToList();
        int fontOffers = 0;
        editor.DesignTextsApplied += _ => fontOffers++;
        // Each choice is built in category order, and each builds its own preview with this
        // collage's photos.
        var choices = LayoutCatalog.InCategoryOrder(options).Select(layout => new LayoutChoice(layout, photos, pageAspect, editor, spread)).ToList();

        // The collage's own layout is the current one; each card shows it with this collage's photos.
        Assert.Equal(spread.LayoutId, Assert.Single(choices, c => c.IsCurrent).LayoutId);
        // Every preview fills exactly as many frames with photos as the collage has items.
        Assert.All(choices, c => Assert.Equal(count, c.Preview.Items.Count(b => b.PhotoId != null)));
        Assert.Equal(TemplateOpinion.Disliked, choices.Single(c => c.LayoutId == options[1].Id).Opinion);
        // The pictures are made on copies, quietly: the collage itself is as it was.
        Assert.Equal(before, spread.Items.Select(b => (b.PhotoId, b.XMm, b.WidthMm)));
        Assert.Equal(0, fontOffers);

        // The picker gets callbacks that write opinions and the filter back to the editor.
        var picker = new LayoutPickerWindow(choices, count, session.Project, new ThumbnailService(session), LayoutMatcher.Summary(photos),
            (id, opinion) => editor.Preferences.Set(id, opinion), editor.Filter, filter => editor.Filter = filter);
        picker.Show();
        Dispatcher.UIThread.RunJobs();
        // The picture checks wait until the previews are drawn, not just until the window's jobs
        // have run.
        await picker.PreviewsDrawn;
        // The hidden layout is kept out of the count, under its own closed row.
        Assert.Contains(Language.Count(choices.Count - 1, Strings.ArrangementCountOne, Strings.ArrangementCountOther), picker.FindControl<TextBlock>("SubText")!.Text);
        Assert.Contains(string.Format(Strings.HiddenByYou, 1), Shown(picker));
        // Every choice has an image, the hidden one included; only the count in the subtitle
        // leaves it out.
        Assert.Equal(choices.Count, picker.GetLogicalDescendants().OfType<Image>().Count());
        picker.Close();
    });

    [Fact]
    public void UpdateAndNewsWindowsGiveTheUsersChoice() => HeadlessUi.Run(async () =>
    {
        var update = new UpdateInfo("2.4.0", "https://downloads.example/2.4.0", "Faster export.", false);
        // Skip is only offered for an update that isn't forced; the last constructor value is the
        // forced flag.
        Assert.Equal(UpdateChoice.Skip, await Answer<UpdateChoice>(new UpdateAvailableWindow(update, "2.3.1"), w =>
        {
            Assert.Contains("Faster export.", Shown(w));
            Click(w, Strings.SkipThisVersion);
        }));
        // A required update can't be skipped; closing the window means later.
        Assert.Equal(UpdateChoice.Later, await Answer<UpdateChoice>(new UpdateAvailableWindow(update with { Forced = true, ReleaseNotes = "" }, "2.3.1"), w =>
        {
            Assert.DoesNotContain(Strings.SkipThisVersion, Shown(w));
            Assert.Contains(Strings.NoNotesForThisVersion, Shown(w));
            w.Close();
        }));

        var newest = new ArtDesignInfo { Name = "Sea light", Kind = "album" };
        // The window is given three album mock-ups and shows that count in words.
        Assert.Equal(ArtNewsChoice.Mute, await Answer<ArtNewsChoice?>(new ArtNewsWindow(newest, 3), w =>
        {
            Assert.Contains(Language.Count(3, Strings.AlbumMockUpCountOne, Strings.AlbumMockUpCountOther), Shown(w));
            Click(w, Strings.DonTTellMeAboutNewDesigns);
        }));
        Assert.Equal(ArtNewsChoice.Open, await Answer<ArtNewsChoice?>(new ArtNewsWindow(newest, 1), w => Click(w, Strings.OpenART)));
        // Closing the window without a button gives null rather than a choice.
        Assert.Null(await Answer<ArtNewsChoice?>(new ArtNewsWindow(newest, 1), w => w.Close()));
    });

    [Fact]
    public void ActivationWindowShowsItsFormAndTheServersRefusal() => HeadlessUi.Run(async () =>
    {
        // Opened with an empty message, the window shows the e-mail form and no info border.
        var window = new ActivationWindow(new LicenseGate(new LicenseApiClient(), new LicenseStore(DesktopData.Folder())), "");
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.FindControl<Control>("EmailPanel")!.IsVisible);
        Assert.False(window.FindControl<Control>("InfoBorder")!.IsVisible);
        var status = window.FindControl<TextBlock>("StatusText")!;

        Set(window, "EmailBox", "not an address");
        // The address is refused on the window, and the message is set by the time the click's
        // jobs have run.
        Click(window, window.FindControl<Button>("SendCodeButton")!);
        Assert.Equal(Strings.EnterAValidEmail, status.Text);

        // The licence stand-in refuses every key: the window says so and stays open.
        Click(window, window.FindControl<Button>("ModeToggle")!);
        Set(window, "KeyBox", "talb-0000-0000");
        Click(window, window.FindControl<Button>("ActivateButton")!);
        // This waits at most 200 × 25 ms = 5 s while the status still says the key is being
        // activated.
        for (int i = 0; i < 200 && status.Text == Strings.Activating; i++) await Task.Delay(25);
        Assert.NotEqual(Strings.Activating, status.Text);
        // After the refusal the window stays open and Activate can be pressed again.
        Assert.True(window.IsVisible && window.FindControl<Button>("ActivateButton")!.IsEnabled);
        window.Close();
    });

    /// <summary>An album as the program makes one: photo files in a folder, imported into a new
    /// album beside them, built into two collages.</summary>
    private static async Task<AlbumSession> Album(string folder, int count = 6)
    {
        // Even-numbered photos are landscape 90×60 and odd ones portrait 60×90, each with its own
        // red level; photo 3, for example, gets 120.
        for (int i = 0; i < count; i++)
            DesktopData.Photo(Path.Combine(folder, $"p{i:00}.jpg"), i % 2 == 0 ? 90 : 60, i % 2 == 0 ? 60 : 90, new SKColor((byte)(40 * i), 120, 200));
        // The album file goes in the photo folder itself with square 300 mm pages, so importing
        // the folder brings in the photos.
        var session = AlbumSession.Create(Path.Combine(folder, "Seaside.acalbum"),
            new AlbumProject { ProjectName = "Seaside", Album = AlbumSettings.CreateForPageSize(300, 300) });
        await PhotoImporter.ImportAsync(session, [folder]);
        session.Editor.BuildAutoAlbum(new AutoBuildPlan(2, true, true, AutoDensity.Medium));
        return session;
    }

    /// <summary>Opens the dialog over a main window, lets <paramref name="act"/> work it, and gives
    /// what it closed with.</summary>
    private static async Task<T> Answer<T>(Window dialog, Action<Window> act)
    {
        var owner = new Window();
        owner.Show();
        // ShowDialog's task completes with the value the dialog is closed with.
        var answer = dialog.ShowDialog<T>(owner);
        Dispatcher.UIThread.RunJobs();
        // The dialog's jobs run before act, so its controls are laid out and bound when the test
        // starts working them.
        act(dialog);
        Dispatcher.UIThread.RunJobs();
        // The test's actions must have closed the dialog by now; otherwise the await below could
        // wait forever.
        Assert.True(answer.IsCompleted);
        owner.Close();
        return await answer;
    }

    /// <summary>Every text the window shows: its visible texts, labels and boxes.</summary>
    internal static string Shown(Window window) => string.Join("\n", window.GetLogicalDescendants().OfType<Control>()
        .Where(c => c.IsEffectivelyVisible)
        .Select(c => c switch { TextBlock t => t.Text, ContentControl { Content: string s } => s, TextBox b => b.Text, _ => null }));

    private static void Set(Window window, string box, string text)
    {
        // A misspelt box name gives a NullReferenceException here, not a quiet no-op.
        window.FindControl<TextBox>(box)!.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Only a visible button whose content is exactly this string matches, and First throws when
    /// there is none.
    /// </summary>
    internal static void Click(Window window, string label) =>
        Click(window, window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, label) && b.IsEffectivelyVisible));

    internal static void Click(Window window, Button button)
    {
        // Raising the click event skips pointer handling, and the jobs it queues run before the
        // test goes on.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
