/*
 * Turns a state machine state into short display text in one of two languages: a label for what
 * the state is and, for a few state kinds, a label for its current status. Each label is a pair of
 * table strings handed to LocalizationUtils.Pick with the selected language, in the same order as
 * the literal Unknown/Unbekannt pair. States with no fixed label get a name built by TitleCaseName
 * from their display or type name. LocalizedStatus returns null for states it does not handle.
 */
using System;
using AmbulanceStates;
using InteractEngine.GTA.Fsm;
using Interactions;
using Interactions2;
using InteractV.Helpers;
using Localization;

namespace ActionDispatch
{
    internal static class StateLabels
    {
        /// <summary>
        /// Type tests run top to bottom and the first match wins, so if one listed type derives
        /// from another, the earlier test decides its label. Several tests group two state types
        /// under one label.
        /// </summary>
        public static string LocalizedStateName(StateBase originalState, string selectedLanguage)
        {
            if (originalState is PassiveAnimationState2 or EvictFromVehicleState)
                return LocalizationUtils.Pick(StringTable.bBa(), StringTable.bBB(), selectedLanguage);
            if (originalState is HandsUpState or ArrestTransportState2)
                return LocalizationUtils.Pick(StringTable.bBb(), StringTable.bBC(), selectedLanguage);
            if (originalState is PassiveAnimationState or ArrestState2)
                return LocalizationUtils.Pick(StringTable.bBc(), StringTable.bBD(), selectedLanguage);
            if (originalState is CopCuffState or CopCuffSimple)
                return LocalizationUtils.Pick(StringTable.bBd(), StringTable.bBE(), selectedLanguage);
            if (originalState is CopSearchSuspectState or CopSearchVehicleState)
                return LocalizationUtils.Pick(StringTable.bBe(), StringTable.bBF(), selectedLanguage);
            if (originalState is AmbulanceStates.FollowState)
                return LocalizationUtils.Pick(StringTable.bBf(), StringTable.bBG(), selectedLanguage);
            if (originalState is VehicleTransportState or FollowVehicleState)
                return LocalizationUtils.Pick(StringTable.bBg(), StringTable.BHY(), selectedLanguage);
            if (originalState is ArrestTransportState)
                return LocalizationUtils.Pick(StringTable.bBH(), StringTable.bBh(), selectedLanguage);
            // The same entry is passed for both languages, so this label does not change with the
            // selected language; the same holds for the transport pair further down.
            if (originalState is ArrestState3)
                return LocalizationUtils.Pick(StringTable.bBI(), StringTable.bBI(), selectedLanguage);
            if (originalState is AmbulanceStates.PullOverState)
                return LocalizationUtils.Pick(StringTable.bBi(), StringTable.bBJ(), selectedLanguage);
            if (originalState is PursueTargetState)
                return LocalizationUtils.Pick(StringTable.bBj(), StringTable.bBK(), selectedLanguage);
            if (originalState is CopWalkState)
                return LocalizationUtils.Pick(StringTable.aDP(), StringTable.bBk(), selectedLanguage);
            if (originalState is VehiclePursuitState)
                return LocalizationUtils.Pick(StringTable.BHy(), StringTable.BHZ(), selectedLanguage);
            if (originalState is SuspectCombatState)
                return LocalizationUtils.Pick(StringTable.bBL(), StringTable.bBl(), selectedLanguage);
            if (originalState is TorchPatrolState)
                return LocalizationUtils.Pick(StringTable.bBM(), StringTable.bBm(), selectedLanguage);
            if (originalState is VehicleTransportState2 or PrepareTransportState)
                return LocalizationUtils.Pick(StringTable.dy(), StringTable.dy(), selectedLanguage);
            if (originalState is CopRegroupState)
                return LocalizationUtils.Pick(StringTable.bBN(), StringTable.bBn(), selectedLanguage);
            if (originalState is ArrestExtractionEscape)
                return LocalizationUtils.Pick(StringTable.bBO(), StringTable.BHu(), selectedLanguage);
            if (originalState is BackupVehicleState)
                return LocalizationUtils.Pick(StringTable.bBo(), StringTable.bBP(), selectedLanguage);
            if (originalState is CombatState)
                return LocalizationUtils.Pick(StringTable.bBp(), StringTable.bBQ(), selectedLanguage);
            if (originalState is AmbulanceStates.SurrenderState)
                return LocalizationUtils.Pick(StringTable.bBq(), StringTable.bBR(), selectedLanguage);
            // Unmatched states fall back to their DisplayName, or to the runtime type name when
            // that is null. That name is reformatted, not translated.
            return TitleCaseName(originalState.DisplayName ?? originalState.GetType().Name, selectedLanguage);
        }

