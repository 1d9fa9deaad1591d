using System.IO;
using Avalonia.Controls;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services.Licensing;
using TalbeLor.Core.Models;
using TalbeLor.Services.Art;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    public static bool SkipLicenseGate { get; set; }

    /// <summary>
    /// Places a downloaded ART design as a new spread in the CURRENT book, like "new from template". If
    /// this design is already installed as a collage asset, re-uses it.
    /// </summary>
    private async Task<bool> UseArtCollageAsync(ArtDesignInfo design, Window owner)
    {
        // A collage design needs an open spread to go onto.
        if (Editor is not { } editor || CurrentSpread is null)
        {
            ShowToast(Strings.OpenACollageFirstTheDesignGoesOntoIt);
            return false;
        }
        // Napred instaliranog seta (šablon koji je nastao iz njega ili zadnji preuzeti).
        var layout = editor.Layouts.FirstOrDefault(l => l.Kind == LayoutKind.Art
                                                      && string.Equals(l.ArtSlug, design.Slug, StringComparison.OrdinalIgnoreCase));
        if (layout is null)
        {
            try
            {
                var target = Path.Combine(AlbumSession.Art.DownloadsFolder, design.Slug + ".layonart");
                await new ArtApiClient().DownloadPackageAsync(design, target);
                layout = AlbumSession.Art.Install(target, design.Slug, design.Version);
                // The installed layout replaces any entry with the same identity in the editor.
                editor.ReplaceLayout(layout);   // tako došlo ili osvježeno
            }
            catch (Exception ex)
            {
                Log.Error("ART: install failed for " + design.Slug, ex);
                await InfoDialog.Show(owner, "ART", string.Format(Strings.TheDesignCouldnTBeDownloaded, ex.Message));
                return false;
            }
        }

        return await PlaceDesignOnCollageAsync(layout, owner, design.Name);
    }

    /// <summary>
    /// Places an ART album mock-up in the open album, in place of its collages. If the album already has
    /// content, the user confirms first because their work will be replaced.
    /// </summary>
    private async Task<bool> UseArtAlbumAsync(ArtDesignInfo design, Window owner)
    {
        // An album mock-up needs an open session.
        if (_session is null || Editor is null) return false;

        // Any spread with photos, texts or elements counts as content. An empty album is replaced
        // without asking.
        var hasContent = _session.Project.Spreads.Count(s => s.Items.Count > 0 || s.Texts.Count > 0 || s.Elements.Count > 0) > 0;
        if (hasContent && !await InfoDialog.Confirm(
                owner, string.Format(Strings.UseForThisAlbum2, design.Name),
                string.Format(Strings.MockupTakesThePlaceOfCollages, design.SpreadCount, Language.Count(_session.Project.Spreads.Count, Strings.CollageCountOne, Strings.CollageCountOther)),
                InfoIllustration.None, Strings.UseThisMockUp, Strings.Cancel))
            return false;

        TalbeLor.Core.Models.AlbumDesign mockup;
        try
        {
            var target = Path.Combine(AlbumSession.Art.DownloadsFolder, design.Slug + ".layonart");
            await new ArtApiClient().DownloadPackageAsync(design, target);
            mockup = AlbumSession.Art.ReadAlbum(target, design.Slug);
        }
        catch (Exception ex)
        {
            Log.Error("ART: album mock-up failed for " + design.Slug, ex);
            await InfoDialog.Show(owner, "ART", string.Format(Strings.TheMockUpCouldnTBeDownloaded, ex.Message));
            return false;
        }

        // The mock-up replaces the album's collages only after the download and read succeed. On
        // failure, nothing has changed.
        AfterEdit(Editor.ApplyAlbumDesign(mockup), true, null);
        ShowToast(string.Format(Strings.IsInPlaceDragYourPhotosOntoItsCollages, mockup.Name, mockup.Spreads.Count));
        return true;
    }

    /// <summary>
    /// Quietly checks whether ART has a design newer than the last one the user has been told about.
    /// Nothing new or no network — nothing shown.
    /// </summary>
    private async Task ArtNewsAsync()
    {
        if (_artPrefs.Muted) return;                           // the user switched the check off
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(6));         // let the library finish loading first
            var catalog = await new ArtApiClient().GetCatalogAsync();
            var newest = catalog.OrderByDescending(d => d.PublishedAt).FirstOrDefault();
            // Nothing is shown if the catalog is empty or the newest design is not newer than the
            // last one announced.
            if (newest is null || (_artPrefs.LastAnnounced is { } seen && newest.PublishedAt <= seen)) return;

            // If nothing was ever announced, every design counts as new.
            var count = catalog.Count(d => _artPrefs.LastAnnounced is not { } last0 || d.PublishedAt > last0);
            // Closing the window without a choice gives the default value, which is neither Mute
            // nor Open.
            var choice = (await new ArtNewsWindow(newest, count).ShowDialog<ArtNewsChoice?>(this)).GetValueOrDefault();
            // This is recorded before acting on the choice, so the same design is never announced
            // twice, even if the user simply closed the window.
            _artPrefs.MarkAnnounced(newest.PublishedAt);       // announced once — wherever the person went next
            if (choice == ArtNewsChoice.Mute)
                _artPrefs.Mute();                              // and checked no longer in the meantime
            else if (choice == ArtNewsChoice.Open)
                await OpenArtGalleryAsync(albums: newest.IsAlbum);
        }
        catch (Exception ex)
        {
            Log.Error("ART: startup check failed", ex);        // quietly
        }
    }

    /// <summary>
    /// True for our own templates and for installed ART designs.
    /// </summary>
    private bool CanRemoveTemplate(string layoutId) =>
        _session is { } s
        && (s.OwnTemplateIds.Contains(layoutId)
            || s.Editor.Layouts.FirstOrDefault(l => l.Id == layoutId) is { Kind: LayoutKind.Art, ArtSlug: { } slug }
               && AlbumSession.Art.IsInstalled(slug));

    /// <summary>
    /// Removes one of our own templates or an installed ART design, after the user confirms: from the editor
    /// and from the stored templates.
    /// </summary>
    private async Task<bool> RemoveTemplateAsync(string layoutId, Window owner)
    {
        var session = _session;
        if (session is null) return false;
        var layout = session.Editor.Layouts.FirstOrDefault(l => l.Id == layoutId);
        // The permission is checked again here, because the layout list may have changed since the
        // menu was shown.
        if (layout is null || !CanRemoveTemplate(layoutId)) return false;
        var isArt = layout.Kind == LayoutKind.Art;

        if (!await InfoDialog.Confirm(owner, isArt ? Strings.RemoveThisDesign2 : Strings.DeleteThisTemplate2,
                string.Format(Strings.WillBeRemovedFromYourTemplates, layout.Name) +
                (isArt ? Strings.YouCanDownloadItAgainFromART : ""), InfoIllustration.None, isArt ? Strings.RemoveDesign : Strings.DeleteTemplate, Strings.Keep, true))
            return false;

        // The template is removed from the editor before its stored copy is deleted. Own templates
        // are re-saved without it, while ART designs are deleted from the library.
        session.Editor.ForgetTemplate(layoutId);             // from the editor — gone from the user’s visible lists
        if (isArt) AlbumSession.Art.Remove(layout.ArtSlug);  // the library's copy
        else
        {
            session.OwnTemplateIds.Remove(layoutId);
            session.SaveOwnTemplates();
        }
        session.MarkDirty();
        return true;
    }

    /// <summary>
    /// If the design has TEXTS which require a font and which is NOT INSTALLED on this computer → a message with the font name
    /// and a link to its page (Google Fonts or other), because otherwise the texts are shown in a different way.
    /// </summary>
    private async void OfferMissingFonts(LayoutDefinition layout)
    {
        // Font families are read once, and names are compared ignoring case.
        var installed = SKFontManager.Default.GetFontFamilies();
        foreach (var family in layout.Texts.Select(t => t.FontFamily).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each family is offered at most once for as long as this window lives. A font that is
            // already installed is never added to the offered set.
            if (installed.Contains(family, StringComparer.OrdinalIgnoreCase) || !_fontsOffered.Add(family))
                continue;

            var link = layout.Fonts.FirstOrDefault(f => string.Equals(f.Family, family, StringComparison.OrdinalIgnoreCase))?.Url;
            // Without a download link, only a toast is shown and no dialog appears.
            if (string.IsNullOrWhiteSpace(link))
            {
                ShowToast(string.Format(Strings.TheFontIsNotInstalledItsTextsShowInThe, family));
                continue;
            }
            if (await InfoDialog.Confirm(this, Strings.AFontIsMissing,
                    string.Format(Strings.ThisDesignSTextsUseWhichIsNotInstalledOnThis, family),
                    InfoIllustration.None, Strings.OpenDownloadPage, Strings.Later)
                && Uri.TryCreate(link, UriKind.Absolute, out var uri))
                await Launcher.LaunchUriAsync(uri);
        }
    }

    private static string ShapeLabelOf(double aspect)
    {
        // The aspect here is spread width over page height. Half of it is one page's shape, so 2.0
        // means square pages. Within ±0.1 of 1 counts as square; for example, 1.9 to 2.2 gives
        // square.
        var kind = Math.Abs(aspect / 2 - 1) <= 0.1 ? Strings.SquarePages : (aspect / 2 < 1 ? Strings.PortraitPages : Strings.LandscapePages);
        return string.Format(Strings.Spread1, kind, aspect);
    }

    /// <summary>
    /// Collections already used by ART designs — for quick choice instead of retyping.
    /// </summary>
    private List<string> KnownArtCollections() =>
        Editor?.Layouts
              .Where(l => l.Kind == LayoutKind.Art && !string.IsNullOrWhiteSpace(l.Category))
              .Select(l => l.Category!)
              .Distinct(StringComparer.OrdinalIgnoreCase)
              .OrderBy(c => c)
              .ToList() ?? [];

    /// <summary>
    /// Publish the current collage to GALREVIK ART (publisher).
    /// </summary>
    private async Task PublishCollageAsync()
    {
        // Only publishers with an open collage reach this point. Otherwise it returns silently.
        if (!LicenseState.IsPublisher || _session is not { } session || Editor is not { } editor || CurrentSpread is not { } spread)
            return;

        var design = editor.CaptureDesign(spread);
        // A collage with no frames is refused before any network call is made.
        if (design.Slots.Count == 0)
        {
            await InfoDialog.Show(this, Strings.PublishToART, Strings.TheCurrentCollageHasNoFramesToPublish);
            return;
        }

        // Without an authored aspect, 2.0 is assumed, which means square pages.
        var aspect = design.AuthoredAspect ?? 2.0;
        var fonts = spread.Texts.Select(t => t.FontFamily).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A null category list from the server stays null and is passed on like that.
        var categories = (await new ArtApiClient().GetCategoriesAsync(Language.Current))?.Where(c => c.In(false)).ToList();
        var form = await new ArtPublishDialog(string.Format(Strings.Design, design.Slots.Count), KnownArtCollections(), fonts, ShapeLabelOf(aspect), design.Slots.Count, 0, null, categories)
            .ShowDialog<ArtPublishForm?>(this);
        if (form is null) return;

        design.Name = form.Name;
        design.Category = form.Collection;
        design.Description = form.Description;
        design.Fonts = form.Fonts;

        // Each publish uses a unique temporary folder, so parallel or repeated publishes never
        // overwrite each other's files.
        var staging = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galrevik-art", Guid.NewGuid().ToString("N"))).FullName;
        var packagePath = Path.Combine(staging, "design.layonart");
        var previewPath = Path.Combine(staging, "preview.jpg");
        try
        {
            ArtPackageFile.Write(packagePath, design);
            RenderPreviewJpeg(session.Project, spread, previewPath, pixelWidth: 1400);
        }
        catch (Exception ex)
        {
            Log.Error("ART: packaging failed", ex);
            await InfoDialog.Show(this, Strings.PublishToART, string.Format(Strings.TheDesignCouldnTBePackaged, ex.Message));
            return;
        }

        ShowBusy(Strings.PublishingToART);
        try
        {
            var result = await new ArtApiClient().PublishAsync(
                new ArtPublishRequest(form.Name, form.Collection, form.Description, aspect, form.PriceCents, form.ExistingSlug, packagePath, previewPath, "page", 1, form.Showcase, form.Categories));

            // The published package is installed under the slug and version returned by the
            // server, so the local copy matches the gallery.
            editor.ReplaceLayout(AlbumSession.Art.Install(packagePath, result.Slug, result.Version));   // tako došlo i osvježeno
            HideBusy();
            ShowToast(string.Format(Strings.PublishedToARTV, result.Name, result.Slug, result.Version));
        }
        catch (Exception ex)
        {
            // The busy indicator is hidden before the error dialog, so it is never left over the
            // dialog.
            HideBusy();
            Log.Error("ART: publish failed", ex);
            await InfoDialog.Show(this, Strings.PublishToART, string.Format(Strings.PublishingFailed, ex.Message));
        }
    }

    /// <summary>
    /// Presentation pictures of the album for ART: the cover (if it's filled) and up to six pictures in all,
    /// the rest from collages with photos. Rendered on the user's machine; the server only takes files.
    /// </summary>
    private static List<string> RenderAlbumShowcase(TalbeLor.Core.Models.AlbumProject project)
    {
        var staging = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galrevik-art", "showcase-" + Guid.NewGuid().ToString("N"))).FullName;
        var paths = new List<string>();
        try
        {
            using var cache = new TalbeLor.Rendering.PreviewPhotoCache(1600);
            var renderer = new TalbeLor.Rendering.SpreadRenderer(cache);

            if (project.Cover is { WidthPx: > 0 } cover && cover.Items.Any(b => b.PhotoId is not null))
            {
                var coverPath = Path.Combine(staging, "cover.jpg");
                using var image = renderer.RenderCover(project, cover, new TalbeLor.Rendering.ExportOptions(), new List<string>());
                // The scale is capped at 1.0 so narrow covers are never enlarged. A 3200 px cover
                // becomes 1600 px.
                var scale = Math.Min(1.0, 1600.0 / image.Width);
                using var small = image.Resize(new SKImageInfo((int)(image.Width * scale), (int)(image.Height * scale)), new SKSamplingOptions(SKFilterMode.Linear));
                // If the resize fails, the full-size image is saved.
                SaveJpeg(small ?? image, coverPath);
                paths.Add(coverPath);
            }

            var forArt = project.Spreads
                .Where(s => s.Items.Any(b => b.PhotoId is not null))
                .Take(6 - paths.Count)
                .Select((s, i) => (s, i));
            foreach (var (spread, n) in forArt)
            {
                var path = Path.Combine(staging, $"collage-{n + 1}.jpg");
                using var image = renderer.RenderPreview(project, spread, 1600);
                SaveJpeg(image, path);
                paths.Add(path);
            }
        }
        catch (Exception ex)
        {
            // Pictures already written before the failure are still returned.
            Log.Error("ART: presentation pictures", ex);   // picture is optional, so we're not bothering anyone
        }
        return paths;
    }

    private static void SaveJpeg(SKBitmap bitmap, string path)
    {
        using var img = SKImage.FromBitmap(bitmap);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, 88);
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }

    /// <summary>
    /// JPEG preview of one spread for the gallery, at the given pixel width.
    /// </summary>
    private static void RenderPreviewJpeg(TalbeLor.Core.Models.AlbumProject project, TalbeLor.Core.Models.Spread spread, string path, int pixelWidth)
    {
        using var cache = new TalbeLor.Rendering.PreviewPhotoCache(1200);
        using var image = new TalbeLor.Rendering.SpreadRenderer(cache).RenderPreview(project, spread, pixelWidth);
        using var img = SKImage.FromBitmap(image);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, 88);
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }

    /// <summary>
    /// JPEG of an album model: up to six spreads, two side by side (aspect ratio kept), in rows.
    /// </summary>
    private static void RenderAlbumPreviewJpeg(TalbeLor.Core.Models.AlbumProject project, string path)
    {
        const int canvasW = 1400, canvasH = 1050, gap = 28;
        var spreads = project.Spreads.Take(6).ToList();
        // A single spread gets the full width instead of half the canvas.
        var columns = spreads.Count == 1 ? 1 : 2;
        // This is ceiling division. For example, 5 spreads in 2 columns give 3 rows. With no
        // spreads, rows is 0 and the height term in the cell calculation divides by zero.
        var rows = (spreads.Count + columns - 1) / columns;
        // The page height is floored at 1 mm, so a zero height cannot divide by zero. The aspect
        // is width over height of a whole spread.
        var spreadAspect = project.Album.SpreadWidthMm / Math.Max(1d, project.Album.PageHeightMm);
        // The cell width is the smaller of the width that fits the columns and the width that lets
        // the rows fit the height. Example: with 6 spreads, 2 columns and 3 rows at aspect 2.0,
        // the width limit is (1400-84)/2 = 658 and the height limit is (1050-112)/3*2 ≈ 625, so
        // cell ≈ 625 and cellH ≈ 312.7.
        var cell = Math.Min((canvasW - (columns + 1) * gap) / (double)columns, (canvasH - (rows + 1) * gap) / (double)rows * spreadAspect);
        var cellH = cell / spreadAspect;
        // This centres the grid horizontally: what is left after the cells and the inner gaps is
        // split evenly on both sides.
        var left0 = (canvasW - (columns * cell + (columns - 1) * gap)) / 2;
        var top0 = (canvasH - (rows * cellH + (rows - 1) * gap)) / 2;

        using var cache = new TalbeLor.Rendering.PreviewPhotoCache(900);
        var renderer = new TalbeLor.Rendering.SpreadRenderer(cache);
        using var surface = SKSurface.Create(new SKImageInfo(canvasW, canvasH));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(238, 235, 230));
        using var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 60), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6), IsAntialias = true };
        for (int n = 0; n < spreads.Count; n++)
        {
            var x = (float)(left0 + (n % columns) * (cell + gap));
            var y = (float)(top0 + (n / columns) * (cellH + gap));
            // The shadow is offset 2 px right and 4 px down and drawn before the spread, so the
            // spread covers all of it except the blurred edge.
            canvas.DrawRect(SKRect.Create(x + 2, y + 4, (float)cell, (float)cellH), shadow);
            // The spread is rendered at the rounded-up cell width so it is never scaled up when
            // drawn into the cell.
            using var image = renderer.RenderPreview(project, spreads[n], (int)Math.Ceiling(cell));
            canvas.DrawBitmap(image, SKRect.Create(x, y, (float)cell, (float)cellH));
        }
        using var snap = surface.Snapshot();
        using var data = snap.Encode(SKEncodedImageFormat.Jpeg, 88);
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }
}
