/*
 * Builds small icons for editor panel captions from a fixed table that maps caption text to a
 * geometry resource key and a rotation angle. The table is created once, on first use of the
 * class. Its initializer uses indexer assignment, so if two Strings values were equal, the later
 * entry would silently replace the earlier one instead of throwing. For looks up the table first,
 * then resolves the key through the running application's resources, and only then builds a
 * control, returning null if either lookup fails.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Иконки для заголовков панелей редактора, подобранные по тексту заголовка.
/// </summary>
public static class PanelIcons
{
    // Заголовок -> ключ ресурса геометрии и угол поворота иконки.
    private static readonly Dictionary<string, (string Key, double Angle)> ByCaption =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [Strings.PHOTOCROP]              = ("Icon.crop", 0),
            [Strings.ShapeCaption]           = ("Icon.shapes", 0),
            [Strings.RotationCaption]        = ("Icon.arrow_rotate_clockwise", 0),
            [Strings.PLACEMENT]              = ("Icon.arrow_move", 0),
            [Strings.EFFECTS]                = ("Icon.sparkle", 0),
            [Strings.TextCaption]            = ("Icon.text_t", 0),
            [Strings.SIZEANDPLACE]           = ("Icon.resize", 0),
            [Strings.AddCaption]             = ("Icon.square_add", 0),
            [Strings.LayersCaption]          = ("Icon.layer", 0),
            [Strings.LAYOUTSPACING]          = ("Icon.align_space_evenly_horizontal", 0),
            [Strings.BACKGROUND]             = ("Icon.paint_bucket", 0),
            [Strings.Zoom]                   = ("Icon.zoom_in", 0),

            [Strings.BorderPt]               = ("Icon.frame_border", 0),
            [Strings.OutlinePt]              = ("Icon.frame_border", 0),
            [Strings.CornerRadiusPt]         = ("Icon.corner_round", 0),
            [Strings.CornersMm]              = ("Icon.corner_round", 0),
            [Strings.AllCorners]             = ("Icon.corner_round", 0),
            [Strings.RotateFrame]            = ("Icon.arrow_rotate_clockwise", 0),
            [Strings.Rotation]               = ("Icon.arrow_rotate_clockwise", 0),
            [Strings.PhotoTurnsWithTheFrame] = ("Icon.link", 0),
            [Strings.TiltPhoto]              = ("Icon.image", -16),
            [Strings.CanRunOffThePage]       = ("Icon.arrow_expand", 0),
            [Strings.Opacity]                = ("Icon.transparency_square", 0),
            [Strings.FillOpacity]            = ("Icon.transparency_square", 0),
            [Strings.Font]                   = ("Icon.text_font", 0),
            [Strings.SizePt]                 = ("Icon.text_font_size", 0),
            [Strings.Style]                  = ("Icon.paint_brush", 0),
            [Strings.WidthMm]                = ("Icon.auto_fit_width", 0),
            [Strings.HeightMm]               = ("Icon.auto_fit_height", 0),
            [Strings.Scale]                  = ("Icon.resize", 0),
            [Strings.Locked]                 = ("Icon.lock_closed", 0),
            [Strings.Amount]                 = ("Icon.circle_half_fill", 0),
            [Strings.Contrast]               = ("Icon.brightness_high", 0),
            [Strings.Blur]                   = ("Icon.blur", 0),
            [Strings.BlurPt]                 = ("Icon.blur", 0),
            [Strings.DistancePt]             = ("Icon.square_shadow", 0),
            [Strings.Direction]              = ("Icon.compass_northwest", 0),
            [Strings.Intensity]              = ("Icon.drop", 0),
            [Strings.Length]                 = ("Icon.auto_fit_width", 0),
            [Strings.LeftRight]              = ("Icon.arrow_bidirectional_left_right", 0),
            [Strings.UpDown]                 = ("Icon.arrow_bidirectional_up_down", 0),
            [Strings.Inverse]                = ("Icon.arrow_swap", 0),
            [Strings.GapPt]                  = ("Icon.align_space_evenly_horizontal", 0),
            [Strings.Shape]                  = ("Icon.shapes", 0),
            [Strings.Type]                   = ("Icon.options", 0),
        };

    /// <summary>Иконка для заголовка <c>caption</c>; <c>null</c> - если его нет в таблице
    /// или ресурс с такой геометрией не найден.</summary>
    public static PathIcon? For(string caption, double size)
    {
        // Trim removes surrounding whitespace and the table's OrdinalIgnoreCase comparer ignores
        // letter case, so " blur " finds the same entry as the Blur caption. A null caption throws
        // here rather than returning null. A caption missing from the table returns null, so
        // callers must handle a missing icon.
        if (!ByCaption.TryGetValue(caption.Trim(), out var pick))
            return null;

        // Returns null when no Application is running, when no resource has this key, or when the
        // resource is not a Geometry. This means an unknown key in the table costs an icon, not an
        // exception.
        if (Application.Current?.FindResource(pick.Key) is not Geometry geometry)
            return null;

        // The one size value sets both width and height, so every icon is square.
        var icon = new PathIcon { Data = geometry, Width = size, Height = size };
        // In the table only TiltPhoto has a non-zero angle, −16 degrees. Every other icon skips
        // the transform entirely.
        if (pick.Angle != 0) icon.RenderTransform = new RotateTransform(pick.Angle);
        // A new PathIcon is built on every call, so each panel gets its own control. An Avalonia
        // control can be attached to only one parent.
        return icon;
    }
}
