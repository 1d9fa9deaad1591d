/*
 * Drives the desktop app headlessly through export, client proofing, the owner chip and the ART
 * design gallery. Each test opens a MainWindow inside HeadlessUi.Run and acts only through routed
 * click events, key presses, menus and the windows the main window owns. Press raises a click and
 * pumps the UI thread. WaitFor polls OwnedWindows through Until until a window of the wanted type
 * and state appears, Rows opens a menu so its items exist, and Pick answers the managed file
 * chooser. Tests that replace LicenseState.Current set it back to null in a finally block.
 * PublishAsync seeds the server with three designs whose slugs the ART tests search for and act
 * on.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;
using TalbeLor.Services.Art;
using TalbeLor.Services.Licensing;
using TalbeLor.Tests.StandIn;
using Xunit;
using static TalbeLor.Tests.Desktop.MainWindowTests;
using static TalbeLor.Tests.Desktop.Views.DialogTests;

namespace TalbeLor.Tests.Desktop.Jobs;

/// <summary>Output, client proofing and ART, each reached from the main window as a
/// user reaches it, behind the self-test licence, against the stand-in server.</summary>
[Collection("LicenceState")]
public class OutputProofingArtJobsTests
{
    /// <summary>
    /// Exports the whole album for print, then reaches the second collage's tile menu for a print
    /// export of that collage alone and a social-media export, and ends in the print preview.
    /// </summary>
    [Fact]
    public void Export_ForPrint_OneCollage_ForSocialMedia_AndThePrintPreview()
    {
        // The print export below expects two spread files from this album, so the count passed
        // here and the asserted file names must agree.
        var album = Album(DesktopData.Folder(), 2);
        var print = DesktopData.Folder();
        var social = DesktopData.Folder();
        HeadlessUi.Run(() =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            Press(window.FindControl<Button>("ExportButton")!);
            Click(WaitFor<ExportWindow>(window), Strings.Export);
            // The folder chooser is answered with the print folder, which the summary then names
            // and which must hold exactly the exported files.
            Pick(window, print);
            var summary = WaitFor<InfoDialog>(window);
            // The expected text is built with the same formats the app uses: the spread count
            // worded by SpreadCountOther for 2, the JPG format and the target folder.
            Assert.Contains(string.Format(Strings.AsFilesIn, string.Format(Strings.SpreadCountOther, 2), "JPG", print), Shown(summary));
            Click(summary, Strings.Close);
            // The names are sorted so that directory enumeration order cannot fail the comparison;
            // exactly these two files may be present.
            Assert.Equal(["Seaside_spread_001.jpg", "Seaside_spread_002.jpg"], Directory.GetFiles(print).Select(Path.GetFileName).Order());

            // The second collage's tile: its print export opens on that collage alone.
            var strip = window.FindControl<CollageStrip>("Strip")!;
            // The strip's tiles are searched only after its Drawn work is pumped to completion;
            // before that the context menus may not exist yet.
            Pump(strip.Drawn);
            // Tiles are recognised by a context menu that holds the print-export entry for a
            // single collage; ElementAt(1) takes the second such control, which is the second
            // collage.
            var tile = strip.GetVisualDescendants().OfType<Control>()
                .Where(c => c.ContextMenu?.Items.OfType<MenuItem>().Any(i => (string?)i.Header == Strings.ExportThisCollagePrint) == true).ElementAt(1);
            Choose(tile.ContextMenu!.Items, Strings.ExportThisCollagePrint);
            var dialog = WaitFor<ExportWindow>(window);
            // RangeCurrent being checked shows that the export dialog opened limited to the
            // collage the menu came from.
            Assert.True(dialog.FindControl<RadioButton>("RangeCurrent")!.IsChecked);
            Click(dialog, Strings.Cancel);

            // The same tile's menu is reused; the dialog's heading must name collage 2.
            Choose(tile.ContextMenu.Items, Strings.ExportForSocialMediaBeta);
            Assert.Contains(string.Format(Strings.CollageForSocialMedia, 2), Shown(WaitFor<SocialExportWindow>(window)));
            Click(WaitFor<SocialExportWindow>(window), Strings.Export2);
            Pick(window, social);
            Click(WaitFor<InfoDialog>(window, d => Shown(d).Contains(Strings.ReadyToShare)), Strings.Close);
            // SKCodec reads only the image header; the long side must be 2048 whether the export
            // came out landscape or portrait.
            using (var codec = SKCodec.Create(Path.Combine(social, "Seaside_collage-02_social.jpg")))
                Assert.Equal(2048, Math.Max(codec.Info.Width, codec.Info.Height));

            // Ctrl+Shift+P opens the print preview, whose page indicator must start at 1 of 2.
            window.KeyPress(Key.P, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.P, null);
            var preview = WaitFor<PrintPreviewWindow>(window);
            Assert.Contains("1 / 2", Shown(preview));
            preview.Close();
            window.Close();
        });
    }

    /// <summary>
    /// A trial licence hides Export and shows Buy, yet Ctrl+E still reaches the export path and
    /// must end in a refusal with no export window.
    /// </summary>
    [Fact]
    public void Export_OfAnAlbumWithoutCredits_StopsAtTheUnlock_TheStandInRefuses()
    {
        var album = Album(DesktopData.Folder(), 1);
        HeadlessUi.Run(() =>
        {
            // LicenseState.Current is global state, so it is replaced with a fresh random trial
            // key and restored in the finally block even when an assert fails.
            LicenseState.Current = new StoredLicense { Key = "TRIAL-" + Guid.NewGuid().ToString("N"), LicenseType = "trial" };
            try
            {
                var window = Open(new MainWindow { OpenOnStart = album });
                Assert.True(window.FindControl<Button>("BuyButton")!.IsVisible);
                Assert.False(window.FindControl<Button>("ExportButton")!.IsVisible);
                window.KeyPress(Key.E, RawInputModifiers.Control, PhysicalKey.E, null);
                var refusal = WaitFor<InfoDialog>(window);
                Assert.Contains(Strings.ThisAlbumCanTGoOut, Shown(refusal));
                refusal.Close();
                // Pumping lets the closed refusal leave OwnedWindows; an empty list then proves
                // that no export window was opened behind it.
                Pump();
                Assert.Empty(window.OwnedWindows);
                window.Close();
            }
            finally { LicenseState.Current = null; }
        });
    }

    /// <summary>
    /// The studio name typed into the owner chip's prompt is stored and shown again by a second
    /// MainWindow.
    /// </summary>
    [Fact]
    public void OwnerChip_RemembersTheStudioName_ForTheNextStart()
    {
        HeadlessUi.Run(() =>
        {
            var window = Open(new MainWindow());
            // A random suffix keeps a name stored by an earlier run from satisfying the asserts.
            var name = "Studio " + Guid.NewGuid().ToString("N")[..6];
            Press(window.FindControl<Button>("OwnerChip")!);
            var prompt = WaitFor<TextPromptWindow>(window);
            // The spaces around the name are typed on purpose: the chip must show it trimmed.
            prompt.GetLogicalDescendants().OfType<TextBox>().Single().Text = " " + name + " ";
            Click(prompt, Strings.Save);
            Assert.Equal(name, Text(window, "OwnerChipText"));
            window.Close();
            // A fresh window can only show this name if it was stored when Save was clicked.
            var next = Open(new MainWindow());
            Assert.Equal(name, Text(next, "OwnerChipText"));
            next.Close();
        });
    }

    /// <summary>
    /// Sends the album for client approval, reads the review token, uploads a changed collage as
    /// revision 2, follows a client approval written on the server, and marks the album as sent to
    /// print.
    /// </summary>
    [Fact]
    public void Proofing_Send_Numbers_Status_Upload_Dashboard_LiveBadge_AndPrinted()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(() =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            var proofing = Menu(window, Strings.Proofing);
            Choose(Rows(proofing), Strings.SendForClientApproval);
            var form = WaitFor<ProofingSendWindow>(window);
            // The form's text boxes are addressed by their position in logical order, so
            // reordering the form shifts these indexes.
            var boxes = form.GetLogicalDescendants().OfType<TextBox>().ToList();
            (boxes[1].Text, boxes[2].Text, boxes[3].Text, boxes[4].Text) = ("Ana", "ana@example.com", "Studio Mare", "me@studio.example");
            // The sixth box is filled only when it is visible.
            if (boxes[5].IsEffectivelyVisible) boxes[5].Text = "proof-key";
            Click(form, Strings.SendForApproval);
            // The send has finished once a Done button appears in the form.
            Until(() => form.GetLogicalDescendants().OfType<Button>().Any(b => Equals(b.Content, Strings.Done)));
            // The token is the last path segment of the last box's text after trailing slashes are
            // cut; a value ending in /abc/ gives abc.
            var token = boxes.Last().Text!.TrimEnd('/').Split('/').Last();
            Click(form, Strings.Done);
            Assert.Equal(TalbeLor.Core.Texts.EngineStrings.AwaitingReview, Text(window, "ProofBadgeText"));
            // The album file on disk must already contain the token, so the send saved the album.
            Assert.Contains(token, File.ReadAllText(album));

            // The client's photo numbers, drawn on the collage (nothing picked out yet).
            Choose(Rows(proofing), Strings.ShowClientPhotoNumbers);
            var spread = window.FindControl<SpreadView>("Spread")!;
            // The values are sorted before comparing, so the order of the photo-to-number map does
            // not matter; three photos are numbered 1 to 3.
            Assert.Equal([1, 2, 3], spread.ProofNumbers!.Values.Order());
            Pump();

            // A changed collage goes up as revision 2; "Show" on spread 2 goes to that collage.
            Press(window.FindControl<Button>("MirrorButton")!);
            Choose(Rows(proofing), Strings.ProofingStatus);
            // The status window loads asynchronously, so the wait lasts until its rows show the
            // SpreadPages text for 2, 3 and 4.
            var status = WaitFor<ProofingStatusWindow>(window, w => Shown(w).Contains(string.Format(Strings.SpreadPages, 2, 3, 4)));
            Click(status, Strings.UploadNewVersion);
            Click(WaitFor<InfoDialog>(status), Strings.Upload);
            // Done once the status is fetched again and the rows rebuilt: Refresh is free again.
            Until(() => Shown(status).Contains(string.Format(Strings.Revision, 2))
                && status.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, Strings.Refresh)).IsEnabled);
            // The second Show text block belongs to the row of spread 2; Pump lays it out so that
            // TranslatePoint has real bounds.
            var show = status.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Text == Strings.Show).ElementAt(1);
            Pump();
            // The mouse goes down and up at a point just inside the text block, in the status
            // window's coordinates, so hit testing picks the target as it would for a user.
            var at = show.TranslatePoint(new Point(3, 3), status)!.Value;
            status.MouseDown(at, MouseButton.Left);
            status.MouseUp(at, MouseButton.Left);
            Assert.Equal(string.Format(Strings.CollageOf, 2, 2), Text(window, "CollageText"));
            status.Close();

            Choose(Rows(proofing), Strings.ProofingDashboard);
            // The dashboard fills asynchronously; the wait lasts until it lists revision 2.
            var dashboard = WaitFor<ProofingDashboardWindow>(window, w => Shown(w).Contains(string.Format(Strings.Rev, 2)));
            Assert.Contains("Seaside", Shown(dashboard));
            dashboard.Close();

            // The client approves on the stand-in: the album opened again follows, and can go to print.
            var stored = Path.Combine(StandInHost.DataDir, "proofing", token, "session.json");
            // The server's stored session is edited as text; the replace only works if the JSON
            // holds exactly "status":"sent" with no spaces, and otherwise the badge wait times
            // out.
            File.WriteAllText(stored, File.ReadAllText(stored).Replace("\"status\":\"sent\"", "\"status\":\"approved\""));
            // Opening the album again makes the window fetch the proofing status, and the album
            // file then records the approval.
            window.OpenAlbum(album);
            Until(() => Text(window, "ProofBadgeText") == TalbeLor.Core.Texts.EngineStrings.ApprovedReadyToPrint);
            Assert.Contains("approved", File.ReadAllText(album));
            Choose(Rows(proofing), Strings.ProofingStatus);
            // Mark as sent to print is enabled only once the approved status has loaded, so the
            // wait includes IsEnabled.
            status = WaitFor<ProofingStatusWindow>(window, w => w.GetLogicalDescendants().OfType<Button>().Any(b => Equals(b.Content, Strings.MarkAsSentToPrint) && b.IsEnabled));
            Click(status, Strings.MarkAsSentToPrint);
            // The confirmation dialog's button carries the same label as the status window's.
            Click(WaitFor<InfoDialog>(status), Strings.MarkAsSentToPrint);
            Until(() => Text(window, "ProofBadgeText") == TalbeLor.Core.Texts.EngineStrings.SentToPrint);
            window.Close();
        });
    }

    /// <summary>
    /// Installs a free design, carts a paid one, applies the free one to the open collage while
    /// keeping its photos, and then uses the album mock-up for the whole album.
    /// </summary>
    [Fact]
    public void ArtGallery_Browse_Install_UseOnTheCollage_Cart_Mockup_AndTheChores()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow { OpenOnStart = album });
            // Three designs are published first, so the gallery search for their ids finds them.
            var (page, paid, book) = await PublishAsync();
            var gallery = OpenGallery(window, page);
            var sea = Card(gallery, page);
            // Download installs the free design; the toast names it, and the card's button turns
            // into a disabled Installed.
            Press(In(sea, Strings.Download));
            Until(() => Text(window, "ToastText") == string.Format(Strings.AddedToYourTemplates, Name(page)));
            Assert.False(In(sea, Strings.Installed).IsEnabled);

            // A paid design goes into the cart, and the cart to the browser.
            var gold = Card(gallery, paid);
            // The paid design is not installed, so it cannot be used on the collage yet.
            Assert.False(In(gold, Strings.UseOnThisCollage).IsEnabled);
            Press(In(gold, Strings.AddToCart));
            Assert.True(gallery.FindControl<Control>("CartBar")!.IsVisible);
            Press(gallery.FindControl<Button>("PayButton")!);
            Assert.Equal(Strings.FinishPayingInTheBrowser, gallery.FindControl<TextBlock>("FooterText")!.Text);

            // On the open collage, with its photos kept; its font is missing here, so it is offered.
            Press(In(sea, Strings.UseOnThisCollage));
            // The gallery hides, so the missing-font dialog opens on the main window rather than
            // on the gallery.
            Click(WaitFor<InfoDialog>(gallery), Strings.KeepThePhotos);
            var font = WaitFor<InfoDialog>(window, d => Shown(d).Contains(Strings.AFontIsMissing));
            Assert.Equal(string.Format(Strings.IsOnCollageFilledWithYourPhotos, Name(page), 1), Text(window, "ToastText"));
            Assert.False(gallery.IsVisible);
            Click(font, Strings.Later);
            // The server's usage log is polled rather than read once, since the use event is not
            // written at once.
            Until(() => Kept("events.json").Contains(page));

            // Opened again, the installed free design is claimed; a mock-up lays out the whole album.
            gallery = OpenGallery(window, page);
            // The claim for the installed free design shows up in owned.json only after the
            // gallery opens again.
            Until(() => Kept("owned.json").Contains(page));
            // Album mock-ups are listed under the AlbumsTab, where the book card is.
            gallery.FindControl<RadioButton>("AlbumsTab")!.IsChecked = true;
            Press(In(Card(gallery, book), Strings.UseForThisAlbum));
            Click(WaitFor<InfoDialog>(gallery), Strings.UseThisMockUp);
            Until(() => !gallery.IsVisible);
            Assert.Equal(string.Format(Strings.IsInPlaceDragYourPhotosOntoItsCollages, "Harbour", 2), Text(window, "ToastText"));
            window.Close();
        });
    }

    [Fact]
    public void ArtAlbum_FromAFolder_ThenADesignLink_AndMyOwnTemplateSavedAndRemoved()
    {
        var photos = Path.Combine(DesktopData.Folder(), "wedding");
        // Eight small photos, two more than the mock-up's six frames, so the toast's count of 6
        // shows that the extras stay out.
        for (int i = 0; i < 8; i++) DesktopData.Photo(Path.Combine(photos, $"w{i}.jpg"), 60, 40);
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow());
            var (page, _, book) = await PublishAsync();
            // The button is found by its tooltip text alone, which must match exactly once.
            Press(window.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == Strings.PickAFolderOfPhotosAndAnARTWholeAlbumMockUp));
            Pick(window, photos);
            var created = WaitFor<NewAlbumWindow>(window);
            // The new album is created in a fresh folder, apart from the photos.
            created.FindControl<TextBox>("FolderBox")!.Text = DesktopData.Folder();
            Press(created.FindControl<Button>("CreateButton")!);
            var gallery = WaitFor<ArtGalleryWindow>(window);
            gallery.FindControl<TextBox>("SearchBox")!.Text = Id(book);
            Press(In(Card(gallery, book), Strings.BuildMyAlbumWithIt));
            Click(WaitFor<InfoDialog>(gallery), Strings.BuildTheAlbum);
            // Six frames take the first six of the eight photos.
            Until(() => Text(window, "ToastText") == string.Format(Strings.AlbumBuiltOnCollagesPhotosSaveItWhenYouLike, "Harbour", 2, 6));

            // The mock-up's text uses a font that is not installed, so the font offer is dismissed
            // with Later.
            Click(WaitFor<InfoDialog>(window, d => Shown(d).Contains(Strings.AFontIsMissing)), Strings.Later);

            // A talbelor:// link (Windows registers the scheme; here the link is handed on as a later start would).
            ArtLinks.Find(["talbelor://design/" + page]);
            gallery = WaitFor<ArtGalleryWindow>(window);
            Assert.Equal(Name(page), gallery.FindControl<TextBlock>("ShelfTitle")!.Text);
            gallery.Close();

            // The self-test licence publishes nothing: those entries stay out of the menu.
            var template = Menu(window, Strings.Template);
            // Publishing entries are absent under the self-test licence; saving as a template is
            // still offered.
            Assert.DoesNotContain(Rows(template).OfType<MenuItem>(), i => (string?)i.Header == Strings.PublishThisCollageToART2);
            Choose(Rows(template), Strings.SaveThisCollageAsMyTemplate);
            var naming = WaitFor<TemplateNameDialog>(window);
            naming.FindControl<TextBox>("NameBox")!.Text = "Mine " + Id(page);
            Click(naming, Strings.SaveTemplate);
            // The 3 in the toast matches the three frames of the collage being saved.
            Assert.Equal(string.Format(Strings.SavedItComesFirstInLayoutsForPhotos, "Mine " + Id(page), 3), Text(window, "ToastText"));
            Choose(Rows(template), Strings.LayoutsForThisCollage2);
            var picker = WaitFor<LayoutPickerWindow>(window);
            // The tile is the one bordered element with a context menu that shows the template's
            // name; Single fails if it is missing or duplicated.
            var tile = picker.GetLogicalDescendants().OfType<Border>()
                .Single(b => b.ContextMenu != null && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Mine " + Id(page)));
            Choose(tile.ContextMenu!.Items, Strings.DeleteThisTemplate);
            Click(WaitFor<InfoDialog>(picker), Strings.DeleteTemplate);
            // The deleted template's tile is hidden rather than removed from the tree.
            Assert.False(tile.IsVisible);
            picker.Close();
            window.Close();
        });
    }

    /// <summary>
    /// The ART news window, reached through the private ArtNewsAsync, opens the gallery, which asks
    /// for an album when none is open.
    /// </summary>
    [Fact]
    public void ArtNews_AfterTheGate_OpensTheGallery()
    {
        HeadlessUi.Run(async () =>
        {
            var window = Open(new MainWindow());
            await PublishAsync();
            // The gate a licence passes calls it; behind the self-test licence it is called the same way.
            var news = (Task)typeof(MainWindow).GetMethod("ArtNewsAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(window, null)!;
            Assert.Contains(Strings.OpenART, Shown(WaitFor<ArtNewsWindow>(window)));
            Click(WaitFor<ArtNewsWindow>(window), Strings.OpenART);
            Pump(news);
            // With no album open, the gallery says it needs one.
            Assert.Equal(Strings.OpenOrCreateAnAlbumFirstARTDesignsAreMadeFor, Text(window, "ToastText"));
            window.Close();
        });
    }

    /// <summary>
    /// A publisher licence shows the publish entries; a collage and the whole album are published
    /// and then checked in the catalogue fetched straight from the server.
    /// </summary>
    [Fact]
    public void Publishing_ByAPublisher_PutsTheCollageAndTheAlbumInTheGallery()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(async () =>
        {
            // IsPublisher is what makes the two publish entries appear in the Template menu; the
            // licence is reset in the finally block.
            LicenseState.Current = new StoredLicense { Key = "PUB-" + Guid.NewGuid().ToString("N"), IsPublisher = true };
            try
            {
                var window = Open(new MainWindow { OpenOnStart = album });
                var template = Menu(window, Strings.Template);
                // A six-character id keeps the published names unique between runs.
                var id = Guid.NewGuid().ToString("N")[..6];
                foreach (var (entry, name) in new[] { (Strings.PublishThisCollageToART2, "Pub " + id), (Strings.PublishThisAlbumToARTAsAMockUp, "Book " + id) })
                {
                    Choose(Rows(template), entry);
                    var form = WaitFor<ArtPublishDialog>(window);
                    form.FindControl<TextBox>("NameBox")!.Text = name;
                    Click(form, Strings.Publish);
                    // The toast may still be null, hence the null-conditional check; the loop
                    // moves on once the toast names this entry.
                    Until(() => Text(window, "ToastText")?.Contains(name) == true);
                }
                var listed = await new ArtApiClient().GetCatalogAsync();
                Assert.Equal("page", listed.Single(d => d.Name == "Pub " + id).Kind);
                // The album entry must report itself as an album of two spreads, as the
                // two-collage album was published.
                Assert.Equal((true, 2), listed.Where(d => d.Name == "Book " + id).Select(d => (d.IsAlbum, d.SpreadCount)).Single());
                // The slug checked is the published name lowercased with a hyphen, the same form
                // that Id and Name read back.
                Assert.True(AlbumSession.Art.IsInstalled("pub-" + id));
                window.Close();
            }
            finally { LicenseState.Current = null; }
        });
    }

    /// <summary>A free page design (three frames, a text in a font this computer lacks), a paid
    /// one and a free two-collage mock-up, published on the stand-in; gives their slugs.</summary>
    private static async Task<(string Page, string Paid, string Book)> PublishAsync()
    {
        var dir = DesktopData.Folder();
        // The id goes into every name and into the font family, so searches by id find only this
        // run's designs and the font is never installed.
        var id = Guid.NewGuid().ToString("N")[..6];
        var preview = DesktopData.Photo(Path.Combine(dir, "preview.jpg"), 60, 30);
        // A local function returns a new layout on each call, so the album's two spreads are
        // separate objects.
        LayoutDefinition Page() => new()
        {
            Id = "sea", Name = "Sea", AuthoredAspect = 2.0,
            Slots = [new() { X = 50, Y = 100, W = 400, H = 800 }, new() { X = 550, Y = 100, W = 400, H = 380 }, new() { X = 550, Y = 520, W = 400, H = 380 }],
            Texts = [new TextItem { Text = "Summer", FontFamily = "Nowhere Sans " + id }],
            Fonts = [new FontLink { Family = "Nowhere Sans " + id, Url = "https://fonts.example/nowhere" }],
        };
        ArtPackageFile.Write(Path.Combine(dir, "page.layonart"), Page());
        ArtPackageFile.WriteAlbum(Path.Combine(dir, "book.layonart"), new AlbumDesign { Name = "Harbour", AuthoredAspect = 2.0, Spreads = [Page(), Page()] });
        // A price in cents, with 0 for free; the kind chooses the package file and a spread count
        // of 2 for an album and 1 for a page.
        async Task<string> One(string name, int cents, string kind) => (await new ArtApiClient().PublishAsync(new ArtPublishRequest(
            name + " " + id, "Summer", "", 2.0, cents, null, Path.Combine(dir, kind == "album" ? "book.layonart" : "page.layonart"),
            preview, kind, kind == "album" ? 2 : 1, [], []))).Slug;
        // The three designs are published one after another, and the slugs are returned in the
        // order page, paid, album.
        return (await One("Sea light", 0, "page"), await One("Gold", 499, "page"), await One("Harbour", 0, "album"));
    }

    /// <summary>What the ART stand-in keeps in a file of its data folder (the claims, the usage events).</summary>
    private static string Kept(string file) =>
        File.Exists(Path.Combine(StandInHost.DataDir, "art", file)) ? File.ReadAllText(Path.Combine(StandInHost.DataDir, "art", file)) : "";

    /// <summary>
    /// The last hyphen-separated segment; "sea-light-1a2b3c" gives "1a2b3c", the run id.
    /// </summary>
    private static string Id(string slug) => slug.Split('-').Last();

    /// <summary>
    /// Capitalises the first segment and joins all of them with spaces: "sea-light-1a2b3c" gives
    /// "Sea light 1a2b3c", the published name. It needs a non-empty first segment.
    /// </summary>
    private static string Name(string slug) => string.Join(' ', slug.Split('-').Select((w, i) => i == 0 ? char.ToUpper(w[0]) + w[1..] : w));

    private static ArtGalleryWindow OpenGallery(MainWindow window, string slug)
    {
        // The first button whose content is the ART label opens the gallery.
        Press(window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, Strings.ART)));
        var gallery = WaitFor<ArtGalleryWindow>(window);
        // Searching by the run id narrows the cards to this run's designs; Pump lets the filter
        // apply.
        gallery.FindControl<TextBox>("SearchBox")!.Text = Id(slug);
        Pump();
        return gallery;
    }

    /// <summary>The gallery's card of a design, found by its name.</summary>
    private static Control Card(Window gallery, string slug) => gallery.GetLogicalDescendants().OfType<Border>()
        .First(b => b.Width == 304 && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == Name(slug)));

    /// <summary>
    /// Picks a card's button by its exact content; a button whose content is not that string is not
    /// matched.
    /// </summary>
    private static Button In(Control card, string label) => card.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, label));

    /// <summary>
    /// Single fails when the menu has no header with this text or has more than one.
    /// </summary>
    private static MenuItem Menu(MainWindow window, string header) =>
        window.FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>().Single(m => (string?)m.Header == header);

    /// <summary>The rows of a menu after File, built as it opens.</summary>
    private static IEnumerable<object?> Rows(MenuItem menu)
    {
        // The submenu is opened and pumped so that its items are built, then closed again; the
        // list returned is a snapshot taken while it was open.
        menu.IsSubMenuOpen = true;
        Pump();
        var rows = menu.Items.ToList();
        menu.IsSubMenuOpen = false;
        return rows;
    }

    /// <summary>
    /// Matches the header text exactly once; separators and other non-MenuItem rows are skipped.
    /// </summary>
    private static void Choose(IEnumerable<object?> rows, string header) => Press(rows.OfType<MenuItem>().Single(i => (string?)i.Header == header));

    private static void Press(Control control)
    {
        // Raises the click routed event directly instead of simulating the pointer, using
        // MenuItem's click event for menu items, then pumps so the handlers' work runs.
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Pump();
    }

    /// <summary>Answers the file dialog the window opened: goes to the folder and takes it.</summary>
    private static void Pick(Window owner, string folder)
    {
        // The file dialog is recognised as an owned window whose DataContext is the managed
        // chooser's view model.
        var chooser = (ManagedFileChooserViewModel)WaitFor<Window>(owner, w => w.DataContext is ManagedFileChooserViewModel).DataContext!;
        // Navigate followed by Ok, with a pump after each, picks the folder itself as the result.
        chooser.Navigate(folder, null);
        Pump();
        chooser.Ok();
        Pump();
    }

    /// <summary>
    /// Returns the first owned window of type T that passes ready, or any window of type T when
    /// ready is null.
    /// </summary>
    private static T WaitFor<T>(Window owner, Func<T, bool>? ready = null) where T : Window
    {
        T? found = null;
        // The assignment inside the condition keeps the window that was found, so no second search
        // is needed after the wait.
        Until(() => (found = owner.OwnedWindows.OfType<T>().FirstOrDefault(w => ready?.Invoke(w) ?? true)) != null);
        return found!;
    }

    /// <summary>Runs the UI thread until the condition holds (at most 30 s).</summary>
    private static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // The assert fails the test after 30 s with "timed out" instead of spinning forever.
            Assert.True(clock.ElapsedMilliseconds < 30000, "timed out");
            Pump();
            // Each round pumps the UI thread and then sleeps 15 ms, which gives background work
            // and timers time to finish.
            Thread.Sleep(15);
        }
    }
}
