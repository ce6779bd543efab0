/*
 * Decides each tick whether an interaction should be cancelled. It walks the CancelConditions of
 * the interaction's RuleDef in order and returns the Type of the first one whose evaluator returns
 * true. Evaluate lowercases the type and compares it with StringTable names to pick one evaluator,
 * and unknown or null types never fire. The evaluators read per-condition parameters with
 * defaults, ignore peds that belong to the interaction through IsInteractionPed, and share the
 * interaction's NextPoliceCheckTime throttle, which only IsGroupNearby advances. Two static
 * collections keep state across calls: a set of interaction names already warned about, and a map
 * of first-seen shooting times.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Localization;
using Support;

namespace InteractV.Runtime
{
    /// <summary>
    /// Evaluates whether an interaction should be cancelled based on data-driven
    /// conditions defined in the interaction's RuleDef.
    /// </summary>
    public static class CancelEvaluator
    {
        /// <summary>
        /// Holds each interaction name, or the text "null", that has already been logged as having
        /// no conditions. HashSet.Add returns false on a repeat, so the warning is written once per
        /// name for as long as the process runs.
        /// </summary>
        private static readonly HashSet<string> loggedMissingRules = new HashSet<string>();

        /// <summary>
        /// Checks the interaction's cancel conditions. Returns the type of the first
        /// condition that fired, or null when none did.
        /// </summary>
        public static string Check(Interaction inter, Config config)
        {
            // Callers of this overload only need the type, so the fired condition is discarded.
            ConditionDef unused;
            return Check(inter, config, out unused);
        }

        /// <summary>
        /// Overload that also returns the ConditionDef that fired.
        /// Callers use firedCondition to read per-condition extras.
        /// </summary>
        public static string Check(Interaction inter, Config config, out ConditionDef firedCondition)
        {
            // This is set first so that every return path, including the early ones, leaves
            // firedCondition null unless a condition actually fired.
            firedCondition = null;
            // RuleDef is tested for null before Count is read, so an interaction without a RuleDef
            // does not throw here.
            if (inter.RuleDef == null || inter.RuleDef.CancelConditions.Count == 0)
            {
                string key = (inter.InteractionName ?? "null");
                if (loggedMissingRules.Add(key))
                {
                    DebugUtils.Log(config, "[CancelEvaluator][WARN] Svc=CancelEvaluator Interaction=" + key + " RuleDef=" + ((inter.RuleDef == null) ? "null" : "empty CancelConditions") + " - no cancellation conditions evaluated (once per interaction)");
                }
                return null;
            }

            // Order matters: the first condition that fires wins and later ones are not evaluated
            // that tick. Their side effects, such as advancing the throttle or updating shooting
            // timestamps, are skipped as well.
            foreach (ConditionDef def in inter.RuleDef.CancelConditions)
            {
                if (Evaluate(def, inter, config))
                {
                    firedCondition = def;
                    return def.Type;
                }
            }
            return null;
        }

        // --- Condition evaluators -------------------------------------------

        /// <summary>
        /// Dispatch table: a condition type string → its evaluator.
        /// Matching is case-insensitive.
        /// </summary>
        private static bool Evaluate(ConditionDef condition, Interaction inter, Config config)
        {
            // The comparisons below match only if the StringTable names are lowercase. The
            // null-conditional stops a null Type from throwing, and a null Type is treated as not
            // fired.
            string type = condition.Type?.ToLower();
            if (type == null)
                return false;

            if (type == StringTable.ConditionGroupNearby())
                return IsGroupNearby(condition, inter, config);
            if (type == StringTable.ConditionArmedNearby())
                return IsArmedPedNearby(condition, inter);
            // This negates IsGroupNearby, so anything that makes that return false also makes this
            // fire. That includes a missing groupType and a missing leader. Inside the one-second
            // throttle window it does not fire.
            if (type == StringTable.ConditionNoGroupNearby())
                return Game.GameTime >= inter.NextPoliceCheckTime && !IsGroupNearby(condition, inter, config);
            if (type == StringTable.ConditionViolence())
                return IsViolenceStarted(condition, inter);
            if (type == StringTable.ConditionPlayerTooFar())
                return IsPlayerTooFar(condition, inter);
            if (type == StringTable.ConditionShooting())
                return IsAnyoneShooting(condition, inter);
            if (type == StringTable.ConditionPlayerAiming())
                return IsPlayerAiming(condition, inter);
            if (type == StringTable.ConditionPlayerAggression())
                return IsPlayerAggressive(condition, inter);

            // An unrecognised condition type counts as not fired rather than raising an error.
            return false;
        }

        /// <summary>
        /// Fires when a live, non-player ped that is not in the interaction, within radius (default
        /// 20) of LeaderA, has a gang profile whose GroupType equals groupType, ignoring case. When
        /// the police group type is requested, a ped with no gang profile also matches if the
        /// native ped-type query returns 6 or 27.
        /// </summary>
        private static bool IsGroupNearby(ConditionDef condition, Interaction inter, Config config)
        {
            string groupType = condition.GetString("groupType", "");
            float radius = condition.GetFloat("radius", 20f);
            if (string.IsNullOrEmpty(groupType))
            {
                return false;
            }

            if (inter.LeaderA == null || !inter.LeaderA.Exists())
            {
                return false;
            }

            // Scans run at most once per 1000 ms per interaction. For example, a scan at 5000 sets
            // the next check to 6000, so calls at 5400 return false without scanning, even if a
            // matching ped is present.
            if (Game.GameTime < inter.NextPoliceCheckTime)
            {
                return false;
            }

            inter.NextPoliceCheckTime = Game.GameTime + 1000;
            bool isPolice = string.Equals(groupType, StringTable.GroupTypePolice(), StringComparison.OrdinalIgnoreCase);
            foreach (Ped nearbyPed in PedQuery.GetNearbyPeds(inter.LeaderA.Position, radius))
            {
                if (nearbyPed == null || !nearbyPed.Exists() || nearbyPed.IsDead || !nearbyPed.IsAlive || nearbyPed.IsPlayer || IsInteractionPed(inter, nearbyPed))
                {
                    continue;
                }

                // A ped with a gang profile is judged by that profile alone. A matching GroupType
                // fires, and any other GroupType skips the ped, even when police is requested.
                GangProfile gangProfile = PedQuery.GetGangProfile(config, nearbyPed);
                if (gangProfile != null)
                {
                    if (string.Equals(gangProfile.GroupType, groupType, StringComparison.OrdinalIgnoreCase))
                    {
                        if (isPolice)
                        {
                            DebugUtils.Log(config, $"[CancelEvaluator][WATCH_COP] Match! {inter.InteractionName} cancelled by {gangProfile.GroupType} group ped {nearbyPed.Handle} at {inter.LeaderA.Position.DistanceTo(nearbyPed.Position)}m");
                        }

                        return true;
                    }

                    continue;
                }

                // Peds without a profile are tested by native ped type only when the requested
                // group is police.
                if (!isPolice)
                {
                    continue;
                }

                int pedType = Function.Call<int>(unchecked((Hash)(-70476366192974276L)), nearbyPed.Handle);
                if (pedType == 6 || pedType == 27)
                {
                    DebugUtils.Log(config, $"[CancelEvaluator][WATCH_COP] Match! {inter.InteractionName} cancelled by {pedType} LE ped {nearbyPed.Handle} at {inter.LeaderA.Position.DistanceTo(nearbyPed.Position)}m");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Membership is matched by Handle rather than by object reference, so two different Ped
        /// wrappers for the same entity still count as one member.
        /// </summary>
        private static bool IsInteractionPed(Interaction inter, Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            int handle = ped.Handle;
            if (inter.LeaderA != null && inter.LeaderA.Exists() && inter.LeaderA.Handle == handle)
            {
                return true;
            }

            if (inter.LeaderB != null && inter.LeaderB.Exists() && inter.LeaderB.Handle == handle)
            {
                return true;
            }

            if (inter.AlliesA != null)
            {
                foreach (Ally ally in inter.AlliesA)
                {
                    // A null ally, a null ally Ped, or a ped that no longer exists is skipped
                    // rather than dereferenced.
                    if (((ally != null) ? ally.Ped : null) != null && ally.Ped.Exists() && ally.Ped.Handle == handle)
                    {
                        return true;
                    }
                }
            }

            if (inter.AlliesB != null)
            {
                foreach (Ally ally in inter.AlliesB)
                {
                    if (((ally != null) ? ally.Ped : null) != null && ally.Ped.Exists() && ally.Ped.Handle == handle)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsAnyoneShooting(ConditionDef condition, Interaction inter)
        {
            float radius = condition.GetFloat("radius", 30f);
            if (inter.LeaderA == null || !inter.LeaderA.Exists())
            {
                return false;
            }

            Vector3 position = inter.LeaderA.Position;
            // A box test runs first: ±radius on X and Y and ±10 on Z around LeaderA. For example,
            // with radius 30 at (100,200,10) the box spans (70,170,0) to (130,230,20). Individual
            // peds are scanned only when this test returns true.
            bool bulletsInArea = Function.Call<bool>(unchecked((Hash)(-6857901281004458923L)), position.X - radius, position.Y - radius, position.Z - 10f, position.X + radius, position.Y + radius, position.Z + 10f, true, true);
            bool shooting = false;
            if (bulletsInArea)
            {
                foreach (Ped nearbyPed in PedQuery.GetNearbyPeds(position, radius))
                {
                    if (nearbyPed == null || !nearbyPed.Exists() || nearbyPed.IsDead || nearbyPed.IsPlayer || IsInteractionPed(inter, nearbyPed))
                    {
                        continue;
                    }

                    // Stun-gun fire does not count as shooting.
                    if (nearbyPed.IsShooting && nearbyPed.Weapons.Current.Hash != WeaponHash.StunGun)
                    {
                        shooting = true;
                        break;
                    }
                }
            }

            // If shootingMs is 0 or less, a single tick of shooting fires the condition. Otherwise
            // shooting must persist. With 2000, shooting first seen at 10000 stores that time and
            // returns false, a call at 11500 returns false, and a call at 12000 fires.
            int shootingMs = condition.GetInt("shootingMs", 0);
            if (shootingMs <= 0)
            {
                return shooting;
            }

            // Entries in shootingStartTimes are keyed by the interaction's start time, not by a
            // reference to the interaction.
            int interactionStartTime = inter.InteractionStartTime;
            if (!shooting)
            {
                // Any evaluation with no shooting removes the entry, so the sustained-shooting
                // count restarts from the next shot.
                shootingStartTimes.Remove(interactionStartTime);
                return false;
            }

            int firstSeen;
            if (!shootingStartTimes.TryGetValue(interactionStartTime, out firstSeen))
            {
                shootingStartTimes[interactionStartTime] = Game.GameTime;
                return false;
            }

            return Game.GameTime - firstSeen >= shootingMs;
        }

        /// <summary>
        /// Fires on any dead ally or on either leader being in combat. It also fires when no member
        /// is alive. Otherwise it checks each living member that passes the first native: the
        /// condition fires if that member fails the pairwise native test against every other member
        /// handle.
        /// </summary>
        private static bool IsViolenceStarted(ConditionDef condition, Interaction inter)
        {
            foreach (Ally ally in inter.AlliesA)
            {
                if (ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsDead)
                {
                    return true;
                }
            }

            foreach (Ally ally in inter.AlliesB)
            {
                if (ally.Ped != null && ally.Ped.Exists() && ally.Ped.IsDead)
                {
                    return true;
                }
            }

            if (inter.LeaderA != null && inter.LeaderA.Exists() && inter.LeaderA.IsInCombat)
            {
                return true;
            }

            if (inter.LeaderB != null && inter.LeaderB.Exists() && inter.LeaderB.IsInCombat)
            {
                return true;
            }

            // Collects each existing member once; the set removes duplicates when a ped appears in
            // more than one list.
            HashSet<int> handles = new HashSet<int>();
            if (inter.LeaderA != null && inter.LeaderA.Exists())
            {
                handles.Add(inter.LeaderA.Handle);
            }

            if (inter.LeaderB != null && inter.LeaderB.Exists())
            {
                handles.Add(inter.LeaderB.Handle);
            }

            foreach (Ally ally in inter.AlliesA)
            {
                if (ally.Ped != null && ally.Ped.Exists())
                {
                    handles.Add(ally.Ped.Handle);
                }
            }

            foreach (Ally ally in inter.AlliesB)
            {
                if (ally.Ped != null && ally.Ped.Exists())
                {
                    handles.Add(ally.Ped.Handle);
                }
            }

            List<Ped> alivePeds = new List<Ped>();
            if (inter.LeaderA != null && inter.LeaderA.Exists() && !inter.LeaderA.IsDead)
            {
                alivePeds.Add(inter.LeaderA);
            }

            if (inter.LeaderB != null && inter.LeaderB.Exists() && !inter.LeaderB.IsDead)
            {
                alivePeds.Add(inter.LeaderB);
            }

            foreach (Ally ally in inter.AlliesA)
            {
                if (ally.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                {
                    alivePeds.Add(ally.Ped);
                }
            }

            foreach (Ally ally in inter.AlliesB)
            {
                if (ally.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                {
                    alivePeds.Add(ally.Ped);
                }
            }

            // If every member is dead or gone, the interaction counts as violent.
            if (alivePeds.Count == 0)
            {
                return true;
            }

            foreach (Ped ped in alivePeds)
            {
                if (!Function.Call<bool>((Hash)6944368192628204689UL, ped.Handle))
                {
                    continue;
                }

                bool engagedWithMember = false;
                // The member's own handle is skipped, so a ped is never compared with itself.
                foreach (int memberHandle in handles)
                {
                    if (memberHandle != ped.Handle && Function.Call<bool>(unchecked((Hash)(-4004430328424792840L)), ped.Handle, memberHandle, true))
                    {
                        engagedWithMember = true;
                        break;
                    }
                }

                // This native call runs for every ped that reaches it, whether or not it was
                // engaged with a member, and before the early return.
                Function.Call(unchecked((Hash)(-6400501506836665158L)), ped.Handle);
                if (!engagedWithMember)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fires when the player character is more than maxDistance (default 125) from LeaderA; for
        /// example, 130 &gt; 125 fires. A missing leader never fires.
        /// </summary>
        private static bool IsPlayerTooFar(ConditionDef condition, Interaction inter)
        {
            float maxDistance = condition.GetFloat("maxDistance", 125f);
            if (inter.LeaderA == null || !inter.LeaderA.Exists())
            {
                return false;
            }

            return Game.Player.Character.Position.DistanceTo(inter.LeaderA.Position) > maxDistance;
        }

        private static bool IsArmedPedNearby(ConditionDef condition, Interaction inter)
        {
            float radius = condition.GetFloat("radius", 30f);
            if (inter.LeaderA == null || !inter.LeaderA.Exists())
            {
                return false;
            }

            // This reads the shared throttle but never advances it. It runs while the throttle is
            // open, or on the same tick that IsGroupNearby has just set it.
            if (Game.GameTime < inter.NextPoliceCheckTime && inter.NextPoliceCheckTime - 1000 != Game.GameTime)
            {
                // For example, if IsGroupNearby set the throttle to 6000 at 5000, a call at 5000
                // still scans because 6000 - 1000 equals 5000, while a call at 5400 stops here.
                return false;
            }

            foreach (Ped nearbyPed in PedQuery.GetNearbyPeds(inter.LeaderA.Position, radius))
            {
                if (nearbyPed == null || !nearbyPed.Exists() || nearbyPed.IsDead || nearbyPed.IsPlayer || IsInteractionPed(inter, nearbyPed))
                {
                    continue;
                }

                // Any current weapon other than unarmed or the stun gun counts as armed.
                if (nearbyPed.Weapons.Current.Hash != WeaponHash.Unarmed && nearbyPed.Weapons.Current.Hash != WeaponHash.StunGun)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads only PlayerAimedAtHandle; any nonzero value fires, and the condition's parameters
        /// are not used.
        /// </summary>
        private static bool IsPlayerAiming(ConditionDef condition, Interaction inter)
        {
            return inter.PlayerAimedAtHandle != 0;
        }

        /// <summary>
        /// Checks LeaderA, then LeaderB, then both ally lists, and returns on the first living
        /// member engaged with the player. A missing or dead player never fires.
        /// </summary>
        private static bool IsPlayerAggressive(ConditionDef condition, Interaction inter)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsDead)
            {
                return false;
            }

            if (inter.LeaderA != null && inter.LeaderA.Exists() && !inter.LeaderA.IsDead && PlayerAggressionWith(inter.LeaderA, player))
            {
                return true;
            }

            if (inter.LeaderB != null && inter.LeaderB.Exists() && !inter.LeaderB.IsDead && PlayerAggressionWith(inter.LeaderB, player))
            {
                return true;
            }

            foreach (Ally ally in inter.AlliesA)
            {
                if (ally.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead && PlayerAggressionWith(ally.Ped, player))
                {
                    return true;
                }
            }

            foreach (Ally ally in inter.AlliesB)
            {
                if (ally.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead && PlayerAggressionWith(ally.Ped, player))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether a ped and the player are currently engaged with each other,
        /// in either direction, or the ped is targeting the player.
        /// </summary>
        public static bool PlayerAggressionWith(Ped p, Ped player)
        {
            // Any missing or dead ped on either side means no aggression, so none of the native
            // calls run.
            if (p == null || !p.Exists() || p.IsDead || player == null || !player.Exists() || player.IsDead)
                return false;

            // 1. Ped engaged with the player.
            if (Function.Call<bool>(unchecked((Hash)(-4004430328424792840L)), p.Handle, player.Handle, true))
            {
                // Only this first branch calls the follow-up native on the ped before returning;
                // the remaining checks return without it.
                Function.Call(unchecked((Hash)(-6400501506836665158L)), p.Handle);
                return true;
            }

            // 2. Player engaged with the ped.
            if (Function.Call<bool>(unchecked((Hash)(-4004430328424792840L)), player.Handle, p.Handle, true))
                return true;

            // 3. The ped's targets resolve to the player.
            Entity attacker = Function.Call<Entity>((Hash)3657620061624664524UL, p.Handle);
            // A non-null result that exists and whose Handle equals the player's is required; any
            // other entity does not count.
            if (attacker != null && attacker.Exists() && attacker.Handle == player.Handle)
                return true;

            // A second target lookup through a different native, held to the same handle test
            // against the player.
            attacker = Function.Call<Entity>((Hash)1775519886837546297UL, p.Handle);
            return attacker != null && attacker.Exists() && attacker.Handle == player.Handle;
        }

        // Per-interaction first-fire timestamps for sustained shooting detection.
        private static readonly Dictionary<int, int> shootingStartTimes = new Dictionary<int, int>();
    }
}
