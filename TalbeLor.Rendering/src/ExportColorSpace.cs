/*
 * Names the color spaces an export can be rendered into.
 */
namespace TalbeLor.Rendering;

public enum ExportColorSpace
{
    Srgb,
    AdobeRgb
}
