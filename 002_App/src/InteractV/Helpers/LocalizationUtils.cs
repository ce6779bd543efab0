/*
 * Collapses any language code to "fr" or "en" and picks an English or French string by it.
 */
namespace InteractV.Helpers
{
    public static class LocalizationUtils
    {
        public const string DefaultLanguage = "en";

        public static string Normalize(string raw)
            => (raw ?? DefaultLanguage).Trim().ToLowerInvariant().StartsWith("fr") ? "fr" : DefaultLanguage;

        public static bool IsFrench(string language) => Normalize(language) == "fr";

        /// <summary>
        /// Falls back to the other string when the chosen one is null.
        /// </summary>
        public static string Pick(string en, string fr, string language)
            => Normalize(language) == "fr" ? (fr ?? en) : (en ?? fr);
    }
}
