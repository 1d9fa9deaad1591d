namespace TalbeLor.Desktop.Views;

/// <summary>
/// The size the custom size window hands back: one page in millimeters, the bleed and safe
/// margin, the print resolution, and the name to keep it under as a preset (null: not kept).
/// </summary>
public sealed record CustomSize(double WidthMm, double HeightMm, double BleedMm, double SafeMm, int Dpi, string? PresetName);