        /// <summary>
        /// Replaces underscores with spaces, trims, and capitalises each word's first letter while
        /// lowercasing the rest; a null, empty or blank name gives the localised Unknown.
        /// "ARREST_suspect  now" becomes "Arrest Suspect  Now", and "PursueTargetState" becomes
        /// "Pursuetargetstate" because inner capitals are lowered.
        /// </summary>
        public static string TitleCaseName(string rawName, string selectedLanguage)
        {
            if (string.IsNullOrWhiteSpace(rawName)) return LocalizationUtils.Pick("Unknown", "Unbekannt", selectedLanguage);

            // Split by spaces and underscores to handle various naming conventions
            var words = rawName.Replace('_', ' ').Trim().Split(' ');

            for (int i = 0; i < words.Length; i++)
            {
                // Double spaces split into empty entries, which are skipped here; string.Join puts
                // the spaces back, so spacing inside the name is kept.
                if (words[i].Length > 0)
                {
                    // Capitalize first letter, lowercase the rest
                    words[i] = char.ToUpper(words[i][0]) + words[i].Substring(1).ToLower();
                }
            }

            return string.Join(" ", words);
        }

        /// <summary>
        /// Returns a localised status only for ShopRobbery, DriveByState, DismountAssaultState and
        /// BoardAndCruiseState. Any other state gets null, so callers must handle a missing status.
        /// </summary>
        public static string LocalizedStatus(StateBase originalState, string selectedLanguage)
        {
            // A null Status becomes empty, so the prefix, equality and substring tests below never
            // see null.
            var status = originalState.Status ?? "";

            if (originalState is ShopRobbery)
            {
                // The first two tests match by ordinal prefix and the rest by exact equality.
                // Checks run in order, and a status matching none of them gets the default pair.
                if (status.StartsWith(StringTable.bBs(), StringComparison.Ordinal))
                    return LocalizationUtils.Pick(StringTable.bBT(), StringTable.bBt(), selectedLanguage);
                else if (status.StartsWith(StringTable.BLS(), StringComparison.Ordinal))
                    return LocalizationUtils.Pick(StringTable.bBU(), StringTable.bBu(), selectedLanguage);
                else if (status == StringTable.bBV())
                    return LocalizationUtils.Pick(StringTable.BHs(), StringTable.bBv(), selectedLanguage);
                else if (status == StringTable.bBW())
                    return LocalizationUtils.Pick(StringTable.bBw(), StringTable.bBk(), selectedLanguage);
                else if (status == StringTable.bBX() || status == StringTable.bBx())
                    return LocalizationUtils.Pick(StringTable.BHq(), StringTable.BHR(), selectedLanguage);
                else if (status == StringTable.bBY())
                    return LocalizationUtils.Pick(StringTable.BHV(), StringTable.bBy(), selectedLanguage);
                return LocalizationUtils.Pick(StringTable.BKZ(), StringTable.BHR(), selectedLanguage);
            }
            else if (originalState is DriveByState)
            {
                // Contains compares ordinally here. The first matching fragment wins, and anything
                // else gets the default pair.
                if (status.Contains(StringTable.aIk()))
                    return LocalizationUtils.Pick(StringTable.rd(), StringTable.bBZ(), selectedLanguage);
                else if (status.Contains(StringTable.aDS()))
                    return LocalizationUtils.Pick(StringTable.bBO(), StringTable.BHu(), selectedLanguage);
                return LocalizationUtils.Pick(StringTable.bBz(), StringTable.bbA(), selectedLanguage);
            }
            else if (originalState is DismountAssaultState)
            {
                // Four fragment tests run in order, the second accepting either of two fragments.
                // An unmatched status shares the drive-by default pair.
                if (status.Contains(StringTable.bba()))
                    return LocalizationUtils.Pick(StringTable.BHV(), StringTable.BHv(), selectedLanguage);
                else if (status.Contains(StringTable.bbB()) || status.Contains(StringTable.bbb()))
                    return LocalizationUtils.Pick(StringTable.bBO(), StringTable.BHu(), selectedLanguage);
                else if (status.Contains(StringTable.BHs()))
                    return LocalizationUtils.Pick(StringTable.BHs(), StringTable.BHT(), selectedLanguage);
                else if (status.Contains(StringTable.rE()))
                    return LocalizationUtils.Pick(StringTable.bbC(), StringTable.re(), selectedLanguage);
                return LocalizationUtils.Pick(StringTable.bBz(), StringTable.bbA(), selectedLanguage);
            }
            else if (originalState is BoardAndCruiseState)
            {
                // BoardAndCruiseState always gets the same label, whatever its status text.
                return LocalizationUtils.Pick(StringTable.BkW(), StringTable.Bkv(), selectedLanguage);
            }
            return null;
        }
    }
}
