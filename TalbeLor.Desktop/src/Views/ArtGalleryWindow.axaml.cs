/*
 * Shows the ART designs of one kind, collage pages or whole-album mock-ups, either as a front page
 * of shelf tiles or as one open shelf of design cards. From a card the user can download, update,
 * apply, or cart a paid design. The constructor stores the host's callbacks and state, chooses the
 * starting shelf (front page, a flat all-designs list, or a deep-linked design), sets _ready, and
 * calls Rebuild. Every tab switch, filter, sort, search, cart change or return from payment ends
 * in Rebuild, which clears Cards and redraws them. Card buttons decide their state from MayUse and
 * CanBuy, which read the shared _owned dictionary, the host's _cart set and the host's install
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalbeLor.Core.Services;
using TalbeLor.Services.Art;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalbeLor.Desktop.Views;

/// <summary>The ART shop: design shelves, a cart, and the design a link opened it on.</summary>
public partial class ArtGalleryWindow : Window
{
    /// <summary>
    /// Accent marks hovered tiles, prices of paid designs not yet owned, and the wrong-shape note;
    /// Violet marks anything in the collection.
    /// </summary>
    private static readonly IBrush Accent = new SolidColorBrush(Color.FromRgb(242, 194, 62));
    private static readonly IBrush Violet = new SolidColorBrush(Color.FromRgb(201, 167, 255));

    /// <summary>
    /// These initialisers keep the parameterless constructor usable: _install stays null there, so
    /// Rebuild returns at once.
    /// </summary>
    private readonly IReadOnlyList<ArtDesignInfo> _designs = [];
    private readonly IReadOnlyList<ArtCategoryInfo>? _categories;
    private readonly int _collagePhotos;
    private readonly ArtEventLog? _events;
    /// <summary>
    /// Keyed by slug with case ignored, so catalogue slugs match whatever case the account returns;
    /// a repeated slug replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, ArtOwnedDesign> _owned = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<ArtDesignInfo, Task<bool>> _install;
    private readonly Func<ArtDesignInfo, Window, Task<bool>> _useAlbum;
    private readonly Func<ArtDesignInfo, Window, Task<bool>> _useCollage;
    private readonly string? _albumAction;
    /// <summary>
    /// The host's own set, changed in place here; when null, CanBuy is false for every design and
    /// no cart bar is shown.
    /// </summary>
    private readonly ISet<string>? _cart;
    private readonly Func<IReadOnlyList<string>, Task>? _pay;
    private readonly Func<Task<List<ArtOwnedDesign>>?>? _refreshOwned;
    /// <summary>
    /// Set when a checkout is launched; while true, each activation of the window reloads the
    /// collection.
    /// </summary>
    private bool _paying;
    /// <summary>
    /// Compared with each design's Aspect through PageAspectFit.Suits to split a shelf into fitting
    /// designs and other shapes.
    /// </summary>
    private readonly double _pageAspect = 2.0;
    private readonly Func<string, bool> _isInstalled = _ => false;
    private readonly Func<string, int?> _installedVersion = _ => null;
    /// <summary>
    /// Every preview load is added here and never removed, so PicturesLoaded also waits for loads
    /// started by earlier rebuilds.
    /// </summary>
    private readonly List<Task> _pictures = [];

    /// <summary>
    /// Only loads the XAML; _ready stays false, so handlers raised while the controls initialise do
    /// nothing.
    /// </summary>
    public ArtGalleryWindow() => InitializeComponent();

    /// <summary>'Use' here = add the design to the open collage. <paramref name="albumAction"/> (e.g.
    /// 'Continue with this mock-up') names the Use button when opened from the new-album dialog, where
    /// 'use' means something else.</summary>
    public ArtGalleryWindow(
        IReadOnlyList<ArtDesignInfo> designs, double pageAspect,
        Func<string, bool> isInstalled, Func<ArtDesignInfo, Task<bool>> install,
        Func<ArtDesignInfo, Window, Task<bool>> useAlbum, bool startWithAlbums = false,
        Func<ArtDesignInfo, Window, Task<bool>>? useCollage = null, string? albumAction = null,
        IReadOnlyList<ArtCategoryInfo>? categories = null, IEnumerable<ArtOwnedDesign>? owned = null,
        int collagePhotos = 0, ArtEventLog? events = null, Func<string, int?>? installedVersion = null,
        ISet<string>? cart = null, Func<IReadOnlyList<string>, Task>? pay = null,
        Func<Task<List<ArtOwnedDesign>>?>? refreshOwned = null, string? focus = null) : this()
    {
        _cart = cart;
        _pay = pay;
        _refreshOwned = refreshOwned;
        // Activated fires every time the window regains focus; BackFromPayingAsync returns at once
        // unless a payment was started.
        Activated += async (_, _) => await BackFromPayingAsync();
        _useCollage = useCollage;
        _albumAction = albumAction;
        _designs = designs;
        _pageAspect = pageAspect;
        _isInstalled = isInstalled;
        // A null callback becomes 'no known version', so Outdated can call it without checks and
        // never reports an update.
        _installedVersion = installedVersion ?? (_ => null);
        _install = install;
        _useAlbum = useAlbum;
        _categories = categories;
        _collagePhotos = collagePhotos;
        _events = events;
        // A null list counts as empty; with duplicate slugs the last one wins.
        foreach (var o in owned ?? [])
            _owned[o.Slug] = o;

        // Each tab label shows its count; with zero designs the label without a number is used.
        var pageCount = designs.Count(d => !d.IsAlbum);
        var albumCount = designs.Count(d => d.IsAlbum);
        PagesTab.Content = pageCount > 0 ? string.Format(TalbeLor.Desktop.Texts.Strings.Collages, pageCount) : TalbeLor.Desktop.Texts.Strings.Collages2;
        AlbumsTab.Content = albumCount > 0 ? string.Format(TalbeLor.Desktop.Texts.Strings.WholeAlbums, albumCount) : TalbeLor.Desktop.Texts.Strings.WholeAlbums2;
        SortBox.ItemsSource = new[] { TalbeLor.Desktop.Texts.Strings.SortNewest, TalbeLor.Desktop.Texts.Strings.SortMostPopular };
        SortBox.SelectedIndex = 0;
        // Math.Max keeps the label grammatical when there is no open collage; BuildShelf hides the
        // checkbox in that case anyway.
        PhotosOnly.Content = TalbeLor.Desktop.Texts.Language.Count(Math.Max(1, collagePhotos),
            TalbeLor.Desktop.Texts.Strings.ForPhotoCountOne, TalbeLor.Desktop.Texts.Strings.ForPhotoCountOther);
        SearchBox.TextChanged += (_, _) => Search_Changed();
        // Checking the radio raises Section_Changed, which records _albums but does not rebuild
        // yet because _ready is still false.
        if (startWithAlbums) AlbumsTab.IsChecked = true;
        if (albumAction != null)
        {
            // In the new-album dialog only album mock-ups can be chosen, so the pages tab is
            // hidden.
            PagesTab.IsVisible = false;
            Title = TalbeLor.Desktop.Texts.Strings.ARTChooseTheMockUpForTheNewAlbum;
        }

        // With no store (no ART account, nothing cached) there are no shelves to show - every
        // design of the kind sits on one page, like before shopping existed.
        _shelf = HasStore && albumAction == null ? null : new Shelf(ShelfKind.All);

        // Deep link to one design: open straight onto that design's shelf, on the
        // tab matching its kind, so its download button sits in full view.
        if (designs.FirstOrDefault(d => string.Equals(d.Slug, focus, StringComparison.OrdinalIgnoreCase)) is { } focused)
        {
            // Both radios are set so Section_Changed updates _albums to the linked design's kind
            // before the first Rebuild.
            AlbumsTab.IsChecked = focused.IsAlbum;
            PagesTab.IsChecked = !focused.IsAlbum;
            // A matched link overrides any earlier choice, including the album-action and no-store
            // cases.
            _shelf = new Shelf(ShelfKind.Linked, Design: focused);
        }

        // _ready is set only after every widget is configured, so the window is drawn once here
        // instead of once per property change.
        _ready = true;
        Rebuild();
        // PaintCart also prunes the host's cart of slugs already owned or no longer in the
        // catalogue.
        PaintCart();
    }

    /// <summary>Free designs always; otherwise what is in the account's library (or installed). A
    /// free design never joins the cart - one click gets it.</summary>
    private bool MayUse(ArtDesignInfo design)
        => design.IsFree || _owned.ContainsKey(design.Slug) || _isInstalled(design.Slug);

    /// <summary>Only what can be paid for can be bought; albums stay free samples for now.</summary>
    private bool CanBuy(ArtDesignInfo design)
        => !MayUse(design) && design.ForSale && _cart != null;

    private void PaintCart()
    {
        // Without a cart the cart bar is left as it is.
        if (_cart == null) return;
        // Owned slugs and those the catalogue no longer offers drop out silently.
        foreach (var slug in _cart.Where(slug => _owned.ContainsKey(slug)
                                              || _designs.All(d => !string.Equals(d.Slug, slug, StringComparison.OrdinalIgnoreCase))).ToList())
            _cart.Remove(slug);
        // Example: designs at 499 and 1250 cents give 17.49; the "0.##" format drops trailing
        // zeros, so 1500 cents shows as "15".
        var picked = _designs.Where(d => _cart.Contains(d.Slug)).ToList();
        // The payment page is bought in one hit, so only one currency at a time.
        CartBar.IsVisible = picked.Count > 0;
        if (picked.Count == 0) return;
        var total = picked.Sum(d => d.PriceCents) / 100.0;
        // Only EUR gets a symbol; any other code is shown as given, taken from the first picked
        // design.
        var symbol = string.Equals(picked[0].Currency, "EUR", StringComparison.OrdinalIgnoreCase) ? "€" : picked[0].Currency;
        CartText.Text = string.Format(TalbeLor.Desktop.Texts.Strings.CartSummary, TalbeLor.Desktop.Texts.Language.Count(picked.Count,
            TalbeLor.Desktop.Texts.Strings.DesignCountOne, TalbeLor.Desktop.Texts.Strings.DesignCountOther), $"{total:0.##} {symbol}");
    }

    private async void Pay_Click(object? sender, RoutedEventArgs e)
    {
        // With an empty cart or no pay callback nothing happens and _paying keeps its value.
        if (_cart is not { Count: > 0 } || _pay is not { }) return;
        // _paying is set before the await, so an activation while the browser opens can already
        // trigger a reload.
        _paying = true;
        // The host hands every slug to one checkout in the browser.
        await _pay([.. _cart]);
        FooterText.Text = TalbeLor.Desktop.Texts.Strings.FinishPayingInTheBrowser;
    }

    private void EmptyCart_Click(object? sender, RoutedEventArgs e)
    {
        // The shared set is emptied; Rebuild then turns every in-cart button back into
        // add-to-cart.
        _cart?.Clear();
        PaintCart();
        Rebuild();
    }

    /// <summary>Coming back from the browser after paying: the collection reloads, and the designs in
    /// the cart become designs in the collection - their buttons turn into plain downloads.</summary>
    private async Task BackFromPayingAsync()
    {
        // Returns unless a payment is pending and the host can reload the collection.
        if (!_paying || _refreshOwned is not { } reload) return;
        var owned = await reload();
        // A null result leaves everything as it was and keeps watching, so a later activation
        // tries again.
        if (owned == null) return;
        var before = _owned.Count;
        foreach (var o in owned) _owned[o.Slug] = o;
        // Only slugs not already present raise the count: with 3 owned before and a reload
        // returning those 3 plus 2 more, bought is 2.
        var bought = _owned.Count - before;
        if (bought > 0)
        {
            FooterText.Text = TalbeLor.Desktop.Texts.Language.Count(bought,
                TalbeLor.Desktop.Texts.Strings.BoughtNowInMyCollectionOne, TalbeLor.Desktop.Texts.Strings.BoughtNowInMyCollectionOther);
            // Stop watching once nothing still to be bought is in the cart.
            _paying = _cart is { Count: > 0 } && _cart.Any(slug => !_owned.ContainsKey(slug));
        }
        // PaintCart now drops the newly owned slugs from the cart, and Rebuild repaints their
        // buttons as downloads.
        PaintCart();
        Rebuild();
    }

    /// <summary>Waits until every card's preview has downloaded (for screenshot tooling: the previews
    /// load from the ART site, after the window has already opened).</summary>
    public Task PicturesLoaded => Task.WhenAll([.. _pictures]);

    /// <summary>Which shelf is open: all designs, the collection, the new, popular or free ones, a
    /// category, a search, or the one design a link pointed at.</summary>
    private enum ShelfKind { All, Mine, New, Popular, Free, Category, Search, Linked }
    /// <summary>
    /// Category is set for Category shelves and Design for Linked ones; BuildShelf dereferences
    /// them without checks for those kinds.
    /// </summary>
    private sealed record Shelf(ShelfKind Kind, ArtCategoryInfo? Category = null, ArtDesignInfo? Design = null);

    /// <summary>
    /// A category list means a store exists; without one there is no front page and every path
    /// opens the All shelf instead.
    /// </summary>
    private bool HasStore => _categories != null;
    private Shelf? _shelf;
    /// <summary>
    /// The shelf to return to when the search box is cleared.
    /// </summary>
    private Shelf? _beforeSearch;
    /// <summary>
    /// Raised on each search keystroke; a delayed note logs only if no later keystroke has raised
    /// it again.
    /// </summary>
    private int _searchGeneration;
    /// <summary>
    /// The count from the latest BuildShelf, read by the delayed search note after its pause.
    /// </summary>
    private int _lastResults;
    private bool _ready;

    /// <summary>Albums or pages - the radio's state, so handlers can ask before those widgets exist.</summary>
    private bool _albums;
    private bool Albums => _albums;

    private void Section_Changed(object? sender, RoutedEventArgs e)
    {
        // The radio group raises this event for the button being unchecked too; only the checked
        // one sets the tab.
        if (sender is RadioButton { IsChecked: true }) _albums = sender == AlbumsTab;
        if (!_ready || sender is not RadioButton { IsChecked: true }) return;
        // A category that does not exist on the new tab falls back to the front page.
        if (_shelf?.Kind == ShelfKind.Category && _shelf.Category?.In(Albums) != true) _shelf = null;
        // A linked design of the other kind is dropped: to the front page with a store, otherwise
        // to all designs.
        if (_shelf?.Kind == ShelfKind.Linked && _shelf.Design is { } d && d.IsAlbum != Albums)
            _shelf = HasStore ? null : new Shelf(ShelfKind.All);
        Rebuild();
    }

    /// <summary>
    /// Free-only, photos-only, other-shapes and sort changes all just redraw the open shelf.
    /// </summary>
    private void Option_Event(object? sender, RoutedEventArgs e) => Rebuild();
    private void Option_Changed(object? sender, SelectionChangedEventArgs e) => Rebuild();
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>ART (the header's home label) returns to the welcome sections - or to all designs
    /// when there are no sections, which is the no-store fallback.</summary>
    private void Home_Click(object? sender, RoutedEventArgs e)
    {
        // Cleared first, because emptying the box raises Search_Changed, which would otherwise
        // restore the shelf from before the search; Open then sets the shelf itself.
        _beforeSearch = null;
        SearchBox.Text = "";
        Open(HasStore ? null : new Shelf(ShelfKind.All));
    }

    private void Open(Shelf? shelf)
    {
        _shelf = shelf;
        if (shelf?.Kind == ShelfKind.Category && shelf.Category is { } category)
            _events?.Add(new ArtEventItem("view_category", Category: category.Slug));
        // Scrolls back to the top so a new shelf does not open midway down.
        CardsScroll.Offset = default;
        Rebuild();
    }

    /// <summary>Typing searches everything, whatever shelf was open; clearing the box puts it back.</summary>
    private void Search_Changed()
    {
        if (!_ready) return;
        // Surrounding spaces are trimmed, so a box holding only spaces counts as empty.
        var query = SearchBox.Text?.Trim() ?? "";
        if (query.Length == 0) { _shelf = _beforeSearch; _beforeSearch = null; Rebuild(); return; }
        // The previous shelf is remembered only on the first keystroke of a search, so later
        // keystrokes do not overwrite it with the search shelf.
        if (_shelf?.Kind != ShelfKind.Search) _beforeSearch = _shelf;
        _shelf = new Shelf(ShelfKind.Search);
        Rebuild();
        // Search queries go to the analytics only once typing pauses, and only the latest one.
        _ = NoteSearchAsync(++_searchGeneration, query);
    }

    private async Task NoteSearchAsync(int generation, string query)
    {
        // Example: typing "wed" and then "wedding" within 1.2 seconds starts two notes; the first
        // finds a newer generation and logs nothing.
        await Task.Delay(1200);
        // Queries shorter than two characters are not logged; Results is whatever the latest
        // rebuild counted.
        if (generation == _searchGeneration && query.Length >= 2)
            _events?.Add(new ArtEventItem("search", Query: query, Results: _lastResults));
    }

    private void Rebuild()
    {
        // Handlers can run while the XAML is still loading, when these controls are not yet
        // assigned, so every null case returns.
        if (!_ready || Cards == null! || FooterText == null! || _install == null) return;
        Cards.Children.Clear();
        var albums = Albums;
        // The footer explains what the main button does on this tab and in this mode.
        FooterText.Text = albums && _albumAction != null ? TalbeLor.Desktop.Texts.Strings.TheNewAlbumGetsTheMockUpSCollagesBackgrounds
            : albums ? TalbeLor.Desktop.Texts.Strings.AMockUpLaysOutEveryCollageOfTheOpenAlbum
            : TalbeLor.Desktop.Texts.Strings.UseOnThisCollagePutsADesignOnTheOpenCollage;

        // The breadcrumb appears when there is a front page to go back to, or when a link opened a
        // single design.
        var onHome = HasStore || _shelf?.Kind == ShelfKind.Linked;
        HomeCrumb.IsVisible = onHome;
        CrumbSeparator.IsVisible = onHome && _shelf != null;
        ShelfTitle.IsVisible = onHome && _shelf != null;
        // The on-shelf options stay out on the front page, where there is nothing to refine.
        ShelfOptions.IsVisible = _shelf != null;

        // A null shelf means the front page of tiles.
        if (_shelf == null) { BuildShelves(albums); return; }
        BuildShelf(albums, _shelf);
    }

    /// <summary>The front page: same-looking tiles, one per shelf, with a quantity.</summary>
    private void BuildShelves(bool albums)
    {
        // Only designs of the open tab's kind take part.
        var pool = _designs.Where(d => d.IsAlbum == albums).ToList();
        SubText.Text = TalbeLor.Desktop.Texts.Strings.PickAShelfOrSearchEveryDesign;
        EmptyText.IsVisible = pool.Count == 0;
        EmptyText.Text = string.Format(TalbeLor.Desktop.Texts.Strings.NothingHereYetNewAppear, albums ? TalbeLor.Desktop.Texts.Strings.AlbumMockUpsNoun : TalbeLor.Desktop.Texts.Strings.DesignsNoun);
        // With nothing of this kind, only the empty message is shown.
        if (pool.Count == 0) return;
        // Add skips shelves with no designs; the All and My Collection tiles above are always
        // shown, even when empty.
        void Add(string name, IEnumerable<ArtDesignInfo> designs, Shelf shelf, string? cover = null)
        {
            var set = designs.ToList();
            if (set.Count > 0) Cards.Children.Add(BuildTile(name, set, shelf, cover));
        }

        Cards.Children.Add(BuildTile(TalbeLor.Desktop.Texts.Strings.AllDesigns, pool, new Shelf(ShelfKind.All)));
        Cards.Children.Add(BuildTile(TalbeLor.Desktop.Texts.Strings.MyCollection, Mine(pool).ToList(), new Shelf(ShelfKind.Mine), mine: true));
        Add(TalbeLor.Desktop.Texts.Strings.NewShelf, pool.Where(d => d.IsNew), new Shelf(ShelfKind.New));
        Add(TalbeLor.Desktop.Texts.Strings.PopularShelf, pool.Where(d => d.Popularity > 0).OrderByDescending(d => d.Popularity), new Shelf(ShelfKind.Popular));
        Add(TalbeLor.Desktop.Texts.Strings.FreeShelf, pool.Where(d => d.IsFree), new Shelf(ShelfKind.Free));
        // Only categories that apply to this tab get a tile, and a design belongs to one by slug,
        // ignoring case.
        foreach (var category in _categories!.Where(c => c.In(albums)))
            Add(category.Name, pool.Where(d => d.Categories.Contains(category.Slug, StringComparer.OrdinalIgnoreCase)),
                new Shelf(ShelfKind.Category, category), category.CoverUrl);
    }

    /// <summary>
    /// The collection covers designs owned by the account and designs installed locally.
    /// </summary>
    private IEnumerable<ArtDesignInfo> Mine(IEnumerable<ArtDesignInfo> designs)
        => designs.Where(d => _owned.ContainsKey(d.Slug) || _isInstalled(d.Slug));

    private Border BuildTile(string name, IReadOnlyList<ArtDesignInfo> designs, Shelf shelf,
        string? cover = null, bool mine = false)
    {
        // The cover photo when the shelf's editors gave it one, else the newest design's preview.
        var picture = new Image { Stretch = Stretch.UniformToFill };
        // The editors' cover is used when set, else the preview of the newest design; a URL that
        // is not absolute leaves the grey placeholder.
        if (Uri.TryCreate(string.IsNullOrWhiteSpace(cover)
            ? designs.OrderByDescending(d => d.PublishedAt).FirstOrDefault()?.PreviewUrl
            : cover, UriKind.Absolute, out var coverUri))
            _pictures.Add(ArtImages.LoadInto(picture, coverUri, width: 440));
        var panel = new StackPanel();
        panel.Children.Add(new Border
        {
            Height = 128, Background = new SolidColorBrush(Color.FromRgb(42, 48, 58)),
            CornerRadius = new CornerRadius(5), ClipToBounds = true, Child = picture,
        });
        panel.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 9, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        // With zero designs the tile says 'nothing yet'; otherwise it shows a count in the noun
        // for the current tab.
        panel.Children.Add(new TextBlock
        {
            Text = designs.Count == 0 ? TalbeLor.Desktop.Texts.Strings.NothingYet : TalbeLor.Desktop.Texts.Language.Count(designs.Count,
                Albums ? TalbeLor.Desktop.Texts.Strings.AlbumMockUpCountOne : TalbeLor.Desktop.Texts.Strings.DesignCountOne, Albums ? TalbeLor.Desktop.Texts.Strings.AlbumMockUpCountOther : TalbeLor.Desktop.Texts.Strings.DesignCountOther),
            Foreground = mine ? Violet : new SolidColorBrush(Color.FromRgb(156, 168, 182)),
            FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0),
        });
        // The resting edge is kept so PointerExited can restore it after the Accent hover.
        var edge = mine ? Violet : new SolidColorBrush(Color.FromRgb(58, 67, 82));
        var tile = new Border
        {
            Width = 238, Padding = new Thickness(12), Margin = new Thickness(8),
            Background = new SolidColorBrush(Color.FromRgb(23, 27, 34)), BorderBrush = edge,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand), Child = panel, Tag = shelf,
        };
        if (mine) ToolTip.SetTip(tile, TalbeLor.Desktop.Texts.Strings.MyCollectionTip);
        tile.PointerEntered += (_, _) => tile.BorderBrush = Accent;
        tile.PointerExited += (_, _) => tile.BorderBrush = edge;
        // Tapping a tile opens its shelf through Open, which logs category views and scrolls to
        // the top.
        tile.Tapped += (_, _) => Open(shelf);
        return tile;
    }

    private void BuildShelf(bool albums, Shelf shelf)
    {
        var pool = _designs.Where(d => d.IsAlbum == albums).ToList();
        var query = SearchBox.Text?.Trim() ?? "";
        // Popular shelves fall through to the whole pool; their ordering comes from the popular
        // flag below.
        var designs = shelf.Kind switch
        {
            ShelfKind.Mine => Mine(pool),
            ShelfKind.New => pool.Where(d => d.IsNew),
            ShelfKind.Free => pool.Where(d => d.IsFree),
            ShelfKind.Category => pool.Where(d => d.Categories.Contains(shelf.Category!.Slug, StringComparer.OrdinalIgnoreCase)),
            ShelfKind.Search => pool.Where(d => Matches(d, query)),
            ShelfKind.Linked => pool.Where(d => d.Slug == shelf.Design!.Slug),
            _ => (IEnumerable<ArtDesignInfo>)pool,
        };
        // A deep link is the one design the Share link pointed at, whatever its shape.
        var linked = shelf.Kind == ShelfKind.Linked;
        // Photo filter counts only on a page-picking dialog (collage) - where the open collage's
        // count pins the match; albums have no photos, so there is no count to filter by.
        var forPhotos = !albums && _collagePhotos > 0;
        PhotosOnly.IsVisible = forPhotos;
        // Filters skip a linked shelf so the design the link points at always stays visible.
        if (FreeOnly.IsChecked == true && !linked) designs = designs.Where(d => d.IsFree);
        // The photos filter keeps only designs whose frame count equals the open collage's photo
        // count.
        if (forPhotos && PhotosOnly.IsChecked == true && !linked) designs = designs.Where(d => d.PhotoFrames == _collagePhotos);
        var popular = SortBox.SelectedIndex == 1 || shelf.Kind == ShelfKind.Popular;
        // Order: exact photo-count matches first (only on a collage), then popularity when sorting
        // by it or on the Popular shelf, then newest. With 3 photos on the collage, a new 3-frame
        // design comes before a more popular 4-frame one.
        var ranked = designs.OrderBy(d => forPhotos && d.PhotoFrames == _collagePhotos ? 0 : 1)
                            .ThenByDescending(d => popular ? d.Popularity : 0)
                            .ThenByDescending(d => d.PublishedAt).ToList();
        // Both lists keep the ranking order.
        var fitting = ranked.Where(d => PageAspectFit.Suits(d.Aspect, _pageAspect)).ToList();
        var others = ranked.Where(d => !PageAspectFit.Suits(d.Aspect, _pageAspect)).ToList();
        // The count includes other shapes even when they are hidden.
        _lastResults = ranked.Count;

        ShelfTitle.Text = shelf.Kind switch
        {
            ShelfKind.Mine => TalbeLor.Desktop.Texts.Strings.MyCollection,
            ShelfKind.New => TalbeLor.Desktop.Texts.Strings.NewShelf,
            ShelfKind.Popular => TalbeLor.Desktop.Texts.Strings.PopularShelf,
            ShelfKind.Free => TalbeLor.Desktop.Texts.Strings.FreeShelf,
            ShelfKind.Category => shelf.Category!.Name,
            ShelfKind.Search => string.Format(TalbeLor.Desktop.Texts.Strings.SearchFor, query),
            ShelfKind.Linked => shelf.Design!.Name,
            _ => TalbeLor.Desktop.Texts.Strings.AllDesigns,
        };
        var noun = albums ? TalbeLor.Desktop.Texts.Strings.AlbumMockUp : TalbeLor.Desktop.Texts.Strings.DesignNoun;
        SubText.Text = ranked.Count == 0 ? ""
            : string.Format(TalbeLor.Desktop.Texts.Strings.ForThisAlbumSPageShape, TalbeLor.Desktop.Texts.Language.Count(fitting.Count,
                  albums ? TalbeLor.Desktop.Texts.Strings.AlbumMockUpCountOne : TalbeLor.Desktop.Texts.Strings.DesignCountOne, albums ? TalbeLor.Desktop.Texts.Strings.AlbumMockUpCountOther : TalbeLor.Desktop.Texts.Strings.DesignCountOther))
              + (others.Count > 0 ? string.Format(TalbeLor.Desktop.Texts.Strings.ForOtherShapes, others.Count) : "");
        // With no store and nothing of this kind published, a plain 'none yet' message replaces
        // the counts.
        if (!HasStore && pool.Count == 0)
            SubText.Text = albums ? TalbeLor.Desktop.Texts.Strings.NoWholeAlbumMockUpsHaveBeenPublishedYet
                                  : TalbeLor.Desktop.Texts.Strings.NoDesignsHaveBeenPublishedYet;

        foreach (var design in fitting) Cards.Children.Add(BuildCard(design, fits: true));
        // Designs of other shapes appear only when asked for, or for a deep link.
        if (ShowOtherShapes.IsChecked == true || linked)
            foreach (var design in others) Cards.Children.Add(BuildCard(design, fits: false));

        // The empty message shows either when nothing matched or when every match is another
        // shape; the second case names how many other shapes exist.
        EmptyText.IsVisible = Cards.Children.Count == 0;
        EmptyText.Text = ranked.Count > 0 ? string.Format(TalbeLor.Desktop.Texts.Strings.NoIsMadeForThisAlbumSPageShapeYetExistFor, noun, others.Count)
            : shelf.Kind == ShelfKind.Mine ? TalbeLor.Desktop.Texts.Strings.MyCollectionIsEmpty
            : shelf.Kind == ShelfKind.Search ? string.Format(TalbeLor.Desktop.Texts.Strings.NothingFoundFor, query)
            : string.Format(TalbeLor.Desktop.Texts.Strings.NothingHereYetNewAppear, albums ? TalbeLor.Desktop.Texts.Strings.AlbumMockUpsNoun : TalbeLor.Desktop.Texts.Strings.DesignsNoun);
        // The other-shapes toggle appears only when there is something to toggle and the shelf is
        // not a link.
        ShowOtherShapes.IsVisible = others.Count > 0 && !linked;
        // A linked shelf replaces the counts with a note on where it was opened from.
        if (linked) SubText.Text = TalbeLor.Desktop.Texts.Strings.OpenedFromGetlayonComART;
    }

    /// <summary>A few plain words, accent- and word-order-insensitive.</summary>
    private bool Matches(ArtDesignInfo design, string query)
    {
        // Search spans design text and the category names - the shelf list's own vocabulary.
        var haystack = Fold(string.Join(' ', new[] { design.Name, design.Description, design.Collection }
            .Concat(_categories?.Where(c => design.Categories.Contains(c.Slug, StringComparer.OrdinalIgnoreCase))
                .Select(c => c.Name) ?? [])));
        // Every word of the query must appear somewhere in the folded text, in any order: "mariage
        // ete" matches "Été" and "mariage" anywhere.
        return Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries).All(haystack.Contains);
    }

    private static string Fold(string text)
    {
        var folded = new StringBuilder(text.Length);
        // FormD splits an accented letter into its base letter and a combining mark; dropping the
        // marks and lowering the case turns "Café" into "cafe".
        foreach (var c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                folded.Append(char.ToLowerInvariant(c));
        return folded.ToString();
    }

    private bool Outdated(ArtDesignInfo design)
        => !design.IsAlbum&& _installedVersion(design.Slug) is { } have&& design.Version > have;

    /// <summary>A free design joins the collection as soon as it is used.</summary>
    private void Got(ArtDesignInfo design)
    {
        // Only free designs are added here; paid ones enter _owned when the collection is reloaded
        // after payment.
        if (design.IsFree && !_owned.ContainsKey(design.Slug))
            _owned[design.Slug] = new ArtOwnedDesign { Slug = design.Slug, Kind = design.Kind,
                Version = design.Version, Source = "free", AcquiredAt = DateTimeOffset.Now };
    }

    private Border BuildCard(ArtDesignInfo design, bool fits)
    {
        // Albums are landscape spreads: give them a landscape block, too -
        // squeezing a wide two-page mock-up into a square preview crops it unreadably.
        double blockHeight = design.IsAlbum ? 210 : Math.Clamp(280 / Math.Max(0.3, design.Aspect), 90, 280);
        var picture = new Image { Stretch = Stretch.UniformToFill };
        if (Uri.TryCreate(design.PreviewUrl, UriKind.Absolute, out var uri))
            _pictures.Add(ArtImages.LoadInto(picture, uri, width: 560));
        var panel = new StackPanel();
        var imageGrid = new Grid();
        imageGrid.Children.Add(picture);
        // The badge sits in the same Grid cell as the picture, drawn on top at the top-left.
        if (design.IsNew)
        {
            imageGrid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2), Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.FromRgb(124, 58, 237), 0), new GradientStop(Color.FromRgb(219, 39, 119), 1) },
                },
                Child = new TextBlock { Text = TalbeLor.Desktop.Texts.Strings.NewBadge, Foreground = Brushes.White, FontSize = 10.5, FontWeight = FontWeight.SemiBold },
            });
        }
        var frame = new Border
        {
            Width = 280, Height = blockHeight,
            Background = new SolidColorBrush(Color.FromRgb(42, 48, 58)),
            CornerRadius = new CornerRadius(5), ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand), Child = imageGrid,
        };
        ToolTip.SetTip(frame, TalbeLor.Desktop.Texts.Strings.ClickToSeeThePresentation);
        panel.Children.Add(frame);
        panel.Children.Add(new TextBlock { Text = design.Name, FontSize = 13.5, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 280 });
        // Blank parts are dropped before joining, so no stray separators appear.
        panel.Children.Add(new TextBlock
        {
            Text = string.Join("  ·  ", new[] { design.Collection,
                design.IsAlbum ? string.Format(TalbeLor.Desktop.Texts.Strings.Collages3, design.SpreadCount) : "",
                design.PhotoFrames > 0 ? TalbeLor.Desktop.Texts.Language.Count(design.PhotoFrames, TalbeLor.Desktop.Texts.Strings.PhotoCountOne, TalbeLor.Desktop.Texts.Strings.PhotoCountOther) : "", design.ShapeLabel }
                .Where(s => !string.IsNullOrWhiteSpace(s))),
            Foreground = new SolidColorBrush(Color.FromRgb(119, 131, 147)), FontSize = 11, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 280,
        });
        // Its visibility is set by Refresh, so it shows as soon as the design is owned or
        // installed.
        var inCollection = new TextBlock
        {
            Text = TalbeLor.Desktop.Texts.Strings.InMyCollection, Foreground = Violet,
            FontSize = 11, Margin = new Thickness(0, 4, 0, 0),
        };
        panel.Children.Add(inCollection);
        if (!string.IsNullOrWhiteSpace(design.Description))
            panel.Children.Add(new TextBlock { Text = design.Description, Foreground = new SolidColorBrush(Color.FromRgb(156, 168, 182)), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 280, Margin = new Thickness(0, 6, 0, 0) });
        // A design made for another page shape gets a note saying so.
        if (!fits)
            panel.Children.Add(new TextBlock { Text = string.Format(TalbeLor.Desktop.Texts.Strings.MadeForOpenAnAlbumWithThatPageShapeToUseIt, design.ShapeLabel), Foreground = Accent, FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 280, Margin = new Thickness(0, 6, 0, 0) });

        // Primary: use this design. For a collage/background it is 'Use on this collage' - the main
        // (accent) button. Without a page action (albums, or no open collage) the action button is
        // the primary. The other one sits smaller beneath, for when both exist.
        var hasPageUse = !design.IsAlbum && _useCollage != null;
        // The price-row button; Paint sets its label, enabled state and tip.
        var button = new Button { Classes = { "bar" }, MinWidth = 110, Height = 30 };
        // The price-row button is the accent one only when there is no use-on-collage button and
        // the design can be had at all.
        if (design.IsFree || design.ForSale) if (!hasPageUse) button.Classes.Add("accent");
        // Stays null unless a page design can be put on an open collage.
        Button? use = null;

        // Repaints the collection label and both buttons from the current _owned, _cart and
        // install state; called after every action on this card.
        void Refresh()
        {
            inCollection.IsVisible = _owned.ContainsKey(design.Slug) || _isInstalled(design.Slug);
            if (use != null)
            {
                // Tip priority: wrong shape, then buyable, then not available, then the normal
                // hint.
                use.IsEnabled = fits && MayUse(design);
                ToolTip.SetTip(use, !fits ? TalbeLor.Desktop.Texts.Strings.ThisDesignIsMadeForAnotherPageShape
                    : CanBuy(design) ? TalbeLor.Desktop.Texts.Strings.BuyItFirstAddItToTheCart
                    : !MayUse(design) ? TalbeLor.Desktop.Texts.Strings.PaidDesignsCanBeBoughtHereSoon
                    : TalbeLor.Desktop.Texts.Strings.PutItOnTheOpenCollageYouChooseWhetherThe);
            }
            Paint(design, button, fits);
        }
        async Task UseOnCollage()
        {
            // Checked again because the presentation window can call this directly.
            if (use == null || !fits || !MayUse(design)) return;
            use.IsEnabled = false;
            use.Content = _isInstalled(design.Slug) ? TalbeLor.Desktop.Texts.Strings.Placing : TalbeLor.Desktop.Texts.Strings.Downloading;
            // On success the free design joins the collection, an apply event is logged and the
            // window closes; on failure the button is reset.
            if (await _useCollage(design, this)) { Got(design); _events?.Add(new ArtEventItem("apply", design.Slug)); Close(); return; }
            use.IsEnabled = true;
            use.Content = TalbeLor.Desktop.Texts.Strings.UseOnThisCollage;
            Refresh();
        }
        if (hasPageUse)
        {
            use = new Button { Classes = { "bar" }, Height = 32, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0), Content = TalbeLor.Desktop.Texts.Strings.UseOnThisCollage };
            if (design.IsFree || design.ForSale) use.Classes.Add("accent");
            use.Click += async (_, _) => await UseOnCollage();
        }
        Refresh();
        async Task BuyOrDownload()
        {
            // A wrong-shape design does nothing here.
            if (!fits) return;
            if (CanBuy(design))
            {
                // Paid designs wait for payment: the button toggles the cart, and the checkout
                // (Buy everything) sells the lot in one hit.
                if (!_cart!.Remove(design.Slug)) _cart.Add(design.Slug);
                // Only the cart bar and this card are repainted; the other cards are left as they
                // are.
                PaintCart();
                Refresh();
                return;
            }
            if (!MayUse(design)) return;
            // Album mock-ups are applied by the host rather than installed; on failure Refresh
            // restores the button through Paint.
            if (design.IsAlbum)
            {
                button.IsEnabled = false;
                button.Content = TalbeLor.Desktop.Texts.Strings.Downloading;
                if (await _useAlbum(design, this)) { Got(design); _events?.Add(new ArtEventItem("apply", design.Slug)); Close(); return; }
                Refresh();
                return;
            }
            // An installed, current page needs nothing; Paint already shows it as installed and
            // disabled.
            if (_isInstalled(design.Slug) && !Outdated(design)) return;
            button.IsEnabled = false;
            button.Content = TalbeLor.Desktop.Texts.Strings.Downloading;
            // Refresh afterwards turns the button into Installed when the install succeeded, or
            // back to Download or Update when it failed.
            if (await _install(design)) Got(design);
            Refresh();
        }
        async Task Presentation()
        {
            _events?.Add(new ArtEventItem("open_presentation", design.Slug));
            // The presentation mirrors the card's main button: its label, enabled state and tip. A
            // true result runs that same action.
            var main = use ?? button;
            var screen = new ArtPresentationWindow(design,
                main.Content as string ?? TalbeLor.Desktop.Texts.Strings.Download, main.IsEnabled, ToolTip.GetTip(main) as string);
            if (await screen.ShowDialog<bool>(this)) await (use != null ? UseOnCollage() : BuyOrDownload());
        }
        // The presentation button says how many pictures it holds.
        var pictureCount = design.Pictures.Count();
        var details = new Button { Classes = { "bar" }, Height = 26, FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0),
            Content = pictureCount > 1 ? string.Format(TalbeLor.Desktop.Texts.Strings.SeeThePresentationPictures, pictureCount) : TalbeLor.Desktop.Texts.Strings.SeeItLarge };
        details.Click += async (_, _) => await Presentation();
        panel.Children.Add(details);
        if (use != null) panel.Children.Add(use);
        var actionRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        DockPanel.SetDock(button, Dock.Right);
        actionRow.Children.Add(button);
        // Computed once at build: a paid design the user may use shows 'bought', and an unowned
        // paid one shows its price in Accent.
        actionRow.Children.Add(new TextBlock { Text = !design.IsFree && MayUse(design) ? TalbeLor.Desktop.Texts.Strings.Bought : design.PriceLabel, Foreground = !design.IsFree && !MayUse(design) ? Accent : new SolidColorBrush(Color.FromRgb(156, 168, 182)), FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(actionRow);

        var box = new Border
        {
            Width = 304, Background = new SolidColorBrush(Color.FromRgb(23, 27, 34)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 67, 82)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(8),
            Opacity = fits ? 1 : 0.6, Child = panel,
        };
        // Pressing the preview also opens the presentation.
        frame.PointerPressed += async (_, _) => await Presentation();
        button.Click += async (_, _) => await BuyOrDownload();
        return box;
    }

    /// <summary>The action button's label, state and tip: cart, not for sale yet, use the album,
    /// update, installed, or download.</summary>
    private void Paint(ArtDesignInfo design, Button button, bool fits)
    {
        // The first matching state wins: cart, unavailable, album, update, installed, then
        // download.
        if (CanBuy(design))
        {
            // The label shows whether the slug is in the cart; clicking toggles it in
            // BuyOrDownload.
            button.Content = _cart!.Contains(design.Slug) ? TalbeLor.Desktop.Texts.Strings.InCart : TalbeLor.Desktop.Texts.Strings.AddToCart;
            button.IsEnabled = fits;
            ToolTip.SetTip(button, !fits ? TalbeLor.Desktop.Texts.Strings.ThisDesignIsMadeForAnotherPageShape : TalbeLor.Desktop.Texts.Strings.NoRefundsOnceDownloadedTip);
            return;
        }
        if (!MayUse(design))
        {
            // Not usable and not buyable, for example with no cart or not for sale, leaves a
            // disabled label.
            button.Content = design.ForSale ? TalbeLor.Desktop.Texts.Strings.BuyInART : TalbeLor.Desktop.Texts.Strings.ComingSoon;
            button.IsEnabled = false;
            ToolTip.SetTip(button, design.IsAlbum ? TalbeLor.Desktop.Texts.Strings.PaidMockUpsCanBeBoughtHereSoon : TalbeLor.Desktop.Texts.Strings.PaidDesignsCanBeBoughtHereSoon);
            return;
        }
        if (design.IsAlbum)
        {
            // From the new-album dialog the button carries the dialog's own action text.
            button.Content = _albumAction ?? TalbeLor.Desktop.Texts.Strings.UseForThisAlbum;
            button.IsEnabled = fits;
            ToolTip.SetTip(button, !fits ? TalbeLor.Desktop.Texts.Strings.ThisMockUpIsMadeForAnotherPageShape
                : _albumAction != null ? string.Format(TalbeLor.Desktop.Texts.Strings.BuildTheNewAlbumOnItsCollagesFilledWithYour, design.SpreadCount)
                : string.Format(TalbeLor.Desktop.Texts.Strings.LayOutThisAlbumWithItsCollagesYouDropThe, design.SpreadCount));
            return;
        }
        // An outdated installed page offers an update, which BuyOrDownload reinstalls because
        // Outdated lets it past the installed check.
        if (_isInstalled(design.Slug) && Outdated(design))
        {
            button.Content = TalbeLor.Desktop.Texts.Strings.UpdateDesign;
            button.IsEnabled = fits;
            ToolTip.SetTip(button, string.Format(TalbeLor.Desktop.Texts.Strings.ANewerVersionOfThisDesignIsOut, design.Version));
            return;
        }
        if (_isInstalled(design.Slug))
        {
            button.Content = TalbeLor.Desktop.Texts.Strings.Installed;
            button.IsEnabled = false;
            ToolTip.SetTip(button, TalbeLor.Desktop.Texts.Strings.AlreadyAmongYourTemplatesFindItUnderARTIn);
            return;
        }
        // Remaining case: usable but not installed, enabled only when the shape fits.
        button.Content = TalbeLor.Desktop.Texts.Strings.Download;
        button.IsEnabled = fits;
        ToolTip.SetTip(button, !fits ? TalbeLor.Desktop.Texts.Strings.ThisDesignIsMadeForAnotherPageShape : TalbeLor.Desktop.Texts.Strings.AddThisDesignToYourTemplates);
    }
}
