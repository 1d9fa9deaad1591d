/*
 * Edits an album cover as a working draft that is copied from the project's cover, or started from
 * the first template, and is written back only through Result on save. The size, DPI, guides and
 * safe frame come from a template: a stored one, one imported from a PSD, or one built from
 * millimetres typed by the user. The first item in the draft is always treated as the main photo
 * box, and its bounds follow the photo zone. Later items are image overlays, and texts are a
 * separate list. After every change the form fields are refilled and the canvas is redrawn from
 * the draft.
 */
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Editor.Geometry;
using TalbeLor.Storage;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Globalization;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The cover editor. A cover is usually delivered as one wide PSD: the back, spine and front are laid
/// out with guides. The template strip holds the ready sizes; anything else can be typed as width and
/// height in millimetres. Whatever the size, the cover keeps one photo box and free texts.
/// </summary>
public sealed class CoverEditorWindow : Window
{
    /// <summary>
    /// Replaced by the caller's project in the full constructor; the designer constructor keeps
    /// this empty project.
    /// </summary>
    private readonly AlbumProject _project = new();
    /// <summary>
    /// Both stores stay null under the designer constructor, and PSD import returns early when _own
    /// is null.
    /// </summary>
    private readonly CoverTemplateStore? _own;   // new templates
    private readonly CoverTemplateStore? _legacy; // templates kept from the old product (Windows only)
    /// <summary>
    /// Takes a file path and returns the new photo's id, or null when the image could not be read.
    /// </summary>
    private readonly Func<string, Task<string?>>? _importPhoto;
    /// <summary>
    /// Returns the chosen photo either as an existing PhotoId or as a PhotoPath that still has to
    /// be imported; null means cancelled.
    /// </summary>
    private readonly Func<Task<BackgroundPhoto?>>? _choosePhoto;

    /// <summary>
    /// Indexes here match the combo box's item indexes, so the box's SelectedIndex can be used
    /// directly to look up a template.
    /// </summary>
    private readonly List<CoverTemplate> _templates = new();
    private readonly ComboBox _templateBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _spec = Ui.Muted("");
    private readonly TextBox _widthBox = Small(), _heightBox = Small(), _dpiBox = Small();
    private readonly TextBox _zoneX = Small(), _zoneY = Small(), _zoneW = Small(), _zoneH = Small();
    private readonly CheckBox _guides = new() { Content = Texts.Strings.ShowTheFrameAndGuides, IsChecked = true };
    private readonly TextBlock _error = Ui.Error();
    private readonly CoverCanvas _canvas = new();

    /// <summary>
    /// The working copy that every edit goes to. The project's own cover is never touched here.
    /// </summary>
    private Cover _draft = new();
    /// <summary>
    /// While true, the selection handler ignores changes, so that setting SelectedIndex in code
    /// does not apply a template a second time.
    /// </summary>
    private bool _loading;

    /// <summary>Designer entry: a starter draft. Real callers use the project constructor.</summary>
    public CoverEditorWindow() => Ui.Dress(this, Texts.Strings.AlbumCover, 1160, 760);

