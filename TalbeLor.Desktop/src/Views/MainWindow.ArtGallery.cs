/*
 * Drives the ART design gallery, the layout picker for the current collage spread, and placing a
 * design onto that spread, all from the main window. Opening the gallery starts the category and
 * owned-collection reads, then awaits the catalog; if the catalog fails, the window shows a dialog
 * and stops. The gallery gets callbacks for install, album use, collage use and payment, which run
 * back into this window. Layout and design changes go through the editor for the current spread,
 * and each result is stamped with the current index before AfterEdit. Fingerprinting recomputes
 * prints from thumbnails and writes back any that changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
using TalbeLor.Desktop.Services;
using TalbeLor.Rendering;
using TalbeLor.Services;
using TalbeLor.Services.Art;
using TalbeLor.Services.Licensing;
using TalbeLor.Storage;
using TalbeLor.Desktop.Texts;
using Avalonia.Controls;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hashes each placed photo's thumbnail on a worker thread; photos with no thumbnail service,
    /// no bytes or no print are skipped, so the list can be shorter than the placed photos.
    /// </summary>
    private async Task<List<string>> FingerprintAllAsync(AlbumSession session)
    {
        List<PhotoAsset> placed = AlbumIdentity.PlacedPhotos(session.Project);
        List<string> prints = new List<string>(placed.Count);
        bool repaired = false;
        foreach (PhotoAsset photo in placed)
        {
            byte[] bytes = _thumbnails != null ? await _thumbnails.GetAsync(photo) : null;
            string print = bytes != null ? await Task.Run(() => TalbeLor.Desktop.Controls.PhotoFingerprint.Of(bytes)) : null;
            if (print == null) continue;
            prints.Add(print);
            // Stored fingerprints that differ are overwritten here, but the session is marked
            // dirty only once, after the loop.
            if (photo.Fingerprint != print) { photo.Fingerprint = print; repaired = true; }
        }
        // The session is marked dirty only when a print changed, so a pass that changes nothing
        // leaves it clean.
        if (repaired) session.MarkDirty();
        return prints;
    }

    private async Task OpenArtGalleryAsync(string focus = null, bool albums = false)
    {
        AlbumSession session = _session;
        if (session is null) { ShowToast(Strings.OpenOrCreateAnAlbumFirstARTDesignsAreMadeFor); return; }

        var api = new ArtApiClient();
        ShowBusy(Strings.OpeningART);
        // Both reads are independent, and both decide what the gallery opens with.
        Task<List<ArtCategoryInfo>> categoriesTask = api.GetCategoriesAsync(Language.Current);
        Task<List<ArtOwnedDesign>> ownedTask = api.GetCollectionAsync();

        List<ArtDesignInfo> designs;
        // If the catalog fails, the method returns without awaiting the category and collection
        // tasks already started.
        try { designs = await api.GetCatalogAsync(); }
        catch (Exception error)
        {
            HideBusy();
            Log.Error("ART: catalog failed", error);
            await InfoDialog.Show(this, Strings.ARTIsOutOfReach, Strings.TheGalleryCouldnTBeLoadedCheckTheInternet, InfoIllustration.None);
            return;
        }

        List<ArtOwnedDesign> owned = await ownedTask;

        List<ArtCategoryInfo> categories = await categoriesTask;

        HideBusy();
        // The guard is needed because Max throws on an empty sequence; the newest publish date is
        // recorded as announced.
        if (designs.Count > 0) _artPrefs.MarkAnnounced(designs.Max(d => d.PublishedAt));
        // The collection read can yield null, so claiming is skipped then; the claim call is not
        // awaited, so the gallery opens without waiting for it.
        if (owned != null) ClaimInstalledAsync(api, designs, owned);

        if (focus != null)
        {
            // Slugs match ignoring case; a match sets album mode from the design, while a miss
            // shows a toast and clears focus so the gallery opens unfocused.
            ArtDesignInfo match = designs.FirstOrDefault(d => string.Equals(d.Slug, focus, StringComparison.OrdinalIgnoreCase));
            if (match != null) albums = match.IsAlbum;
            else { ShowToast(Strings.ThatDesignIsNoLongerInART); focus = null; }
        }

        AlbumSettings album = session.Project.Album;
        AlbumEditor editor = Editor;
        // Counts distinct timeline photos on the current spread, and 0 when there is no editor or
        // spread.
        int photoCount = editor == null || CurrentSpread == null ? 0 : editor.TimelinePhotos(CurrentSpread).Distinct().Count();
        ArtEventLog artLog = new ArtEventLog();
        // The cart is passed only when a license state exists; refreshOwned re-reads the
        // collection with the same client.
        await new ArtGalleryWindow(designs, PageAspectFit.PageAspect(album.SpreadWidthMm, album.PageHeightMm), IsArtInstalled, InstallArtDesignAsync, UseArtAlbumAsync, albums, UseArtCollageAsync, categories: categories, owned: owned, collagePhotos: photoCount, events: artLog, installedVersion: AlbumSession.Art.InstalledVersion, cart: LicenseState.Current == null ? null : _artCart, pay: PayArtCartAsync, refreshOwned: () => api.GetCollectionAsync(), focus: focus).ShowDialog(this);
        // Gallery events are flushed after the dialog closes, and the flush is not awaited.
        artLog.FlushAsync(api, Language.Current);
    }

    private async Task BounceLayoutToCollageAsync()
    {
        Spread spread = CurrentSpread;
        AlbumSession session = _session;
        AlbumEditor editor = Editor;
        if (session is null || editor is null || _thumbnails is null || spread is null) return;
        int count = spread.Items.Count;
        // With no items there is nothing to lay out, so a toast explains the next step.
        if (count == 0) { ShowToast(Strings.DragPhotosOntoTheCollageFirstThenLayouts); return; }
        List<LayoutDefinition> options = editor.PresentableLayouts(spread, count, LayoutFilter.All);
        List<LayoutDefinition> hidden = editor.HiddenLayouts(count);
        // The dialog appears only when both presentable and hidden lists are empty.
        if (options.Count == 0 && hidden.Count == 0)
        {
            await InfoDialog.Show(this, Strings.NoOtherLayouts, string.Format(Strings.ThereArenTAnySavedLayoutsForPhotosYetUse, count), InfoIllustration.None);
            return;
        }
        List<double?> photos = editor.PhotoAspects(spread, count);
        AlbumSettings album = session.Project.Album;
        double pageAspect = PageAspectFit.PageAspect(album.SpreadWidthMm, album.PageHeightMm);
        // Presentable layouts come first and hidden ones after, each group in category order. The
        // callback records a favourite or a hidden layout without applying it.
        LayoutPickerWindow picker = new LayoutPickerWindow(LayoutCatalog.InCategoryOrder(options).Concat(LayoutCatalog.InCategoryOrder(hidden)).Select(layout => new LayoutChoice(layout, photos, pageAspect, editor, spread)).ToList(), count, session.Project, _thumbnails, LayoutMatcher.Summary(photos), (id, opinion) => editor.Preferences.Set(id, opinion), editor.Filter, filter => editor.Filter = filter, CanRemoveTemplate, RemoveTemplateAsync);
        string chosen = await picker.ShowDialog<string>(this);
        // A null result means the picker was dismissed without a choice.
        if (chosen is null) return;
        AfterEdit(editor.ApplyLayout(spread, chosen) with { Index = _index });
    }

    private async Task<bool> PlaceDesignOnCollageAsync(LayoutDefinition layout, Window owner, string name)
    {
        AlbumEditor editor = Editor;
        Spread spread = CurrentSpread;
        if (editor is null || spread is null) return false;

        int frames = layout.Slots.Count;
        int placed = editor.TimelinePhotos(spread).Distinct().Count();
        int number = _index + 1;
        bool keepFree = false;
        // With no photos on the spread there is no question to ask, and keepFree stays false.
        if (placed > 0)
        {
            bool fits = placed <= frames;
            // Example: 5 photos and 3 frames give fits false, the button reads keep the first 3,
            // and the other 2 go back; 2 photos and 4 frames fit and leave 2 frames free.
            InfoDialog.Choice choice = await InfoDialog.Choose(owner, string.Format(Strings.PutOnCollage, name, number), string.Concat(string.Format(Strings.CollageHasPhotosDesignHasFrames, number, Language.Count(placed, Strings.PhotoCountOne, Strings.PhotoCountOther), Language.Count(frames, Strings.FrameCountOne, Strings.FrameCountOther)), fits ? placed < frames ? string.Format(Strings.KeepThePhotosTheyGoIntoItsFramesAndStayFree, frames - placed) : Strings.KeepThePhotosTheyGoIntoItsFrames : string.Concat(string.Format(Strings.KeepThePhotosTheFirstGoIntoItsFrames, frames), Language.Count(placed - frames, Strings.TheOtherOneGoesBackToTheGallery, Strings.TheOtherGoBackToTheGallery)), Strings.EmptyFramesThePhotosGoBack), fits ? Strings.KeepThePhotos : string.Format(Strings.KeepTheFirst, frames), Strings.EmptyFrames);
            if (choice == InfoDialog.Choice.Cancel) return false;
            // Only the primary button keeps the photos; the empty-frames choice leaves keepFree
            // false.
            keepFree = choice == InfoDialog.Choice.Primary;
        }

        EditResult added = editor.PlaceDesign(spread, layout, keepFree);
        // When the editor reports no change, the method returns false and AfterEdit is not called.
        if (!added.Changed) return false;
        AfterEdit(added with { Index = _index });
        // Free frames are counted after placement to choose between the filled and the drag-photos
        // toast.
        int stillFree = editor.FreeFrames(spread).Count;
        ShowToast(stillFree == 0 ? string.Format(Strings.IsOnCollageFilledWithYourPhotos, name, number) : string.Format(Strings.IsOnCollageDragPhotosOntoIts, name, number, Language.Count(stillFree, Strings.FreeFrameCountOne, Strings.FreeFrameCountOther)));
        return true;
    }
}
