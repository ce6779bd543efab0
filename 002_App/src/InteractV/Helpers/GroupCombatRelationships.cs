/*
 * Moves a fight's gang members into temporary augmented relationship groups so the two sides hate
 * each other, then puts each ped back into its original group once the fight is over.
 * BeginInteractionCombatHate sets up the group relations through relationshipWriter and records
 * every moved ped in activeEntries with its original hash. Entries leave activeEntries either
 * through HandoffCombatHateToAutoRevert or through the throttled Cleanup inside Tick, and land in
 * revertEntries, where Tick restores them after a quiet spell or a hard timeout. heldHandles lets
 * callers postpone that restore, the Release and Claim methods finish it early, and
 * RevertAllActive drops all state at once. TacticalConfig holds spacing, speed and cooldown
 * presets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using StateBase = InteractEngine.GTA.Fsm.StateBase;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using Interactions;
using Interactions2;
using Localization;
using Support;

namespace InteractV.Helpers
{
    /// <summary>
    /// All state is static and shared by every interaction; a handle sits in at most one of
    /// activeEntries and revertEntries, because SetPedStock refuses handles found in either and
    /// both handoff paths remove the entry from activeEntries.
    /// </summary>
    public static class CombatRelationshipUtils
    {
        /// <summary>
        /// One moved ped: the group hash to restore, the interaction that moved it, when it was
        /// moved, when combat was last seen near it, and whether getaway logic is skipped when it
        /// is restored.
        /// </summary>
        private class ActorRecord
        {
            public Ped Ped;
            /// <summary>
            /// Read from the game before the ped is switched, so it is the hash written back by
            /// every revert path.
            /// </summary>
            public uint OriginalRelationshipHash;
            public Interaction OwnerInteraction;
            /// <summary>
            /// Game time when the ped was moved; Cleanup won't hand the entry off until
            /// HandoffDelayMs has passed from here.
            /// </summary>
            public int StartTime;
            /// <summary>
            /// Reset at handoff and whenever Tick finds combat within 50 units; the quiet and
            /// hard-cut timers in Tick both count from it.
            /// </summary>
            public int LastSeenTime;
            /// <summary>
            /// Set when the ped was still a leader or ally of its interaction at handoff; such peds
            /// get their group restored but are not passed to getaway logic.
            /// </summary>
            public bool IsProtected;
        }

        /// <summary>
        /// Only same-gang peds within this distance of the fight's centre are pulled in; the nearby
        /// query itself uses 45, so this is the tighter bound.
        /// </summary>
        private const float HateSpreadRadius = 40f;

        /// <summary>
        /// Cleanup does its work at most once per this interval.
        /// </summary>
        private const int CleanupIntervalMs = 2000;

        /// <summary>
        /// Once a revert entry has gone this long without combat near it, Tick restores it even if
        /// its handle is held.
        /// </summary>
        private const int HardCutTimeoutMs = 45000;

        /// <summary>
        /// Tick restores a ped only once LastSeenTime is at least this old, e.g. LastSeenTime 10000
        /// allows restore from game time 12000 on.
        /// </summary>
        private const int RevertQuietMs = 2000;

        /// <summary>
        /// Minimum age of an active entry before Cleanup may move it; younger entries stay even if
        /// their interaction is no longer in PedQuery.gyi.
        /// </summary>
        private const int HandoffDelayMs = 5000;

        /// <summary>
        /// Logs through logConfig, which only BeginInteractionCombatHate sets, so messages use the
        /// config of the most recent fight start.
        /// </summary>
        private static readonly RelationshipWriter relationshipWriter = new RelationshipWriter(delegate (string message)
        {
            DebugUtils.Log(logConfig, message);
        });

        /// <summary>
        /// Peds currently moved for a running fight, keyed by ped handle.
        /// </summary>
        private static readonly Dictionary<int, ActorRecord> activeEntries = new Dictionary<int, ActorRecord>();

        /// <summary>
        /// Peds whose fight has ended and which wait in Tick to get their original group back.
        /// </summary>
        private static readonly Dictionary<int, ActorRecord> revertEntries = new Dictionary<int, ActorRecord>();

        /// <summary>
        /// Handles whose restore Tick postpones until they are released, claimed or cut off by
        /// HardCutTimeoutMs.
        /// </summary>
        private static readonly HashSet<int> heldHandles = new HashSet<int>();

        /// <summary>
        /// Next game time at which Cleanup does work.
        /// </summary>
        private static int nextCleanupTime;

        private static Config logConfig;

        /// <summary>
        /// Marks positive handles as held; a handle with no revert entry is stored anyway and only
        /// affects a later entry for the same handle.
        /// </summary>
        public static void HoldBattleGetawayActors(IEnumerable<int> handles)
        {
            if (handles == null)
                return;

            foreach (int handle in handles)
            {
                if (handle > 0)
                    heldHandles.Add(handle);
            }
        }

        /// <summary>
        /// Ends the hold early: each distinct positive handle is unheld and, if it has a revert
        /// entry, restored at once and sent to getaway logic unless protected, missing or dead;
        /// handles without an entry are only unheld.
        /// </summary>
        public static void ReleaseHeldBattleActors(IEnumerable<int> handles, Config config, bool preferWaitingGetaway = false)
        {
            if (handles == null)
                return;

            foreach (int handle in handles.Where(h => h > 0).Distinct().ToList())
            {
                heldHandles.Remove(handle);
                if (!revertEntries.TryGetValue(handle, out var entry))
                    continue;

                RevertCombatPollution(entry);
                if (!entry.IsProtected && entry.Ped != null && entry.Ped.Exists() && !entry.Ped.IsDead)
                    RefreshBattleActorGetawayLogic(config, entry.Ped, forceGrace: false, preferWaitingGetaway: preferWaitingGetaway);

                revertEntries.Remove(handle);
            }
        }

        /// <summary>
        /// Same as ReleaseHeldBattleActors except that it only restores the group and starts no
        /// getaway logic.
        /// </summary>
        public static void ClaimBattleActorsForAssignedGetaway(IEnumerable<int> handles)
        {
            if (handles == null)
                return;

            foreach (int handle in handles.Where(h => h > 0).Distinct().ToList())
            {
                heldHandles.Remove(handle);
                if (!revertEntries.TryGetValue(handle, out var entry))
                    continue;

                RevertCombatPollution(entry);
                revertEntries.Remove(handle);
            }
        }

        /// <summary>
        /// Appends a fixed suffix to the gang's own group name, so a gang always maps to the same
        /// augmented group name.
        /// </summary>
        private static string GetPededGangRelGroupHash(GangProfile profile)
        {
            return profile.RelationshipGroup + StringTable.alA();
        }

        /// <summary>
        /// False when no affiliations are configured.
        /// </summary>
        private static bool IsPlayerTrackedGang(Config config, GangId gangId)
        {
            return config.PlayerGangAffiliations != null &&
                   config.PlayerGangAffiliations.Contains(gangId);
        }

        /// <summary>
        /// Starts combat hate for a fight between GangA and GangB; nothing is changed unless both
        /// gangs are set, have profiles and have relationship group names.
        /// </summary>
        public static void BeginInteractionCombatHate(Config config, Interaction inter)
        {
            if (config?.GangLoadouts == null || inter == null)
                return;

            if (inter.GangA == GangId.None || inter.GangB == GangId.None)
                return;

            if (!config.GangLoadouts.TryGetValue(inter.GangA, out GangProfile ownerGang) || ownerGang == null)
                return;

            if (!config.GangLoadouts.TryGetValue(inter.GangB, out GangProfile enemyGang) || enemyGang == null)
                return;

            if (string.IsNullOrEmpty(ownerGang.RelationshipGroup) || string.IsNullOrEmpty(enemyGang.RelationshipGroup))
                return;

            inter.EverInCombat = true;

            logConfig = config;

            string ownerAugmentedGroup = GetPededGangRelGroupHash(ownerGang);
            string enemyAugmentedGroup = GetPededGangRelGroupHash(enemyGang);

            // Each augmented group is passed with its gang's base group, then the owner's
            // augmented group is reported against the enemy's augmented and base groups and the
            // enemy's augmented group against the owner's base group.
            relationshipWriter.LinkGroups(ownerAugmentedGroup, ownerGang.RelationshipGroup);
            relationshipWriter.LinkGroups(enemyAugmentedGroup, enemyGang.RelationshipGroup);
            relationshipWriter.ReportRelationship(ownerAugmentedGroup, enemyAugmentedGroup);
            relationshipWriter.ReportRelationship(ownerAugmentedGroup, enemyGang.RelationshipGroup);
            relationshipWriter.ReportRelationship(enemyAugmentedGroup, ownerGang.RelationshipGroup);

            RelationshipLogFormatter.LogRelationMatrix((string d) => DebugUtils.Log(config, d), ownerGang.RelationshipGroup, ownerAugmentedGroup, enemyGang.RelationshipGroup, enemyAugmentedGroup);

            // The hostility flag is true only for a gang listed in PlayerGangAffiliations.
            relationshipWriter.SetGroupHostility(ownerAugmentedGroup, IsPlayerTrackedGang(config, inter.GangA));
            relationshipWriter.SetGroupHostility(enemyAugmentedGroup, IsPlayerTrackedGang(config, inter.GangB));

            // Runs before the group switch below, so the leader's nearby gang mates are already
            // shielded from damage by both the base and the augmented group.
            ApplyToolingToMain(config, inter.LeaderA, inter.GangA, ownerGang.RelationshipGroup, ownerAugmentedGroup);
            ApplyToolingToMain(config, inter.LeaderB, inter.GangB, enemyGang.RelationshipGroup, enemyAugmentedGroup);

            // Leader, allies and nearby gang mates of each side are switched into that side's
            // augmented group.
            foreach (var ped in GetGangMembersForPedHate(config, inter.LeaderA, inter.AlliesA, inter.GangA))
            {
                SetPedStock(config, ped, ownerAugmentedGroup, inter);
            }

            foreach (var ped in GetGangMembersForPedHate(config, inter.LeaderB, inter.AlliesB, inter.GangB))
            {
                SetPedStock(config, ped, enemyAugmentedGroup, inter);
            }
        }

        /// <summary>
        /// Moves all active entries owned by this interaction to revertEntries and returns how many
        /// moved, 0 for null or none. Peds still listed as its leaders or allies are marked
        /// protected, so Tick restores their group but starts no getaway logic for them.
        /// </summary>
        public static int HandoffCombatHateToAutoRevert(Interaction inter)
        {
            if (inter == null)
                return 0;

            var active = new HashSet<int>();
            // Existence is enough here; dead leaders and allies are still collected.
            CollectActivePedHate(inter.LeaderA, active);
            CollectActivePedHate(inter.LeaderB, active);
            if (inter.AlliesA != null)
            {
                foreach (var ally in inter.AlliesA)
                    CollectActivePedHate(ally?.Ped, active);
            }
            if (inter.AlliesB != null)
            {
                foreach (var ally in inter.AlliesB)
                    CollectActivePedHate(ally?.Ped, active);
            }

            List<int> handedOff = null;
            // Handles are gathered first and removed after the loop because the dictionary can't
            // change while it is enumerated.
            foreach (var kvp in activeEntries)
            {
                if (!ReferenceEquals(kvp.Value.OwnerInteraction, inter))
                    continue;

                // Resetting LastSeenTime starts the quiet timer in Tick from the handoff.
                kvp.Value.LastSeenTime = Game.GameTime;
                kvp.Value.IsProtected = active.Contains(kvp.Key);
                revertEntries[kvp.Key] = kvp.Value;
                (handedOff ?? (handedOff = new List<int>())).Add(kvp.Key);
            }

            if (handedOff == null)
                return 0;

            foreach (int handle in handedOff)
                activeEntries.Remove(handle);

            return handedOff.Count;
        }

        /// <summary>
        /// Catches active entries whose interaction ended without a handoff: every
        /// CleanupIntervalMs it moves entries at least HandoffDelayMs old whose owner is not in
        /// PedQuery.gyi, unprotected, to revertEntries. E.g. an entry started at 3000 qualifies
        /// from game time 8000.
        /// </summary>
        private static void Cleanup(Config config)
        {
            // nextCleanupTime only advances on calls that find active entries.
            if (activeEntries.Count == 0)
                return;

            int gameTime = Game.GameTime;
            if (gameTime < nextCleanupTime)
                return;

            nextCleanupTime = gameTime + CleanupIntervalMs;

            List<int> toRecheck = null;
            foreach (var kvp in activeEntries)
            {
                if (gameTime - kvp.Value.StartTime < HandoffDelayMs)
                    continue;
                if (PedQuery.gyi.Contains(kvp.Value.OwnerInteraction))
                    continue;
                (toRecheck ?? (toRecheck = new List<int>())).Add(kvp.Key);
            }

            if (toRecheck == null)
                return;

            foreach (int handle in toRecheck)
            {
                ActorRecord entry = activeEntries[handle];
                entry.LastSeenTime = gameTime;
                entry.IsProtected = false;
                revertEntries[handle] = entry;
                activeEntries.Remove(handle);
            }

            DebugUtils.Log(config, string.Format(StringTable.ala(), toRecheck.Count));
        }

        /// <summary>
        /// Runs Cleanup, then walks revertEntries: missing or dead peds are dropped; others wait
        /// while combat is within 50 units, until RevertQuietMs has passed, and while held. Past
        /// HardCutTimeoutMs only the ped's existence is required.
        /// </summary>
        public static void Tick(Config config)
        {
            Cleanup(config);

            if (revertEntries.Count == 0)
                return;

            var now = Game.GameTime;
            List<int> toRemove = null;

            foreach (var kvp in revertEntries)
            {
                var entry = kvp.Value;
                Ped ped = entry.Ped;

                if (ped == null || !ped.Exists() || ped.IsDead)
                {
                    (toRemove ?? (toRemove = new List<int>())).Add(kvp.Key);
                    continue;
                }

                // E.g. a held ped last seen at 10000 is restored once now exceeds 55000, with the
                // combat and quiet checks skipped.
                bool hardCut = now - entry.LastSeenTime > HardCutTimeoutMs;

                if (!hardCut)
                {
                    // Combat near the ped pushes LastSeenTime forward, so neither the quiet timer
                    // nor the hard cut can fire while fighting goes on around it.
                    if (PedQuery.IsCombatNear(ped.Position, 50f))
                    {
                        entry.LastSeenTime = now;
                        continue;
                    }
                    if (now - entry.LastSeenTime < RevertQuietMs)
                        continue;
                }

                if (!hardCut && heldHandles.Contains(ped.Handle))
                    continue;

                RevertCombatPollution(entry);
                // hardCut is forwarded as forceGrace.
                if (!entry.IsProtected)
                    RefreshBattleActorGetawayLogic(config, ped, hardCut);
                // The hold is dropped after restore so it cannot delay a later entry for the same
                // handle.
                heldHandles.Remove(ped.Handle);
                (toRemove ?? (toRemove = new List<int>())).Add(kvp.Key);
            }

            if (toRemove != null)
            {
                foreach (int handle in toRemove)
                    revertEntries.Remove(handle);
            }
        }

        /// <summary>
        /// Skips players, peds that PedQuery.IsExcludedPed matches, and peds still in an interaction in
        /// PedQuery.gyi, so only free actors are sent to getaway logic.
        /// </summary>
        private static void RefreshBattleActorGetawayLogic(
            Config config,
            Ped ped,
            bool forceGrace = false,
            bool preferWaitingGetaway = false)
        {
            if (ped.IsPlayer)
                return;

            if (PedQuery.IsExcludedPed(ped))
                return;

            if (PedQuery.IsInInteraction(ped, PedQuery.gyi))
                return;

            // forceGrace only picks the logged label; ReleasePed gets the same fixed arguments
            // either way except preferWaitingGetaway.
            DebugUtils.Log(config, string.Format(StringTable.alB(), ped.Handle, forceGrace ? StringTable.alC() : StringTable.alb()));

            PedQuery.ReleasePed(ped, ped.Position, false, false, config, null, VehicleSeat.None, false, false, preferWaitingGetaway, true, true, false, null, false);
        }

        /// <summary>
        /// Restores every tracked ped's original group and empties all three collections without
        /// starting getaway logic; missing or dead peds are just dropped.
        /// </summary>
        public static void RevertAllActive()
        {
            foreach (var kvp in activeEntries)
            {
                var entry = kvp.Value;
                Ped ped = entry.Ped;
                if (ped == null || !ped.Exists() || ped.IsDead)
                    continue;

                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, entry.OriginalRelationshipHash);
            }
            activeEntries.Clear();

            foreach (var kvp in revertEntries)
                RevertCombatPollution(kvp.Value);
            revertEntries.Clear();
            heldHandles.Clear();
        }

        /// <summary>
        /// Writes back the recorded original group; missing or dead peds are skipped, and callers
        /// remove the entry either way.
        /// </summary>
        private static void RevertCombatPollution(ActorRecord entry)
        {
            Ped ped = entry.Ped;
            if (ped == null || !ped.Exists() || ped.IsDead)
                return;

            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, entry.OriginalRelationshipHash);
        }

        /// <summary>
        /// Switches one ped into the side's augmented group and records it. A ped already in either
        /// dictionary is left alone, which keeps its first recorded original hash from being
        /// overwritten by the augmented one.
        /// </summary>
        private static void SetPedStock(Config config, Ped ped, string sharedRelGroupHash, Interaction inter)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                return;

            if (activeEntries.ContainsKey(ped.Handle) || revertEntries.ContainsKey(ped.Handle))
                return;

            // Peds in a disarm or idle animation state, or in a reactive AI state holding off a
            // fight, keep their group.
            if (PedStateRegistry.MatchesState(ped, (StateBase state) =>
            {
                return state is DisarmState || state is IdleAnimationState || state is StateReactiveAI ai && ai.IsHoldingOffFight();
            }))
            {
                return;
            }

            uint originalHash = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
            uint sharedHash = (uint)AtHashValue.FromString(sharedRelGroupHash);

            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle, sharedHash);
            // The ped won't attack friendlies and takes no damage from its original or augmented
            // group, so it stays peaceful toward both sets of group mates.
            Function.Call(Hash.SET_CAN_ATTACK_FRIENDLY, ped.Handle, false, false);
            Function.Call(Hash.SET_ENTITY_CAN_BE_DAMAGED_BY_RELATIONSHIP_GROUP, ped.Handle, false, originalHash);
            Function.Call(Hash.SET_ENTITY_CAN_BE_DAMAGED_BY_RELATIONSHIP_GROUP, ped.Handle, false, sharedHash);

            activeEntries[ped.Handle] = new ActorRecord
            {
                Ped = ped,
                OriginalRelationshipHash = originalHash,
                OwnerInteraction = inter,
                StartTime = Game.GameTime,
                LastSeenTime = Game.GameTime,
            };

            DebugUtils.LogDetailed(config,
                string.Format(StringTable.alc(), ped.Handle, sharedRelGroupHash, originalHash));
        }

        /// <summary>
        /// Changes no group: it only turns off friendly attacks and damage from the base and
        /// augmented groups for same-gang peds within 45 units of the leader, and these peds are
        /// not recorded for revert.
        /// </summary>
        private static void ApplyToolingToMain(Config config, Ped ped, GangId gangEnum, string originalRelGroupHash, string sharedRelGroupHash)
        {
            if (ped == null || !ped.Exists() || ped.IsDead) return;

            uint origHash = (uint)AtHashValue.FromString(originalRelGroupHash);
            uint sharedHash = (uint)AtHashValue.FromString(sharedRelGroupHash);

            int count = 0;
            var centerPos = ped.Position;
            var nearbyPeds = PedQuery.GetNearbyPeds(centerPos, 45f);

            foreach (var otherPed in nearbyPeds)
            {
                if (otherPed == null || !otherPed.Exists() || otherPed.IsDead || otherPed.IsPlayer) continue;

                GangId checkGang = PedQuery.GetGangId(config, otherPed);
                if (checkGang != gangEnum) continue;

                Function.Call(Hash.SET_CAN_ATTACK_FRIENDLY, otherPed.Handle, false, false);
                Function.Call(Hash.SET_ENTITY_CAN_BE_DAMAGED_BY_RELATIONSHIP_GROUP, otherPed.Handle, false, origHash);
                Function.Call(Hash.SET_ENTITY_CAN_BE_DAMAGED_BY_RELATIONSHIP_GROUP, otherPed.Handle, false, sharedHash);

                count++;
            }
            DebugUtils.LogDetailed(config, string.Format(StringTable.alD(), gangEnum, count) + StringTable.ald() + originalRelGroupHash + StringTable.gH() + sharedRelGroupHash);
        }

        /// <summary>
        /// Collects the side's leader, its allies, then same-gang peds on foot within
        /// HateSpreadRadius of the leader, or of the first living ally when the leader is dead or
        /// gone; with neither centre only the leader and allies are returned.
        /// </summary>
        private static List<Ped> GetGangMembersForPedHate(Config config, Ped main, List<Ally> allies, GangId gangEnum)
        {
            var found = new List<Ped>();

            AddGangPedIfEligible(main, found);

            if (allies != null)
            {
                foreach (var ally in allies)
                {
                    AddGangPedIfEligible(ally?.Ped, found);
                }
            }

            var centerPlayer = (main != null && main.Exists() && !main.IsDead)
                ? main
                : (allies != null ? allies.FirstOrDefault(a => a?.Ped != null && a.Ped.Exists() && !a.Ped.IsDead)?.Ped : null);
            if (centerPlayer == null)
                return found;

            var centerPos = centerPlayer.Position;
            var nearbyPeds = PedQuery.GetNearbyPeds(centerPos, 45f);
            float maxDistForSpread = HateSpreadRadius;

            foreach (var otherPed in nearbyPeds)
            {
                if (otherPed == null || !otherPed.Exists() || otherPed.IsDead || !otherPed.IsAlive) continue;
                if (otherPed.IsPlayer || !Function.Call<bool>(Hash.IS_PED_HUMAN, otherPed.Handle)) continue;
                // Peds in vehicles, peds matched by PedQuery.IsExcludedPed and peds already in a running
                // interaction are left out of the spread.
                if (otherPed.IsInVehicle()) continue;
                if (PedQuery.IsExcludedPed(otherPed)) continue;
                if (PedQuery.IsInInteraction(otherPed, PedQuery.gyi)) continue;

                GangId checkGang = PedQuery.GetGangId(config, otherPed);
                if (checkGang != gangEnum) continue;

                float dist = centerPos.DistanceTo(otherPed.Position);
                if (dist > maxDistForSpread) continue;

                AddGangPedIfEligible(otherPed, found);
            }

            return found;
        }

        /// <summary>
        /// Adds a living non-player ped once, matched by handle with a linear scan.
        /// </summary>
        private static void AddGangPedIfEligible(Ped ped, List<Ped> found)
        {
            if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                return;

            if (!found.Any(existing => ped.Handle == existing.Handle))
                found.Add(ped);
        }

        private static void CollectActivePedHate(Ped ped, HashSet<int> active)
        {
            if (ped != null && ped.Exists())
                active.Add(ped.Handle);
        }
    }

    /// <summary>
    /// Distance, speed and cooldown values for tactical spacing. Each static preset builds a new
    /// instance on every access, so changing a returned object affects no other caller.
    /// </summary>
    public class TacticalConfig
    {
        public float PanicDistance = 6.0f;
        public float AttackerEngageDistance = 10.0f;
        public float DefenderRetreatDistance = 20.0f;
        public float StaticTooFarDistance = 15.0f;
        public float StaticTooCloseDistance = 8.0f;
        public float AttackerStopDistance = 7.0f;
        public float StaticIdealDistance = 10.0f;
        public float WalkSpeed = 0.2f;
        public float AttackerSpeed = 0.1f;
        public float PanicSpeed = 1.0f;
        public float SpacingSpeed = 1.2f;
        public int PanicCooldown = 1500;
        public int AttackerCooldown = 4000;
        public int DefenderCooldown = 3000;
        public int StaticFarCooldown = 2500;
        public int StaticCloseCooldown = 2000;
        public int AimCooldown = 4000;
        public int SpacingCooldown = 1500;
        public float PanicRetreatDistance = 4.0f;
        public float DefenderRetreatStepDistance = 15.0f;
        public float StaticAdjustDistance = 3.0f;

        public static TacticalConfig Default => new TacticalConfig();

        /// <summary>
        /// Both cop presets override only distances and speeds; cooldowns keep the defaults.
        /// </summary>
        public static TacticalConfig CopStandoffCordon => new TacticalConfig
        {
            PanicDistance = 2.5f,
            AttackerEngageDistance = 8.0f,
            DefenderRetreatDistance = 6.0f,
            StaticTooFarDistance = 18.0f,
            StaticTooCloseDistance = 12.0f,
            AttackerStopDistance = 3.5f,
            StaticIdealDistance = 15.0f,
            WalkSpeed = 2.0f,
            AttackerSpeed = 2.0f,
            PanicSpeed = 3.0f,
            SpacingSpeed = 2.0f,
            PanicRetreatDistance = 2f,
            DefenderRetreatStepDistance = 5.0f,
            StaticAdjustDistance = 3.0f
        };

        /// <summary>
        /// Differs from CopStandoffCordon by closer static spacing (too far 6, too close 2.5, ideal
        /// 4), slower walk and spacing speeds and a smaller adjust step.
        /// </summary>
        public static TacticalConfig CopAggressive => new TacticalConfig
        {
            PanicDistance = 2.5f,
            AttackerEngageDistance = 8.0f,
            DefenderRetreatDistance = 6.0f,
            StaticTooFarDistance = 6.0f,
            StaticTooCloseDistance = 2.5f,
            AttackerStopDistance = 3.5f,
            StaticIdealDistance = 4.0f,
            WalkSpeed = 1.5f,
            AttackerSpeed = 2.0f,
            PanicSpeed = 3.0f,
            SpacingSpeed = 1.5f,
            PanicRetreatDistance = 2f,
            DefenderRetreatStepDistance = 5.0f,
            StaticAdjustDistance = 1.5f
        };
    }
}
