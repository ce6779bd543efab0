/*
 * Chooses and plays police arrival lines and switches on vehicle sirens, acting only on peds whose
 * gang profile has the cop group type. ArriveWithSiren combines the siren with a single spoken
 * line. PlayGroupSpeech shuffles a set of peds and staggers their team lines through each ped's
 * state machine, so the lines play one after another instead of all at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace ActionDispatch
{
    /// <summary>
    /// Plays police arrival announcements and turns on sirens for arriving units.
    /// </summary>
    internal static class CopArrivalSpeech
    {
        public const string MegaphoneArrivalSpeech = "CopArrivalMegaphone";

        public const string TeamArrivalSpeech = "CopArrivalTeam";

        private const int SpeechSpacingMs = 1400;
        private const int SpeechJitterMs = 700;
        private const int FirstSpeechDelayMs = 600;

        /// <summary>
        /// One shared generator serves line choice, shuffling and jitter.
        /// </summary>
        private static readonly Random Rng = new Random();

        /// <summary>
        /// Returns false for missing peds and for peds with no gang profile; the group type
        /// comparison ignores case.
        /// </summary>
        public static bool IsGroupTypeMember(Config config, Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            GangProfile profile = PedQuery.GetGangProfile(config, ped);
            return profile != null && string.Equals(profile.GroupType, StringTable.CopGroupType(), StringComparison.OrdinalIgnoreCase);
        }

        public static void ArriveWithSiren(Ped ped, Vehicle vehicle, Config config)
        {
            // Non-cop peds get neither the siren nor the speech.
            if (!IsGroupTypeMember(config, ped))
            {
                return;
            }

            EnableSiren(vehicle);
            PlayArrivalSpeech(ped, config);
        }

        public static void PlayArrivalSpeech(Ped ped, Config config)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }

            if (!IsGroupTypeMember(config, ped))
            {
                return;
            }

            string[] speeches = PedSpeech.GetSpeeches(config, StringTable.ArrivalSpeechBank());
            if (speeches == null || speeches.Length == 0)
            {
                return;
            }

            // Picks one line at random from the arrival bank; an empty or null bank plays nothing.
            string line = speeches[Rng.Next(speeches.Length)];
            PedSpeech.PlayLine(ped, line);
            DebugUtils.Log(config, string.Format(StringTable.ArrivalSpeechLogFormat(), line, ped.Handle));
        }

        public static void PlayGroupSpeech(IEnumerable<Ped> peds, Config config)
        {
            if (peds == null)
            {
                return;
            }

            // Keeps live, non-player cop peds and shuffles them by sorting on random keys.
            List<Ped> targets = peds
                .Where(p => p != null && p.Exists() && !p.IsDead && !p.IsPlayer && IsGroupTypeMember(config, p))
                .OrderBy(p => Rng.Next())
                .ToList();

            if (targets.Count == 0)
            {
                return;
            }

            // Delays accumulate: the first ped waits 600 ms, and the next waits 600 + 1400 +
            // jitter of 0 to 699, that is 2000 to 2699 ms, and so on.
            int delay = FirstSpeechDelayMs;
            foreach (Ped ped in targets)
            {
                PedStateMachine stateMachine = PedStateRegistry.GetStateMachine(ped);
                if (stateMachine != null)
                {
                    stateMachine.AddSpeech(delay, StringTable.TeamSpeechBank());
                }
                else
                {
                    // Peds without a state machine speak at once and ignore the delay.
                    PedSpeech.PlayRandomLine(ped, PedSpeech.GetSpeeches(config, StringTable.TeamSpeechBank()));
                }

                delay += SpeechSpacingMs + Rng.Next(SpeechJitterMs);
            }

            DebugUtils.Log(
                config,
                string.Format(StringTable.TeamSpeechLogFormat(), targets.Count)
                + string.Join(StringTable.TextSlot355(), targets.Select(p => p.Handle.ToString())));
        }

        public static void EnableSiren(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }

            vehicle.IsSirenActive = true;
            // The siren is marked active and then muted, so it runs without its sound.
            Function.Call(Hash.SET_VEHICLE_HAS_MUTED_SIRENS, vehicle.Handle, true);
        }
    }
}
