using System.Globalization;

namespace TalbeLor.Core.Texts
{
    public static class EngineLanguage
    {
        /// <summary>
        /// Runs at module load, so lookups use the invariant texts rather than the thread's UI
        /// culture until Use is called.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void English() => EngineStrings.Culture = CultureInfo.InvariantCulture;

        public static void Use(CultureInfo culture) => EngineStrings.Culture = culture;

        /// <summary>One value for the plural class of <paramref name="n"/>: <paramref name="one"/> for the
        /// singular, <paramref name="other"/> for the rest, which a language with a fuller set of classes
        /// can split by joining the alternatives with <c>|</c>.</summary>
        public static string Count(CultureInfo culture, int n, string one, string other)
        {
            if (n == 1) return string.Format(one, n);
            var others = other.Split('|');
            // Romanian takes the second form for 20–99 or a whole hundred in the last two digits.
            // Example: 5 and 101 use the first form; 20 and 100 use the second.
            var many = others.Length > 1 && culture.TwoLetterISOLanguageName == "ro"
                && n != 0 && (n % 100 == 0 || n % 100 >= 20);
            return string.Format(others.Length > 1 && many ? others[1] : others[0], n);
        }

        public static string Count(int n, string one, string other) =>
            Count(EngineStrings.Culture ?? CultureInfo.InvariantCulture, n, one, other);
    }
}
