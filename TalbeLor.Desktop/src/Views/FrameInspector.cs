using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The selected photo frames in the advanced editor: the photo and its zoom, the frame's turn and
/// the photo's tilt, corners and border, and the effects — opacity, black and white, shadow, fade
/// and a shape mask. Every control edits all selected frames.
/// </summary>
public sealed class FrameInspector : InspectorPanel<PhotoBox>
{
    private readonly TextBlock _title = new() { Classes = { "section" }, FontSize = 15, TextWrapping = TextWrapping.Wrap };
    private readonly Image _photo = new() { Height = 120, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _photoName = new() { Classes = { "muted" }, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
    private AlbumProject? _project;
    private Spread? _spread;

    /// <summary>Add a photo frame, a text, a shape, or an image.</summary>
    public event Action<string>? AddRequested;

    /// <summary>Resolves the frame's photo for the preview.</summary>
    public Func<PhotoAsset, Task<Bitmap?>>? LoadThumbnail { get; set; }

    public FrameInspector()
    {
        var s = new StackPanel { Spacing = 4 };
        var add = new Button { Classes = { "bar" }, Content = "+ " + Strings.Add, Height = 28, FontSize = 12 };
        ToolTip.SetTip(add, Strings.AddAFrameATextAnImageOrAShape);
        var menu = new MenuFlyout();
        // These kind strings are what AddRequested hands on, so listeners must match them exactly.
        foreach (var (header, kind) in new[]
        {
            (Strings.Frame, "frame"), (Strings.Text, "text"), (Strings.ImagePNG2, "image"), (Strings.Square, "square"),
            (Strings.Circle, "circle"), (Strings.Triangle, "triangle"), (Strings.Diamond, "diamond"), (Strings.Star, "star"), (Strings.Heart, "heart"),
        })
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => AddRequested?.Invoke(kind);
            menu.Items.Add(item);
        }
        add.Flyout = menu;
        s.Children.Add(new DockPanel { Children = { Docked(add, Dock.Right), _title } });

        var photo = Section(s, Strings.PHOTOCROP);
        photo.Children.Add(_photo);
        photo.Children.Add(_photoName);
        photo.Children.Add(SliderRow(Strings.Zoom, 1, 5, "×", 2, b => b.Crop.Zoom, (b, v) => b.Crop.Zoom = v, Strings.ScrollOverAPhotoToZoomIt));

        var turn = Section(s, Strings.RotationCaption);
        turn.Children.Add(SliderRow(Strings.RotateFrame, -180, 180, "°", 0, b => b.FrameRotationDeg, (b, v) => b.FrameRotationDeg = v,
            Strings.TurnsTheWholeFrameShapeBorderShadowAndMask));
        turn.Children.Add(SliderRow(Strings.TiltPhoto, -45, 45, "°", 1, b => b.RotationDeg, (b, v) => b.RotationDeg = v));
        turn.Children.Add(SwitchRow(Strings.PhotoTurnsWithTheFrame, b => b.PhotoFollowsFrame, (b, on) => b.PhotoFollowsFrame = on,
            Strings.OnThePhotoTurnsWithTheFrameLikeATiltedPrint));
        turn.Children.Add(SwitchRow(Strings.CanRunOffThePage, b => b.MayLeavePage, (b, on) => b.MayLeavePage = on,
            Strings.OnTheFrameMayHangOverTheTrimEdgeAndBeCutByIt));

        var edge = Section(s, Strings.RoundedCorners);
        // Only the top-left radius is read, yet all four are written. Frames with uneven corners
        // show their top-left value, and any move of the slider makes all four corners equal.
        edge.Children.Add(SliderRow(Strings.AllCorners, 0, 100, "", 0, b => b.CornerRadiusTLPt,
            (b, v) => b.CornerRadiusTLPt = b.CornerRadiusTRPt = b.CornerRadiusBRPt = b.CornerRadiusBLPt = v));
        edge.Children.Add(SliderRow(Strings.BorderPt, 0, 24, "", 1, b => b.BorderPt, (b, v) => b.BorderPt = v, null,
            ColorButton(b => b.BorderColor, (b, hex) => b.BorderColor = hex, Strings.BorderColour)));
        edge.Children.Add(SpreadWide(Strings.ApplyRadiusToAllPhotos, (editor, spread, from) => editor.ApplyCornersToAll(spread, from)));

        var effects = Section(s, Strings.EFFECTS);
        // Stored as a fraction and shown as a percent: 0.35 shows as 35, and 35 set here stores
        // 0.35. Grey amount, contrast (-100 to 100 becomes -1 to 1) and shadow opacity follow the
        // same rule.
        effects.Children.Add(SliderRow(Strings.Opacity, 0, 100, "%", 0, b => b.Opacity * 100, (b, v) => b.Opacity = v / 100));
        effects.Children.Add(EffectSwitch(Strings.BlackWhite, FrameEffect.BlackAndWhite));
        effects.Children.Add(SliderRow(Strings.Amount, 0, 100, "%", 0, b => b.GrayscaleAmount * 100, (b, v) => b.GrayscaleAmount = v / 100));
        effects.Children.Add(SliderRow(Strings.Contrast, -100, 100, "%", 0, b => b.Contrast * 100, (b, v) => b.Contrast = v / 100));

        effects.Children.Add(EffectSwitch(Strings.DropShadow, FrameEffect.Shadow));
        effects.Children.Add(SliderRow(Strings.DistancePt, 0, 40, "", 1, b => b.ShadowDistancePt, (b, v) => b.ShadowDistancePt = v));
        effects.Children.Add(SliderRow(Strings.BlurPt, 0, 40, "", 1, b => b.ShadowBlurPt, (b, v) => b.ShadowBlurPt = v, null,
            ColorButton(b => b.ShadowColor, (b, hex) => b.ShadowColor = hex, Strings.ShadowColour)));
        effects.Children.Add(SliderRow(Strings.Direction, 0, 360, "°", 0, b => b.ShadowAngle, (b, v) => b.ShadowAngle = v));
        effects.Children.Add(SliderRow(Strings.Opacity, 0, 100, "%", 0, b => b.ShadowOpacity * 100, (b, v) => b.ShadowOpacity = v / 100));
        effects.Children.Add(SpreadWide(Strings.ApplyShadowToAllPhotos, (editor, spread, from) => editor.ApplyShadowToAll(spread, from)));

        effects.Children.Add(EffectSwitch(Strings.Fade, FrameEffect.Fade));
        effects.Children.Add(SliderRow(Strings.Intensity, 0, 100, "%", 0, b => FrameStyle.ReadFade(b).Strength * 100,
            (b, v) => FrameStyle.SetFadeIntensity(b, v / 100)));
        effects.Children.Add(SliderRow(Strings.Length, 2, 100, "%", 0, b => FrameStyle.ReadFade(b).Length * 100,
            (b, v) => FrameStyle.SetFadeLength(b, v / 100)));
        var aims = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var (glyph, direction, tip) in new[]
        {
            ("↑", "up", Strings.FadeTowardTheTopEdge), ("↓", "down", Strings.FadeTowardTheBottomEdge),
            ("←", "left", Strings.FadeTowardTheLeftEdge), ("→", "right", Strings.FadeTowardTheRightEdge),
        })
            aims.Children.Add(Tool(glyph, tip, () => Act(b =>
            {
                // The aim keeps the frame's own strength and length.
                var (strength, length, _) = FrameStyle.ReadFade(b);
                // The values are read before Activate, which sets the effect's own values when it
                // switches the fade on. AimFade then puts back the frame's strength and length
                // along with the new direction.
                FrameStyle.Activate(b, FrameEffect.Fade);
                FrameStyle.AimFade(b, direction, length, strength);
            })));
        effects.Children.Add(new DockPanel { Children = { Docked(aims, Dock.Right), Label(Strings.Direction) } });

        effects.Children.Add(EffectSwitch(Strings.Mask, FrameEffect.Mask, Strings.MaskCropThePhotoIntoAShapeSquareCircle));
        var shapes = new WrapPanel();
        // Any shape other than the rectangle clears MaskImagePath, so picking it replaces an image
        // mask.
        foreach (var (glyph, shape, tip) in new[]
        {
            ("▭", "rectangle", Strings.Rectangle), ("■", "square", Strings.SquareMask), ("●", "ellipse", Strings.CircleMask),
            ("◆", "diamond", Strings.DiamondMask), ("★", "star", Strings.StarMask), ("♥", "heart", Strings.HeartMask),
        })
            shapes.Children.Add(Tool(glyph, tip, () => Act(b =>
            {
                // Back to the rectangle is the mask switched off, which clears its aim too.
                if (shape == "rectangle") FrameStyle.Deactivate(b, FrameEffect.Mask);
                else { b.MaskShape = shape; b.MaskImagePath = null; }
            })));
        effects.Children.Add(new DockPanel { Children = { Docked(shapes, Dock.Right), Label(Strings.Shape) } });
        effects.Children.Add(SwitchRow(Strings.Inverse, b => b.MaskInverse, (b, on) => b.MaskInverse = on,
            Strings.CutTheShapeOUTOfThePhotoInsteadOfKeepingIt));
        effects.Children.Add(SliderRow(Strings.Rotation, -180, 180, "°", 0, b => b.MaskRotationDeg, (b, v) => b.MaskRotationDeg = v));

        var reset = new Button { Classes = { "bar" }, Content = Strings.ResetFrameEdits, Height = 32, Margin = new Thickness(0, 14, 0, 0) };
        ToolTip.SetTip(reset, Strings.ClearCropBorderCornersEffectsAndMaskOnThe);
        reset.Click += (_, _) =>
        {
            // Pending slider edits are committed first so the reset starts from them. Listeners
            // hear of the reset and the controls refresh only when the editor reports a change.
            Commit();
            if (_editor is not null && Items.Count > 0 && _editor.ResetFrameEdits(Items)) Done();
        };
        s.Children.Add(reset);
        Content = Host(s);
    }