    /// <summary>
    /// Chains to the parameterless constructor first, so the window title and size are set before
    /// the content is built.
    /// </summary>
    public CoverEditorWindow(AlbumProject project, string ownTemplateFolder,
        Func<string, Task<string?>> importPhoto,
        Func<Task<BackgroundPhoto?>> choosePhoto)
        : this()
    {
        _project = project;
        _own = new CoverTemplateStore(ownTemplateFolder);
        // Templates already made in the old product live in the Windows data folder.
        _legacy = OperatingSystem.IsWindows() ? new CoverTemplateStore() : null;
        _importPhoto = importPhoto;
        _choosePhoto = choosePhoto;
        // Templates must be loaded before the combo box items are built and before the fallback
        // draft reads _templates[0].
        LoadTemplates();
        _templateBox.ItemsSource = _templates.Select(t => t.Name).ToList();
        _templateBox.SelectionChanged += (_, _) =>
        {
            if (!_loading && _templateBox.SelectedIndex >= 0 && _templateBox.SelectedIndex < _templates.Count)
                ApplyTemplate(_templates[_templateBox.SelectedIndex]);
        };
        _guides.IsCheckedChanged += (_, _) => { _canvas.ShowGuides = _guides.IsChecked == true; _canvas.InvalidateVisual(); };
        _canvas.TextEditRequested += async text => await EditTextAsync(text);
        // An existing cover is cloned so that cancelling leaves the project's cover exactly as it
        // was.
        if (project.Cover is { } existing) _draft = Clone(existing);
        else if (_templates.Count > 0) _draft = Cover.FromTemplate(_templates[0]);
        Content = Layout();
        _loading = true;
        // Matches the draft's template by Id; when nothing matches, FindIndex gives -1, which
        // leaves the box with no selection.
        _templateBox.SelectedIndex = _templates.FindIndex(t => t.Id == _draft.TemplateId);
        _loading = false;
        // Fields and canvas are filled last, once the draft is final.
        FillFields();
        _canvas.Show(project, _draft);
    }

    /// <summary>The chosen cover, null if closed without choosing.</summary>
    public Cover? Result { get; private set; }

    /// <summary>
    /// Compact boxes so that three or four fit on one row of the 330-wide side panel.
    /// </summary>
    private static TextBox Small() => new() { Width = 70, Height = 28, MinHeight = 28, Padding = new Avalonia.Thickness(6, 3), FontSize = 12 };

    private void LoadTemplates()
    {
        // Own templates come before legacy ones, and the first template with a given Id wins, so
        // an own template hides a legacy one with the same Id.
        foreach (var template in (_own?.LoadAll() ?? Array.Empty<CoverTemplate>())
                                 .Concat(_legacy?.LoadAll() ?? Array.Empty<CoverTemplate>()))
            if (_templates.All(t => t.Id != template.Id)) _templates.Add(template);
    }

