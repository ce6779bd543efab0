/*
 * Maps a trigger string to an intent label and a confidence value. It first looks for an exact,
 * case-insensitive match in a fixed table and falls back to keyword matching when no entry fits.
 */
using System;
using System.Collections.Generic;
using InteractAI.Models;

namespace InteractAI.Runtime
{
    public static class ClassificationService
    {
        /// <summary>
        /// Null or empty input yields INTENT_NONE with confidence 0. Every other input gets some
        /// intent, at worst INTENT_NEUTRAL at 0.3.
        /// </summary>
        public static (string, float) Predict(string nativeTrigger)
        {
            if (string.IsNullOrEmpty(nativeTrigger))
                return ("INTENT_NONE", 0f);

            // The table ignores case, so "shout_insult" returns INTENT_AGGRESSIVE at 0.9.
            if (_map.TryGetValue(nativeTrigger, out var prediction))
            {
                return prediction;
            }

            // Keyword checks run in order and the first hit wins, so "PROVOKE_INSULT" contains
            // INSULT and comes back aggressive at 0.7, not suspicious. An unlisted "THREAT_X"
            // returns INTENT_SUSPICIOUS, even though table entries such as "CHALLENGE_THREATEN"
            // carry INTENT_THREAT.
            var upperTrigger = nativeTrigger.ToUpper();
            if (upperTrigger.Contains("SHOUT") || upperTrigger.Contains("INSULT"))
                return ("INTENT_AGGRESSIVE", 0.7f);
            if (upperTrigger.Contains("PROVOKE") || upperTrigger.Contains("THREAT"))
                return ("INTENT_SUSPICIOUS", 0.5f);
            if (upperTrigger.Contains("GENERIC"))
                return ("INTENT_NEUTRAL", 0.3f);

            return ("INTENT_NEUTRAL", 0.3f);
        }

        /// <summary>
        /// Table entries take precedence over the keyword rules, so "PROVOKE_GENERIC" is
        /// INTENT_AGGRESSIVE at 0.5, although its PROVOKE keyword alone would give
        /// INTENT_SUSPICIOUS. Labels such as INTENT_TACTICAL, INTENT_FRIENDLY, INTENT_THREAT,
        /// INTENT_SUBMISSIVE and INTENT_DOMINANT are reachable only through an exact entry.
        /// </summary>
        private static readonly Dictionary<string, (string Type, float Confidence)> _map =
            new Dictionary<string, (string Type, float Confidence)>(StringComparer.OrdinalIgnoreCase)
        {
            // --- AGGRESSIVE (Hostile, threatening, initiating conflict) ---
            { "SHOUT_INSULT", ("INTENT_AGGRESSIVE", 0.9f) },
            { "PROVOKE_GENERIC", ("INTENT_AGGRESSIVE", 0.5f) },
            { "BUMP", ("INTENT_AGGRESSIVE", 0.7f) },
            { "PROVOKE_BUMPED_INTO", ("INTENT_AGGRESSIVE", 0.6f) },

            // --- THREAT (Explicit danger, weapon-related) ---
            { "CHALLENGE_THREATEN", ("INTENT_THREAT", 0.9f) },
            { "DRAW_GUN", ("INTENT_THREAT", 1.0f) },
            { "GENERIC_WAR_CRY", ("INTENT_THREAT", 0.8f) },
            { "FIGHT", ("INTENT_THREAT", 1.0f) },

            // --- SUSPICIOUS (Provocation, Staring, Territorial) ---
            { "PROVOKE_STARING", ("INTENT_SUSPICIOUS", 0.4f) },
            { "PROVOKE_TREPASS", ("INTENT_SUSPICIOUS", 0.6f) },
            { "PROVOKE_FOLLOWING", ("INTENT_SUSPICIOUS", 0.5f) },

            // --- TACTICAL ---
            { "COVER_ME", ("INTENT_TACTICAL", 0.5f) },
            { "COVER_YOU", ("INTENT_TACTICAL", 0.4f) },
            { "GET_HIM", ("INTENT_TACTICAL", 0.7f) },

            // --- SUBMISSIVE (Creating peace/Backing down) ---
            { "APOLOGY_NO_TROUBLE", ("INTENT_SUBMISSIVE", 0.2f) },
            { "PINNED_DOWN", ("INTENT_SUBMISSIVE", 0.3f) },
            { "GENERIC_FRIGHTENED_MED", ("INTENT_SUBMISSIVE", 0.4f) },

            // --- DOMINANT (Winning, Boasting - risk of escalation) ---
            { "WON_DISPUTE", ("INTENT_DOMINANT", 0.6f) },
            { "GENERIC_CHEER", ("INTENT_DOMINANT", 0.5f) },
            { "SURROUNDED", ("INTENT_DOMINANT", 0.8f) },

            // --- FRIENDLY (Peaceful interaction) ---
            { "GENERIC_HI", ("INTENT_FRIENDLY", 0.1f) },
            { "GENERIC_HOWS_IT_GOING", ("INTENT_FRIENDLY", 0.1f) },

            // --- NEUTRAL (Passive) ---
            { "CHAT_RESP", ("INTENT_NEUTRAL", 0.2f) },
            { "GENERIC_WHATEVER", ("INTENT_NEUTRAL", 0.3f) }
        };
    }
}
