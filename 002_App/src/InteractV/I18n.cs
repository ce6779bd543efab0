using Interactions;

namespace InteractV
{
    /// <summary>
    /// Runtime text looked up by key. It shares the text lookup of Interactions.LanguageManager:
    /// without a text table a key stands for its own text.
    /// </summary>
    internal static class I18n
    {
        public static string Get(string key)
        {
            return LanguageManager.Get(key);
        }
    }
}
