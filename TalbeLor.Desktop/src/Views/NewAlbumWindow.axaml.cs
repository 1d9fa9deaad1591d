/*
 * Collects a page size, bleed, safe margin, DPI, album name and folder, and closes with a NewAlbum
 * result, or null on cancel. Size cards come from built-in, user-saved and further preset lists.
 * Clicking a card fills the text boxes through Choose. Any edit to those boxes runs Redraw, which
 * highlights matching cards and draws a scaled two-page diagram. Custom sizes go through
 * CustomSizeWindow, from the "+" card or a dropped PSD; named results are saved and the cards
 * rebuilt. Create_Click validates the input, creates the folder, builds an AlbumProject and picks
 * an unused .acalbum path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using System.Globalization;

namespace TalbeLor.Desktop.Views;

/// <summary>"New album" dialog: pick a page size from cards, or define a custom one. A user's own size can be ✕-removed.</summary>
public partial class NewAlbumWindow : Window
{
    /// <summary>The six built-in sizes. Removing one isn't offered; a user's own size is.</summary>
    private static readonly SizePreset[] BuiltIns =
    [
        new("12 × 12 cm", 120, 120), new("20 × 20 cm", 200, 200), new("25 × 25 cm", 250, 250),
        new("30 × 30 cm", 300, 300), new("20 × 30 cm", 200, 300), new("25 × 35 cm", 250, 350),
    ];
    /// <summary>
    /// Pairs each size card with its preset so Redraw can recolour borders. The "+" card is never
    /// added here, so it never shows as selected.
    /// </summary>
    private readonly List<(Border Card, SizePreset Preset)> _cards = [];

    public NewAlbumWindow()
    {
        // Must run first: every named control used below comes from the markup it loads.
        InitializeComponent();
        // The last folder if it still exists, else Documents\GALREVIK Albums — never the bare Documents root.
        FolderBox.Text = SettingsStore.Current.LastFolder is { } remembered && Directory.Exists(remembered)
            ? remembered : System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GALREVIK Albums");
        BuildCards();
        foreach (var box in new[] { WidthBox, HeightBox, BleedBox, SafeBox, DpiBox })
        {
            // Each edit in any of these five boxes redraws the highlight and diagram, so the
            // preview follows typing.
            box.TextChanged += (_, _) => Redraw();
        }
        // A PSD dropped onto the dialog opens the custom size dialog with that file as its template.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only a drag carrying a .psd shows a copy cursor; anything else is refused.
            e.DragEffects = DroppedPsd(e) is not null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Drops without a PSD are left unhandled and do nothing here.
            if (DroppedPsd(e) is { } path) { e.Handled = true; await CustomAsync(path); }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        // Selecting the name on open lets typing replace a suggested name at once.
        Opened += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
        Redraw();
    }

    /// <summary>
    /// The subtitle gets the photo-count phrase and the last folder name. Trimming the trailing
    /// separator first makes a path ending in a separator yield its folder name instead of an empty
    /// string. The tooltip keeps the full path.
    /// </summary>
    public NewAlbumWindow(string suggestedName, int photoCount, string photoFolder) : this()
    {
        Title = HeadingText.Text = Strings.AutomaticAlbum;
        SubText.Text = string.Format(Strings.AutomaticAlbumSubtitle, Language.Count(photoCount, Strings.PhotoCountOne, Strings.PhotoCountOther),
            System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(photoFolder)));
        CreateButton.Content = Strings.Next;
        ToolTip.SetTip(SubText, photoFolder);
        NameBox.Text = suggestedName;
    }

    /// <summary>The same dialog with its own heading, subtitle and create label.</summary>
    public NewAlbumWindow(string suggestedName, string heading, string subtitle, string createLabel) : this()
    {
        Title = HeadingText.Text = heading;
        SubText.Text = subtitle;
        NameBox.Text = suggestedName;
        CreateButton.Content = createLabel;
    }

    private void BuildCards()
    {
        // The list and the panel are cleared together, so _cards always matches the cards on
        // screen after a rebuild.
        _cards.Clear();
        PresetPanel.Children.Clear();
        // Read once and used both for the removable cards and for filtering duplicates below.
        var own = SizePresets.Own();
        // Card order is built-ins, the user's own, the remaining preset list, then the "+" card
        // last.
        foreach (var preset in BuiltIns)
        {
            AddCard(preset);
        }

        foreach (var preset in own)
        {
            AddCard(preset, removable: true);
        }

        // The older LAYON's sizes: a size already among the user's own isn't shown twice.
        foreach (var preset in SizePresets.Layon1().Where(p => own.All(o => !string.Equals(o.Name, p.Name, StringComparison.OrdinalIgnoreCase))))
        {
            AddCard(preset);
        }

        // A size that isn't here opens the custom size dialog.
        AddCustomCard();
        // Rebuilt cards start uncoloured, so Redraw reapplies the highlight for the current width
        // and height.
        Redraw();
    }

    private void AddCustomCard()
    {
        var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6 };
        face.Children.Add(new Border
        {
            Height = 40, Child = new TextBlock
            {
                Text = "+", FontSize = 26, Foreground = new SolidColorBrush(Color.FromRgb(242, 194, 62)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        });
        face.Children.Add(new TextBlock { Text = Strings.CustomCard, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center });
        var card = new Border
        {
            Width = 104, Padding = new Thickness(6, 8), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5), BorderBrush = new SolidColorBrush(Color.FromRgb(90, 75, 38)),
            Background = new SolidColorBrush(Color.FromRgb(29, 33, 41)), Cursor = new Cursor(StandardCursorType.Hand),
            Child = face, Name = "CustomCard",
        };
        ToolTip.SetTip(card, Strings.CustomCardTip);
        // Clicking the card opens the custom dialog with no template.
        card.PointerPressed += async (_, _) => await CustomAsync();
        PresetPanel.Children.Add(card);
    }

    /// <summary>Custom size: the shared dialog, carrying in what's already typed and, with a dropped PSD, that file.
    /// A result with a name is saved among the user's own sizes.</summary>
    private async Task CustomAsync(string? template = null)
    {
        // An empty or unreadable DPI reads as 0, and the dialog then starts at 300.
        var dpi = (int)Read(DpiBox.Text);
        var dialog = new CustomSizeWindow(Read(WidthBox.Text), Read(HeightBox.Text), dpi > 0 ? dpi : 300, Read(BleedBox.Text), Read(SafeBox.Text), template);
        // A cancelled dialog returns null and leaves every box unchanged.
        if (await dialog.ShowDialog<CustomSize>(this) is not { } size)
        {
            return;
        }

        // Values are rounded to two decimals, e.g. 210.004 mm becomes 210. Without a name the
        // preset gets an empty name and is only applied, not saved.
        var preset = new SizePreset(size.PresetName ?? "", Math.Round(size.WidthMm, 2), Math.Round(size.HeightMm, 2), Math.Round(size.BleedMm, 2), Math.Round(size.SafeMm, 2), size.Dpi);
        if (size.PresetName is not null)
        {
            SizePresets.Add(preset);
            // The rebuild comes before Choose, so the new card exists when Redraw looks for a
            // match to highlight.
            BuildCards();
        }
        Choose(preset);
    }

    /// <summary>The first dropped file with a .psd extension.</summary>
    private static string? DroppedPsd(DragEventArgs e)
    {
        try
        {
            // A null file list counts as empty, and any exception while reading the drop yields
            // null, so drag-over shows no effect.
            foreach (var file in e.DataTransfer.TryGetFiles() ?? [])
                if (file.TryGetLocalPath() is { } path
                    && string.Equals(System.IO.Path.GetExtension(path), ".psd", StringComparison.OrdinalIgnoreCase))
                    return path;
            return null;
        }
        catch { return null; }
    }

    private void AddCard(SizePreset preset, bool removable = false)
    {
        // Scales the longer side to 38 px and doubles the width to show two facing pages. For 200
        // × 300 the scale is 38/300 ≈ 0.127, giving a 50.7 × 38 thumbnail. The widest possible
        // thumbnail is 76 px.
        var scale = 38 / Math.Max(preset.W, preset.H);
        var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6 };
        face.Children.Add(new Border
        {
            Height = 40, Child = new Border
            {
                Width = preset.W * scale * 2, Height = preset.H * scale, Background = new SolidColorBrush(Color.FromRgb(242, 240, 235)), CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            },
        });
        // A long name is trimmed with an ellipsis to fit the card.
        face.Children.Add(new TextBlock
        {
            Text = preset.Name, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 96, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var card = new Border
        {
            Width = 104, Padding = new Thickness(6, 8), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5),
            Background = new SolidColorBrush(Color.FromRgb(29, 33, 41)), Cursor = new Cursor(StandardCursorType.Hand), Child = face,
        };
        // With a known bleed the tip shows the full spec and any DPI; otherwise just the page size.
        ToolTip.SetTip(card, preset.BleedMm is { } bleed
            ? string.Format(Strings.PresetSpec, preset.W, preset.H, bleed, preset.SafeMm) + (preset.Dpi is { } dpi ? string.Format(Strings.DpiSuffix, dpi) : "")
            : string.Format(Strings.MmPage, preset.W, preset.H));
        // Clicking anywhere on the card applies its size.
        card.PointerPressed += (_, _) => Choose(preset);
        _cards.Add((card, preset));
        // A removable size shares one panel slot with its ✕, so the two wrap together.
        if (removable)
        {
            var remove = new Button
            {
                Classes = { "bar" }, Content = "✕", Width = 20, Height = 20, Padding = new Thickness(0), FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 11, 0),
            };
            ToolTip.SetTip(remove, Strings.RemoveThisSize);
            // Deletes the size from the saved list, then rebuilds, which drops this card and its
            // button.
            remove.Click += (_, e) => { e.Handled = true; SizePresets.Remove(preset); BuildCards(); };
            // Inside a Panel the button overlays the card's top-right corner.
            PresetPanel.Children.Add(new Panel { Children = { card, remove } });
            return;
        }

        PresetPanel.Children.Add(card);
    }

    private void Choose(SizePreset preset)
    {
        // Each assignment fires TextChanged and so Redraw. The final Redraw covers the case where
        // no text actually changed.
        WidthBox.Text = Mm(preset.W);
        HeightBox.Text = Mm(preset.H);
        // A card without bleed, safe margin or DPI leaves the current values as they are.
        if (preset.BleedMm is { } bleed) BleedBox.Text = Mm(bleed);
        if (preset.SafeMm is { } safe) SafeBox.Text = Mm(safe);
        if (preset.Dpi is { } dpi) DpiBox.Text = dpi.ToString(CultureInfo.InvariantCulture);
        Redraw();
    }

    /// <summary>
    /// Writes at most two decimals with a dot, e.g. 250 becomes "250" and 12.5 becomes "12.5".
    /// </summary>
    private static string Mm(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A comma counts as a decimal point, so "12,5" reads 12.5. Empty, unparsable or negative input
    /// reads as 0.
    /// </summary>
    private static double Read(string? text) =>
        double.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : 0;

    private void Redraw()
    {
        // Returns early if the diagram controls are not available yet.
        if (SpecDiagram is null || SpecText is null)
        {
            return;
        }

        var width = Read(WidthBox.Text);
        var height = Read(HeightBox.Text);
        foreach (var (card, preset) in _cards)
        {
            // A card is selected when both sides match within 0.01 mm. Several cards with the same
            // size can all be highlighted.
            var selected = Math.Abs(preset.W - width) < 0.01 && Math.Abs(preset.H - height) < 0.01;
            card.BorderBrush = selected
                ? new SolidColorBrush(Color.FromRgb(217, 184, 108))
                : new SolidColorBrush(Color.FromRgb(58, 67, 82));
        }

        // A missing size draws as 300 × 300 so the diagram is never empty.
        var pw = width > 0 ? width : 300;
        var ph = height > 0 ? height : 300;
        var bleed = Read(BleedBox.Text);
        var safe = Read(SafeBox.Text);
        // Fits the two-page spread into 140 × 96 px. For 300 × 300: min(140/600, 96/300) = 0.233,
        // so the spread is 140 × 70 px.
        var scale = Math.Min(140 / Math.Max(1, pw * 2), 96 / Math.Max(1, ph));
        // Any non-zero bleed is drawn at least 5 px wide to stay visible. For example, 3 mm at
        // 0.233 would be 0.7 px and is drawn as 5.
        var bleedOnScreen = bleed <= 0 ? 0 : Math.Max(5, bleed * scale);
        var pageWidth = pw * 2 * scale;
        var pageHeight = ph * scale;
        var totalWidth = pageWidth + bleedOnScreen * 2;
        var totalHeight = pageHeight + bleedOnScreen * 2;
        // Centres the drawing in a 168 × 126 area. With a 150 × 80 total the origin is (9, 23).
        var originX = (168 - totalWidth) / 2;
        var originY = (126 - totalHeight) / 2;

        SpecDiagram.Children.Clear();
        // Drawn in order: bleed area, the page with its outline, then a 1 px line splitting the
        // two pages.
        SpecDiagram.Children.Add(Box(originX, originY, totalWidth, totalHeight, Color.FromRgb(74, 62, 46), null, false));
        SpecDiagram.Children.Add(Box(originX + bleedOnScreen, originY + bleedOnScreen, pageWidth, pageHeight, Color.FromRgb(242, 240, 235), Color.FromRgb(229, 83, 75), false));
        SpecDiagram.Children.Add(Box(originX + bleedOnScreen + pageWidth / 2 - 0.5, originY + bleedOnScreen, 1, pageHeight, Color.FromRgb(201, 196, 186), null, false));

        // The inset is capped at half the smaller page side minus 3 px, so the dashed safe frame
        // keeps at least 6 px. A zero safe margin draws no frame.
        var safeInset = Math.Min(safe * scale, Math.Min(pageWidth, pageHeight) / 2 - 3);
        if (safeInset > 0)
        {
            SpecDiagram.Children.Add(Box(originX + bleedOnScreen + safeInset, originY + bleedOnScreen + safeInset, pageWidth - safeInset * 2, pageHeight - safeInset * 2, null, Color.FromRgb(91, 200, 140), true));
        }

        SpecText.Text = string.Format(Strings.BleedSafeExplained, bleed, safe);
    }

    private static Rectangle Box(double x, double y, double w, double h, Color? fill, Color? stroke, bool dashed)
    {
        // Sides of at least 1 px keep thin shapes visible. Without a stroke colour the thickness
        // is 0, and dashing is 3 on, 2 off.
        var box = new Rectangle
        {
            Width = Math.Max(1, w), Height = Math.Max(1, h), Fill = fill is { } f ? new SolidColorBrush(f) : null,
            Stroke = stroke is { } s ? new SolidColorBrush(s) : null, StrokeThickness = stroke is null ? 0 : 1,
            StrokeDashArray = dashed ? [3, 2] : null,
        };
        Canvas.SetLeft(box, x);
        Canvas.SetTop(box, y);
        return box;
    }

    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        // A cancelled picker returns an empty list. A folder without a local path is ignored.
        var files = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Strings.ChooseAFolderForThisAlbum });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            FolderBox.Text = path;
        }
    }

    /// <summary>
    /// A null result tells the ShowDialog caller that nothing was created.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void Create_Click(object? sender, RoutedEventArgs e)
    {
        var width = Read(WidthBox.Text);
        var height = Read(HeightBox.Text);
        // The cast truncates, so 300.7 becomes 300.
        var dpi = (int)Read(DpiBox.Text);
        var folder = FolderBox.Text?.Trim() ?? "";
        // Limits are inclusive, so 50, 1000, 72 and 1200 pass. An unreadable box reads as 0 and
        // fails here.
        if (width < 50 || height < 50 || width > 1000 || height > 1000 || dpi < 72 || dpi > 1200)
        {
            Fail(Strings.CheckThePageSize501000MmAndDPI721200);
            return;
        }

        // A whitespace-only folder has been trimmed to empty and is rejected.
        if (folder.Length == 0)
        {
            Fail(Strings.ChooseAFolderForTheAlbum);
            return;
        }

        var name = string.IsNullOrWhiteSpace(NameBox.Text) ? Strings.UntitledAlbum : NameBox.Text.Trim();
        TalbeLor.Core.Models.AlbumProject project;
        try
        {
            // An existing folder is accepted. On failure the message is shown and the dialog stays
            // open.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            Fail(string.Format(Strings.ThatFolderCannotBeUsed, ex.Message));
            return;
        }

        // The project starts with one freeform spread, id "spread_001" at index 1.
        project = new() { ProjectName = name, Album = TalbeLor.Core.Models.AlbumSettings.CreateForPageSize(width, height, dpi), Spreads = [new() { Id = "spread_001", Index = 1, IsFreeform = true }] };
        // Bleed and safe margin are not range-checked; unreadable values become 0.
        project.Album.BleedMm = Read(BleedBox.Text);
        project.Album.SafeMarginMm = Read(SafeBox.Text);
        // Only the path is chosen here; no file is written.
        Close(new NewAlbum(UniquePath(folder, name), project));
    }

    private static string UniquePath(string folder, string name)
    {
        // Characters invalid in file names become underscores, e.g. "A/B" becomes "A_B". The trim
        // drops leading and trailing spaces.
        var safe = string.Concat(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        if (safe.Length == 0)
        {
            safe = Strings.UntitledAlbum;
        }

        var path = System.IO.Path.Combine(folder, safe + ".acalbum");
        // Numbering starts at 2: if "Trip.acalbum" exists, "Trip (2).acalbum" is tried, then
        // "(3)". Only files present at this moment are checked.
        for (var n = 2; File.Exists(path); n++)
        {
            path = System.IO.Path.Combine(folder, $"{safe} ({n}).acalbum");
        }

        return path;
    }

    private void Fail(string message)
    {
        // The message stays visible; nothing in this class hides it again.
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
