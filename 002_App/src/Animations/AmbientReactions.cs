using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV.Helpers;
using Support;

namespace Animations
{
    /// <summary>
    /// Makes a bystander react aloud to what it witnessed: a frightened line in its own voice, at
    /// most once per ped every few seconds.
    /// </summary>
    internal static class AmbientReactions
    {
        /// <summary>A ped that reacted is not made to react again before this much game time.</summary>
        private const int RepeatMs = 8000;

        private static readonly string[] FrightenedLines = { "GENERIC_FRIGHTENED_MED", "GENERIC_SHOCKED_MED", "GENERIC_FRIGHTENED_HIGH" };
        private static readonly Dictionary<int, int> lastReaction = new Dictionary<int, int>();
        private static readonly Random random = new Random();

        /// <summary>Plays the reaction of <paramref name="ped"/> to the event named by <paramref name="reason"/>.</summary>
        public static void Play(Ped ped, string reason)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            int now = Game.GameTime;
            // Entries older than the repeat window are dropped, so the table only holds recent peds.
            foreach (int handle in lastReaction.Where(entry => now - entry.Value >= RepeatMs).Select(entry => entry.Key).ToList())
            {
                lastReaction.Remove(handle);
            }
            if (lastReaction.ContainsKey(ped.Handle))
            {
                return;
            }
            lastReaction[ped.Handle] = now;
            PedSpeech.PlayLine(ped, FrightenedLines[random.Next(FrightenedLines.Length)]);
            DebugUtils.LogDetailed(null, "[AmbientReaction] " + ped.Handle + ": " + reason);
        }
    }
}
