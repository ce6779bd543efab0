/*
 * Decides which configured interaction, if any, may start between two peds. FindInteraction
 * handles two gang profiles. FindInteractionForPed handles a profile's ped against a target, and
 * describes the target by the player's group type and group names. Both walk config.Interactions
 * in order and return the first definition that passes every gate: exclusion, player/armed gating,
 * enable flag, cooldown, at least one MatchesRule, the optional Filter, every start condition and
 * every start condition group. CheckCondition evaluates single conditions, while
 * CheckConditionGroup and FindFailedConditionGroup combine them into nested any/all groups; the
 * cooldowns map and ambientDirector2 are shared state read along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using ActionDispatch;
using Localization;
using Support;

namespace InteractV
{
    public partial class InteractVScript : Script
    {
        /// <summary>
        /// Returns the first definition in config order that qualifies for pedA and pedB, or null,
        /// so the order of config.Interactions acts as priority. Optional snapshots let matching
        /// and condition checks reuse cached ped state instead of calling natives.
        /// </summary>
        private InteractionDefinition FindInteraction(GangProfile profileA, GangProfile profileB, Ped pedA, Ped pedB, bool playerInvolved, PedSnapshot? snapshotA = null, PedSnapshot? snapshotB = null)
        {
            // While ambientDirector2 reports active, no interaction is chosen; the state is logged
            // and null returned. A null director counts as inactive through the ?? false.
            if (ambientDirector2?.IsActive2() ?? false)
            {
                DebugUtils.LogState(config, StringTable.TextSlot1560(), StringTable.TextSlot1561());
                return null;
            }

            // A missing profile gets a fallback type string from the string table, so type rules
            // compare against that value rather than against null.
            string typeA = profileA?.GroupType ?? StringTable.TextSlot849();
            string typeB = profileB?.GroupType ?? StringTable.TextSlot849();

            foreach (InteractionDefinition definition in config.Interactions)
            {
                // Definitions whose name equals ExcludedName, ignoring case, are never picked
                // here.
                if (definition != null && string.Equals(definition.Name, ExcludedName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Two start-condition types gate by player involvement. A player-involved search
                // considers only definitions carrying the first or second type. A search without
                // the player skips definitions needing the first type unless they also carry the
                // second. Example: a definition with neither type is reachable only when
                // playerInvolved is false.
                bool requiresPlayer = definition.HasStartCondition(StringTable.TextSlot1487());
                bool requiresArmed = definition.HasStartCondition(StringTable.TextSlot1488());
                if (playerInvolved && !requiresPlayer && !requiresArmed)
                {
                    continue;
                }
                if (!playerInvolved && requiresPlayer && !requiresArmed)
                {
                    continue;
                }
                // False is passed to IsInteractionEnabled here, whereas FindInteractionForPed
                // passes true.
                if (!PedQuery.IsInteractionEnabled(config, definition, false))
                {
                    continue;
                }
                // cooldowns holds a game time per definition name. The definition is skipped until
                // Cooldown milliseconds have passed since that time. Example: stored 10000,
                // Cooldown 5000, GameTime 14000 gives 4000 < 5000, so it is skipped; at 15000 it
                // is eligible again.
                if (cooldowns.ContainsKey(definition.Name) && Game.GameTime - cooldowns[definition.Name] < definition.Cooldown)
                {
                    continue;
                }

                // Match rules are alternatives: one matching rule is enough, and a definition with
                // an empty Matches list never matches.
                bool matched = false;
                foreach (MatchRule rule in definition.Matches)
                {
                    if (MatchesRule(rule, profileA, profileB, typeA, typeB, pedA, pedB, null, snapshotA, snapshotB))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    continue;
                }
                // The filter is applied to pedB alone.
                if (definition.Filter != null && !definition.Filter.IsAllowed(pedB))
                {
                    continue;
                }

                // Plain start conditions are all required. The first failure is logged and ends
                // the check for this definition.
                bool passed = true;
                foreach (ConditionDef condition in definition.StartConditions)
                {
                    if (!CheckCondition(condition, pedA, pedB, playerInvolved, profileA, profileB, null, null, snapshotA, snapshotB))
                    {
                        LogConditionFailure(definition, condition, pedA, pedB);
                        passed = false;
                        break;
                    }
                }
                // Groups are evaluated only after the plain conditions pass.
                // FindFailedConditionGroup returns the first failing condition, or a placeholder,
                // so it can be logged.
                if (passed && definition.StartConditionGroups.Count > 0)
                {
                    ConditionDef failed = FindFailedConditionGroup(definition.StartConditionGroups, pedA, pedB, playerInvolved, profileA, profileB, null, null, snapshotA, snapshotB);
                    if (failed != null)
                    {
                        LogConditionFailure(definition, failed, pedA, pedB);
                        passed = false;
                    }
                }
                if (passed)
                {
                    return definition;
                }
            }
            // Null when no definition in the list qualifies.
            return null;
        }

        /// <summary>
        /// Tests one match rule against a pair. Each non-null or true field narrows the match, so a
        /// rule with every field unset matches any pair. When groupsB is given, it replaces
        /// profileB for the group checks on side B, so side B can belong to several groups at once.
        /// </summary>
        private bool MatchesRule(MatchRule rule, GangProfile profileA, GangProfile profileB, string typeA, string typeB, Ped pedA, Ped pedB, HashSet<string> groupsB = null, PedSnapshot? snapshotA = null, PedSnapshot? snapshotB = null)
        {
            // AllowDead bypasses every other field. The rule matches exactly when WitnessDetector
            // counts pedA as a gang member and pedB exists and is dead.
            if (rule.AllowDead)
            {
                if (!WitnessDetector.IsGangMember(pedA, config))
                {
                    return false;
                }
                if (pedB == null || !pedB.Exists() || !pedB.IsDead)
                {
                    return false;
                }
                return true;
            }

            // Type names compare case-insensitively, and a null rule field accepts any type.
            if (rule.TypeA != null && !string.Equals(typeA, rule.TypeA, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (rule.TypeB != null && !string.Equals(typeB, rule.TypeB, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // GroupA is compared with profileA.RefName; a null profileA fails any non-null GroupA.
            if (rule.GroupA != null && !string.Equals(profileA?.RefName, rule.GroupA, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (rule.GroupB != null)
            {
                // With a group set, membership is tested by HashSet.Contains, which uses the set's
                // own comparer rather than the case-insensitive comparison used for profileB.
                if (groupsB != null)
                {
                    if (!groupsB.Contains(rule.GroupB))
                    {
                        return false;
                    }
                }
                else if (!string.Equals(profileB?.RefName, rule.GroupB, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // DifferentGroup needs a profile for side A. With a group set, it fails on an empty
            // set or on a set containing A's RefName. Otherwise profiles are compared by GangId,
            // and a missing profileB fails.
            if (rule.DifferentGroup)
            {
                if (profileA == null)
                {
                    return false;
                }
                if (groupsB != null)
                {
                    if (groupsB.Count == 0 || groupsB.Contains(profileA.RefName))
                    {
                        return false;
                    }
                }
                else if (profileB == null || profileA.GangId == profileB.GangId)
                {
                    return false;
                }
            }

            // SameGroup mirrors DifferentGroup. The group set must contain A's RefName, or both
            // profiles must exist with equal GangId.
            if (rule.SameGroup)
            {
                if (profileA == null)
                {
                    return false;
                }
                if (groupsB != null)
                {
                    if (!groupsB.Contains(profileA.RefName))
                    {
                        return false;
                    }
                }
                else if (profileB == null || profileA.GangId != profileB.GangId)
                {
                    return false;
                }
            }

            // Sex is resolved only when a gender field or SameGender is set, so other rules avoid
            // the native calls.
            if (rule.GenderA != null || rule.GenderB != null || rule.SameGender)
            {
                // A snapshot is used only when its ped handle matches the ped passed in; otherwise
                // IS_PED_MALE is queried. On side A, a missing or non-existing ped counts as not
                // male.
                bool isMaleA = snapshotA.HasValue && snapshotA.Value.Ped.Handle == pedA.Handle
                    ? snapshotA.Value.IsMale
                    : pedA != null && pedA.Exists() && Function.Call<bool>(Hash.IS_PED_MALE, pedA.Handle);
                bool isMaleB = snapshotB.HasValue && snapshotB.Value.Ped.Handle == pedB.Handle
                    ? snapshotB.Value.IsMale
                    : Function.Call<bool>(Hash.IS_PED_MALE, pedB.Handle);

                // The two string-table values act as gender labels. A rule field equal to the
                // first label rejects a male ped, and one equal to the second rejects a non-male
                // ped. Any other GenderA or GenderB value imposes no constraint.
                if (string.Equals(rule.GenderA, StringTable.TextSlot1562(), StringComparison.OrdinalIgnoreCase) && isMaleA)
                {
                    return false;
                }
                if (string.Equals(rule.GenderA, StringTable.TextSlot1563(), StringComparison.OrdinalIgnoreCase) && !isMaleA)
                {
                    return false;
                }
                if (string.Equals(rule.GenderB, StringTable.TextSlot1562(), StringComparison.OrdinalIgnoreCase) && isMaleB)
                {
                    return false;
                }
                if (string.Equals(rule.GenderB, StringTable.TextSlot1563(), StringComparison.OrdinalIgnoreCase) && !isMaleB)
                {
                    return false;
                }
                // SameGender rejects pairs whose resolved sexes differ, for example male pedA with
                // non-male pedB.
                if (rule.SameGender && isMaleA != isMaleB)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Side A is the ped passed as player together with profile. Side B is target, described by
        /// PedQuery's player group type and group names rather than by a profile. A missing or dead
        /// target, or a null config, returns null before any other work.
        /// </summary>
        private InteractionDefinition FindInteractionForPed(GangProfile profile, Ped player, Ped target, bool playerInvolved, PedSnapshot snapshot = default)
        {
            if (target == null || !target.Exists() || target.IsDead)
            {
                return null;
            }
            if (config == null)
            {
                return null;
            }
            if (ambientDirector2?.IsActive2() ?? false)
            {
                DebugUtils.LogState(config, StringTable.TextSlot1560(), StringTable.TextSlot1561());
                return null;
            }

            string typeA = profile?.GroupType ?? StringTable.TextSlot849();
            string typeB = PedQuery.GetPlayerGroupType(config);
            HashSet<string> groupsB = PedQuery.GetPlayerGroupNames(config);
            // A default snapshot has a null Ped and is treated as absent. A real one is passed as
            // side A's snapshot, so it is used only where its handle matches the ped being
            // checked.
            PedSnapshot? knownSnapshot = snapshot.Ped != null ? snapshot : (PedSnapshot?)null;

            foreach (InteractionDefinition definition in config.Interactions)
            {
                if (definition != null && string.Equals(definition.Name, ExcludedName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // When typeA equals one specific group type string, every definition except one
                // specifically named definition is skipped.
                if (string.Equals(typeA, StringTable.TextSlot955(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(definition.Name, StringTable.TextSlot1564(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                bool requiresPlayer = definition.HasStartCondition(StringTable.TextSlot1487());
                bool requiresArmed = definition.HasStartCondition(StringTable.TextSlot1488());
                if (playerInvolved && !requiresPlayer && !requiresArmed)
                {
                    continue;
                }
                if (!playerInvolved && requiresPlayer && !requiresArmed)
                {
                    continue;
                }
                // True is passed to IsInteractionEnabled here, unlike the false used in
                // FindInteraction.
                if (!PedQuery.IsInteractionEnabled(config, definition, true))
                {
                    continue;
                }
                if (cooldowns.ContainsKey(definition.Name) && Game.GameTime - cooldowns[definition.Name] < definition.Cooldown)
                {
                    continue;
                }

                bool matched = false;
                foreach (MatchRule rule in definition.Matches)
                {
                    // profileB is null here, so the group checks for side B go through groupsB and
                    // the GangId comparisons are not reached.
                    if (MatchesRule(rule, profile, null, typeA, typeB, player, target, groupsB, knownSnapshot, null))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    continue;
                }
                if (definition.Filter != null && !definition.Filter.IsAllowed(target))
                {
                    continue;
                }

                bool passed = true;
                foreach (ConditionDef condition in definition.StartConditions)
                {
                    // Side B's gang comes from PedQuery.GetPlayerGangId as gangIdB, because there
                    // is no profileB. Unlike FindInteraction, failures are not logged here.
                    if (!CheckCondition(condition, player, target, playerInvolved, profile, null, null, PedQuery.GetPlayerGangId(config), knownSnapshot, null))
                    {
                        passed = false;
                        break;
                    }
                }
                if (passed && definition.StartConditionGroups.Count > 0)
                {
                    if (FindFailedConditionGroup(definition.StartConditionGroups, player, target, playerInvolved, profile, null, null, PedQuery.GetPlayerGangId(config), knownSnapshot, null) != null)
                    {
                        passed = false;
                    }
                }
                if (passed)
                {
                    return definition;
                }
            }
            return null;
        }

        /// <summary>
        /// Evaluates one condition by matching its lower-cased Type against string-table values in
        /// sequence; a null or unrecognised type passes. Because type is lower-cased and compared
        /// with ==, a table value matches only if it is itself lower case.
        /// </summary>
        private bool CheckCondition(ConditionDef condition, Ped pedA, Ped pedB, bool playerInvolved, GangProfile profileA = null, GangProfile profileB = null, GangId? gangIdA = null, GangId? gangIdB = null, PedSnapshot? snapshotA = null, PedSnapshot? snapshotB = null)
        {
            string type = condition.Type?.ToLower();
            if (type == null)
            {
                return true;
            }

            // Passes outright when the player is involved. Otherwise the peds must be within the
            // configured distance, default 30. Example: peds 25 apart pass with the default, and
            // peds 35 apart fail.
            if (type == StringTable.TextSlot1460())
            {
                if (playerInvolved)
                {
                    return true;
                }
                return pedA.Position.DistanceTo(pedB.Position) <= condition.GetFloat(StringTable.TextSlot1461(), 30f);
            }

            // This is the type used for the requiresPlayer gating: it passes exactly when
            // playerInvolved is true.
            if (type == StringTable.TextSlot1487())
            {
                return playerInvolved;
            }

            // Gang ids come from the explicit gangId arguments first, then the profiles, then
            // GangId.None. A missing territory, a None gang or the same gang on both sides passes.
            // Otherwise the territory rivalry between the two gangs must reach the configured
            // minimum, default 0.
            if (type == StringTable.TextSlot1565())
            {
                GangId gangA = gangIdA ?? profileA?.GangId ?? GangId.None;
                GangId gangB = gangIdB ?? profileB?.GangId ?? GangId.None;
                if (territory == null || gangA == GangId.None || gangB == GangId.None || gangA == gangB)
                {
                    return true;
                }
                return territory.GetRivalry(gangA, gangB) >= condition.GetInt(StringTable.TextSlot1571(), 0);
            }

            if (type == StringTable.TextSlot1445())
            {
                // The subject defaults to pedB, and only the second label in the subject option
                // selects pedA. The subject must be in a vehicle that exists, is not dead and is
                // driveable.
                Ped subject = string.Equals(condition.GetString(StringTable.TextSlot1446(), StringTable.TextSlot916()), StringTable.TextSlot915(), StringComparison.OrdinalIgnoreCase) ? pedA : pedB;
                if (!subject.IsInVehicle())
                {
                    return false;
                }
                Vehicle vehicle = subject.CurrentVehicle;
                if (vehicle == null || !vehicle.Exists() || vehicle.IsDead || !vehicle.IsDriveable)
                {
                    return false;
                }
                // A seat option equal to one configured value requires the subject to sit in the
                // driver seat.
                if (string.Equals(condition.GetString(StringTable.TextSlot1572(), StringTable.TextSlot968()), StringTable.TextSlot1573(), StringComparison.OrdinalIgnoreCase)
                    && subject.SeatIndex != VehicleSeat.Driver)
                {
                    return false;
                }

                // Both numeric limits are disabled at their default of 0. Example: minSeats 4
                // rejects a two-seat model, and maxOccupants 1 rejects a vehicle with two
                // occupants that pass the live-ped predicate.
                int minSeats = condition.GetInt(StringTable.TextSlot1574(), 0);
                if (minSeats > 0 && Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash) < minSeats)
                {
                    return false;
                }

                int maxOccupants = condition.GetInt(StringTable.TextSlot1575(), 0);
                if (maxOccupants > 0 && vehicle.Occupants.Count(PredicateCache.Instance.IsLivePedE) > maxOccupants)
                {
                    return false;
                }

                // The class option is a comma-separated list, compared trimmed and
                // case-insensitively with the name of vehicle.ClassType. Example: " X , Y" accepts
                // a vehicle whose class name is Y. A null or empty list accepts any class.
                string classes = condition.GetString(StringTable.TextSlot1576(), StringTable.TextSlot968());
                if (!string.IsNullOrEmpty(classes))
                {
                    string className = vehicle.ClassType.ToString();
                    bool classMatched = false;
                    foreach (string entry in classes.Split(','))
                    {
                        if (string.Equals(entry.Trim(), className, StringComparison.OrdinalIgnoreCase))
                        {
                            classMatched = true;
                            break;
                        }
                    }
                    if (!classMatched)
                    {
                        return false;
                    }
                }

                // The vehicle must also be nearly still: a speed above the configured limit,
                // default 2, fails.
                if (vehicle.Speed > condition.GetFloat(StringTable.TextSlot1577(), 2f))
                {
                    return false;
                }
                return true;
            }

            if (type == StringTable.TextSlot1567())
            {
                // Here the subject defaults to pedA, and only the second label selects pedB. A
                // snapshot whose handle matches the subject supplies IsInVehicle, which avoids a
                // native query.
                Ped subject = string.Equals(condition.GetString(StringTable.TextSlot1446(), StringTable.TextSlot915()), StringTable.TextSlot916(), StringComparison.OrdinalIgnoreCase) ? pedB : pedA;
                if (subject == null || !subject.Exists())
                {
                    return false;
                }

                PedSnapshot? known = null;
                if (snapshotA.HasValue && snapshotA.Value.Ped.Handle == subject.Handle)
                {
                    known = snapshotA;
                }
                else if (snapshotB.HasValue && snapshotB.Value.Ped.Handle == subject.Handle)
                {
                    known = snapshotB;
                }

                if (known.HasValue)
                {
                    return !known.Value.IsInVehicle;
                }
                return !subject.IsInVehicle();
            }

            if (type == StringTable.TextSlot1568())
            {
                // Counts how many of the living peds among the two are flagged, using a matching
                // snapshot's IsUsingScenario or else a native query by handle. The condition
                // passes while the count is at or below the limit, default 1. Example: with the
                // default, both peds flagged gives 2 > 1 and fails.
                int maxCount = condition.GetInt(StringTable.TextSlot1578(), 1);
                int count = 0;
                foreach (Ped ped in new Ped[] { pedA, pedB })
                {
                    if (ped == null || !ped.Exists() || ped.IsDead)
                    {
                        continue;
                    }

                    PedSnapshot? known = null;
                    if (snapshotA.HasValue && snapshotA.Value.Ped.Handle == ped.Handle)
                    {
                        known = snapshotA;
                    }
                    else if (snapshotB.HasValue && snapshotB.Value.Ped.Handle == ped.Handle)
                    {
                        known = snapshotB;
                    }

                    bool flagged = known.HasValue
                        ? known.Value.IsUsingScenario
                        : Function.Call<bool>((Hash)0x57AB4A3080F85143, ped.Handle);
                    if (flagged)
                    {
                        count++;
                    }
                }
                return count <= maxCount;
            }

            // Fails if any dead ped is within the radius, default 15, of the centre. The centre is
            // pedA unless the subject option selects pedB.
            if (type == StringTable.TextSlot1569())
            {
                float radius = condition.GetFloat(StringTable.TextSlot1033(), 15f);
                Vector3 center = string.Equals(condition.GetString(StringTable.TextSlot1446(), StringTable.TextSlot915()), StringTable.TextSlot916(), StringComparison.OrdinalIgnoreCase) ? pedB.Position : pedA.Position;
                foreach (Ped ped in PedQuery.GetPedsInRange(center, radius))
                {
                    if (ped != null && ped.Exists() && ped.IsDead)
                    {
                        return false;
                    }
                }
                return true;
            }

            // Passes immediately when the player is involved. Otherwise the subject option picks
            // pedA, pedB (the default) or, with a third value, either ped. In the either-ped mode,
            // at least one living ped must hold a current weapon other than Unarmed.
            if (type == StringTable.TextSlot1488())
            {
                if (playerInvolved)
                {
                    return true;
                }

                string who = condition.GetString(StringTable.TextSlot1446(), StringTable.TextSlot916());
                Ped subject = string.Equals(who, StringTable.TextSlot915(), StringComparison.OrdinalIgnoreCase) ? pedA : pedB;
                if (string.Equals(who, StringTable.TextSlot1579(), StringComparison.OrdinalIgnoreCase))
                {
                    bool armedA = pedA != null && pedA.Exists() && !pedA.IsDead && pedA.Weapons.Current != null && pedA.Weapons.Current.Hash != WeaponHash.Unarmed;
                    bool armedB = pedB != null && pedB.Exists() && !pedB.IsDead && pedB.Weapons.Current != null && pedB.Weapons.Current.Hash != WeaponHash.Unarmed;
                    if (!armedA && !armedB)
                    {
                        return false;
                    }
                }
                else
                {
                    // For a single subject, a null current weapon does not fail; only an explicit
                    // Unarmed weapon does.
                    if (subject == null || !subject.Exists() || subject.IsDead)
                    {
                        return false;
                    }
                    Weapon weapon = subject.Weapons.Current;
                    if (weapon != null && weapon.Hash == WeaponHash.Unarmed)
                    {
                        return false;
                    }
                }

                // An optional distance cap between the peds also applies; it is disabled at its
                // default of 0.
                float maxDistance = condition.GetFloat(StringTable.TextSlot1461(), 0f);
                if (maxDistance > 0f && pedA.Position.DistanceTo(pedB.Position) > maxDistance)
                {
                    return false;
                }
                return true;
            }

            // Counts other armed peds within the radius of pedB, default 30. Dead peds, players,
            // the two participants, peds holding Unarmed or StunGun, and peds in
            // PedQuery.ExcludedPeds are ignored. The condition passes while the count is at or
            // below the limit, default 2; for example, three armed bystanders fail.
            if (type == StringTable.TextSlot1570())
            {
                float radius = condition.GetFloat(StringTable.TextSlot1033(), 30f);
                int maxCount = condition.GetInt(StringTable.TextSlot1578(), 2);
                Vector3 center = pedB.Position;
                int count = 0;
                foreach (Ped ped in PedQuery.GetPedsInRange(center, radius))
                {
                    if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    {
                        continue;
                    }
                    if (ped.Handle == pedA.Handle || ped.Handle == pedB.Handle)
                    {
                        continue;
                    }
                    if (ped.Weapons.Current.Hash == WeaponHash.Unarmed || ped.Weapons.Current.Hash == WeaponHash.StunGun)
                    {
                        continue;
                    }
                    if (PedQuery.IsExcluded(ped, PedQuery.ExcludedPeds))
                    {
                        continue;
                    }
                    count++;
                }
                return count <= maxCount;
            }

            // Fails when any ped is shooting inside a box centred on pedA that extends radius
            // units horizontally and 10 units vertically each way. Example: the default radius of
            // 60 checks a 120 by 120 by 20 box.
            if (type == StringTable.TextSlot1566())
            {
                float radius = condition.GetFloat(StringTable.TextSlot1033(), 60f);
                Vector3 center = pedA.Position;
                // When both snapshots are candidates and the radius is at most 60, the gunfire check is
                // skipped.
                if (snapshotA.HasValue && snapshotB.HasValue && snapshotA.Value.IsCandidate && snapshotB.Value.IsCandidate && radius <= 60f)
                {
                    return true;
                }
                return !Function.Call<bool>(Hash.IS_ANY_PED_SHOOTING_IN_AREA,
                    center.X - radius, center.Y - radius, center.Z - 10f,
                    center.X + radius, center.Y + radius, center.Z + 10f,
                    true, true);
            }

            return true;
        }

        /// <summary>
        /// Evaluates a group recursively, checking conditions before child groups and stopping at
        /// the first deciding result. With Any set, the group passes once one condition or child
        /// group passes, and fails when none do, including when both lists are empty. Without Any,
        /// every condition and child group must pass, so an empty group passes.
        /// </summary>
        private bool CheckConditionGroup(ConditionGroup group, Ped pedA, Ped pedB, bool playerInvolved, GangProfile profileA, GangProfile profileB, GangId? gangIdA, GangId? gangIdB, PedSnapshot? snapshotA = null, PedSnapshot? snapshotB = null)
        {
            if (group.Any)
            {
                foreach (ConditionDef condition in group.Conditions)
                {
                    if (CheckCondition(condition, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB))
                    {
                        return true;
                    }
                }
                foreach (ConditionGroup child in group.Groups)
                {
                    if (CheckConditionGroup(child, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB))
                    {
                        return true;
                    }
                }
                return false;
            }

            foreach (ConditionDef condition in group.Conditions)
            {
                if (!CheckCondition(condition, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB))
                {
                    return false;
                }
            }
            foreach (ConditionGroup child in group.Groups)
            {
                if (!CheckConditionGroup(child, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks groups in order and returns null when all of them pass. For the first failing
        /// group, it returns the condition that FindFailedConditionInGroup blames. If that finds
        /// none, it returns a new ConditionDef with a fixed placeholder type, so callers get a
        /// non-null value whenever a group failed.
        /// </summary>
        private ConditionDef FindFailedConditionGroup(List<ConditionGroup> groups, Ped pedA, Ped pedB, bool playerInvolved, GangProfile profileA, GangProfile profileB, GangId? gangIdA = null, GangId? gangIdB = null, PedSnapshot? snapshotA = null, PedSnapshot? snapshotB = null)
        {
            foreach (ConditionGroup group in groups)
            {
                if (CheckConditionGroup(group, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB))
                {
                    continue;
                }

                ConditionDef failed = FindFailedConditionInGroup(group, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB);
                if (failed == null)
                {
                    failed = new ConditionDef();
                    failed.Type = StringTable.TextSlot1580();
                }
                return failed;
            }
            return null;
        }

        /// <summary>
        /// Picks a condition to blame in a group already known to fail. In an Any group every
        /// member failed, so the first condition is returned without re-evaluation; with no
        /// conditions, the search descends into the first child. In an all-group, it returns the
        /// first failing condition or descends into the first failing child. The result is null
        /// when nothing reportable is found, for example in an Any group with both lists empty.
        /// </summary>
        private ConditionDef FindFailedConditionInGroup(ConditionGroup group, Ped pedA, Ped pedB, bool playerInvolved, GangProfile profileA, GangProfile profileB, GangId? gangIdA, GangId? gangIdB, PedSnapshot? snapshotA = null, PedSnapshot? snapshotB = null)
        {
            foreach (ConditionDef condition in group.Conditions)
            {
                if (group.Any)
                {
                    return condition;
                }
                if (!CheckCondition(condition, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB))
                {
                    return condition;
                }
            }
            foreach (ConditionGroup child in group.Groups)
            {
                if (group.Any || !CheckConditionGroup(child, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB))
                {
                    return FindFailedConditionInGroup(child, pedA, pedB, playerInvolved, profileA, profileB, gangIdA, gangIdB, snapshotA, snapshotB);
                }
            }
            return null;
        }
    }
}
