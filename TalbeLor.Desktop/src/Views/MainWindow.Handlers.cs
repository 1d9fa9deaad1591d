using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Editor;
using TalbeLor.Services;
using TalbeLor.Services.Licensing;
using static TalbeLor.Desktop.Services.AlbumSession;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>The width a DockPanel's children want when unconstrained: every
    /// descendant's measure is invalidated, then the children's desired widths at
    /// infinite size are summed.</summary>
    internal static double BarContentWidth(DockPanel bar)
    {
        // The descendants' measures are invalidated first, so the measure below does not reuse
        // cached sizes from the current constrained layout.
        foreach (var node in bar.GetVisualDescendants().OfType<Layoutable>())
            node.InvalidateMeasure();
        var sum = 0.0;
        foreach (Control child in bar.Children)
        {
            // Measuring at infinite size gives each child its natural width, not the width the bar
            // currently allows it.
            child.Measure(Size.Infinity);
            sum += child.DesiredSize.Width;
        }
        return sum;
    }
    private void Window_SizeChanged(object? sender, SizeChangedEventArgs e) => FitBar();

    private async void AboutButton_Click(object? sender, EventArgs e) => await ShowAboutAsync();
    private async void Help_CheckForUpdates(object? sender, EventArgs e) => await CheckForUpdatesAsync();
    private void Help_SystemMenuBar(object? sender, EventArgs e)
    {
        Log.Note($"menus in the system menu bar: {NativeMenu.GetIsNativeMenuExported(this)}");
    }

    // ---- Alt behaves as a modifier, not a menu trigger -----------------------
    // A pointer press or wheel turn with Alt down marks the Alt press as used as a
    // modifier; the menu it opens is then closed again.

    private void Window_PreviewPointerPressed(object? sender, PointerPressedEventArgs e) =>
        _altUsedAsModifier |= e.KeyModifiers.HasFlag(KeyModifiers.Alt);
    private void Window_PreviewPointerWheelChanged(object? sender, PointerWheelEventArgs e) =>
        _altUsedAsModifier |= e.KeyModifiers.HasFlag(KeyModifiers.Alt);

    // An Alt key-down starts a fresh press; an Alt key-up ends it.
    private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only the first Alt key-down of a press resets the modifier flag; key repeat while Alt
        // stays down must not wipe out a pan or zoom already made during this press.
        if ((e.Key is Key.LeftAlt or Key.RightAlt) && !_altHeld)
        {
            _altHeld = true;
            _altUsedAsModifier = false;
        }
    }
    /// <summary>
    /// Clears the held flag only when an Alt key comes up; any other key-up leaves it as it was, so
    /// the next Alt key-down starts a fresh press.
    /// </summary>
    private void Window_PreviewKeyUp(object? sender, KeyEventArgs e) =>
        _altHeld &= e.Key is not (Key.LeftAlt or Key.RightAlt);

    private void MainMenu_Opened(object? sender, RoutedEventArgs e)
    {
        // The menu is closed again only when Alt was used with a pointer press or wheel turn; a
        // plain Alt tap leaves it open.
        if (_altUsedAsModifier)
        {
            _altUsedAsModifier = false;       // close() may fire Closed more than once
            MainMenu.Close();
            Spread.Focus();                   // opening took the keys: they go back to the collage
        }
    }

    private void BuildHelpMenu(ItemCollection items) => Fill(items, HelpMenu());

    private void Collage_ChangeBackdrop(PhotoBox frame) => RefreshSidePanel();

    private void Spread_StructureChanged()
    {
        _session?.MarkDirty();       // a paste/duplicate touches the document, not just the canvas
        Spread.Refresh();
        UpdateBar();
    }

    // ---- thumbnails --------------------------------------------------------------
    // Loaded bitmaps are cached by photo id.

    private async Task<Bitmap?> LoadAsync(PhotoAsset photo)
    {
        byte[]? bytes;
        // Returns null without caching when there is no thumbnail service or it yields no bytes,
        // so a missing thumbnail is tried again next time.
        if (_thumbnails == null || (bytes = await _thumbnails.GetAsync(photo)) == null) return null;
        using var ms = new MemoryStream(bytes);
        var bitmap = new Bitmap(ms);
        // A later load of the same photo id replaces the earlier cache entry.
        _thumbnailCache[photo.Id] = bitmap;
        return bitmap;
    }

    /// <summary>The open spread's palette as hex colours - the colour picker's swatch row.</summary>
    private IReadOnlyList<string> PaletteHexes()
    {
        var spread = CurrentSpread;
        // An empty palette is returned when no spread, session or thumbnail service is open, so
        // the picker still opens with no swatches.
        if (spread == null || _session == null || _thumbnails == null) return [];
        // Formats each colour as six-digit uppercase hex with no alpha, for example R=255, G=128,
        // B=0 gives "#FF8000".
        return EditorBridge.CollagePalette(spread, _session, _thumbnails)
            .Select(c => $"#{c.R:X2}{c.G:X2}{c.B:X2}").ToList();
    }

    /// <summary>The shared colour chooser, offering the open spread's palette.</summary>
    private Task<string?> PickColorAsync(string hex) =>
        new ColorPickerWindow(hex, PaletteHexes()).ShowDialog<string?>(this);

    private void Page_Selected(PhotoBox box)
    {
        // The pending frame edit is finished before the selection moves to the chosen box.
        AfterFrameEdit();
        Spread.SelectFrames([box]);
    }

    /// <summary>
    /// The "whole" scope clears the page highlight; any other scope value is used as the
    /// highlighted page.
    /// </summary>
    private void Spread_PageSelected(string scope) =>
        Spread.HighlightPage = scope == "whole" ? null : scope;

    private Bitmap? Thumb(string id) => _thumbnailCache.GetValueOrDefault(id);

    private async Task<BackgroundPhoto?> PickPhotoAsync()
    {
        var session = _session;
        // With no open session there is nothing to pick from, so the dialog is never shown.
        return session == null ? null : await new BackgroundPhotoWindow(session.Project.Photos, LoadAsync).ShowDialog<BackgroundPhoto>(this);
    }

    private void Spread_SpreadClicked(double xMm)
    {
        var spread = CurrentSpread;
        var session = _session;
        // With a per-page backdrop and the settings strip open, a click shows the
        // settings of the page that was clicked.
        if (spread?.Background is { PerPage: true } && session is not null && CollageSettings.IsVisible)
            CollageSettings.Show(Editor, spread,
                xMm < session.Project.Album.SpreadWidthMm / 2 ? "left" : "right");
    }

    private void Spread_SelectionChanged(object? item)
    {
        switch (item)
        {
            case PhotoBox box:
                Spread.SelectFrames([box]);
                break;
            case TextItem text:
                Spread.SelectText(text);
                break;
            case ElementItem element:
                Spread.SelectElement(element);
                break;
        }
    }

    private void AddRadio(string header, string kind)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => Add(kind);
        _addMenu.Items.Add(item);
    }

    // ---- autosave ----------------------------------------------------------

    private void AutoSaveTick_Tick(object? sender, EventArgs e) => AutoSaveTick();

    /// <summary>Fill a header bar's save menu.</summary>
    private void BuildSaveMenu(ItemCollection items) => Fill(items, SaveMenu());

    // Track whether the columns slider is held down.

    private void AllColumnsSlider_PointerPressed(object? sender, PointerPressedEventArgs e) => _pointerHeld = true;
    private void AllColumnsSlider_PointerReleased(object? sender, PointerReleasedEventArgs e) => _pointerHeld = false;
    private void AllColumnsSlider_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => _pointerHeld = false;

    /// <summary>
    /// The syncing flag is set around the assignment so the slider's own change handling can tell a
    /// programmatic update from a user drag.
    /// </summary>
    private void SyncColumns() { _syncingColumns = true; AllColumnsSlider.Value = AllGrid.ColumnsInUse; _syncingColumns = false; }
}
