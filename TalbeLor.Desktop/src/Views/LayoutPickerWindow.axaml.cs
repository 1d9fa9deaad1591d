/*
 * Builds a chooser that shows each candidate layout as a rendered miniature of the album's own
 * page. The choices are sorted into an art block, an order-keeping row, an optional reordering row
 * and a collapsed row of hidden layouts. The constructor sorts the choices, builds every tile and
 * then applies the current filter; tiles register in shared lists so ApplyFilter can show or hide
 * tiles, their headings and whole rows together. Previews are drawn on a background task once the
 * window opens. Favourite and hide marks live in a per-window map and are reported through a
 * callback; clicking a tile closes the window with that layout's id, and the close button closes
 * it with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using AvColor = Avalonia.Media.Color;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Shows the whole library as a picture of each layout — not as the list of names she
/// can't remember the shape of.
/// </summary>
public partial class LayoutPickerWindow : Window
{
    // GALREVIK's signature violet→pink gradient — the brush her "ART" sub-header carries, and the
    // colours she paints with in the picker icon below.
    static readonly AvColor ArtViolet = AvColor.FromRgb(0x7C, 0x3A, 0xED);
    static readonly AvColor ArtPink = AvColor.FromRgb(0xDB, 0x27, 0x77);
    /// <summary>
    /// Runs left to right across each element's own bounds, so the small icon and the title each
    /// get the full span of the gradient.
    /// </summary>
    static readonly IBrush ArtTitleBrush = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(AvColor.FromRgb(0xB3, 0x8B, 0xFF), 0),
            new GradientStop(AvColor.FromRgb(0xFF, 0x7A, 0xB8), 1),
        },
    };
    // Design tokens for the few colours used in code — the rest says DynamicResource.
    static readonly IBrush Accent = new SolidColorBrush(AvColor.FromRgb(242, 194, 62));
    static readonly IBrush FieldBorder = new SolidColorBrush(AvColor.FromRgb(58, 67, 82));
    static readonly IBrush Field = new SolidColorBrush(AvColor.FromRgb(23, 27, 34));
    static readonly IBrush Muted = new SolidColorBrush(AvColor.FromRgb(156, 168, 182));
    static readonly IBrush Dim = new SolidColorBrush(AvColor.FromRgb(119, 131, 147));

    // A paint-brush path, filled with the ART gradient.
    const string PaintBrushIcon =
        "F1 M5.5 2a.5.5 0 0 0-.5.5V11c0 1.1.9 2 2 2h1v3a2 2 0 1 0 4 0v-3h1a2 2 0 0 0 2-2V2.5a.5.5 0 0 0-.5-.5h-9Zm.5 8h8v1a1 1 0 0 1-1 1h-1.5a.5.5 0 0 0-.5.5V16a1 1 0 1 1-2 0v-3.5a.5.5 0 0 0-.5-.5H7a1 1 0 0 1-1-1v-1Zm8-1H6V3h4v1.5a.5.5 0 0 0 1 0V3h1v2.5a.5.5 0 0 0 1 0V3h1v6Z";
    /// <summary>
    /// Read only for the photo count in the sub-header text.
    /// </summary>
    readonly int _photoCount;
    readonly string _photoSummary;
    /// <summary>
    /// Current opinion per layout id, seeded from the choices before any tile is built; the star,
    /// hover and menu handlers read it with the indexer, so every tile's id must already be a key.
    /// </summary>
    readonly Dictionary<string, TemplateOpinion> _opinions = [];
    /// <summary>
    /// Called with the layout id and new opinion on every change; when null, tiles get no star and
    /// no context menu.
    /// </summary>
    readonly Action<string, TemplateOpinion> _setOpinion;
    // The filter is the window's, not one tile's — applying it means visibility across every
    // tile, and the row headings, which is more than any single tile can know.
    readonly List<(LayoutChoice Choice, Border Tile, StackPanel Group)> _offered = [];
    /// <summary>
    /// One entry per row made by BuildRow: its panel, sub-line, normal note, empty-row text and a
    /// copy of its choices, so ApplyFilter can rewrite the sub-line. The art block and the hidden
    /// row are not in this list.
    /// </summary>
    readonly List<(StackPanel Panel, TextBlock Sub, string Note, string EmptyNote, List<LayoutChoice> Choices)> _rows = [];
    /// <summary>
    /// One chip per filter option, kept so ApplyFilter can restyle whichever is selected.
    /// </summary>
    readonly Dictionary<LayoutFilter, Border> _chips = [];
    readonly Action<LayoutFilter> _setFilter;
    /// <summary>
    /// Defaults to refusing every removal, so no delete item appears unless the caller supplies a
    /// test.
    /// </summary>
    readonly Func<string, bool> _canRemove = _ => false;
    readonly Func<string, Window, Task<bool>> _remove;
    /// <summary>
    /// Set only when there is at least one art choice; ApplyFilter hides the whole block when none
    /// of its choices pass.
    /// </summary>
    Border? _artBlock;
    List<LayoutChoice> _artChoices = [];
    /// <summary>
    /// The active filter, replaced by chip presses and read by every ApplyFilter pass.
    /// </summary>
    LayoutFilter _filter;
    double _tileWidth = 210, _tileHeight = 105;   // reset from the page below, before first render
    /// <summary>
    /// Every tile's image paired with its choice, in build order, for RenderPreviews to fill;
    /// hidden-row tiles are included too.
    /// </summary>
    readonly List<(LayoutChoice Choice, Image Image)> _previews = [];

    /// <summary>Completes once the last tile's page has been drawn.</summary>
    public Task PreviewsDrawn { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Loads the markup only; the working constructor chains here so FilterPanel, GroupsPanel and
    /// SubText exist before it fills them.
    /// </summary>
    public LayoutPickerWindow()
    {
        InitializeComponent();
    }

    public LayoutPickerWindow(
        IReadOnlyList<LayoutChoice> choices,
        int photoCount,
        AlbumProject project,
        IPhotoImageSource thumbnails,
        string photoSummary,
        Action<string, TemplateOpinion> setOpinion,
        LayoutFilter filter,
        Action<LayoutFilter> setFilter,
        Func<string, bool>? canRemove = null,
        Func<string, Window, Task<bool>>? remove = null) : this()
    {
        // A missing removal test becomes one that always answers false.
        _canRemove = canRemove ?? (_ => false);
        _remove = remove!;
        _photoCount = photoCount;
        _photoSummary = photoSummary;
        _setOpinion = setOpinion!;
        _filter = filter;
        _setFilter = setFilter!;
        // The tile is the album's own page, so its proportions are the album's —
        // never a hardcoded landscape.
        var album = project.Album;
        // Example: a page 300 mm high on a 600 mm spread gives 210 × 300 / 600 = 105 px; the
        // height never drops below 70, and the spread width is clamped to at least 1 so a zero
        // width cannot divide by zero. This must run before any tile is built, since BuildTile
        // reads both sizes.
        _tileHeight = Math.Max(70, _tileWidth * album.PageHeightMm / Math.Max(1, album.SpreadWidthMm));
        BuildFilterChips();

        // Seeding has to come before the rows are built, because BuildStar reads each tile's
        // opinion from this map as soon as the star is created.
        foreach (var choice in choices)
        {
            _opinions[choice.LayoutId] = choice.Opinion;
        }
        // A template she has hidden is not offered, but it has to be reachable.
        var hidden = choices.Where(c => c.Opinion == TemplateOpinion.Disliked).ToList();
        // Everything not disliked is offered; the split into rows below works only on these.
        var candidates = choices.Where(c => c.Opinion != TemplateOpinion.Disliked).ToList();
        // ART group (may be empty). It leads the list: gradient border, tinted fill,
        // paint-brush icon + ART title.
        _artChoices = candidates.Where(c => c.IsArt).ToList();
        // Art choices are taken out first, so the two rows below receive only non-art layouts
        // whatever their order flag.
        var orderKeeping = candidates.Where(c => !c.IsArt && c.KeepsOrder).ToList();
        var reordering = candidates.Where(c => !c.IsArt && !c.KeepsOrder).ToList();
        if (_artChoices.Count > 0)
        {
            _artBlock = BuildArtBlock(_artChoices);
            GroupsPanel.Children.Add(_artBlock);
        }

        // Two rows, kept apart rather than mixed: one keeps each photo in its own slot,
        // the other moves photos between frames to fit their shape.
        GroupsPanel.Children.Add(BuildRow(Strings.KeepsThePhotoOrder,
            Strings.EachPhotoStaysInItsPlaceThePageStillReadsIn, orderKeeping,
            Strings.NoLayoutKeepsThisOrderForThisMixOfShapesThe));
        // The order-keeping row is added even when empty, which makes it the first entry of _rows;
        // ApplyFilter keeps that entry visible. The reordering row appears only when it has
        // choices, which is why its empty text can be blank.
        if (reordering.Count > 0)
        {
            GroupsPanel.Children.Add(BuildRow(Strings.SwapsPhotosToFitTheirShape,
                Strings.PhotosChangeFramesSoAPortraitLandsInATall, reordering, ""));
        }
        if (hidden.Count > 0)
        {
            // Added last, below the offered rows, and only when something is hidden.
            GroupsPanel.Children.Add(BuildHiddenRow(hidden));
        }
        // Runs once after every tile is registered, setting chip styles, tile and heading
        // visibility and the sub-header text.
        ApplyFilter();

        // Drawing waits for Opened so the window appears first with blank tiles; RenderScaling is
        // read at that moment.
        Opened += (_, _) => RenderPreviews(project, thumbnails);
    }

    /// <summary>Draws each tile's page off the UI thread, then swaps the bitmap in on it.
    /// Rendering many spreads inline freezes the window, so the dialog opens with empty
    /// tiles and the pictures arrive behind it. Drawn one at a time on a single thread.</summary>
    void RenderPreviews(AlbumProject project, IPhotoImageSource thumbnails)
    {
        // Snapshot of the tile list, so the background loop never iterates the field the UI thread
        // owns.
        var jobs = _previews.ToList();
        // Example: a 210 px tile at scaling 2 renders 420 pixels wide; at scaling 1 the floor of
        // 1.5 still gives 315, so previews stay sharp.
        var pixelWidth = (int)Math.Round(_tileWidth * Math.Max(1.5, RenderScaling));
        // Replaces PreviewsDrawn with this task; until the window opens the property stays the
        // already-completed task.
        PreviewsDrawn = Task.Run(async () =>
        {
            // One renderer serves every job, and because each hand-off is awaited before the next
            // render starts, tiles fill in strictly one after another.
            var renderer = new SpreadRenderer(thumbnails);
            foreach (var (choice, image) in jobs)
            {
                try
                {
                    using var rendered = renderer.RenderPreview(project, choice.Preview, pixelWidth);
                    var bitmap = BitmapBridge.ToAvalonia(rendered);
                    // Image.Source is set on the UI thread; the bitmap is converted on the
                    // background thread and handed over.
                    await Dispatcher.UIThread.InvokeAsync(() => image.Source = bitmap);
                }
                catch (Exception ex)
                {
                    // A failed preview is logged and its tile stays blank; the loop carries on
                    // with the next tile.
                    Log.Error("layout preview failed for " + choice.LayoutId, ex);
                }
            }
        });
    }

    void BuildFilterChips()
    {
        // The three options in the order their chips appear.
        foreach (var option in new[] { LayoutFilter.All, LayoutFilter.NoSquareFrames, LayoutFilter.Only3To2Frames })
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 3, 10, 4),
                Margin = new Thickness(0, 0, 6, 0),
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock { Text = LayoutFilters.Label(option), FontSize = 11.5 },
            };
            ToolTip.SetTip(chip, option switch
            {
                LayoutFilter.NoSquareFrames => Strings.LeaveOutLayoutsThatHaveASquareFrame,
                LayoutFilter.Only3To2Frames => Strings.OnlyLayoutsWhoseEveryFrameIs32Or23OnThePage,
                _ => Strings.EveryLayoutForThisManyPhotos,
            });
            chip.PointerPressed += (_, _) =>
            {
                // Local state first, then the caller is told of the choice, then the chips and
                // tiles are restyled and refiltered at once.
                _filter = option;
                _setFilter?.Invoke(option);
                ApplyFilter();
            };
            _chips[option] = chip;
            FilterPanel.Children.Add(chip);
        }
    }

    void ApplyFilter()
    {
        foreach (var (option, chip) in _chips)
        {
            var on = option == _filter;
            chip.Background = on ? Accent : Field;
            chip.BorderBrush = on ? Accent : FieldBorder;
            // The cast holds because every chip is built with a TextBlock child.
            var text = (TextBlock)chip.Child!;
            text.Foreground = on ? new SolidColorBrush(AvColor.FromRgb(21, 24, 30)) : Brushes.White;
            text.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
        }

        // shown counts visible offered tiles, art tiles included; hidden-row tiles are never in
        // _offered, so the filter neither counts nor hides them.
        var shown = 0;
        var kept = new HashSet<StackPanel>();
        foreach (var (choice, tile, group) in _offered)
        {
            var visible = choice.Passes(_filter);
            tile.IsVisible = visible;
            if (visible)
            {
                shown++;
                kept.Add(group);
            }
        }
        // A heading with nothing beneath it is worse than no heading.
        foreach (var (_, _, group) in _offered)
        {
            // A section is shown only if one of its tiles passed; a section whose three tiles all
            // fail is hidden with its heading.
            group.IsVisible = kept.Contains(group);
        }
        // Each row says, when the chosen layouts don't pass the filter, why
        // there is nothing here — one shared empty line read as a bug, not a setting.
        foreach (var (panel, sub, note, emptyNote, choices) in _rows)
        {
            // Tested against the row's own copy of its choices, not against the tile list.
            var passing = choices.Any(c => c.Passes(_filter));
            // Three cases: some pass shows the normal note; none pass under All shows the row's
            // empty text; none pass under another filter names that filter in the message.
            sub.Text = passing
                ? note
                : _filter == LayoutFilter.All
                    ? emptyNote
                    : string.Format(Strings.NothingHerePassesTheFilterChooseAllLayoutsTo, LayoutFilters.Label(_filter));
            // Only the first row, the order-keeping one, stays visible when nothing in it passes,
            // so its explanation remains on screen; the reordering row simply disappears.
            panel.IsVisible = passing || panel == _rows[0].Panel;
        }
        if (_artBlock != null)
        {
            // The art block has no sub-line, so it is shown or hidden as a whole.
            _artBlock.IsVisible = _artChoices.Any(c => c.Passes(_filter));
        }
        // Language.Count picks the singular or plural resource by the number, for example five
        // arrangements for three photos, counting only tiles that passed the filter.
        var made = string.Format(Strings.ArrangementsForPhotos, Language.Count(shown, Strings.ArrangementCountOne, Strings.ArrangementCountOther), Language.Count(_photoCount, Strings.PhotoCountOne, Strings.PhotoCountOther));
        // The photo summary is appended after a middle dot only when it is non-empty.
        SubText.Text = string.IsNullOrEmpty(_photoSummary) ? made : made + "  ·  " + _photoSummary;
    }

    /// <summary>The "ART" sub-header block — a bordered, tinted section ahead of the standard
    /// arrangements: a paint-brush icon, the ART title in the signature gradient, the subtitle,
    /// and the grouped designs below.</summary>
    Border BuildArtBlock(IReadOnlyList<LayoutChoice> choices)
    {
        var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(9, 6, 0, 0) };
        head.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(PaintBrushIcon),
            Width = 17, Height = 17, Stretch = Stretch.Uniform, Fill = ArtTitleBrush,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });
        head.Children.Add(new TextBlock
        {
            Text = Strings.ART, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = ArtTitleBrush,
            Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });
        head.Children.Add(new TextBlock
        {
            Text = Strings.PageDesignsFromTheGALREVIKTeam, Foreground = Muted, FontSize = 11,
            Margin = new Thickness(10, 2, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });

        var stack = new StackPanel();
        stack.Children.Add(head);
        // Headings carrying the art prefix lose it, so a group headed with the prefix followed by
        // a name shows just that name; any other heading maps to an empty string and gets no
        // heading line.
        stack.Children.Add(BuildGroups(choices, true, heading => heading.StartsWith("ART · ", System.StringComparison.Ordinal)
            ? heading["ART · ".Length..] : ""));
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(AvColor.FromArgb(255, ArtPink.R, ArtPink.G, ArtPink.B)),
            Background = new SolidColorBrush(AvColor.FromArgb(31, ArtViolet.R, ArtViolet.G, ArtViolet.B)),
            Padding = new Thickness(2, 2, 2, 6),
            Margin = new Thickness(0, 2, 0, 14),
            Child = stack,
        };
    }

    StackPanel BuildRow(string title, string note, IReadOnlyList<LayoutChoice> choices,
        string whenEmpty)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
        panel.Children.Add(new TextBlock
        {
            Text = title, FontSize = 13.5, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(9, 6, 0, 0),
        });
        var sub = new TextBlock
        {
            Text = choices.Count == 0 ? whenEmpty : note,
            Foreground = Dim, FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(9, 2, 9, 2),
        };
        panel.Children.Add(sub);
        // Passing true registers these tiles in _offered so the filter governs them.
        panel.Children.Add(BuildGroups(choices, true));
        // ToList copies the choices, so the row keeps its own list for later filter checks.
        _rows.Add((panel, sub, note, whenEmpty, choices.ToList()));
        return panel;
    }

    /// <summary>Collapsed by default, and not carried through the filter.</summary>
    StackPanel BuildHiddenRow(IReadOnlyList<LayoutChoice> hidden)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
        // Passing false keeps these tiles out of _offered, so neither the filter nor the shown
        // count touches them.
        var groups = BuildGroups(hidden, false);
        // The row starts collapsed, showing only its clickable header.
        groups.IsVisible = false;
        var header = new TextBlock
        {
            Text = string.Format(Strings.HiddenByYou, hidden.Count),
            Foreground = Muted, FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(9, 6, 0, 2), Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(header, Strings.LayoutsYouChoseNotToBeOfferedOpenTheRowTo);
        header.PointerPressed += (_, _) =>
        {
            groups.IsVisible = !groups.IsVisible;
            // After the first click the header gains an arrow prefix and switches to the count
            // resource instead of the initial one.
            header.Text = (groups.IsVisible ? "▾" : "▸") + string.Format(Strings.HiddenByYouCount, hidden.Count);
        };
        panel.Children.Add(header);
        panel.Children.Add(groups);
        return panel;
    }

    StackPanel BuildGroups(IEnumerable<LayoutChoice> choices, bool offered, System.Func<string, string>? heading = null)
    {
        var panel = new StackPanel();
        // GroupBy keeps headings in order of first appearance and choices in their given order
        // within each, so the caller's ordering survives grouping.
        foreach (var group in choices.GroupBy(c => c.Heading))
        {
            var section = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            var name = heading == null ? group.Key : heading(group.Key);
            // An empty name means no heading line, which the art block relies on for groups
            // without the prefix.
            if (name.Length > 0)
            {
                section.Children.Add(new TextBlock
                {
                    Text = name.ToUpperInvariant(), Foreground = Dim,
                    FontSize = 10.5, FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(9, 8, 0, 2),
                });
            }
            var wrap = new WrapPanel();
            foreach (var choice in group)
            {
                var tile = BuildTile(choice);
                wrap.Children.Add(tile);
                if (offered)
                {
                    // The section is recorded with the tile so ApplyFilter can hide the heading
                    // when every tile beneath it is filtered out.
                    _offered.Add((choice, tile, section));
                }
            }
            section.Children.Add(wrap);
            panel.Children.Add(section);
        }
        return panel;
    }

    Border BuildTile(LayoutChoice choice)
    {
        // Fixed to the tile size worked out in the constructor; Uniform fits the rendered page
        // without distortion.
        var picture = new Image { Width = _tileWidth, Height = _tileHeight, Stretch = Stretch.Uniform };
        // The image is set once the album finishes painting it, off the UI thread.
        _previews.Add((choice, picture));
        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(AvColor.FromArgb(255, 42, 48, 58)),
            BorderThickness = new Avalonia.Thickness(1),
            Background = Brushes.White,
            Child = picture,
        });
        // The current layout is marked three ways here, by the name format, accent colour and
        // weight, and again below by a thicker accent border.
        stack.Children.Add(new TextBlock
        {
            Text = choice.IsCurrent ? string.Format(Strings.Current, choice.Name) : choice.Name,
            Foreground = choice.IsCurrent ? Accent : Muted,
            FontSize = 11.5,
            FontWeight = choice.IsCurrent ? FontWeight.SemiBold : FontWeight.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 6, 0, 0),
            MaxWidth = _tileWidth,
        });
        // The page-fit note comes first, ahead of the other details and the use count.
        var detail = choice.Detail;
        // Pieces join with a middle dot in the order fit note, detail, use count; for example a
        // fit note and a use count with no detail give just those two joined.
        if (!string.IsNullOrEmpty(choice.PageFitNote))
        {
            detail = string.IsNullOrEmpty(detail) ? choice.PageFitNote : choice.PageFitNote + " · " + detail;
        }
        // The use count is added only when the layout is used at least once, in singular or plural
        // form.
        if (choice.Uses > 0)
        {
            var used = Language.Count(choice.Uses, Strings.UsedOnceInThisAlbum, Strings.UsedTimesInThisAlbum);
            detail = string.IsNullOrEmpty(detail) ? used : detail + " · " + used;
        }
        // No detail line is added when all three pieces are empty.
        if (!string.IsNullOrEmpty(detail))
        {
            stack.Children.Add(new TextBlock
            {
                Text = detail,
                Foreground = Dim, FontSize = 10.5,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
                MaxWidth = _tileWidth,
            });
        }
        // A star in the corner of the thumbnail — small, because it is a
        // bookmark, not a verdict.
        var overlay = new Grid();
        // The Grid stacks the star in the same cell as the content, so it draws over the
        // thumbnail's top-left corner.
        overlay.Children.Add(stack);
        var tile = new Border
        {
            Background = Field,
            BorderBrush = choice.IsCurrent ? Accent : FieldBorder,
            BorderThickness = new Thickness(choice.IsCurrent ? 2 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(7),
            Cursor = new Cursor(StandardCursorType.Hand),
            Opacity = choice.Opinion == TemplateOpinion.Disliked ? 0.45 : 1,
            Child = overlay,
        };
        // Hover highlighting skips the current tile so its accent border is never replaced.
        tile.PointerEntered += (_, _) => { if (!choice.IsCurrent) { tile.BorderBrush = Accent; } };
        tile.PointerExited += (_, _) => { if (!choice.IsCurrent) { tile.BorderBrush = FieldBorder; } };
        tile.PointerReleased += (_, e) =>
        {
            // Only a left-button release chooses; other buttons leave the window open, so the
            // context menu can be used.
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                Close(choice.LayoutId);
            }
        };
        // Without an opinion callback, the tile gets no star and no context menu.
        if (_setOpinion != null)
        {
            var star = BuildStar(choice, tile);
            overlay.Children.Add(star);
            // She marks a layout from the page it would make, without choosing it.
            tile.PointerEntered += (_, _) => star.IsVisible = true;
            // On leaving, the star stays only for favourites, reading the current map rather than
            // the opinion the tile was built with.
            tile.PointerExited += (_, _) => star.IsVisible = _opinions[choice.LayoutId] == TemplateOpinion.Liked;
            tile.ContextMenu = BuildOpinionMenu(choice, tile, star);
        }
        return tile;
    }

    /// <summary>The star sits at the top-left corner of the thumbnail. Favourite is the
    /// one she reaches for; the separate menu carries the rarer "never offer this".</summary>
    Border BuildStar(LayoutChoice choice, Border tile)
    {
        var glyph = new TextBlock { FontSize = 13, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                    Margin = new Thickness(0, -1, 0, 0) };
        var badge = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = new SolidColorBrush(AvColor.FromRgb(21, 24, 30)),
            BorderBrush = FieldBorder, BorderThickness = new Thickness(1),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Thickness(-6, -6, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = glyph,
        };
        // Reads the map on every call, so it also reflects changes made through the context menu.
        void Show()
        {
            var favourite = _opinions[choice.LayoutId] == TemplateOpinion.Liked;
            glyph.Text = favourite ? "★" : "☆";
            glyph.Foreground = favourite ? Accent : Muted;
            ToolTip.SetTip(badge, favourite ? Strings.FavouriteClickToRemoveTheStar : Strings.StarThisLayoutToSeeItFirst);
            badge.IsVisible = favourite;   // only shown when set, or on hover
        }
        Show();
        // Stored in Tag so BuildOpinionMenu can refresh the badge after a menu change.
        badge.Tag = (Action)Show;
        // Marking press and release handled stops them bubbling to the tile, whose release handler
        // would otherwise close the window.
        badge.PointerPressed += (_, e) => e.Handled = true;
        badge.PointerReleased += (_, e) =>
        {
            e.Handled = true;
            // Toggles between favourite and no opinion; a hidden layout starred here becomes a
            // favourite.
            ApplyOpinion(choice, tile, _opinions[choice.LayoutId] == TemplateOpinion.Liked
                ? TemplateOpinion.None : TemplateOpinion.Liked);
            Show();
            // Kept visible after a toggle off because the pointer is still over it; Show alone
            // would hide it.
            badge.IsVisible = true;
        };
        return badge;
    }

    ContextMenu BuildOpinionMenu(LayoutChoice choice, Border tile, Border star)
    {
        var menu = new ContextMenu();
        var like = new MenuItem();
        var hide = new MenuItem();
        // Headers are recomputed on each opening, so they always match the current opinion.
        menu.Opening += (_, _) =>
        {
            var opinion = _opinions[choice.LayoutId];
            like.Header = opinion == TemplateOpinion.Liked ? Strings.RemoveFromFavourites : Strings.AddToFavourites;
            hide.Header = opinion == TemplateOpinion.Disliked ? Strings.OfferThisLayoutAgain : Strings.HideThisLayout;
        };
        like.Click += (_, _) =>
        {
            ApplyOpinion(choice, tile,
                _opinions[choice.LayoutId] == TemplateOpinion.Liked ? TemplateOpinion.None : TemplateOpinion.Liked);
            (star.Tag as Action)?.Invoke();
        };
        hide.Click += (_, _) =>
        {
            // Only one opinion is held per layout, so hiding a favourite drops the star, and the
            // badge refresh below reflects that.
            ApplyOpinion(choice, tile,
                _opinions[choice.LayoutId] == TemplateOpinion.Disliked ? TemplateOpinion.None : TemplateOpinion.Disliked);
            (star.Tag as Action)?.Invoke();
        };
        menu.Items.Add(like);
        menu.Items.Add(hide);
        // The delete is surfaced in the template's own action menu.
        if (_remove != null && _canRemove(choice.LayoutId))
        {
            // The item appears only when a removal callback exists and the caller's test allows
            // this layout; its wording depends on whether the layout is an art design.
            var remove = new MenuItem { Header = choice.IsArt ? Strings.RemoveThisDesign : Strings.DeleteThisTemplate };
            remove.Click += async (_, _) =>
            {
                // The callback gets this window and reports success; on false nothing changes
                // here.
                if (await _remove(choice.LayoutId, this))
                {
                    // Dropping the tile from _offered keeps later filter passes from showing or
                    // counting it; hidden-row tiles are not in that list, so for them only the
                    // hiding applies.
                    _offered.RemoveAll(o => o.Tile == tile);
                    tile.IsVisible = false;
                }
            };
            menu.Items.Add(new Separator());
            menu.Items.Add(remove);
        }
        return menu;
    }

    void ApplyOpinion(LayoutChoice choice, Border tile, TemplateOpinion opinion)
    {
        // The map is updated first, because the star's Show reads it right after this returns.
        _opinions[choice.LayoutId] = opinion;
        // The tile stays in its row; only its opacity and tooltip change.
        tile.Opacity = opinion == TemplateOpinion.Disliked ? 0.45 : 1;
        ToolTip.SetTip(tile, opinion == TemplateOpinion.Disliked
            ? Strings.HiddenItWillNotBeOfferedUntilYouBringItBack
            : null);
        // The caller is told last, after the window's own state already reflects the change.
        _setOpinion?.Invoke(choice.LayoutId, opinion);
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        // A null result means no layout was chosen.
        Close(null);
    }
}
