/*
 * Builds a modal form that gathers what is needed to publish a design: name, collection,
 * description, a paid flag, an optional slug, one download link per font family, up to six
 * presentation pictures and chosen categories. The constructor fills the form from its arguments.
 * It also creates the font rows and category chips, keeping each in a list paired with its key.
 * PaintShowcase redraws the picture strip from _showcase whenever that list changes. Publish_Click
 * reads the controls back into an ArtPublishForm and closes the window with it, while Cancel_Click
 * closes with null.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services.Art;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Everything that makes a design an ART item in one place: name, collection,
/// description, PAID, categories, presentation pictures and the LINKS, one per
/// font the page uses.
/// </summary>
public partial class ArtPublishDialog : Window
{
    // family -> box
    private readonly List<(string Family, TextBox Box)> _fontBoxes = new();

    // the PRESENTATION PICTURES: starts as the suggested pictures, at most six
    private readonly List<string> _showcase = new();

    // category slug -> chip
    private readonly List<(string Slug, ToggleButton Chip)> _categoryChips = new();

    /// <summary>
    /// Set only when a category list was passed in, even an empty one; Publish_Click uses it to
    /// decide whether to return categories at all.
    /// </summary>
    private bool _categoriesOffered;

    /// <summary>
    /// Loads the markup only; the full constructor chains here so the named controls exist before
    /// it fills them.
    /// </summary>
    public ArtPublishDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// albumCollages is 0 when a single collage is published; when it is more
    /// than that the publish is an album.
    /// </summary>
    public ArtPublishDialog(
        string suggestedName,
        IReadOnlyList<string> knownCollections,
        IReadOnlyList<string> fontFamilies,
        string shapeLabel,
        int frameCount,
        int albumCollages = 0,
        IReadOnlyList<string>? suggestedPictures = null,
        IReadOnlyList<ArtCategoryInfo>? categories = null) : this()
    {
        // Null suggestions count as none, and anything past the sixth is dropped, matching the cap
        // the add button keeps.
        _showcase.AddRange((suggestedPictures ?? System.Array.Empty<string>()).Take(6));
        PaintShowcase();

        // without a category list at all the section stays hidden
        if (categories is not null)
        {
            _categoriesOffered = true;
            CategoriesSection.IsVisible = true;
            // An empty list still shows the section, with a note in place of chips.
            NoCategoriesText.IsVisible = categories.Count == 0;
            foreach (var cat in categories)
            {
                var chip = new ToggleButton();
                chip.Classes.Add("bar");
                chip.Content = cat.Name;
                chip.Height = 28;
                chip.FontSize = 12;
                chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                CategoriesPanel.Children.Add(chip);
                // A checked chip is returned as this slug, not as its shown name.
                _categoryChips.Add((cat.Slug, chip));
            }
        }

        // Any positive count switches the title, heading and summary to album wording; zero or
        // less uses the single-collage summary.
        if (albumCollages > 0)
        {
            Title = HeadingText.Text = Strings.PublishThisAlbumToART;
            SubText.Text = string.Format(
                Strings.PublishAlbumSummary,
                Language.Count(albumCollages, Strings.CollageCountOne, Strings.CollageCountOther),
                Language.Count(frameCount,    Strings.FrameCountOne,   Strings.FrameCountOther),
                shapeLabel);
        }
        else
        {
            SubText.Text = string.Format(
                Strings.PublishCollageSummary,
                Language.Count(frameCount, Strings.FrameCountOne, Strings.FrameCountOther),
                shapeLabel);
        }
        NameBox.Text = suggestedName;

        CollectionBox.ItemsSource = knownCollections;

        // With no fonts the panel is hidden and _fontBoxes stays empty, so the form carries an
        // empty link list.
        FontsPanel.IsVisible = fontFamilies.Count > 0;
        foreach (var family in fontFamilies)
        {
            var row = new DockPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
            var name = new TextBlock { Text = family, Width = 160,
                                       VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
            DockPanel.SetDock(name, Dock.Left);
            var box = new TextBox { PlaceholderText = Strings.HttpsWhereThisFontCanBeDownloaded };
            row.Children.Add(name);
            row.Children.Add(box);
            FontsPanel.Children.Add(row);
            // Pairing each box with its family lets the typed URL be returned under the right
            // name, in the order of fontFamilies.
            _fontBoxes.Add((family, box));
        }

        // Selecting the suggested name once the window opens means typing replaces it.
        Opened += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void Publish_Click(object? sender, RoutedEventArgs e)
    {
        var name = NameBox.Text?.Trim() ?? "";
        // A blank or whitespace name shows the error and leaves the dialog open; no other field is
        // checked.
        if (name.Length == 0) { Fail(Strings.GiveTheDesignAName); return; }

        // A blank slug becomes null; otherwise it is trimmed and lower-cased, so "  My-Art " gives
        // "my-art".
        var slug = string.IsNullOrWhiteSpace(SlugBox.Text)
            ? null : SlugBox.Text.Trim().ToLowerInvariant();

        // Slugs follow the order the categories were passed. Below, the list becomes null when no
        // categories were offered, or when a slug was typed and no chip is checked; offered
        // categories with none checked and no slug give an empty list instead.
        var categorySlugs = _categoryChips
            .Where(c => c.Chip.IsChecked == true)
            .Select(c => c.Slug).ToList();

        // Closing with the form hands it to whoever awaited the dialog. A checked paid box gives
        // 100, otherwise 0; font URLs are trimmed but may be empty; the pictures are copied out of
        // _showcase.
        Close(new ArtPublishForm(
            name,
            (CollectionBox.Text ?? "").Trim(),
            (DescriptionBox.Text ?? "").Trim(),
            PaidBox.IsChecked == true ? 100 : 0,
            slug,
            _fontBoxes.Select(f => new FontLink { Family = f.Family, Url = (f.Box.Text ?? "").Trim() }).ToList(),
            _showcase.ToList(),
            _categoriesOffered && (categorySlugs.Count > 0 || slug == null)
                ? categorySlugs : null));
    }

    private void PaintShowcase()
    {
        // Rebuilding the whole strip lets removals and additions just change _showcase and call
        // this again.
        ShowcasePanel.Children.Clear();
        foreach (var path in _showcase)
        {
            var box = new Grid { Width = 96, Height = 64, Margin = new Avalonia.Thickness(0, 0, 8, 8) };
            // A missing or unreadable file fails here and is logged, and the tile is still added
            // with its remove button.
            try
            {
                using var stream = System.IO.File.OpenRead(path);
                // decoded at thumbnail width rather than the image's own
                box.Children.Add(new Border
                {
                    CornerRadius = new Avalonia.CornerRadius(4),
                    ClipToBounds = true,
                    Child = new Image { Source = Bitmap.DecodeToWidth(stream, 192), Stretch = Stretch.UniformToFill },
                });
            }
            catch (System.Exception ex)
            {
                // not fatal: the box and its remove button still show
                Log.Error($"ART: presentation picture {path}", ex);
            }
            var remove = new Button
            {
                Classes = { "bar" }, Content = "\u2715", Width = 22, Height = 22,
                Padding = new Avalonia.Thickness(0), FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(0, 3, 3, 0),
            };
            ToolTip.SetTip(remove, Strings.LeaveThisPictureOut);
            // The handler captures this tile's path, so it removes that entry and repaints, which
            // brings back the add button once the count drops below six.
            remove.Click += (_, _) => { _showcase.Remove(path); PaintShowcase(); };
            box.Children.Add(remove);
            ToolTip.SetTip(box, System.IO.Path.GetFileName(path));
            ShowcasePanel.Children.Add(box);
        }
        // The add button appears only while there is room for another picture.
        if (_showcase.Count < 6)
        {
            var upload = new Button
            {
                Classes = { "bar" }, Content = Strings.AddPictures,
                Height = 64, Margin = new Avalonia.Thickness(0, 0, 8, 8),
            };
            ToolTip.SetTip(upload, Strings.YourOwnPicturesThePrintedAlbumPhotographedA);
            upload.Click += async (_, _) =>
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Strings.PresentationPictures, AllowMultiple = true,
                    FileTypeFilter = new[] { new FilePickerFileType(Strings.Pictures) { Patterns = new[] { "*.jpg", "*.jpeg", "*.png" } } },
                });
                foreach (var f in files)
                {
                    var local = f.TryGetLocalPath();
                    // Items without a local path, duplicates and anything past six are skipped
                    // silently; picking eight files with four already shown adds two.
                    if (local != null && _showcase.Count < 6 && !_showcase.Contains(local)) _showcase.Add(local);
                }
                // Repainting shows the new tiles and drops the add button once six are reached.
                PaintShowcase();
            };
            ShowcasePanel.Children.Add(upload);
        }
    }

    /// <summary>
    /// A null result tells the caller nothing is to be published.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void Fail(string message)
    {
        // The message stays until the dialog closes, since a successful publish closes the window
        // rather than clearing it.
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
