using Avalonia.Controls;
using Avalonia.Media;

namespace TalbeLor.Desktop.Views;

/// <summary>The shared colour chooser.</summary>
public partial class ColorPickerWindow : Window
{
    /// <summary>The colour a stored "#RRGGBB" (or "#AARRGGBB", or a colour name) stands for; null when it is none.</summary>
    public static Color? Parse(string? hex) =>
        hex is not null && Color.TryParse(hex.Trim(), out var color) ? color : null;
}
