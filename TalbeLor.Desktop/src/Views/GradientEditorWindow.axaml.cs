/*
 * Edits a two-colour gradient fill in a dialog and returns it as a PageFill when closed. The
 * second constructor loads the fill's values into the sliders, then wires the sliders and the two
 * swatches so that any change calls Refresh. Refresh repaints both swatches and the preview bar
 * using the static Brush method. Ok returns a PageFill built from the current colour strings and
 * slider values, and Cancel returns null.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Builds a two-colour gradient <see cref="PageFill"/>: two swatches (either may be
/// pinned to a collage colour or fully independent), a per-colour opacity, a midpoint
/// and an angle, with a live preview.
/// </summary>
public partial class GradientEditorWindow : Window
{
    /// <summary>
    /// The parameterless constructor leaves this empty, so colour pickers opened from that instance
    /// get no collage colours.
    /// </summary>
    private readonly IReadOnlyList<string> _collageColors = Array.Empty<string>();
    private string _color1 = "#000000";
    private string _color2 = "#FFFFFF";

    public GradientEditorWindow() => InitializeComponent();

    public GradientEditorWindow(PageFill fill, IReadOnlyList<string> collageColors) : this()
    {
        _collageColors = collageColors;
        _color1 = fill.Color1;
        _color2 = fill.Color2;

        // Opacity is clamped to 0..1 and midpoint to 0.05..0.95. The angle is passed through
        // unchanged.
        Opacity1Slider.Value = Math.Clamp(fill.Opacity1, 0.0, 1.0);
        Opacity2Slider.Value = Math.Clamp(fill.Opacity2, 0.0, 1.0);
        MidpointSlider.Value = Math.Clamp(fill.Midpoint, 0.05, 0.95);
        AngleSlider.Value = fill.Angle;

        // The handlers are attached after the initial values are set, so those assignments do not
        // trigger Refresh; the call at the end of the constructor paints the first state instead.
        foreach (var slider in new[] { Opacity1Slider, Opacity2Slider, MidpointSlider, AngleSlider })
            slider.PropertyChanged += (_, e) =>
            {
                if (e.Property == Slider.ValueProperty) Refresh();
            };

        Color1Swatch.PointerPressed += async (_, _) =>
        {
            // A null result means the picker was dismissed, and the current colour is kept.
            var picked = await new ColorPickerWindow(_color1, _collageColors).ShowDialog<string?>(this);
            if (picked is not null) { _color1 = picked; Refresh(); }
        };
        Color2Swatch.PointerPressed += async (_, _) =>
        {
            var picked = await new ColorPickerWindow(_color2, _collageColors).ShowDialog<string?>(this);
            if (picked is not null) { _color2 = picked; Refresh(); }
        };

        // Paints the swatches and the preview with the loaded values.
        Refresh();
    }

    private void Refresh()
    {
        // If a string does not parse, only the display falls back to black or white. The stored
        // string is unchanged and is what Ok returns.
        var c1 = ColorPickerWindow.Parse(_color1) ?? Colors.Black;
        var c2 = ColorPickerWindow.Parse(_color2) ?? Colors.White;
        Color1Swatch.Background = new SolidColorBrush(c1);
        Color2Swatch.Background = new SolidColorBrush(c2);
        PreviewBar.Background = Brush(
            c1, c2,
            Opacity1Slider.Value,
            Opacity2Slider.Value,
            MidpointSlider.Value,
            AngleSlider.Value);
    }

    /// <summary>
    /// A gradient brush running <paramref name="c1"/> → <paramref name="c2"/> along
    /// <paramref name="angleDeg"/>, with per-colour opacity and a mid-colour blended at
    /// <paramref name="midpoint"/>.
    /// </summary>
    public static IBrush Brush(Color c1, Color c2, double opacity1, double opacity2,
        double midpoint, double angleDeg)
    {
        // Opacity is scaled to an alpha byte, so 0.5 becomes Math.Round(127.5), which is 128.
        var a = Color.FromArgb((byte)Math.Round(Math.Clamp(opacity1, 0, 1) * 255), c1.R, c1.G, c1.B);
        var b = Color.FromArgb((byte)Math.Round(Math.Clamp(opacity2, 0, 1) * 255), c2.R, c2.G, c2.B);

        double rad = angleDeg * Math.PI / 180.0;
        // Halving cos and sin puts the start and end points on a circle of radius 0.5 around the
        // centre. At 0° the gradient runs from (0, 0.5) to (1, 0.5), left to right. At 90° it runs
        // from (0.5, 0) to (0.5, 1), top to bottom.
        double cos = Math.Cos(rad) * 0.5, sin = Math.Sin(rad) * 0.5;
        // The blend of the two endpoints sits at the midpoint stop.
        var mid = Color.FromArgb(
            (byte)((a.A + b.A) / 2), (byte)((a.R + b.R) / 2),
            (byte)((a.G + b.G) / 2), (byte)((a.B + b.B) / 2));

        var g = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.5 - cos, 0.5 - sin, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0.5 + cos, 0.5 + sin, RelativeUnit.Relative),
        };
        // The stops sit at 0, midpoint and 1. The channel averages truncate, so 255 and 0 give
        // 127.
        g.GradientStops.Add(new GradientStop(a, 0));
        g.GradientStops.Add(new GradientStop(mid, midpoint));
        g.GradientStops.Add(new GradientStop(b, 1));
        return g;
    }

    /// <summary>
    /// The dialog result carries the raw colour strings and unrounded slider values.
    /// </summary>
    private void Ok_Click(object? sender, RoutedEventArgs e) => Close(new PageFill
    {
        Kind = "gradient",
        Color1 = _color1,
        Color2 = _color2,
        Opacity1 = Opacity1Slider.Value,
        Opacity2 = Opacity2Slider.Value,
        Midpoint = MidpointSlider.Value,
        Angle = AngleSlider.Value,
    });

    /// <summary>
    /// A null result tells the caller awaiting the dialog that nothing changed.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}
