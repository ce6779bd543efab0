/*
 * Decides whether a gang answers a detected event and, if so, launches the response as a
 * ConquestMission. TryDispatch screens the target, resolves the responding gang and strategy, and
 * sizes the squad from nearby enemy counts and faction funds. It then rolls whether the crew
 * arrives on foot and builds the vehicle spawn list. Next it either hands a spawn callback to the
 * economy's approval step or calls SpawnGroup directly; the callback runs through TrySpawnGroup,
 * which re-checks the target before calling SpawnGroup. SpawnGroup creates the mission, tags it
 * with the strategy, registers it in activeEvents, debits the faction and applies cooldowns.
 * PickStrategy, BuildVehicles and the arrival helpers share the same config, random, economy and
 * territory state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class GangRegistry
    {
        /// <summary>
        /// Returns true at once when the event sets no vehicle rule. Otherwise it finds the
        /// driver's vehicle and checks the configured rules in a fixed order: player occupancy,
        /// driver seat, minimum seats, maximum occupants, then class list. The first failed rule
        /// returns false.
        /// </summary>
        private bool MeetsVehicleRequirements(EventDefinition eventDefinition, Ped driver)
        {
            // With every vehicle setting unset, no vehicle is needed, so even a null or missing
            // driver passes.
            if (
                !eventDefinition.DetectRequiresVehicle
                && !eventDefinition.DetectRequiresDriver
                && eventDefinition.DetectMinVehicleSeats <= 0
                && eventDefinition.DetectMaxVehicleOccupants <= 0
                && string.IsNullOrWhiteSpace(eventDefinition.DetectVehicleClasses)
            )
            {
                return true;
            }

            // The vehicle stays null when the driver is null or gone, and the check below then
            // rejects it.
            Vehicle vehicle = null;
            if (driver != null && ((Entity)driver).Exists())
            {
                if (driver.IsInVehicle())
                {
                    vehicle = driver.CurrentVehicle;
                }
                // Falls back to LastVehicle when the driver is on foot or the current vehicle no
                // longer exists, so a driver who just stepped out still counts for seat, occupant
                // and class rules.
                if (vehicle == null || !((Entity)vehicle).Exists())
                {
                    Vehicle lastVehicle = driver.LastVehicle;
                    if (lastVehicle != null && ((Entity)lastVehicle).Exists())
                    {
                        vehicle = driver.LastVehicle;
                    }
                }
            }
            // A wrecked or undriveable vehicle fails every configured rule, including a class-only
            // rule.
            if (vehicle == null || !((Entity)vehicle).Exists() || ((Entity)vehicle).IsDead || !vehicle.IsDriveable)
            {
                return false;
            }
            // A vehicle with the player inside is never accepted, whatever the other settings say.
            if (
                ((Entity)Game.Player.Character) != null
                && Game.Player.Character.Exists()
                && Game.Player.Character.IsInVehicle(vehicle)
            )
            {
                return false;
            }
            // Requires the driver to be seated in the driver's seat of this exact vehicle; a
            // vehicle found only through LastVehicle fails here because the driver is not in it.
            if (eventDefinition.DetectRequiresDriver)
            {
                if (
                    driver == null
                    || !((Entity)driver).Exists()
                    || !driver.IsInVehicle(vehicle)
                    || driver.SeatIndex != VehicleSeat.Driver
                )
                {
                    return false;
                }
            }
            if (eventDefinition.DetectMinVehicleSeats > 0)
            {
                // Uses the model's seat count, not current occupancy; for example, a minimum of 4
                // with a two-seat model rejects the vehicle.
                int seatCount = Function.Call<int>(
                    Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS,
                    ((Entity)vehicle).Model.Hash
                );
                if (seatCount < eventDefinition.DetectMinVehicleSeats)
                {
                    return false;
                }
            }
            if (eventDefinition.DetectMaxVehicleOccupants > 0)
            {
                // Only occupants that still exist are counted; with a maximum of 2 and three live
                // occupants the vehicle is rejected.
                int occupantCount = Enumerable.Count<Ped>(vehicle.Occupants, (Ped occupant) => occupant.Exists());
                if (occupantCount > eventDefinition.DetectMaxVehicleOccupants)
                {
                    return false;
                }
            }
            // Reached when only other rules were set; an empty class list then accepts any class.
            if (string.IsNullOrWhiteSpace(eventDefinition.DetectVehicleClasses))
            {
                return true;
            }
            // Entries are comma-separated and parsed case-insensitively as VehicleClass names, so
            // "Sedans, SUVs" matches either class. Entries that fail to parse are skipped, and if
            // none matches the result is false.
            foreach (
                string entry in eventDefinition.DetectVehicleClasses.Split(
                    new char[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries
                )
            )
            {
                string className = entry.Trim();
                if (
                    className.Length != 0
                    && Enum.TryParse<VehicleClass>(className, true, out var result)
                    && vehicle.ClassType == result
                )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a response was spawned right away. Each rejection returns false,
        /// and so does a dispatch claimed by the approval step, whose spawn may still happen later
        /// through TrySpawnGroup.
        /// </summary>
        private bool TryDispatch(EventDefinition definition, Ped target, int now)
        {
            if (target == null || !((Entity)target).Exists() || ((Entity)target).IsDead)
            {
                return false;
            }
            Interaction interaction = null;
            // In this trigger mode the event must attach to an interaction the target is in. Each
            // interaction dispatches a given event name only once; SpawnGroup records the name
            // after a successful spawn.
            if (string.Equals(definition.TriggerMode, StringTable.BTI(), StringComparison.OrdinalIgnoreCase))
            {
                interaction = FindMatchingInteraction(definition, target);
                if (interaction == null || interaction.DispatchedActiveInteractionEvents.Contains(definition.Name))
                {
                    return false;
                }
                // The player distance gate applies only in this mode and only when the player
                // character exists; beyond GetPlayerMaxDistance the dispatch is skipped.
                Ped character = Game.Player.Character;
                if (character != null && ((Entity)character).Exists())
                {
                    Vector3 position = ((Entity)character).Position;
                    float playerDistance = position.DistanceTo(((Entity)target).Position);
                    float maxDistance = GetPlayerMaxDistance(definition);
                    if (playerDistance > maxDistance)
                    {
                        DebugUtils.Log(
                            config,
                            string.Format(
                                "[ActiveContest] skip active strategy {0}; player={1:F1}m threshold={2:F1}m target={3}",
                                definition.Name,
                                playerDistance,
                                maxDistance,
                                interaction.InteractionName
                            )
                        );
                        return false;
                    }
                }
            }
            // Start conditions are checked against the target's current position before any
            // responder is resolved.
            if (!AreStartConditionsMet(definition, ((Entity)target).Position, target))
            {
                return false;
            }
            // ResolveResponder yields the gang plus an optional responder and strategy; a null
            // gang means nobody can answer.
            GangProfile gang = ResolveResponder(definition, target, out var responder, out var strategy);
            if (gang == null)
            {
                DebugUtils.Log(config, "[StratV] no responder available for " + definition.Name + "; event skipped");
                return false;
            }
            // Responder values override the event's values. A responder FootChance below zero
            // counts as unset, so the event's chance is used instead.
            string arrivalSource = responder?.Source ?? definition.ResponderSource;
            int footChance = ((responder != null && responder.FootChance >= 0) ? responder.FootChance : definition.FootChance);
            // The target's own gang is the attacker. Rally events must also pass CanRunEvent.
            // Adopt events need territory to report a rival spot near the target for that gang.
            GangId attackerGang = PedQuery.GetGangId(config, target);
            if (definition.RallyCluster)
            {
                if (!CanRunEvent(definition, attackerGang, target))
                {
                    return false;
                }
            }
            else if (
                definition.AdoptCluster
                && !territory.TryGetNearestRivalSpot(attackerGang, ((Entity)target).Position, out var _)
            )
            {
                DebugUtils.Log(
                    config,
                    "[InteractV+] skip adopt-cluster " + definition.Name + " (no rival turf held)"
                );
                return false;
            }
            // Tiered scaling: the squad size follows the detected enemy count.
            if (responder != null && responder.PerDetected > 0)
            {
                // Squad size is ceil(detected / PerDetected), clamped to [min, max]. For example,
                // 7 detected with PerDetected 3, min 1 and max 4 gives ceil(2.33) = 3. PedCountMin
                // and PedCountMax below zero mean unset and default to 1 and PedCount.
                int detected = CountNearbyWitnesses(definition, target);
                int minCount = ((definition.PedCountMin >= 0) ? definition.PedCountMin : 1);
                int maxCount = ((definition.PedCountMax >= 0) ? definition.PedCountMax : definition.PedCount);
                // If the configured max is below the min, max is raised to the larger of min and
                // PedCount, so the clamp never inverts.
                if (maxCount < minCount)
                {
                    maxCount = Math.Max(minCount, definition.PedCount);
                }
                int squadSize = Math.Max(
                    minCount,
                    Math.Min(maxCount, (int)Math.Ceiling((float)detected / (float)responder.PerDetected))
                );
                // All three counts are set to the same value on the clone, so any later roll
                // between min and max yields exactly squadSize.
                definition = definition.Clone();
                definition.PedCount = squadSize;
                definition.PedCountMin = squadSize;
                definition.PedCountMax = squadSize;
                DebugUtils.Log(
                    config,
                    string.Concat(
                        string.Format("[InteractV+] {0} detected {1} -> squad {2}", definition.Name, detected, squadSize),
                        " (", responder.GroupRef ?? responder.Source, ")"
                    )
                );
            }

            // Economy: the picked strategy costs the faction; a broke faction fields
            // a short squad.
            int committed = 0;
            // Funds scale the squad only when the picked strategy has a positive cost and the
            // economy is enabled; otherwise committed stays 0 and nothing is debited later.
            if (strategy != null && strategy.Cost > 0)
            {
                if (economy?.IsEnabled == true)
                {
                    int funds = economy.GetFactionMoney(gang.GangId.Ref);
                    // Funds over cost, clamped to 0..1. Negative funds give 0, and funds at or
                    // above the cost give 1.
                    float ratio = Math.Min(1f, Math.Max(0f, (float)funds / (float)strategy.Cost));
                    int minPeds = ((definition.PedCountMin >= 0) ? definition.PedCountMin : definition.PedCount);
                    int maxPeds = ((definition.PedCountMax >= 0) ? definition.PedCountMax : definition.PedCount);
                    if (maxPeds < minPeds)
                    {
                        maxPeds = minPeds;
                    }
                    // Interpolates between min and max. With min 2, max 6, funds 300 and cost 600,
                    // ratio 0.5 gives 2 + 4 × 0.5 = 4.
                    int squad = (int)Math.Round((double)minPeds + (double)(maxPeds - minPeds) * (double)ratio);
                    int ownedSpots = territory?.GetOwnedSpotCount(gang.GangId) ?? 0;
                    // Held turf caps the squad at owned spots × MenPerSpot (at least 1 per spot).
                    // For example, 1 spot with MenPerSpot 3 cuts 4 down to 3. Holding no turf
                    // leaves the squad uncapped.
                    if (ownedSpots > 0)
                    {
                        squad = Math.Min(squad, ownedSpots * Math.Max(1, economy.Tuning.MenPerSpot));
                    }
                    // The final clamp restores the minimum, so the turf cap can never push the
                    // squad below minPeds.
                    squad = Math.Max(minPeds, Math.Min(squad, maxPeds));
                    definition = definition.Clone();
                    definition.PedCount = squad;
                    definition.PedCountMin = squad;
                    definition.PedCountMax = squad;
                    // Each vehicle entry is scaled the same way: round(1 + (max − 1) × ratio), at
                    // least 1. A max of 3 at ratio 0.5 gives 2, and ratio 0 gives 1. CountMin and
                    // CountMax are set to −1 so the scaled Count is what later code reads.
                    if (definition.Vehicles.Count > 0)
                    {
                        List<SpawnVehicleSpec> scaledVehicles = new List<SpawnVehicleSpec>();
                        foreach (SpawnVehicleSpec vehicle in definition.Vehicles)
                        {
                            int vehicleMax = Math.Max(1, (vehicle.CountMax >= 0) ? vehicle.CountMax : vehicle.Count);
                            scaledVehicles.Add(
                                new SpawnVehicleSpec
                                {
                                    Model = vehicle.Model,
                                    GroupRef = vehicle.GroupRef,
                                    Count = Math.Max(1, (int)Math.Round((double)(1f + (float)(vehicleMax - 1) * ratio))),
                                    CountMin = -1,
                                    CountMax = -1,
                                    SpawnDistance = vehicle.SpawnDistance,
                                    UseSiren = vehicle.UseSiren,
                                    SpawnDelay = vehicle.SpawnDelay,
                                    PedCount = vehicle.PedCount
                                }
                            );
                        }
                        definition.Vehicles = scaledVehicles;
                    }
                    // Cost is charged in proportion to the squad fielded, truncated. For example,
                    // cost 600, squad 4, max 6 gives 400. SpawnGroup debits this amount.
                    committed = ((maxPeds > 0) ? ((int)((float)strategy.Cost * ((float)squad / (float)maxPeds))) : 0);
                    DebugUtils.Log(
                        config,
                        string.Concat(
                            string.Format(
                                "[Economy] {0} -> {1} funding {2} (ratio {3})",
                                definition.Name,
                                gang.RefName,
                                funds,
                                strategy.Cost
                            ),
                            string.Format("; scale {0:F2} → turf {1} → squad {2} + {3}/{4} vehicle seats", ratio, ownedSpots, squad, definition.Vehicles.Count, committed)
                        )
                    );
                }
            }

            // random.Next(100) yields 0..99, so a chance of 0 or less never rolls foot and 100 or
            // more always does.
            bool onFoot = footChance > 0 && random.Next(100) < footChance;

            // The strategy's arrival overrides the event's; an arrival that
            // needs a vehicle cancels the foot roll.
            string arrival = !string.IsNullOrWhiteSpace(strategy?.Arrival)
                ? strategy.Arrival.Trim()
                : definition.ArrivalMode;
            // IsMobileArrival also covers the escape arrivals, so those clear the foot roll as
            // well.
            if (onFoot && IsMobileArrival(arrival))
            {
                DebugUtils.Log(
                    config,
                    "[Scenario] fallback scenario="
                        + definition.Name
                        + " arrival="
                        + arrivalSource
                        + " requested="
                        + arrival
                );
                onFoot = false;
            }

            // The spawn list is chosen in priority order. A list from BuildVehicles wins, and an
            // empty one means a foot override. Next come foot, then the event's own vehicles, then
            // the gang's default vehicles, which are used when no ResponderGroupRef is set or the
            // source is "strategy". An empty list later sends SpawnGroup to SpawnResponders.
            List<SpawnVehicleSpec> strategyVehicles = BuildVehicles(gang, definition, strategy);
            List<SpawnVehicleSpec> spawnSpecs;
            if (strategyVehicles != null)
            {
                spawnSpecs = strategyVehicles;
            }
            else if (onFoot)
            {
                spawnSpecs = new List<SpawnVehicleSpec>();
            }
            else if (definition.Vehicles.Count > 0)
            {
                spawnSpecs = definition.Vehicles;
            }
            else if (
                string.IsNullOrEmpty(definition.ResponderGroupRef)
                || string.Equals(arrivalSource, "strategy", StringComparison.OrdinalIgnoreCase)
            )
            {
                spawnSpecs = BuildVehicleSpawns(gang, false);
            }
            else
            {
                spawnSpecs = new List<SpawnVehicleSpec>();
            }
            // The responder's vehicle model replaces only the model on non-strategy specs, keeping
            // counts, delays and distances. Empty lists are left as they are.
            if (strategyVehicles == null
                && !string.IsNullOrWhiteSpace(responder?.Vehicle)
                && spawnSpecs.Count > 0)
            {
                spawnSpecs = Enumerable.ToList<SpawnVehicleSpec>(
                    Enumerable.Select(spawnSpecs, delegate(SpawnVehicleSpec vehicle)
                    {
                        return new SpawnVehicleSpec
                        {
                            Model = responder.Vehicle,
                            GroupRef = vehicle.GroupRef,
                            Count = vehicle.Count,
                            CountMin = vehicle.CountMin,
                            CountMax = vehicle.CountMax,
                            SpawnDistance = vehicle.SpawnDistance,
                            UseSiren = vehicle.UseSiren,
                            SpawnDelay = vehicle.SpawnDelay,
                            PedCount = vehicle.PedCount
                        };
                    })
                );
            }
            // Filtered by the final arrival mode; BuildVehicles already filtered its own output
            // with the same helper.
            spawnSpecs = FilterVehicleSpecs(spawnSpecs, arrival);

            // If the approval step claims the dispatch, this call reports false. The spawn then
            // runs through TrySpawnGroup with the approver's payer and the game time at that
            // moment, not `now`.
            if (economy?.Approval != null && economy.Approval.InterceptContestation(definition, gang, PedQuery.GetGangId(config, target), ((Entity)target).Position, now, strategy, committed, payer => TrySpawnGroup(definition, gang, target, Game.GameTime, spawnSpecs, strategy, committed, interaction, payer)))
            {
                return false;
            }
            // The direct path passes no payer and spawns with the dispatch time.
            return SpawnGroup(definition, gang, target, now, spawnSpecs, strategy, committed, interaction, null);
        }

        /// <summary>
        /// Spawn callback for the approval step. Whenever it is invoked, it re-checks that the
        /// target is still alive, has no registered state, is not already in an interaction, that
        /// the event can still start, and that start conditions still hold. The first failed check
        /// logs and returns false.
        /// </summary>
        private bool TrySpawnGroup(EventDefinition definition, GangProfile gang, Ped target, int now, List<SpawnVehicleSpec> spawnSpecs, StrategySpec strategy, int committed, Interaction interaction, LieutenantPayer payer)
        {
            if (target == null || !((Entity)target).Exists() || ((Entity)target).IsDead)
            {
                Config logConfig = this.config;
                string text = "[SpawnResponse] cancelled before spawn for " + (((definition != null) ? definition.Name : null) ?? "<null>") + " because the target is dead";
                DebugUtils.Log(logConfig, text);
                return false;
            }
            string stateName;
            // Any state name registered for the target blocks the spawn, whatever the state is.
            if (PedStateRegistry.TryGetStateName(target, out stateName, null))
            {
                Config config = this.config;
                string text2 = string.Format("[SpawnResponse] skip {0} target {1}", definition.Name, ((PoolObject)target).Handle) + " state " + (stateName ?? "<null>");
                DebugUtils.Log(config, text2);
                return false;
            }
            Interaction currentInteraction = PedQuery.FindInteraction(target);
            if (currentInteraction != null)
            {
                Config config2 = this.config;
                string text3 = string.Format("[SpawnResponse] skip {0} target {1}", definition.Name, ((PoolObject)target).Handle) + " is already in interaction " + (currentInteraction.InteractionName ?? "<null>");
                DebugUtils.Log(config2, text3);
                return false;
            }
            // Availability is checked again at the callback's own time; TryDispatch itself does
            // not call CanStartEvent.
            if (!this.CanStartEvent(definition, now, false))
            {
                Config config3 = this.config;
                string text4 = "[SpawnResponse] cancelled " + definition.Name + " because the strategy is unavailable";
                DebugUtils.Log(config3, text4);
                return false;
            }
            if (!this.AreStartConditionsMet(definition, ((Entity)target).Position, target))
            {
                Config config4 = this.config;
                string text5 = "[SpawnResponse] cancelled " + definition.Name + " because target " + string.Format("{0} left the zone", ((PoolObject)target).Handle);
                DebugUtils.Log(config4, text5);
                return false;
            }
            string text6 = string.Format("[SpawnResponse] re-check passed for {0} target={1}", definition.Name, ((PoolObject)target).Handle);
            DebugUtils.Log(this.config, text6);
            // The payer is wrapped as a nullable so SpawnGroup can tell it apart from the direct
            // path's null.
            return this.SpawnGroup(definition, gang, target, now, spawnSpecs, strategy, committed, interaction, new LieutenantPayer?(payer));
        }

        /// <summary>
        /// Builds the mission through one of four creators, then finishes it. It tags the profile
        /// and strategy, handles deferred or reinforcement state, registers the mission, debits
        /// money, and applies cooldown and aggression. A failure before registration returns false
        /// with nothing recorded.
        /// </summary>
        private bool SpawnGroup(EventDefinition definition, GangProfile gang, Ped target, int now, List<SpawnVehicleSpec> spawnSpecs, StrategySpec strategy, int committed, Interaction interaction, LieutenantPayer? payer)
        {
            // Cluster events never spawn vehicles; the others use vehicles only when the spawn
            // list is non-empty.
            bool useVehicles = !definition.RallyCluster && !definition.AdoptCluster && spawnSpecs.Count > 0;
            Vector3 parkingPoint;
            // Alley parking validation can veto the spawn, and it supplies the parking point used
            // by vehicle spawns.
            if (!this.ValidateAlleyParking(definition, ((Entity)target).Position, useVehicles, out parkingPoint))
            {
                return false;
            }
            ConquestMission mission;
            if (definition.RallyCluster)
            {
                mission = this.StartEvent(definition, gang, target, now);
            }
            else if (definition.AdoptCluster)
            {
                mission = this.TryStartConquest(definition, gang, target, now);
            }
            else if (spawnSpecs.Count > 0)
            {
                // The strategy's arrival, or else the event's, decides whether CreateEventSpawnAt
                // treats the spawn as a foot arrival.
                mission = this.CreateEventSpawnAt(definition, gang, target, now, spawnSpecs, IsFootArrival(strategy?.Arrival ?? definition.ArrivalMode), (GangLoadout)null, parkingPoint);
            }
            else
            {
                mission = this.SpawnResponders(definition, gang, target, now);
            }
            if (mission == null)
            {
                return false;
            }
            // Profile and strategy must be set before the checks below, because GetArrivalMode
            // reads the ProfileName that ApplyStrategy writes.
            mission.Profile = gang;
            ApplyStrategy(mission, strategy);
            // An active-trigger event that does not reinforce and uses a non-mobile arrival is
            // flagged IsCompleted and logged as deferred until the target reaches iACTIVE.
            if (
                string.Equals(definition.TriggerMode, "active", StringComparison.OrdinalIgnoreCase)
                && !definition.ReinforceActiveInteraction
                && !IsMobileArrival(GetArrivalMode(mission))
            )
            {
                mission.IsCompleted = true;
                DebugUtils.Log(
                    this.config,
                    "[StratV] " + definition.Name + " deferred start until InteractV target reaches iACTIVE (" + GetArrivalMode(mission)
                );
            }
            // Works out which side of an interaction the gang joins. If the gang is GangA of the
            // given interaction, sideA is true; if it is GangB, sideA is false. If it is neither,
            // that interaction is dropped and the nearest one is searched for instead.
            if (definition.ReinforceActiveInteraction && ((Entity)target) != null && ((Entity)target).Exists())
            {
                bool sideA = true;
                Interaction reinforced = interaction;
                if (reinforced != null)
                {
                    if (reinforced.GangA == gang.GangId)
                    {
                        sideA = true;
                    }
                    else if (reinforced.GangB == gang.GangId)
                    {
                        sideA = false;
                    }
                    else
                    {
                        reinforced = null;
                    }
                }
                if (reinforced == null)
                {
                    // The search radius is at least 40. A DetectRadius of 30 gives 40, and an
                    // unset (0) radius gives 80.
                    float radius = Math.Max(40f, ((definition.DetectRadius > 0f) ? definition.DetectRadius : 80f));
                    reinforced = this.FindNearestInteraction(gang.GangId, ((Entity)target).Position, radius, out sideA);
                }
                // The found interaction may be null; it is stored anyway, and the chosen side is
                // kept in IsPaused.
                mission.PendingInteraction = reinforced;
                mission.IsPaused = sideA;
                mission.IsAborted = true;
                DebugUtils.Log(
                    this.config,
                    "[StratV] "
                        + definition.Name
                        + " attack-progress reinforcement target="
                        + ((reinforced != null) ? StringTable.BUQ() : StringTable.BUp())
                        + "; "
                        + string.Format("side={0}", sideA)
                );
            }
            // Escape arrivals need TryAssignPed to succeed. On failure the mission is cleaned up
            // and dropped before registration, so no money, cooldown or aggression is recorded.
            if (IsFootArrival(GetArrivalMode(mission)) && !this.TryAssignPed(mission, target, now))
            {
                DebugUtils.Log(this.config, string.Concat("[OptionB] drop ", definition.Name, " because escape spawn failed"));
                this.CleanUpMission(mission);
                return false;
            }
            // The event name is recorded on the interaction only after registration, which blocks
            // a repeat dispatch for that interaction in TryDispatch.
            this.activeEvents.Add(mission);
            if (interaction != null)
            {
                interaction.DispatchedActiveInteractionEvents.Add(definition.Name);
            }
            // Commit the faction's money.
            if (committed > 0 && payer.GetValueOrDefault() != LieutenantPayer.Player && economy != null && economy.IsEnabled)
            {
                // The debit is capped at the funds on hand: committed 400 with 250 available
                // spends 250. Zero funds count as spent without calling TrySpend, and Persist runs
                // only when money actually moved. A Player payer skips this debit entirely.
                int available = Math.Max(0, economy.GetFactionMoney(gang.GangId.Ref));

                int funded = Math.Min(committed, available);
                bool spent = funded == 0 || economy.TrySpend(gang.GangId.Ref, funded);
                int remaining = economy.GetFactionMoney(gang.GangId.Ref);
                if (spent && funded > 0)
                {
                    economy.Persist();
                }
                DebugUtils.Log(
                    this.config,
                    string.Concat(
                        "[Economy] " + definition.Name + " dispatched " + gang.GangId.Ref + "; ",
                        string.Format("cost {0} funded {1}/{2}; ", committed, funded, available, remaining),
                        string.Format("attempted {0}, success {1}", spent && funded > 0, spent)
                    )
                );
            } else if (committed > 0 && payer.GetValueOrDefault() == LieutenantPayer.Player) {
                DebugUtils.Log(this.config, string.Concat("[Economy] " + definition.Name + " dispatched " + gang.GangId.Ref + "; ", string.Format("player lieutenant paid {0}", committed)));
            }
            // Cooldown is applied only after a successful spawn. Offensive events also record
            // aggression against the mission's rival gang.
            this.ApplyCooldown(definition, gang.GangId, strategy, now);
            if (definition.Offensive)
            {
                territory?.RecordAggression(gang.GangId, mission.RivalGang);
            }
            string text = string.Format("[StratV] handled event={0} response={1} target={2}", definition.Name, mission.CombatTask, ((PoolObject)target).Handle);
            DebugUtils.Log(this.config, text);
            return true;
        }

        /// <summary>
        /// No cooldown is applied without an enabled economy or for GangId.None. Otherwise it
        /// passes the faction's current money and SlowCooldownMs to the cooldown store.
        /// </summary>
        private void ApplyCooldown(
            EventDefinition definition,
            GangId gangId,
            StrategySpec strategy,
            int now
        )
        {
            if (!(economy?.IsEnabled ?? false) || gangId == GangId.None)
            {
                return;
            }

            cooldowns.ApplyCooldown(definition, gangId, strategy, now, economy.GetFactionMoney(gangId.Ref), economy.Tuning.SlowCooldownMs);
        }

        /// <summary>
        /// Looks up the gang's strategies for the event's operation, keeps those active at the
        /// current in-game hour, and picks one by weight. It returns null when nothing fits.
        /// timeGated is set only when strategies exist but none are active this hour, letting
        /// callers tell waiting apart from missing.
        /// </summary>
        private StrategySpec PickStrategy(
            GangProfile gang,
            EventDefinition definition,
            out bool timeGated
        )
        {
            timeGated = false;
            if (
                gang == null
                || definition == null
                || gang.Strategies == null
                || gang.Strategies.Count == 0
            )
            {
                DebugUtils.Log(
                    config,
                    "[StratV] skip "
                        + definition?.Name
                        + " gang=" + (gang?.RefName ?? "<null>")
                        + " no strategies for " + (definition?.ArrivalMode ?? "<null>")
                );
                return null;
            }
            // The lookup key is the trimmed Operation, or else Name; if that is still blank, it is
            // Name or "unknown".
            string operation = (
                string.IsNullOrWhiteSpace(definition.Operation) ? definition.Name : definition.Operation.Trim()
            );
            if (string.IsNullOrWhiteSpace(operation))
            {
                operation = definition.Name ?? "unknown";
            }
            if (
                !gang.Strategies.TryGetValue(
                    operation,
                    out List<StrategySpec> strategies
                )
                || strategies == null
                || strategies.Count == 0
            )
            {
                DebugUtils.Log(
                    config,
                    "[StratV] skip "
                        + definition.Name
                        + " gang="
                        + gang.RefName
                        + " operation="
                        + operation
                        + " no strategies for "
                        + definition.ArrivalMode
                );
                return null;
            }
            // The hour comes from the in-game clock, not wall time.
            int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
            int total = strategies.Count;
            strategies = Enumerable.ToList<StrategySpec>(
                Enumerable.Where(strategies, delegate(StrategySpec spec) {
                    return spec.IsActiveAtHour(hour);
                })
            );
            if (strategies.Count == 0)
            {
                timeGated = true;
                DebugUtils.Log(
                    config,
                    string.Format(
                        "[StratV] skip {0} gang={1} operation={2} — all strategies time-gated out (hour {3}) — waiting for the window to open",
                        definition.Name,
                        gang.RefName,
                        operation,
                        hour
                    )
                );
                return null;
            }
            // A weight below 1, or a null weight, counts as 1. With weights 3, 1 and 0 the total
            // is 5, and roll 0..4 picks the first for 0–2, the second for 3 and the third for 4.
            int totalWeight = Enumerable.Sum<StrategySpec>(
                strategies,
                (StrategySpec spec) => Math.Max(1, spec?.Weight ?? 1)
            );
            int roll = random.Next(Math.Max(1, totalWeight));
            foreach (StrategySpec candidate in strategies)
            {
                roll -= Math.Max(1, candidate?.Weight ?? 1);
                if (roll < 0)
                {
                    LogStrategyChoice(definition, gang, operation, candidate, strategies, total, hour);
                    return candidate;
                }
            }
            // The roll is below the same sum the loop subtracts, so the loop returns before
            // reaching this line.
            return strategies[0];
        }

        /// <summary>
        /// Logs the candidates still active after the time filter, how many the hour excluded, and
        /// whether only one strategy was available. It uses a short key line plus a detailed line.
        /// </summary>
        private void LogStrategyChoice(
            EventDefinition definition,
            GangProfile gang,
            string operation,
            StrategySpec chosen,
            List<StrategySpec> strategies,
            int total,
            int hour
        )
        {
            string text = string.Join(
                    ", ",
                    Enumerable.Select(
                        Enumerable.Where(strategies, (StrategySpec spec) => spec != null),
                        (StrategySpec spec) => spec.Label
                    )
                );
            // total is the count before time filtering, so the difference is the number of
            // time-gated strategies.
            int gatedOut = Math.Max(0, total - strategies.Count);
            DebugUtils.LogState(
                config,
                string.Format("[StratV] decision gang={0} operation={1} strategy={2}", gang.RefName, operation, text, gatedOut),
                "[StratV] decision event="
                    + definition.Name
                    + " gang="
                    + gang.RefName
                    + " operation="
                    + operation
                    + "; "
                    + string.Format("arrival={0} weight={1} hour={2} selected=[{3}]", chosen.Arrival, chosen.Weight, hour, text)
                    + (gatedOut > 0 ? string.Format(" ({0} more gated out by time window)", gatedOut) : "")
                    + (strategies.Count == 1 ? " (only strategy for this operation)" : "")
            );
        }

        /// <summary>
        /// ProfileName holds the arrival mode and StrategyName holds the scene file. Each takes the
        /// strategy's trimmed value when set, else the event's value, so a null strategy falls back
        /// to the event fully.
        /// </summary>
        private static void ApplyStrategy(ConquestMission mission, StrategySpec strategy)
        {
            if (mission == null)
            {
                return;
            }
            mission.Strategy = strategy;
            mission.ProfileName = !string.IsNullOrWhiteSpace(strategy?.Arrival)
                ? strategy.Arrival.Trim()
                : mission.Event?.ArrivalMode;
            mission.StrategyName = !string.IsNullOrWhiteSpace(strategy?.SceneFile)
                ? strategy.SceneFile.Trim()
                : mission.Event?.ArrivalScenarioFile;
        }

        private static string GetScenarioFile(ConquestMission mission)
        {
            // An empty StrategyName falls back to the event's scene file.
            return !string.IsNullOrWhiteSpace(mission?.StrategyName) ? mission.StrategyName : mission?.Event?.ArrivalScenarioFile;
        }

        /// <summary>
        /// Returns the mission's arrival. It falls back to the event's mode, and then to a
        /// StringTable default when the mission or event is missing or the event's mode is null; a
        /// blank but non-null event mode is returned as is.
        /// </summary>
        private static string GetArrivalMode(ConquestMission mission)
        {
            if (!string.IsNullOrWhiteSpace(mission?.ProfileName))
            {
                return mission.ProfileName;
            }
            string arrivalMode = mission?.Event?.ArrivalMode;
            if (arrivalMode == null)
            {
                arrivalMode = StringTable.agd();
            }
            return arrivalMode;
        }

        private static bool IsFootArrival(string arrival)
        {
            // Only the two escape modes count as foot arrivals, compared case-insensitively;
            // IsMobileArrival also includes them.
            return string.Equals(arrival, "escape-ride", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arrival, "escape-exit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The result has three meanings. Null means the strategy makes no vehicle choice, so other
        /// sources are used. An empty list means a foot override. Otherwise it is the filtered
        /// vehicle list. A strategy VehicleClass is tried first, then the strategy's plain model
        /// list.
        /// </summary>
        private List<SpawnVehicleSpec> BuildVehicles(
            GangProfile gang,
            EventDefinition definition,
            StrategySpec strategy
        )
        {
            string arrival = (
                !string.IsNullOrWhiteSpace(strategy?.Arrival)
                    ? strategy.Arrival.Trim()
                    : definition != null
                        ? definition.ArrivalMode
                        : null
            );
            string vehicleClass = strategy?.VehicleClass;
            if (!string.IsNullOrWhiteSpace(vehicleClass))
            {
                // A "foot" class conflicts with a mobile arrival, so it returns null and leaves
                // the choice to other sources; otherwise it yields an empty list.
                if (string.Equals(vehicleClass, "foot", StringComparison.OrdinalIgnoreCase))
                {
                    if (IsMobileArrival(arrival))
                    {
                        DebugUtils.Log(
                            config,
                            "[VehClass] skip "
                                + (definition != null ? definition.Name : null)
                                + " gang="
                                + gang?.RefName
                                + " foot override with arrival="
                                + arrival
                                + "; scenario cannot be completed on foot"
                        );
                        return null;
                    }
                    DebugUtils.Log(
                        config,
                        "[VehClass] event="
                            + (definition != null ? definition.Name : null)
                            + " gang="
                            + gang?.RefName
                            + " override foot"
                    );
                    return new List<SpawnVehicleSpec>();
                }
                VehicleClassSpec classSpec = PickVehicleClassByName(gang, vehicleClass);
                // A missing or empty class returns null, so the event's own vehicles are kept if
                // configured.
                if (classSpec == null || classSpec.Models.Count == 0)
                {
                    DebugUtils.LogState(
                        config,
                        "[VehClass] skip empty vehicle class " + gang?.RefName + "/" + vehicleClass,
                        "[VehClass] skip "
                            + (definition != null ? definition.Name : null)
                            + " gang="
                            + gang?.RefName
                            + " missing or empty vehicle class "
                            + vehicleClass
                            + "; keeping event vehicle if configured"
                    );
                    return null;
                }
                // Autodrive needs a class marked for drive-by; otherwise the class is skipped.
                bool autodrive = string.Equals(arrival, "ai-autodrive", StringComparison.OrdinalIgnoreCase);
                if (autodrive && !classSpec.CanDriveBy())
                {
                    DebugUtils.LogState(
                        config,
                        "[VehClass] skip " + gang?.RefName + classSpec.Name,
                        "[VehClass] skip gang="
                            + gang?.RefName
                            + " autodrive cannot spawn "
                            + classSpec.Name
                            + "; vehicle is not marked driveBy=true"
                    );
                    return null;
                }
                SpawnVehicleSpec firstVehicle = definition?.Vehicles?.FirstOrDefault();
                // Crew size is rolled from the event, and one model is picked at random from the
                // class. Autodrive uses the model's real seat count when known; otherwise the
                // class's declared seats are used, at least 1.
                int pedCount = Math.Max(1, definition.RollPedCount(random));
                string model = classSpec.Models[random.Next(classSpec.Models.Count)];
                int actualSeats = GetVehicleSeats(model);
                int seats = (
                    (autodrive && actualSeats > 0) ? actualSeats : Math.Max(1, classSpec.Seats)
                );

                // Siren and spawn distance come from the event's first vehicle. Distance falls
                // back to 180 when that vehicle is missing or its distance is not positive.
                List<SpawnVehicleSpec> list = CreateVehicleSpecs(
                    model,
                    seats,
                    pedCount,
                    (firstVehicle != null && firstVehicle.UseSiren),
                    (firstVehicle != null && firstVehicle.SpawnDistance > 0f)
                        ? firstVehicle.SpawnDistance
                        : 180f
                );
                list = FilterVehicleSpecs(list, arrival);

                SpawnVehicleSpec firstSpec = Enumerable.FirstOrDefault(list);
                DebugUtils.Log(
                    this.config,
                    "[VehClass] event="
                        + (definition != null ? definition.Name : null)
                        + " gang="
                        + gang?.RefName
                        + " class="
                        + classSpec.Name
                        + string.Format(
                            " model={0} peds={1} seats={2} crew={3} declared={4}",
                            ((firstSpec != null) ? firstSpec.Model : null) ?? "none",
                            pedCount,
                            seats,
                            actualSeats,
                            classSpec.Seats
                        )
                        + string.Format(" vehicles={0}", Enumerable.Sum(list, (SpawnVehicleSpec v) => v.Count))
                );
                return list;
            }
            // Yields one vehicle per non-blank model. Spawn distance is taken from the event's
            // first vehicle, or 60 when there is none; unlike the class path, a zero distance
            // there is kept.
            if (strategy?.Vehicles != null && strategy.Vehicles.Count > 0)
            {
                SpawnVehicleSpec firstVehicle2 = definition?.Vehicles?.FirstOrDefault();
                float spawnDistance = ((firstVehicle2 != null) ? firstVehicle2.SpawnDistance : 60f);
                bool useSiren = firstVehicle2 != null && firstVehicle2.UseSiren;
                return FilterVehicleSpecs(
                    Enumerable.ToList(
                        Enumerable.Select(
                            Enumerable.Where(
                                strategy.Vehicles,
                                (string model) => !string.IsNullOrWhiteSpace(model)
                            ),
                            delegate(string model) {
                                return new SpawnVehicleSpec
                                {
                                    Model = model,
                                    Count = 1,
                                    CountMin = -1,
                                    CountMax = -1,
                                    SpawnDistance = spawnDistance,
                                    UseSiren = useSiren,
                                    SpawnDelay = 0
                                };
                            }
                        )
                    ),
                    arrival
                );
            }
            // Null when the strategy sets neither a class nor models.
            return null;
        }

        /// <summary>
        /// Arrivals that move the responders to the target: the named ai- modes, both escape modes,
        /// and one StringTable value, all compared case-insensitively.
        /// </summary>
        private static bool IsMobileArrival(string arrival)
        {
            return string.Equals(arrival, "ai-autodrive", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arrival, "ai-knock", StringComparison.OrdinalIgnoreCase)
                || IsFootArrival(arrival)
                || string.Equals(arrival, "ai-bike-100", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arrival, "ai-hbike-100", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arrival, "ai-vehicle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arrival, "ai-shootfrom", StringComparison.OrdinalIgnoreCase)
                || string.Equals(arrival, StringTable.TI(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the strategy's ShootDistance, or 50 when absent, and never returns below 20. For
        /// example, 15 becomes 20 and a missing strategy gives 50.
        /// </summary>
        private static float GetShootRange(ConquestMission mission)
        {
            float minimum = 20f;
            float? shootDistance = mission?.Strategy?.ShootDistance;
            return Math.Max(minimum, shootDistance.GetValueOrDefault(50f));
        }
    }
}
