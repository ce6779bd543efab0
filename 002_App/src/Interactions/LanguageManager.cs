namespace Interactions
{
    /// <summary>
    /// Text of the states by key: display names, status lines and the asset and tuning names they
    /// read. No language table ships with the script, so every key answers its fallback: the one
    /// the caller gives, otherwise the key itself.
    /// </summary>
    internal static class LanguageManager
    {
        /// <summary>The entry for key; the key itself when there is none.</summary>
        public static string Get(string key)
        {
            return Get(key, key);
        }

        /// <summary>The entry for key; fallback (or the key when fallback is null) when there is none.</summary>
        public static string Get(string key, string fallback)
        {
            return fallback ?? key ?? string.Empty;
        }
    }
}
