/*
 * Drives the spread canvas around the main window: peek previews of neighbouring collages and the
 * cover, moving and inserting photos through the editor, space-bar holding in the advanced editor,
 * the alignment menu, and file-name labels. UpdateNeighbours first shows cached previews, then
 * awaits fresh ones and uses them only if no newer call has started, tracked by _neighbourRequest.
 * Photo edits go through the editor inside RunEditAsync, and the result then goes to AfterEdit.
 * All of these read the shared _session, _index and _advanced state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using TalbeLor.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Key = Avalonia.Input.Key;
using MouseButton = Avalonia.Input.MouseButton;
using OS = System.OperatingSystem;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    // Cached brushes for alignment guide lines/bars — allocated once, reused each draw
    private static readonly IBrush AlignRuleBrush = new SolidColorBrush(Color.FromRgb(242, 194, 62));
    private static readonly IBrush AlignBarBrush = new SolidColorBrush(Color.FromRgb(201, 207, 216));

    private static readonly double[] FileNameOpacities = { 1.0, 0.5, 0.25 };

    /// <summary>
    /// Meta (Command) on macOS and Control elsewhere.
    /// </summary>
    private static readonly KeyModifiers Cmd = OS.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Each entry pairs a number with a label and a description string.
    /// </summary>
    private static readonly (int, string, string)[] PreviewQualities =
    {
        (400, Strings.Fast, Strings.CollagesOpenFastestThePhotosLookSoftOnScreen),
        (1000, Strings.Medium, Strings.T1XSDefaultQuickAndSharpEnoughOnAnOrdinary),
        (1600, Strings.Best, Strings.TheSharpestOnARetinaScreenCollagesOpenA),
    };

    private static readonly TimeSpan OfferRecheckEvery = TimeSpan.FromMinutes(30);

    private static readonly int[] AutoSaveIntervals = { 0, 1, 5, 10 };

    private static readonly Color SavedLed = Color.FromRgb(85, 196, 106);
    private static readonly Color PendingLed = Color.FromRgb(242, 184, 58);
    private static readonly Color UnsavedLed = Color.FromRgb(229, 83, 75);
    private static readonly Color IdleLed = Color.FromRgb(138, 143, 152);

    /// <summary>
    /// async void, so callers cannot await it. Peeking is off in the advanced editor, when
    /// PeekNeighbours is off, or when no session or spread is open, and then both strips are
    /// cleared.
    /// </summary>
    private async void UpdateNeighbours()
    {
        var session = _session;
        if (!Spread.PeekNeighbours || _advanced || session == null || CurrentSpread == null)
        {
            Spread.SetNeighbours(null, null);
            Spread.SetEnds(false, false, false, null, 0);
            return;
        }

        // Each call takes a new token. After every await, the token is compared again so a slower,
        // older call cannot overwrite images from a newer one.
        int request = ++_neighbourRequest;
        var spreads = session.Project.Spreads;
        // Display width in device pixels, clamped to 200–2400. For example, 900 at scaling 2 gives
        // 1800, and 1500 at scaling 2 gives 3000, which is clamped to 2400.
        int width = (int)Math.Clamp(Spread.Display().Width * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1), 200, 2400);

        var previous = _index > 0 ? spreads[_index - 1] : null;
        var next = _index < spreads.Count - 1 ? spreads[_index + 1] : null;
        // Cached previews, or null ones, are shown at once so the strip is not blank while fresh
        // images load.
        Spread.SetNeighbours(previous == null ? null : _previews.Cached(previous, width),
                             next == null ? null : _previews.Cached(next, width));

        var cover = session.Project.Cover;
        // An aspect of 0 stands for no usable cover and avoids dividing by a zero height.
        double coverAspect = cover != null && cover.WidthPx > 0 && cover.HeightPx > 0
            ? (double)cover.WidthPx / cover.HeightPx
            : 0;
        // The cover is sized by display height in device pixels, clamped to 100–1600.
        int coverHeight = (int)Math.Clamp(Spread.Display().Height * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1), 100, 1600);
        bool first = _index == 0;
        bool last = _index == spreads.Count - 1;
        Spread.SetEnds(first, last, cover != null, _previews.CachedCover(coverHeight), coverAspect);

        var previousImage = previous == null ? null : await _previews.GetAsync(previous, width);
        var nextImage = next == null ? null : await _previews.GetAsync(next, width);
        // The two images are awaited one after the other. They are dropped if another call started
        // meanwhile.
        if (request == _neighbourRequest)
            Spread.SetNeighbours(previousImage, nextImage);

        // Warm the cache two collages ahead and behind
        foreach (int i in new[] { _index + 2, _index - 2 })
        {
            // Fire-and-forget: the result is discarded. Indices off either end are skipped. At
            // index 1, for example, only index 3 is requested.
            if (request == _neighbourRequest && i >= 0 && i < spreads.Count)
                _ = _previews.GetAsync(spreads[i], width);
        }

        // The cover only matters on the first spread, where the strip before it shows the cover.
        if (first && cover != null)
        {
            var coverPicture = await _previews.GetCoverAsync(coverHeight);
            if (coverPicture != null && request == _neighbourRequest)
                Spread.SetEnds(first, last, true, coverPicture, coverAspect);
        }
    }

    private async Task InsertCollageWithPhotosAsync(int at, IReadOnlyList<string> ids)
    {
        // Read once so the lambda uses the same editor the null check passed.
        var editor = Editor;
        if (editor == null)
            return;

        var result = await RunEditAsync(null, () => editor.InsertCollageWithPhotos(at, ids), Strings.NewCollage, null, null);
        AfterEdit(result, true, ids, null);
    }

    private async Task MovePlacedPhotoAsync(string boxId, int index, bool intoNew)
    {
        var session = _session;
        if (session == null)
            return;
        var editor = Editor;
        if (editor == null)
            return;
        var source = CurrentSpread;
        if (source == null)
            return;
        var box = source.Items.FirstOrDefault(b => b.Id == boxId);
        if (box == null)
            return;

        // With intoNew, index is passed on to MovePhoto and the target is null. Otherwise index
        // picks an existing target spread, and MovePhoto gets -1.
        var spreads = session.Project.Spreads;
        var target = !intoNew && index >= 0 && index < spreads.Count ? spreads[index] : null;
        // An out-of-range target ends the call with no edit and no message.
        if (!intoNew && target == null)
            return;

        var result = await RunEditAsync(target, () => editor.MovePhoto(box, source, target, intoNew ? index : -1), Strings.MovePhoto, null, null);
        AfterEdit(result, true, null, null);
    }

    private void OnSpreadBoxOpened(PhotoBox box) => EnterAdvanced(box);

    private void OnSpreadZoomChanged(double zoom) => ZoomText.Text = $"{zoom * 100:0}%";

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Space is held only in the advanced editor, and not while a TextBox has the key, so
        // typing spaces still works.
        if (_advanced && e.Key == Key.Space && e.Source is not TextBox)
        {
            Spread.HoldSpace(true);
            e.Handled = true;
        }
    }

    private void OnWindowKeyUp(object? sender, KeyEventArgs e)
    {
        // Released without checking _advanced, so leaving the advanced editor mid-hold still ends
        // the hold.
        if (e.Key == Key.Space && Spread.SpaceHeld)
        {
            Spread.HoldSpace(false);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A key-up can be lost to another window, so losing focus releases the hold.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e) => Spread.HoldSpace(false);

    // Alignment / distribution context menu

    private void AddAlignItem(string header, Action action, Control icon)
    {
        // Each click runs the given action. Items are appended to _alignMenu in call order.
        var item = new MenuItem { Header = header, Icon = icon };
        item.Click += (_, _) => action();
        _alignMenu.Items.Add(item);
    }

    private void OnAlignLeft() => AlignSelected(FrameAlignment.AlignMode.Left);
    private void OnAlignCenterX() => AlignSelected(FrameAlignment.AlignMode.HorizontalCentre);
    private void OnAlignRight() => AlignSelected(FrameAlignment.AlignMode.Right);
    private void OnAlignTop() => AlignSelected(FrameAlignment.AlignMode.Top);
    private void OnAlignCenterY() => AlignSelected(FrameAlignment.AlignMode.VerticalCentre);
    private void OnAlignBottom() => AlignSelected(FrameAlignment.AlignMode.Bottom);
    private void OnDistributeH() => DistributeSelected(true);
    private void OnDistributeV() => DistributeSelected(false);

    void ShowPrintRendererStatus(string t) =>
        RenderStatus.Text = string.Format(Strings.PrintRendererStatus, t);

    private void OnWindowResize(object? sender, SizeChangedEventArgs e) => FitBar();

    /// <summary>Where the original file names can show: the advanced editor, the collages view and the proofs.</summary>
    private enum Surface { Advanced, Fast, Proofing }

    /// <summary>Turns the file names on or off, and the surfaces named flip between shown and not.</summary>
    private void SetFileNames(bool show, IEnumerable<Surface>? flip = null)
    {
        var settings = SettingsStore.Current;
        settings.ShowFileNames = show;
        // Each listed surface toggles its flag, so a surface listed twice ends unchanged. Any
        // value other than Advanced or Fast toggles Proofing.
        foreach (var surface in flip ?? [])
        {
            if (surface == Surface.Advanced) settings.FileNamesInAdvanced = !settings.FileNamesInAdvanced;
            else if (surface == Surface.Fast) settings.FileNamesInFast = !settings.FileNamesInFast;
            else settings.FileNamesInProofing = !settings.FileNamesInProofing;
        }
        // Saved before the labels are reapplied, so the stored settings match what is shown.
        SettingsStore.Save();
        ApplyFileNameLabels();
    }

    /// <summary>The file names on the open spread, as the settings have them for the view it is in.</summary>
    private void ApplyFileNameLabels()
    {
        var settings = SettingsStore.Current;
        // Opacity 0 hides the names. Only the advanced and collages flags are read here, chosen by
        // whether the advanced editor is open.
        Spread.FileNameOpacity = settings.ShowFileNames
            && (_advanced ? settings.FileNamesInAdvanced : settings.FileNamesInFast) ? settings.FileNameOpacity : 0;
    }
}
