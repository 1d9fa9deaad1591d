/*
 * Draws a horizontally scrolling row of event groups. Each group is a bordered box of photo tiles
 * with thin cut zones between neighbouring photos, and a draggable handle sits between each pair
 * of groups. Render rebuilds everything from the group lists and records each group's tiles, which
 * a handle drag later reads to measure photo centres. Clicks, cut-zone releases, handle
 * double-clicks or menu picks and finished drags are reported only through the public events, and
 * the control never edits the groups itself. Thumbnails load in the background and are kept by
 * photo id until a different session is rendered.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The event spine: every photo as a small tile in its event, with a quiet
/// handle on the spine wherever two events meet. Dragging a handle moves the
/// boundary only; the photos keep their order.
/// </summary>
public sealed partial class TimelineStrip : UserControl
{
    static readonly Avalonia.Media.Color AccentColor = Avalonia.Media.Color.FromRgb(242, 194, 62);
    static readonly IBrush Accent = new SolidColorBrush(AccentColor);
    static readonly IBrush Muted = new SolidColorBrush(Avalonia.Media.Color.FromRgb(156, 168, 182));
    static readonly IBrush GroupFill = new SolidColorBrush(Avalonia.Media.Color.FromArgb(48, 255, 255, 255));
    static readonly IBrush GroupBorder = new SolidColorBrush(Avalonia.Media.Color.FromRgb(202, 197, 186));
    static readonly IBrush HandleFill = new SolidColorBrush(Avalonia.Media.Color.FromRgb(91, 101, 116));
    /// <summary>
    /// Tile widths derive from this height by aspect ratio, and thumbnails decode at twice this
    /// height.
    /// </summary>
    const double TileHeight = 46;
    const double CutGapWidth = 9;

    readonly StackPanel _track = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    /// <summary>
    /// For each group, its photo tiles and cut zones in display order; Centres tells them apart
    /// because only photo tiles carry a Tag.
    /// </summary>
    readonly List<(int Group, List<Control> Tiles)> _groupTiles = new();
    /// <summary>
    /// Decoded thumbnails keyed by photo id, written on the UI thread by LoadAsync and cleared when
    /// Render receives a different session.
    /// </summary>
    readonly Dictionary<string, Bitmap> _images = new();
    ThumbnailService? _thumbnails;
    AlbumSession? _session;

    /// <summary>
    /// The handle currently being dragged, or null; each handle's move and release handlers ignore
    /// events unless this field holds that handle.
    /// </summary>
    Border? _dragHandle;
    double _dragStartX;
    /// <summary>
    /// Photo centres of the two groups beside the dragged handle, in _track coordinates, captured
    /// when the drag starts.
    /// </summary>
    List<double> _leftCentres = new();
    List<double> _rightCentres = new();

    public TimelineStrip()
    {
        Content = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = _track };
    }

    /// <summary>
    /// GroupSelected carries a group index; SplitRequested carries the group and the index of the
    /// photo the cut follows; MergeRequested carries the boundary index, which equals the left
    /// group's index.
    /// </summary>
    public event Action<int>? GroupSelected;
    public event Action<int, int>? SplitRequested;
    public event Action<int>? MergeRequested;
    public event Action<int, int>? BoundaryShifted;           // boundary index, signed photo count

    /// <summary>
    /// Rebuilds the strip for the given groups, with a handle between each pair.
    /// </summary>
    public void Render(AlbumSession? session, ThumbnailService? thumbnails, IReadOnlyList<IReadOnlyList<string>> groups, int currentGroup)
    {
        // The cache survives re-renders of the same session, so rebuilding the strip reuses
        // decoded thumbnails instead of reloading them.
        if (session != _session) _images.Clear();
        _session = session;
        _thumbnails = thumbnails;
        _track.Children.Clear();
        _groupTiles.Clear();
        for (int group = 0; group < groups.Count; group++)
        {
            _track.Children.Add(BuildGroup(group, groups[group], group == currentGroup));
            // Handle i sits between group i and group i + 1, so n groups get n - 1 handles.
            if (group < groups.Count - 1) _track.Children.Add(BuildHandle(group));
        }
    }

    /// <summary>
    /// One event: its number, then its photos with a cut gap between each two. The current
    /// group is outlined in the accent colour; clicking anywhere on it selects it.
    /// </summary>
    Control BuildGroup(int group, IReadOnlyList<string> photoIds, bool current)
    {
        var tiles = new List<Control>();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        row.Children.Add(new TextBlock { Text = (group + 1).ToString(), FontSize = 10, Foreground = Muted,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        for (int i = 0; i < photoIds.Count; i++)
        {
            // The gap before photo i cuts after photo i - 1.
            if (i > 0) tiles.Add(BuildCutGap(group, i - 1));
            tiles.Add(BuildPhotoTile(group, photoIds[i]));
        }
        // An empty group still shows a placeholder of tile height, so its box keeps its size and
        // stays clickable.
        if (photoIds.Count == 0)
            row.Children.Add(new TextBlock { Text = Strings.TimelineEmpty, FontSize = 11, Foreground = Muted,
                VerticalAlignment = VerticalAlignment.Center, Height = TileHeight, Padding = new Thickness(4, 15) });
        row.Children.AddRange(tiles);
        // Recorded with the cut zones included; Centres filters them out later.
        _groupTiles.Add((group, tiles));
        var box = new Border
        {
            Background = GroupFill, BorderBrush = current ? Accent : GroupBorder, BorderThickness = new Thickness(current ? 2 : 1),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 4), Child = row,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        box.PointerReleased += (_, e) => { e.Handled = true; GroupSelected?.Invoke(group); };
        return box;
    }

    Control BuildPhotoTile(int group, string photoId)
    {
        var asset = _session?.Photo(photoId);
        // Missing or non-positive dimensions fall back to 1.5. A 4000 by 3000 photo gives 46 ×
        // 1.333 ≈ 61 px wide; a 3:1 panorama would be 138 px and clamps to 90, and a very narrow
        // portrait is widened to 22.
        double aspect = asset is { WidthPx: > 0, HeightPx: > 0 } ? (double)asset.WidthPx / asset.HeightPx : 1.5;
        var image = new Image { Stretch = Stretch.UniformToFill };
        var tile = new Border
        {
            Width = Math.Clamp(TileHeight * aspect, 22, 90), Height = TileHeight,
            Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(68, 74, 85)), CornerRadius = new CornerRadius(2),
            ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand), Tag = photoId, Child = image,
        };
        // Marking the release handled keeps the enclosing group box from raising GroupSelected a
        // second time.
        tile.PointerReleased += (_, e) => { e.Handled = true; GroupSelected?.Invoke(group); };
        // A cached bitmap is used at once. Otherwise the load starts without being awaited, and
        // the tile shows its grey background until the load finishes.
        if (_images.TryGetValue(photoId, out var cached)) { image.Source = cached; return tile; }

        if (asset is not null && _thumbnails is not null) _ = LoadAsync(asset, _thumbnails, image);
        return tile;
    }

    async Task LoadAsync(PhotoAsset photo, ThumbnailService thumbnails, Image image)
    {
        byte[]? bytes = await thumbnails.GetAsync(photo);
        if (bytes is null) return;
        // Decoding runs on a worker thread at 92 px high, twice TileHeight, from the raw bytes
        // wrapped in a memory stream.
        var bitmap = await Task.Run(() => Bitmap.DecodeToHeight(new System.IO.MemoryStream(bytes), 92, BitmapInterpolationMode.HighQuality));
        // The cache and the Image are touched only on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => { _images[photo.Id] = bitmap; image.Source = bitmap; });
    }

    /// <summary>A thin tick marking a cut inside an event, revealed on hover.</summary>
    Border BuildCutGap(int group, int afterIndex)
    {
        var line = new Border
        {
            Width = 2, Height = 40, Background = Accent, CornerRadius = new CornerRadius(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Opacity = 0,
        };
        // A transparent background, unlike none, makes the whole zone hit-testable, so hover and
        // click work across its full width and not just on the tick.
        var zone = new Border
        {
            Width = CutGapWidth, Height = TileHeight, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand), Child = line,
        };
        ToolTip.SetTip(zone, Strings.CutTheCollageHereThePhotosAfterThisPoint);
        zone.PointerEntered += (_, _) => line.Opacity = 1;
        zone.PointerExited += (_, _) => line.Opacity = 0;
        // Handled keeps the group box from also selecting the group.
        zone.PointerReleased += (_, e) => { e.Handled = true; SplitRequested?.Invoke(group, afterIndex); };
        return zone;
    }

    Border BuildHandle(int boundary)
    {
        var handle = new Border
        {
            Width = 14, Height = 58, Margin = new Thickness(3, 0), CornerRadius = new CornerRadius(4),
            Background = HandleFill, Cursor = new Cursor(StandardCursorType.SizeWestEast),
            RenderTransform = new TranslateTransform(),
            Child = new TextBlock { Text = "⋮", Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        ToolTip.SetTip(handle, Strings.DragToMovePhotosBetweenTheseTwoCollages);
        var mergeItem = new MenuItem { Header = Strings.MergeTheseTwoCollages };
        mergeItem.Click += (_, _) => MergeRequested?.Invoke(boundary);
        handle.ContextMenu = new ContextMenu { Items = { mergeItem } };

        handle.PointerPressed += (_, e) =>
        {
            // Only the left button acts, and a double click merges instead of starting a drag.
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
            if (e.ClickCount == 2)
            {
                e.Handled = true;
                MergeRequested?.Invoke(boundary);
                return;
            }
            _dragHandle = handle;
            // The start position and both groups' centres are taken in _track coordinates before
            // the handle moves. Later pointer positions therefore compare in the same frame, and
            // the handle's own offset never shifts the measurements.
            _dragStartX = e.GetPosition(_track).X;
            _leftCentres = Centres(boundary);
            _rightCentres = Centres(boundary + 1);
            handle.Background = Accent;
            // Capture keeps move and release events coming to this handle even after the pointer
            // leaves it.
            e.Pointer.Capture(handle);
            e.Handled = true;
        };
        handle.PointerMoved += (_, e) =>
        {
            if (!ReferenceEquals(_dragHandle, handle)) return;
            // The handle follows the pointer through its TranslateTransform, which moves it
            // visually without a new layout, and the tooltip previews the result. A positive delta
            // names the left group by its shown number, boundary + 1; a negative delta names the
            // right group, boundary + 2.
            double x = e.GetPosition(_track).X;
            ((TranslateTransform)handle.RenderTransform!).X = x - _dragStartX;
            int delta = DeltaAt(x);
            ToolTip.SetTip(handle, delta == 0 ? Strings.ReleaseToLeaveTheCutWhereItIs
                : delta > 0 ? string.Format(Strings.ReleasePhotosJoinCollage, Texts.Language.Count(delta, Strings.PhotoCountOne, Strings.PhotoCountOther), boundary + 1)
                : string.Format(Strings.ReleasePhotosJoinCollage, Texts.Language.Count(-delta, Strings.PhotoCountOne, Strings.PhotoCountOther), boundary + 2));
        };
        handle.PointerReleased += (_, e) =>
        {
            if (!ReferenceEquals(_dragHandle, handle)) return;
            // The delta is measured before the handle resets. Zero means no photo centre was
            // passed, so no event is raised.
            int delta = DeltaAt(e.GetPosition(_track).X);
            e.Pointer.Capture(null);
            ((TranslateTransform)handle.RenderTransform!).X = 0;
            handle.Background = HandleFill;
            _dragHandle = null;
            e.Handled = true;
            if (delta != 0) BoundaryShifted?.Invoke(boundary, delta);
        };
        return handle;
    }

    /// <summary>
    /// Where the release lands, as photos moved across the boundary.
    /// Positive means photos join the group to the right. The handle sits
    /// between the two groups it divides, so only their centres count.
    /// </summary>
    int DeltaAt(double x)
    {
        // Right-group photos whose centre lies left of the release point are counted first. For
        // example, right centres 300, 360 and 420 with x = 380 give 2. Only when none are passed
        // do left-group centres right of x count, as a negative: left centres 100, 160 and 220
        // with x = 150 give -2.
        int gaining = _rightCentres.Count(c => c < x);
        return gaining > 0 ? gaining : -_leftCentres.Count(c => c > x);
    }

    List<double> Centres(int group)
    {
        // A missing group yields a default tuple whose Tiles is null, which gives an empty list.
        // The Tag filter drops cut zones, and a tile that cannot be translated counts as starting
        // at 0.
        var tiles = _groupTiles.FirstOrDefault(g => g.Group == group).Tiles;
        return tiles == null
            ? new()
            : tiles
                .Where(t => t.Tag is not null)
                .Select(t => (t.TranslatePoint(new Point(0, 0), _track)?.X ?? 0) + t.Bounds.Width / 2)
                .ToList();
    }
}
