/*
 * Builds a property panel for one album element, either a drawn shape or a placed image, and wires
 * each control to the element through row helpers that take a getter and a setter. Show receives
 * the editor, the spread and the element. It calls Commit before replacing them, then hides the
 * rows that don't fit the element's kind. Deletion and conversion to a photo frame go through the
 * held editor and spread, so they do nothing until Show has supplied both.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;

namespace TalbeLor.Desktop.Views;
public sealed class ElementInspector : InspectorPanel<ElementItem>
{
    private readonly TextBlock _title;
    private readonly StackPanel _shapeBody;
    private readonly Control _shapeHeader;
    private readonly Control _cornerRow;
    private readonly Button _replace;
    private readonly Button _toFrame;
    /// <summary>
    /// The spread from the last Show call, which the editor's frame and delete operations need.
    /// </summary>
    private Spread? _spread;
    /// <summary>
    /// Raised with the PhotoBox that ShapeToFrame returns, and only when that result is not null.
    /// </summary>
    public event Action<PhotoBox>? ConvertedToFrame;
    public ElementInspector()
    {
        _title = new TextBlock 
        { 
            Classes = { "section" }, FontSize = 15 
        };
        _replace = new Button
        {
            Classes = { "bar" },
            Content = Strings.ReplaceImage,
            Height = 30,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _toFrame = new Button
        {
            Classes = { "bar" },
            Content = Strings.UseAsPhotoFrame,
            Height = 30,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(_title);

        var size = Section(stack, Strings.SIZEANDPLACE);
        size.Children.Add(SliderRow(Strings.WidthMm, 2, 600, "", 0, e => e.WidthMm, (e, v) => e.WidthMm = v));
        size.Children.Add(SliderRow(Strings.HeightMm, 2, 600, "", 0, e => e.HeightMm, (e, v) => e.HeightMm = v));
        size.Children.Add(SliderRow(Strings.Rotation, -180, 180, "°", 0, e => e.RotationDeg, (e, v) => e.RotationDeg = v));
        // Opacity is stored as a fraction but shown as a percentage, so 0.35 displays as 35 and a
        // slider value of 35 stores 0.35.
        size.Children.Add(SliderRow(Strings.Opacity, 0, 100, "%", 0, e => e.Opacity * 100, (e, v) => e.Opacity = v / 100));
        size.Children.Add(SwitchRow(Strings.Locked, e => e.Locked, (e, on) => e.Locked = on, Strings.ALockedElementCannotBeMovedResizedOrDeleted));
        _replace.Click += async (_, _) => await ReplaceAsync();
        size.Children.Add(_replace);
        ToolTip.SetTip(_toFrame, Strings.TheShapeBecomesAnEmptyPhotoFrameCutToIts);
        _toFrame.Click += (_, _) => {
            // Commit runs before the editor acts on the element, the same order used by delete and
            // Show.
            Commit();
            if (_editor is not null && _spread is not null && Primary is { IsShape: true } se)
                if (_editor.ShapeToFrame(_spread, se) is { } box) ConvertedToFrame?.Invoke(box);
        };
        size.Children.Add(_toFrame);

        // The child count is taken before Section appends, so stack.Children[shapeIndex] is the
        // section's first added control, kept as the header that Show hides for images.
        var shapeIndex = stack.Children.Count;
        var shape = Section(stack, Strings.ShapeCaption);
        _shapeBody = shape;
        _shapeHeader = stack.Children[shapeIndex];
        shape.Children.Add(SliderRow(Strings.FillOpacity, 0, 100, "%", 0,
            e => e.FillOpacity * 100, (e, v) => e.FillOpacity = v / 100, null, ColorButton(e => e.FillColor, (e, hex) => e.FillColor = hex, Strings.FillColour)));
        shape.Children.Add(SliderRow(Strings.BorderPt, 0, 24, "", 1,
            e => e.StrokePt, (e, v) => e.StrokePt = v, null, ColorButton(e => e.StrokeColor, (e, hex) => e.StrokeColor = hex, Strings.BorderColour)));
        // Held in a field because Show shows this row only for rectangles.
        _cornerRow = SliderRow(Strings.CornersMm, 0, 80, "", 0, e => e.CornerRadiusMm, (e, v) => e.CornerRadiusMm = v,
            Strings.RoundsARectangleSCorners);
        shape.Children.Add(_cornerRow);

        var delete = new Button { Classes = { "bar" }, Content = Strings.DeleteElement, Height = 32, Margin = new Thickness(0, 14, 0, 0) };
        delete.Click += (_, _) => {
            Commit();
            // RaiseChanged and RaiseCommitted fire only when DeleteElement reports that it removed
            // the element.
            if (_editor is not null && _spread is not null && Primary is { } de && _editor.DeleteElement(_spread, de))
            { RaiseChanged(); RaiseCommitted(); }
        };
        stack.Children.Add(delete);
        stack.Children.Add(new TextBlock { Classes = { "muted" }, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Text = Strings.ElementHelp });
        Content = Host(stack);
    }
    public void Show(AlbumEditor editor, Spread spread, ElementItem? element)
    {
        Commit();
        _editor = editor;
        _spread = spread;
        // With no element, Items becomes empty and the row visibility from the previous element is
        // left unchanged.
        Items = element is null ? [] : [element];
        if (element is not null)
        {
            _title.Text = element.IsShape ? AlbumEditor.ShapeName(element) : Strings.Image2;
            _shapeHeader.IsVisible = element.IsShape;
            // The body is also hidden when the settings list this section's caption as folded,
            // while the header stays visible.
            _shapeBody.IsVisible = element.IsShape && !SettingsStore.Current.FoldedPanelSections.Contains(Strings.ShapeCaption);
            // The comparison ignores case, so "Rectangle" or "RECTANGLE" also shows the corner
            // row.
            _cornerRow.IsVisible = string.Equals(element.Shape, "rectangle", StringComparison.OrdinalIgnoreCase);
            _replace.IsVisible = !element.IsShape;
            _toFrame.IsVisible = element.IsShape;
        }
        ReloadValues();
    }
    private async Task ReplaceAsync()
    {
        // Stops when there is no top-level window to host the picker, or when the primary element
        // is missing or is a shape.
        if (TopLevel.GetTopLevel(this) is not { } top || Primary is not { IsShape: false }) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Strings.ChooseTheNewImageAPNGWithTransparency, AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType(Strings.Images) { Patterns = ["*.png", "*.webp", "*.jpg", "*.jpeg"] }],
        });
        // A cancelled picker returns no files, and a file without a local path is ignored.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        // Decoding the file into a Bitmap checks that it is a readable image. Any failure abandons
        // the replacement silently, and the bitmap is disposed at once because only the path is
        // kept.
        try
        {
            using var fs = File.OpenRead(path);
            using var _ = new Avalonia.Media.Imaging.Bitmap(fs);
        }
        catch { return; }
        // The element keeps just the path, so the image is read again from that location wherever
        // it is drawn.
        Act(e => e.Path = path);
    }
}
