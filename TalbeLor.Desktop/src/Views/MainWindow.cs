using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Services.Art;
using TalbeLor.Services.Licensing;
using TalbeLor.Storage;

namespace TalbeLor.Desktop.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// A folder made into an album in one go. A very large folder is cut to its first photos so the
        /// album stays a sensible size.
        /// </summary>
        private async Task AutomaticAlbumAsync(string folder)
        {
            var files = new PhotoImportService().CollectImageFiles(new[] { folder });
            if (files.Count == 0)
            {
                await InfoDialog.Show(this, Texts.Strings.NoPhotosFound,
                    Texts.Strings.ThatFolderHasNoPhotosLAYONCanReadJPGOrPNG, InfoIllustration.None);
                return;
            }
            if (files.Count > AutomaticFolderCap)
            {
                await InfoDialog.Show(this, Texts.Strings.ThisFolderHasALotOfPhotos,
                    string.Format(Texts.Strings.TheFolderHoldsPhotosToKeepTheAlbumASensible, files.Count, AutomaticFolderCap),
                    InfoIllustration.None);
                // Only the first photos in collection order are kept, up to AutomaticFolderCap;
                // the dialog is informational and the cut happens whatever the user clicks.
                files = files.Take(AutomaticFolderCap).ToList();
            }

            // The trailing separator is trimmed first so a path ending in a slash still yields the
            // folder name; a root drive gives an empty name and falls back to the default title.
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            var created = await new NewAlbumWindow(
                    string.IsNullOrWhiteSpace(name) ? Texts.Strings.AutomaticAlbum : name, files.Count, folder)
                .ShowDialog<NewAlbum?>(this);
            if (created == null)
                return;

            var plan = await new AutoAlbumWindow(files.Count, false, 0).ShowDialog<AutoBuildPlan?>(this);
            if (plan == null)
                return;

            // The session is shown and recorded as recent before importing, because ImportAsync
            // works on the current session.
            try
            {
                // A failure here returns before any import, so no photos are added to a half-made
                // album.
                ShowSession(AlbumSession.Create(created.FilePath, created.Project));
                TalbeLor.Desktop.Services.RecentAlbums.Touch(created.FilePath);
                FillRecentList();
            }
            catch (Exception ex)
            {
                Log.Error("automatic album failed", ex);
                await InfoDialog.Show(this, Texts.Strings.CouldNotCreateTheAlbum, ex.Message,
                    InfoIllustration.None);
                return;
            }

            await ImportAsync(files);

            // Import can leave no photos, or the session or editor may be gone; the build is
            // skipped then and the empty album stays open.
            if (_session is not { Project.Photos.Count: > 0 } || Editor == null)
                return;

            // The build uses every photo in the project, in project order, not the file list, so
            // only files that actually imported are placed.
            var photoIds = _session.Project.Photos.Select(p => p.Id).ToList();
            ShowBusy(Texts.Strings.BuildingTheAlbum);
            var result = Editor.BuildAutoAlbum(plan, photoIds);
            HideBusy();
            AfterEdit(result, structural: true, placed: photoIds);
            ShowToast(string.Format(Texts.Strings.AlbumBuiltCollagesFromPhotosSaveItWhenYou, _session.Project.Spreads.Count, photoIds.Count));
        }

        private async void ArtAlbum_Click(object sender, RoutedEventArgs e)
        {
            if (!await ConfirmLeaveAsync())
                return;

            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Texts.Strings.ChooseAFolderWithThePhotosForTheARTAlbum
            });
            if (folders.Count <= 0)
                return;

            var folder = folders[0].TryGetLocalPath();
            if (folder != null)
                await ArtAlbumAsync(folder);
        }

        /// <summary>
        /// Galrevik Art. The photos arrive already chosen, so there is no picker and no purchase: the
        /// only question is which mock-up they go on, and the mockups already carry their own
        /// spreads.
        /// </summary>
        private async Task ArtAlbumAsync(string folder)
        {
            var files = new PhotoImportService().CollectImageFiles(new[] { folder });
            if (files.Count == 0)
            {
                await InfoDialog.Show(this, Texts.Strings.NoPhotosFound,
                    Texts.Strings.ThatFolderHasNoPhotosLAYONCanReadJPGOrPNG, InfoIllustration.None);
                return;
            }

            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            var created = await new NewAlbumWindow(
                    string.IsNullOrWhiteSpace(name) ? Texts.Strings.ARTAlbum : name, files.Count, folder)
                .ShowDialog<NewAlbum?>(this);
            if (created == null)
                return;

            ShowBusy(Texts.Strings.OpeningART);
            List<ArtDesignInfo> designs;
            try
            {
                designs = await new ArtApiClient().GetCatalogAsync();
            }
            catch (Exception ex)
            {
                Log.Error("ART album: catalog failed", ex);
                await InfoDialog.Show(this, Texts.Strings.ARTIsOutOfReach,
                    Texts.Strings.TheMockUpsCouldnTBeLoadedCheckTheInternet, InfoIllustration.None);
                return;
            }
            finally
            {
                HideBusy();
            }

            AlbumDesign? chosen = null;
            var viewAspect = PageAspectFit.PageAspect(
                created.Project.Album.SpreadWidthMm, created.Project.Album.PageHeightMm);
            await new ArtGalleryWindow(designs, viewAspect,
                    isInstalled: IsArtInstalled,
                    install: _ => Task.FromResult(false),
                    useAlbum: async (design, owner) =>
                    {
                        AlbumDesign mockup;
                        try
                        {
                            var target = Path.Combine(AlbumSession.Art.DownloadsFolder, design.Slug + ".layonart");
                            await new ArtApiClient().DownloadPackageAsync(design, target);
                            mockup = AlbumSession.Art.ReadAlbum(target, design.Slug);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("ART album: mock-up failed for " + design.Slug, ex);
                            await InfoDialog.Show(owner, "ART",
                                string.Format(Texts.Strings.TheMockUpCouldnTBeDownloaded, ex.Message),
                                InfoIllustration.None);
                            return false;
                        }

                        var frames = AlbumEditor.FrameCount(mockup);
                        var spreads = mockup.Spreads.Count;
                        // Two readings: with 30 photos and 24 frames the text says the first 24
                        // fill it and 6 stay out; with 20 photos and 24 frames it says 4 frames
                        // stay free. An exact match ends with a plain full stop.
                        var reading = files.Count >= frames
                            ? string.Format(Texts.Strings.MockupTakesPhotos,
                                design.Name, Texts.Language.Count(spreads, Texts.Strings.CollageCountOne, Texts.Strings.CollageCountOther), frames)
                              + string.Format(Texts.Strings.TheFolderHasTheFirstFillIt, files.Count, frames)
                              + (files.Count > frames ? string.Format(Texts.Strings.TheOtherStayOutOfTheAlbum, files.Count - frames) : ".")
                            : string.Format(Texts.Strings.MockupFolderHasPhotos,
                                  design.Name, Texts.Language.Count(spreads, Texts.Strings.CollageCountOne, Texts.Strings.CollageCountOther), frames, files.Count)
                              + string.Format(Texts.Strings.FramesStayFree,
                                  Texts.Language.Count(frames - files.Count, Texts.Strings.FrameCountOne, Texts.Strings.FrameCountOther));
                        var go = await InfoDialog.Confirm(owner,
                            string.Format(Texts.Strings.BuildTheAlbumOn, design.Name),
                            reading, InfoIllustration.None, Texts.Strings.BuildTheAlbum,
                            Texts.Strings.ChooseAnother, danger: false);
                        if (!go)
                            return false;
                        // The chosen mock-up is only kept after the user confirms; returning false
                        // leaves the gallery open so another design can be picked.
                        chosen = mockup;
                        return true;
                    },
                    startWithAlbums: true, albumAction: Texts.Strings.BuildMyAlbumWithIt)
                .ShowDialog(this);

            // Closing the gallery without confirming a design leaves chosen null, and the album
            // that was set up is not built.
            if (chosen != null)
                await BuildArtAlbumAsync(created, chosen, files);
        }

        /// <summary>
        /// A mock-up holds a fixed number of frames; the folder usually holds more photos than that,
        /// so only the first lot are placed and the rest stay out of the album.
        /// </summary>
        private async Task BuildArtAlbumAsync(NewAlbum created, AlbumDesign mockup,
            IReadOnlyList<string> files)
        {
            // Only as many files as the mock-up has frames are imported; with 40 photos and 24
            // frames, the first 24 go in and the other 16 are never imported.
            var needed = files.Take(AlbumEditor.FrameCount(mockup)).ToList();

            try
            {
                ShowSession(AlbumSession.Create(created.FilePath, created.Project));
                TalbeLor.Desktop.Services.RecentAlbums.Touch(created.FilePath);
                FillRecentList();
            }
            catch (Exception ex)
            {
                Log.Error("ART album failed", ex);
                await InfoDialog.Show(this, Texts.Strings.CouldNotCreateTheAlbum, ex.Message,
                    InfoIllustration.None);
                return;
            }

            await ImportAsync(needed);
            if (_session == null || Editor == null)
                return;

            // Paths are compared without regard to case, and when a path was imported more than
            // once the first photo id wins, so each needed path maps to exactly one id.
            var byPath = _session.Project.Photos
                .GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Paths that did not import have no id and are dropped, so placed can be shorter than
            // needed and the mock-up is left with free frames, which the toast then reports.
            var placed = needed.Select(path => byPath.GetValueOrDefault(path))
                .OfType<string>().ToList();

            ShowBusy(Texts.Strings.BuildingTheAlbum);
            var result = Editor.BuildFromMockup(mockup, placed);
            HideBusy();
            AfterEdit(result, structural: true, placed: placed);

            ShowToast(result.Free == 0
                ? string.Format(Texts.Strings.AlbumBuiltOnCollagesPhotosSaveItWhenYouLike,
                    mockup.Name, _session.Project.Spreads.Count, placed.Count)
                : string.Format(Texts.Strings.AlbumBuiltOnFramesWait, mockup.Name, Texts.Language.Count(result.Free, Texts.Strings.FrameCountOne, Texts.Strings.FrameCountOther)));
        }

        private async void FromSelection_Click(object sender, RoutedEventArgs e)
        {
            SelectionImport? selection = null;
            // Leaving the current album must be confirmed first; a refusal leaves selection null
            // and ends here.
            if (await ConfirmLeaveAsync())
                selection = await new SelectionImportWindow().ShowDialog<SelectionImport?>(this);
            if (selection == null)
                return;

            await AlbumFromSelectionAsync(selection);
        }

        /// <summary>
        /// Only the ids that resolved are imported, and they are imported as a group: the selection
        /// comes through in the client's order, so the album reads the way the client built it.
        ///
        /// Automatic or chosen — the same question a folder is asked. A selection of thirty photos is
        /// not fifteen takes, but it did not need arranging by hand either.
        /// </summary>
        private async Task AlbumFromSelectionAsync(SelectionImport selection)
        {
            var count = selection.Matched.Count;
            if (selection.Missing.Count > 0)
            {
                var gone = string.Join(", ", selection.Missing.Take(20))
                           + (selection.Missing.Count > 20 ? "…" : "");
                // Up to 20 missing ids are listed and an ellipsis marks the rest; cancelling here
                // stops before any album file is created.
                if (!await InfoDialog.Confirm(this,
                        Texts.Strings.SomePhotosWereNotFound,
                        string.Format(Texts.Strings.FoundOfPhotosNotFoundCreateTheAlbumWithThe,
                            count, count + selection.Missing.Count, gone, count),
                        InfoIllustration.None,
                        Texts.Strings.CreateTheAlbum, Texts.Strings.Cancel, danger: false))
                    return;
            }

            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(selection.Folder));
            var reading = string.Format(Texts.Strings.FromTheClientSSelectionSubtitle, Texts.Language.Count(count, Texts.Strings.PhotoCountOne, Texts.Strings.PhotoCountOther))
                          + (selection.Automatic ? Texts.Strings.ThenChooseHowItIsBuiltDash : ".");

            var created = await new NewAlbumWindow(
                    string.IsNullOrWhiteSpace(name) ? Texts.Strings.UntitledAlbum : name,
                    Texts.Strings.AlbumFromTheClientSSelection, reading,
                    selection.Automatic ? Texts.Strings.Next : Texts.Strings.CreateAlbum)
                .ShowDialog<NewAlbum?>(this);
            if (created == null)
                return;

            AutoBuildPlan? plan = null;
            // The build plan is asked for only when the selection is automatic; a cancelled plan
            // dialog ends the whole flow, while a chosen selection goes on with plan left null.
            if (selection.Automatic &&
                (plan = await new AutoAlbumWindow(count, false, 0).ShowDialog<AutoBuildPlan?>(this)) == null)
                return;

            try
            {
                ShowSession(AlbumSession.Create(created.FilePath, created.Project));
                TalbeLor.Desktop.Services.RecentAlbums.Touch(created.FilePath);
                FillRecentList();
            }
            catch (Exception ex)
            {
                Log.Error("album from selection failed", ex);
                await InfoDialog.Show(this, Texts.Strings.CouldNotCreateTheAlbum, ex.Message,
                    InfoIllustration.None);
                return;
            }

            // The matched photos are imported as one group so the client's order carries into the
            // album.
            await ImportAsync(selection.Matched);

            // With no plan the photos are imported but not arranged.
            if (plan != null && _session is { Project.Photos.Count: > 0 } && Editor != null)
            {
                var photoIds = _session.Project.Photos.Select(p => p.Id).ToList();
                ShowBusy(Texts.Strings.BuildingTheAlbum);
                var result = Editor.BuildAutoAlbum(plan, photoIds);
                HideBusy();
                AfterEdit(result, structural: true, placed: photoIds);
                ShowToast(string.Format(Texts.Strings.AlbumBuiltCollagesFromPhotosSaveItWhenYou, _session.Project.Spreads.Count, photoIds.Count));
            }
        }
    }

    public partial class MainWindow
    {
        private void StripCollages_Click(object sender, RoutedEventArgs e) => ShowTimeline(false);

        private void StripTimeline_Click(object sender, RoutedEventArgs e) => ShowTimeline(true);

        private void ShowTimeline(bool timeline)
        {
            _timelineShown = timeline;
            Timeline.IsVisible = timeline;
            Strip.IsVisible = !timeline;
            StripTimelineButton.Classes.Set("accent", timeline);
            StripCollagesButton.Classes.Set("accent", !timeline);
            // Switching back to collages redraws the strip from the current session; _thumbnails
            // is assumed set whenever a session is open.
            if (timeline)
                RenderTimeline();
            else if (_session != null)
                Strip.Show(_session, _thumbnails!, _index);
        }

        /// <summary>Every photo, through the album, with the collages drawn between them.</summary>
        private void RenderTimeline()
        {
            // Nothing is drawn while the timeline is hidden, so calls made in collage view cost
            // nothing.
            if (!_timelineShown || _session == null || Editor == null || _thumbnails == null)
                return;
            Timeline.Render(_session, _thumbnails,
                _session.Project.Spreads.Select(s => (IReadOnlyList<string>)Editor.TimelinePhotos(s)).ToList(),
                _index);
        }

        /// <summary>
        /// Applies the whole timeline in one step: a two-page spread takes two picks, a cover one,
        /// and gaps stay where they were. Anything that no longer fits the album is asked about
        /// before it is written.
        /// </summary>
        private async Task ApplyTimelineAsync(Func<AlbumEditor, List<TimelineCollage>> regroup, int focus)
        {
            if (Editor == null)
                return;
            // The regroup function is called again after crowding is allowed rather than reusing
            // its first list, so the groups are rebuilt against the editor's current state;
            // passing the old list would apply groups computed before the crowding change.
            var result = Editor.ApplyTimelineGroups(regroup(Editor), focus);

            // A NeedsCrowdingConsent result is only offered to the user when its collage maps to a spread
            // number; otherwise it falls through and is applied as it stands by AfterEdit.
            if (result.Outcome == EditOutcome.NeedsCrowdingConsent && Editor.SpreadNumber(result.CollageNumber) is { } crowded)
            {
                var message = EditorMessages.Describe(result, Texts.Strings.Timeline);
                if (!await InfoDialog.Confirm(this, message!.Value.Title, message.Value.Body,
                        InfoIllustration.TooManyPhotosForPrint,
                        confirmText: Texts.Strings.AddThemAnyway))
                    return;
                // Crowding is allowed on that one spread only, then the whole timeline is applied
                // once more; if the second pass still does not fit, it is not asked about again.
                Editor.AllowCrowding(crowded);
                result = Editor.ApplyTimelineGroups(regroup(Editor), focus);
            }
            // A GroupingMismatch result stops here only when it has a message to show; without one it
            // still reaches AfterEdit.
            if (result.Outcome == EditOutcome.GroupingMismatch)
            {
                var message = EditorMessages.Describe(result, Texts.Strings.Timeline);
                if (message != null)
                {
                    await InfoDialog.Show(this, message!.Value.Title, message.Value.Body,
                        InfoIllustration.TooManyPhotosForPrint);
                    return;
                }
            }
            AfterEdit(result);
        }
    }

    public partial class MainWindow
    {
        private void WireArt() => AttachMenu(ArtMenuButton, FillArtMenu);

        /// <summary>
        /// Two ways into the catalogue and the template; publishing is offered only to someone who
        /// publishes.
        /// </summary>
        private void FillArtMenu(ItemCollection items)
        {
            Entry(Texts.Strings.BrowseARTDesigns, () => OpenArtGalleryAsync(albums: false));
            Entry(Texts.Strings.WholeAlbumMockUps, () => OpenArtGalleryAsync(albums: true));

            Entry(Texts.Strings.SaveThisCollageAsMyTemplate, () => SaveOwnTemplateAsync(),
                CurrentSpread is { Items.Count: > 0 });

            // Publishing entries are added only for publishers, after a separator.
            if (!LicenseState.IsPublisher)
                return;
            items.Add(new Separator());
            Entry(Texts.Strings.PublishThisCollageToART2, () => PublishCollageAsync(),
                CurrentSpread is { Items.Count: > 0 });
            Entry(Texts.Strings.PublishThisAlbumToARTAsAMockUp, () => PublishToArtAsync(), _session != null);

            void Entry(string header, Action action, bool enabled = true)
            {
                var item = new MenuItem { Header = header, IsEnabled = enabled };
                item.Click += (_, _) => action();
                items.Add(item);
            }
        }

        // ------------------------------------------------------------------ gallery

        private void Art_Click(object sender, RoutedEventArgs e) => _ = OpenArtGalleryAsync(albums: false);

        private void ArtLink_Received(string slug)
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();

            _linkedDesign = slug;
            OpenLinkedDesign();
        }

        private void OpenLinkedDesign()
        {
            // A linked design waits while no licence is present unless the gate is skipped; the
            // slug is kept so it can be opened later.
            if (_linkedDesign is not { } slug ||
                (LicenseState.Current == null && !SkipLicenseGate))
                return;

            // Without an album the slug is kept for later; once a session exists it is cleared
            // before the window check, so a blocked open has to be requested again.
            if (_session == null)
            {
                ShowToast(Texts.Strings.OpenOrCreateAnAlbumARTThenOpensOnTheDesign);
                return;
            }
            _linkedDesign = null;
            if (OwnedWindows.Count > 0)
            {
                ShowToast(Texts.Strings.CloseTheOpenWindowThenOpenTheDesignAgain);
                return;
            }
            _ = OpenArtGalleryAsync(albums: false, focus: slug);
        }

        // ------------------------------------------------------------------ shop

        /// <summary>
        /// Buy things in ART can be taken into without leaving the app. The bill is made on the site,
        /// where the address is — the licence is the only thing handed over, and it travels inside
        /// the link, the same way it does on the site's own buy page.
        /// </summary>
        private async Task PayArtCartAsync(IReadOnlyList<string> slugs)
        {
            // With no licence the key is sent empty; both key and slugs are escaped so commas and
            // other characters survive in the fragment.
            var key = LicenseState.Current?.Key ?? "";
            var query = "key=" + Uri.EscapeDataString(key)
                      + "&slugs=" + Uri.EscapeDataString(string.Join(',', slugs));
            // Straight to the cart, not the shop front. From here the user already chose what to buy;
            // the front only lists and prices it again before the confirm page.
            await Launcher.LaunchUriAsync(new Uri("https://shop.example/buy/art/#" + query));
        }

        // ------------------------------------------------------------------ template

        /// <summary>
        /// Free designs that are installed on this computer but not yet owned on the account are
        /// claimed, so the account knows about them too.
        /// </summary>
        private static async Task ClaimInstalledAsync(ArtApiClient api, IEnumerable<ArtDesignInfo> designs,
            IEnumerable<ArtOwnedDesign> owned)
        {
            // Slugs are compared without regard to case; each design is claimed one after another,
            // and a failed claim stops the rest.
            var mine = owned.Select(o => o.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var design in designs.Where(d => d.IsFree && !mine.Contains(d.Slug) && IsArtInstalled(d.Slug)))
                await api.ClaimAsync(design.Slug);
        }

        /// <summary>
        /// What Galrevik Art will take and build on. It reads two libraries: this one, and the one the
        /// previous version kept, which still holds what was taken before the two were kept apart.
        /// </summary>
        private static bool IsArtInstalled(string slug) =>
            AlbumSession.Art.IsInstalled(slug) || (AlbumSession.Galrevik1Art?.IsInstalled(slug) ?? false);

        /// <summary>
        /// A design has to be on this computer before it can open as something to build an album on.
        /// </summary>
        private async Task<bool> InstallArtDesignAsync(ArtDesignInfo design)
        {
            try
            {
                var target = Path.Combine(AlbumSession.Art.DownloadsFolder, design.Slug + ".layonart");
                await new ArtApiClient().DownloadPackageAsync(design, target);
                var layout = AlbumSession.Art.Install(target, design.Slug, design.Version);
                // The installed layout replaces the editor's copy at once when an album is open,
                // so it is usable without reopening.
                Editor?.ReplaceLayout(layout);
                PlacePill(Spread.Display());
                ShowToast(string.Format(Texts.Strings.AddedToYourTemplates, design.Name));
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("ART: install failed for " + design.Slug, ex);
                await InfoDialog.Show(this, "ART", string.Format(Texts.Strings.TheDesignCouldnTBeDownloaded, ex.Message),
                    InfoIllustration.None);
                return false;
            }
        }
    }
}