    private Avalonia.Controls.Control Layout()
    {
        var import = Ui.Button(Texts.Strings.ImportPSD, false, 32);
        ToolTip.SetTip(import, Texts.Strings.TheLabSCoverTemplateItsSizeDPIAndGuidesCome);
        import.Click += async (_, _) => await ImportPsdAsync();
        var apply = Ui.Button(Texts.Strings.Apply, false, 28); apply.Click += (_, _) => ApplyManual();
        var full = Ui.Button(Texts.Strings.Full, false, 28);
        ToolTip.SetTip(full, Texts.Strings.ThePhotoCoversTheWholeCover);
        // Full sets the zone to the whole cover, starting at the origin.
        full.Click += (_, _) => SetZone(new CoverRect { XMm = 0, YMm = 0, WidthMm = _draft.WidthMm, HeightMm = _draft.HeightMm });
        var guide = Ui.Button(Texts.Strings.Guide, false, 28);
        ToolTip.SetTip(guide, Texts.Strings.ThePhotoFillsTheTemplateSSafeFrame);
        // Guide does nothing when the template has no safe frame.
        guide.Click += (_, _) => { if (_draft.SafeRectMm is { } s) SetZone(new CoverRect { XMm = s.XMm, YMm = s.YMm, WidthMm = s.WidthMm, HeightMm = s.HeightMm }); };
        var applyZone = Ui.Button(Texts.Strings.Apply, false, 28); applyZone.Click += (_, _) => ApplyZoneFields();
        var choose = Ui.Button(Texts.Strings.ChoosePhoto, false, 32); choose.Click += async (_, _) => await ChoosePhotoAsync();
        var text = Ui.Button(Texts.Strings.Text2, false, 32);
        text.Click += async (_, _) => await AddTextAsync();
        var image = Ui.Button(Texts.Strings.ImagePNG, false, 32);
        image.Click += async (_, _) => await AddImageAsync();
        var save = Ui.Button(Texts.Strings.SaveCover, true, 34); save.Click += (_, _) => Save();
        var cancel = Ui.Button(Texts.Strings.Cancel, false, 34); cancel.Click += (_, _) => Close(null);

        // Puts a small muted caption above an input box.
        Control Labelled(string label, TextBox box)
        {
            var caption = new TextBlock { Text = label, FontSize = 11 };
            caption.Classes.Add("muted");
            return new StackPanel
            {
                Spacing = 2,
                Children = { caption, box },
            };
        }

        var panel = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                Ui.Heading(Texts.Strings.AlbumCover),
                Ui.Caption(Texts.Strings.COVERTEMPLATEFROMPSD),
                _templateBox,
                Wrap(import),
                Ui.Caption(Texts.Strings.DIMENSIONS),
                _spec,
                Wrap(Labelled(Texts.Strings.WMm, _widthBox), Labelled(Texts.Strings.HMm, _heightBox), Labelled("DPI", _dpiBox)),
                Wrap(apply),
                Ui.Caption(Texts.Strings.PHOTOZONEMM),
                Wrap(Labelled(Texts.Strings.X, _zoneX), Labelled(Texts.Strings.Y, _zoneY), Labelled(Texts.Strings.W, _zoneW), Labelled(Texts.Strings.H, _zoneH)),
                Wrap(applyZone, full, guide),
                Ui.Caption(Texts.Strings.PhotoCaption),
                Wrap(choose),
                Ui.Muted(Texts.Strings.DragThePhotoToMoveItScrollToZoomDoubleClick),
                Ui.Caption(Texts.Strings.ELEMENTSONTOP),
                Wrap(text, image),
                Ui.Muted(Texts.Strings.ClickOneToSelectItDragToMoveAnImageResizesBy),
                _guides,
                _error,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 14, 0, 0), Children = { cancel, save } },
            },
        };

        var side = new Border
        {
            Width = 330, Padding = new Avalonia.Thickness(18, 14),
            Child = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        };
        // Bound to a resource rather than set once, so the panel background follows a change of
        // theme.
        side.Bind(Border.BackgroundProperty, side.GetResourceObservable("PanelBrush"));
        DockPanel.SetDock(side, Dock.Left);
        var shell = new DockPanel();
        shell.Children.Add(side);
        // The canvas is added last, so the DockPanel gives it all the space left beside the docked
        // side panel.
        shell.Children.Add(_canvas);
        return shell;
    }

    /// <summary>
    /// Overwrites each item's Margin so buttons and fields are spaced evenly.
    /// </summary>
    private static Control Wrap(params Control[] items)
    {
        var wrap = new WrapPanel { Margin = new Avalonia.Thickness(0, 2, 0, 2) };
        foreach (var item in items)
        {
            item.Margin = new Avalonia.Thickness(0, 0, 6, 4);
            wrap.Children.Add(item);
        }
        return wrap;
    }

    private void FillFields()
    {
        _widthBox.Text = Mm(_draft.WidthMm);
        _heightBox.Text = Mm(_draft.HeightMm);
        _dpiBox.Text = _draft.Dpi.ToString("0", CultureInfo.InvariantCulture);
        // With no photo zone, the fields show the whole cover as the zone.
        var zone = _draft.PhotoRectMm ?? new CoverRect { WidthMm = _draft.WidthMm, HeightMm = _draft.HeightMm };
        _zoneX.Text = Mm(zone.XMm); _zoneY.Text = Mm(zone.YMm);
        _zoneW.Text = Mm(zone.WidthMm); _zoneH.Text = Mm(zone.HeightMm);
        // A width of zero or less in pixels means no template has been applied yet, so a prompt is
        // shown instead of the specification line.
        _spec.Text = _draft.WidthPx <= 0
            ? Texts.Strings.ImportTheLabSPSDOrTypeTheCoverSSizeAndPress
            : string.Format(Texts.Strings.CoverSpec, _draft.WidthPx, _draft.HeightPx, _draft.WidthMm, _draft.HeightMm, _draft.Dpi)
              + (_draft.SafeRectMm is { } safe ? string.Format(Texts.Strings.CoverSafeFrame, safe.WidthMm, safe.HeightMm) : "");
    }

    private static string Mm(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A comma is turned into a dot before parsing with the invariant culture, so "12,5" reads as
    /// 12.5 whatever the system locale is.
    /// </summary>
    private static bool Read(TextBox box, out double value) =>
        double.TryParse(box.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void ApplyTemplate(CoverTemplate template)
    {
        _draft.TemplateId = template.Id;
        _draft.TemplateName = template.Name;
        _draft.WidthPx = template.WidthPx;
        _draft.HeightPx = template.HeightPx;
        _draft.Dpi = template.Dpi;
        // Guides and rectangles are copied, so the draft never shares objects with a template that
        // may be applied again.
        _draft.Guides = template.Guides.Select(g => new CoverGuide { Vertical = g.Vertical, PositionMm = g.PositionMm }).ToList();
        _draft.SafeRectMm = Copy(template.SafeRectMm);
        _draft.PhotoRectMm = Copy(template.PhotoRectMm);
        // Makes sure the main photo box exists at index 0 before any overlays are added. Existing
        // items are kept.
        if (_draft.Items.Count == 0) _draft.Items.Add(new PhotoBox { Id = "cover_photo" });
        // Falls back to the whole cover when the template has no photo zone.
        SetZone(_draft.PhotoRectMm ?? new CoverRect { WidthMm = _draft.WidthMm, HeightMm = _draft.HeightMm });
    }

    private static CoverRect? Copy(CoverRect? r) => r == null ? null : new CoverRect { XMm = r.XMm, YMm = r.YMm, WidthMm = r.WidthMm, HeightMm = r.HeightMm };

    /// <summary>
    /// Sets the photo zone and moves the main photo box at Items[0] onto it. Overlays at higher
    /// indexes are not touched.
    /// </summary>
    private void SetZone(CoverRect zone)
    {
        _draft.PhotoRectMm = zone;
        if (_draft.Items.Count == 0) _draft.Items.Add(new PhotoBox { Id = "cover_photo" });
        var item = _draft.Items[0];
        item.XMm = zone.XMm; item.YMm = zone.YMm; item.WidthMm = zone.WidthMm; item.HeightMm = zone.HeightMm;
        FillFields();
        _canvas.Show(_project, _draft);
    }

    private void ApplyManual()
    {
        // Requires positive sizes and at least 72 DPI; anything unparsable shows the size error.
        if (!Read(_widthBox, out var width) || !Read(_heightBox, out var height) || !Read(_dpiBox, out var dpi)
            || width <= 0 || height <= 0 || dpi < 72) { ShowError(Texts.Strings.CheckTheCoverSizeMmAndDPI); return; }
        _error.IsVisible = false;
        // Builds a throwaway template from the typed values. It is not added to the list or to the
        // combo box.
        var template = new CoverTemplate
        {
            Id = _draft.TemplateId?.StartsWith("manual", StringComparison.Ordinal) == true ? _draft.TemplateId : "manual_cover",
            Name = $"Custom {width:0.#} × {height:0.#} mm",
            WidthPx = Math.Max(1, (int)Math.Round(width / 25.4 * dpi)),
            HeightPx = Math.Max(1, (int)Math.Round(height / 25.4 * dpi)),
            Dpi = dpi,
            Guides = _draft.Guides,
            SafeRectMm = _draft.SafeRectMm,
            PhotoRectMm = new CoverRect { XMm = 0, YMm = 0, WidthMm = width, HeightMm = height },
        };
        ApplyTemplate(template);
    }

    private void ApplyZoneFields()
    {
        if (!Read(_zoneX, out var x) || !Read(_zoneY, out var y) || !Read(_zoneW, out var w) || !Read(_zoneH, out var h)
            || w <= 0 || h <= 0 || x < 0 || y < 0) { ShowError(Texts.Strings.CheckThePhotoZone); return; }
        // Allows 0.01 mm of slack for rounding in the typed values: on a 300 mm cover, x 100 with
        // w 200.005 still passes.
        if (x + w > _draft.WidthMm + 0.01 || y + h > _draft.HeightMm + 0.01)
        { ShowError(Texts.Strings.ThePhotoZoneMustStayInsideTheCover); return; }
        _error.IsVisible = false;
        SetZone(new CoverRect { XMm = x, YMm = y, WidthMm = w, HeightMm = h });
    }

    private async Task ImportPsdAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Texts.Strings.TheLabSCoverTemplatePSD,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Texts.Strings.PhotoshopTemplate) { Patterns = ["*.psd", "*.psb"] }],
        });
        // Returns quietly when the picker is cancelled, when the file has no local path, or when
        // there is no own store to import into.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path || _own == null) return;
        try
        {
            var template = _own.ImportFromPsd(path);
            // A re-imported template replaces its older entry and moves to the top of the list.
            _templates.RemoveAll(t => t.Id == template.Id);
            _templates.Insert(0, template);
            // Selection is set with the handler muted, and ApplyTemplate is called once,
            // explicitly, just after.
            _loading = true;
            _templateBox.ItemsSource = _templates.Select(t => t.Name).ToList();
            _templateBox.SelectedIndex = 0;
            _loading = false;
            ApplyTemplate(template);
        }
        catch (Exception ex) { Log.Error("cover PSD import failed", ex); ShowError(string.Format(Texts.Strings.ThatPSDCouldNotBeRead, ex.Message)); }
    }

    private async Task ChoosePhotoAsync()
    {
        BackgroundPhoto? chosen = _choosePhoto == null ? null : await _choosePhoto();
        if (chosen == null) return;
        // An existing PhotoId is used as it is. Otherwise the path is imported, and a missing path
        // or importer gives null.
        var photoId = chosen.PhotoId
            ?? (chosen.PhotoPath is { } path && _importPhoto != null ? await _importPhoto(path) : null);
        if (photoId == null) { ShowError(Texts.Strings.ThatImageCouldNotBeRead); return; }
        // Creates the main photo box on the current zone, or on the whole cover, when the draft
        // has no items yet.
        if (_draft.Items.Count == 0) SetZone(_draft.PhotoRectMm ?? new CoverRect { WidthMm = _draft.WidthMm, HeightMm = _draft.HeightMm });
        _draft.Items[0].PhotoId = photoId;
        // A fresh crop, so the new photo does not inherit the pan and zoom of the photo it
        // replaces.
        _draft.Items[0].Crop = new CropSettings();
        _canvas.Show(_project, _draft);
    }

    /// <summary>A text added by the user: its own font, size and colour, drawn over the cover.</summary>
    private async Task AddTextAsync()
    {
        // A text needs a cover size to be placed against.
        if (_draft.WidthPx <= 0) { ShowError(Texts.Strings.SetTheCoverSizeFirst); return; }
        var text = new TextItem
        {
            Id = $"cover_text_{Guid.NewGuid():N}",
            Text = Texts.Strings.YourText,
            FontSizePt = 36,
            ColorHex = "#FFFFFF",
        };
        TalbeLor.Desktop.Services.FontDefaults.Apply(text);
        // Placed 6 mm inside the safe frame's left edge and 40% of the way down it; with no frame,
        // at 10% of the width and 42% of the height.
        if (_draft.SafeRectMm is { } safe)
        { text.XMm = safe.XMm + 6; text.YMm = safe.YMm + safe.HeightMm * 0.4; }
        else { text.XMm = _draft.WidthMm * 0.1; text.YMm = _draft.HeightMm * 0.42; }
        // The text is added only when the dialog returns true; a cancelled dialog discards it.
        if (await new CoverTextWindow(text, () => Array.Empty<string>()).ShowDialog<bool>(this))
        {
            _draft.Texts.Add(text);
            _canvas.Show(_project, _draft);
            _canvas.Select(text);
        }
    }

    private async Task EditTextAsync(TextItem text)
    {
        // The dialog edits a clone, so cancelling leaves the shown text untouched.
        var copy = text.Clone();
        if (await new CoverTextWindow(copy, () => Array.Empty<string>()).ShowDialog<bool>(this))
        {
            // The copy replaces the original at the original's position, found by reference; if
            // the original is no longer in the list, the edit is dropped.
            var index = _draft.Texts.IndexOf(text);
            if (index >= 0)
            {
                _draft.Texts[index] = copy;
                _canvas.Show(_project, _draft);
                _canvas.Select(copy);
            }
        }
    }

    /// <summary>An image laid on top of the cover: a logo, an ISBN block, a second picture.</summary>
    private async Task AddImageAsync()
    {
        if (_draft.WidthPx <= 0) { ShowError(Texts.Strings.SetTheCoverSizeFirst); return; }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Texts.Strings.AddAnImageOnTopOfTheCover,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Texts.Strings.Images) { Patterns = ["*.png", "*.jpg", "*.jpeg"] }],
        });
        // Returns quietly when the picker is cancelled, when the file has no local path, or when
        // there is no importer.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path || _importPhoto == null) return;
        var photoId = await _importPhoto(path);
        if (photoId == null) return;
        // The asset is looked up in the project to read its pixel size; the importer is expected
        // to have added it there.
        var asset = _project.Photos.FirstOrDefault(p => p.Id == photoId);
        // Keep the image's own proportions, roughly a quarter of the cover wide.
        var width = _draft.WidthMm * 0.25;
        // When the asset or its size is missing, the overlay falls back to a square.
        var height = asset != null && asset.WidthPx > 0 && asset.HeightPx > 0
            ? width * asset.HeightPx / asset.WidthPx : width;
        var box = new PhotoBox
        {
            Id = $"cover_overlay_{Guid.NewGuid():N}",
            PhotoId = photoId,
            XMm = (_draft.WidthMm - width) / 2,
            YMm = (_draft.HeightMm - height) / 2,
            WidthMm = width,
            HeightMm = height,
        };
        // Appended after the main photo box, so Items[0] stays the photo.
        _draft.Items.Add(box);
        _canvas.Show(_project, _draft);
        _canvas.Select(box);
    }

    private void Save()
    {
        // A draft with no pixel size has no template behind it, so it cannot be saved.
        if (_draft.WidthPx <= 0 || _draft.HeightPx <= 0) { ShowError(Texts.Strings.ImportOrChooseACoverTemplateFirst); return; }
        Result = _draft;
        // Result is set before closing, and the draft is also passed as the dialog's return value.
        Close(_draft);
    }

    private void ShowError(string message) { _error.Text = message; _error.IsVisible = true; }

    /// <summary>
    /// Copies every value, and copies each nested list element, so the draft and the project's
    /// cover never share guides, rectangles, items or texts.
    /// </summary>
    private static Cover Clone(Cover cover) => new()
    {
        TemplateId = cover.TemplateId,
        TemplateName = cover.TemplateName,
        WidthPx = cover.WidthPx,
        HeightPx = cover.HeightPx,
        Dpi = cover.Dpi,
        Guides = cover.Guides.Select(g => new CoverGuide { Vertical = g.Vertical, PositionMm = g.PositionMm }).ToList(),
        SafeRectMm = Copy(cover.SafeRectMm),
        PhotoRectMm = Copy(cover.PhotoRectMm),
        // Fully independent copy: a nested background or item must never be shared.
        Background = cover.Background.Clone(),
        Items = cover.Items.Select(b => b.Clone()).ToList(),
        Texts = cover.Texts.Select(t => t.Clone()).ToList(),
    };
}
