using Avalonia;
using Avalonia.Media;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// The interface font. Inter comes with the program (registered by WithInterFont), so every
/// system shows the same letters; what Inter lacks falls back to the system's own font.
/// </summary>
public static class FontManager
{
    public static void UseBundled()
    {
        if (Application.Current is { } app)
            app.Resources["ContentControlThemeFontFamily"] = new FontFamily("fonts:Inter#Inter, $Default");
    }
}
