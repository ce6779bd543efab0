using System;
using System.Collections.Generic;
using Localization;

namespace InteractV.Runtime
{
    /// <summary>
    /// Manages classification predictions and confidence scoring.
    /// Converts native triggers into categorical options with confidence weights.
    ///
    /// Pure logic — no GTA natives, just string parsing and static lookups.
    /// </summary>
    public static class ClassificationService
    {
        /// <summary>
        /// Static mapping of native trigger → (classification option, confidence).
        /// </summary>
        private static readonly Dictionary<string, ValueTuple<string, float>> TriggerClassifications = new Dictionary<string, ValueTuple<string, float>>(StringComparer.OrdinalIgnoreCase)
        {
            // Aggression — gunfire / violence indicators
            { StringTable.AggressionTrigger1(), new ValueTuple<string, float>(StringTable.AggressionLabel(), 0.9f) },
            { StringTable.AggressionTrigger2(), new ValueTuple<string, float>(StringTable.AggressionLabel(), 0.5f) },
            { StringTable.AggressionTrigger3(), new ValueTuple<string, float>(StringTable.AggressionLabel(), 0.7f) },
            { StringTable.AggressionTrigger4(), new ValueTuple<string, float>(StringTable.AggressionLabel(), 0.6f) },

            // Escape — fear response to incoming threat
            { StringTable.EscapeTrigger1(), new ValueTuple<string, float>(StringTable.EscapeLabel(), 0.9f) },
            { StringTable.EscapeTrigger2(), new ValueTuple<string, float>(StringTable.EscapeLabel(), 1f) },
            { StringTable.EscapeTrigger3(), new ValueTuple<string, float>(StringTable.EscapeLabel(), 0.8f) },
            { StringTable.EscapeTrigger4(), new ValueTuple<string, float>(StringTable.EscapeLabel(), 1f) },

            // Hostile — slight aggression
            { StringTable.HostileTrigger1(), new ValueTuple<string, float>(StringTable.HostileLabel(), 0.4f) },
            { StringTable.HostileTrigger2(), new ValueTuple<string, float>(StringTable.HostileLabel(), 0.6f) },
            { StringTable.HostileTrigger3(), new ValueTuple<string, float>(StringTable.HostileLabel(), 0.5f) },

            // BackOff — passive response to vehicle approach
            { StringTable.BackOffTrigger1(), new ValueTuple<string, float>(StringTable.BackOffLabel(), 0.5f) },
            { StringTable.BackOffTrigger2(), new ValueTuple<string, float>(StringTable.BackOffLabel(), 0.4f) },
            { StringTable.BackOffTrigger3(), new ValueTuple<string, float>(StringTable.BackOffLabel(), 0.7f) },

            // Social — friendly / informational approach
            { StringTable.SocialTrigger1(), new ValueTuple<string, float>(StringTable.SocialLabel(), 0.2f) },
            { StringTable.SocialTrigger2(), new ValueTuple<string, float>(StringTable.SocialLabel(), 0.3f) },
            { StringTable.SocialTrigger3(), new ValueTuple<string, float>(StringTable.SocialLabel(), 0.4f) },

            // Submissive — surrender signals
            { StringTable.SubmissiveTrigger1(), new ValueTuple<string, float>(StringTable.SubmissiveLabel(), 0.6f) },
            { StringTable.SubmissiveTrigger2(), new ValueTuple<string, float>(StringTable.SubmissiveLabel(), 0.5f) },
            { StringTable.SubmissiveTrigger3(), new ValueTuple<string, float>(StringTable.SubmissiveLabel(), 0.8f) },

            // SpeedingPast — extremely low signal
            { StringTable.SpeedingPastTrigger1(), new ValueTuple<string, float>(StringTable.SpeedingPastLabel(), 0.1f) },
            { StringTable.SpeedingPastTrigger2(), new ValueTuple<string, float>(StringTable.SpeedingPastLabel(), 0.1f) },

            // Default category — weak signal
            { StringTable.DefaultTrigger1(), new ValueTuple<string, float>(StringTable.DefaultLabel(), 0.2f) },
            { StringTable.DefaultTrigger2(), new ValueTuple<string, float>(StringTable.DefaultLabel(), 0.3f) }
        };

        /// <summary>
        /// Predict classification and confidence for a native trigger.
        /// Returns a neutral result with zero confidence if the trigger is null or empty.
        /// </summary>
        public static ValueTuple<string, float> Predict(string nativeTrigger)
        {
            // A null or empty trigger returns the neutral label with zero confidence. This is the
            // only path that yields neutral.
            if (string.IsNullOrEmpty(nativeTrigger))
                return new ValueTuple<string, float>(StringTable.NeutralLabel(), 0f);

            ValueTuple<string, float> result;
            // An exact table hit takes priority over the keyword scan.
            if (TriggerClassifications.TryGetValue(nativeTrigger, out result))
                return result;

            // Fallback categorization by keyword
            string upper = nativeTrigger.ToUpper();
            // Aggression keywords are checked before hostile ones, so a trigger holding both kinds
            // of keyword is scored as aggression at 0.7.
            if (upper.Contains(StringTable.AggressionKeyword1()) || upper.Contains(StringTable.AggressionKeyword2()))
                return new ValueTuple<string, float>(StringTable.AggressionLabel(), 0.7f);
            if (upper.Contains(StringTable.TextSlot266()) || upper.Contains(StringTable.HostileKeyword2()))
                return new ValueTuple<string, float>(StringTable.HostileLabel(), 0.5f);

            // Generic fallback for unclassified triggers
            return new ValueTuple<string, float>(StringTable.DefaultLabel(), 0.3f);
        }
    }
}
