using System.Globalization;

namespace TalbeLor.Desktop.Texts;

/// <summary>Cultures the program names on purpose, whatever the language in use.</summary>
public static class LanguageCulture
{
    /// <summary>British English: "colour", day before month.</summary>
    public static CultureInfo UkEnglish { get; } = CultureInfo.GetCultureInfo("en-GB");
}
