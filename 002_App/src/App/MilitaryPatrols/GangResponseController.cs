/*
 * Decides which gang answers a summon or attack event, then puts the answering crew into motion.
 * GangResponseController.PickResponderGang walks the event's responder sources tier by tier and
 * draws candidates by weight. Each candidate goes through TryResponderSource, whose gates
 * (detected-ped counts, zone heat, strategy and suppression, spawn cooldown, declaration roll,
 * rivalry bounds, owned nearby spot) must all pass. GangSmsUtils supplies faction-language SMS
 * texts and small mission checks. PursuitSearch and AttackCoordinator act on a ConquestMission:
 * they clear its Machines list, add PedStateMachine instances for the leader and squads, set
 * CombatTask, and AttackCoordinator also registers the attack with the territory engine.
 */
using System;
using System.Linq;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Collections.Generic;
using System.Xml.Linq;
using Interactions2;
using Localization;
using Support;
using VehicleStates;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Resolves the responder gang that a summon/attack event makes show up: weighted responder source tiers,
    /// player-count, rivalry, zone-heat and nearby-spot gates, spawn cooldown and the offensive declaration roll.
    /// </summary>
    internal sealed class GangResponseController
    {
        /// <summary>
        /// Read for the debug log switch and for the gang loadouts scanned by the groupRef and
        /// fallback lookups.
        /// </summary>
        private readonly Config _config;
        /// <summary>
        /// Shared random source used for both the weighted source draw and the declaration roll.
        /// </summary>
        private readonly Random _random;
        /// <summary>
        /// Every use goes through a null-conditional call. A missing engine makes rivalry read as
        /// 0, skips both zone-heat gates, and makes the nearby-spot gate reject.
        /// </summary>
        private readonly TerritoryEngine _territoryEngine;
        private readonly FactionEconomyService _factionEconomyService;
        private readonly FactionBrain _factionBrain;
        /// <summary>
        /// Per-event, per-responder-gang cooldown lookup used by IsSpawnCooldownActive.
        /// </summary>
        private readonly IEventCooldownCheck _eventCooldowns;
        /// <summary>
        /// Returns how many peds count as detected near the player for an event. It is only called
        /// when a source sets MinDetected or MaxDetected.
        /// </summary>
        private readonly Func<EventDefinition, Ped, int> _estimateDetectedPedsNearby;
        /// <summary>
        /// Returns the strategy for a responder and event, and reports through its out flag whether
        /// that operation is faction-suppressed.
        /// </summary>
        private readonly StrategySelector _resolveAttackStrategy;
        private readonly IResponderResolver _responderResolver;

        /// <summary>
        /// The last four dependencies throw ArgumentNullException when null. The territory engine
        /// and faction brain are only reached through null-conditional calls, so either may be
        /// absent.
        /// </summary>
        public GangResponseController(
            Config config,
            Random random,
            TerritoryEngine territoryEngine,
            FactionEconomyService factionEconomyService,
            FactionBrain factionBrain,
            IEventCooldownCheck eventCooldowns,
            Func<EventDefinition, Ped, int> estimateDetectedPedsNearby,
            StrategySelector resolveAttackStrategy,
            IResponderResolver responderResolver)
        {
            _config = config;
            _random = random;
            _territoryEngine = territoryEngine;
            _factionEconomyService = factionEconomyService;
            _factionBrain = factionBrain;
            _eventCooldowns = eventCooldowns
                ?? throw new ArgumentNullException("eventCooldowns");
            _estimateDetectedPedsNearby = estimateDetectedPedsNearby
                ?? throw new ArgumentNullException("estimateDetectedPedsNearby");
            _resolveAttackStrategy = resolveAttackStrategy
                ?? throw new ArgumentNullException("resolveAttackStrategy");
            _responderResolver = responderResolver
                ?? throw new ArgumentNullException("responderResolver");
        }

        /// <summary>Number of nearby peds counted toward the source's MinDetected/MaxDetected gates.</summary>
        private int CountDetectedPeds(EventDefinition eventLogic, Ped player) { return _estimateDetectedPedsNearby(eventLogic, player); }

        /// <summary>Picks the attack strategy for a responder gang + event combo.</summary>
        private StrategySpec ResolveStrategy(GangProfile responder, EventDefinition eventLogic, out bool suppressed) { return _resolveAttackStrategy(responder, eventLogic, out suppressed); }

        /// <summary>Resolves a responder source to its GangProfile.</summary>
        private GangProfile ResolveResponder(EventDefinition eventLogic, Ped player, string refName, bool autofillReference = true) { return _responderResolver.ResolveResponder(eventLogic, player, refName, autofillReference); }

        /// <summary>Resolves a responder GangId to its GangProfile.</summary>
        private GangProfile ResolveResponder(EventDefinition eventLogic, GangId responderGangId, bool autofillReference) { return _responderResolver.ResolveResponder(eventLogic, responderGangId, autofillReference); }

        /// <summary>
        /// Runs the responder selection for an event: cluster events take the cluster crew, events without responder
        /// sources use a single lookup, otherwise sources are tried tier by tier in weighted-random order, with the
        /// event's fallback groupRef last.
        /// </summary>
        public GangProfile PickResponderGang(EventDefinition eventLogic, Ped player, out ResponderSourceSpec usedSource, out StrategySpec strategy)
        {
            // Both outputs start null so that every early return leaves them empty unless a branch
            // fills them in.
            usedSource = null;
            strategy = null;
            List<ResponderSourceSpec> remaining;
            GangId attackerId;
            int now;

            // Cluster events only accept a profile whose group type is a crew.
            if (eventLogic.AdoptCluster || eventLogic.RallyCluster)
            {
                // Cluster events skip every gate in TryResponderSource. The only check is that the
                // player's own gang profile has group type "crew", compared case-insensitively.
                // usedSource and strategy stay null on this path.
                GangProfile clusterResponder = PedQuery.GetGangProfile(_config, player);
                if (clusterResponder != null && string.Equals(clusterResponder.GroupType, "crew", StringComparison.OrdinalIgnoreCase))
                {
                    return clusterResponder;
                }
                DebugUtils.Log(_config, "[AttackStrategy] Skip " + eventLogic.Name + ": cluster crew is not loaded in the loadout");
                return null;
            }

            // Events without a responderSources list use one lookup, no weighting.
            remaining = eventLogic.ResponderSources;
            // When the event lists no weighted sources, one resolver call on ResponderSource
            // decides. It applies no gates, and strategy stays null.
            if (remaining == null || remaining.Count == 0)
            {
                GangProfile single = this.ResolveResponder(eventLogic, player, eventLogic.ResponderSource, true);
                if (single != null)
                {
                    // A synthetic source wraps the event's ResponderSource string so callers still
                    // get a non-null usedSource on success.
                    usedSource = new ResponderSourceSpec { Source = eventLogic.ResponderSource };
                }
                return single;
            }

            // The player's gang is used to reject same-gang responders and as the other side of
            // every rivalry and declaration check.
            attackerId = PedQuery.GetGangId(_config, player);
            // The game time is captured once, so every candidate's cooldown check uses the same
            // clock.
            now = Game.GameTime;

            // Source tiers are visited ascending. Within a tier, pick candidates by weighted random without
            // replacement, then fall back to the next tier.
            foreach (int tier in remaining.Select(s => s.Tier).Distinct().OrderBy(t => t))
            {
                // Tiers are visited in ascending order of their distinct values. For example,
                // sources with tiers 2, 0, 2 give tier 0 first, then both tier-2 sources as one
                // pool.
                var pool = remaining.Where(s => s.Tier == tier).ToList();
                while (pool.Count > 0)
                {
                    // Each weight counts as at least 1. For weights 3, 0 and 2 the total is 6 and
                    // the roll is 0 to 5. Rolls 0 to 2 take the first source, 3 takes the second,
                    // and 4 or 5 take the third (4−3=1, 1−1=0, 0−2=−2).
                    int totalWeight = pool.Sum(s => Math.Max(1, s.Weight));
                    int roll = _random.Next(Math.Max(1, totalWeight));
                    // Preset to the last entry as a starting value. Because the roll is below the
                    // total, the loop below always breaks on some candidate.
                    ResponderSourceSpec picked = pool[pool.Count - 1];
                    foreach (var candidate in pool)
                    {
                        roll -= Math.Max(1, candidate.Weight);
                        if (roll < 0) { picked = candidate; break; }
                    }
                    // Removing the pick makes the draw without replacement, so a rejected source
                    // is not retried and the while loop ends once the tier is exhausted.
                    pool.Remove(picked);

                    StrategySpec resolvedStrategy;
                    GangProfile pickedResponder = this.TryResponderSource(eventLogic, player, picked, attackerId, now, out resolvedStrategy);
                    // The resolver path can return the player's own gang, so it is rejected here
                    // even though the groupRef path already excludes it.
                    if (pickedResponder != null && pickedResponder.GangId == attackerId)
                    {
                        DebugUtils.Log(_config, "[AttackStrategy] Reject " + eventLogic.Name + StringTable.bJR() + picked.Source
                            + StringTable.bjp() + pickedResponder.RefName + " (same-gang owns territory; no defiance)");
                        pickedResponder = null;
                    }
                    if (pickedResponder != null)
                    {
                        usedSource = picked;
                        strategy = resolvedStrategy;
                        DebugUtils.Log(_config, string.Format(
                                "[AttackStrategy] {0} selected responder via tier {1} source '{2}' -> {3}",
                                eventLogic.Name, tier, picked.Source, pickedResponder.RefName));
                        return pickedResponder;
                    }
                }
            }

            // Last-resort fallback: the event's groupRef when every weighted source failed.
            if (!string.IsNullOrEmpty(eventLogic.FallbackGroupRef))
            {
                // This lookup is keyed by the FallbackGroupRef string and skips the player's own
                // gang.
                GangProfile fallback = _config.GangLoadouts.Values.FirstOrDefault(p =>
                    string.Equals(p.RefName, eventLogic.FallbackGroupRef, StringComparison.OrdinalIgnoreCase)
                    && p.GangId != attackerId);
                if (fallback != null)
                {
                    // The fallback has no weighted source of its own, so the last listed source is
                    // reported as usedSource and strategy stays null.
                    usedSource = remaining[remaining.Count - 1];
                    DebugUtils.Log(_config, "[AttackStrategy] " + eventLogic.Name + " falling back to groupRef -> " + fallback.RefName);
                    return fallback;
                }
            }

            DebugUtils.Log(_config, "[AttackStrategy] Skip " + eventLogic.Name + ": no responder source passed");
            return null;
        }

        /// <summary>
        /// One candidate source: player-count and zone-heat gates, resolution by groupRef or source, strategy and
        /// suppression checks, spawn cooldown, declaration roll, rivalry bounds and nearby-spot ownership.
        /// Returns the profile and the matching strategy on success.
        /// </summary>
        private GangProfile TryResponderSource(EventDefinition eventLogic, Ped player, ResponderSourceSpec source, GangId attackerGangId, int now, out StrategySpec strategy)
        {
            // strategy is only assigned at the very end, so every rejection leaves it null.
            strategy = null;
            if (source == null)
            {
                return null;
            }

            // A bound of 0 or less is ignored. With MinDetected 3 and MaxDetected 0, two nearby
            // peds reject the source and five pass.
            if (source.MinDetected > 0 || source.MaxDetected > 0)
            {
                int nearby = this.CountDetectedPeds(eventLogic, player);
                if (source.MinDetected > 0 && nearby < source.MinDetected) return null;
                if (source.MaxDetected > 0 && nearby > source.MaxDetected) return null;
            }

            // The source-level heat gate is active for any value of 0 or more, but only while the
            // territory engine reports zone heat as active. It rejects without logging and runs
            // before the responder is even resolved.
            if (source.RequireZoneHeat >= 0f)
            {
                if (_territoryEngine?.IsZoneHeatActive == true)
                {
                    // The zone is named by the GET_NAME_OF_ZONE native at the player's position,
                    // and heat is looked up under that name.
                    string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE,
                        player.Position.X, player.Position.Y, player.Position.Z);
                    if ((_territoryEngine?.GetZoneHeat(zone) ?? 0f) < source.RequireZoneHeat)
                    {
                        return null;
                    }
                }
            }

            // A non-empty groupRef picks an existing loadout gang; otherwise the source is resolved.
            GangProfile responder = !string.IsNullOrWhiteSpace(source.GroupRef)
                ? _config.GangLoadouts.Values.FirstOrDefault(p =>
                    string.Equals(p.RefName, source.GroupRef, StringComparison.OrdinalIgnoreCase)
                    && p.GangId != attackerGangId)
                : this.ResolveResponder(eventLogic, player, source.Source, false);
            // A groupRef matches a loadout by RefName, case-insensitively, and never the
            // attacker's gang. The source path resolves without autofill. Either path can yield
            // null here.
            if (responder == null)
            {
                return null;
            }

            StrategySpec resolvedStrategy = this.ResolveStrategy(responder, eventLogic, out bool suppressed);
            // A null strategy is fatal only when the event sets RequireStrategy. Otherwise it
            // passes, and the strategy rivalry bounds below are skipped.
            if (eventLogic.RequireStrategy && resolvedStrategy == null)
            {
                DebugUtils.Log(_config, "[AttackStrategy] Reject " + eventLogic.Name + " for " + responder.RefName
                    + ": no '" + (eventLogic.Operation ?? eventLogic.Name) + "' strategy");
                return null;
            }
            // Suppression rejects the responder even when a strategy was found.
            if (suppressed)
            {
                DebugUtils.Log(_config, "[AttackStrategy] Reject " + eventLogic.Name + " for " + responder.RefName
                    + ": faction-suppressed '" + (eventLogic.Operation ?? eventLogic.Name) + "'");
                return null;
            }

            // The cooldown is keyed on this event and the responder's gang. The remaining
            // milliseconds are integer-divided for the log, so 4500 ms shows as 4s.
            if (this.IsSpawnCooldownActive(eventLogic, responder.GangId, now, out int remainingSpawnCooldownMs))
            {
                DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Reject {0} for {1}: attack spawn cooldown active for {2}s",
                        eventLogic.Name, responder.RefName, remainingSpawnCooldownMs / 1000));
                return null;
            }

            // Only offensive events roll. Every candidate that reaches this point consumes one
            // random draw, even if a later gate rejects it.
            if (eventLogic.Offensive
                && !this.RollDeclaration(responder.GangId, attackerGangId))
            {
                DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Reject {0} for {1}: faction declaration roll failed "
                        + "(attacker {2})",
                        eventLogic.Name, responder.RefName, attackerGangId));
                return null;
            }

            // int.MinValue works as the "no minimum" marker. This event-level floor is not applied
            // to rally-cluster events.
            if (eventLogic.MinRivalry != int.MinValue && !eventLogic.RallyCluster)
            {
                int rivalry = _territoryEngine?.GetRivalry(responder.GangId, attackerGangId) ?? 0;
                if (rivalry < eventLogic.MinRivalry)
                {
                    DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Reject {0}: rivalry {1} < {2} for {3}",
                        eventLogic.Name, rivalry, eventLogic.MinRivalry, responder.RefName));
                    return null;
                }
            }

            // Strategy bounds are inclusive. With MinRivalry 2 and MaxRivalry 6, a rivalry of 6
            // passes and 7 rejects.
            if (resolvedStrategy != null && (resolvedStrategy.MinRivalry.HasValue || resolvedStrategy.MaxRivalry.HasValue))
            {
                int rivalry = _territoryEngine?.GetRivalry(responder.GangId, attackerGangId) ?? 0;
                if (resolvedStrategy.MinRivalry.HasValue && rivalry < resolvedStrategy.MinRivalry.Value)
                {
                    DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Reject {0}: {1} ({2}) rivalry {3} < strategy {4}",
                        eventLogic.Name, responder.RefName, resolvedStrategy.Arrival, rivalry, resolvedStrategy.MinRivalry.Value));
                    return null;
                }
                if (resolvedStrategy.MaxRivalry.HasValue && rivalry > resolvedStrategy.MaxRivalry.Value)
                {
                    DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Reject {0}: {1} ({2}) rivalry {3} > strategy {4}",
                        eventLogic.Name, responder.RefName, resolvedStrategy.Arrival, rivalry, resolvedStrategy.MaxRivalry.Value));
                    return null;
                }
            }

            // A negative MaxRivalry disables this cap. A cap of 0 lets only rivalry of 0 or below
            // through.
            if (eventLogic.MaxRivalry >= 0)
            {
                int rivalry = _territoryEngine?.GetRivalry(responder.GangId, attackerGangId) ?? 0;
                if (rivalry > eventLogic.MaxRivalry)
                {
                    DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Reject {0}: rivalry {1} > {2} for {3}",
                        eventLogic.Name, rivalry, eventLogic.MaxRivalry, responder.RefName));
                    return null;
                }
            }

            // A source value of 0 or more overrides the event's. Source −1 with event 30 gives a
            // 30 m check, while source 0 disables the check even if the event asks for one.
            float nearSpot = source.RequireNearbySpot >= 0f
                ? source.RequireNearbySpot
                : eventLogic.RequireNearbySpot;
            if (nearSpot > 0f)
            {
                string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE,
                    player.Position.X, player.Position.Y, player.Position.Z);
                // Without a territory engine the ownership check reads false, so the responder is
                // rejected.
                if (!(_territoryEngine?.OwnsSpotWithin(zone, player.Position, responder.GangId, nearSpot) ?? false))
                {
                    DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Reject {0} responder {1} for {2}: no owned hotspot within {3}m of {4}",
                        eventLogic.Name, source.Source, responder.RefName, nearSpot, zone));
                    return null;
                }
            }

            // Unlike the source-level heat gate, this event-level gate needs a value above 0, logs
            // its rejection and runs after every other gate.
            if (eventLogic.RequireZoneHeat > 0f)
            {
                if (_territoryEngine?.IsZoneHeatActive == true)
                {
                    string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE,
                        player.Position.X, player.Position.Y, player.Position.Z);
                    float heat = _territoryEngine?.GetZoneHeat(zone) ?? 0f;
                    if (heat < eventLogic.RequireZoneHeat)
                    {
                        DebugUtils.Log(_config, string.Format(
                            "[AttackStrategy] Reject {0}: zone heat {2:F1} in {1} < {3:F1} for {4}",
                            eventLogic.Name, zone, heat, eventLogic.RequireZoneHeat, responder.RefName));
                        return null;
                    }
                }
            }

            strategy = resolvedStrategy;
            return responder;
        }

        /// <summary>
        /// Offensive declaration: allies never attack; otherwise a chance scaled by rivalry and aggression,
        /// clamped to 15–85 %, decides whether the responder attacks.
        /// </summary>
        private bool RollDeclaration(GangId responderId, GangId playerId)
        {
            // The alliance check only applies when the player belongs to a gang. Allies are
            // refused without a roll.
            if (playerId != GangId.None && _territoryEngine?.AreAllied(responderId, playerId) == true)
            {
                DebugUtils.Log(_config, string.Format(
                        "[AttackStrategy] Declaration denied {0}->{1}: definite allies",
                        responderId, playerId));
                return false;
            }

            // A missing faction brain counts as aggression 50.
            float attackerAggression = _factionBrain?.GetAggression(responderId.ToString()) ?? 50f;
            int rivalry = playerId != GangId.None
                ? (_territoryEngine?.GetRivalry(responderId, playerId) ?? 0)
                : 0;

            // Chance = 0.15 + 0.06 × rivalry (clamped 0..10) + 0.004 × aggression (clamped
            // 0..100), then held to 0.15..0.85. Rivalry 5 with aggression 50 gives 0.15 + 0.30 +
            // 0.20 = 0.65. Rivalry 10 with aggression 100 gives 1.15, clamped to 0.85.
            float chance = 0.15f;
            chance += Math.Min(Math.Max(rivalry, 0), 10) * 0.06f;
            chance += Math.Max(0f, Math.Min(100f, attackerAggression)) * 0.004f;
            chance = Math.Max(0.15f, Math.Min(0.85f, chance));
            // NextDouble returns a value from 0 up to but not including 1. The strict comparison
            // means a chance of 0.65 succeeds for rolls below 0.65.
            double roll = _random.NextDouble();
            bool launch = roll < chance;
            DebugUtils.Log(_config, string.Format(
                "[AttackStrategy] Declaration roll {0}->{1}: "
                + "aggression={2:F0} rivalry={3} chance={4:P0} roll={5:P1} -> {6}",
                responderId, playerId, attackerAggression, rivalry, chance,
                roll, launch));
            return launch;
        }

        /// <summary>Per-gang/per-event attack spawn cooldown gate.</summary>
        private bool IsSpawnCooldownActive(
            EventDefinition eventLogic,
            GangId responderGangId,
            int now,
            out int remainingMs)
        {
            // Returns true while the cooldown runs, with remainingMs filled for the rejection log.
            return _eventCooldowns.TryGetRemainingCooldown(eventLogic, responderGangId, now, out remainingMs);
        }

        /// <summary>Picks the strategy for a responder gang + event definition combo (or null when nothing qualifies).</summary>
        internal delegate StrategySpec StrategySelector(GangProfile p0, EventDefinition p1, out bool p2);
    }

    /// <summary>Faction-language SMS texts and small mission helpers.</summary>
    internal static class GangSmsUtils
    {
        /// <summary>Returns the text for the caller's faction language (EN or the other variant).</summary>
        public static string GetFactionLanguageTag(Config config)
        {
            // The normalized language is compared to "EN" with an ordinal, case-sensitive test.
            // Any other result, including a null config, yields the French text.
            return string.Equals(
                    LocalizationUtils.Normalize(config?.EffectiveFactionSmsLanguage),
                    "EN", StringComparison.Ordinal) ? "911 is calling you." : "Le 911 t'appelle.";
        }

        /// <summary>Pickup-arrived SMS in the faction language.</summary>
        public static string PickupArrivedSms(Config config)
        {
            // A null config passes nulls for both texts and the language, leaving the choice to
            // LocalizationUtils.Pick.
            return LocalizationUtils.Pick(
                config?.PhoneDriveByPickupArrivedSmsEn,
                config?.PhoneDriveByPickupArrivedSmsFr,
                config?.EffectiveFactionSmsLanguage);
        }

        /// <summary>Pickup-failed SMS in the faction language.</summary>
        public static string PickupFailedSms(Config config)
        {
            return LocalizationUtils.Pick(
                config?.PhoneDriveByPickupFailedSmsEn,
                config?.PhoneDriveByPickupFailedSmsFr,
                config?.EffectiveFactionSmsLanguage);
        }

        /// <summary>Default SMS in the faction language.</summary>
        public static string DefaultSms(Config config)
        {
            // Both variants are fixed literals. Only the language choice comes from config.
            return LocalizationUtils.Pick(
                "Warning: we are going to go to war with you, hard and fast!",
                "Attention, nous allons vous faire la guerre totale, simplem",
                config?.EffectiveFactionSmsLanguage);
        }

        /// <summary>
        /// True when the mission's target (or the player) sits in the group vehicle and is one of the mission's members.
        /// </summary>
        public static bool IsOccupantInVehicle(ConquestMission context)
        {
            // A missing or no-longer-existing group vehicle means nobody can be counted as inside
            // it.
            if (context?.GroupVehicle == null
                || !context.GroupVehicle.Exists())
            {
                return false;
            }

            // With no mission target set, the check falls back to the player's character.
            Ped target = context.Target ?? Game.Player.Character;
            // Membership is matched by Handle, so the target must be one of the Members as well as
            // sitting in the group vehicle. Null or vanished members are skipped.
            return target != null
                && target.Exists()
                && target.IsInVehicle(context.GroupVehicle)
                && context.Members != null
                && context.Members.Any(member
                    => member != null
                    && member.Exists()
                    && member.Handle == target.Handle);
        }

        /// <summary>Deletes the mission's ambush blip and forgets it.</summary>
        public static void ClearBlip(ConquestMission context)
        {
            // A mission without an ambush blip is left untouched, including its Tick.
            if (context.AmbushBlip == null) return;
            // The game entity may already be gone, so Delete is only called when it still exists.
            // The list removal and nulling happen either way.
            if (context.AmbushBlip.Exists()) context.AmbushBlip.Delete();
            context.Blips.Remove(context.AmbushBlip);
            context.AmbushBlip = null;
            // Tick is reset to 0 along with the blip.
            context.Tick = 0;
        }
    }

    /// <summary>Sends the mission leader to the nearest idle vehicle near the rally point, or cleans up when none is found.</summary>
    internal sealed class PursuitSearch
    {
        private readonly Config _config;
        /// <summary>
        /// Called for every mission ped when no idle vehicle is found.
        /// </summary>
        private readonly PedStateAction _pedAction;

        public PursuitSearch(Config config, PedStateAction giveMoneyToPed)
        {
            _config = config;
            // Only the ped action is required. Config is used just for logging.
            _pedAction = giveMoneyToPed
                ?? throw new ArgumentNullException("giveMoneyToPed");
        }

        /// <summary>
        /// Forwards the ped and both flags; affectFaction is false unless given.
        /// </summary>
        private void InvokePedAction(Ped ped, bool afterKill, bool affectFaction = false) { _pedAction(ped, afterKill, affectFaction); }

        /// <summary>
        /// Leader gone → cleanup. No idle vehicle within 20 m of the rally point → runs the ped action on every
        /// mission ped, releases every mission vehicle and cleans up. Otherwise the leader is told to enter it.
        /// </summary>
        public void StartSearch(ConquestMission context)
        {
            // A missing or dead leader ends the search without touching peds, vehicles or
            // Machines.
            if (context.Leader == null || !context.Leader.Exists() || context.Leader.IsDead)
            {
                DebugUtils.Log(_config, "[W] StartIdleCrewResupplyFallback: " + (context.Event?.Name ?? "null")
                                                                      + " skipped reason=vehicle_invalid");
                context.CombatTask = Slot.i;
                return;
            }

            // The search covers 20 m around the mission's RallyPoint and leaves out the mission's
            // own group vehicle.
            Vehicle garagedCrewVehicle = FindIdleVehicle(context.RallyPoint, 20f, context.GroupVehicle);
            if (garagedCrewVehicle == null)
            {
                DebugUtils.Log(_config, "[W] StartIdleCrewResupplyFallback: " + context.Event.Name
                                                                    + " abort reason=no_idle_crew_vehicle");
                // Each mission ped gets the action with both flags false. Then every mission
                // vehicle is released with no config or ped.
                foreach (Ped crewPed in context.EnumeratePeds())
                {
                    this.InvokePedAction(crewPed, false, false);
                }
                foreach (Vehicle passengerCrewVehicle in context.EnumerateVehicles())
                {
                    PedQuery.ReleaseVehicle(passengerCrewVehicle, (Config)null, (Ped)null, false);
                }

                context.CombatTask = Slot.i;
                return;
            }

            // Machines is cleared first, so the enter-vehicle machine becomes the only one
            // running. Its state has a 90000 ms timeout.
            context.Machines.Clear();
            PedStateMachine enterVehicleMachine = new PedStateMachine(context.Leader, null, StringTable.Bpj());
            enterVehicleMachine.SetState(
                new TowVehicleState(context.Leader, 90000, garagedCrewVehicle));

            context.Machines.Add(enterVehicleMachine);
            context.CombatTask = Slot.D;

            DebugUtils.Log(_config, string.Format(
                "[W] Clean fight complete; {0} instructed leader to enter idle crew vehicle {1}",
                context.Event.Name,
                garagedCrewVehicle.Handle));
        }

        /// <summary>Closest driveable vehicle within <paramref name="maxDistance"/> without a living driver, not the excluded one and not the player's.</summary>
        private static Vehicle FindIdleVehicle(Vector3 origin, float maxDistance, Vehicle excludedResponderVehicle)
        {
            // best stays null when nothing qualifies. bestDistance starts at float.MaxValue so the
            // first valid candidate is always taken.
            Vehicle best = null;
            float bestDistance = float.MaxValue;

            foreach (Vehicle candidate in PedQuery.GetNearbyVehicles(origin, maxDistance))
            {
                // Wrecked, missing or non-driveable vehicles can never be entered and driven.
                if (candidate == null || !candidate.Exists() || candidate.IsDead || !candidate.IsDriveable)
                {
                    continue;
                }

                if (excludedResponderVehicle != null && candidate.Handle == excludedResponderVehicle.Handle)
                {
                    continue;
                }

                // Only a living driver disqualifies a vehicle. One with a dead driver still counts
                // as idle.
                Ped driver = candidate.GetPedOnSeat(VehicleSeat.Driver);
                if (driver != null && driver.Exists() && driver.IsAlive)
                {
                    continue;
                }

                // The player's current vehicle is never offered to the leader.
                if (Game.Player.Character.IsInVehicle(candidate))
                {
                    continue;
                }

                float distance = origin.DistanceTo(candidate.Position);
                // The strict comparison keeps the first vehicle found when two are equally close.
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// The flags are passed in the same order as InvokePedAction's afterKill and affectFaction.
        /// </summary>
        internal delegate void PedStateAction(Ped p0, bool p1, bool p2);
    }

    /// <summary>
    /// Builds the responder crews (leader plus members, and each squad) and gives them their attack states.
    /// </summary>
    internal sealed class AttackCoordinator
    {
        private readonly Config _config;

        /// <summary>
        /// Used only to register the attack, through a null-conditional call, so it may be null.
        /// </summary>
        private readonly TerritoryEngine _territoryEngine;

        /// <summary>
        /// Returns the point that the drive-by and assault states head for.
        /// </summary>
        private readonly Func<ConquestMission, Vector3> _resolveEngagementAnchor;

        /// <summary>
        /// Called by StartAttack only for dismount attacks.
        /// </summary>
        private readonly Action<ConquestMission> _startCleanFight;

        /// <summary>
        /// Its value is passed into dismount assault states and shown in the start log.
        /// </summary>
        private readonly Func<ConquestMission, float> _getDeclarationRemainingSeconds;

        /// <summary>
        /// The three delegates are required and throw ArgumentNullException when null. Config and
        /// the territory engine are not checked.
        /// </summary>
        public AttackCoordinator(Config config, TerritoryEngine territoryEngine, Func<ConquestMission, Vector3> resolveLocalEngagementAnchor, Action<ConquestMission> startCleanFightIfPossible, Func<ConquestMission, float> getAttackDeclarationRemainingSeconds)
        {
            _config = config;
            _territoryEngine = territoryEngine;
            _resolveEngagementAnchor = resolveLocalEngagementAnchor
                ?? throw new ArgumentNullException("resolveLocalEngagementAnchor");
            _startCleanFight = startCleanFightIfPossible
                ?? throw new ArgumentNullException("startCleanFightIfPossible");
            _getDeclarationRemainingSeconds = getAttackDeclarationRemainingSeconds
                ?? throw new ArgumentNullException("getAttackDeclarationRemainingSeconds");
        }

        private Vector3 ResolveEngagementAnchor(ConquestMission context) => _resolveEngagementAnchor(context);

        private void StartCleanFightIfPossible(ConquestMission context) { _startCleanFight(context); }

        private float GetDeclarationRemainingSeconds(ConquestMission context) => _getDeclarationRemainingSeconds(context);

        /// <summary>
        /// Gives the leader crew and every squad a drive-by state toward the engagement anchor and registers the attack.
        /// </summary>
        public void AttackAll(ConquestMission context)
        {
            // Only a living mission Driver becomes the target. Otherwise the states get null and
            // work from the anchor.
            Entity target = context.Driver != null && context.Driver.Exists() && !context.Driver.IsDead ? context.Driver : null;
            Vector3 anchor = this.ResolveEngagementAnchor(context);
            // Clearing first means a repeated call replaces the running machines instead of
            // stacking them.
            context.Machines.Clear();
            // Drive-by states get a 60000 ms timeout, and every squad uses the mission's
            // RivalGang.
            this.AddDriveByMachine(context, context.Leader, context.Members, target, anchor, 60000, context.RivalGang);
            foreach (ConquestSquad squad in context.Squads)
            {
                this.AddDriveByMachine(context, squad.Driver, squad.Passengers, target, anchor, 60000, context.RivalGang);
            }

            // No machines were added when the leader and every squad driver are missing or dead.
            // The attack is then dropped without registration.
            if (context.Machines.Count == 0)
            {
                DebugUtils.Log(_config, StringTable.bHt() + (context.Event?.Name ?? StringTable.hr()) + StringTable.bKd());
                context.CombatTask = Slot.i;
                return;
            }

            context.CombatTask = Slot.D;
            // The attack is registered for 90000 ms, longer than the 60000 ms drive-by. The gang
            // comes from the mission Profile, or None.
            _territoryEngine?.RegisterActiveAttackContext(context.Profile?.GangId ?? GangId.None, context.RivalGang, context.RallyPoint, 90000, context.Event?.Name ?? StringTable.TG());
            DebugUtils.Log(_config, string.Format(StringTable.bKE(), context.Event.Name, context.Machines.Count));
        }

        private void AddDriveByMachine(ConquestMission context, Ped leader, List<Ped> members, Entity target, Vector3 anchor, int timeoutMs, GangId gang)
        {
            // A missing or dead leader skips this crew only. The caller still tries the other
            // squads.
            if (leader == null || !leader.Exists() || leader.IsDead)
            {
                DebugUtils.Log(_config, StringTable.bKe());
                return;
            }

            // The leader is always first in the crew. Members are appended as given, without
            // filtering out dead ones.
            List<Ped> crew = new List<Ped> { leader };
            if (members != null)
            {
                crew.AddRange(members);
            }

            DebugUtils.Log(_config, string.Format(StringTable.bKF(), leader.Handle, leader.IsInVehicle(), crew.Count, gang,
                target != null ? target.Handle.ToString() : StringTable.TextSlot104()));

            PedStateMachine machine = new PedStateMachine(leader, null, StringTable.Bpj());
            // An alerted mission gets GangDriveBy toward the rally point and anchor without a
            // target entity. Otherwise DriveByState is aimed at the target, which may be null.
            if (context.IsAlerted)
            {
                machine.SetState(new GangDriveBy(leader, timeoutMs, crew, context.RallyPoint, anchor, _config, gang));
            }
            else
            {
                machine.SetState(new DriveByState(leader, timeoutMs, crew, target, anchor, _config, gang, null, null));
            }
            context.Machines.Add(machine);
        }

        private static bool UsesDismountFiring(StrategySpec strategy)
        {
            // Compares the strategy's Firing mode with a StringTable value, ignoring case. A null
            // strategy never counts as dismount.
            return string.Equals(strategy?.Firing, StringTable.bdg(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the leader crew and every squad an assault state; a dismount attack (forced or by strategy) gets a
        /// strategy-based timeout and starts the clean fight right away.
        /// </summary>
        public void StartAttack(ConquestMission context, bool forceDismount = false)
        {
            Entity target = context.Driver != null && context.Driver.Exists() && !context.Driver.IsDead ? context.Driver : null;
            Vector3 anchor = this.ResolveEngagementAnchor(context);
            context.Machines.Clear();
            // A dismount is used either because the caller forces it or because the strategy's
            // firing mode asks for it.
            bool dismount = forceDismount || UsesDismountFiring(context.Strategy);
            int timeoutMs;
            if (!dismount)
            {
                timeoutMs = 90000;
            }
            else
            {
                int? strategyTimeout = context.Strategy?.TimeoutMs;
                // The dismount timeout is the strategy timeout plus 5000 ms, never below 25000. A
                // strategy timeout of 30000 gives 35000, and 10000 gives 25000. No strategy
                // timeout counts as 20000, which also gives 25000.
                timeoutMs = Math.Max(strategyTimeout.GetValueOrDefault(20000) + 5000, 25000);
            }

            this.AddAssaultMachine(context, context.Leader, context.Members, target, anchor, timeoutMs, context.RivalGang, dismount);
            foreach (ConquestSquad squad in context.Squads)
            {
                this.AddAssaultMachine(context, squad.Driver, squad.Passengers, target, anchor, timeoutMs, context.RivalGang, dismount);
            }

            if (context.Machines.Count == 0)
            {
                DebugUtils.Log(_config, StringTable.bHt() + (context.Event?.Name ?? StringTable.hr()) + StringTable.bKf());
                context.CombatTask = Slot.i;
                return;
            }

            // A missing target is only logged. The attack still starts against the anchor.
            if (target == null)
            {
                DebugUtils.Log(_config, StringTable.BpN() + context.Event.Name + StringTable.bKG());
            }

            context.CombatTask = Slot.D;
            // The registration lasts 30000 ms beyond the state timeout. For example, 90000 gives
            // 120000.
            _territoryEngine?.RegisterActiveAttackContext(context.Profile?.GangId ?? GangId.None, context.RivalGang, context.RallyPoint, timeoutMs + 30000, context.Event?.Name ?? StringTable.dg());
            if (dismount)
            {
                // The clean fight starts only for dismount attacks, after the machines exist and
                // the attack is registered.
                this.StartCleanFightIfPossible(context);
            }

            DebugUtils.Log(_config, string.Format(StringTable.bKg(), context.Event.Name,
                dismount ? string.Format(StringTable.bKH(), this.GetDeclarationRemainingSeconds(context)) : StringTable.IQ(),
                context.Machines.Count));
        }

        private void AddAssaultMachine(ConquestMission context, Ped leader, List<Ped> members, Entity target, Vector3 anchor, int timeoutMs, GangId gang, bool dismount)
        {
            if (leader == null || !leader.Exists() || leader.IsDead)
            {
                // A missing or dead leader skips this crew silently.
                return;
            }

            List<Ped> crew = new List<Ped> { leader };
            if (members != null)
            {
                crew.AddRange(members);
            }

            PedStateMachine machine = new PedStateMachine(leader, null, StringTable.Bpj());
            if (dismount)
            {
                // A blank strategy weapon falls back to the default StringTable weapon.
                string weapon = string.IsNullOrWhiteSpace(context.Strategy?.Weapon) ? StringTable.BKt() : context.Strategy.Weapon;
                // The dismount state gets GangId.None instead of the rival gang, fixed speeds of
                // 25 and 55, and the Sniper stance. It receives the declaration's remaining
                // seconds in the argument slot where the other branch passes the shoot distance.
                machine.SetState(new DismountAssaultState(leader, timeoutMs, crew, target, anchor, _config, GangId.None, 25f, 55f,
                    DismountAssaultState.GangResponseStance.Sniper, weapon, this.GetDeclarationRemainingSeconds(context), null, null));
            }
            else
            {
                // Speeds come from the strategy when present, else from the event's dismount
                // values. The shoot distance defaults to 0 when there is no strategy.
                float driveSpeed = context.Strategy?.DriveSpeed ?? context.Event.DismountDriveSpeed;
                float escapeSpeed = context.Strategy?.EscapeSpeed ?? context.Event.DismountEscapeSpeed;
                float shootDistance = context.Strategy?.ShootDistance ?? 0f;
                machine.SetState(new DismountAssaultState(leader, timeoutMs, crew, target, anchor, _config, gang, driveSpeed, escapeSpeed,
                    DismountAssaultState.GangResponseStance.Assault, StringTable.BKt(), shootDistance, null, null));
            }
            context.Machines.Add(machine);
        }
    }
}
