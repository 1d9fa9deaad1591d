using TalbeLor.Core.Models;
using SkiaSharp;

namespace TalbeLor.Rendering;

public static class ImageFitService
{
    public static SKRect GetSourceRect(int photoWidthPx, int photoHeightPx, double boxWidthMm, double boxHeightMm,
        CropSettings crop, double? focusX, double? focusY) => throw new NotImplementedException();

    public static (double OffsetX, double OffsetY) ComputeOffsetForFocus(int photoWidthPx, int photoHeightPx,
        double boxWidthMm, double boxHeightMm, double focusX, double focusY, double zoom) => throw new NotImplementedException();
}
