using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using Brushes = Avalonia.Media.Brushes;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The two modes: the simple one with its quick tools and the Advanced one
/// (the full editor with its side and bottom panels).
/// </summary>
public partial class MainWindow
{
    /// <summary>Switches modes — and always settles the panels, so advanced
    /// work done just before switching down is never lost.</summary>
    private void UpdateModeUi()
    {
        // Commits run before any panel is hidden, so pending side-panel edits and inline text are
        // kept when the panels go away.
        CommitPanels();
        EndInlineTextEdit(true);
        SidePanel.IsVisible = LeftPanel.IsVisible = _advanced;
        PaintLeftPanel();
        RefreshSidePanel();
        QuickTools.IsVisible = !_advanced;
        AdvancedTools.IsVisible = _advanced;
        BackToCollagesButton.IsVisible = _advanced;
        ArtPair.IsVisible = TutorialsButton.IsVisible = !_advanced;
        UpdateProofBadge();
        ZoomPill.IsVisible = _advanced;
        StripBar.IsVisible = !_advanced;
        ApplyCollageView();
        ApplyFileNameLabels();
        PaintOutButtons();
        PlacePill(Spread.Display());
        // Runs at Background priority, after the visibility changes above have been laid out, so
        // FitBar measures the new layout.
        Avalonia.Threading.Dispatcher.UIThread.Post(FitBar, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>A layout/position gesture ended: the editor normalized + clamped
    /// the frames, so revoke Auto and refresh the view — no history batch, hence
    /// no undo count to report.</summary>
    private void AfterFrameEdit() =>
        AfterEdit(new(EditOutcome.Done, 0, 0, 0, 0, 0, 0, _index));

    // ---------------- frame + arrangement ops ----------------

    /// <summary>Paints the snap and guides toggles in the accent style while on.</summary>
    private void PaintToggles()
    {
        SnapButton.Classes.Set("accent", Spread.SnapToGrid);
        GuidesButton.Classes.Set("accent", Spread.ShowGuides);
    }

    private void Snap_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Spread.SnapToGrid = SettingsStore.Current.SnapToGrid = !Spread.SnapToGrid;
        SettingsStore.Save();
        PaintToggles();
        Spread.InvalidateVisual();
    }

    private void Guides_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Spread.ShowGuides = SettingsStore.Current.ShowGuides = !Spread.ShowGuides;
        SettingsStore.Save();
        PaintToggles();
    }

    // ---------------- zoom (step / reset buttons, Ctrl+= / Ctrl+- / Ctrl+0) ----------------

    private void ZoomIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Spread.ZoomTo(Math.Min(4.0, Math.Floor(Spread.Zoom * 4 + 1e-6) / 4 + 0.25));

    /// <summary>
    /// The mirror of zoom-in: round up to the quarter, then step down, never below 1x. For example,
    /// 1.6 becomes 1.5 and 1.5 becomes 1.25.
    /// </summary>
    private void ZoomOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        Spread.ZoomTo(Math.Max(1.0, Math.Ceiling(Spread.Zoom * 4 - 1e-6) / 4 - 0.25));

    private void ZoomFit_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Spread.ResetZoom();

