using System.Globalization;

namespace TalbeLor.Core.Texts
{
    /// <summary>Formats a localized text with the current UI culture.</summary>
    public static class L10n
    {
        public static string Format(string format, params object?[] args) =>
            string.Format(CultureInfo.CurrentCulture, format, args);
    }
}
