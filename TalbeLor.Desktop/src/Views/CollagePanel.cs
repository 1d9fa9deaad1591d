/*
 * Builds the collage inspector with four sections: buttons that ask the host to add frames, texts,
 * images or shapes, a compact layers list, a slider for the gap between photos, and the
 * background-fill editor. Show loads a spread and a scope, makes the active page fill the panel's
 * single item, and sets the gap slider and section summaries with _loading raised. Paint then
 * rebuilds the scope buttons, the kind tiles and the preview from that fill. Scope, kind and
 * preview clicks change the fill through the editor and then call Show again, so _spread, _scope
 * and _editor are kept across calls and every change ends with a full repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Editor;
using System.Runtime.CompilerServices;

namespace TalbeLor.Desktop.Views;

/// <summary>Collage: the pieces of the current page background (solid colours, a gradient, a photo),
/// each with the gap between photos, plus what's in the layout (photos, texts, shapes).</summary>
public sealed class CollagePanel : InspectorPanel<PageFill>
{
    /// <summary>
    /// Holds the Left / Whole / Right scope buttons, which Paint clears and recreates on each
    /// repaint.
    /// </summary>
    private readonly UniformGrid _scopes =
        new() { Rows = 1, Columns = 3, Margin = new Thickness(0, 4, 0, 6) };

    /// <summary>
    /// Holds one tile per fill kind, rebuilt by Paint so the highlighted tile follows the current
    /// fill.
    /// </summary>
    private readonly StackPanel _kinds = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 6) };

    /// <summary>
    /// Clickable swatch of the current fill; pressing it opens the editor that matches the fill's
    /// kind.
    /// </summary>
    private readonly Border _preview = new() { Height = 48, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand) };
    private readonly TextBlock _previewHint = new() { FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _solid = new();
    private readonly StackPanel _photo = new();
    /// <summary>
    /// The slider only reaches MaxGapPt, so Show clamps the spread's stored gap into this range
    /// before setting it.
    /// </summary>
    private readonly Slider _gap = new() { Minimum = 0, Maximum = BackgroundRules.MaxGapPt };
    private readonly TextBlock _gapValue = new() { FontSize = 12, Width = 48, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Null when no spread is shown, and every handler returns early in that case.
    /// </summary>
    private Spread? _spread;
    /// <summary>
    /// Starts as "whole" and is passed to ScopeOf as the fallback whenever Show gets no explicit
    /// scope.
    /// </summary>
    private string _scope = "whole";
    private readonly TextBlock _layersSummary = SummaryText();
    private readonly TextBlock _spacingSummary = SummaryText();
    private readonly TextBlock _backgroundSummary = SummaryText();

    public CollagePanel()
    {
        Layers = new LayersPanel(compact: true);

        var content = new StackPanel { Spacing = 4 };

        // ADD - the pieces that go onto the page: photo frames, text, and shapes you colour in or drop a photo into.
        var add = Section(content, Texts.Strings.AddCaption);
        var addRow = new UniformGrid { Columns = 3, Margin = new Thickness(0, 2, 0, 6) };
        // Each tuple holds the button label, the kind string sent through AddRequested and the
        // tooltip.
        foreach (var (label, kind, tip) in new[]
        {
            (Texts.Strings.Frame, "frame", Texts.Strings.ANewEmptyPhotoFrameDropAPhotoFromTheGallery),
            (Texts.Strings.Text, "text", Texts.Strings.ATextDoubleClickItOnTheCollageToType),
            (Texts.Strings.Image, "image", Texts.Strings.APictureOfYoursAPNGWithTransparencyAn),
        })
        {
            var button = new Button
            {
                Classes = { "bar" }, Content = "+ " + label, Height = 30, FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(2, 0), Margin = new Thickness(0, 0, 5, 0),
            };
            ToolTip.SetTip(button, tip);
            // Each button's handler captures its own kind, so clicking the Text button raises
            // AddRequested with "text".
            button.Click += (_, _) => AddRequested?.Invoke(kind);
            addRow.Children.Add(button);
        }
        add.Children.Add(addRow);

        var shapeRow = new WrapPanel();
        shapeRow.Children.Add(new TextBlock { Text = Texts.Strings.Shapes, Classes = { "muted" }, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) });
        foreach (var (glyph, kind, tip) in new[] { ("■", "square", Texts.Strings.ASquare), ("●", "circle", Texts.Strings.ACircle), ("▲", "triangle", Texts.Strings.ATriangle), ("◆", "diamond", Texts.Strings.ADiamond), ("★", "star", Texts.Strings.AStar), ("♥", "heart", Texts.Strings.AHeart) })
        {
            var button = new Button
            {
                Classes = { "bar" }, Content = glyph, Width = 30, Height = 28, Padding = new Thickness(0),
                FontSize = 13, Margin = new Thickness(0, 0, 4, 6),
            };
            // The shape's own tooltip fills the placeholder in the shared tooltip format.
            ToolTip.SetTip(button, string.Format(Texts.Strings.AddAColourShapeDropAPhotoOnItAndItBecomesA, tip));
            button.Click += (_, _) => AddRequested?.Invoke(kind);
            shapeRow.Children.Add(button);
        }
        add.Children.Add(shapeRow);

        // Everything in the layout: photos, texts and shapes.
        var layers = Section(content, Texts.Strings.LayersCaption, _layersSummary);
        layers.Children.Add(Layers);

        var spacing = Section(content, Texts.Strings.LAYOUTSPACING, _spacingSummary);
        // The gap between collage photos, which lives on the spread but is edited here with the background.
        var gapRow = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*,Auto") };
        gapRow.Children.Add(Label(Texts.Strings.GapPt, Texts.Strings.TheSpaceBetweenThePhotos));
        // Negative vertical margins let the slider reach past the row's height without making the
        // row taller.
        _gap.Margin = new Thickness(4, -8, 6, -8);
        Grid.SetColumn(_gap, 1);
        Grid.SetColumn(_gapValue, 2);
        gapRow.Children.Add(_gap);
        gapRow.Children.Add(_gapValue);
        // PropertyChanged fires for every slider property, so only Value changes count, and none
        // while _loading is set by Show. The value label is updated before the run and the editor
        // are prepared, and the gap is rounded before it is stored: 7.6 is saved as 8.
        _gap.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty || _loading || _spread == null || _editor == null)
            {
                return;
            }
            _gapValue.Text = string.Format(Texts.Strings.Pt, _gap.Value);
            EnsureRun();
            _editor.PrepareForHandEditing(_spread);
            BackgroundRules.SetGap(_spread, Math.Round(_gap.Value));
            Touched();
        };
        spacing.Children.Add(gapRow);

        var fill = Section(content, Texts.Strings.BACKGROUND, _backgroundSummary);
        // The colour/gradient/photo fill can cover the whole spread or a single page.
        fill.Children.Add(Label(Texts.Strings.ApplyTo));
        fill.Children.Add(_scopes);

        fill.Children.Add(_kinds);

        _preview.Child = _previewHint;
        // Opens the kind-specific editor, or the photo picker when the fill is a photo.
        _preview.PointerPressed += async (_, _) => await OpenEditorAsync();
        fill.Children.Add(_preview);

        // Opacity is stored as 0–1 and shown as 0–100, so a stored 0.35 appears as 35 and a slider
        // value of 50 is saved as 0.5.
        _solid.Children.Add(SliderRow(Texts.Strings.Opacity, 0, 100, "%", 0, f => f.Opacity * 100, (f, v) => f.Opacity = v / 100));
        fill.Children.Add(_solid);

        var chooseButton = new Button
        {
            Classes = { "bar" }, Content = Texts.Strings.ChoosePhoto, Height = 28, FontSize = 12,
        };
        chooseButton.Click += async (_, _) => await ChoosePhotoAsync();
        _photo.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 2), Children = { chooseButton } });
        _photo.Children.Add(SliderRow(Texts.Strings.Blur, 0, 40, "", 0, f => f.Blur, (f, v) => f.Blur = v));
        _photo.Children.Add(SliderRow(Texts.Strings.Opacity, 0, 100, "%", 0, f => f.Opacity * 100, (f, v) => f.Opacity = v / 100));
        // The getter treats any zoom below 1 as 1, so a stored 0 shows as 1× on a slider that runs
        // from 1 to 4.
        _photo.Children.Add(SliderRow(
            Texts.Strings.Zoom,
            1,
            4,
            "×",
            2,
            f => Math.Max(1, f.Zoom),
            (f, v) => f.Zoom = v));
        // Offsets are stored as fractions from -1 to 1 and shown as percentages: 0.25 appears as
        // 25.
        _photo.Children.Add(SliderRow(Texts.Strings.LeftRight, -100, 100, "%", 0, f => f.OffsetX * 100, (f, v) => f.OffsetX = v / 100));
        _photo.Children.Add(SliderRow(Texts.Strings.UpDown, -100, 100, "%", 0, f => f.OffsetY * 100, (f, v) => f.OffsetY = v / 100));
        fill.Children.Add(_photo);

        Content = Host(content);
    }

    /// <summary>Add a photo frame, a text, a shape, or an image (picked from disk).</summary>
    public event Action<string>? AddRequested;
    public LayersPanel Layers { get; }
    public event Action<string>? ScopeChanged;

    /// <summary>The page colours in the spread (including gradient stops), for the picker's saved swatches.</summary>
    public Func<IReadOnlyList<string>>? CollageColors { get; set; }

    /// <summary>Picks a background photo from the gallery (or imports a file); null = cancel.</summary>
    public Func<Task<BackgroundPhoto?>>? ChoosePhoto { get; set; }

    /// <summary>Renders a stored photo for its preview tile; null when it's gone.</summary>
    public Func<string, Bitmap?>? PhotoPreview { get; set; }

    /// <summary>The page whose background is being edited.</summary>
    public string Scope => _scope;

    /// <summary>
    /// Commit comes first so pending edits land on the previously shown fill before the fields are
    /// replaced. A null spread empties Items and returns, which leaves the summaries and the gap
    /// slider showing their earlier values.
    /// </summary>
    public void Show(AlbumEditor editor, Spread? spread, string? scope = null)
    {
        Commit();
        _editor = editor;
        _spread = spread;
        if (spread == null)
        {
            Items = new List<PageFill>();
            return;
        }

        // ScopeOf resolves the requested scope, or the previous one, against the background, and
        // Items then holds exactly one fill: the active fill for that scope.
        _scope = BackgroundRules.ScopeOf(spread.Background, scope ?? _scope);
        Items = new List<PageFill> { BackgroundRules.ActiveFill(spread.Background, _scope) };

        // _loading stops the gap slider's handler from treating this programmatic value as a user
        // edit.
        _loading = true;
        // The label shows the real gap even when the slider is clamped, so a gap above MaxGapPt
        // sits at the slider's end with its true value beside it.
        _gap.Value = Math.Clamp(spread.GapPt, 0, BackgroundRules.MaxGapPt);
        _gapValue.Text = string.Format(Texts.Strings.Pt, spread.GapPt);
        _loading = false;

        // Photos, texts and elements together make the layer count: 3 + 1 + 2 gives 6 layers.
        var layerCount = spread.Items.Count + spread.Texts.Count + spread.Elements.Count;
        _layersSummary.Text = Texts.Language.Count(layerCount, Texts.Strings.T1Layer, Texts.Strings.Layers);
        _spacingSummary.Text = string.Format(Texts.Strings.GapPt2, spread.GapPt);
        var fill = BackgroundRules.ActiveFill(spread.Background, _scope);
        // A per-page prefix is followed by the fill description, and any kind other than photo or
        // gradient is described by its Color1 hex.
        _backgroundSummary.Text = (spread.Background.PerPage ? Texts.Strings.PerPageSummary : "")
                                  + (Is(fill, "photo") ? Texts.Strings.BackgroundSummaryPhoto
                                     : Is(fill, "gradient") ? Texts.Strings.BackgroundSummaryGradient
                                     : string.Format(Texts.Strings.ColourHex, fill.Color1));

        // Values are reloaded before Paint rebuilds the visuals, and listeners receive the
        // resolved scope, not the one that was requested.
        ReloadValues();
        Paint();
        ScopeChanged?.Invoke(_scope);
    }

    /// <summary>
    /// Paint rebuilds everything from scratch, so the old buttons and tiles are dropped together
    /// with their handlers on each call.
    /// </summary>
    private void Paint()
    {
        if (_spread == null || Primary == null)
        {
            return;
        }
        var fill = Primary;

        _scopes.Children.Clear();
        var perPage = _spread.Background.PerPage;
        // A whole-spread background highlights only Whole; a per-page one highlights the side that
        // matches _scope, so perPage with _scope "left" highlights Left.
        foreach (var (label, scope, active, tip) in new[]
        {
            (Texts.Strings.Left, "left", perPage && _scope == "left", Texts.Strings.ABackgroundOfItsOwnForTheLeftPage),
            (Texts.Strings.Whole, "whole", !perPage, Texts.Strings.OneBackgroundForTheWholeSpread),
            (Texts.Strings.Right, "right", perPage && _scope == "right", Texts.Strings.ABackgroundOfItsOwnForTheRightPage),
        })
        {
            var button = new Button
            {
                Classes = { "bar" }, Content = label, Height = 28, FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(2, 0), Margin = new Thickness(0, 0, 4, 0),
            };
            ToolTip.SetTip(button, tip);
            button.Classes.Set("accent", active);
            button.Click += (_, _) => SelectScope(scope);
            _scopes.Children.Add(button);
        }

        _kinds.Children.Clear();
        foreach (var (kind, tip) in new[] { ("solid", Texts.Strings.SolidColour), ("gradient", Texts.Strings.Gradient), ("photo", Texts.Strings.PhotoBackground) })
        {
            // The current kind gets a thicker gold border. The solid tile shows the fill's colour,
            // the gradient tile a fixed black-to-white ramp, and the photo tile a dark grey square
            // with a picture glyph.
            var tile = new Border
            {
                Width = 44, Height = 30, CornerRadius = new CornerRadius(4), Cursor = new Cursor(StandardCursorType.Hand),
                BorderThickness = new Thickness(Is(fill, kind) ? 2 : 1),
                BorderBrush = new SolidColorBrush(Is(fill, kind) ? Color.FromRgb(242, 194, 62) : Color.FromRgb(85, 87, 94)),
                Background = kind switch
                {
                    "solid" => new SolidColorBrush(ColorPickerWindow.Parse(fill.Color1) ?? Colors.White),
                    "gradient" => GradientEditorWindow.Brush(Colors.Black, Colors.White, 1, 1, 0.5, 0),
                    _ => new SolidColorBrush(Color.FromRgb(58, 60, 66)),
                },
                Child = kind == "photo" ? new TextBlock { Text = "🖼", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null,
            };
            ToolTip.SetTip(tile, tip);
            tile.PointerPressed += async (_, _) => await SelectKindAsync(kind);
            _kinds.Children.Add(tile);
        }

        // Gradient colours that fail to parse fall back to black and white. A photo preview needs
        // both a PhotoId and a bitmap from PhotoPreview, otherwise it is dark grey. Solid falls
        // back to white.
        _preview.Background = Is(fill, "gradient")
            ? GradientEditorWindow.Brush(ColorPickerWindow.Parse(fill.Color1) ?? Colors.Black, ColorPickerWindow.Parse(fill.Color2) ?? Colors.White,
                fill.Opacity1, fill.Opacity2, fill.Midpoint, fill.Angle)
            : Is(fill, "photo")
                ? (fill.PhotoId is { } photoId && PhotoPreview?.Invoke(photoId) is { } bitmap
                    ? new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill }
                    : new SolidColorBrush(Color.FromRgb(58, 60, 66)))
                : new SolidColorBrush(ColorPickerWindow.Parse(fill.Color1) ?? Colors.White);
        _preview.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 87, 94));
        // For photos the hint shows the file name; with no path, it prompts to choose a photo only
        // when there is no PhotoId, and is empty otherwise.
        _previewHint.Text = Is(fill, "gradient") ? Texts.Strings.ClickToEditTheGradient : Is(fill, "photo") ? Path.GetFileName(fill.PhotoPath) ?? (fill.PhotoId == null ? Texts.Strings.ClickToChooseAPhoto : "") : Texts.Strings.ClickToChooseTheColour;
        // Light solid colours get black text: #C0C0C0 sums to 576, which is above 382, while any
        // non-solid fill keeps white text.
        _previewHint.Foreground = Is(fill, "solid") && ColorPickerWindow.Parse(fill.Color1) is { } colour && colour.R + colour.G + colour.B > 382 ? Brushes.Black : Brushes.White;

        _solid.IsVisible = Is(fill, "solid");
        _photo.IsVisible = Is(fill, "photo");
    }

    /// <summary>
    /// The comparison ignores case, so a kind stored as "Photo" still matches "photo".
    /// </summary>
    private static bool Is(PageFill fill, string kind) => string.Equals(fill.Kind, kind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The scope switch is recorded inside one undo gesture, and Changed and Committed are raised
    /// only when EndGesture reports a change. Show always runs afterwards to rebuild the panel for
    /// the new scope.
    /// </summary>
    private void SelectScope(string scope)
    {
        if (_spread == null || _editor == null)
        {
            return;
        }

        Commit();
        var undo = _editor.BeginGesture();
        // The old scope is passed along with the new one before _scope is overwritten.
        BackgroundRules.SelectScope(_spread.Background, scope, _scope);
        _scope = scope;
        if (_editor.EndGesture(undo))
        {
            RaiseChanged();
            RaiseCommitted();
        }

        Show(_editor, _spread, scope);
    }

    /// <summary>
    /// The kind is changed only when it differs, so clicking the tile that is already selected just
    /// opens its editor.
    /// </summary>
    private async Task SelectKindAsync(string kind)
    {
        var fill = Primary;
        if (fill == null)
        {
            return;
        }

        if (!Is(fill, kind))
        {
            Act(f => BackgroundRules.SetKind(f, kind));
        }

        await OpenEditorAsync();
    }

    /// <summary>
    /// Nothing happens without a fill or a hosting Window to parent the dialog. A cancelled dialog
    /// returns null and leaves the fill untouched.
    /// </summary>
    private async Task OpenEditorAsync()
    {
        if (Primary is not { } fill || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        Commit();
        // Without a CollageColors provider the dialogs get an empty swatch list.
        var colours = CollageColors?.Invoke() ?? [];
        if (Is(fill, "gradient"))
        {
            // The gradient result is copied field by field into the fill through Act rather than
            // replacing the fill object.
            if (await new GradientEditorWindow(fill, colours).ShowDialog<PageFill>(window) is { } edited)
            {
                Act(f =>
                {
                    f.Color1 = edited.Color1;
                    f.Color2 = edited.Color2;
                    f.Opacity1 = edited.Opacity1;
                    f.Opacity2 = edited.Opacity2;
                    f.Midpoint = edited.Midpoint;
                    f.Angle = edited.Angle;
                });
            }
        }
        else if (Is(fill, "photo"))
        {
            // The photo path returns straight away because ChoosePhotoAsync already calls Show
            // itself.
            await ChoosePhotoAsync();
            return;
        }
        else if (await new ColorPickerWindow(fill.Color1, colours).ShowDialog<string>(window) is { } hex)
        {
            Act(f => f.Color1 = hex);
        }

        Show(_editor!, _spread, _scope);
    }

    /// <summary>Picks a background photo from the gallery (or imports one) - the same picker the page tools use.</summary>
    private async Task ChoosePhotoAsync()
    {
        // A missing picker and a cancelled pick both return without changing anything.
        if (ChoosePhoto == null || await ChoosePhoto() is not { } choice)
        {
            return;
        }

        // Kind is set to "photo" together with the photo fields, so choosing a photo also switches
        // the fill type.
        Act(f =>
        {
            f.Kind = "photo";
            f.PhotoId = choice.PhotoId;
            f.PhotoPath = choice.PhotoPath;
        });
        Show(_editor!, _spread, _scope);
    }
}
