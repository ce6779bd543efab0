/*
 * Derives per-pair interaction ranges from the configured interactions and answers range and
 * eligibility queries for ped pairs, gangs and cops. RebuildRules fills the range tables and the
 * involved-type set. HasRuleForGroup and GetMaxRange call it before every read, so they always see
 * tables built from the current interaction count. BuildPedSnapshots captures each ped's state
 * once per scan so later passes can reuse it. Timed passes, throttled through next-time fields,
 * also do the rest: they put affiliated gang peds into the player's relationship setup, steer
 * allies toward enemy gang peds, and send a cop after a gang ped that killed someone nearby. The
 * remaining methods prune per-handle tracking maps and log only when a tracked value changes.
 */
using System;
using System.Collections.Generic;
using static InteractV.Helpers.PedUtils;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using GTA;
using GTA.Math;
using GTA.Native;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Keeps a per-ped MovementContext and logs the ped's interaction status only when its
        /// summary changes. Direction is sampled once per second: the ped counts as approaching
        /// when it moved at least 0.75 units horizontally since the last sample and that movement
        /// points toward the target. While active, each distinct summary is logged once; a single
        /// inactive log follows when every signal drops.
        /// </summary>
        private void UpdatePedPairInteraction(Ped ped, Ped target, GangId gangId, float distance, bool forced)
        {
            // Contexts are created on demand and keyed by handle; PrunePedTrackers drops them when
            // the handle leaves the live set.
            InteractVScript.MovementContext context;
            if (!pedMoodStates.TryGetValue(ped.Handle, out context))
            {
                context = new InteractVScript.MovementContext();
                pedMoodStates[ped.Handle] = context;
            }

            bool approaching;
            // The first call only records a baseline position and sets the next sample time one
            // second ahead; IsArrived keeps its default until a full second has passed.
            if (!context.IsRunning)
            {
                context.Destination = ped.Position;
                context.Speed = Game.GameTime + 1000;
                context.IsRunning = true;
            }
            else if (Game.GameTime >= context.Speed)
            {
                // Z is zeroed on both vectors so that slopes and stairs do not count as movement
                // or change the direction.
                Vector3 moved = ped.Position - context.Destination;
                moved.Z = 0f;
                Vector3 toTarget = target.Position - context.Destination;
                toTarget.Z = 0f;
                float movedDistance = moved.Length();
                context.IsArrived = false;
                // Both vectors must be non-trivial before Normalize, or the dot product would be
                // meaningless. A ped that moved less than 0.75 units, or whose target sits on the
                // old sample point, is reset to not approaching.
                if (movedDistance >= 0.75f && toTarget.Length() > 0.1f)
                {
                    moved.Normalize();
                    toTarget.Normalize();
                    // The dot of two unit vectors is the cosine of the angle between them, so 0.65
                    // accepts headings within about 49 degrees of the target. Moving straight at
                    // it gives 1.0; moving sideways gives 0.
                    context.IsArrived = Vector3.Dot(moved, toTarget) >= 0.65f;
                }
                // The sample point and timer move forward on every sample, so each comparison
                // covers only the last second of travel.
                context.Destination = ped.Position;
                context.Speed = Game.GameTime + 1000;
            }
            // Between samples this reuses the last computed flag, so the value stays the same for
            // up to one second.
            approaching = context.IsArrived;
            bool approachable = CanBeApproached(ped);
            bool taskActive = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, ped.Handle, 178);
            bool inCombat = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, target.Handle);
            Models.Interaction interaction = PedQuery.GetInteraction(ped);
            bool hasState = PedStateRegistry.TryGetStateName(ped, out string stateName, null);
            PedStateMachine stateMachine = hasState ? PedStateRegistry.GetStateMachine(ped) : null;
            string stateLabel = ((stateMachine != null) ? stateMachine.CurrentState?.DisplayName : null) ?? StringTable.TextSlot104();
            string interactionLabel = ((interaction != null) ? interaction.InteractionName : null) ?? StringTable.TextSlot104();
            string stateNameLabel = (hasState ? (stateName ?? StringTable.TextSlot959()) : StringTable.TextSlot104());
            string summary = string.Format(StringTable.TextSlot1368(), approaching, approachable, taskActive) + string.Format(StringTable.TextSlot1369(), inCombat, forced, interactionLabel) + StringTable.TextSlot1370() + stateNameLabel + StringTable.TextSlot1371() + stateLabel;
            // Any single signal keeps the ped active. The forced flag alone is enough, even for a
            // ped that is standing still and idle.
            bool active = approaching || approachable || taskActive || inCombat || forced || interaction != null || hasState;
            // The summary is compared with ordinal equality against the last one stored in Mode,
            // so a ped whose state stays the same does not log on every tick. The log line carries
            // more detail than the summary it is keyed on.
            if (active && !string.Equals(summary, context.Mode, StringComparison.Ordinal))
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1372(), new object[] { ped.Handle, gangId, distance }) + string.Format(StringTable.TextSlot1373(), approaching, approachable) + string.Format(StringTable.TextSlot1374(), taskActive, inCombat, forced) + StringTable.TextSlot1375() + interactionLabel + StringTable.TextSlot1376() + stateNameLabel + StringTable.TextSlot1377() + stateLabel + StringTable.TextSlot748());
                context.Mode = summary;
                return;
            }
            // Mode being non-null means an active summary was logged earlier, so the inactive
            // message is written once per transition and not on every idle tick.
            if (!active && context.Mode != null)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1378(), new object[] { ped.Handle, gangId, distance }));
                context.Mode = null;
            }
        }

        /// <summary>
        /// Removes mood contexts for handles missing from liveHandles. The early return on an empty
        /// map skips the scan entirely.
        /// </summary>
        private void PrunePedTrackers(HashSet<int> liveHandles)
        {
            if (pedMoodStates.Count == 0)
            {
                return;
            }

            // Stale keys are gathered first because removing from a Dictionary while enumerating
            // its Keys throws InvalidOperationException. The list is only allocated when at least
            // one stale key exists.
            List<int> staleHandles = null;
            foreach (int handle in pedMoodStates.Keys)
            {
                if (!liveHandles.Contains(handle))
                {
                    (staleHandles ?? (staleHandles = new List<int>())).Add(handle);
                }
            }
            if (staleHandles == null)
            {
                return;
            }
            foreach (int handle in staleHandles)
            {
                pedMoodStates.Remove(handle);
            }
        }

        /// <summary>
        /// Drops dialogue keys for handles no longer live and releases each one's task state.
        /// Removal is deferred to a second loop for the same enumeration reason as
        /// PrunePedTrackers.
        /// </summary>
        private void PruneLabelledPeds(HashSet<int> liveHandles)
        {
            List<int> staleHandles = null;
            foreach (int handle in pedDialogueKeys.Keys)
            {
                if (!liveHandles.Contains(handle))
                {
                    (staleHandles ?? (staleHandles = new List<int>())).Add(handle);
                }
            }
            if (staleHandles == null)
            {
                return;
            }
            foreach (int handle in staleHandles)
            {
                pedDialogueKeys.Remove(handle);
                // The handle may already belong to a despawned entity; ReleasePedTask checks
                // existence itself, so calling it for every stale key is harmless.
                ReleasePedTask(handle);
            }
        }
        /// <summary>
        /// Undoes script setup on a ped that is still alive and approachable. Handle 0 and missing,
        /// dead or non-approachable peds are left untouched.
        /// </summary>
        private void ReleasePedTask(int handle)
        {
            if (handle == 0)
            {
                return;
            }

            Ped ped = Entity.FromHandle(handle) as Ped;
            if (!(ped == null) && ped.Exists() && !ped.IsDead)
            {
                if (!CanBeApproached(ped))
                {
                    return;
                }
                // Clearing this config flag and the combat start time together keeps
                // combatStartTimes from holding an entry for a ped the script has let go.
                Function.Call(Hash.SET_PED_CONFIG_FLAG, handle, 183, false);
                combatStartTimes.Remove(handle);
                DebugUtils.Log(config, string.Format(StringTable.TextSlot1379(), handle) + StringTable.TextSlot1380());
                return;
            }
            return;
        }
        /// <summary>
        /// Logs a group change only when the new value differs by string equality, so repeated
        /// calls with the same group stay silent. A null group counts as a distinct value.
        /// </summary>
        private void SetLastPedGroup(string group)
        {
            if (group == lastPedGroup)
            {
                return;
            }
            lastPedGroup = group;
            DebugUtils.Log(config, StringTable.TextSlot1381() + group);
        }
        /// <summary>
        /// Mirrors SetLastPedGroup for the player's group, with its own stored value and log
        /// prefix.
        /// </summary>
        private void SetLastPlayerGroup(string group)
        {
            if (group == lastPlayerGroup)
            {
                return;
            }
            lastPlayerGroup = group;
            DebugUtils.Log(config, StringTable.TextSlot1382() + group);
        }
        /// <summary>
        /// Null or empty keys map to one shared fallback entry before lowercasing. This lets rules
        /// and lookups with missing types meet under the same key, and ToLowerInvariant makes
        /// matching independent of case and culture.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            return (string.IsNullOrEmpty(key) ? StringTable.TextSlot745() : key).ToLowerInvariant();
        }
        /// <summary>
        /// The key is ordered: ("A","b") and ("b","A") produce different strings. GetMaxRange
        /// therefore probes both orders, building the same keys with the same separator.
        /// </summary>
        private static string MakePairKey(string first, string second)
        {
            return NormalizeKey(first) + StringTable.TextSlot2() + NormalizeKey(second);
        }

        /// <summary>
        /// Builds the range tables from config.Interactions. All ranges are stored squared so
        /// callers can compare them against squared distances. A rule's sides decide its table:
        /// sides that match anything become a range for every pair, a side left open keys the range
        /// by the other side's type, and two concrete sides key it by pair and group relation. For
        /// each key only the largest range is kept.
        /// </summary>
        private void RebuildRules()
        {
            int interactionCount;
            List<string> anyGroupEntries;
            List<string> sameGroupEntries;
            List<string> differentGroupEntries;

            // The cache is keyed only on the number of interactions. ruleCacheInteractionCount holds
            // the count from the last rebuild, so edits that keep the count the same keep the old
            // tables.
            if (ruleCacheInteractionCount == (interactionCount = config?.Interactions?.Count ?? 0)) return;
            anyGroupRanges.Clear();
            sameGroupRanges.Clear();
            differentGroupRanges.Clear();
            openSideARanges.Clear();
            openSideBRanges.Clear();
            involvedTypes.Clear();
            hasUnrestrictedRule = false;
            unrestrictedRange = 0f;
            if (config?.Interactions != null)
            {
                foreach (InteractionDefinition interactionDefinition in config.Interactions)
                {
                    if (interactionDefinition == null)
                    {
                        continue;
                    }
                    if (interactionDefinition.Matches == null)
                    {
                        continue;
                    }
                    // An interaction is skipped when it has the first start condition and lacks
                    // the second; it is kept if it has both, or neither.
                    bool excluded = interactionDefinition.HasStartCondition(StringTable.TextSlot1383());
                    bool included = interactionDefinition.HasStartCondition(StringTable.TextSlot1384());
                    if (excluded && !included)
                    {
                        continue;
                    }
                    ConditionDef startCondition = interactionDefinition.GetStartCondition(StringTable.TextSlot1356());
                    // The range comes from the named start condition, falling back to 30 when the
                    // condition or its value is missing. For example, 30 becomes 900 after
                    // squaring.
                    float range = ((startCondition != null) ? startCondition.GetFloat(StringTable.TextSlot1357(), 30f) : 30f);
                    float rangeSquared = range * range;
                    foreach (MatchRule matchRule in interactionDefinition.Matches)
                    {
                        if (matchRule == null)
                        {
                            continue;
                        }
                        // Rules that allow dead peds put only their TypeA into involvedTypes and
                        // never add a range. A dead ped then counts for HasRuleForGroup-style
                        // checks but widens no pair range.
                        if (matchRule.AllowDead)
                        {
                            if (!string.IsNullOrEmpty(matchRule.TypeA))
                            {
                                involvedTypes.Add(NormalizeKey(matchRule.TypeA));
                            }
                            continue;
                        }
                        bool anyA;
                        string typeA = ResolveGroupType(matchRule.TypeA, matchRule.GroupA, out anyA);
                        bool anyB;
                        string typeB = ResolveGroupType(matchRule.TypeB, matchRule.GroupB, out anyB);
                        // A side that names a group whose reference is not found in GangLoadouts
                        // resolves to null without matchesAny. Such a rule is treated like one
                        // that matches every pair.
                        if ((!anyA && typeA == null) || (!anyB && typeB == null))
                        {
                            hasUnrestrictedRule = true;
                            // unrestrictedRange keeps the largest squared range among rules that apply to
                            // every pair.
                            unrestrictedRange = Math.Max(unrestrictedRange, rangeSquared);
                            continue;
                        }
                        if (anyA && anyB)
                        {
                            hasUnrestrictedRule = true;
                            unrestrictedRange = Math.Max(unrestrictedRange, rangeSquared);
                            continue;
                        }
                        // Only side A is open, so the range is keyed by typeB alone. GetMaxRange
                        // checks the open-side tables against both of the pair's types, so the
                        // pair's order does not matter.
                        if (anyA)
                        {
                            AddMaxRange(openSideARanges, typeB, rangeSquared);
                            involvedTypes.Add(typeB);
                            continue;
                        }
                        if (anyB)
                        {
                            AddMaxRange(openSideBRanges, typeA, rangeSquared);
                            involvedTypes.Add(typeA);
                            continue;
                        }
                        string pairKey = MakePairKey(typeA, typeB);
                        // SameGroup wins when both flags are set. A rule with neither flag goes to
                        // anyGroupRanges, which GetMaxRange consults for every pair.
                        if (matchRule.SameGroup)
                        {
                            AddMaxRange(sameGroupRanges, pairKey, rangeSquared);
                        }
                        else if (matchRule.DifferentGroup)
                        {
                            AddMaxRange(differentGroupRanges, pairKey, rangeSquared);
                        }
                        else
                        {
                            AddMaxRange(anyGroupRanges, pairKey, rangeSquared);
                        }
                        involvedTypes.Add(typeA);
                        involvedTypes.Add(typeB);
                    }
                }
            }
            // The count is stored only after a full rebuild, so a rebuild that threw partway would
            // run again on the next query.
            ruleCacheInteractionCount = interactionCount;
            // The three pair tables are formatted for the log with square roots, turning the
            // stored squared values back into plain ranges. For example, 900 is logged as 30. The
            // open-side tables log their keys only.
            anyGroupEntries = new List<string>();
            using (Dictionary<string, float>.Enumerator enumerator = anyGroupRanges.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, float> entry = enumerator.Current;
                    anyGroupEntries.Add(string.Format(StringTable.TextSlot1385(), entry.Key, (float)Math.Sqrt((double)entry.Value)));
                }
            }
            sameGroupEntries = new List<string>();
            using (Dictionary<string, float>.Enumerator enumerator = sameGroupRanges.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, float> entry = enumerator.Current;
                    sameGroupEntries.Add(string.Format(StringTable.TextSlot1385(), entry.Key, (float)Math.Sqrt((double)entry.Value)));
                }
            }
            differentGroupEntries = new List<string>();
            using (Dictionary<string, float>.Enumerator enumerator = differentGroupRanges.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, float> entry = enumerator.Current;
                    differentGroupEntries.Add(string.Format(StringTable.TextSlot1385(), entry.Key, (float)Math.Sqrt((double)entry.Value)));
                }
            }
            DebugUtils.Log(config, StringTable.TextSlot1386() + string.Join(StringTable.TextSlot153(), anyGroupEntries) + StringTable.TextSlot1387() + string.Join(StringTable.TextSlot153(), sameGroupEntries) + StringTable.TextSlot1388() + string.Join(StringTable.TextSlot153(), differentGroupEntries) + StringTable.TextSlot1389() + string.Join(StringTable.TextSlot153(), openSideARanges.Keys) + StringTable.TextSlot1390() + string.Join(StringTable.TextSlot153(), openSideBRanges.Keys) + StringTable.TextSlot1391() + string.Format(StringTable.TextSlot1392(), hasUnrestrictedRule, interactionCount));
        }
        /// <summary>
        /// Keeps the larger of the existing and new values for a key. A first insert always
        /// succeeds, so zero or negative ranges are stored if nothing larger exists.
        /// </summary>
        private static void AddMaxRange(Dictionary<string, float> ranges, string key, float value)
        {
            float existing;
            if (!ranges.TryGetValue(key, out existing) || value > existing)
            {
                ranges[key] = value;
            }
        }

        /// <summary>
        /// A concrete type takes precedence over a group reference. Only when both are empty is
        /// matchesAny set and null returned. A group reference that cannot be resolved returns null
        /// with matchesAny false, and RebuildRules handles that case separately.
        /// </summary>
        private string ResolveGroupType(string type, string group, out bool matchesAny)
        {
            matchesAny = false;
            if (!string.IsNullOrEmpty(type))
            {
                return NormalizeKey(type);
            }
            if (string.IsNullOrEmpty(group))
            {
                matchesAny = true;
                return null;
            }
            // Group references are matched against profile RefName without regard to case. The
            // first matching profile in the dictionary's enumeration order wins if several share a
            // name.
            string groupType = FindGroupTypeByRef(group);
            if (groupType == null)
            {
                return null;
            }
            return NormalizeKey(groupType);
        }
        private string FindGroupTypeByRef(string refName)
        {
            if (config?.GangLoadouts == null)
            {
                return null;
            }
            foreach (GangProfile gangProfile in config.GangLoadouts.Values)
            {
                if (gangProfile != null)
                {
                    if (string.Equals(gangProfile.RefName, refName, StringComparison.OrdinalIgnoreCase))
                    {
                        // A matching profile with no GroupType still resolves, to the same
                        // fallback key NormalizeKey uses for empty input.
                        return gangProfile.GroupType ?? StringTable.TextSlot745();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Answers whether any rule could involve a ped of this group type. It is true for any
        /// group once an all-pairs rule or an open-side-A rule exists; otherwise the normalized
        /// type must appear in involvedTypes.
        /// </summary>
        private bool HasRuleForGroup(string groupType)
        {
            RebuildRules();
            return hasUnrestrictedRule || openSideARanges.Count > 0 || involvedTypes.Contains(NormalizeKey(groupType));
        }

        /// <summary>
        /// Returns the largest squared range any rule allows for this pair, or 0 when none applies.
        /// Any rule that applies to all pairs short-circuits everything else. Example: a same-group
        /// rule stored under "x" separator "y" with range 20 yields 400 for
        /// GetMaxRange("Y","X",true,false) through the reverse key, and 0 when sameGroup is false.
        /// </summary>
        private float GetMaxRange(string typeA, string typeB, bool sameGroup, bool differentGroup)
        {
            RebuildRules();
            if (hasUnrestrictedRule)
            {
                return unrestrictedRange;
            }
            // Types are normalized here the same way as in RebuildRules, so null types look up the
            // shared fallback key.
            string keyA = NormalizeKey(typeA);
            string keyB = NormalizeKey(typeB);
            string forwardKey = keyA + StringTable.TextSlot2() + keyB;
            string reverseKey = keyB + StringTable.TextSlot2() + keyA;
            float maxRange = 0f;
            float value;
            if (anyGroupRanges.TryGetValue(forwardKey, out value))
            {
                maxRange = Math.Max(maxRange, value);
            }
            if (anyGroupRanges.TryGetValue(reverseKey, out value))
            {
                maxRange = Math.Max(maxRange, value);
            }
            // Same-group and different-group ranges count only when the caller says the pair fits;
            // anyGroupRanges applies either way.
            if (sameGroup)
            {
                if (sameGroupRanges.TryGetValue(forwardKey, out value))
                {
                    maxRange = Math.Max(maxRange, value);
                }
                if (sameGroupRanges.TryGetValue(reverseKey, out value))
                {
                    maxRange = Math.Max(maxRange, value);
                }
            }
            if (differentGroup)
            {
                if (differentGroupRanges.TryGetValue(forwardKey, out value))
                {
                    maxRange = Math.Max(maxRange, value);
                }
                if (differentGroupRanges.TryGetValue(reverseKey, out value))
                {
                    maxRange = Math.Max(maxRange, value);
                }
            }
            // Open-side tables are keyed by a single type and are checked against both types of
            // the pair, whichever side was left open in the rule.
            if (openSideARanges.TryGetValue(keyA, out value))
            {
                maxRange = Math.Max(maxRange, value);
            }
            if (openSideARanges.TryGetValue(keyB, out value))
            {
                maxRange = Math.Max(maxRange, value);
            }
            if (openSideBRanges.TryGetValue(keyA, out value))
            {
                maxRange = Math.Max(maxRange, value);
            }
            if (openSideBRanges.TryGetValue(keyB, out value))
            {
                maxRange = Math.Max(maxRange, value);
            }
            return maxRange;
        }

        /// <summary>
        /// Produces one snapshot per input slot, in the same order, so index i of the result
        /// describes peds[i]. Null or missing peds still get a snapshot with exists false and a
        /// zero position rather than being skipped.
        /// </summary>
        private InteractVScript.PedSnapshot[] BuildPedSnapshots(Ped[] peds, bool checkCandidates)
        {
            InteractVScript.PedSnapshot[] snapshots = new InteractVScript.PedSnapshot[peds.Length];
            for (int index = 0; index < peds.Length; index++)
            {
                Ped ped = peds[index];
                bool exists = ped != null && ped.Exists();
                bool isDead = exists && ped.IsDead;
                // The living-human check gates the costlier per-ped queries below. Dead, player
                // and non-human peds get GangId.None, no profile and false flags.
                bool isLivingHuman = exists && !ped.IsPlayer && ped.IsAlive && Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle);
                bool isTracked = exists && IsPedTracked(ped);
                bool inSuitableVehicle = exists && IsInSuitableVehicle(ped);
                bool isEligible = exists && IsEligibleForInteraction(ped);
                GangId gangId = (isLivingHuman ? PedQuery.GetGangId(config, ped) : GangId.None);
                GangProfile gangProfile = ((gangId != GangId.None && config.GangLoadouts.TryGetValue(gangId, out var profile)) ? profile : null);
                // Candidate checks only run when the caller asks for them; otherwise isCandidate
                // stays false for every ped.
                bool isCandidate = checkCandidates && isLivingHuman && PedQuery.IsInteractionCandidate(ped, config, false, false);
                // Dead peds always count as having a rule, since dead-ped rules are recorded by
                // type only. Living peds without a gang profile are tested under the fallback
                // group key.
                bool hasRule = exists && (isDead || HasRuleForGroup(gangProfile?.GroupType ?? StringTable.TextSlot745()));
                bool inVehicle = isLivingHuman && ped.IsInVehicle();
                bool usingScenario = isLivingHuman && Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
                bool isMale = isLivingHuman && Function.Call<bool>(Hash.IS_PED_MALE, ped.Handle);
                snapshots[index] = new InteractVScript.PedSnapshot(ped, (!exists) ? Vector3.Zero : ped.Position, exists, isDead, isLivingHuman, isTracked, inSuitableVehicle, isEligible, isCandidate, hasRule, gangId, gangProfile, inVehicle, usingScenario, isMale);
            }
            return snapshots;
        }

        /// <summary>
        /// Returns the largest configured start range in plain units, not squared, and never less
        /// than 30, even when every interaction configures a smaller range. The same include and
        /// exclude filter as RebuildRules applies.
        /// </summary>
        private float GetMaxScanRange()
        {
            float maxRange = 30f;
            if (config?.Interactions == null)
            {
                return maxRange;
            }
            foreach (InteractionDefinition interactionDefinition in config.Interactions)
            {
                if (interactionDefinition == null)
                {
                    continue;
                }
                bool excluded = interactionDefinition.HasStartCondition(StringTable.TextSlot1383());
                bool included = interactionDefinition.HasStartCondition(StringTable.TextSlot1384());
                if (excluded && !included)
                {
                    continue;
                }
                float range = interactionDefinition.GetStartCondition(StringTable.TextSlot1356())?.GetFloat(StringTable.TextSlot1357(), 30f) ?? 30f;
                if (range > maxRange)
                {
                    maxRange = range;
                }
            }
            return maxRange;
        }
        /// <summary>
        /// Runs at most every 500 ms. Among non-player peds within 60 units that are fighting the
        /// player, those from a gang in PlayerGangAffiliations and not carrying the managed
        /// decorator have their tasks cleared and ally protection applied. Each one is then sent
        /// against the nearest active enemy gang ped, if one exists.
        /// </summary>
        private void ProtectPlayerAllies()
        {
            if (Game.GameTime < nextGangScanTime)
            {
                return;
            }
            // The next scan time is set before the player and config checks, so even an early
            // return waits the full interval.
            nextGangScanTime = Game.GameTime + 500;
            Ped character = Game.Player?.Character;
            if (character == null || !character.Exists() || character.IsDead)
            {
                return;
            }

            if (config?.PlayerGangAffiliations == null || config.PlayerGangAffiliations.Count == 0)
            {
                return;
            }
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds(character.Position, 60f);
            if (nearbyPeds == null)
            {
                return;
            }
            // The hash of a fixed group name is computed once per pass. It is used only in the
            // diagnostics, to query relationships both ways against each ped's own group.
            uint playerGroupHash = (uint)AtHashValue.FromString(StringTable.TextSlot749());
            foreach (Ped ped in nearbyPeds)
            {
                if (!((ped == null) || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    && Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped.Handle, character.Handle))
                {
                    GangId gangId = PedQuery.GetGangId(config, ped);
                    bool isAffiliated = gangId != GangId.None && config.PlayerGangAffiliations.Contains(gangId);
                    // HashSet.Add returns true only the first time a handle is seen, so the
                    // detailed diagnostic is written once per ped while its handle stays in
                    // lockedPedIds.
                    if (lockedPedIds.Add(ped.Handle))
                    {
                        uint pedGroupHash = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
                        DebugUtils.Log(config, string.Format(StringTable.TextSlot1421(), new object[]
                        {
                        ped.Handle,
                        gangId,
                        isAffiliated,
                        ped.Model.Hash
                        }) + string.Format(StringTable.TextSlot1422(), new object[]
                        {
                        pedGroupHash,
                        Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_GROUPS, new InputArgument[]
                        {
                        pedGroupHash,
                        playerGroupHash
                        })
                        }) + string.Format(StringTable.TextSlot1423(), new object[]
                        {
                        Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_GROUPS, new InputArgument[]
                        {
                        playerGroupHash,
                        pedGroupHash
                        })
                        }) + string.Format(StringTable.TextSlot1424(), activeTargetIds.Contains(ped.Handle)) + string.Format(StringTable.TextSlot1425(), PedQuery.IsScriptControlled(ped)) + string.Format(StringTable.TextSlot1426(), PedQuery.HasDecorator(ped, PedQuery.ManagedDecorator)) + string.Format(StringTable.TextSlot1427(), ped.Position.DistanceTo(character.Position)));
                    }
                    // Peds carrying the managed decorator are skipped so that peds in a script-run
                    // interaction keep their tasks.
                    if (isAffiliated && !PedQuery.HasDecorator(ped, PedQuery.ManagedDecorator))
                    {
                        Function.Call(Hash.CLEAR_PED_TASKS, ped.Handle);
                        ApplyPlayerAllyProtection(ped);
                        Ped enemy = FindNearestEnemyGangPed(ped);
                        if (!(enemy == null))
                        {
                            TaskCombatPed(config, ped, enemy, 16, null, StringTable.TextSlot1428());
                            DebugUtils.LogDetailed(config, string.Format(StringTable.TextSlot1429(), gangId, ped.Handle, enemy.Handle) + string.Format(StringTable.TextSlot1430(), PedQuery.GetGangId(config, enemy), ped.Position.DistanceTo(enemy.Position)));
                        }
                        else
                        {
                            DebugUtils.LogDetailed(config, string.Format(StringTable.TextSlot1431(), gangId, ped.Handle, ped.Position.DistanceTo(character.Position)));
                        }
                    }
                }
            }
            // Handles whose entities no longer exist are dropped after each pass, so a reused
            // handle can be logged again later.
            lockedPedIds.RemoveWhere((int handle) => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle));
        }
        /// <summary>
        /// Finds the closest living, human, non-scripted ped within 35 units whose gang is not one
        /// of the player's affiliations. The ped's profile GroupType must also match a fixed value,
        /// and it must be fighting, shooting or armed. Returns null for a missing ally, no
        /// affiliations or no match.
        /// </summary>
        private Ped FindNearestEnemyGangPed(Ped ally)
        {
            if (ally == null || !ally.Exists() || config?.PlayerGangAffiliations == null)
            {
                return null;
            }
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds(ally.Position, 35f);
            if (nearbyPeds == null)
            {
                return null;
            }
            Ped result = null;
            float nearestDistance = float.MaxValue;
            foreach (Ped ped in nearbyPeds)
            {
                if (ped != null
                    && ped.Exists()
                    && ped.IsAlive
                    && !ped.IsPlayer
                    && ped.Handle != ally.Handle
                    && Function.Call<bool>(Hash.IS_PED_HUMAN, ped.Handle)
                    && !PedQuery.IsScriptControlled(ped))
                {
                    GangId gangId = PedQuery.GetGangId(config, ped);
                    if (!(gangId == GangId.None) && !config.PlayerGangAffiliations.Contains(gangId))
                    {
                        GangProfile gangProfile = PedQuery.GetGangProfile(config, ped);
                        if (gangProfile != null && string.Equals(gangProfile.GroupType, StringTable.TextSlot711(), StringComparison.OrdinalIgnoreCase)
                            && (ped.IsInCombat || Function.Call<bool>(Hash.IS_PED_SHOOTING, ped.Handle) || Function.Call<bool>(Hash.IS_PED_ARMED, ped.Handle, 7)))
                        {
                            float distance = ally.Position.DistanceTo(ped.Position);
                            // Only strictly closer peds replace the current pick, so on equal
                            // distance the earlier ped in the array is kept.
                            if (!(distance >= nearestDistance))
                            {
                                nearestDistance = distance;
                                result = ped;
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Every 3 s, gives each affiliated gang ped within 80 units of the player its profile's
        /// relationship group, ally protection and combat attributes. A handle is handled once and
        /// then remembered in activeTargetIds.
        /// </summary>
        private void ApplyGangRelationships()
        {
            if (Game.GameTime < nextGangRelationTime)
            {
                return;
            }
            nextGangRelationTime = Game.GameTime + 3000;
            Ped character = Game.Player.Character;
            if (character == null || !character.Exists())
            {
                return;
            }
            if (((config != null) ? config.PlayerGangAffiliations : null) == null || config.PlayerGangAffiliations.Count == 0)
            {
                return;
            }
            bool changed = false;
            Ped[] nearbyPeds = PedQuery.GetNearbyPeds(character.Position, 80f);
            if (nearbyPeds != null)
            {
                foreach (Ped ped in nearbyPeds)
                {
                    // Peds already in activeTargetIds are skipped, so relationship setup runs once
                    // per handle until that handle is pruned.
                    if (!((ped == null) || !ped.Exists() || ped.IsDead || ped.IsPlayer) && !activeTargetIds.Contains(ped.Handle))
                    {
                        GangId gangId = PedQuery.GetGangId(config, ped);
                        if (gangId == GangId.None || !config.PlayerGangAffiliations.Contains(gangId))
                        {
                            continue;
                        }
                        GangProfile profile;
                        if (config.GangLoadouts == null || !config.GangLoadouts.TryGetValue(gangId, out profile))
                        {
                            profile = null;
                        }
                        // The group is read before and after the change so the log shows both.
                        // Without a profile only protection and combat attributes apply, and the
                        // group usually stays the same.
                        uint previousGroup = Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle);
                        if (profile != null)
                        {
                            ApplyGangRelationship(ped, profile);
                        }
                        ApplyPlayerAllyProtection(ped);
                        ApplyGangCombatAttributes(ped);
                        activeTargetIds.Add(ped.Handle);
                        changed = true;
                        DebugUtils.Log(config, string.Format(StringTable.TextSlot1432(), new object[]
                        {
                        ped.Handle,
                        ped.Model.Hash,
                        gangId,
                        previousGroup,
                        Function.Call<uint>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle),
                        profile?.RelationshipGroup ?? StringTable.TextSlot1433()
                        }));
                    }
                }
            }
            // The affiliation set is refreshed only when at least one ped was changed in this
            // pass.
            if (changed)
            {
                EnsureAffiliationSet();
            }
            // Pruning by DOES_ENTITY_EXIST lets a handle reused for a new ped be processed again.
            activeTargetIds.RemoveWhere((int handle) => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle));
        }
        /// <summary>
        /// Looks for a dead ped near the player killed by another gang ped and sends the nearest
        /// free cop to start the configured interaction against the killer. At most one cop is
        /// dispatched per call, and the interaction's Cooldown limits how often the same killer
        /// triggers one.
        /// </summary>
        private void RequestCopResponse()
        {
            InteractionDefinition interactionDefinition = FindInteractionDefinition(StringTable.TextSlot1297());
            if (interactionDefinition == null)
            {
                return;
            }

            Ped character = Game.Player.Character;
            if (character == null || !character.Exists())
            {
                return;
            }

            Ped[] nearbyPeds = PedQuery.GetNearbyPeds(character.Position, config.PedScanRadius);
            if (nearbyPeds == null)
            {
                return;
            }

            foreach (Ped ped in nearbyPeds)
            {
                if ((ped != null) && ped.Exists() && ped.IsDead)
                {
                    int killerHandle = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, ped.Handle);
                    // Kills by the player and a source of 0 or less are ignored.
                    if (killerHandle > 0 && killerHandle != character.Handle)
                    {
                        int lastCallTime;
                        // The cooldown is stored per killer handle in game milliseconds. A killer
                        // with no entry is always eligible. With Cooldown 10000, a call at 5000
                        // blocks the same killer until GameTime reaches 15000.
                        if (!copCallCooldowns.TryGetValue(killerHandle, out lastCallTime) || Game.GameTime - lastCallTime >= interactionDefinition.Cooldown)
                        {
                            // The killer must be one of the peds already scanned near the player;
                            // a killer outside the scan radius is not looked up further.
                            Ped killer = null;
                            foreach (Ped candidate in nearbyPeds)
                            {
                                if (candidate != null && candidate.Exists() && candidate.Handle == killerHandle)
                                {
                                    killer = candidate;
                                    break;
                                }
                            }
                            if (!((killer == null) || !killer.Exists() || killer.IsDead || killer.IsPlayer))
                            {
                                GangId gangId = PedQuery.GetGangId(config, killer);
                                // Cop, civil and commercial killers, and killers already in a
                                // managed interaction, do not trigger a response.
                                if (!(gangId == GangId.None) && !(gangId == GangId.Cop) && !(gangId == GangId.Civil) && !(gangId == GangId.Commercial) && !PedQuery.HasDecorator(killer, PedQuery.ManagedDecorator))
                                {
                                    Ped cop = FindNearestCop(killer, nearbyPeds, 80f, false);
                                    if (!(cop == null))
                                    {
                                        TryStartInteraction(cop, killer, GangId.Cop, gangId, interactionDefinition);
                                        copCallCooldowns[killerHandle] = Game.GameTime;
                                        DebugUtils.Log(config, string.Format(StringTable.TextSlot1434(), cop.Handle, killerHandle, gangId));
                                        // Returning here stops after the first dispatch, and the
                                        // cooldown is only recorded when a cop was found.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the closest qualifying cop to the target, or null. Cops already managed, in an
        /// encounter, reserved, flagged or in a suitable vehicle are excluded. A cop must also be
        /// within 4.5 units of height of the target, and have clear line of sight when requested.
        /// </summary>
        private Ped FindNearestCop(Ped target, Ped[] peds, float maxDistance, bool requireLineOfSight = false)
        {
            Ped result = null;
            // Starting the search at maxDistance means only cops strictly closer than it can be
            // chosen. A cop at exactly 80 units is rejected, just like a farther one.
            float nearestDistance = maxDistance;
            foreach (Ped ped in peds)
            {
                if (ped != null && ped.Exists() && ped.IsAlive && !ped.IsPlayer)
                {
                    if (PedQuery.GetGangId(config, ped) != GangId.Cop)
                    {
                        continue;
                    }
                    if (PedQuery.HasDecorator(ped, PedQuery.ManagedDecorator) || gangRegistry.IsPedInEncounter(ped) || PedQuery.IsHandleReserved(ped.Handle) || PedQuery.GetDecoratorFlag(ped, PedQuery.ManagedDecorator) || IsInSuitableVehicle(ped))
                    {
                        continue;
                    }
                    float distance = ped.Position.DistanceTo(target.Position);
                    if (!(distance >= nearestDistance) && !(Math.Abs(ped.Position.Z - target.Position.Z) > 4.5f) && (!requireLineOfSight || Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ped.Handle, target.Handle, 17)))
                    {
                        nearestDistance = distance;
                        result = ped;
                    }
                }
            }
            return result;
        }
    }
}
