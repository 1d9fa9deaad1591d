using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Rendering;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The editor's collage strip: one miniature per collage, cover first (pinned) and
/// the add-a-collage tile last.
///
/// Data goes down through Show, events go up: select, menu commands, and the photo
/// drags (one onto a collage to place, between two collages to add one).
/// </summary>
public sealed class CollageStrip : UserControl
{
    private const double TileHeight = 78;
    private const double Gap = 10;

    private readonly StackPanel _tiles;
    private readonly ScrollViewer _scroller;
    private readonly Border _insertMarker;

    public event Action<string>? CoverCommand;
    public event Action<int>? CollageChosen;
    public event Action<int, bool, IReadOnlyList<string>>? PhotosDropped;
    public event Action<int, bool, string, string>? PlacedPhotoDropped;
    public event Action<int, int>? CollageMoved;
    public event Action<int, string>? CollageCommand;

    private readonly Canvas _overlay;

    private AlbumSession? _session;
    private ThumbnailService? _thumbnails;
    private List<Image> _images = new();
    private int _current;
    private int _generation;
    private (int Index, bool InsertBefore)? _dropTarget;

    public int TileCount => _images.Count;

    public CollageStrip()
    {
        _tiles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Gap, Margin = new Thickness(12, 8) };
        _scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _tiles,
        };
        // The insert bar floats over the tiles, so showing it never moves them.
        _insertMarker = new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = Gold, IsVisible = false };
        _overlay = new Canvas { IsHitTestVisible = false, Children = { _insertMarker } };
        Background = Brushes.Transparent;
        Content = new Grid { Children = { _scroller, _overlay } };

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    /// <summary>
    /// Completes once every miniature of the current draw has been rendered.
    /// </summary>
    public Task Drawn { get; private set; } = Task.CompletedTask;

    public void Show(AlbumSession? session, ThumbnailService? thumbnails, int current)
    {
        // Any earlier draw is abandoned at its next checkpoint. Doing this at the
        // start matters: a draw still running from an earlier Show must not put OLD
        // thumbnails into the freshly rebuilt tiles.
        var generation = ++_generation;
        _session = session;
        _thumbnails = thumbnails;
        _tiles.Children.Clear();
        _images = new List<Image>();
        _current = current;
        if (session is null || thumbnails is null) { Drawn = Task.CompletedTask; return; }

        var tileWidth = TileWidth(session.Project.Album);
        _tiles.Children.Add(BuildCoverTile(session.Project, generation));   // pinned first
        for (var i = 0; i < session.Project.Spreads.Count; i++)
            _tiles.Children.Add(BuildTile(i, tileWidth));
        _tiles.Children.Add(BuildAddTile());
        Highlight(current);
        Drawn = Draw(Enumerable.Range(0, session.Project.Spreads.Count).ToList(), generation);
    }

    /// <summary>
    /// Re-renders one collage's miniature only, leaving the neighbours untouched.
    /// </summary>
    public void Refresh(int index)
    {
        // The bound is the tile count, not the project's collage count; Draw re-checks against the
        // project's spreads and skips an index that no longer exists.
        if (_session is null || index < 0 || index >= _images.Count) return;
        // Reuses the current generation, so a Show started later abandons this single redraw the
        // same way it abandons a full draw.
        Drawn = Draw(new List<int> { index }, _generation);
    }

    /// <summary>
    /// The tile keeps the spread's aspect ratio at a fixed height; e.g. a 600 mm spread on 300 mm
    /// pages gives 78 * 600 / 300 = 156. Max(1, ...) keeps a zero page height from dividing by
    /// zero.
    /// </summary>
    private static double TileWidth(AlbumSettings album) => TileHeight * album.SpreadWidthMm / Math.Max(1, album.PageHeightMm);

    private Border BuildTile(int index, double tileWidth)
    {
        var image = new Image { Stretch = Stretch.Uniform };
        _images.Add(image);
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(3), Padding = new Thickness(4, 0), CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromArgb(200, 0x10, 0x12, 0x16)),
            Child = new TextBlock { Text = (index + 1).ToString(), FontSize = 10, Foreground = Brushes.White },
        };
        var tile = new Border
        {
            Width = tileWidth, Height = TileHeight, BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(3), Background = Brushes.White,
            Cursor = new Cursor(StandardCursorType.Hand), Tag = index,
            Child = new Grid { Children = { image, badge } },
            ContextMenu = BuildMenu(index),
        };
        tile.PointerPressed += async (_, e) =>
        {
            if (!e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) return;
            CollageChosen?.Invoke(index);
            // Selection is raised first, so pressing a tile selects it even if no drag follows. A
            // drag failure is logged rather than allowed to escape the async handler.
            try { await DragDrop.DoDragDropAsync(e, DragFormats.ForCollage(index), DragDropEffects.Move); }
            catch (Exception ex) { Log.Crash("strip drag", ex); }
        };
        return tile;
    }

    /// <summary>
    /// The cover tile, pinned first: click to edit or create the cover, and a menu
    /// to export or remove it.
    /// </summary>
    private Border BuildCoverTile(AlbumProject project, int generation)
    {
        var cover = project.Cover;
        var badge = new TextBlock
        {
            Text = cover is null ? Texts.Strings.Cover : Texts.Strings.Cover2, FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = cover is null ? VerticalAlignment.Center : VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
        };
        if (cover is null) Ui.Themed(badge, TextBlock.ForegroundProperty, "MutedTextBrush"); else badge.Foreground = Brushes.White;
        var image = new Image { Stretch = Stretch.Uniform };
        // Miniature at the cover's own ratio, clamped between 40 and 220.
        var width = cover is not null && cover.HeightMm > 0
            ? Math.Clamp(TileHeight * cover.WidthMm / cover.HeightMm, 40, 220) : 64;
        var tile = new Border
        {
            Width = width, Height = TileHeight,
            CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand), Tag = "cover",
            Child = new Grid
            {
                Children =
                {
                    image,
                    new Border
                    {
                        Background = cover is null ? null : new SolidColorBrush(Color.FromArgb(144, 0x10, 0x12, 0x16)),
                        VerticalAlignment = VerticalAlignment.Bottom, Child = badge,
                    },
                },
            },
        };
        tile = Ui.Themed(tile, Border.BorderBrushProperty, "ButtonBorderBrush");
        tile = Ui.Themed(tile, Border.BackgroundProperty, "ButtonBrush");
        ToolTip.SetTip(tile, cover is null
            ? Texts.Strings.CreateTheAlbumCoverFromTheLabSPSDTemplate
            : Texts.Strings.TheAlbumCoverClickToEditIt);
        tile.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) CoverCommand?.Invoke("edit");
        };

        var menu = new ContextMenu();
        void AddItem(string header, string command, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => CoverCommand?.Invoke(command);
            menu.Items.Add(item);
        }
        AddItem(cover is null ? Texts.Strings.CreateCover : Texts.Strings.EditCover, "edit");
        AddItem(Texts.Strings.ExportCover, "export", enabled: cover is not null);
        AddItem(Texts.Strings.RemoveCover, "remove", enabled: cover is not null);
        tile.ContextMenu = menu;

        // Real miniature: rendered off the UI thread from a scaled-down clone of the
        // cover, so the render never reads the cover the editor may be changing, and
        // generation-guarded like the collage renders.
        if (cover is not null && _thumbnails is { } thumbnails && cover.WidthPx > 0)
        {
            // Targets about twice the tile width in pixels and never upscales; e.g. a 120-wide
            // tile of a 3000 px cover gives scale 0.08 and a 240 px draft. Dpi scales by the same
            // factor so physical sizes in the render stay consistent.
            var scale = Math.Min(1.0, width * 2 / cover.WidthPx);
            var draft = new Cover
            {
                WidthPx = Math.Max(1, (int)(cover.WidthPx * scale)),
                HeightPx = Math.Max(1, (int)(cover.HeightPx * scale)),
                Dpi = Math.Max(1, cover.Dpi * scale),
                Background = cover.Background.Clone(),
                Items = cover.Items.Select(b => b.Clone()).ToList(),
                Texts = cover.Texts.Select(t => t.Clone()).ToList(),
            };
            _ = Task.Run(async () =>
            {
                try
                {
                    using var rendered = new SpreadRenderer(thumbnails).RenderCover(project, draft, new ExportOptions(), new List<string>());
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // A newer Show has rebuilt the tiles by then; this image is no longer
                        // shown and the bitmap is discarded.
                        if (generation == _generation) image.Source = BitmapBridge.ToAvalonia(rendered, null);
                    });
                }
                catch (Exception ex) { Log.Error("cover miniature failed", ex); }
            });
        }
        return tile;
    }

    /// <summary>The add tile: click to add an empty collage at the end.</summary>
    private Border BuildAddTile()
    {
        var tile = new Border
        {
            Width = 44, Height = TileHeight, CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand),
            Child = Ui.Themed(new TextBlock { Text = "+", FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, "MutedTextBrush"),
        };
        tile = Ui.Themed(tile, Border.BorderBrushProperty, "ButtonBorderBrush");
        tile = Ui.Themed(tile, Border.BackgroundProperty, "ButtonBrush");
        ToolTip.SetTip(tile, Texts.Strings.ANewEmptyCollageAtTheEnd);
        // "add" is sent with the last collage's index, so the existing after-this command appends
        // at the end; with no session the index is 0.
        tile.PointerPressed += (_, _) => CollageCommand?.Invoke((_session?.Project.Spreads.Count ?? 1) - 1, "add");
        return tile;
    }

    private ContextMenu BuildMenu(int index)
    {
        var menu = new ContextMenu();
        void AddItem(string header, string command)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => CollageCommand?.Invoke(index, command);
            menu.Items.Add(item);
        }
        AddItem(Texts.Strings.AddAnEmptyCollageAfter, "add");
        AddItem(Texts.Strings.Duplicate, "duplicate");
        menu.Items.Add(new Separator());
        AddItem(Texts.Strings.MoveLeft, "left");
        AddItem(Texts.Strings.MoveRight, "right");
        menu.Items.Add(new Separator());
        AddItem(Texts.Strings.DeleteCollage, "delete");
        menu.Items.Add(new Separator());
        AddItem(Texts.Strings.ExportThisCollagePrint, "export-print");
        AddItem(Texts.Strings.ExportForSocialMediaBeta, "export-social");
        return menu;
    }

    /// <summary>Renders the listed collages' miniatures off the UI thread and swaps
    /// them in tile by tile, stopping once a newer Show has started.</summary>
    private Task Draw(List<int> indices, int generation)
    {
        if (_session is null || _thumbnails is null) return Task.CompletedTask;
        var project = _session.Project;
        // Indices past the end are dropped, and each spread is cloned here on the UI thread so the
        // background render never reads a spread the editor is changing.
        var copies = indices.Where(i => i < project.Spreads.Count)
            .Select(i => (i, spread: project.Spreads[i].Clone())).ToList();
        // Renders at least twice the tile width in pixels, more on high-DPI screens; e.g. a
        // 156-wide tile at scaling 1.5 renders at 312 px.
        var pixelWidth = (int)Math.Round(TileWidth(project.Album)
            * Math.Max(2, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1));
        // Captured now so a later Show, which replaces _images, cannot send this render's bitmaps
        // into the new list; the generation check then discards them.
        var images = _images;
        var thumbnails = _thumbnails;
        return Task.Run(async () =>
        {
            var renderer = new SpreadRenderer(thumbnails);
            foreach (var (index, spread) in copies)
            {
                // Checked before each collage so an abandoned draw stops early instead of
                // rendering the rest.
                if (generation != _generation) return;
                try
                {
                    using var rendered = renderer.RenderPreview(project, spread, pixelWidth, null, null, false, false, false);
                    // Looked up in the captured list; a collage whose index is outside that list
                    // fails inside the try and is only logged, and the loop goes on with the next
                    // one.
                    var target = images[index];
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Checked again on the UI thread, because a newer Show may have started
                        // while the bitmap was rendering or while this call was queued.
                        if (generation == _generation) target.Source = BitmapBridge.ToAvalonia(rendered, null);
                    });
                }
                catch (Exception ex) { Log.Error($"strip render failed for collage {index + 1}", ex); }
            }
        });
    }

    public void Highlight(int current)
    {
        _current = current;
        foreach (var child in _tiles.Children.OfType<Border>())
        {
            // Only collage tiles carry an int Tag; the cover ("cover") and the add tile are
            // skipped, so their borders are never recoloured.
            if (child.Tag is not int index) continue;
            child.BorderBrush = index == current ? Gold : Brushes.Transparent;
            if (index == current) child.BringIntoView();
        }
    }

    // The hit band of a gap, on either edge of a tile.
    private const double GapHitBand = 14;

    /// <summary>Where a drag currently at `e` would land: Index = the collage
    /// concerned, InsertBefore = in the gap before it rather than on top of it.
    /// Within 5 px outside a tile the tile still counts; anywhere else the drop
    /// inserts after the last collage.</summary>
    private (int Index, bool InsertBefore)? TargetAt(DragEventArgs e)
    {
        var tiles = _tiles.Children.OfType<Border>()
            .Where(t => t.Tag is int).ToList();
        // With no collage tiles every drop inserts as the first collage.
        if (tiles.Count == 0) return (0, true);
        foreach (var tile in tiles)
        {
            var p = e.GetPosition(tile);
            // Tiles are scanned left to right, so where two tiles' 5 px margins overlap in the gap
            // the left tile wins.
            if (p.X < -5 || p.X > tile.Bounds.Width + 5) continue;
            var index = (int)tile.Tag!;
            // The outer 14 px of each side count as the gap: the left band inserts before this
            // collage, the right band before the next one.
            if (p.X < GapHitBand) return (index, true);
            if (p.X > tile.Bounds.Width - GapHitBand) return (index + 1, true);
            return (index, false);
        }
        // Outside every tile the drop inserts after the last collage, at index equal to the
        // collage count.
        return (tiles.Count, true);
    }

    private static readonly IBrush Gold = new SolidColorBrush(Color.FromRgb(0xF2, 0xC2, 0x3E));

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var target = TargetAt(e);
        ShowDropTarget(null);
        if (target is null) return;

        // Formats are tested in order: a collage being moved, then a photo already placed on a
        // collage, then loose photos. A collage move uses only the Index and ignores InsertBefore.
        // Loose photos with an empty list raise nothing.
        if (DragFormats.Collage(e) is { } from)
        {
            CollageMoved?.Invoke(from, target.Value.Index);
            return;
        }
        if (DragFormats.Placed(e) is { } placed)
        {
            PlacedPhotoDropped?.Invoke(target.Value.Index, target.Value.InsertBefore, placed.Item1, placed.Item2);
            return;
        }
        if (DragFormats.PhotoIds(e) is { Count: > 0 } ids)
            PhotosDropped?.Invoke(target.Value.Index, target.Value.InsertBefore, ids);
    }

    /// <summary>The drop target as the user must see it: the collage the photo
    /// would be PLACED on in gold, or the insert GAP between two collages as a
    /// gold bar.</summary>
    private void ShowDropTarget((int, bool)? target)
    {
        // DragOver fires repeatedly; skipping an unchanged target avoids repainting every tile on
        // each move.
        if (_dropTarget == target) return;
        _dropTarget = target;
        foreach (var tile in _tiles.Children.OfType<Border>())
        {
            if (tile.Tag is not int index) continue;
            // The placed-on collage is solid gold; the current collage stays visible in a dimmer
            // gold so the user keeps track of it during the drag.
            tile.BorderBrush = target is { Item2: false } t && t.Item1 == index ? Gold
                : index == _current ? new SolidColorBrush(Color.FromArgb(144, 0xF2, 0xC2, 0x3E))
                : Brushes.Transparent;
        }
        _insertMarker.IsVisible = false;
        if (target is { Item2: true } ins)
        {
            var tiles = _tiles.Children.OfType<Border>().Where(t => t.Tag is int).ToList();
            double left;
            // A gap past the last collage puts the bar just after that tile's right edge; any
            // other gap puts it 7 px left of the tile that would follow.
            if (tiles.Count == 0) left = 12;
            else if (ins.Item1 >= tiles.Count)
            {
                var last = tiles[^1];
                left = last.TranslatePoint(new Point(last.Bounds.Width + 5 - 2, 0), this)?.X ?? 0;
            }
            else left = tiles[ins.Item1].TranslatePoint(new Point(-7, 0), this)?.X ?? 0;
            Canvas.SetLeft(_insertMarker, left);
            Canvas.SetTop(_insertMarker, 6);
            _insertMarker.Height = TileHeight + 4;
            _insertMarker.IsVisible = true;
        }
        // When the drag ends or leaves, the normal full-gold current highlight is restored over
        // the dimmed one.
        if (target is null) Highlight(_current);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A collage tile or a placed photo moves; photos from the gallery are copied in;
        // anything else is refused.
        e.DragEffects = DragFormats.Collage(e) is not null || DragFormats.Placed(e) is not null ? DragDropEffects.Move
            : DragFormats.PhotoIds(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        ShowDropTarget(e.DragEffects == DragDropEffects.None ? null : TargetAt(e));
    }

    private void OnDragLeave(object? sender, DragEventArgs e) => ShowDropTarget(null);
}