    private void AddFrame_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentSpread is not { } spread || Editor is not { } editor) return;
        var added = editor.AddFrame(spread);
        // The view refreshes first and then the new frame is selected, so the selection lands on
        // the refreshed frames.
        AfterFrameEdit();
        Spread.SelectFrames(new[] { added });
    }

    private void DeleteFrame_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => DeleteSelectedFrames();

    private void DeleteSelectedFrames()
    {
        if (CurrentSpread is not { } spread || Editor is not { } editor || Spread.SelectedFrames.Count == 0)
            return;
        if (editor.DeleteFrames(spread, Spread.SelectedFrames.ToList()).Changed)
        {
            // The selection is cleared before the refresh so it never points at deleted frames.
            Spread.SelectFrames(Array.Empty<PhotoBox>());
            AfterFrameEdit();
        }
    }

    /// <summary>Reset Framing — restores the selected frames' photos to a
    /// centered fit with no rotation, keeping the frame size and position —
    /// from the arrange toolbar (buttons/shortcut) and the frame's menu.</summary>
    private void ResetFraming_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        ResetFraming(Spread.SelectedFrames.ToList());

    private void ResetFraming(IReadOnlyList<PhotoBox> boxes)
    {
        if (Editor is not { } editor || boxes.Count == 0) return;
        var gesture = editor.BeginGesture();
        // Only frames holding a photo are reset. Empty frames have no framing to restore.
        foreach (var box in boxes.Where(b => b.PhotoId != null))
            box.Crop = new CropSettings();
        // EndGesture reports whether anything changed. When it didn't, no refresh or history entry
        // is made.
        if (editor.EndGesture(gesture)) AfterFrameEdit();
    }

    private void FitToSafe_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentSpread is not { } spread || Editor is not { } editor) return;
        if (editor.FitToSafeArea(spread)) AfterFrameEdit();
        else ShowToast(Strings.EveryFrameIsAlreadyInsideTheSafeArea);
    }

    /// <summary>Align the selected frames; with nothing selected, a hint is
    /// shown instead.</summary>
    private void AlignSelected(FrameAlignment.AlignMode mode)
    {
        // A toast appears only when nothing is selected. When frames are selected but already
        // aligned, nothing is shown.
        if (CurrentSpread is { } spread && Editor is { } editor &&
            editor.AlignFrames(spread, Spread.SelectedFrames.ToList(), mode))
            AfterFrameEdit();
        else if (Spread.SelectedFrames.Count == 0)
            ShowToast(Strings.SelectTheFramesToAlignFirst);
    }

    private void DistributeSelected(bool horizontal)
    {
        // Even spacing needs three frames, since two frames have no inner gap to balance.
        if (Spread.SelectedFrames.Count < 3)
        { ShowToast(Strings.SelectThreeOrMoreFramesToSpaceThemEvenly); return; }
        if (CurrentSpread is { } spread && Editor is { } editor &&
            editor.DistributeFrames(spread, Spread.SelectedFrames.ToList(), horizontal))
            AfterFrameEdit();
    }

    /// <summary>Move one frame forward/backward/front/back — the right-click
    /// menu's restack commands.</summary>
    private void Restack(PhotoBox box, ZMove move)
    {
        if (CurrentSpread is { } spread && Editor is { } editor && editor.Restack(spread, box, move))
            AfterFrameEdit();
    }

    /// <summary>Take the photo out of the frame, leaving it empty — the
    /// "Remove Photo" command.</summary>
    private void EmptyFrame(PhotoBox box)
    {
        if (Editor is not { } editor || box.PhotoId == null) return;
        var gesture = editor.BeginGesture();
        // The crop is cleared along with the photo so a later photo in this frame starts from a
        // centered fit.
        box.PhotoId = null;
        box.Crop = new CropSettings();
        if (editor.EndGesture(gesture)) AfterFrameEdit();
    }

    // ---------------- copy & paste frames ----------------

    private void CopyFrames()
    {
        if (Spread.SelectedFrames.Count == 0) return;
        // Clones are stored, so later edits to the frames do not change what gets pasted.
        _frameClipboard = Spread.SelectedFrames.Select(b => b.Clone()).ToList();
        ShowToast(Language.Count(_frameClipboard.Count,
            Strings.FrameCopiedCtrlVPastesIt, Strings.FramesCopiedCtrlVPastesThem));
    }

    /// <summary>Pastes the clipboard — or, for Duplicate, offsets a fresh copy
    /// of the SELECTED frames a little. Pasted frames come selected;
    /// duplicates do not replace the clipboard.</summary>
    private void PasteFrames(bool duplicate)
    {
        // Duplicate clones the selection, so the offsets never touch the live frames. With nothing
        // selected the source is empty and nothing happens.
        var source = duplicate
            ? Spread.SelectedFrames.Select(b => b.Clone()).ToList()
            : _frameClipboard;
        if (CurrentSpread is not { } spread || Editor is not { } editor || source.Count == 0) return;
        // The offset is 10 screen pixels turned into millimetres, so the shift looks the same at
        // any zoom.
        var offset = Spread.MmPerScreenPx * 10;
        var pasted = editor.PasteFrames(spread, source, offset, offset);
        // The clipboard is replaced by the pasted copies, so each further Ctrl+V offsets from the
        // last paste and staggers the copies instead of stacking them. Duplicate leaves the
        // clipboard alone.
        if (!duplicate)
            _frameClipboard = pasted.Select(b => b.Clone()).ToList(); // paste again → next offset
        AfterFrameEdit();
        Spread.SelectFrames(pasted);
    }

    /// <summary>Arrow-key nudge; presses more than a second apart start a new gesture.</summary>
    private void Nudge(double dxMm, double dyMm)
    {
        if (CurrentSpread is not { } spread || Editor is not { } editor) return;
        var now = DateTime.UtcNow;
        // A press within a second of the last successful nudge joins that nudge's gesture, so held
        // or repeated arrows undo as one step. _lastNudgeUtc only moves when a nudge actually
        // changed something.
        if (editor.NudgeFrames(spread, Spread.SelectedFrames.ToList(), dxMm, dyMm,
            newStep: now - _lastNudgeUtc > TimeSpan.FromSeconds(1)))
        {
            _lastNudgeUtc = now;
            AfterFrameEdit();
        }
    }

    /// <summary>Arrow-key nudge plus select-all, delete, zoom and
    /// copy/paste/duplicate for the advanced mode — and Escape backs out of
    /// a reframe before leaving.</summary>
    private bool HandleAdvancedKey(Avalonia.Input.KeyEventArgs e)
    {
        // Every other key goes to the overlay first. Escape must reach the reframe and leave
        // handling below, so it skips the overlay.
        if (e.Key != Key.Escape && HandleOverlayKey(e)) return true; // Escape is handled here first
        var primary = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var hasSel = Spread.SelectedFrames.Count > 0;
        // Steps are in millimetres, so a nudge moves the same real distance at any zoom.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1; // Shift = 10 mm steps
        switch (e.Key)
        {
            case Key.Escape:
                // A first Escape ends an open reframe, and only a second one leaves the advanced
                // mode.
                if (Spread.Reframing != null) Spread.SetReframe(null);
                else ExitAdvanced();
                return true;
            case Key.Left when hasSel && !primary: Nudge(-step, 0); return true;
            case Key.Right when hasSel && !primary: Nudge(step, 0); return true;
            case Key.Up when hasSel && !primary: Nudge(0, -step); return true;
            case Key.Down when hasSel && !primary: Nudge(0, step); return true;
            // This holds only without Ctrl or Cmd, so modified Delete and Backspace presses fall
            // through unhandled.
            case Key.Delete or Key.Back when !primary: DeleteSelectedFrames(); return true;
            case Key.C when primary: CopyFrames(); return true;
            case Key.V when primary: PasteFrames(duplicate: false); return true;
            case Key.D when primary: PasteFrames(duplicate: true); return true;
            case Key.OemPlus or Key.Add when primary: ZoomIn_Click(null, new()); return true;
            case Key.OemMinus or Key.Subtract when primary: ZoomOut_Click(null, new()); return true;
            case Key.D0 or Key.NumPad0 when primary: Spread.ResetZoom(); return true;
            case Key.A when primary && CurrentSpread is { } spread:
                // Hidden and locked frames are left out of select-all so later bulk edits cannot
                // move or delete them.
                Spread.SelectFrames(spread.Items.Where(b => !b.IsHidden && !b.Locked));
                return true;
        }
        return false;
    }

    // ---------------- context menu ----------------

    private void ShowFrameMenu(PhotoBox? box)
    {
        var items = new List<Control>();
        if (box != null)
        {
            bool hasPhoto = box.PhotoId != null;
            Add(Strings.ReframePhoto, () => Spread.SetReframe(box), hasPhoto);
            Add(Strings.ResetFraming, () => ResetFraming(new[] { box }), hasPhoto);
            items.Add(new Separator());
            Add(Strings.BringToFront, () => Restack(box, ZMove.Front), true);
            Add(Strings.BringForward, () => Restack(box, ZMove.Forward), true);
            Add(Strings.SendBackward, () => Restack(box, ZMove.Backward), true);
            Add(Strings.SendToBack, () => Restack(box, ZMove.Back), true);
            items.Add(new Separator());
            Add(Strings.Copy, CopyFrames, true);
            Add(Strings.Duplicate, () => PasteFrames(duplicate : true), true);
            Add(Strings.RemovePhoto, () => EmptyFrame(box), hasPhoto);
            // This deletes the whole current selection, which may be more than the clicked frame.
            Add(Strings.DeleteFrame, DeleteSelectedFrames, true);
        }
        else
        {
            Add(Strings.AddFrame, () => AddFrame_Click(null, new()), true);
            // Paste is greyed out until something has been copied.
            Add(Strings.Paste, () => PasteFrames(duplicate: false), _frameClipboard.Count > 0);
            Add(Strings.SelectAllFrames,
                () => Spread.SelectFrames((CurrentSpread?.Items ?? new()).Where(b => !b.IsHidden && !b.Locked)), true);
            items.Add(new Separator());
            Add(Strings.ExportThisCollagePrint, () => _ = ExportAsync(_index), true);
            Add(Strings.ExportForSocialMediaBeta, () => _ = ExportForSocialAsync(_index), true);
        }

        var menu = new ContextMenu { ItemsSource = items };
        menu.Open(Spread);

        // Each item wraps its own action. Enablement is set on the MenuItem itself, because the
        // command always reports it can execute.
        void Add(string label, System.Action run, bool enabled) =>
            items.Add(new MenuItem { Header = label, IsEnabled = enabled, Command = new ActionCommand(run) });
    }

    // ---------------- albums & arrangement wiring ----------------

    /// <summary>Connects the rail's commands: drag a collage to a new place,
    /// split a timeline group, merge a group into the one before it, or
    /// shift the boundary between two groups. Timeline edits are applied by
    /// <see cref="ApplyTimelineAsync"/>.</summary>
    private void WireAlbumCommands()
    {
        Strip.CollageMoved += (from, insertAt) =>
        {
            if (Editor is not { } editor) return; // insertAt is a row INDEX, 0..spreads
            // Removing the row at from shifts every later row up one, so a drop below the source
            // lands one slot earlier. Moving row 1 to insertAt 4 gives 3.
            var to = insertAt > from ? insertAt - 1 : insertAt; // the target row's slot in the new order
            var index = editor.MoveCollage(from, to);
            // MoveCollage returns from when nothing moved, so dropping a row back in place records
            // no edit.
            if (index != from) AfterEdit(new(EditOutcome.Done, 0, 0, 0, 0, 0, 0, index), true);
        };
        Timeline.GroupSelected += GoTo;
        Timeline.SplitRequested += (group, after) =>
            ApplyTimelineAsync(editor =>
                TimelineGroups.Split(editor.TimelineFromAlbum(), group, after), group + 1);
        Timeline.MergeRequested += boundary =>
            ApplyTimelineAsync(editor => TimelineGroups.Merge(editor.TimelineFromAlbum(), boundary), boundary);
        Timeline.BoundaryShifted += (boundary, delta) =>
            ApplyTimelineAsync(editor =>
                TimelineGroups.ShiftBoundary(editor.TimelineFromAlbum(), boundary, delta), delta > 0 ? boundary : boundary + 1);
    }

    /// <summary>Points the shared editor core at the desktop's text measuring
    /// and the collage palette, which needs the thumbnails once they exist.</summary>
    private void BridgeEditor(AlbumSession session)
    {
        session.Editor.TextWidthMm = EditorBridge.TextWidthMm;
        session.Editor.TextHeightMm = EditorBridge.TextHeightMm;
        // This is checked each time it is called, so it returns an empty palette until thumbnails
        // exist and real colours after that.
        session.Editor.CollagePalette = spread => _thumbnails is { } thumbs
            ? EditorBridge.CollagePalette(spread, session, thumbs)
            : Array.Empty<Rgb>();
    }


    // ---------------- AI layouts ----------------

    private void AiLayouts_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An empty collage has nothing to arrange, so the button does nothing there.
        if (CurrentSpread is not { Items.Count: > 0 } spread || Editor is not { } editor) return;
        var result = editor.AiLayouts(spread);
        if (result.Changed) AfterEdit(result, false);
        else ShowToast(Strings.EveryArrangementTheEngineHasForThesePhotosIs);
    }

    // ---------------- Mirror / Flip ----------------

    private void Mirror_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentSpread is { } spread && Editor is { } editor)
            AfterEdit(editor.ToggleMirror(spread), false);
    }

    private void Flip_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (CurrentSpread is { } spread && Editor is { } editor)
            AfterEdit(editor.ToggleFlip(spread), false);
    }

    /// <summary>An active mirror/flip reads as an accent button — the toolbar
    /// stays honest about the state it is holding.</summary>
    private void PaintMirrorButtons()
    {
        var spread = CurrentSpread;
        MirrorButton.Foreground = spread?.Mirrored == true
            ? (IBrush)this.FindResource("AccentBrush")! : (IBrush)this.FindResource("PrimaryTextBrush")!;
        FlipButton.Foreground = spread?.FlippedVertically == true
            ? (IBrush)this.FindResource("AccentBrush")! : (IBrush)this.FindResource("PrimaryTextBrush")!;
        ToolTip.SetTip(MirrorButton, spread?.Mirrored == true
            ? Strings.MirroredClickToFlipThisCollageBack
            : Strings.MirrorFlipThisCollageSArrangementLeftToRight);
        ToolTip.SetTip(FlipButton, spread?.FlippedVertically == true
            ? Strings.FlippedClickToTurnThisCollageBack
            : Strings.FlipTurnThisCollageSArrangementTopToBottom);
    }

    /// <summary>Automatic Album: the engine builds designed collages from the
    /// marked photos, or — with fewer than two selected — from the whole
    /// gallery, after the plan dialog is confirmed.</summary>
    private async Task AutoAlbumAsync(IReadOnlyList<string>? picked = null)
    {
        if (_session is not { } session || Editor is not { } editor) return;
        // An explicit but empty pick shows a hint. A null pick falls back to the gallery
        // selection.
        if (picked is { Count: 0 })
        { await InfoDialog.Show(this, Strings.NoPhotosAreMarkedYet, Strings.ClickTheOnThePhotosYouWantInTheAlbumOrSelect, InfoIllustration.NoPhotosSelected); return; }

        // Marked or several selected photos build one collage; otherwise the whole gallery.
        var selected = picked ?? Gallery.SelectedIds;
        // A passed-in pick always builds one collage, even from a single photo. A gallery
        // selection does so only with two or more photos, because one selected photo means the
        // whole gallery is used.
        bool fromSelection = picked != null || selected.Count > 1;
        var photos = fromSelection ? selected : session.Project.Photos.Select(p => p.Id).ToList();
        if (photos.Count == 0)
        { await InfoDialog.Show(this, Strings.NoPhotosYet, Strings.AddPhotosToTheGalleryFirstThenTheAlbumCanBe, InfoIllustration.NoPhotosSelected); return; }

        // This counts the collages that already have frames or text, so the plan dialog can
        // account for the work already there.
        int collagesWithWork = session.Project.Spreads.Count(s => s.Items.Count > 0 || s.Texts.Count > 0);
        var plan = await new AutoAlbumWindow(photos.Count, fromSelection, collagesWithWork).ShowDialog<AutoBuildPlan?>(this);
        // Cancelling the dialog returns null and leaves the album untouched.
        if (plan == null) return;

        ShowBusy(Strings.BuildingTheAlbum);
        var result = editor.BuildAutoAlbum(plan, photos);
        HideBusy();
        AfterEdit(result, true, photos);
        // The count is read after the build, so it reports the album's full collage count.
        ShowToast(string.Format(Strings.AlbumBuiltCollagesFromPhotos,
            session.Project.Spreads.Count, photos.Count));
    }

    private async void AutomaticAlbum_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This settles unsaved work before a folder is picked, and stops when the user declines.
        if (!await ConfirmLeaveAsync()) return;
        var folders = await StorageProvider.OpenFolderPickerAsync(new()
        { Title = Strings.ChooseAFolderWithThePhotosToBuildTheAlbum });
        // Only the first chosen folder is used, and only when it has a local path.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } dir)
            await AutomaticAlbumAsync(dir);
    }
}

/// <summary>Context-menu command adapter.</summary>
internal sealed class ActionCommand : System.Windows.Input.ICommand
{
    private readonly System.Action _run;
    public ActionCommand(System.Action run) => _run = run;
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run();
}
