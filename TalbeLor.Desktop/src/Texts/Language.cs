using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TalbeLor.Core.Texts;
using TalbeLor.Desktop.Services;

namespace TalbeLor.Desktop.Texts;

/// <summary>
/// The interface languages: English, which the program carries inside, and every language whose
/// texts were installed beside it. The choice is a setting; it takes effect at the next start.
/// </summary>
public static class Language
{
    private static IReadOnlyList<(string Code, string Name)>? _available;

    /// <summary>Every language there are texts for, English first, each with its own name for itself.</summary>
    public static IReadOnlyList<(string Code, string Name)> Available => _available ??= Find();

    /// <summary>
    /// The two-letter code of the language in use: the chosen one, else the system's, else English
    /// when there are no texts for either.
    /// </summary>
    public static string Current
    {
        get
        {
            foreach (var code in new[] { SettingsStore.Current.Language, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName })
            {
                if (code is not null && Available.Any(l => l.Code == code)) return code;
            }
            return "en";
        }
    }

    /// <summary>The text for <paramref name="n"/> of something, in the plural form the language in use takes.</summary>
    public static string Count(int n, string one, string other) =>
        EngineLanguage.Count(CultureInfo.GetCultureInfo(Current), n, one, other);

    private static IReadOnlyList<(string Code, string Name)> Find()
    {
        var found = new List<(string Code, string Name)> { ("en", Name("en")) };
        // A language's texts are a satellite assembly in a folder named after its culture.
        var satellite = typeof(Strings).Assembly.GetName().Name + ".resources.dll";
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(AppContext.BaseDirectory))
            {
                var code = Path.GetFileName(dir);
                if (code.Length == 2 && code != "en" && File.Exists(Path.Combine(dir, satellite)))
                    found.Add((code, Name(code)));
            }
        }
        catch (Exception ex)
        {
            Log.Error("languages could not be listed", ex);
        }
        return found;
    }

    private static string Name(string code)
    {
        var name = CultureInfo.GetCultureInfo(code).NativeName;
        return name.Length > 0 ? char.ToUpper(name[0], CultureInfo.GetCultureInfo(code)) + name[1..] : code;
    }
}
