/*
 * Makes peds from two groups take turns speaking, one speaker at a time. Each Update keeps only
 * peds that exist, are alive and are on foot, and clears any current speaker if either group ends
 * up empty. While a line is active, Update polls the native speech state and ends the turn once
 * playback stops, or after one extra silent tick if playback was never seen. The turn then passes
 * to the other group. When nobody is speaking, a random ped from the group whose turn it is says a
 * random line from that group's list, avoiding that group's previous speaker when another ped is
 * available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;

namespace ActionDispatch
{
    internal sealed class PedInteractionController
    {
        private readonly Config config;
        private readonly Random random = new Random(Guid.NewGuid().GetHashCode());
        private readonly string[] firstGroupLines;
        private readonly string[] secondGroupLines;
        /// <summary>
        /// The first group gets the first turn. This flag changes only in EndTurn.
        /// </summary>
        private bool firstGroupTurn = true;
        private Ped speaker;
        private bool speakerFromFirstGroup;
        private bool speaking;
        private bool speechStarted;
        /// <summary>
        /// Gives a line that has not started playing yet one extra Update before it is treated as
        /// over.
        /// </summary>
        private bool graceTickUsed;
        private int lastFirstHandle;
        private int lastSecondHandle;

        public PedInteractionController(Config config, string firstGroupKey, string secondGroupKey)
        {
            this.config = config;
            firstGroupLines = Support.PedSpeech.GetSpeeches(config, firstGroupKey);
            secondGroupLines = Support.PedSpeech.GetSpeeches(config, secondGroupKey);
        }

        public void Update(IEnumerable<Ped> firstGroup, IEnumerable<Ped> secondGroup)
        {
            List<Ped> list = FilterEligible(firstGroup);
            List<Ped> list2 = FilterEligible(secondGroup);
            // Clearing here resets the speaker but keeps whose turn it is and the last-speaker
            // handles.
            if (list.Count == 0 || list2.Count == 0)
            {
                ClearSpeaker();
                return;
            }

            if (speaking)
            {
                if (speaker == null || !speaker.Exists() || speaker.IsDead)
                {
                    EndTurn();
                    return;
                }

                if (Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, new InputArgument[1] { speaker.Handle }))
                {
                    // Once speech has been seen, a later silent tick counts as a finished line
                    // rather than one that never started.
                    speechStarted = true;
                    return;
                }

                if (speechStarted)
                {
                    DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8511(), speaker.Handle) + Localization.StringTable.TextSlot8509() + ((!speakerFromFirstGroup) ? Localization.StringTable.TextSlot852() : Localization.StringTable.TextSlot335()));
                }
                else if (graceTickUsed)
                {
                    DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8508(), speaker.Handle) + Localization.StringTable.TextSlot8509() + ((!speakerFromFirstGroup) ? Localization.StringTable.TextSlot852() : Localization.StringTable.TextSlot335()) + Localization.StringTable.TextSlot8510());
                }
                else
                {
                    graceTickUsed = true;
                    return;
                }

                EndTurn();
                return;
            }

            List<Ped> list3 = (firstGroupTurn ? list : list2);
            int num = (firstGroupTurn ? lastFirstHandle : lastSecondHandle);
            Ped ped = PickSpeaker(list3, num);
            string[] array = (firstGroupTurn ? firstGroupLines : secondGroupLines);
            // If no ped can be picked or the group has no lines, nothing plays and the turn stays
            // the same, so the same group is tried again on the next Update.
            if (ped != null && array != null && array.Length != 0)
            {
                string text = array[random.Next(array.Length)];
                speaker = ped;
                speakerFromFirstGroup = firstGroupTurn;
                speaking = true;
                speechStarted = false;
                graceTickUsed = false;
                if (speakerFromFirstGroup) lastFirstHandle = ped.Handle;
                else lastSecondHandle = ped.Handle;
                Support.PedSpeech.PlaySpeech(ped, text, Localization.StringTable.TextSlot3875());
                DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8512(), ped.Handle) + Localization.StringTable.TextSlot8509() + ((!speakerFromFirstGroup) ? Localization.StringTable.TextSlot852() : Localization.StringTable.TextSlot335()) + Localization.StringTable.TextSlot8513() + text);
            }
        }

        public void Reset()
        {
            // Whose turn it is and the remembered last speakers stay as they are.
            ClearSpeaker();
        }

        private void EndTurn()
        {
            // The turn goes to the group opposite the speaker that just finished, even when the
            // speaker vanished or died.
            firstGroupTurn = !speakerFromFirstGroup;
            ClearSpeaker();
        }

        private void ClearSpeaker()
        {
            speaker = null;
            speaking = false;
            speechStarted = false;
            graceTickUsed = false;
        }

        private Ped PickSpeaker(List<Ped> candidates, int excludedHandle)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            // For example, if the candidates have handles 5 and 9 and 5 is excluded, 9 is chosen.
            // With 5 as the only candidate, the filtered list is empty and 5 is used anyway.
            List<Ped> list = candidates.Where((Ped candidate) => candidate.Handle != excludedHandle).ToList();
            List<Ped> list2 = ((list.Count > 0) ? list : candidates);
            return list2[random.Next(list2.Count)];
        }

        private static List<Ped> FilterEligible(IEnumerable<Ped> peds)
        {
            // A null sequence gives an empty list, which makes Update clear the speaker.
            return peds?.Where((Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle()).ToList() ?? new List<Ped>();
        }
    }
}
