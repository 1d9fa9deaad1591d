using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow
{
    private void WireEditor()
    {
        Spread.PhotosDropped += async (box, ids, onPill) =>
        {
            if (CurrentSpread is not { } spread || Editor is not { } editor) return;
            // A null box means the photos landed on the spread but not on a frame, so they are
            // added rather than dropped onto a frame.
            var result = await RunEditAsync(spread, () => box is null
                ? editor.AddPhotos(spread, ids)
                : editor.DropOnFrame(spread, box, ids, onPill), dropped: ids, onFrame: box);
            AfterEdit(result, placed: ids);
        };
        Spread.PhotosDroppedOnShape += async (shape, ids) =>
        {
            if (CurrentSpread is not { } spread || Editor is not { } editor) return;
            var result = await RunEditAsync(spread, () => editor.DropOnShape(spread, shape, ids));
            AfterEdit(result, placed: ids);
        };
        Spread.WarningClicked += async (box, kind) =>
        {
            if (kind == "orientation")
            {
                // Says what is mismatched and when it still prints; never "repair" it for the user.
                await InfoDialog.Show(this, Strings.OrientationMismatch,
                    Strings.OrientationMismatchHelp, InfoIllustration.OrientationMismatch);
                return;
            }
            if (CurrentSpread is null || Editor is not { } editor || box.PhotoId is not { } photoId
                || editor.FindPhoto(photoId) is not { } photo) return;
            // Pending panel edits are committed before the gesture opens, so they don't become
            // part of it.
            CommitPanels();
            var gesture = editor.BeginGesture();
            // The frame is refreshed only when the nudge actually cleared something and the
            // gesture was recorded as one undo step.
            if (FoldGuard.NudgeClear(editor.Project.Album.SpreadWidthMm, box, photo)
                && editor.EndGesture(gesture))
                AfterFrameEdit();
        };
        Spread.SwapRequested += async (from, to, force) =>
        {
            if (CurrentSpread is not { } spread || Editor is not { } editor) return;
            var result = await RunEditAsync(spread, () => editor.SwapPhotos(spread, from, to, force));
            AfterEdit(result);
        };
        Spread.DisplayChanged += PlacePill;

        Strip.PhotosDropped += async (index, between, ids) =>
        {
            if (_session is null || Editor is not { } editor) return;
            if (between)
            {
                // No spread is passed, so the overflow and crowding prompts in RunEditAsync never
                // fire for a new collage.
                var result = await RunEditAsync(null, () => editor.InsertCollageWithPhotos(index, ids),
                    Strings.NewCollage);
                AfterEdit(result, structural: true, placed: ids);
                return;
            }
            // Onto a tile that renders a size mismatch matters: the tile's own tray warns about
            // exactly the photos that cannot be this print shape, and asking again is noise.
            await AddPhotosToSpreadAsync(index, ids);
        };
        Strip.PlacedPhotoDropped += async (index, between, boxId, spreadId) =>
        {
            if (_session is null || Editor is not { } editor
                || _session.Project.Spreads.FirstOrDefault(s => s.Id == spreadId) is not { } source
                || source.Items.FirstOrDefault(b => b.Id == boxId) is not { } box) return;
            // Dropping between tiles, or at an index outside the collage list, leaves no target
            // spread. Then the index is passed on as an insert position; otherwise -1 means "no
            // insert".
            var target = !between && index >= 0 && index < _session.Project.Spreads.Count
                ? _session.Project.Spreads[index] : null;
            // Where it lands defines what the tile shows.
            var result = await RunEditAsync(target,
                () => editor.MovePhoto(box, source, target, between ? index : -1), Strings.MovePhoto);
            AfterEdit(result, structural: true);
        };
        Strip.CollageCommand += async (index, command) => await CollageCommandAsync(index, command);
    }

    private async Task<EditResult> RunEditAsync(Spread? spread, Func<EditResult> edit, string? action = null,
        IReadOnlyList<string>? dropped = null, PhotoBox? onFrame = null)
    {
        // The first attempt always runs. The dialogs below only react to the outcome it reports.
        var result = edit();

        // A drop can overflow the mockup's frames, so "does it fit?" has two honest answers. Ask the
        // person rather than deciding: keeping one photo per page changes the photo count, and flowing
        // them on adds pages. This mirrors the frame asking when it is dropped too many photos onto.
        if (result.Outcome == EditOutcome.MockupFull && spread is not null && dropped is not null
            && Editor is { } albumEditor && albumEditor.PlanMockupOverflow(spread, dropped) is { } overflow)
        {
            // A one-based page number for the dialog. For a spread that is not in the project,
            // IndexOf gives -1, so this becomes 0.
            var collageNumber = albumEditor.Project.Spreads.IndexOf(spread) + 1;
            var choice = await new MockupOverflowWindow(overflow, collageNumber,
                id => albumEditor.FindPhoto(id)?.FileName ?? id).ShowDialog<string?>(this);
            // Closing the window without choosing gives null, which falls through to NoChange like
            // any other unknown answer.
            return choice switch
            {
                "keep" => albumEditor.PlaceIntoMockupKeepingFirst(spread, dropped, onFrame),
                "flow" => albumEditor.PlaceIntoMockupFlowingOn(spread, dropped, onFrame),
                _ => EditResult.NoChange,
            };
        }

        if (result.Outcome == EditOutcome.NeedsCrowdingConsent && spread is not null && Editor is { } editor)
        {
            var (header, body) = EditorMessages.Describe(result, action ?? Strings.AddPhotosAction).Value;
            if (!await InfoDialog.Confirm(this, header, body, InfoIllustration.TooManyPhotosForPrint,
                Strings.AddThemAnyway, Strings.Cancel)) return result;
            editor.AllowCrowding(spread);
            // The same delegate runs a second time, now that crowding is allowed on this spread.
            // Each edit passed in must therefore be safe to repeat after its first run returned
            // NeedsCrowdingConsent.
            result = edit();
        }
        // A drop that still asks for consent has already been asked about, so it gets no second
        // dialog here. Any other outcome EditorMessages can describe is shown as information only.
        if (result.Outcome != EditOutcome.NeedsCrowdingConsent && EditorMessages.Describe(result, action ?? Strings.AddPhotosAction)
            is var (message, advice))
        {
            // Noticing the standout is the whole point, and the dialog's illustration carries that now
            // instead of the band beside the box.
            await InfoDialog.Show(this, message, advice, result.Outcome == EditOutcome.OrientationClash
                ? InfoIllustration.PhotoStandsOut
                : InfoIllustration.PhotoIsNearTheEdge);
        }
        return result;
    }

    private void AfterEdit(EditResult result, bool structural = false,
        IReadOnlyList<string>? placed = null, int? refresh = null)
    {
        if (_session is null || !result.Changed) return;
        _session.MarkDirty();
        // The strip's tile count is compared with the project's collage count. A difference means
        // the edit added or removed a collage, so the whole strip is rebuilt even when the caller
        // did not ask for it.
        var tiles = Strip.TileCount;
        // A negative index means the edit names no collage to move to, so the current one stays
        // selected.
        if (result.Index >= 0) _index = result.Index;
        // Photos just placed are deselected in the gallery so the same selection is not dropped
        // twice.
        if (placed is not null) Gallery.Deselect(placed);
        if (structural || tiles != _session.Project.Spreads.Count)
        {
            Strip.Show(_session, _thumbnails, _index);
            CollagesChanged();
        }
        else
        {
            // Rebuilding every tile for one changed tile is the same scroll-jump the in-place refresh exists to
            // prevent.
            Strip.Refresh(refresh ?? _index);
            CollagesChanged(refresh ?? _index);
        }
        Gallery.RefreshUsage();
        ShowCurrent();
    }

    private void Undo_Click(object? sender, RoutedEventArgs e) => UndoRedo(undo: true);
    private void Redo_Click(object? sender, RoutedEventArgs e) => UndoRedo(undo: false);

    private void UndoRedo(bool undo)
    {
        // Undo has always acted on committed state — the user expects Ctrl+Z to undo what they are
        // typing in the title field too. So the panels commit first and the shortcut stops being dead
        // while a text box has focus.
        CommitPanels();
        if (_session is null || Editor is not { } editor) return;
        // A nudge, a resize, or a flip is a gesture's whole effect inside it; undo takes the
        // enclosing one back.
        if (!(undo ? editor.Undo() : editor.Redo())) return;
        // Undo or redo can remove collages. This keeps the index in range, and at 0 when the list
        // is empty.
        _index = Math.Clamp(_index, 0, Math.Max(0, _session.Project.Spreads.Count - 1));
        Strip.Show(_session, _thumbnails, _index);
        CollagesChanged();
        Gallery.RefreshUsage();
        ShowCurrent();
    }

    // ----- layouts ------------------------------------------------------------

    private void Layouts_Click(object? sender, RoutedEventArgs e) => BounceLayoutToCollageAsync();

    private void Shuffle_Click(object? sender, RoutedEventArgs e) => Shuffle(1);

    // Shuffle pages back and forward through the collage's own layouts; no library to open.
    private void Shuffle(int direction)
    {
        if (CurrentSpread is not { Items.Count: > 0 } spread || Editor is not { } editor) return;
        // Null means no saved layout suits this many photos. The spread is left as it was.
        if (editor.CycleLayout(spread, direction) is not var (layout, position, total))
        {
            ShowToast(Strings.NoSavedLayoutFitsThisManyPhotosYet);
            return;
        }
        // The index is set to the current collage so AfterEdit keeps it selected and refreshes
        // only its tile.
        AfterEdit(EditResult.Done with { Index = _index });
        var photos = spread.Items.Count;
        ShowToast(string.Format(Strings.LayoutPositionOfTotal, layout.Name, position,
            Language.Count(total, Strings.LayoutCountOne, Strings.LayoutCountOther),
            Language.Count(photos, Strings.PhotoCountOne, Strings.PhotoCountOther)));
    }

    // ----- collages -----------------------------------------------------------

    private async void AddCollage_Click(object? sender, RoutedEventArgs e) => await CollageCommandAsync(_index, "add");
    private async void DuplicateCollage_Click(object? sender, RoutedEventArgs e) => await CollageCommandAsync(_index, "duplicate");
    private async void DeleteCollage_Click(object? sender, RoutedEventArgs e) => await CollageCommandAsync(_index, "delete");

    private async Task CollageCommandAsync(int index, string command)
    {
        // Out-of-range indexes are ignored, so a stale tile command after a delete does nothing.
        if (_session is not { } session || Editor is not { } editor || index < 0 || index >= session.Project.Spreads.Count)
            return;
        switch (command)
        {
            case "export-print": await ExportAsync(index); return;
            case "export-social": await ExportForSocialAsync(index); return;
            case "add":
                // The editor returns the new collage's index, which becomes the current one.
                AfterEdit(new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, editor.AddEmptyCollage(index)), structural: true);
                break;
            case "duplicate":
                AfterEdit(new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, editor.DuplicateCollage(index)), structural: true);
                break;
            case "left" or "right":
                var moved = editor.MoveCollage(index, command == "left" ? index - 1 : index + 1);
                // A returned index equal to the old one means the collage could not move, as at
                // either end, so nothing is refreshed.
                if (moved == index) break;
                AfterEdit(new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, moved), structural: true);
                break;
            case "delete":
                var spread = session.Project.Spreads[index];
                // With other collages left, deleting needs confirmation only when this one holds
                // at least one placed photo.
                if (session.Project.Spreads.Count > 1 && spread.Items.Any(b => b.PhotoId is not null)
                    && !await InfoDialog.Confirm(this, Strings.DeleteThisCollage,
                        string.Format(Strings.CollageAndItsPhotoPlacementsWillBeRemovedThe, index + 1), InfoIllustration.DeleteSpread, Strings.DeleteCollage, Strings.Keep, danger: true)) return;
                // The only collage is emptied, not removed. This asks only when it has frames or
                // texts to lose.
                if (session.Project.Spreads.Count == 1 && (spread.Items.Count > 0 || spread.Texts.Count > 0)
                    && !await InfoDialog.Confirm(this, Strings.DeleteThisCollage,
                        Strings.ItIsTheOnlyCollageInTheAlbumSoItIsEmptied, InfoIllustration.DeleteSpread, Strings.EmptyIt, Strings.Keep, danger: true)) return;
                var result = editor.DeleteCollage(index);
                // An only collage that is already empty produces no edit, just a toast.
                if (result.Outcome == EditOutcome.AlreadyEmpty)
                {
                    ShowToast(Strings.ThisIsYourOnlyCollageAndItIsAlreadyEmpty);
                    return;
                }
                AfterEdit(result, structural: true);
                if (result.Outcome == EditOutcome.Emptied) ShowToast(Strings.CollageEmptied);
                break;
        }
    }

    // ----- the rest of the keys -----------------------------------------------

    // Delete removes the selected PHOTO from the collage, same as the trash action on it. Removing the

    // COLLAGE is a deliberate, separate command (the tile's Delete action), never a stray keystroke.
    private void RemoveSelectedPhoto()
    {
        if (CurrentSpread is not { } spread || Editor is not { } editor
            || Spread.Selected is not { PhotoId: not null } box) return;
        // Removing a photo keeps the current collage selected.
        AfterEdit(editor.RemovePhoto(spread, box) with { Index = _index });
        // The selection is cleared because the selected box no longer holds a photo.
        Spread.Select(null);
    }

    private bool HandleEditorKey(KeyEventArgs e)
    {
        if (_session is null) return false;
        // A key during a title or the photo filter still sits uncommitted; every shortcut
        // below reads or replaces the project, and editing keys then belong to the text box.
        CommitPanels();
        // Advanced mode gets the first chance at every key. Only keys it declines reach the
        // shortcuts below.
        if (_advanced && HandleAdvancedKey(e)) return true;
        // Command (Meta) counts as Control, so the same shortcuts work on macOS.
        var mod = e.KeyModifiers.HasFlag(KeyModifiers.Control)
              || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        switch (e.Key)
        {
            case Key.Y when mod:
                UndoRedo(undo: false);
                return true;
            // This case must stay above plain Ctrl+Z, because the first matching case wins and
            // Shift+Ctrl+Z would otherwise undo instead of redo.
            case Key.Z when mod && e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                UndoRedo(undo: false);
                return true;
            case Key.Z when mod:
                UndoRedo(undo: true);
                return true;
            // Backspace is treated as Delete. Both are ignored with a modifier held, so they don't
            // steal combinations.
            case Key.Delete or Key.Back when !mod:
                RemoveSelectedPhoto();
                return true;
            case Key.Down when !mod:
                Shuffle(1);
                return true;
            case Key.Up when !mod:
                Shuffle(-1);
                return true;
        }
        return false;
    }

    // Where the callout pill sits over the spread: near the display's top, pinned to its right edge.
    // Hidden in advanced mode, for a collage with nothing to arrange, for a narrow display, and while
    // the tile survey is open.
    private void PlacePill(Rect display)
    {
        var spread = CurrentSpread;
        // The pill also needs a display wider than 200 to be shown.
        CollagePill.IsVisible = !_advanced && !AllGrid.IsVisible
            && spread is { Items.Count: > 0 } && display.Width > 200;
        // Colors and position are only worked out while the pill is visible.
        if (!CollagePill.IsVisible || Editor is not { } editor || spread is null) return;

        // The count comes from the saved layouts that suit this many photos; Art Designs count only
        // where they suit the page's shape.
        var photos = spread.Items.Count;
        var album = editor.Project.Album;
        var pageAspect = PageAspectFit.PageAspect(album.SpreadWidthMm, album.PageHeightMm);
        var all = editor.PresentableLayouts(spread, photos);
        // Art Designs are counted out of the same list, so the tooltip's total already includes
        // them.
        var artLayouts = all.Count(l => l.Kind == LayoutKind.Art && PageAspectFit.Suits(l, pageAspect));
        ToolTip.SetTip(PillLayouts, (all.Count == 0 ? Strings.LayoutsNoSavedLayoutFits
            : string.Format(Strings.LayoutsFitThisCollage, all.Count,
                Language.Count(photos, Strings.PhotoCountOne, Strings.PhotoCountOther)))
            + (artLayouts > 0 ? Language.Count(artLayouts,
                Strings.ArtDesignFitsOne, Strings.ArtDesignsFitOther) : ""));
        // A collage with at least one Art Design in its present shape gets the gradient pill; the
        // rest keep the dark one.
        CollagePill.Background = artLayouts > 0
            ? new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0xF0, 0x7C, 0x3A, 0xED), 0),
                    new GradientStop(Color.FromArgb(0xF0, 0xDB, 0x27, 0x77), 1),
                },
            }
            : new SolidColorBrush(Color.FromArgb(0xD9, 0x16, 0x1A, 0x20));
        CollagePill.BorderBrush = new SolidColorBrush(artLayouts > 0
            ? Color.FromRgb(0xC9, 0xA7, 0xFF) : Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF));
        // The pill is measured first so DesiredSize holds its real width before it is
        // right-aligned with an 8-unit inset.
        CollagePill.Measure(Size.Infinity);
        Canvas.SetLeft(CollagePill, display.Right - CollagePill.DesiredSize.Width - 8);
        Canvas.SetTop(CollagePill, display.Top + 8);
    }

    private async void Export_Click(object? sender, RoutedEventArgs e) => await ExportAsync();

    // ----- the full-page spread preview ---------------------------------------------------------
    // Every collage at the print's own proportions, opened at the current one.
    private async void PrintPreview_Click(object? sender, RoutedEventArgs e)
    {
        // With no collages there is nothing to preview, so the window does not open.
        if (_session is not { Project: { Spreads: { Count: > 0 } } project }) return;
        CommitPanels();
        // The preview opens at the current collage.
        await new PrintPreviewWindow(_session.Project, _index).ShowDialog(this);
    }
}