    public void Show(AlbumEditor editor, AlbumProject? project, Spread? spread, IReadOnlyList<PhotoBox> frames)
    {
        // Pending edits land on the frames they were made on before the selection is swapped.
        Commit();
        _editor = editor;
        _project = project;
        _spread = spread;
        // A copy, so later changes to the caller's list do not change the selection shown here.
        Items = frames.ToList();
        _title.Text = Language.Count(Items.Count, Strings.Frame, Strings.FramesChangesGoToAllOfThem);
        // Not awaited: the values reload at once while the picture loads on its own.
        ShowPhoto();
        ReloadValues();
    }

    /// <summary>The shown frame's photo and file name; nothing for an empty frame.</summary>
    private async void ShowPhoto()
    {
        // A photo id with no matching asset in the project is shown like an empty frame.
        var asset = Primary?.PhotoId is { } id ? _project?.Photos.FirstOrDefault(p => p.Id == id) : null;
        _photoName.Text = asset?.FileName ?? "";
        // Cleared before loading, so the previous selection's picture never shows beside the new
        // name.
        _photo.Source = null;
        _photo.IsVisible = asset is not null;
        if (asset is null || LoadThumbnail is null) return;
        // The catch keeps a failed load from escaping this async void method, where it would be
        // raised on the UI thread. The failure is only logged.
        try
        {
            var bitmap = await LoadThumbnail(asset);
            // Another selection may have been shown while the picture loaded.
            if (Primary?.PhotoId == asset.Id) _photo.Source = bitmap;
        }
        catch (Exception ex) { Log.Error("frame photo preview", ex); }
    }

