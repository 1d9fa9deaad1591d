/*
 * Connects the editing panels around the spread, adds new items, edits texts in place, handles
 * keyboard nudges and deletes, and restores and tracks the window's placement. Panel edits in
 * progress go through the local Live handler, which marks the session dirty and repaints. Finished
 * panel edits go through AfterFrameEdit. CommitPanels flushes pending panel values before a spread
 * gesture, an add or an inline text edit starts, so those operations see current values. State
 * shared across calls includes _inlineEditor, which holds at most one open text box, _lastNudgeUtc
 * for grouping arrow-key nudges, and the remembered normal position and size.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using TalbeLor.Services;
using TalbeLor.Services.Offers;
using TalbeLor.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow
{
    /// <summary>
    /// The layers list is hosted inside the collage settings panel; this only shortens the path to
    /// it.
    /// </summary>
    private LayersPanel Layers => CollageSettings.Layers;

    /// <summary>
    /// Every call adds all these handlers again, so a second call would make each event run its
    /// handler twice.
    /// </summary>
    private void WireSidePanel()
    {
        // Which of the four right-hand panels shows depends on the selection, so it is picked
        // again on every selection change.
        Spread.SelectionChanged += _ => RefreshSidePanel();
        // Live handles edits still in progress; a panel's Committed event goes to AfterFrameEdit
        // instead.
        void Live()
        {
            // With no project open, _session is null and only the repaint runs.
            _session?.MarkDirty();
            Spread.Refresh();
            // Panel edits can change what the progress bar counts, so the bar
            // is updated on every live edit.
            UpdateBar();
        }
        // Pending panel edits are committed before a gesture on the spread
        // starts.
        Spread.GestureStarting += CommitPanels;
        // The spread supplies the text item and its on-screen rectangle; BeginInlineTextEdit
        // places its box over that rectangle.
        Spread.TextEditRequested += BeginInlineTextEdit;
        Inspector.Changed += Live;
        TextPanel.Changed += Live;
        ElementPanel.Changed += Live;
        CollageSettings.Changed += Live;
        Inspector.Committed += AfterFrameEdit;
        TextPanel.Committed += AfterFrameEdit;
        ElementPanel.Committed += AfterFrameEdit;
        // A converted element comes back as a frame box, which is selected after the edit is
        // recorded.
        ElementPanel.ConvertedToFrame += box =>
        {
            AfterFrameEdit();
            Spread.SelectFrames([box]);
        };
        CollageSettings.Committed += AfterFrameEdit;
        // One picker delegate serves three panels, and TextPanel gets the same one. It opens a
        // modal colour window seeded with the current hex and the palette.
        Inspector.PickColor = ElementPanel.PickColor = CollageSettings.PickColor =
            async hex => await new ColorPickerWindow(hex, PaletteHexes()).ShowDialog<string?>(this);
        TextPanel.PickColor = Inspector.PickColor;
        // The method group is passed rather than a list, so the palette is read again on each use.
        CollageSettings.CollageColors = PaletteHexes;
        CollageSettings.AddRequested += Add;
        // The scope "whole" clears the page highlight. Any other scope value is used as the page
        // to highlight.
        CollageSettings.ScopeChanged += scope => Spread.HighlightPage = scope == "whole" ? null : scope;
        // Previews come only from the thumbnail cache; an id that is not cached yields null and
        // nothing is loaded.
        CollageSettings.PhotoPreview = id => _thumbnailCache.TryGetValue(id, out var b) ? b : null;
        CollageSettings.ChoosePhoto = async () => _session is { } session
            ? await new BackgroundPhotoWindow(session.Project.Photos, LoadAsync).ShowDialog<BackgroundPhoto?>(this)
            : null;
        // A click on the paper of a per-page background shows that page's
        // settings: the spread reports the position, the window turns it into
        // the page (past the middle = the right one).
        Spread.PaperClicked += xMm =>
        {
            // Only per-page backgrounds react, and only with a project open and the settings panel
            // unfolded. PaintLeftPanel hides CollageSettings when the panel is folded.
            if (CurrentSpread is not { Background: { PerPage: true } } spread
                || _session is not { Project: { } project } || !CollageSettings.IsVisible)
            {
                return;
            }
            // Example: on a spread 600 mm wide, a click at 299.9 mm picks "left" and a click at
            // 300 mm picks "right".
            CollageSettings.Show(Editor!, spread, xMm < project.Album.SpreadWidthMm / 2 ? "left" : "right");
        };
        Inspector.LoadThumbnail = Layers.LoadThumbnail = LoadAsync;
        Inspector.AddRequested += Add;
        Layers.Committed += AfterFrameEdit;
        // A selected layer becomes the spread's selection of the matching kind; any other item
        // type is ignored.
        Layers.LayerSelected += delegate (object item)
        {
            switch (item)
            {
                case PhotoBox frame:
                    Spread.SelectFrames([frame]);
                    break;
                case TextItem text:
                    Spread.SelectText(text);
                    break;
                case ElementItem element:
                    Spread.SelectElement(element);
                    break;
            }
        };
        // Each entry calls Add with its kind string, so the menu and the panels' AddRequested
        // share one path.
        void Item(string header, string kind)
        {
            var r = new MenuItem { Header = header };
            r.Click += (_, _) => Add(kind);
            _addMenu.Items.Add(r);
        }
        AddMenuButton.Flyout = _addMenu;
        Item(Strings.Frame, "frame");
        Item(Strings.Text, "text");
        Item(Strings.ImagePNG2, "image");
        _addMenu.Items.Add(new Separator());
        // These kinds reach Add's default branch and are mapped to shape names there.
        Item(Strings.Square, "square");
        Item(Strings.Circle, "circle");
        Item(Strings.Triangle, "triangle");
        Item(Strings.Diamond, "diamond");
        Item(Strings.Star, "star");
        Item(Strings.Heart, "heart");
    }

    /// <summary>
    /// Each panel writes its pending values into the model, so a later gesture or snapshot includes
    /// them.
    /// </summary>
    private void CommitPanels()
    {
        Inspector.Commit();
        TextPanel.Commit();
        ElementPanel.Commit();
        CollageSettings.Commit();
    }

    private void LeftPanelToggle_Click(object? sender, RoutedEventArgs e)
    {
        // The fold state is saved at once, so it survives a restart.
        SettingsStore.Current.LeftPanelFolded = !SettingsStore.Current.LeftPanelFolded;
        SettingsStore.Save();
        PaintLeftPanel();
    }

    /// <summary>The left column shows the collage settings, or folds to a
    /// narrow strip so the spread has more room.</summary>
    private void PaintLeftPanel()
    {
        var folded = SettingsStore.Current.LeftPanelFolded;
        // Folded, the column is a 44-wide strip; unfolded, it is 252 wide.
        LeftPanel.Width = folded ? 44 : 252;
        // Hiding CollageSettings here is also what stops PaperClicked from opening page settings
        // while the panel is folded.
        LeftPanelTitle.IsVisible = CollageSettings.IsVisible = !folded;
        LeftPanelToggleIcon.Data = (Geometry)this.FindResource(folded ? "Icon.chevron_right" : "Icon.chevron_left")!;
        ToolTip.SetTip(LeftPanelToggle, folded ? Strings.ShowThisCollageSPanelAddLayersSpacing
            : Strings.FoldThisPanelAwayForMoreRoomClickAgainTo);
    }

    private void RefreshSidePanel()
    {
        // The side panels are refreshed only when _advanced is set.
        if (!_advanced)
        {
            return;
        }
        var text = Spread.SelectedText;
        var element = Spread.SelectedElement;
        // Example: with two frames and no text or element selected, Inspector shows and TextPanel
        // and ElementPanel stay hidden.
        var empty = text is null && element is null && Spread.SelectedFrames.Count == 0;
        EmptySelection.IsVisible = empty;
        Inspector.IsVisible = !empty && text is null && element is null;
        TextPanel.IsVisible = text is not null;
        ElementPanel.IsVisible = element is not null;
        if (!empty)
        {
            // Any selection clears the page highlight that a collage scope may have set.
            Spread.HighlightPage = null;
        }
        CollageSettings.Show(Editor!, CurrentSpread, null);
        // The layers list gets the selected text or element as the single item, plus the selected
        // frames.
        Layers.Show(Editor!, CurrentSpread, (object?)text ?? element, Spread.SelectedFrames.ToList());
        // Only the panel that is visible gets filled.
        if (Inspector.IsVisible) { Inspector.Show(Editor!, _session?.Project, CurrentSpread, Spread.SelectedFrames); }
        else if (TextPanel.IsVisible) { TextPanel.Show(Editor!, CurrentSpread, text!); }
        else if (ElementPanel.IsVisible) { ElementPanel.Show(Editor!, CurrentSpread, element!); }
    }

    /// <summary>
    /// This is async void, so an exception after the file picker's await is not returned to any
    /// caller. It returns early when there is no spread or editor.
    /// </summary>
    private async void Add(string kind)
    {
        if (CurrentSpread is not { } spread || Editor is not { } editor)
        {
            return;
        }
        // Pending panel values are committed first, so the new item is added on top of them.
        CommitPanels();
        switch (kind)
        {
            // Adding a frame reuses the toolbar button's handler.
            case "frame": AddFrame_Click(null, new RoutedEventArgs()); break;
            case "text":
                var text = editor.AddText(spread);
                FontDefaults.Apply(text);
                AfterFrameEdit();
                Spread.SelectText(text);
                break;
            case "image":
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Strings.ChooseAnElementAPNGWithTransparency, AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType(Strings.Images) { Patterns = ["*.png", "*.webp", "*.jpg", "*.jpeg"] }],
                });
                // A cancelled picker returns no files, and a file without a local path is skipped;
                // nothing is added in either case.
                if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
                {
                    AddImage(spread, editor, path);
                }
                break;
            default:
                // "square" and any unknown kind become "rectangle", and "circle" becomes
                // "ellipse". The third argument is kind != "rectangle", which is true for
                // "square".
                var element = editor.AddShape(spread, kind switch
                {
                    "circle" => "ellipse",
                    "triangle" => "triangle",
                    "diamond" => "diamond",
                    "star" => "star",
                    "heart" => "heart",
                    _ => "rectangle",
                }, kind != "rectangle");
                AfterFrameEdit();
                Spread.SelectElement(element);
                break;
        }
    }

    /// <summary>
    /// The file is decoded only to read its pixel size. The using statements dispose the stream and
    /// bitmap before the element is added.
    /// </summary>
    private void AddImage(Core.Models.Spread spread, AlbumEditor editor, string path)
    {
        PixelSize size;
        try
        {
            using var stream = File.OpenRead(path);
            using var image = new Bitmap(stream);
            size = image.PixelSize;
        }
        catch (Exception exception)
        {
            // An unreadable file is logged and shown as a toast, and no element is added.
            Log.Error($"element {path} could not be read", exception);
            ShowToast(Strings.ThatFileCouldNotBeReadAsAnImage);
            return;
        }
        var element = editor.AddImageElement(spread, path, size.Width, size.Height);
        AfterFrameEdit();
        Spread.SelectElement(element);
    }

    /// <summary>
    /// Edits a text in place: a text box opens where the text sits, its font,
    /// size and color carried over, the canvas behind stays visible. Enter /
    /// clicking away keeps the text (one change - undoable); Esc puts the
    /// original back.
    /// </summary>
    private void BeginInlineTextEdit(TextItem text, Rect rect)
    {
        // Any text box already open is closed and kept first, so only one inline editor exists at
        // a time.
        EndInlineTextEdit(keep: true);
        if (Editor is not { } editor || _session is null)
        {
            return;
        }
        CommitPanels();
        // The gesture snapshot is either ended as one edit or cancelled to restore the earlier
        // state.
        var before = editor.BeginGesture();
        var original = text.Text;
        // This gives display pixels per typographic point: pixels per mm times 25.4 mm per inch,
        // divided by 72 points per inch. Example: 1200 px across a 600 mm spread is 2 px/mm, or
        // about 0.706 px per point, so 12 pt text at scale 1 gets about 8.5 px.
        var perPoint = Spread.Display().Width / _session.Project.Album.SpreadWidthMm * 25.4 / 72d;
        var box = new TextBox
        {
            Text = text.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinWidth = Math.Max(96, rect.Width + 18),
            MinHeight = Math.Max(34, rect.Height + 12),
            Background = new SolidColorBrush(Color.FromArgb(230, 17, 21, 27)),
            Foreground = ColorPickerWindow.Parse(text.ColorHex) is { } foreground ? new SolidColorBrush(foreground) : Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(242, 194, 62)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 3),
            FontFamily = string.IsNullOrWhiteSpace(text.FontFamily) ? FontFamily.Default : new FontFamily(text.FontFamily),
            FontSize = Math.Max(8, text.FontSizePt * text.Scale * perPoint),
            FontWeight = text.Bold ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = text.Italic ? FontStyle.Italic : FontStyle.Normal,
        };
        // The offsets equal padding plus border (6+1 across, 3+1 down), so the typed text starts
        // at the rectangle's corner.
        Canvas.SetLeft(box, rect.X - 7);
        Canvas.SetTop(box, rect.Y - 4);
        // Finish can be reached from Enter, Esc, losing focus and EndInlineTextEdit, and removing
        // the box can itself take focus away. The flag makes only the first call count.
        var done = false;
        void Finish(bool keep)
        {
            if (done)
            {
                return;
            }
            done = true;
            // Leading and trailing line breaks are trimmed, because AcceptsReturn lets the box
            // hold them.
            text.Text = box.Text?.Trim('\n', '\r') ?? "";
            var textChanged = text.Text != original;
            SpreadOverlay.Children.Remove(box);
            _inlineEditor = null;
            Direct(() =>
            {
                // A changed, kept, non-empty text whose gesture ends records one edit. A kept text
                // that is unchanged, or whose gesture did not end, only repaints. Esc or an
                // emptied text restores the original and cancels the gesture.
                if (textChanged && keep && !string.IsNullOrEmpty(text.Text) && editor.EndGesture(before))
                {
                    AfterEdit(EditResult.Done with { Index = _index });
                }
                else if (keep && !string.IsNullOrEmpty(text.Text))
                {
                    Spread.Refresh();
                }
                else
                {
                    text.Text = original;
                    editor.Cancel(before);
                    Spread.Refresh();
                }
                RefreshSidePanel();
            }, "editing a text on the spread (AcceptsReturn + remove + undo chain)");
        }
        // Tunnel routing lets the handler see Escape and plain Enter before the TextBox does.
        // Enter with a modifier is left to the box, which accepts returns.
        box.AddHandler(KeyDownEvent, (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                args.Handled = true;
                Finish(keep: false);
            }
            else if (args.Key == Key.Enter && args.KeyModifiers == KeyModifiers.None)
            {
                args.Handled = true;
                Finish(keep: true);
            }
        }, RoutingStrategies.Tunnel);
        box.LostFocus += (_, _) => Finish(keep: true);
        // Finish is stored in Tag so EndInlineTextEdit can close the box from outside.
        box.Tag = (Action<bool>)Finish;
        _inlineEditor = box;
        SpreadOverlay.Children.Add(box);
        box.Focus();
        // All text is selected, so typing replaces the old text.
        box.SelectAll();
    }

    /// <summary>Finishes a live text edit (keep or revert), so the edit's
    /// undo entry is not left half-open.</summary>
    private void EndInlineTextEdit(bool keep) { if (_inlineEditor?.Tag is Action<bool> finish) { finish(keep); } }

    /// <summary>Nudge, delete, deselect: the operations a Selection-tool
    /// session needs without a menu round trip. Arrows move 1 mm (Shift 10);
    /// one undo entry per burst of nudges, not per press.</summary>
    private bool HandleOverlayKey(KeyEventArgs e)
    {
        // With only frames selected, or nothing, the key is left for other handlers.
        if (CurrentSpread is not { } spread || Editor is not { } editor || (Spread.SelectedText is null && Spread.SelectedElement is null))
        {
            return false;
        }
        // Meta is checked along with Control, so arrows held with either are not nudges.
        var commandHeld = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10.0 : 1.0;
        (double X, double Y)? delta = e.Key switch
        {
            Key.Left when !commandHeld => (-step, 0),
            Key.Right when !commandHeld => (step, 0),
            Key.Up when !commandHeld => (0, -step),
            Key.Down when !commandHeld => (0, step),
            _ => null,
        };
        if (delta is { } nudge)
        {
            var now = DateTime.UtcNow;
            // Only a press more than one second after the previous one wraps its move in
            // BeginGesture and EndGesture. The timestamp updates on every press, so a steady
            // stream of presses extends the burst. Example: presses at 0, 0.4 and 0.8 s; only the
            // first begins a gesture.
            var before = now - _lastNudgeUtc > TimeSpan.FromSeconds(1) ? editor.BeginGesture() : null;
            _lastNudgeUtc = now;
            if (Spread.SelectedText is { } nudgedText)
            {
                nudgedText.XMm += nudge.X;
                nudgedText.YMm += nudge.Y;
            }
            else if (Spread.SelectedElement is { Locked: false } nudgedElement)
            {
                nudgedElement.XMm += nudge.X;
                nudgedElement.YMm += nudge.Y;
            }
            if (before is not null)
            {
                editor.EndGesture(before);
            }
            AfterFrameEdit();
            return true;
        }
        if (e.Key is Key.Delete or Key.Back && !commandHeld)
        {
            // A selected element is deleted in preference to a selected text. The key is consumed
            // even when nothing was removed.
            var removed = Spread.SelectedElement is { } overlayElement ? editor.DeleteElement(spread, overlayElement)
                : Spread.SelectedText is { } overlayText && editor.DeleteText(spread, overlayText);
            if (removed)
            {
                // An empty frame list clears the whole selection.
                Spread.SelectFrames([]);
                AfterFrameEdit();
            }
            return true;
        }
        return false;
    }

    private void RestorePlacement()
    {
        if (SkipLicenseGate)
        {
            return;
        }
        // Validated against the screens that exist NOW: an off-screen or
        // undersized window is worse than a default one.
        var settings = SettingsStore.Current;
        var remembered = new RememberedPlacement(settings.MainWindowX, settings.MainWindowY,
            settings.MainWindowWidth, settings.MainWindowHeight, settings.MainWindowMaximized);
        // Fit receives the screen work areas, the remembered placement, the default size and the
        // minimum size. Its result is applied directly.
        var fitted = WindowPlacement.Fit(ScreenAreas(), remembered,
            DefaultWidth, DefaultHeight, MinWidth, MinHeight);
        // Manual startup location is needed for the Position set below to take effect.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = fitted.Width;
        Height = fitted.Height;
        Position = new PixelPoint(fitted.X, fitted.Y);
        // The size is set before maximising, so un-maximising returns to the fitted size.
        if (fitted.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
        // A null remembered X is logged as the first run.
        Log.Note($"window: {fitted.Width:0}x{fitted.Height:0} at {fitted.X},{fitted.Y}{(fitted.Maximized ? " maximised" : "")}{(remembered.X is null ? " (first run: centred)" : "")}");
        // Tracking is attached only after the restored values are applied.
        PositionChanged += (_, _) => TrackNormalPlacement();
        SizeChanged += (_, _) => TrackNormalPlacement();
    }

    /// <summary>
    /// The usable areas of every screen, in Avalonia's own coordinate system
    /// (device pixels, taskbars excluded) - the same units the placement is
    /// validated and applied in. A screen list that cannot be read is
    /// returned empty and the window opens at its default size.
    /// </summary>
    private List<ScreenArea> ScreenAreas()
    {
        try
        {
            return Screens.All
                .Select(screen => new ScreenArea(screen.WorkingArea.X, screen.WorkingArea.Y,
                    screen.WorkingArea.Width, screen.WorkingArea.Height, screen.Scaling, screen.IsPrimary))
                .ToList();
        }
        catch (Exception exception)
        {
            Log.Error("the screens could not be read; the window opens at its default size", exception);
            return [];
        }
    }

    /// <summary>
    /// The normal placement, remembered only while the window is actually
    /// normal: moving or resizing a maximised window must not overwrite what
    /// the window looks like when the seller un-maximises it (or when the next
    /// launch restores it).
    /// </summary>
    private void TrackNormalPlacement()
    {
        // A hidden or zero-sized window is not recorded.
        if (WindowState == WindowState.Normal && IsVisible && Width > 0 && Height > 0)
        {
            _normalPosition = Position;
            _normalSize = new Size(Width, Height);
        }
    }

    /// <summary>Runs a step on the spread at once; if it throws, the log says what it was doing and the window says something went wrong.</summary>
    private void Direct(Action step, string what)
    {
        try
        {
            // An exception is logged and shown rather than rethrown; anything the step changed
            // before throwing stays changed.
            step();
        }
        catch (Exception ex)
        {
            Log.Error(what, ex);
            ShowProblem(ex);
        }
    }
}
