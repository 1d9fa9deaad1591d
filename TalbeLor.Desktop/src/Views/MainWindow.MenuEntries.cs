/*
 * Builds the menu items for the main window: the album context menu, the menu for a right-clicked
 * photo frame, the header menu, and the Edit and View menus. The first three methods each define a
 * local Add helper. It wraps a header and an action in a MenuItem whose Click runs the action,
 * then appends it to the caller's collection. The Edit and View methods instead yield MenuEntry
 * records from iterators, so their enabled and checked states are read from the session and
 * settings when the caller enumerates them. Actions usually start async work without awaiting it,
 * or call existing click handlers with a null sender.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using TalbeLor.Desktop.Controls;
using TalbeLor.Editor;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using Avalonia.Skia;
using TalbeLor.Services.Art;
using static TalbeLor.Desktop.Texts.Strings;
namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{  void AddContextMenuEntries(ItemCollection items)
    {
        // Items are enabled unless a condition is passed, and each click runs the action with no
        // arguments.
        void Add(string header, Action action, bool enabled = true)
        {
            var c = new MenuItem { Header = header, IsEnabled = enabled };
            c.Click += (_, _) => action();
            items.Add(c);
        }
        // Without a session, no entries are added at all, so the menu comes out empty.
        if (_session is not null)
        {
            Add(TalbeLor.Desktop.Texts.Strings.SendForClientApproval, () => SendForApprovalAsync(), _session is not null);
            Add(TalbeLor.Desktop.Texts.Strings.ProofingDashboard, () => OpenProofingDashboardAsync(), CurrentSpread is not null);
            // Flips the current proof-number flag and passes an empty collection as the second
            // argument.
            Add(TalbeLor.Desktop.Texts.Strings.ShowClientPhotoNumbers, () => SetShowProofNumbers(!_showProofNumbers, []), CurrentSpread is not null);
        }
    }

    /// <summary>
    /// Builds the entries for one clicked frame. Framing, restacking and clearing act on box, while
    /// reset and select-all act on the selection or the whole spread.
    /// </summary>
    void AddPhotoContextMenuEntries(List<Control> items, PhotoBox box)
    {
        void Add(string header, Action action, bool enabled = true)
        {
            var c = new MenuItem { Header = header, IsEnabled = enabled };
            c.Click += (_, _) => action();
            items.Add(c);
        }
        Add(TalbeLor.Desktop.Texts.Strings.FramingSetInside, () => Spread.SetReframe(box));
        // The collection expression copies the selected frames first, so the reset works on a
        // fixed list even if the selection changes while it runs.
        Add(TalbeLor.Desktop.Texts.Strings.ResetFraming, () => ResetFraming([.. Spread.SelectedFrames]));
        Add(TalbeLor.Desktop.Texts.Strings.BringToFront, () => Restack(box, ZMove.Front));
        Add(TalbeLor.Desktop.Texts.Strings.SendToBack, () => Restack(box, ZMove.Back));
        Add(TalbeLor.Desktop.Texts.Strings.BringForward, () => Restack(box, ZMove.Forward));
        Add(TalbeLor.Desktop.Texts.Strings.SendBackward, () => Restack(box, ZMove.Backward));
        Add(TalbeLor.Desktop.Texts.Strings.CopyHere, () => PasteFrames(duplicate: false));
        Add(TalbeLor.Desktop.Texts.Strings.ClearTheFrame, () => EmptyFrame(box));
        // Reuses the toolbar handler with a null sender and fresh event args.
        Add(TalbeLor.Desktop.Texts.Strings.AddAPhotoHere, () => AddFrame_Click(null, new RoutedEventArgs()));
        Add(TalbeLor.Desktop.Texts.Strings.DuplicateHere, () => PasteFrames(false));
        Add(TalbeLor.Desktop.Texts.Strings.SelectAllFrames, () =>
        {
            if (CurrentSpread is { } s)
            {
                // Only visible, unlocked items are selected. For example, with five items of which
                // one is hidden and one is locked, three are selected.
                Spread.SelectFrames(s.Items.Where(b => !b.IsHidden && !b.Locked));
            }
        });
        // Export and posting use _index, the current collage, not the frame that was clicked.
        Add(TalbeLor.Desktop.Texts.Strings.ExportThisCollagePrint, () => ExportAsync(_index));
        Add(TalbeLor.Desktop.Texts.Strings.PostThis, () => ExportForSocialAsync(_index));
    }

    /// <summary>
    /// Every header entry is always enabled, because no condition is passed.
    /// </summary>
    void AddHeaderMenuEntries(ItemCollection items)
    {
        void Add(string header, Action action, bool enabled = true)
        {
            var c = new MenuItem { Header = header, IsEnabled = enabled };
            c.Click += (_, _) => action();
            items.Add(c);
        }

        Add(TalbeLor.Desktop.Texts.Strings.ArtGalleryShowcase, () => OpenArtGalleryAsync(albums: false));
        Add(TalbeLor.Desktop.Texts.Strings.ArtGalleryShowcaseWithARandomDesign, () => OpenArtGalleryAsync(albums: true));
        Add(TalbeLor.Desktop.Texts.Strings.KeepThisDesignForLater, () => SaveOwnTemplateAsync());
        Add(TalbeLor.Desktop.Texts.Strings.PublishShowcase, () => PublishCollageAsync());
        Add(TalbeLor.Desktop.Texts.Strings.PublishAlbumShowcase, () => PublishToArtAsync());
    }

    /// <summary>
    /// Because this is an iterator, hasAlbum and routed are set when enumeration starts. One
    /// RoutedEventArgs instance is shared by all the handlers below.
    /// </summary>
    IEnumerable<MenuEntry> EditMenuEntries()
    {
        var hasAlbum = _session is not null;
        var routed = new RoutedEventArgs();
        // The discard lets a Task-returning call fit an Action. Its exceptions are not observed
        // here.
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.RedesignAlbum, () => _ = RedesignAlbumAsync(), Enabled: hasAlbum, Tip: TalbeLor.Desktop.Texts.Strings.EveryCollageReArrangedAndReFramedInOneGoThe);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.ArrangeChronologically, () => _ = OfferChronologyAsync(), Enabled: hasAlbum, Tip: TalbeLor.Desktop.Texts.Strings.RegroupTheCollagesByThePausesInThePhotos);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.BuildTheAlbumAutomatically, () => _ = AutoAlbumAsync(), Enabled: hasAlbum, Tip: TalbeLor.Desktop.Texts.Strings.ShareThePhotosOrTheSelectedOnesOutOverNew);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.AddACollage, () => AddCollage_Click(null, routed), Enabled: hasAlbum);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.DuplicateThisCollage, () => DuplicateCollage_Click(null, routed), Enabled: CurrentSpread is not null);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.DeleteThisCollage2, () => DeleteCollage_Click(null, routed), Enabled: CurrentSpread is not null);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.AddPhotos, () => AddPhotos_Click(null, routed), Enabled: hasAlbum);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.ImportFolder, () => ImportFolder_Click(null, routed), Enabled: hasAlbum);
        // The async lambda runs as fire-and-forget. The prompt shows the count as "1 photo" or,
        // say, "3 photos". If the user declines, nothing is reloaded. Otherwise onlyIfStale: false
        // rereads every file. The null-forgiving _session! relies on the entry being enabled only
        // when a session has photos, since a null session makes the lifted comparison false.
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.ReloadPhotosFromDisk, async () => { if (!await InfoDialog.Confirm(this, string.Format(TalbeLor.Desktop.Texts.Strings.SThePhotosReReadFromDiskAndTheDesigns, $"{_session!.Project.Photos.Count} {(_session.Project.Photos.Count == 1 ? "photo" : "photos")}"), TalbeLor.Desktop.Texts.Strings.ReadEveryPhotoFileAgainAfterRetouchingOrRe, InfoIllustration.None, TalbeLor.Desktop.Texts.Strings.TakeTheOriginal, TalbeLor.Desktop.Texts.Strings.KeepTheChangedOnes, danger: false)) return; await ReloadPhotosAsync(onlyIfStale: false); }, Enabled: _session?.Project.Photos.Count > 0, Tip: TalbeLor.Desktop.Texts.Strings.ReadEveryPhotoFileAgainAfterRetouchingOrRe);
        // Without a session, the missing count falls back to 0, which disables the entry.
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.FindMissingPhotos, () => FindPhotos_Click(null, routed), Enabled: (_session?.MissingPhotoCount ?? 0) > 0, Tip: TalbeLor.Desktop.Texts.Strings.PickTheFolderThatHoldsThePhotosThisAlbum);
        yield return MenuEntry.Separator;
        // The label switches between adding and editing depending on whether a cover exists, but
        // both issue the "edit" command.
        yield return new MenuEntry(_session?.Project.Cover is null ? TalbeLor.Desktop.Texts.Strings.AddACover : TalbeLor.Desktop.Texts.Strings.EditTheCover, () => _ = CoverCommandAsync("edit"), Enabled: hasAlbum);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.RemoveTheCover2, () => _ = CoverCommandAsync("remove"), Enabled: _session?.Project.Cover is not null);
    }

    /// <summary>
    /// s holds the settings as they stood when enumeration started and drives the checked and
    /// enabled states. The actions read SettingsStore.Current at click time instead.
    /// </summary>
    IEnumerable<MenuEntry> ViewMenuEntries()
    {
        var s = SettingsStore.Current;
        // Stores the opacity, persists the settings, and then refreshes the labels on screen.
        var setOpacity = new Action<double>(opacity =>
        {
            SettingsStore.Current.FileNameOpacity = opacity;
            SettingsStore.Save();
            ApplyFileNameLabels();
        });
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.ShowLabels, () => SetFileNames(!SettingsStore.Current.ShowFileNames), Enabled: true, Checked: s.ShowFileNames, Tip: TalbeLor.Desktop.Texts.Strings.EachPhotoSOriginalFileNameInItsCornerOnThe);
        yield return MenuEntry.Separator;
        // Each surface option keeps the current show flag and passes only its own surface. These
        // options are disabled while labels are hidden.
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.InTheAdvancedEditor, () => SetFileNames(SettingsStore.Current.ShowFileNames, new[] { Surface.Advanced }), Enabled: s.ShowFileNames, Checked: s.FileNamesInAdvanced);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.InTheCollagesView, () => SetFileNames(SettingsStore.Current.ShowFileNames, new[] { Surface.Fast }), Enabled: s.ShowFileNames, Checked: s.FileNamesInFast);
        yield return new MenuEntry(TalbeLor.Desktop.Texts.Strings.InProofsSentToClients, () => SetFileNames(SettingsStore.Current.ShowFileNames, new[] { Surface.Proofing }), Enabled: s.ShowFileNames, Checked: s.FileNamesInProofing, Tip: TalbeLor.Desktop.Texts.Strings.TheClientSeesTheFileNamesTooSoAChangeTheyAsk);
        yield return MenuEntry.Separator;
        // Yields one entry per preset and shows it as transparency: an opacity of 0.75 reads as
        // 25. The 0.01 tolerance lets the stored double match its preset despite rounding.
        foreach (var opacity in FileNameOpacities)
            yield return new MenuEntry(string.Format(TalbeLor.Desktop.Texts.Strings.Transparency, Math.Round((1 - opacity) * 100)), () => setOpacity(opacity), Enabled: s.ShowFileNames, Checked: Math.Abs(s.FileNameOpacity - opacity) < 0.01);
    }
}
