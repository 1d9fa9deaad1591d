/*
 * Builds the stacking list for one spread and turns row gestures into editor calls. Show rebuilds
 * every row from the spread's stacking order, top layer first, and records in _layers which layer
 * each row stands for. The pointer handlers on each row share the _press, _dragging and _dropSlot
 * state: a press captures the pointer, travel of four pixels or more starts a drag that shows a
 * drop line, and release either selects the layer or asks the editor to move it. Flag toggles and
 * moves raise Committed only when the editor reports a change. Rows are built only in Show, so a
 * row keeps its old icons and position until Show runs again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The spread's stacking list: one row per item, topmost at the top,
/// dragged to restack it, and carrying the layer's own lock and hide
/// toggles where it has them.
/// </summary>
public sealed class LayersPanel : UserControl
{
    /// <summary>
    /// Used both as the gap between rows and to put the drop line halfway into that gap.
    /// </summary>
    const double RowSpacing = 3;

    readonly StackPanel _rows = new() { Spacing = RowSpacing };
    /// <summary>
    /// Overlaid on the rows in a shared Panel and placed only through its top margin, so showing it
    /// never shifts the rows.
    /// </summary>
    readonly Border     _dropLine;
    /// <summary>
    /// Set only in compact mode, where it drives edge scrolling during a drag; in full mode it
    /// stays null and no auto-scroll happens.
    /// </summary>
    readonly ScrollViewer? _scroll;
    readonly bool _compact;

    /// <summary>
    /// Runs in the same order as the rows on screen, so index 0 is the topmost layer; the drag math
    /// depends on this. In the empty-spread case _rows holds a message while this list stays empty.
    /// </summary>
    readonly List<(Control Row, object Layer)> _layers = [];
    AlbumEditor? _editor;
    Spread? _spread;

    (Control Row, object Layer, double Y)? _press;
    bool _dragging;
    /// <summary>
    /// -1 means no drop position has been computed yet.
    /// </summary>
    int _dropSlot = -1;

    public LayersPanel() : this(false) { }

    /// <summary>
    /// Compact mode caps the rows in a 236-high scroller with no heading; full mode adds a heading,
    /// a hint, padding and a themed background.
    /// </summary>
    public LayersPanel(bool compact)
    {
        _compact = compact;
        _dropLine = new Border
        {
            Height          = 3,
            CornerRadius    = new CornerRadius(1.5),
            Background      = new SolidColorBrush(Color.FromRgb(242, 194, 62)),
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            IsVisible       = false
        };

        // A Panel stacks its children on top of each other, which lets the drop line float over
        // the rows.
        Panel rowStack = new() { Children = { _rows, _dropLine } };

        if (compact)
        {
            _scroll = new ScrollViewer
            {
                MaxHeight = 236,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                AllowAutoHide = false,
                Content = rowStack
            };
            Content = _scroll;
            return;
        }

        StackPanel column = new() { Spacing = 8 };
        column.Children.Add(new TextBlock
        {
            Text = Strings.Layers2, Classes = { "section" }, FontSize = 15
        });
        column.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Text = Strings.TopOfTheStackFirstDragALayerUpOrDownOrUseA
        });
        column.Children.Add(rowStack);

        Border panel = new()
        {
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                AllowAutoHide = false,
                Content = new Border
                {
                    Padding = new Thickness(14, 12, 16, 20),
                    Child = column
                }
            }
        };
        // Binding to the resource observable keeps the background in step when the PanelBrush
        // resource changes.
        panel.Bind(Border.BackgroundProperty, panel.GetResourceObservable("PanelBrush"));
        Content = panel;
    }

    /// <summary>Resolves a frame's image for its row's preview.</summary>
    public Func<PhotoAsset, Task<Bitmap?>>? LoadThumbnail { get; set; }

    /// <summary>A layer's row was clicked.</summary>
    public event Action<object>? LayerSelected;

    /// <summary>A gesture was added to the document's history.</summary>
    public event Action? Committed;

    /// <summary>
    /// Rebuilds from scratch on each call and ends any pending press, since the old rows are thrown
    /// away.
    /// </summary>
    public void Show(AlbumEditor editor, Spread? spread, object? selected,
                     IReadOnlyCollection<PhotoBox> selectedFrames)
    {
        _editor = editor;
        _spread = spread;
        _rows.Children.Clear();
        _layers.Clear();
        EndDrag();

        // A missing spread or editor leaves the list blank, without the no-layers message.
        if (spread is null || editor is null)
            return;

        if (spread.Items.Count == 0 && spread.Texts.Count == 0 &&
            spread.Elements.Count == 0)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = Strings.NoLayers, Classes = { "muted" }, FontSize = 12
            });
            return;
        }

        // Index 0 of the order is the base, so the loop runs backwards to list the top first. With
        // three layers, k = 2 gives the first row with isTop set, and k = 0 gives the last row
        // with isBase set.
        var order = SpreadStack.Order(spread);
        for (int k = order.Count - 1; k >= 0; k--)
        {
            object layer  = order[k];
            bool   isTop  = k == order.Count - 1;
            bool   isBase = k == 0;

            switch (layer)
            {
                case TextItem text:
                    // Line endings become spaces so a multi-line text fits on one row; a text that
                    // is blank after trimming shows the EmptyText label.
                    string line = (text.Text ?? "").ReplaceLineEndings(" ").Trim();
                    if (line.Length == 0) line = Strings.EmptyText;
                    Add(Row(Glyph("T"), line, ReferenceEquals(selected, text),
                        text,
                        () => editor.RestackAcross(spread, text, ZMove.Forward),
                        () => editor.RestackAcross(spread, text, ZMove.Backward),
                        isTop, isBase), text);
                    break;

                case ElementItem element:
                    // Shapes get a drawn glyph; other elements are read from disk here, while the
                    // row is built.
                    Control preview = element.IsShape
                        ? Glyph(ShapeGlyph(element.Shape))
                        : ImagePreview(element.Path);
                    Add(Row(preview,
                        element.IsShape
                            ? AlbumEditor.ShapeName(element) : Path.GetFileName(element.Path),
                        ReferenceEquals(selected, element), element,
                        () => editor.RestackAcross(spread, element, ZMove.Forward),
                        () => editor.RestackAcross(spread, element, ZMove.Backward),
                        isTop, isBase,
                        locked: (element.Locked, () => Toggle(() => element.Locked = !element.Locked))), element);
                    break;

                case PhotoBox frame:
                    // A frame with no photo, or whose photo the editor cannot find, is named by
                    // its 1-based place in spread.Items, so the third item reads as frame 3.
                    PhotoAsset? photo = frame.PhotoId is { } id
                        ? editor.FindPhoto(id) : null;
                    Border thumb = new Border
                    {
                        Width = 40, Height = 28,
                        CornerRadius = new CornerRadius(3),
                        ClipToBounds = true
                    }.Themed(Border.BackgroundProperty, "HubIconBrush");
                    // The load runs without being awaited; the themed box shows until the bitmap
                    // arrives, and stays empty when no loader is set.
                    if (photo is not null && LoadThumbnail is { } load)
                        _ = FillAsync(thumb, photo, load);

                    // Frames are marked selected through selectedFrames rather than the single
                    // selected object, and they are the only rows with both a hide and a lock
                    // button.
                    Add(Row(thumb,
                        photo?.FileName ?? string.Format(Strings.EmptyFrame, spread.Items.IndexOf(frame) + 1),
                        selectedFrames.Contains(frame), frame,
                        () => editor.RestackAcross(spread, frame, ZMove.Forward),
                        () => editor.RestackAcross(spread, frame, ZMove.Backward),
                        isTop, isBase,
                        locked: (frame.Locked, () => Toggle(() => frame.Locked = !frame.Locked)),
                        hidden: (frame.IsHidden, () => Toggle(() => frame.IsHidden = !frame.IsHidden))),
                        frame);
                    break;
            }
        }
    }

    /// <summary>Files a row with the layer it stands for, in row order.</summary>
    void Add(Control row, object layer)
    {
        _rows.Children.Add(row);
        _layers.Add((row, layer));
    }

    /// <summary>
    /// Trimming and lower-casing let any spelling of a name match; null or unknown shapes fall back
    /// to the square.
    /// </summary>
    static string ShapeGlyph(string shape) => (shape ?? "").Trim().ToLowerInvariant() switch
    {
        "ellipse"  => "○",
        "triangle" => "△",
        "diamond"  => "◇",
        "star"     => "☆",
        "heart"    => "♡",
        _          => "□"
    };

    /// <summary>
    /// A null bitmap leaves the placeholder as it is.
    /// </summary>
    static async Task FillAsync(Border preview, PhotoAsset photo,
                                Func<PhotoAsset, Task<Bitmap?>> load)
    {
        var bitmap = await load(photo);
        if (bitmap is not null)
            preview.Child = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
    }

    /// <summary>
    /// Same 40 by 28 size as the thumbnails, so every name starts at the same column.
    /// </summary>
    static Control Glyph(string glyph) => new Border
    {
        Width = 40, Height = 28, CornerRadius = new CornerRadius(3),
        Child = new TextBlock
        {
            Text = glyph, FontSize = 15, FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center
        }
    }.Themed(Border.BackgroundProperty, "HubIconBrush");

    /// <summary>
    /// Decodes at 80 pixels wide, twice the box width. Any failure, such as a missing or unreadable
    /// file, yields a question-mark glyph instead.
    /// </summary>
    static Control ImagePreview(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            return new Border
            {
                Width = 40, Height = 28,
                Child = new Image
                {
                    Source  = Bitmap.DecodeToWidth(stream, 80, BitmapInterpolationMode.HighQuality),
                    Stretch = Stretch.Uniform
                }
            };
        }
        catch { return Glyph("?"); }
    }

    /// <summary>Runs one of the flag buttons as its own document step.</summary>
    void Toggle(Action change)
    {
        if (_editor is null) return;
        string? key = _editor.BeginGesture();
        change();
        if (_editor.EndGesture(key)) Committed?.Invoke();
    }

    /// <summary>
    /// The up and down delegates return whether the editor actually moved the layer, and Committed
    /// is raised only then.
    /// </summary>
    Control Row(Control preview, string name, bool selected, object item,
                Func<bool> up, Func<bool> down, bool isTop, bool isBottom,
                (bool On, Action Toggle)? locked = null,
                (bool On, Action Toggle)? hidden = null)
    {
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 2 };

        // Hide first, then Lock.
        if (hidden is { } h)
            buttons.Children.Add(IconButton(IconGeometry(h.On ? "Icon.eye_off" : "Icon.eye"),
                h.On ? Strings.HiddenClickToShowItAgain
                     : Strings.HideThisFrameItIsNotPrintedWhileHidden, h.Toggle, on: h.On));

        if (locked is { } l)
            buttons.Children.Add(IconButton(IconGeometry(l.On ? "Icon.lock_closed" : "Icon.lock_open"),
                l.On ? Strings.LockedClickToUnlock : Strings.LockItTheMouseLeavesItAlone,
                l.Toggle, on: l.On));

        // In the compact list the move buttons are dropped: dragging the row does it.
        if (!_compact)
        {
            // The top row cannot go forward and the bottom row cannot go back, so those buttons
            // are disabled.
            buttons.Children.Add(IconButton(IconGeometry("Icon.arrow_up"), Strings.BringForward,
                () => { if (up()) Committed?.Invoke(); }, enabled: !isTop));
            buttons.Children.Add(IconButton(IconGeometry("Icon.arrow_down"), Strings.SendBackward,
                () => { if (down()) Committed?.Invoke(); }, enabled: !isBottom));
        }

        // The grip is only a visual hint; the whole row takes the drag.
        var grip = new PathIcon
        {
            Data    = IconGeometry("Icon.re_order_dots_vertical"),
            Width   = 12, Height = 12,
            Margin  = new Thickness(0, 0, 4, 0),
            Opacity = 0.55
        };

        // The row is the drag surface: press it and move to restack the
        // layer, release in place and it is simply selected.
        Border row = new()
        {
            Padding         = new Thickness(4, 4, 6, 4),
            CornerRadius    = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            BorderBrush     = selected ? new SolidColorBrush(Color.FromRgb(242, 194, 62))
                                       : Brushes.Transparent,
            Background      = selected ? new SolidColorBrush(Color.FromArgb(48, 242, 194, 62))
                                       : Brushes.Transparent,
            Cursor          = new Cursor(StandardCursorType.Hand),
            Child = new DockPanel
            {
                Children =
                {
                    Docked(buttons, Dock.Right),
                    Docked(grip, Dock.Left),
                    Docked(preview, Dock.Left),
                    new TextBlock
                    {
                        Text = name, FontSize = 12,
                        Margin = new Thickness(8, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }
                }
            }
        };
        // Only the grip carries the drag hint tooltip.
        ToolTip.SetTip(grip, Strings.DragUpOrDownToMoveItInTheStack);

        // Only the left button starts a press. The height is stored relative to _rows so later
        // moves compare in the same frame, and capturing the pointer keeps move and release events
        // coming to this row even after the pointer leaves it.
        row.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            _press = (row, item, e.GetPosition(_rows).Y);
            e.Pointer.Capture(row);
            e.Handled = true;
        };
        row.PointerMoved        += (_, e) => DragMoved(e);
        row.PointerReleased     += (_, e) => Released(e);
        // Losing capture cancels the drag without moving anything.
        row.PointerCaptureLost  += (_, _) => EndDrag();

        return row;
    }

    void DragMoved(PointerEventArgs e)
    {
        // Moves without a recorded press, such as plain hover, are ignored.
        if (_press is not { } press) return;

        double y = e.GetPosition(_rows).Y;
        // A few pixels of travel separate a click from a drag, so an
        // ordinary selection click never shifts the row.
        if (!_dragging && Math.Abs(y - press.Y) < 4) return;

        _dragging = true;
        press.Row.Opacity = 0.45;
        _dropSlot = SlotAt(y);

        int current = _layers.FindIndex(l => l.Row == press.Row);
        // Dropping a row just above itself or just below itself leaves the order unchanged: for
        // the row at index 2, slots 2 and 3 are both no-ops, so the line stays hidden.
        bool pointless = _dropSlot == current || _dropSlot == current + 1;
        _dropLine.IsVisible = !pointless;
        if (!pointless)
        {
            // Slot i puts the line in the gap above row i; slot Count puts it just below the last
            // row. The margin is clamped to 0 so the line above the first row stays inside the
            // panel.
            double lineY = _dropSlot < _layers.Count
                ? _layers[_dropSlot].Row.Bounds.Top - RowSpacing / 2
                : _layers[^1].Row.Bounds.Bottom + RowSpacing / 2;
            _dropLine.Margin = new Thickness(0, Math.Max(0, lineY - _dropLine.Height / 2), 0, 0);
        }

        // A long stack scrolls as the drag nears either end.
        if (_scroll is not null)
        {
            // Within 18 pixels of either edge, each move event scrolls 10 pixels, clamped between
            // 0 and the extent less the viewport.
            double pointerY = e.GetPosition(_scroll).Y;
            int step = pointerY < 18 ? -10
                     : pointerY > _scroll.Bounds.Height - 18 ? 10 : 0;
            if (step != 0)
                _scroll.Offset = new Vector(_scroll.Offset.X,
                    Math.Clamp(_scroll.Offset.Y + step, 0,
                        Math.Max(0, _scroll.Extent.Height - _scroll.Viewport.Height)));
        }
    }

    /// <summary>The insertion index among the rows for a pointer height: the
    /// first row whose middle lies below it, or the end of the list.</summary>
    int SlotAt(double y)
    {
        // With row centres at 18, 54 and 90, a pointer at 60 gives slot 2, and anything below 90
        // gives slot 3.
        for (int i = 0; i < _layers.Count; i++)
            if (y < _layers[i].Row.Bounds.Center.Y) return i;
        return _layers.Count;
    }

    void Released(PointerReleasedEventArgs e)
    {
        if (_press is not { } press) return;

        // Copied first because EndDrag resets both fields.
        bool dragging = _dragging;
        int slot = _dropSlot;
        e.Pointer.Capture(null);
        EndDrag();

        // A press that never reached the drag threshold counts as a click and only selects the
        // layer.
        if (!dragging)
        {
            LayerSelected?.Invoke(press.Layer);
            return;
        }

        // The same no-op slots as in DragMoved end here without a call to the editor.
        int from = _layers.FindIndex(l => l.Row == press.Row);
        if (from < 0 || slot < 0 || slot == from || slot == from + 1 || _editor is null || _spread is null)
            return;

        // Taking the row out shifts the later slots up by one. The display index then becomes a
        // stack index counted from the base: with four layers, moving the top row (from 0) to slot
        // 3 gives vSlot 2 and stack index 4 - 1 - 2 = 1.
        int vSlot = slot > from ? slot - 1 : slot;
        if (_editor.MoveLayerTo(_spread, press.Layer, _layers.Count - 1 - vSlot))
        {
            Committed?.Invoke();
            LayerSelected?.Invoke(press.Layer);
        }
    }

    /// <summary>
    /// Puts the pressed row back to full opacity and clears all drag state; with no press it only
    /// resets the fields.
    /// </summary>
    void EndDrag()
    {
        if (_press is { } press) press.Row.Opacity = 1;
        _press      = null;
        _dragging   = false;
        _dropSlot   = -1;
        _dropLine.IsVisible = false;
    }

    /// <summary>
    /// Sets the dock and returns the control so it can sit inline in a collection initializer.
    /// </summary>
    static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>
    /// The accent class marks a toggle that is on, and marking the click handled stops it from
    /// bubbling further.
    /// </summary>
    internal static Button IconButton(Geometry? icon, string tip, Action act,
                                       bool enabled = true, bool on = false)
    {
        var button = new Button
        {
            Classes = { "bar" },
            Width = 26, Height = 26, Padding = new Thickness(0),
            IsEnabled = enabled,
            Content = new PathIcon { Data = icon, Width = 13, Height = 13 }
        };
        button.Classes.Set("accent", on);
        ToolTip.SetTip(button, tip);
        button.Click += (_, e) => { act(); e.Handled = true; };
        return button;
    }

    /// <summary>
    /// Returns null when there is no running application, the key is missing, or the resource is
    /// not a Geometry.
    /// </summary>
    internal static Geometry? IconGeometry(string key)
        => Application.Current?.FindResource(key) as Geometry;
}
