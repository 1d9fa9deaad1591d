/*
 * Publishes the open album to the ART service, redesigns the whole album, and saves the open
 * collage as a user template. Publishing captures every spread as a layout and renumbers them. It
 * then renders showcase pictures off the UI thread, fetches album categories and collects the
 * user's choices in a dialog. Next it writes a package and a preview JPEG into a new temp folder,
 * and only then uploads them. Redesign and template saving both go through the editor and finish
 * with AfterEdit at the current _index, so the view stays on the open spread.
 */
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Services.Art;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Support;
using TalbeLor.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    private async Task PublishToArtAsync()
    {
        // Without a publisher license, a session, an editor or at least one spread, the method
        // returns silently.
        if (!LicenseState.IsPublisher || _session is not { } s || Editor is not { } ed || s.Project.Spreads.Count == 0) return;

        // Every open collage becomes its own ART collage.
        var layouts = s.Project.Spreads.Select(ed.CaptureDesign).ToList();
        // Ids are zero-padded to three digits, so the third layout becomes "collage_003" named
        // "Collage 3", replacing whatever CaptureDesign set.
        for (var l = 0; l < layouts.Count; l++) { layouts[l].Id = $"collage_{l + 1:000}"; layouts[l].Name = $"Collage {l + 1}"; }
        // Counts frames across all layouts; with zero there is nothing a buyer could fill, so
        // publishing stops here.
        var photoSlots = layouts.Sum(p => p.Slots.Count);
        if (photoSlots == 0)
        {
            await InfoDialog.Show(this, Strings.PublishToART, Strings.NoneOfTheCollagesHasAFrameForPhotosThereIs);
            return;
        }

        var album = s.Project.Album;
        var aspect = PageAspectFit.PageAspect(album.SpreadWidthMm, album.PageHeightMm);
        // Blank font names are dropped and duplicates merged case-insensitively, so "Arial" and
        // "arial" appear once in the dialog.
        var fonts = s.Project.Spreads.SelectMany(sp => sp.Texts).Select(t => t.FontFamily).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        ShowBusy(Strings.PreparingThePresentationPictures);
        // Rendering runs on the thread pool so the busy overlay stays responsive.
        var showcase = await Task.Run(() => RenderAlbumShowcase(s.Project));
        var categories = await new ArtApiClient().GetCategoriesAsync(Language.Current);
        // The null-conditional keeps a null result null; otherwise only album categories remain.
        categories = categories?.Where(c => c.In(albums: true)).ToList();
        HideBusy();

        var form = await new ArtPublishDialog(s.Name, KnownArtCollections(), fonts, ShapeLabelOf(aspect), photoSlots, layouts.Count, showcase, categories).ShowDialog<ArtPublishForm?>(this);
        // A null form means the dialog was dismissed, so nothing is packaged.
        if (form is null) return; //the user backed out

        //every collage takes the fonts chosen in the form
        foreach (var l in layouts) l.Fonts = form.Fonts;

        var design = new AlbumDesign
        {
            Name = form.Name,
            Category = form.Collection,
            Description = form.Description,
            AuthoredAspect = aspect,
            AuthoredSpreadWidthMm = album.SpreadWidthMm,
            AuthoredPageHeightMm = album.PageHeightMm,
            Fonts = form.Fonts,
            Spreads = layouts,
        };

        // A GUID in "N" format (32 hex digits, no dashes) gives each publish its own folder, so
        // repeated publishes never overwrite each other's files.
        string packageDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galrevik-art", Guid.NewGuid().ToString("N"))).FullName;
        string packagePath = Path.Combine(packageDir, "album.layonart");
        string previewPath = Path.Combine(packageDir, "preview.jpg");
        // A packaging failure is logged and shown with its message, and the method returns before
        // any upload is attempted.
        try
        {
            ArtPackageFile.WriteAlbum(packagePath, design);
            RenderAlbumPreviewJpeg(s.Project, previewPath);
        }
        catch (Exception ex)
        {
            Log.Error("ART: album packaging failed", ex);
            await InfoDialog.Show(this, Strings.PublishToART, string.Format(Strings.TheAlbumCouldnTBePackaged, ex.Message));
            return;
        }

        ShowBusy(Strings.PublishingTheAlbumToART);
        try
        {
            var pub = await new ArtApiClient().PublishAsync(new ArtPublishRequest(
                form.Name, form.Collection, form.Description, aspect, form.PriceCents, form.ExistingSlug,
                packagePath, previewPath, "album", layouts.Count, form.Showcase, form.Categories));
            // HideBusy is called separately in the success and failure branches because there is
            // no finally block.
            HideBusy();
            ShowToast(string.Format(Strings.PublishedTheAlbumToARTVCollages, pub.Name, pub.Slug, pub.Version, layouts.Count));
        }
        catch (Exception ex)
        {
            HideBusy();
            Log.Error("ART: album publish failed", ex);
            await InfoDialog.Show(this, Strings.PublishToART, string.Format(Strings.PublishingFailed, ex.Message));
        }
    }

    /// <summary>Redesigns the whole album.</summary>
    private async Task RedesignAlbumAsync()
    {
        if (Editor is not { } ed) return;
        var result = ed.RedesignAlbum();
        // Describe yields a title and text only for results that need a message; in that case the
        // dialog replaces AfterEdit.
        if (EditorMessages.Describe(result) is (var title, var text))
        {
            await InfoDialog.Show(this, title, text, InfoIllustration.NoPhotosSelected);
            return;
        }

        // The result is copied with the current _index so the view stays on the spread the user
        // was viewing.
        AfterEdit(result with { Index = _index });
        ShowToast(Strings.AlbumRedesignedPressAgainForAnotherPassCtrlZ);
    }

    /// <summary>Adds the open collage to the customer's own template pool.</summary>
    private async Task SaveOwnTemplateAsync()
    {
        if (_session is not { } s || Editor is not { } ed || CurrentSpread is not { } spread) return;
        // Existing user collections are offered as choices, merged case-insensitively and sorted.
        var collections = ed.Layouts.Where(l => l.Kind == LayoutKind.User && !string.IsNullOrWhiteSpace(l.Category))
            .Select(l => l.Category!).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c).ToList();
        var named = await new TemplateNameDialog(string.Format(Strings.MyTemplate, spread.Items.Count), collections).ShowDialog<(string, string)?>(this);
        // The pattern fails when the dialog returns null, which ends the method.
        if (named is not (var name, var collection)) return;
        if (ed.SaveAsTemplate(spread, name, collection) is not { } layout)
        {
            await InfoDialog.Show(this, Strings.SaveAsTemplate, Strings.ThisCollageHasNoFramesToSave);
            return;
        }
        // The new id is added to the session before SaveOwnTemplates persists the list.
        s.OwnTemplateIds.Add(layout.Id);
        s.SaveOwnTemplates();
        AfterEdit(EditResult.Done with { Index = _index }, false);
        ShowToast(string.Format(Strings.SavedItComesFirstInLayoutsForPhotos, layout.Name, layout.Slots.Count));
    }
}
