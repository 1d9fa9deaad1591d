using System;

namespace TalbeLor.Desktop.Views;

/// <summary>Print lengths into pixels.</summary>
public static class MillimeterConverter
{
    /// <summary>Pixels at <paramref name="dpi"/>, rounded: 300 mm at 300 dpi is 3543 px.</summary>
    public static int ToPixels(double mm, int dpi) => (int)Math.Round(mm / 25.4 * dpi, MidpointRounding.AwayFromZero);
}
