using GTA;
using GTA.Math;
using GTA.Native;

namespace InteractV.LLM
{
    /// <summary>
    /// Exibe legendas (falas) na tela para qualquer NPC no contexto do jogo GTA V.
    /// </summary>
    public static class SubtitleHelper
    {
        /// <summary>
        /// Exibe uma legenda na tela com o texto da fala do NPC.
        /// A legenda desaparece automaticamente após o tempo informado.
        /// </summary>
        /// <param name="speaker">O Ped (NPC) que está falando</param>
        /// <param name="text">Texto completo da fala</param>
        /// <param name="durationMs">Duração em ms (padrão: 4000ms = 4 segundos)</param>
        public static void Show(Ped speaker, string text, int durationMs = 4000)
        {
            // Nothing is drawn for empty text or a missing or deleted Ped; speaker only gates the
            // call and is not passed to the game.
            if (string.IsNullOrEmpty(text) || speaker == null || !speaker.Exists()) return;

            Function.Call(Hash.BEGIN_TEXT_COMMAND_PRINT, Localization.StringTable.TextSlot117());
            // The speech goes in as consecutive player-name substring components of up to 99 characters.
            for (int i = 0; i < text.Length; i += 99)
            {
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text.Substring(i, System.Math.Min(99, text.Length - i)));
            }
            // The second argument asks the game to show the text at once instead of waiting behind
            // earlier prints.
            Function.Call(Hash.END_TEXT_COMMAND_PRINT, durationMs, true);
        }

        /// <summary>
        /// Exibe uma legenda sem Ped, diretamente na tela (fallback).
        /// </summary>
        public static void Show(string text, int durationMs = 4000)
        {
            // Durations follow NotificationHelper, not the subtitle print call.
            Support.NotificationHelper.ShowMessage(text, durationMs);
        }

        /// <summary>
        /// Limpa todas as legendas da tela.
        /// </summary>
        public static void Clear()
        {
            // Clears every printed text, including subtitles shown by other code.
            Function.Call(Hash.CLEAR_PRINTS);
        }
    }
}
