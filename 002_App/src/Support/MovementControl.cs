/*
 * Sets the game's combat movement mode on a group of peds, either a fixed mode or one chosen from
 * a territory's ally-to-enemy ratio, and reads a ped's mode back as a label. Both apply methods
 * skip null, missing, dead and player peds.
 */
using System.Collections.Generic;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using Localization;

namespace Support
{
    internal static class MovementControl
    {
        /// <summary>
        /// Does nothing when the territory is missing or has combat movement off, or when either
        /// count is zero or negative, which also keeps SelectCombatMovement from dividing by zero.
        /// </summary>
        public static void ApplyCombatMovement(TerritoryConfig territory, IEnumerable<Ped> peds, int allyCount, int enemyCount)
        {
            if (territory == null || !territory.CombatMovementEnabled)
                return;

            if (allyCount <= 0 || enemyCount <= 0)
                return;

            int movement = SelectCombatMovement(territory, allyCount, enemyCount);
            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    continue;

                Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped.Handle, movement);
            }
        }

        public static void ApplyCombatMovement(IEnumerable<Ped> peds, int movement)
        {
            if (peds == null)
                return;

            foreach (Ped ped in peds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    continue;

                Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, ped.Handle, movement);
            }
        }

        /// <summary>
        /// Returns 1 at or below the defensive ratio, 3 at or above the suicidal ratio, else 2; the
        /// defensive test runs first, so it wins if the ratios overlap. E.g. 3 allies against 6
        /// enemies gives 0.5, which returns 1 whenever the defensive ratio is 0.5 or higher.
        /// </summary>
        private static int SelectCombatMovement(TerritoryConfig territory, int allyCount, int enemyCount)
        {
            float ratio = (float)allyCount / enemyCount;
            if (ratio <= territory.CombatMovementDefensiveRatio)
                return 1;

            if (ratio >= territory.CombatMovementSuicidalRatio)
                return 3;

            return 2;
        }

        /// <summary>
        /// Returns -1 for a missing or dead ped, which GetCombatMovementLabel shows with its
        /// fallback label.
        /// </summary>
        public static int GetCombatMovement(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
                return -1;

            return Function.Call<int>(Hash.GET_PED_COMBAT_MOVEMENT, ped.Handle);
        }

        public static string GetCombatMovementLabel(Ped ped)
        {
            switch (GetCombatMovement(ped))
            {
                case 0:
                    return StringTable.aLY();
                case 1:
                    return StringTable.aLy();
                case 2:
                    return StringTable.aLZ();
                case 3:
                    return StringTable.aLz();
                default:
                    return StringTable.IQ();
            }
        }
    }
}
