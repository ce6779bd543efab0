/*
 * Attaches an aggression level to CombatDoctrine objects without a field on that class. A
 * ConditionalWeakTable keyed by object identity lets an entry vanish once its doctrine is
 * collected.
 */
using System.Runtime.CompilerServices;
using GTA;
using GTA.Native;
using InteractV.Models;

namespace App.PhoneSettings
{
    internal static class CombatDoctrineAggression
    {
        public const float DefaultAggression = 0.5f;

        public static void SetAggression(CombatDoctrine doctrine, float value)
        {
            if (doctrine == null)
            {
                return;
            }

            // Values are clamped to 0..1 before storing, so 1.7 is stored as 1 and -0.2 as 0.
            Entries.GetOrCreateValue(doctrine).Level = Clamp01(value);
        }

        public static float GetAggression(CombatDoctrine doctrine)
        {
            // A null doctrine, or one never set, reads as DefaultAggression.
            if (doctrine == null || !Entries.TryGetValue(doctrine, out AggressionEntry value))
            {
                return DefaultAggression;
            }

            return value.Level;
        }

        private static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }

            if (value > 1f)
            {
                return 1f;
            }

            return value;
        }

        private static readonly ConditionalWeakTable<CombatDoctrine, AggressionEntry> Entries = new ConditionalWeakTable<CombatDoctrine, AggressionEntry>();

        private sealed class AggressionEntry
        {
            public float Level = DefaultAggression;
        }
    }
}
