/*
 * Prints a short on-screen text message through the game's text-command natives, unless a shared
 * config turns roleplay messages off.
 */
using System.Runtime.CompilerServices;
using GTA;
using GTA.Native;

namespace Support
{
    internal static class NotificationHelper
    {
        public const int DefaultDisplayMs = 5000;

        /// <summary>
        /// Set from outside; while it is null, every non-empty message is shown. The config passed
        /// to ShowLocalizedMessage only picks the language, and suppression still reads this field.
        /// </summary>
        internal static InteractV.Configuration.Config ActiveConfig;

        public static void ShowMessage(string message, int durationMs = 5000)
        {
            if (string.IsNullOrEmpty(message))
                return;
            if (ActiveConfig != null && !ActiveConfig.RpMessagesEnabled)
                return;

            Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message);
            Function.Call(Hash.END_TEXT_COMMAND_PRINT, durationMs, true);
        }

        public static void ShowLocalizedMessage(InteractV.Configuration.Config config, string first, string second, int durationMs = 5000)
        {
            ShowMessage(InteractV.Helpers.LocalizationUtils.Pick(first, second, config?.Language), durationMs);
        }
    }
}