    /// <summary>An effect's switch: on with sensible values, off as the effect's default.</summary>
    private Control EffectSwitch(string label, FrameEffect effect, string? tip = null) =>
        SwitchRow(label, b => FrameStyle.IsActive(b, effect), (b, on) =>
        {
            // The reload is posted, so it runs only after the switch's own change handling has
            // returned.
            if (on) FrameStyle.Activate(b, effect); else FrameStyle.Deactivate(b, effect);
            // Switching on sets the effect's values, which the sliders then show.
            Dispatcher.UIThread.Post(ReloadValues);
        }, tip);

    /// <summary>A change the editor makes to every frame of the spread from the shown one, as one step.</summary>
    private Button SpreadWide(string text, Func<AlbumEditor, Spread, PhotoBox, bool> change)
    {
        var button = new Button { Classes = { "bar" }, Content = text, Height = 28, FontSize = 12, Margin = new Thickness(0, 2, 0, 4) };
        button.Click += (_, _) =>
        {
            Commit();
            // Nothing happens without an editor, a spread and a shown frame. Done runs only when
            // the editor reports that it changed something.
            if (_editor is not null && _spread is not null && Primary is { } from && change(_editor, _spread, from)) Done();
        };
        return button;
    }

    private Button Tool(string glyph, string tip, Action act)
    {
        var button = new Button { Classes = { "bar" }, Content = glyph, Width = 30, Height = 28, Padding = new Thickness(0), FontSize = 13, Margin = new Thickness(0, 0, 4, 4) };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) =>
        {
            // The values are reloaded after every tool, since one tool may change several fields
            // that the controls show.
            act();
            ReloadValues();
        };
        return button;
    }

    /// <summary>An editor-recorded change: the canvas and the savers hear of it, and the controls
    /// show the new values.</summary>
    private void Done()
    {
        // Listeners hear of the change first. The reload comes last so the controls show what the
        // editor left.
        RaiseChanged();
        RaiseCommitted();
        ReloadValues();
    }
}
