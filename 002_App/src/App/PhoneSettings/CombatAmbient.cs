/*
 * Decides whether an officer has an ambient threat nearby and whether a ped counts as hostile to
 * the player. ThreatScanner is given delegates for the ped query, the combat-assignment lookup and
 * logging. It asks the game about shooting in a box around the officer before it walks any nearby
 * peds. Its only state is the last logged key, so a message repeats only after a different one has
 * been written. HostilityChecker runs a fixed chain of checks and stops at the first check that
 * decides the result.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

namespace App.PhoneSettings
{
    internal sealed class ThreatScanner
    {
        /// <summary>
        /// Half-width on X and Y of the box given to the shooting native, and the radius passed to
        /// the ped query. The box reaches a fixed 10 units above and below the officer.
        /// </summary>
        private const float OfficerScanRadius = 80f;
        /// <summary>
        /// Shooters closer than this to the officer are skipped. A ped 11.5 units away is ignored,
        /// and one 12 units away is considered.
        /// </summary>
        private const float MinShooterDistance = 12f;
        private readonly Func<GTA.Math.Vector3, float, Ped[]> getPedsNear;
        private readonly Func<int, bool> isPedAssignedToCombat;
        private readonly Action<string> debugLog;

        /// <summary>
        /// Key of the last message sent to the log. Null means nothing has been logged since the
        /// area was last quiet.
        /// </summary>
        private string lastAmbientBypassStateKey;

        public ThreatScanner(
            Func<GTA.Math.Vector3, float, Ped[]> getPedsNear,
            Func<int, bool> isPedAssignedToCombat,
            Action<string> debugLog)
        {
            // Every delegate is required, so a null argument fails here instead of later during a
            // scan.
            this.getPedsNear = getPedsNear ?? throw new ArgumentNullException(nameof(getPedsNear));
            this.isPedAssignedToCombat = isPedAssignedToCombat ?? throw new ArgumentNullException(nameof(isPedAssignedToCombat));
            this.debugLog = debugLog ?? throw new ArgumentNullException(nameof(debugLog));
        }

        public static bool IsNonProtagonist(Ped ped)
        {
            // Only the three story characters return false. Any other resolved value counts as a
            // non-protagonist.
            Protagonist protagonist = ProtagonistUtils.Resolve(ped.Model.Hash);
            if (protagonist == Protagonist.Michael ||
                protagonist == Protagonist.Franklin ||
                protagonist == Protagonist.Trevor)
                return false;

            return true;
        }

        public static bool IsPlayerTargetable()
        {
            // True when the arrest native reports the player under either value of its boolean
            // argument. The second call runs only when the first returns false.
            return Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle, false) ||
                   Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle, true);
        }

        public bool ScanForThreats(Ped officer)
        {
            Vector3 p = officer.Position;
            // For an officer at (100, 200, 30) the box spans X 20..180, Y 120..280 and Z 20..40.
            // When the native sees no shooting there, the per-ped loop is skipped.
            bool anyArea = Function.Call<bool>(Hash.IS_ANY_PED_SHOOTING_IN_AREA, p.X - OfficerScanRadius, p.Y - OfficerScanRadius, p.Z - 10f, p.X + OfficerScanRadius, p.Y + OfficerScanRadius, p.Z + 10f, true, true);
            if (!anyArea)
            {
                // Clearing the key means the next detection or clear message is logged again, even
                // if it matches the one logged before the quiet period.
                this.lastAmbientBypassStateKey = null;
                return false;
            }

            // Filters run in order: invalid, dead or player peds, peds inside MinShooterDistance,
            // non-shooters, stun-gun users, then peds already assigned to combat. The first ped
            // that passes them all ends the scan with true.
            foreach (Ped candidate in this.getPedsNear(p, OfficerScanRadius))
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer)
                    continue;

                if (candidate.Position.DistanceTo(p) < MinShooterDistance)
                    continue;

                if (!candidate.IsShooting)
                    continue;

                if (candidate.Weapons.Current.Hash == WeaponHash.StunGun)
                    continue;

                if (this.isPedAssignedToCombat(candidate.Handle))
                    continue;

                this.LogOnce($"ambient-bypass-{candidate.Handle}", string.Format($"Ambient potential-threat officer bypass detected. protectedPed={{0}}, aggressorPed={{0}}, radius={OfficerScanRadius}, scenario=massacre-pointblank.", candidate.Handle));
                return true;
            }

            // Reached when the area reported shooting but no candidate qualified.
            this.LogOnce("ambient-bypass-cleared", "Ambient officer bypass cleared.");
            return false;
        }

        /// <summary>
        /// Only the single last key is compared, so alternating between two keys logs on every
        /// call.
        /// </summary>
        private void LogOnce(string stateKey, string message)
        {
            if (this.lastAmbientBypassStateKey == stateKey)
                return;

            this.lastAmbientBypassStateKey = stateKey;
            this.debugLog(message);
        }
    }

    internal static class HostilityChecker
    {
        private static readonly HashSet<string> loggedKeys = new HashSet<string>();

        /// <summary>
        /// The first decisive check wins. Missing, non-human or exempt peds are never hostile, even
        /// when armed. A hostile group, any armed signal, combat or shooting makes the ped hostile.
        /// </summary>
        public static bool IsHostileToPlayer(Config config, Ped member, GangProfile profile, bool isExempt)
        {
            if (member == null || !member.Exists() || member.IsDead || member.IsPlayer)
                return false;

            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, member.Handle))
                return false;

            if (isExempt)
                return false;

            if (IsHostileGroup(profile))
                return true;

            if (IsPedArmedOrShooting(member))
                return true;

            if (member.IsInCombat || member.IsShooting)
                return true;

            // Only the non-hostile result is logged, once per ped handle, because the key set is
            // static and never cleared.
            LogOnce(config, Localization.StringTable.HostilityLogKeyPrefix() + member.Handle.ToString(), string.Format(Localization.StringTable.HostilityLogFormat(), member.Handle));
            return false;
        }

        private static bool IsHostileGroup(GangProfile profile)
        {
            // The group-type comparison ignores case, and a null profile is never hostile.
            return profile != null && string.Equals(profile.GroupType, Localization.StringTable.HostileGroupType(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPedArmedOrShooting(Ped ped)
        {
            // Any one of three signals is enough: a current weapon other than Unarmed, the native
            // armed query with the flag value shown, or the native shooting query.
            if (ped.Weapons != null && ped.Weapons.Current != null && ped.Weapons.Current.Hash != WeaponHash.Unarmed)
                return true;

            if (Function.Call<bool>(Hash.IS_PED_ARMED, ped.Handle, 7))
                return true;

            return Function.Call<bool>(Hash.IS_PED_SHOOTING, ped.Handle);
        }

        private static void LogOnce(Config config, string stateKey, string message)
        {
            // HashSet.Add returns false for a key already present, so each key is written at most
            // once for all callers.
            if (loggedKeys.Add(stateKey))
                DebugUtils.Log(config, message);
        }
    }
}
