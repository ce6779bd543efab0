/*
 * Picks rival gang targets and spawns gang responder convoys with their vehicles around a point of
 * interest. FindRivalSpot and FindNearestInteraction find what a gang should move against or join.
 * CreateEventSpawnAt is the central routine: it takes a horizontal direction from the player
 * toward the origin and its perpendicular, builds a ConquestMission, spawns the first successful
 * vehicle as the leading group, queues delayed ones as plans, and sends every driver toward the
 * event position. Spawn points come from FindSpawnPosition, FindSpawnPositionNearRoad,
 * FindClearSpawnPoint and ValidateSpawnPoint, which share a list of used points so that vehicles
 * stay 10 m apart. Vehicle classes are chosen by weighted random selection among those active at
 * the current game hour, using the shared random and config fields.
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
        // ====================================================================
        // Rivalry / target resolution
        // ====================================================================
        private GangSpot FindRivalSpot(GangId groupA, Vector3 playerPos, out GangId rivalGang)
        {
            // The out value is set up front so that every early return leaves it defined; with no
            // territory there is no rivalry data, so no target is returned.
            rivalGang = GangId.None;
            if (territory is null)
            {
                return null;
            }

            var candidates = new List<Tuple<GangSpot, GangId, int, float>>();
            // Gangs the player is affiliated with, plus the requesting gang, are never chosen as
            // rivals; the set is built from the config list's elements, so adding groupA does not
            // change the config.
            var excluded = new HashSet<GangId>(config.PlayerGangAffiliations ?? new List<GangId>());
            excluded.Add(groupA);

            foreach (var spot in GangSpotStore.GetAllSpots())
            {
                if (spot is null)
                {
                    continue;
                }

                // Spots whose owner name maps to no gang are skipped.
                var owner = GangProfile.MapRefNameToGangId(spot.OwnerRefName);
                if (owner == GangId.None || excluded.Contains(owner))
                {
                    continue;
                }

                // Only owners that have a loadout whose group type equals the criminal type
                // (ignoring case) and that are marked hostile to the player qualify; owners
                // missing from GangLoadouts are skipped.
                if (!config.GangLoadouts.TryGetValue(owner, out var profile) ||
                    !string.Equals(profile.GroupType, StringTable.CriminalGroupType(), StringComparison.OrdinalIgnoreCase) ||
                    !profile.PlayerHostile)
                {
                    continue;
                }

                var rivalry = territory.GetRivalry(groupA, owner);
                var distance = spot.GetCenter().DistanceTo(playerPos);
                candidates.Add(Tuple.Create(spot, owner, rivalry, distance));
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            // Distance decides first, and rivalry only breaks exact distance ties, with higher
            // rivalry winning. Example: a spot 120 m away with rivalry 1 beats one 300 m away with
            // rivalry 9.
            var best = candidates
                .OrderBy(tuple => tuple.Item4)
                .ThenByDescending(tuple => tuple.Item3)
                .First();

            rivalGang = best.Item2;
            return best.Item1;
        }

        private Vector3 PickSpotPosition(GangSpot spot)
        {
            // The property pattern matches only a non-null spot with at least one position, so the
            // random index in [0, Count) is always valid.
            if (spot?.Positions is { Count: > 0 })
            {
                var index = random.Next(spot.Positions.Count);
                return spot.Positions[index].ToVector3();
            }

            // Without listed positions the spot center is used, and with a null spot the player's
            // own position is used.
            return spot?.GetCenter() ?? Game.Player.Character.Position;
        }

        private Interaction FindNearestInteraction(GangId requestingGang, Vector3 targetPos, float maxDistance, out bool requestingIsSideA)
        {
            // Defaults to true so that the out value is defined when no interaction is found.
            requestingIsSideA = true;

            Interaction best = null;
            var bestDist = float.MaxValue;

            foreach (var existing in PedQuery.ActiveInteractions)
            {
                if (existing is null)
                {
                    continue;
                }

                // An interaction matches when the requesting gang is on either side; isSideA
                // records which side so the caller can join the correct team.
                var isSideA = existing.GangA == requestingGang;
                if (!isSideA && existing.GangB != requestingGang)
                {
                    continue;
                }

                // Each interaction is located by the mean position of its live participants. When
                // none are left, targetPos itself is the fallback, so the distance is zero and
                // that interaction always passes the maxDistance filter.
                var existingTargetPos = GetInteractionMidpoint(existing, targetPos);
                var dist = existingTargetPos.DistanceTo(targetPos);

                if (dist > maxDistance)
                {
                    continue;
                }

                // The strict comparison keeps the first of several equally distant interactions.
                if (dist < bestDist)
                {
                    best = existing;
                    bestDist = dist;
                    requestingIsSideA = isSideA;
                }
            }

            return best;
        }

        /// <summary>
        /// Computes the center for an interaction from its leaders and living allies.
        /// </summary>
        private static Vector3 GetInteractionMidpoint(Interaction interaction, Vector3 fallback)
        {
            var points = new List<Vector3>();

            if (interaction.LeaderA != null && interaction.LeaderA.Exists())
            {
                points.Add(interaction.LeaderA.Position);
            }

            if (interaction.LeaderB != null && interaction.LeaderB.Exists())
            {
                points.Add(interaction.LeaderB.Position);
            }

            // Allies must exist and be alive to count, while leaders only need to exist; null ally
            // entries are skipped.
            points.AddRange(interaction.AlliesA
                .Where(ally => ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                .Select(ally => ally.Ped.Position));
            points.AddRange(interaction.AlliesB
                .Where(ally => ally?.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                .Select(ally => ally.Ped.Position));

            if (points.Count == 0)
            {
                return fallback;
            }

            var sum = Vector3.Zero;
            foreach (var point in points)
            {
                sum += point;
            }

            // This is a plain arithmetic mean. Example: a leader at (0,0,0) and an ally at
            // (10,0,0) give (5,0,0).
            return sum / points.Count;
        }

        private bool IsCrewGang(GangId a)
        {
            // None and Civil are always rejected; any other gang needs a loadout whose group type
            // equals the criminal type, ignoring case.
            return a != GangId.None && a != GangId.Civil && config.GangLoadouts.TryGetValue(a, out var profile) &&
                   string.Equals(profile.GroupType, StringTable.CriminalGroupType(), StringComparison.OrdinalIgnoreCase);
        }

        private bool IsCrewOrAltGang(GangId a)
        {
            // Same test as IsCrewGang, except that the police group type is also accepted.
            return a != GangId.None && a != GangId.Civil && config.GangLoadouts.TryGetValue(a, out var profile) &&
                   (string.Equals(profile.GroupType, StringTable.CriminalGroupType(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(profile.GroupType, StringTable.PoliceGroupType(), StringComparison.OrdinalIgnoreCase));
        }

        private GangProfile ResolveResponder(EventDefinition definition, Ped playerPed, out ResponderSourceSpec source, out StrategySpec strategy)
        {
            return hugService.PickResponderGang(definition, playerPed, out source, out strategy);
        }

        private int CountNearbyWitnesses(EventDefinition definition, Ped playerPed)
        {
            if (definition == null || playerPed == null || !playerPed.Exists())
            {
                return 0;
            }

            // A non-positive DetectRadius falls back to a 20 m radius.
            var radius = definition.DetectRadius > 0 ? definition.DetectRadius : 20f;
            var peds = PedQuery.GetNearbyPeds(playerPed.Position, radius);

            var count = 0;
            foreach (var ped in peds)
            {
                // Only living peds that are not the player are counted.
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
                    continue;

                if (MatchesPedGroup(definition, ped))
                {
                    count++;
                }
            }

            // The result is floored at 1, so zero matching peds still reports one witness, while
            // three matches report 3.
            return Math.Max(1, count);
        }

        private List<SpawnVehicleSpec> BuildVehicleSpawns(GangProfile gangProfile, bool preferDriveBy = false)
        {
            // A vehicle class takes precedence, and the flat Vehicles list is used only when no
            // class qualifies. With preferDriveBy set, classes that cannot do drive-bys are
            // excluded.
            var vehicleClass = PickVehicleClass(gangProfile, preferDriveBy);
            if (vehicleClass != null)
            {
                // PickVehicleClass only returns classes that have at least one model, so this
                // index is always in range.
                var model = vehicleClass.Models[random.Next(vehicleClass.Models.Count)];
                return new List<SpawnVehicleSpec>
                {
                    new SpawnVehicleSpec
                    {
                        // Each result describes a single vehicle to be spawned 180 m out.
                        Model = model,
                        Count = 1,
                        SpawnDistance = 180f
                    }
                };
            }

            if (gangProfile.Vehicles == null || gangProfile.Vehicles.Count == 0)
            {
                // An empty list means the gang has no vehicles, and callers get nothing to spawn.
                return new List<SpawnVehicleSpec>();
            }

            var modelName = gangProfile.Vehicles[random.Next(gangProfile.Vehicles.Count)];
            return new List<SpawnVehicleSpec>
            {
                new SpawnVehicleSpec
                {
                    Model = modelName,
                    Count = 1,
                    SpawnDistance = 180f
                }
            };
        }

        /// <summary>
        /// Picks an active vehicle class by weighted random selection.
        /// </summary>
        internal VehicleClassSpec PickVehicleClass(GangProfile gangProfile, bool requireDriveByCapable = false)
        {
            if (gangProfile?.VehicleClasses == null || gangProfile.VehicleClasses.Count == 0)
            {
                return null;
            }

            // The current in-game hour filters out classes that are not active at that time.
            var hour = (int)Function.Call<int>(Hash.GET_CLOCK_HOURS);
            var candidates = new List<VehicleClassSpec>();
            var totalWeight = 0;

            foreach (var vc in gangProfile.VehicleClasses)
            {
                if (vc == null || vc.Models.Count == 0 || !vc.IsActiveAt(hour))
                {
                    continue;
                }

                if (requireDriveByCapable && !vc.CanDriveBy())
                {
                    DebugUtils.LogState(config, StringTable.RespDrvBy() + gangProfile.RefName + vc.Name, StringTable.RespDrvBy_E() + gangProfile.RefName + StringTable.RespDrvBy_Comma() + vc.Name + StringTable.RespDrvBy_NoDriveBy());
                    continue;
                }

                candidates.Add(vc);
                // Weights below 1 count as 1, so every candidate has a chance, and the roll loop
                // applies the same clamp so its total matches.
                totalWeight += Math.Max(1, vc.Weight);
            }

            if (candidates.Count == 0)
            {
                DebugUtils.LogState(config, StringTable.RespNoCls() + gangProfile.RefName, string.Format(StringTable.VCls_GlobalHourDrvby(), gangProfile.RefName, hour) + string.Format(StringTable.VCls_GlobalDrvby(), requireDriveByCapable));
                return null;
            }

            // With weights 3 and 1 the total is 4. Rolls 0 to 2 go below zero on the first class
            // and pick it; a roll of 3 reaches exactly 0 there, then becomes -1 on the second
            // class. That gives odds of 3/4 against 1/4.
            var roll = random.Next(totalWeight);
            foreach (var vc in candidates)
            {
                roll -= Math.Max(1, vc.Weight);
                if (roll < 0)
                {
                    return vc;
                }
            }

            // The last candidate is returned as a fallback once the loop completes.
            return candidates[candidates.Count - 1];
        }

        internal static VehicleClassSpec PickVehicleClassByName(GangProfile gangProfile, string preferredModel)
        {
            return VehicleSpawnUtils.FindVehicleClass(gangProfile, preferredModel);
        }

        private ConquestMission CreateEventSpawnAt(EventDefinition definition,
            GangProfile gangProfile,
            Ped sourcePed,
            int gameTime,
            List<SpawnVehicleSpec> vehicleSpecs = null,
            bool mobileResponders = false,
            GangLoadout loadout = null,
            Vector3 waypointOverride = default)
        {
            // The ped's position becomes the origin and its resolved gang becomes the player
            // group, and the ped is passed on as the mission's driver.
            return CreateEventSpawnAt(definition, gangProfile, sourcePed.Position, PedQuery.ResolveGang(config, sourcePed), gameTime, vehicleSpecs, sourcePed, mobileResponders, loadout, waypointOverride);
        }

        private ConquestMission CreateEventSpawnAt(EventDefinition definition,
            GangProfile gangProfile,
            Vector3 origin,
            GangId playerGroup,
            int gameTime,
            List<SpawnVehicleSpec> vehicleSpecs = null,
            Ped sourcePed = null,
            bool mobileResponders = false,
            GangLoadout loadout = null)
        {
            // Vector3.Zero as the waypoint override means no override, so the shop-parking target
            // or nothing is used.
            return CreateEventSpawnAt(definition, gangProfile, origin, playerGroup, gameTime, vehicleSpecs, sourcePed, mobileResponders, loadout, Vector3.Zero);
        }

        private ConquestMission CreateEventSpawnAt(EventDefinition definition,
            GangProfile gangProfile,
            Vector3 origin,
            GangId playerGroup,
            int gameTime,
            List<SpawnVehicleSpec> vehicleSpecs,
            Ped sourcePed,
            bool mobileResponders,
            GangLoadout loadout,
            Vector3 waypointOverride)
        {
            var playerPed = Game.Player.Character;
            // Spawn rings are laid out along the horizontal direction from the player to the
            // origin. If the origin is within 0.1 m of the player, the direction behind the player
            // is used, and if that is also degenerate, a random horizontal one.
            var playerDirection = origin - playerPed.Position;
            playerDirection.Z = 0f;
            if (playerDirection.Length() < 0.1f)
            {
                playerDirection = -playerPed.ForwardVector;
                playerDirection.Z = 0f;
                if (playerDirection.Length() < 0.1f)
                {
                    playerDirection = Vector3.RandomXY();
                }
            }
            else
            {
                playerDirection.Normalize();
            }
            // The direction rotated 90 degrees counterclockwise in the horizontal plane, used for
            // sideways spacing; for example, (1,0,0) gives (0,1,0).
            var right = new Vector3(-playerDirection.Y, playerDirection.X, 0f);

            // Shop defense: stage on nearby shop parking.
            Vector3 shopParkingTarget = Vector3.Zero;
            if (definition != null)
            {
                // Shop staging applies when the definition asks for it or its name matches the
                // brigade small event. It uses the nearest shop within 45 m of the origin that has
                // at least one parking position.
                if (definition.UseShopParking || string.Equals(definition.Name, StringTable.BrigadeSmallEvent(), StringComparison.OrdinalIgnoreCase))
                {
                    var shop = RobberyShopStore.FindNearest(origin, 45f);
                    if (shop != null && shop.ParkingPositions.Count > 0)
                    {
                        shopParkingTarget = shop.SelectParkingPosition(origin);
                        DebugUtils.Log(config, string.Format(StringTable.SpawnShopDef(), definition.Name, shop.Name, shopParkingTarget));
                    }
                }
            }

            // An explicit waypoint override wins over the shop-parking target. When both are zero,
            // the mission has no explicit waypoint.
            var mission = new ConquestMission
            {
                Event = definition,
                CombatTask = Slot.Step0,
                Driver = sourcePed,
                RallyPoint = origin,
                LastPosition = origin,
                Waypoint = waypointOverride != Vector3.Zero ? waypointOverride : shopParkingTarget,
                RivalGang = playerGroup,
                Cooldown = gameTime,
                Formation = loadout != null ? new LoadoutCursor(loadout) : null
            };

            var primaryCreated = false;
            var sequence = 0;
            var used = new List<Vector3>();
            // Explicitly passed specs replace the definition's vehicle list, and SpawnSpecs keeps
            // only the non-null entries.
            var vehicleList = vehicleSpecs ?? definition.Vehicles;
            mission.SpawnSpecs = vehicleList.Where(spec => spec != null).ToList();

            var formationAnchor = Vector3.Zero;
            // For mobile responders, one anchor is computed from the first spec's spawn distance
            // (60 m if that spec is null), and later vehicles are parked in slots behind it.
            if (mobileResponders && vehicleList.Count > 0)
            {
                var anchorDistance = vehicleList[0]?.SpawnDistance ?? 60f;
                formationAnchor = FindSpawnPosition(origin, playerDirection, right, anchorDistance, 0, null, definition != null ? definition.MinPlayerSpawnDistance : -1f);
            }

            foreach (var spec in vehicleList)
            {
                var team = ResolveSpawnGang(spec, gangProfile);

                // Specs whose gang has no ped models are logged and skipped entirely.
                var modelsForTeam = PedUtils.GetModelHashesForGang(config, team.GangId);
                if (modelsForTeam.Count == 0)
                {
                    DebugUtils.Log(config, StringTable.SpawnTeamMissing() + (spec.Model ?? StringTable.TextSlot356()) + StringTable.SpawnTeamMissing_On() + (spec.GroupRef ?? gangProfile.RefName) + StringTable.SpawnTeamMissing_End());
                    continue;
                }

                // A negative roll is clamped to zero, so that spec contributes no vehicles.
                var repetitions = Math.Max(0, spec.RollCount(random));
                for (var r = 0; r < repetitions; r++)
                {
                    // The primary is the first vehicle that actually spawns. After a failed spawn,
                    // primaryCreated stays false, so the next repetition is again treated as the
                    // primary and bypasses the delay queue.
                    var isPrimary = !primaryCreated;

                    // Non-primary vehicles with a spawn delay are not created now. Their position
                    // is reserved and a plan is queued, with Strength holding the due time
                    // gameTime + SpawnDelay * r. Example: delay 5000 and r = 2 give gameTime +
                    // 10000. Since r counts repetitions within one spec, r = 0 of a later spec is
                    // due immediately.
                    if (!isPrimary && spec.SpawnDelay > 0)
                    {
                        var queueSpawnPos = mobileResponders
                            ? OffsetParkingSlot(formationAnchor, sequence)
                            : FindSpawnPosition(origin, playerDirection, right, spec.SpawnDistance, sequence, used, definition != null ? definition.MinPlayerSpawnDistance : -1f);
                        RecordSpawnPoint(used, queueSpawnPos);

                        var queuedSpawn = new ConquestPlan
                        {
                            Spec = spec,
                            Profile = team,
                            SpotIds = modelsForTeam,
                            Priority = GetSpawnPriority(spec, definition),
                            Strength = gameTime + (spec.SpawnDelay * r),
                            Origin = queueSpawnPos
                        };

                        mission.PendingActions.Enqueue(queuedSpawn);
                        sequence++;
                        continue;
                    }

                    // Immediate spawns pass -1, so FindSpawnPosition falls back to the config's
                    // minimum player distance, while queued ones use the definition's value.
                    var footSpawnPos = mobileResponders
                        ? OffsetParkingSlot(formationAnchor, sequence)
                        : FindSpawnPosition(origin, playerDirection, right, spec.SpawnDistance, sequence, used, -1f);

                    // Mobile responders snap to a road node within 15 m that faces the origin,
                    // when one is found.
                    if (mobileResponders &&
                        RoadPositioning.TryFindRoadNodeFacing(footSpawnPos, origin, 15f, out Vector3 roadSpawnPos, out _))
                    {
                        footSpawnPos = roadSpawnPos;
                    }

                    // The point is recorded before spawning, so a failed spawn still reserves it.
                    // The sequence advances either way, keeping later offsets distinct.
                    RecordSpawnPoint(used, footSpawnPos);

                    var spawned = SpawnGangVehicle(spec, team, modelsForTeam, footSpawnPos, GetSpawnPriority(spec, definition), mobileResponders, mobileResponders, mission.Formation);
                    if (spawned is null)
                    {
                        sequence++;
                        continue;
                    }

                    // The primary's vehicle, driver and passengers become the mission's main
                    // group; every later vehicle is added as a squad.
                    if (isPrimary)
                    {
                        mission.GroupVehicle = spawned.Vehicle;
                        mission.Leader = spawned.Driver;
                        mission.Members = spawned.Passengers;
                        mission.Anchor = footSpawnPos;
                        mission.Stage = gameTime;
                        primaryCreated = true;
                    }
                    else
                    {
                        AddGroupMember(mission, spawned);
                    }

                    sequence++;
                }
            }

            // Without a primary or a leader, the partly built mission is cleaned up and null is
            // returned.
            if (!primaryCreated || mission.Leader == null)
            {
                DebugUtils.Log(config, StringTable.EventCreateFail() + definition.Name + StringTable.EventCreateFail_End());
                CleanUpMission(mission);
                return null;
            }

            DriveTo(mission.Leader, mission.GroupVehicle, GetEventPosition(mission), definition.StopDistance, definition.DriveSpeed, definition.DrivingStyle, 0f, HasExplicitPosition(mission));

            foreach (var entry in mission.Squads)
            {
                // Squads stop progressively farther out and get an extra offset of (QueueIndex +
                // 1) * 8, so index 0 gets 8 and index 1 gets 16.
                DriveTo(entry.Driver, entry.Vehicle, GetEventPosition(mission), GetMemberStopDistance(mission, entry.QueueIndex), definition.DriveSpeed, definition.DrivingStyle, (entry.QueueIndex + 1) * 8f, HasExplicitPosition(mission));
            }

            mission.GroupSize = gameTime;
            AddEventBlips(mission, definition);
            return mission;
        }

        private void AddGroupMember(ConquestMission mission, ConquestSquad spawned)
        {
            // QueueIndex comes from mission.Strength before incrementing, so the first squad gets
            // 0 and the next gets 1.
            spawned.QueueIndex = mission.Strength++;
            mission.Squads.Add(spawned);
        }

        private float GetMemberStopDistance(ConquestMission mission, int queueIndex)
        {
            // Index 0 stops at the event's distance. Each later index adds 9 m, so with
            // StopDistance 10, index 2 stops at 28.
            return mission.Event.StopDistance + (queueIndex <= 0 ? 0f : queueIndex * 9f);
        }

        private bool IsVehicleNearTarget(Vehicle vehicle, Vector3 playerApproachPosition, float requiredDistance, bool primaryVehicle, float? sourceZ = null)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }

            // A vehicle more than 6 m above or below sourceZ never counts as near, whatever its
            // horizontal distance.
            if (sourceZ != null && Math.Abs(vehicle.Position.Z - sourceZ.Value) > 6f)
            {
                return false;
            }

            var distance = vehicle.Position.DistanceTo(playerApproachPosition);

            // There are three tiers: any vehicle within the required distance; the primary within
            // 2.5 times it; any vehicle within 2 times it while moving under 2.5. Example with 20
            // m: a primary at 45 m counts, but a non-primary at 35 m counts only when nearly
            // stopped.
            if (distance <= requiredDistance)
            {
                return true;
            }

            if (primaryVehicle && distance <= requiredDistance * 2.5f)
            {
                return true;
            }

            return distance <= requiredDistance * 2f && vehicle.Speed < 2.5f;
        }

        /// <summary>
        /// Lines vehicles up behind an anchor along the heading of the closest road node.
        /// </summary>
        private Vector3 OffsetParkingSlot(Vector3 anchor, int slot)
        {
            // A zero anchor or slot 0 returns the anchor itself, so slot 0 is the anchor position.
            if (anchor == Vector3.Zero || slot <= 0)
            {
                return anchor;
            }

            var nodePosition = new OutputArgument();
            var nodeHeading = new OutputArgument();
            var heading = 0f;
            // When no road node is found, the heading stays 0.
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, anchor.X, anchor.Y, anchor.Z, nodePosition, nodeHeading, 1, 3f, 0))
            {
                heading = nodeHeading.GetResult<float>();
            }

            var radians = heading * Math.PI / 180d;
            // The heading in degrees becomes a horizontal forward vector where 0 points along +Y
            // and 90 along -X; side is that vector turned clockwise.
            var forward = new Vector3(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0f);
            var side = new Vector3(forward.Y, -forward.X, 0f);
            var lateral = slot % 2 == 0 ? 0.8f : -0.8f;
            // Each slot sits 6.5 m farther back and alternates 0.8 m sideways. Slot 1 is 6.5 m
            // back on the negative side, and slot 2 is 13 m back on the positive side.
            var slotPosition = anchor - forward * (6.5f * slot) + side * lateral;
            DebugUtils.Log(config, string.Format(StringTable.SpawnParkSlot(), slot, anchor, slotPosition));
            return slotPosition;
        }

        private Vector3 FindSpawnPosition(Vector3 playerPos,
            Vector3 playerDirection,
            Vector3 right,
            float ringDistance,
            int sequence,
            List<Vector3> used = null,
            float minPlayerDist = -1f)
        {
            // The minimum distance from the origin is 40 percent of the ring but at least 10 m, so
            // a 180 m ring gives 72 m and a 20 m ring gives 10 m.
            var minOriginDist = Math.Max(10f, ringDistance * 0.4f);
            // A non-negative argument wins, otherwise the config value is used. A value of 0 (also
            // used when config is null) disables the player-distance checks.
            var minPlayerDistance = minPlayerDist >= 0f ? minPlayerDist : (config?.EventMinDistFromPlayer ?? 0f);
            var actualPlayerPos = Game.Player.Character.Position;

            var spawnPos = FindSpawnPositionNearRoad(playerPos, playerDirection, right, ringDistance, sequence, used);
            // Vector3.Zero stands for no position found and is never treated as too close.
            var tooCloseToOrigin = spawnPos != Vector3.Zero && spawnPos.DistanceTo(playerPos) < minOriginDist;
            var tooCloseToPlayer = spawnPos != Vector3.Zero && minPlayerDistance > 0f && spawnPos.DistanceTo(actualPlayerPos) < minPlayerDistance;
            if (tooCloseToOrigin || tooCloseToPlayer)
            {
                DebugUtils.Log(config,
                    string.Format(StringTable.SpawnTooClose(), sequence, spawnPos) +
                    string.Format(StringTable.SpawnTooCloseDetail(), spawnPos.DistanceTo(playerPos), minOriginDist, spawnPos.DistanceTo(actualPlayerPos), minPlayerDistance) +
                    string.Format(StringTable.SpawnRetryRing(), ringDistance * 2f));
                // There is one retry with the ring doubled. Its result is not rechecked against
                // the origin, and if it is still near the player it is only logged.
                spawnPos = FindSpawnPositionNearRoad(playerPos, playerDirection, right, ringDistance * 2f, sequence, used);
            }

            if (spawnPos != Vector3.Zero && minPlayerDistance > 0f && spawnPos.DistanceTo(actualPlayerPos) < minPlayerDistance)
            {
                DebugUtils.LogState(config,
                    string.Format(StringTable.SpawnNearPlayerKey(), sequence),
                    string.Format(StringTable.SpawnNearPlayer(), sequence, minPlayerDistance) + StringTable.SpawnNearPlayerSuffix());
            }

            return spawnPos;
        }

        private Vector3 FindSpawnPositionNearRoad(Vector3 playerPos, Vector3 playerDirection, Vector3 right, float ringDistance, int sequence, List<Vector3> used)
        {
            var minOriginDist = Math.Max(10f, ringDistance * 0.4f);
            // The raw point lies along the direction at ring + 12 * sequence and to the side at 9
            // * sequence. Example: ring 60 and sequence 2 give 84 m ahead and 18 m sideways.
            var footPosition = playerPos + playerDirection * (ringDistance + 12f * sequence) + right * 9f * sequence;

            if (TryFindRoadNode(footPosition, out var streetSpawnPos))
            {
                // If the snapped point lands over 1.5 times the ring away, a ground point near the
                // origin replaces it. The replacement must be nearer, pass the player-distance
                // check, be unused and be at least the minimum origin distance away.
                if (streetSpawnPos.DistanceTo(playerPos) > ringDistance * 1.5f && TryFindRoadNode(playerPos, out var groundedFootPos) &&
                    groundedFootPos.DistanceTo(playerPos) < streetSpawnPos.DistanceTo(playerPos) &&
                    IsFarEnoughFromPlayer(groundedFootPos) && !IsNearUsedPoint(groundedFootPos, used) &&
                    groundedFootPos.DistanceTo(playerPos) >= minOriginDist)
                {
                    streetSpawnPos = groundedFootPos;
                }

                DebugUtils.Log(config,
                    string.Format(StringTable.Spawn_FootResRd(), sequence, streetSpawnPos, streetSpawnPos.DistanceTo(playerPos), ringDistance));

                // FindClearSpawnPoint may move the point; if the moved point is too close to the
                // origin, the street point is kept instead.
                var adjustedSpawn = FindClearSpawnPoint(playerPos, playerDirection, right, ringDistance, sequence, streetSpawnPos, used);
                if (adjustedSpawn.DistanceTo(playerPos) < minOriginDist)
                {
                    adjustedSpawn = streetSpawnPos;
                }

                return ValidateSpawnPoint(adjustedSpawn, playerPos, sequence, used);
            }

            DebugUtils.Log(config,
                string.Format(StringTable.Spawn_FootNoRd(), sequence, footPosition));

            // Without a ground point, the next street position from the game world is used as the
            // base.
            var nextStreet = World.GetNextPositionOnStreet(footPosition, true);
            var nextSideWalk = FindClearSpawnPoint(playerPos, playerDirection, right, ringDistance, sequence, nextStreet, used);
            if (nextSideWalk.DistanceTo(playerPos) < minOriginDist)
            {
                nextSideWalk = nextStreet;
            }

            return ValidateSpawnPoint(nextSideWalk, playerPos, sequence, used);
        }

        private static bool TryFindRoadPosition(Vector3 position, out Vector3 groundPos, out float groundHeading)
        {
            return SpawnGeometry.TryFindGroundPositionAndHeight(position, out groundPos, out groundHeading);
        }

        private Vector3 ValidateSpawnPoint(Vector3 preferred, Vector3 playerPos, int sequence, List<Vector3> used)
        {
            if (preferred == Vector3.Zero)
            {
                return preferred;
            }

            // Snaps to a road node facing playerPos within 15 m. The original point is kept when
            // no node is found, the node is under 0.5 m or over 15 m away, it is near a used
            // point, or it is closer to the player than the configured minimum.
            if (!RoadPositioning.TryFindRoadNodeFacing(preferred, playerPos, 15f, out var groundedPreferred, out var groundedHeading))
            {
                return preferred;
            }

            if (groundedPreferred.DistanceTo(preferred) < 0.5f)
            {
                return preferred;
            }

            if (groundedPreferred.DistanceTo(preferred) > 15f)
            {
                return preferred;
            }

            if (IsNearUsedPoint(groundedPreferred, used))
            {
                return preferred;
            }

            if (Game.Player.Character.Position.DistanceTo(groundedPreferred) < config.EventMinDistFromPlayer)
            {
                return preferred;
            }

            DebugUtils.Log(config,
                string.Format(StringTable.Spawn_FootNearRd(), sequence, preferred, groundedPreferred.DistanceTo(preferred)) +
                string.Format(StringTable.Spawn_FootGroundDebug(), groundedPreferred, groundedHeading));

            return groundedPreferred;
        }

        private Vector3 FindClearSpawnPoint(Vector3 playerPos,
            Vector3 playerDirection,
            Vector3 right,
            float ringDistance,
            int sequence,
            Vector3 unusedSpawn,
            List<Vector3> used = null)
        {
            // A candidate that passes the player-distance check and is not near a used point is
            // accepted unchanged.
            if (IsFarEnoughFromPlayer(unusedSpawn) && !IsNearUsedPoint(unusedSpawn, used))
            {
                return unusedSpawn;
            }

            var forwardSpacing = ringDistance + 12f * sequence;
            var lateralSpacing = 9f * sequence;
            // The search makes up to 32 probes, 4 depths times 8 angles. It starts directly
            // opposite (180 degrees) and fans toward 0, with depth offsets tried in the order 0,
            // +12, +24, -12, and each probe distance is kept at 10 m or more.
            var offsets = new float[] { 180f, 135f, -135f, 90f, -90f, 45f, -45f, 0f };
            var depthOffsets = new float[] { 0f, 12f, 24f, -12f };

            foreach (var depthOffset in depthOffsets)
            {
                foreach (var angleOffset in offsets)
                {
                    var testDirection = RotateAroundUp(playerDirection, angleOffset);
                    var testPerpendicular = RotateAroundUp(right, angleOffset);
                    var distance = Math.Max(10f, forwardSpacing + depthOffset);
                    var testPos = playerPos + (testDirection * distance) + (testPerpendicular * lateralSpacing);

                    if (TryFindRoadNode(testPos, out var groundedTest) &&
                        IsFarEnoughFromPlayer(groundedTest) &&
                        !IsNearUsedPoint(groundedTest, used))
                    {
                        return groundedTest;
                    }
                }
            }

            // When every probe fails, the original point is returned even though it did not pass
            // the checks.
            return unusedSpawn;
        }

        /// <summary>
        /// Track a spawn point that's been used
        /// </summary>
        private static void RecordSpawnPoint(List<Vector3> used, Vector3 spawnPos)
        {
            // Only set positions are added, so the list holds real spawn points for the 10 m
            // spacing test.
            SpawnGeometry.AddIfSet(used, spawnPos);
        }

        /// <summary>
        /// Check if a position is too close to any used spawn points
        /// </summary>
        private static bool IsNearUsedPoint(Vector3 position, List<Vector3> usedSpawnPoints)
        {
            // Points within 10 m of any used spawn point count as taken; this is the spacing kept
            // between vehicles.
            return SpawnGeometry.IsNearAnyPoint(position, usedSpawnPoints, 10f);
        }

        private bool IsFarEnoughFromPlayer(Vector3 position)
        {
            // A zero position is never accepted as far enough.
            if (position == Vector3.Zero)
            {
                return false;
            }

            var playerPed = Game.Player.Character;
            // A null config means a 0 m minimum. The point is also accepted only when IsPointClear
            // with an 8 m radius returns false.
            var minDist = config != null ? config.EventMinDistFromPlayer : 0f;
            return playerPed.Position.DistanceTo(position) >= minDist && !IsPointClear(position, 8f);
        }

        /// <summary>
        /// Vector rotation
        /// </summary>
        private static Vector3 RotateAroundUp(Vector3 vector, float degrees)
        {
            return SpawnGeometry.RotateAroundOrigin(vector, degrees);
        }

        private static bool TryFindRoadNode(Vector3 position, out Vector3 groundPos)
        {
            return SpawnGeometry.TryFindGroundPosition(position, out groundPos);
        }

        private static bool TryFindStreetPositionFlag(Vector3 position, out Vector3 spawnPos, out bool onStreet)
        {
            return SpawnGeometry.TryFindRoadOrGroundPosition(position, out spawnPos, out onStreet);
        }

        private static int GetSpawnPriority(SpawnVehicleSpec spec, EventDefinition definition)
        {
            // The value used as spawn priority is the ped count resolved for the spec and
            // definition.
            return VehicleSpawnUtils.ResolvePedCount(spec, definition);
        }

        private GangProfile ResolveSpawnGang(SpawnVehicleSpec spec, GangProfile fallback)
        {
            // A null spec or a blank GroupRef keeps the fallback gang.
            if (spec == null || string.IsNullOrWhiteSpace(spec.GroupRef))
            {
                return fallback;
            }

            // The first loadout whose RefName matches GroupRef, ignoring case, is used; when none
            // matches, the miss is logged and the fallback is returned.
            var toAdd = config.GangLoadouts.Values.FirstOrDefault(p =>
                string.Equals(p.RefName, spec.GroupRef, StringComparison.OrdinalIgnoreCase));

            if (toAdd != null)
            {
                return toAdd;
            }

            DebugUtils.Log(config, StringTable.SpawnTeamMissing() + (spec.Model ?? StringTable.TextSlot356()) + StringTable.SpawnNoGrp() + spec.GroupRef + StringTable.SpawnNoGrp_Fallback() + (fallback?.RefName ?? StringTable.TextSlot104()) + StringTable.SpawnNoGrp_End());
            return fallback;
        }

        private static bool IsSpecialVehicleName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // True when the name contains any of the three markers, ignoring case; null or empty
            // names are never special.
            return name.IndexOf(StringTable.SpecialVehicleMarker1(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf(StringTable.SpecialVehicleMarker2(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf(StringTable.SpecialVehicleMarker3(), StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
