using System.Globalization;

namespace Melrizo.Services
{
    /// <summary>
    /// Runtime UI-string localization. English is the canonical string and the
    /// lookup key; it is translated to the active language at display time.
    /// English (or an unknown/untranslated string) falls back to the source text.
    /// </summary>
    public static partial class Loc
    {
        // Setting value for "use the OS language".
        public const string Auto = "Auto";
        public const string English = "English";
        public const string Spanish = "Español";
        public const string Portuguese = "Português (Brasil)";

        public static bool IsSpanish { get; private set; }
        public static bool IsPortuguese { get; private set; }

        public static void Init(string? setting)
        {
            // Null, empty and "Auto" follow the OS; "English" or any other value leaves both flags
            // false.
            bool auto = setting is null or "" or Auto;
            // Only the two-letter code is compared, so any regional variant such as pt-PT or es-MX
            // selects that translation.
            var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            IsSpanish = setting == Spanish || (auto && culture == "es");
            IsPortuguese = setting == Portuguese || (auto && culture == "pt");
        }

        /// <summary>Translate an English source string; returns it unchanged if unknown.</summary>
        public static string T(string english)
        {
            if (IsSpanish && Es.TryGetValue(english, out var es)) return es;
            if (IsPortuguese && Pt.TryGetValue(english, out var pt)) return pt;
            return english;
        }

        /// <summary>Translated composite format (e.g. dashboard summary lines, pluralized).</summary>
        public static string F(string englishFormat, params object[] args)
        {
            // A translation whose placeholders don't fit the args throws; the English format is
            // then used, and if that is malformed too, the exception escapes.
            try { return string.Format(CultureInfo.CurrentCulture, T(englishFormat), args); }
            catch (System.FormatException) { return string.Format(CultureInfo.CurrentCulture, englishFormat, args); }
        }

        /// <summary>Translated, pluralized count line: picks the singular format for 1, the plural otherwise.</summary>
        public static string Count(int n, string one, string many) => F(n == 1 ? one : many, n);
    }
}
