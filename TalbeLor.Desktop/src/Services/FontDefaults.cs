using System;
using System.Linq;
using SkiaSharp;
using TalbeLor.Core.Models;

namespace TalbeLor.Desktop.Services;

/// <summary>The font a new text starts with.</summary>
public static class FontDefaults
{
    /// <summary>
    /// Keeps the text's own family list when this computer has one of its fonts; otherwise the
    /// text takes the system's default font, so it prints as it shows.
    /// </summary>
    public static void Apply(TextItem text)
    {
        var families = text.FontFamily.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (families.Any(f => SKFontManager.Default.MatchFamily(f) is not null)) return;
        text.FontFamily = SKTypeface.Default.FamilyName;
    }
}
