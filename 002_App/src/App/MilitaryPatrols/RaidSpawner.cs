/*
 * Update is meant to run every tick. It first advances each tracked RaidUnit, and then, no more
 * than once per m_m.SpawnIntervalMs, it links relationship groups, resolves gang profiles and
 * tries to start one new raid. A raid starts only when FindTarget finds enough living "Investors"
 * peds near the player and the zone holding their centroid is off cooldown; TryBuildAttack then
 * spawns the jet and its pilot. UpdateOperations turns each tick into strikes, the escort spawn,
 * the hand-off to UpdateEscort, FinishUnit or StopAttack. The unit list, per-zone cooldowns,
 * cached profiles and relationship flag persist between ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Support;

// Periodically looks for a group of gang members near the player and stages an air raid on them.
// A jet flies a line across the group and drops explosions at fixed steps along it. After the first
// strike an escort helicopter joins. With cover enabled, the jet then stays with the helicopter and
// strikes around it until its strike budget is used. Finished units fly off and are cleaned up.
namespace App.MilitaryPatrols
{
    internal sealed class RaidSpawner
    {
        private const string AirAttackMarker = "air_attack";

        private readonly Config m_config;
        private readonly Random m_rng;
        /// <summary>
        /// Loaded once in the constructor from the config; every raid distance, count and timing
        /// below is read from it.
        /// </summary>
        private readonly GangConfig m_m;
        /// <summary>
        /// Both profiles are looked up lazily in TryResolveProfiles; m_triad holds the "Investors"
        /// profile and may stay null, in which case TrySpawnEscort returns false.
        /// </summary>
        private GangProfile m_lspd;
        private GangProfile m_triad;
        /// <summary>
        /// Model hashes of the LSPD gang, filled by TryResolveProfiles and drawn from by
        /// PickDriverModel; null until then.
        /// </summary>
        private List<int> m_lspdPoliceModelHashes;
        /// <summary>
        /// Game time in milliseconds of the next scan; it starts at 0, so the first Update that
        /// passes the switches scans at once.
        /// </summary>
        private int m_nextScanTime;
        /// <summary>
        /// Set only after the groups are linked; while a profile or group name is missing it stays
        /// false and the link is retried on every scan.
        /// </summary>
        private bool m_relationshipConfigured;

        /// <summary>
        /// Invoked with the raid centroid only after the new unit has been added to the list.
        /// </summary>
        public Action<Vector3> RaidStarted;

        // Active raids being tracked.
        private readonly List<RaidUnit> m_operations = new List<RaidUnit>();

        // Per-zone cooldown so the same area isn't raided again too soon.
        private readonly Dictionary<string, int> m_areaCooldowns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Passing a seeded Random makes model, angle and seat choices repeatable; otherwise a
        /// fresh one is made.
        /// </summary>
        public RaidSpawner(Config config, Random rng = null)
        {
            m_config = config;
            m_rng = rng ?? new Random();
            m_m = GangConfig.Load(config);
        }

        public void Update()
        {
            // If any of the three switches is off, every live raid is torn down at once instead of
            // being left to finish its run.
            if (!m_config.MilitaryAttacksEnabled || !RestrictionGate.IsLegacyMode() || !m_config.MilitaryPatrolsEnabled)
            {
                if (m_operations.Count > 0)
                {
                    StopAll(InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_STOP_MILITARY_PATROL_PO"));
                }
                return;
            }

            // Units advance on every tick, not only on scan ticks, so strikes and exits are not
            // delayed by the spawn interval.
            UpdateOperations();

            if (Game.GameTime < m_nextScanTime)
            {
                return;
            }
            // The next scan time is set before profile resolution, so a failed resolution still
            // waits a full interval; at time 100000 with an interval of 30000 the next scan is at
            // 130000.
            m_nextScanTime = Game.GameTime + m_m.SpawnIntervalMs;

            ConfigureRelationship();
            if (!TryResolveProfiles())
            {
                return;
            }

            TryStartAttack();
        }

        public void Stop()
        {
            if (m_operations.Count > 0)
            {
                StopAll(InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_MILITARY_CLEANUP"));
            }
        }

        private void UpdateOperations()
        {
            // Iterates backwards because StopAttack removes the unit from m_operations during the
            // loop.
            for (int index = m_operations.Count - 1; index >= 0; index--)
            {
                RaidUnit unit = m_operations[index];

                // A missing or dead jet or pilot ends the raid outright; the escort is released
                // along with it.
                if (unit.SpawnedVehicle == null || !unit.SpawnedVehicle.Exists() || unit.SpawnedVehicle.IsDead ||
                    unit.Driver == null || !unit.Driver.Exists() || unit.Driver.IsDead)
                {
                    StopAttack(
                        unit,
                        InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_MILITARY_ATTACK_CLEANUP_INVA")
                    );
                }
                else if (unit.Finished)
                {
                    // A finished unit does no more strikes; it only waits for its escort to be
                    // lost or to leave view.
                    UpdateFinishedUnit(unit);
                }
                else
                {
                    // Signed distance of the jet along its flight line, measured from the raid
                    // center: negative while approaching and positive past it. The first threshold
                    // is -PatrolRadius, so with PatrolRadius 200, FleeDistance 100 and GroupSize 5
                    // the strikes land at -200, -100, 0, 100 and 200.
                    float targetPathDot = Vector3.Dot(
                        unit.SpawnedVehicle.Position - unit.RaidCenter,
                        unit.Heading
                    );

                    // Only one strike per tick: if the jet has passed several thresholds at once,
                    // the rest fire on later ticks, because NextPatrolDistance advances by a
                    // single step.
                    if (unit.PatrolsDone < m_m.GroupSize &&
                        targetPathDot >= unit.NextPatrolDistance)
                    {
                        Strike(unit, unit.NextPatrolDistance);
                        unit.PatrolsDone++;
                        unit.NextPatrolDistance += m_m.FleeDistance;

                        // The escort is tried only on the tick of the first strike; if that spawn
                        // fails it is not attempted again.
                        if (unit.PatrolsDone == 1)
                        {
                            SpawnEscort(unit);
                        }
                    }

                    bool escortAlive = unit.FollowVehicle != null && unit.FollowVehicle.Exists() && !unit.FollowVehicle.IsDead;
                    // Cover mode needs both the setting and a living helicopter; without it the
                    // jet stays on its line.
                    bool escorting = m_m.UseCover && escortAlive;

                    // The jet switches to escort strikes only after all GroupSize line strikes are
                    // done.
                    if (escorting && unit.PatrolsDone >= m_m.GroupSize)
                    {
                        UpdateEscort(unit);
                    }
                    else
                    {
                        MoveEscortTo(unit, unit.SpawnedVehicle.Position);
                    }

                    // Exit checks: within 100 of the destination, beyond RetreatRadius from the
                    // player, or, once it has struck without cover, farther than FlankRadius
                    // horizontally from the center. The destination lies FlankRadius past the
                    // center, so that last test usually fires first near the end of the run.
                    if (unit.SpawnedVehicle.Position.DistanceTo(unit.Destination) < 100f ||
                        IsFarFromPlayer(unit.SpawnedVehicle.Position) ||
                        (unit.PatrolsDone > 0 && !escorting && FlatDistance(unit.SpawnedVehicle.Position, unit.RaidCenter) > m_m.FlankRadius))
                    {
                        FinishUnit(unit, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_FORCE_TRANSPORT_VEHICL"));
                    }
                    else if (unit.FollowVehicle != null && unit.FollowVehicle.Exists() && IsFarFromPlayer(unit.FollowVehicle.Position))
                    {
                        FinishUnit(unit, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_FORCE_TRANSPORT_FAILSAF"));
                    }
                }
            }
        }

        /// <summary>
        /// Finished guards against running twice; the jet is sent to its destination, but its
        /// entities stay persistent until StopAttack runs from UpdateFinishedUnit or
        /// UpdateOperations.
        /// </summary>
        private void FinishUnit(RaidUnit unit, string reason)
        {
            if (unit == null || unit.Finished)
            {
                return;
            }

            unit.Finished = true;
            // Only gives the helicopter a new flight task; its references are kept so
            // UpdateFinishedUnit can keep watching it.
            ReleaseEscort(unit);
            FlyTo(unit.Driver, unit.SpawnedVehicle, unit.Destination);
            DebugUtils.Log(m_config, reason);
        }

        private void UpdateFinishedUnit(RaidUnit unit)
        {
            // This also applies when no escort was ever spawned, so such a raid is torn down on
            // the tick after it finishes.
            if (unit.FollowVehicle == null || !unit.FollowVehicle.Exists() || unit.FollowVehicle.IsDead)
            {
                StopAttack(unit, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_FORCE_TRANSPORT_ABORTED_"));
                return;
            }

            Ped player = Game.Player.Character;
            // When there is no player ped the view check is skipped and the unit stays tracked.
            if (player != null && player.Exists() &&
                unit.FollowVehicle.Position.DistanceTo(player.Position) >= m_m.ViewDistance)
            {
                StopAttack(unit, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_ESCORT_OUT_OF_VIEW"));
            }
        }

        private void UpdateEscort(RaidUnit unit)
        {
            Vehicle escort = unit.FollowVehicle;
            if (escort == null || !escort.Exists())
            {
                return;
            }

            // Keeps the helicopter heading for the jet while the jet circles it.
            MoveEscortTo(unit, unit.SpawnedVehicle.Position);

            // While the jet is more than ChaseDistance from the helicopter it only closes in; no
            // strike is made this tick.
            if (unit.SpawnedVehicle.Position.DistanceTo(escort.Position) > m_m.ChaseDistance)
            {
                ChaseVehicle(unit, escort);
                return;
            }

            if (!unit.ReportedArrival)
            {
                unit.ReportedArrival = true;
                DebugUtils.Log(m_config, string.Format(InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_SPAWNED_FORCE_SWAT_TRAN"), unit.SpawnedVehicle.Handle, escort.Handle));
            }

            // A strike needs the jet within PursuitRange of the helicopter and moved more than
            // AlertDuration since the last strike; before the first one LastCheckPos is still the
            // default zero vector.
            if (unit.SpawnedVehicle.Position.DistanceTo(escort.Position) < m_m.PursuitRange)
            {
                if (unit.SpawnedVehicle.Position.DistanceTo(unit.LastCheckPos) > m_m.AlertDuration && unit.ReinforceCount < m_m.MaxPursuers)
                {
                    Vector3 strikePos = escort.Position;
                    // Explosion type 0 at the helicopter's position, damage scale from
                    // m_m.ShotInterval, audible, not invisible, camera shake 1.
                    Function.Call(
                        Hash.ADD_EXPLOSION,
                        strikePos.X, strikePos.Y, strikePos.Z,
                        0, m_m.ShotInterval, true, false, 1f
                    );
                    unit.ReinforceCount++;
                    unit.LastCheckPos = unit.SpawnedVehicle.Position;
                    DebugUtils.Log(m_config, string.Format(InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_ESCORT_STRIKE_COUNT"), unit.ReinforceCount, m_m.MaxPursuers));
                }
            }

            ChaseVehicle(unit, escort);

            // Once ReinforceCount reaches MaxPursuers the raid finishes and the jet heads to its
            // destination.
            if (unit.ReinforceCount >= m_m.MaxPursuers && unit.FollowVehicle != null && unit.FollowVehicle.Exists())
            {
                FinishUnit(unit, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_ESCORT_STRIKES_DONE"));
            }
        }

        /// <summary>
        /// Chooses a new waypoint when there is none, when the jet has come within PursuitRange of
        /// the old one, or when the helicopter has moved more than ReactionRange since the last
        /// choice; otherwise the current plane task is left running.
        /// </summary>
        private void ChaseVehicle(RaidUnit unit, Vehicle escort)
        {
            Vector3 escortPos = escort.Position;
            bool retarget;
            if (unit.HasWaypoint && !(unit.SpawnedVehicle.Position.DistanceTo(unit.Waypoint) < m_m.PursuitRange))
            {
                retarget = unit.LastVehiclePos.DistanceTo(escortPos) > m_m.ReactionRange;
            }
            else
            {
                retarget = true;
            }

            if (!retarget)
            {
                return;
            }

            // A point at distance RetreatHealth in a random horizontal direction from the
            // helicopter, held at the jet's altitude; with RetreatHealth 150 it lies on a 150-unit
            // circle around the helicopter.
            Vector3 waypoint = escortPos + Vector3.RandomXY() * m_m.RetreatHealth;
            waypoint.Z = unit.SpawnedVehicle.Position.Z;
            FlyTo(unit.Driver, unit.SpawnedVehicle, waypoint);
            unit.Waypoint = waypoint;
            unit.HasWaypoint = true;
            unit.LastVehiclePos = escortPos;
        }

        /// <summary>
        /// Re-tasks the helicopter only when the target has moved more than ReactionRange since the
        /// last order, so the task is not reissued every tick.
        /// </summary>
        private void MoveEscortTo(RaidUnit unit, Vector3 target)
        {
            if (unit.FollowVehicle == null || !unit.FollowVehicle.Exists())
            {
                return;
            }

            if (unit.LastDrivePos.DistanceTo(target) <= m_m.ReactionRange)
            {
                return;
            }

            // Speed 40 with a 6-unit arrival radius and free heading; the altitude band runs from
            // 15 below to 15 above the target, floored at 10, so a target at Z 120 gives 105 to
            // 135 and one at Z 20 gives 10 to 35.
            Function.Call(
                Hash.TASK_HELI_MISSION,
                unit.FollowDriver.Handle, unit.FollowVehicle.Handle, 0, 0,
                target.X, target.Y, target.Z, 4, 40f, 6f, -1f,
                (int)target.Z + 15, (int)Math.Max(10f, target.Z - 15f), -1f, 0
            );
            unit.LastDrivePos = target;
        }

        /// <summary>
        /// Places the explosion on the flight line at the raid center's height, not the jet's.
        /// </summary>
        private void Strike(RaidUnit unit, float alongDistance)
        {
            // With center (0,0,30), heading (1,0,0) and alongDistance -100 the strike lands at
            // (-100,0,30).
            Vector3 strikePos = unit.RaidCenter + unit.Heading * alongDistance;
            strikePos.Z = unit.RaidCenter.Z;
            Function.Call(
                Hash.ADD_EXPLOSION,
                strikePos.X, strikePos.Y, strikePos.Z,
                0, m_m.CoverDistance, true, false, 1f
            );
            DebugUtils.Log(m_config, string.Format(InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_STRIKE_ALONG_LINE"), alongDistance, strikePos));
        }

        /// <summary>
        /// A failed escort is only logged; the raid goes on without cover.
        /// </summary>
        private void SpawnEscort(RaidUnit unit)
        {
            if (!TrySpawnEscort(unit))
            {
                DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_ESCORT_SPAWN_FAILED"));
            }
        }

        /// <summary>
        /// Sends the helicopter 900 units off in a random horizontal direction at its current
        /// altitude; it is not deleted here.
        /// </summary>
        private void ReleaseEscort(RaidUnit unit)
        {
            if (unit.FollowVehicle == null || !unit.FollowVehicle.Exists() ||
                unit.FollowDriver == null || !unit.FollowDriver.Exists())
            {
                return;
            }

            Vector3 escortPos = unit.FollowVehicle.Position;
            Vector3 exitPos = escortPos + Vector3.RandomXY() * 900f;
            Function.Call(
                Hash.TASK_HELI_MISSION,
                unit.FollowDriver.Handle, unit.FollowVehicle.Handle, 0, 0,
                exitPos.X, exitPos.Y, escortPos.Z, 4, 40f, 5f, -1f,
                (int)escortPos.Z + 15, (int)Math.Max(10f, escortPos.Z - 15f), -1f, 0
            );
            DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_POLICING_STARTED_REALL"));
        }

        /// <summary>
        /// The zone cooldown is written before TryBuildAttack, so a failed spawn still blocks that
        /// zone for DespawnTimeMs.
        /// </summary>
        private bool TryStartAttack()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }

            Vector3 target;
            if (!FindTarget(player.Position, out target))
            {
                return false;
            }

            // The game's zone name at the centroid keys the cooldown map, compared
            // case-insensitively.
            string areaKey = Function.Call<string>(
                Hash.GET_NAME_OF_ZONE,
                target.X,
                target.Y,
                target.Z
            );

            int now = Game.GameTime;

            int cooldownEnds;
            if (m_areaCooldowns.TryGetValue(areaKey, out cooldownEnds) && now < cooldownEnds)
            {
                return false;
            }

            // At time 60000 with DespawnTimeMs 300000 the zone stays blocked until 360000.
            m_areaCooldowns[areaKey] = now + m_m.DespawnTimeMs;

            RaidUnit newOperation;
            if (!TryBuildAttack(target, out newOperation))
            {
                return false;
            }

            m_operations.Add(newOperation);

            DebugUtils.Log(
                m_config,
                string.Format(InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_LSPD_MILITARY_RESPONSE_C"), areaKey, target, newOperation.SpawnedVehicle.Model)
            );

            if (RaidStarted != null)
            {
                RaidStarted(target);
            }

            return true;
        }

        /// <summary>
        /// Needs at least MaxAttackers living "Investors" peds within EngageRange. It keeps those
        /// within ReengageRange of the ped nearest the player, or, if that cluster is too small,
        /// the first MaxAttackers in query order. The target is their average position.
        /// </summary>
        private bool FindTarget(Vector3 playerPos, out Vector3 target)
        {
            target = Vector3.Zero;
            Vector3 scanOrigin = playerPos;
            GangId targetGang = GangProfile.MapRefNameToGangId("Investors");

            var cands = PedQuery.GetNearbyPeds(scanOrigin, m_m.EngageRange)
                .Where(p => p != null && p.Exists() && p.IsAlive && PedQuery.DetermineGang(m_config, p) == targetGang)
                .ToList();

            if (cands.Count < m_m.MaxAttackers)
            {
                return false;
            }

            // With MaxAttackers 3 and ReengageRange 30, peds at X 10, 20 and 80 from the player
            // cluster as only 10 and 20, so the fallback averages all three to X ≈ 36.7.
            Vector3 nearest = cands.OrderBy(p => p.Position.DistanceTo(scanOrigin)).First().Position;

            var group = cands
                .Where(p => p.Position.DistanceTo(nearest) < m_m.ReengageRange)
                .ToList();

            if (group.Count < m_m.MaxAttackers)
            {
                group = cands.Take(m_m.MaxAttackers).ToList();
            }

            // Z is averaged too, so peds on different levels put the target between them.
            target = group.Aggregate(Vector3.Zero, (sum, p) => sum + p.Position) / group.Count;

            return true;
        }

        /// <summary>
        /// Builds one raid line through the target: the jet starts FormationRadius out in a random
        /// horizontal direction and SweepRadius above the target, and flies to a point FlankRadius
        /// past it on the far side at the same altitude.
        /// </summary>
        private bool TryBuildAttack(Vector3 target, out RaidUnit operation)
        {
            operation = null;

            string modelName = m_m.PrimaryScenarios[m_rng.Next(m_m.PrimaryScenarios.Count)];
            Model jetModel = new Model(modelName);
            // Waits up to 2000 ms for the model; on failure the request is released and no raid is
            // built.
            if (!jetModel.Request(2000))
            {
                jetModel.MarkAsNoLongerNeeded();
                return false;
            }

            float angle = (float)(m_rng.NextDouble() * Math.PI * 2.0);
            Vector3 direction = new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f);
            // With direction (1,0,0), FormationRadius 1000, FlankRadius 800, SweepRadius 150 and
            // target (0,0,20), spawn is (1000,0,170), destination (-800,0,170) and Heading
            // (-1,0,0), so the jet starts at a path distance of -1000.
            Vector3 spawnPos = target + direction * m_m.FormationRadius;
            spawnPos.Z = target.Z + m_m.SweepRadius;
            Vector3 destination = target - direction * m_m.FlankRadius;
            destination.Z = spawnPos.Z;

            Vehicle jet = World.CreateVehicle(jetModel, spawnPos, 0.0f);

            // The model request is dropped right after creation; the created vehicle does not
            // depend on it.
            jetModel.MarkAsNoLongerNeeded();

            if (jet == null || !jet.Exists())
            {
                DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_MODEL") + modelName + InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_VEHICLE_NOT_PRESENT"));
                return false;
            }

            // Mission-entity status and persistence keep the game from despawning the jet until
            // StopAttack releases it.
            Function.Call(
                Hash.SET_ENTITY_AS_MISSION_ENTITY,
                jet.Handle, true, true
            );

            jet.IsPersistent = true;

            // Gives the jet forward speed at spawn so it is already moving in the air.
            Function.Call(
                Hash.SET_VEHICLE_FORWARD_SPEED,
                jet.Handle, m_m.HoldRadius
            );

            Function.Call(
                (Hash)0xDCFE42068FE0135AUL,
                jet.Handle, 0
            );

            // With no LSPD models the jet is deleted and the raid abandoned, though the zone
            // cooldown has already been set.
            int driverModelHash = PickDriverModel();
            if (driverModelHash == 0)
            {
                jet.Delete();
                return false;
            }

            Model driverModel = new Model(driverModelHash);
            // The pilot is created only if its model loads within 1500 ms.
            Ped driverPed = driverModel.Request(1500) ? jet.CreatePedOnSeat(VehicleSeat.Driver, driverModel) : null;
            driverModel.MarkAsNoLongerNeeded();
            if (driverPed == null || !driverPed.Exists())
            {
                jet.Delete();
                return false;
            }

            Function.Call(
                Hash.SET_ENTITY_AS_MISSION_ENTITY,
                driverPed.Handle, true, true
            );

            // The jet pilot ignores ambient events and keeps to its flight task.
            driverPed.BlockPermanentEvents = true;

            Function.Call(
                (Hash)0x9F8AA94D6D97DBF4UL,
                driverPed.Handle, true
            );

            PedUtils.ApplyGangRelationship(driverPed, m_lspd);

            // Runs after ApplyGangRelationship, so this direct "LSPD" group assignment is the last
            // one this method applies.
            AddForceTransportPed(driverPed);

            FlyTo(driverPed, jet, destination);

            RaidUnit newOperation = new RaidUnit();
            newOperation.SpawnedVehicle = jet;
            newOperation.Driver = driverPed;
            newOperation.RaidCenter = target;
            newOperation.Heading = -direction;
            newOperation.Destination = destination;
            // The first strike fires PatrolRadius before the jet reaches the center.
            newOperation.NextPatrolDistance = -m_m.PatrolRadius;
            // Null when blips are disabled; StopAttack checks for that.
            newOperation.SquadBlip = AddBlip(jet, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_MAP_FORCE_STOC_E52B55153C50"));

            DebugUtils.Log(m_config, string.Format(InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_RAID_SPAWNED"), modelName, spawnPos, target, destination));

            operation = newOperation;
            return true;
        }

        /// <summary>
        /// Converts the math angle (0 along +X, counter-clockwise) to the game heading by
        /// subtracting 90 and wrapping into 0–360; a destination due +X gives 0 - 90 = -90, wrapped
        /// to 270.
        /// </summary>
        private void FlyTo(Ped pilot, Vehicle aircraft, Vector3 destination)
        {
            if (pilot == null || !pilot.Exists() || aircraft == null || !aircraft.Exists())
            {
                return;
            }

            Vector3 from = aircraft.Position;
            float heading = (float)(Math.Atan2(
                destination.Y - from.Y,
                destination.X - from.X
            ) * 180.0 / Math.PI) - 90.0f;
            if (heading < 0) heading += 360;

            // Speed HoldRadius, with an altitude band from 30 below to 50 above the destination;
            // at Z 170 that is 140 to 220.
            Function.Call(
                Hash.TASK_PLANE_MISSION,
                pilot.Handle, aircraft.Handle, 0, 0,
                destination.X, destination.Y, destination.Z,
                4, m_m.HoldRadius, 40f, heading,
                (int)(destination.Z + 50f), (int)(destination.Z - 30f), false
            );
        }

        /// <summary>
        /// Spawns the helicopter 80 units off the jet at its altitude with rotors already at full
        /// speed, crews it with "Investors" peds and sends it to the jet's current position.
        /// Returns false, after deleting what it made, if the profile, model or pilot is
        /// unavailable.
        /// </summary>
        private bool TrySpawnEscort(RaidUnit unit)
        {
            if (m_triad == null)
            {
                return false;
            }

            string modelName = m_m.SecondaryScenarios[m_rng.Next(m_m.SecondaryScenarios.Count)];
            Model escortModel = new Model(modelName);
            if (!escortModel.Request(2000))
            {
                escortModel.MarkAsNoLongerNeeded();
                return false;
            }

            Vector3 spawnPos = unit.SpawnedVehicle.Position + Vector3.RandomXY() * 80f;
            spawnPos.Z = unit.SpawnedVehicle.Position.Z;
            Vehicle escort = World.CreateVehicle(escortModel, spawnPos, 0f);
            escortModel.MarkAsNoLongerNeeded();
            if (escort == null || !escort.Exists())
            {
                DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_MODEL") + modelName + InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_VEHICLE_NOT_PRESENT"));
                return false;
            }

            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, escort.Handle, true, true);
            Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, escort.Handle);
            Function.Call(Hash.SET_VEHICLE_MOD_KIT, escort.Handle, 0);
            Function.Call(Hash.SET_VEHICLE_LIVERY, escort.Handle, 0);
            Function.Call(Hash.SET_VEHICLE_COLOURS, escort.Handle, 0, 0);

            // FirstOrDefault yields 0 for an empty model list, in which case the fixed hash below
            // is used.
            int pilotModelHash = PedUtils.GetModelHashesForGang(m_config, m_triad.GangId).FirstOrDefault();
            if (pilotModelHash == 0)
            {
                pilotModelHash = 1476654013;
            }

            Model pilotModel = new Model(pilotModelHash);
            Ped pilot = pilotModel.Request(1500) ? escort.CreatePedOnSeat(VehicleSeat.Driver, pilotModel) : null;
            pilotModel.MarkAsNoLongerNeeded();
            if (pilot == null || !pilot.Exists())
            {
                escort.Delete();
                return false;
            }

            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, pilot.Handle, true, true);
            // Unlike the jet pilot, the helicopter crew reacts to events so it can fight.
            pilot.BlockPermanentEvents = false;
            Function.Call((Hash)0x9F8AA94D6D97DBF4UL, pilot.Handle, false);
            PedUtils.SetupLawPed(pilot);
            PedUtils.ApplyGangRelationship(pilot, m_triad);
            PedUtils.ApplyLoadout(pilot, m_triad, false, null);
            FillPassengerSeats(escort, m_triad);

            Vector3 jetPos = unit.SpawnedVehicle.Position;
            Function.Call(
                Hash.TASK_HELI_MISSION,
                pilot.Handle, escort.Handle, 0, 0,
                jetPos.X, jetPos.Y, jetPos.Z, 4, 40f, 6f, -1f,
                (int)jetPos.Z + 15, (int)Math.Max(10f, jetPos.Z - 15f), -1f, 0
            );

            unit.FollowVehicle = escort;
            unit.FollowDriver = pilot;
            // Both baselines start at the jet's position, so the first ChaseVehicle and
            // MoveEscortTo calls compare against spawn time.
            unit.LastVehiclePos = unit.SpawnedVehicle.Position;
            unit.LastDrivePos = unit.SpawnedVehicle.Position;
            // AddBlip compares this same label to choose the helicopter sprite.
            unit.FollowBlip = AddBlip(escort, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_MAP_FORCE_STOC_this_string"));

            DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_ROADBLOCK_SPAWNED_SPEED") + modelName + InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_VEHICLES_NORTH_OF_LINE"));
            return true;
        }

        /// <summary>
        /// The seat count includes the driver, so indices 0 to seatCount-2 cover the passenger
        /// seats; a four-seat model fills seats 0, 1 and 2 if they are free.
        /// </summary>
        private void FillPassengerSeats(Vehicle vehicle, GangProfile profile)
        {
            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            if (seatCount <= 1)
            {
                return;
            }

            List<int> modelHashes = PedUtils.GetModelHashesForGang(m_config, profile.GangId);
            if (modelHashes.Count == 0)
            {
                return;
            }

            // One randomly chosen model is used for every passenger.
            Model crewModel = new Model(modelHashes[m_rng.Next(modelHashes.Count)]);
            if (!crewModel.Request(1500))
            {
                crewModel.MarkAsNoLongerNeeded();
                return;
            }

            for (int seatIndex = 0; seatIndex < seatCount - 1; seatIndex++)
            {
                VehicleSeat seat = (VehicleSeat)seatIndex;
                if (!vehicle.IsSeatFree(seat))
                {
                    continue;
                }

                Ped crew;
                // A seat whose ped creation throws is skipped, and the rest are still filled.
                try
                {
                    crew = vehicle.CreatePedOnSeat(seat, crewModel);
                }
                catch
                {
                    continue;
                }

                if (crew == null || !crew.Exists())
                {
                    continue;
                }

                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, crew.Handle, true, true);
                crew.BlockPermanentEvents = false;
                Function.Call((Hash)0x9F8AA94D6D97DBF4UL, crew.Handle, false);
                PedUtils.SetupLawPed(crew);
                // Each passenger gets a sniper rifle with 999 rounds, equipped at once, plus full
                // armor.
                crew.Weapons.Give(WeaponHash.SniperRifle, 999, true, true);
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, crew.Handle, WeaponHash.SniperRifle, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, crew.Handle, 2, true);
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, crew.Handle, 3, false);
                crew.Armor = 100;
            }

            crewModel.MarkAsNoLongerNeeded();
        }

        /// <summary>
        /// Returns without setting the flag when profiles, group names or loadouts are missing, so
        /// the link is retried on the next scan; it runs before TryResolveProfiles.
        /// </summary>
        private void ConfigureRelationship()
        {
            if (m_relationshipConfigured)
            {
                return;
            }

            if (m_config.GangLoadouts == null)
            {
                return;
            }

            GangProfile lspdProfile;
            if (!m_config.GangLoadouts.TryGetValue(GangProfile.MapRefNameToGangId("LSPD"), out lspdProfile))
            {
                return;
            }

            GangProfile investorsProfile;
            if (!m_config.GangLoadouts.TryGetValue(GangProfile.MapRefNameToGangId("Investors"), out investorsProfile))
            {
                return;
            }

            if (string.IsNullOrEmpty(lspdProfile.RelationshipGroup) ||
                string.IsNullOrEmpty(investorsProfile.RelationshipGroup))
            {
                return;
            }

            m_relationshipConfigured = true;

            // The writer reports through DebugLog.
            var writer = new RelationshipWriter(DebugLog);
            writer.LinkGroups("LSPD", lspdProfile.RelationshipGroup);
            writer.ReportRelationship("LSPD", investorsProfile.RelationshipGroup);
            writer.SetGroupHostility("LSPD", false);

            DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_CUSTOM_RELATIONSHIP_SET"));
        }

        private void AddForceTransportPed(Ped ped)
        {
            // The hash of the "LSPD" string names the relationship group the jet pilot is put
            // into.
            uint relationshipGroupHash = (uint)AtHashValue.FromString("LSPD");

            Function.Call(
                Hash.SET_PED_RELATIONSHIP_GROUP_HASH,
                ped.Handle,
                relationshipGroupHash
            );
        }

        /// <summary>
        /// The early exit needs both profiles, so while the "Investors" profile is missing the
        /// lookups and the LSPD model list are redone on every scan.
        /// </summary>
        private bool TryResolveProfiles()
        {
            if (m_lspd != null && m_triad != null)
            {
                return true;
            }

            GangId lspdId = GangProfile.MapRefNameToGangId("LSPD");
            GangId investorsId = GangProfile.MapRefNameToGangId("Investors");
            if (!m_config.GangLoadouts.TryGetValue(lspdId, out m_lspd))
            {
                DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_LSPD_GANG_PROFILE_MIS"));
                return false;
            }

            m_lspdPoliceModelHashes = PedUtils.GetModelHashesForGang(m_config, lspdId);

            if (!m_config.GangLoadouts.TryGetValue(investorsId, out m_triad))
            {
                DebugUtils.Log(m_config, InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_TRIAD_GANG_PROFILE_MISS"));
            }
            // The rival profile may still be null here; the escort spawn then fails and is logged.
            return true;
        }

        /// <summary>
        /// Returns 0 when there are no models; TryBuildAttack then deletes the jet.
        /// </summary>
        private int PickDriverModel()
        {
            if (m_lspdPoliceModelHashes == null || m_lspdPoliceModelHashes.Count == 0)
            {
                return 0;
            }

            return m_lspdPoliceModelHashes[m_rng.Next(m_lspdPoliceModelHashes.Count)];
        }

        /// <summary>
        /// Removes the unit first, then deletes blips and takes away mission status and persistence
        /// from the jet and its pilot, clearing the jet's occupants through DeleteAllVehiclePeds.
        /// </summary>
        private void StopAttack(RaidUnit operation, string reason)
        {
            if (operation == null)
            {
                return;
            }

            m_operations.Remove(operation);
            DebugUtils.Log(m_config, reason);

            if (operation.SquadBlip != null && operation.SquadBlip.Exists())
            {
                operation.SquadBlip.Delete();
                operation.SquadBlip = null;
            }

            if (operation.FollowBlip != null && operation.FollowBlip.Exists())
            {
                operation.FollowBlip.Delete();
                operation.FollowBlip = null;
            }

            if (operation.Driver != null && operation.Driver.Exists())
            {
                operation.Driver.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, operation.Driver.Handle, false, true);
                operation.Driver.MarkAsNoLongerNeeded();
            }

            if (operation.SpawnedVehicle != null && operation.SpawnedVehicle.Exists())
            {
                operation.SpawnedVehicle.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, operation.SpawnedVehicle.Handle, false, true);
                PedQuery.DeleteAllVehiclePeds(operation.SpawnedVehicle, m_config, null, false);
            }

            // Clearing FollowDriver first makes ReleaseEscortEntities skip its pilot branch; the
            // helicopter's occupants go through the DeleteAllVehiclePeds call on that vehicle.
            operation.FollowDriver = null;
            ReleaseEscortEntities(operation);
        }

        private void ReleaseEscortEntities(RaidUnit operation)
        {
            if (operation.FollowDriver != null && operation.FollowDriver.Exists())
            {
                operation.FollowDriver.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, operation.FollowDriver.Handle, false, true);
                operation.FollowDriver.MarkAsNoLongerNeeded();
            }

            if (operation.FollowVehicle != null && operation.FollowVehicle.Exists())
            {
                operation.FollowVehicle.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, operation.FollowVehicle.Handle, false, true);
                PedQuery.DeleteAllVehiclePeds(operation.FollowVehicle, m_config, null, false);
            }

            operation.FollowVehicle = null;
            operation.FollowDriver = null;
        }

        /// <summary>
        /// The reason is logged once here and again for each unit stopped.
        /// </summary>
        private void StopAll(string reason)
        {
            DebugUtils.Log(m_config, reason);
            for (int i = m_operations.Count - 1; i >= 0; i--)
            {
                StopAttack(m_operations[i], reason);
            }
        }

        /// <summary>
        /// Returns false with no player ped, so no raid is ended for distance then.
        /// </summary>
        private bool IsFarFromPlayer(Vector3 position)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }

            return player.Position.DistanceTo(position) > m_m.RetreatRadius;
        }

        /// <summary>
        /// Horizontal distance only, so altitude is ignored: (3,4,100) against the origin gives 5.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns null when blips are disabled. The helicopter label gets the helicopter sprite
        /// and any other label the jet sprite; all blips are short-range at scale 0.9.
        /// </summary>
        private Blip AddBlip(Entity entity, string label)
        {
            if (!GangBlips.AreBlipsEnabled(m_config))
            {
                return null;
            }

            Blip b = entity.AddBlip();
            b.Scale = 0.9f;
            b.Sprite = label == InteractV.Resources.Class1.ResMgr.GetString("S_MILITARY_MAP_FORCE_STOC_this_string")
                ? BlipSprite.Helicopter
                : BlipSprite.Jet;
            b.IsShortRange = true;
            return b;
        }

        private void DebugLog(string msg)
        {
            DebugUtils.Log(m_config, msg);
        }

        /// <summary>
        /// State for one raid: the jet and its pilot, the line geometry, strike progress and the
        /// optional escort.
        /// </summary>
        private sealed class RaidUnit
        {
            public Vehicle SpawnedVehicle;
            public Ped Driver;
            public Vector3 RaidCenter;
            /// <summary>
            /// Unit horizontal vector from the spawn side toward the destination.
            /// </summary>
            public Vector3 Heading;
            public Vector3 Destination;
            /// <summary>
            /// Path distance at which the next line strike fires; advances by FleeDistance per
            /// strike.
            /// </summary>
            public float NextPatrolDistance;
            public int PatrolsDone;
            public Vehicle FollowVehicle;
            public Ped FollowDriver;
            public bool Finished;
            public bool ReportedArrival;
            /// <summary>
            /// Waypoint, HasWaypoint and LastVehiclePos drive retargeting in ChaseVehicle.
            /// </summary>
            public Vector3 Waypoint;
            public bool HasWaypoint;
            public Vector3 LastVehiclePos;
            public Vector3 LastDrivePos;
            /// <summary>
            /// Jet position at the last escort strike, used to space strikes by AlertDuration.
            /// </summary>
            public Vector3 LastCheckPos;
            /// <summary>
            /// Escort-phase strikes so far, capped by MaxPursuers.
            /// </summary>
            public int ReinforceCount;
            public Blip SquadBlip;
            public Blip FollowBlip;
        }
    }
}
