using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>Maps the <see cref="ExportColorSpace"/> selection to SkiaSharp color spaces.</summary>
public static class ExportColorSpaces
{
    /// <summary>
    /// Created once and shared, so every export tagged sRGB reuses the same color space instance.
    /// </summary>
    private static readonly SKColorSpace SrgbSpace = SKColorSpace.CreateSrgb();

    /// <summary>
    /// Gamma 2.2 transfer with Adobe RGB primaries; any unknown enum value falls back to sRGB in
    /// ToSkia below.
    /// </summary>
    private static readonly SKColorSpace AdobeRgbSpace = SKColorSpace.CreateRgb(
        SKColorSpaceTransferFn.TwoDotTwo, SKColorSpaceXyz.AdobeRgb);

    /// <summary>The Skia color space a bitmap is tagged with for a given export setting.</summary>
    public static SKColorSpace ToSkia(this ExportColorSpace space) => space switch
    {
        ExportColorSpace.AdobeRgb => AdobeRgbSpace,
        _ => SrgbSpace,
    };

    public static string DisplayName(this ExportColorSpace space) => space switch
    {
        ExportColorSpace.AdobeRgb => "Adobe RGB (1998)",
        _ => "sRGB",
    };
}
