/*
 * Spawns one or more vehicles crewed by defender-gang peds at points spread around a territory
 * centroid, drives them there, unloads them and sets each ped on a chase-and-engage state machine
 * against peds of the rival gang found near the centroid. SpawnPatrolAt applies the config gates,
 * allows only one active patrol and a per-zone cooldown, and lazily sets up relationships and gang
 * profiles before LaunchPatrol builds the squads through SpawnPatrolVehicle. Each call to
 * RefreshPatrols advances every patrol: vehicles first, then passengers, then their state
 * machines, then the end checks in TryEndPatrol. EndPatrol removes a patrol from _patrols and
 * releases its peds and vehicles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using App.Hostage;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;
using NAK = Localization.StringTable;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Gang counter-attack orchestration: spawns one or more vehicle squads around a
    /// territory, drives them to it, then lets the occupants get out and engage the
    /// rival gang members found there.
    /// </summary>
    internal sealed class MilitaryPatrolManager2
    {
        private const string GroundSweepTag = "ground_sweep";
        /// <summary>
        /// Shared throttle for re-issuing drive orders, for re-issuing on-foot move orders, and for
        /// the delay before the first re-route check after spawning.
        /// </summary>
        private const int RetargetIntervalMs = 2500;

        private readonly Config _config;
        private readonly Random _random;
        private readonly GangConfig _gangConfig;

        private readonly List<Patrol> _patrols = new List<Patrol>();

        /// <summary>
        /// Maps a zone key to the game time before which that zone can't be attacked again; keys
        /// compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, int> _zoneCooldowns = new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Latched only once both gang profiles have a relationship group, so SetupRelationships
        /// retries on later spawns until then.
        /// </summary>
        private bool _relationshipsApplied;

        private InteractV.Models.GangProfile _defenderProfile;
        private InteractV.Models.GangProfile _attackerProfile;
        private List<int> _defenderModelHashes;

        public MilitaryPatrolManager2(Config config, Random rng = null)
        {
            _config = config;
            _random = rng ?? new Random();
            _gangConfig = GangConfig.Load(config);
        }

        public void SpawnPatrolAt(Vector3 territoryCentroid)
        {
            // Each gate fails silently except the two that log, so a rejected spawn leaves no
            // patrol and, for the early returns, no cooldown.
            if (!_config.MilitaryAttacksEnabled) return;
            if (!RestrictionGate.IsLegacyMode()) return;
            if (!_config.MilitaryPatrolsEnabled) return;
            if (!_gangConfig.HoldPosition)
            {
                DebugUtils.Log(_config, NAK.bGW());
                return;
            }

            // Only one patrol may be active at a time; further spawns are refused until it ends.
            if (_patrols.Count > 0)
            {
                DebugUtils.Log(_config, NAK.bGw());
                return;
            }

            string key = GTA.Native.Function.Call<string>(
                (GTA.Native.Hash)0xCD90657D4C30E1CAUL,
                territoryCentroid.X, territoryCentroid.Y, territoryCentroid.Z);
            int now = GTA.Game.GameTime;
            int next;
            // The cooldown is stored before the profile and launch checks, so a spawn that fails
            // later still blocks this zone for AmbushTimeoutMs.
            if (_zoneCooldowns.TryGetValue(key, out next))
            {
                if (now < next)
                    return;
            }
            _zoneCooldowns[key] = now + _gangConfig.AmbushTimeoutMs;

            SetupRelationships();
            LoadGangProfiles();
            // _defenderProfile stays null when the defender gang has no loadout; without it no ped
            // models are known, so nothing is spawned.
            if (_defenderProfile == null)
            {
                DebugUtils.Log(_config, NAK.bGX());
                return;
            }

            if (!LaunchPatrol(territoryCentroid))
                return;

            DebugUtils.Log(_config, string.Format(NAK.bGx(), key, territoryCentroid));
        }

        public void RefreshPatrols()
        {
            if (!_config.MilitaryAttacksEnabled || !RestrictionGate.IsLegacyMode() || !_config.MilitaryPatrolsEnabled)
            {
                if (_patrols.Count > 0)
                    EndAllPatrols(NAK.bGY());
                return;
            }

            UpdatePatrols();
        }

        /// <summary>
        /// Despawns all counter-attack squads (vehicles + peds) and clears state.
        /// </summary>
        public void StopPatrols()
        {
            if (_patrols.Count > 0)
                EndAllPatrols(NAK.bGy());
        }

        private bool LaunchPatrol(Vector3 territoryCentroid)
        {
            // Random.Next's upper bound is exclusive, so the +1 makes MaxGroupSize reachable; it
            // throws if MinGroupSize exceeds MaxGroupSize + 1.
            int heliCount = _random.Next(_gangConfig.MinGroupSize, _gangConfig.MaxGroupSize + 1);

            Ped player = Game.Player.Character;
            // Falls back to the centroid when there is no player, which makes the direction
            // zero-length and triggers the +X fallback below.
            Vector3 home = player != null && player.Exists() ? player.Position : territoryCentroid;

            // Despite its name, this vector points from the player toward the centroid, so drop
            // positions land on the far side of the territory from the player.
            Vector3 dirToHome = territoryCentroid - home;
            dirToHome.Z = 0f;
            if (dirToHome.LengthSquared() < 1f)
                dirToHome = new Vector3(1f, 0f, 0f);
            dirToHome.Normalize();

            Patrol patrol = new Patrol
            {
                Destination = territoryCentroid
            };

            // About one squad per five peds, clamped to at least 1 and at most MaxRetries; for
            // example, 7 peds give (7 + 4) / 5 = 2 squads and 1 ped gives 1.
            int squadCount = Math.Max(1, Math.Min(_gangConfig.MaxRetries, (heliCount + 4) / 5));
            int remaining = heliCount;
            for (int heliLoop = 0; heliLoop < squadCount && remaining > 0; heliLoop++)
            {
                // Fans the squads out in 24-degree steps centred on the main direction; with 3
                // squads the offsets are -24, 0 and +24 degrees, converted to radians.
                float offsetAngle = (heliLoop - (squadCount - 1) / 2f) * 24f * 3.14159265f / 180f;
                float cosOffset = (float)Math.Cos(offsetAngle);
                float sinOffset = (float)Math.Sin(offsetAngle);
                Vector3 flightDir = new Vector3(
                    dirToHome.X * cosOffset - dirToHome.Y * sinOffset,
                    dirToHome.X * sinOffset + dirToHome.Y * cosOffset,
                    0f);

                // Each drop point sits SquadRadius from the centroid along its fanned direction,
                // at the centroid's height.
                Vector3 dropPos = territoryCentroid + flightDir * _gangConfig.SquadRadius;
                dropPos.Z = territoryCentroid.Z;

                // remaining is reduced by each squad's crew, and the loop stops early once it
                // reaches zero.
                SpawnPatrolVehicle(patrol, dropPos, flightDir, ref remaining);
            }

            // All squads can fail (model not loaded, vehicle undriveable, driver not created), and
            // the launch then counts as failed.
            if (patrol.Vehicles.Count == 0)
            {
                DebugUtils.Log(_config, NAK.bGZ());
                return false;
            }

            _patrols.Add(patrol);
            DebugUtils.Log(_config,
                string.Format(NAK.bGz(), patrol.Vehicles.Count, heliCount - remaining) +
                string.Format(NAK.bgA(), patrol.Vehicles[0].Vehicle.Position, territoryCentroid));
            return true;
        }

        /// <summary>
        /// Spawns one land squad (vehicle + seat peds) at <paramref name="spawnPos"/> and
        /// registers it in <paramref name="patrol"/>. <paramref name="remaining"/> tracks how
        /// many peds are still available from the launch's budget; squads shrink rather
        /// than overshoot when it runs out.
        /// </summary>
        private void SpawnPatrolVehicle(Patrol patrol, Vector3 spawnPos, Vector3 flightDir, ref int remaining)
        {
            // One vehicle model is picked at random per squad. Seat peds use the defender gang's
            // ped models.
            string model = _gangConfig.FallbackScenarios[_random.Next(_gangConfig.FallbackScenarios.Count)];
            // If the model doesn't load within the timeout, this squad is skipped and remaining is
            // left unchanged.
            Model vehicleModel = new Model(model);
            if (!vehicleModel.Request(2000))
            {
                vehicleModel.MarkAsNoLongerNeeded();
                DebugUtils.Log(_config, NAK.bga() + model + NAK.bGq());
                return;
            }

            // Heading in degrees is derived from the reversed flight direction, minus 90 and
            // wrapped into 0..360; for example, flightDir (1,0) gives atan2(0,-1) = 180, so 90,
            // and flightDir (0,1) gives -90 - 90 = -180, so 180.
            float heading = (float)(Math.Atan2(-flightDir.Y, -flightDir.X) * 180.0 / Math.PI) - 90f;
            if (heading < 0f)
                heading += 360f;

            Vehicle car = World.CreateVehicle(vehicleModel, spawnPos, heading);
            // An undriveable or missing vehicle is deleted so that no half-built squad is left in
            // the world.
            if (car == null || !car.Exists() || !car.IsDriveable)
            {
                vehicleModel.MarkAsNoLongerNeeded();
                if (car != null)
                    car.Delete();
                return;
            }

            int baseCapacity = GTA.Native.Function.Call<int>(
                (GTA.Native.Hash)0x2AD93716F184EDA4UL, vehicleModel.Hash);
            // Crew size is capped by both the model's seat count and the launch's remaining
            // budget; the driver is always created even when this cap is reached.
            int capacity = Math.Min(baseCapacity, remaining);

            // Populate all driver+passenger seats with a simple vehicle-seat loop.
            PatrolVehicle squad = new PatrolVehicle { Vehicle = car };

            // Returns null for an occupied seat or for any failure, including an exception from an
            // empty model-hash list, so callers only need a null check.
            Func<VehicleSeat, Ped> makeOnSeatPed = (VehicleSeat seatPassed) =>
            {
                if (!car.IsSeatFree(seatPassed))
                    return null;

                Ped pedSpawn;
                try
                {
                    Model pedModel = new Model(_defenderModelHashes[_random.Next(_defenderModelHashes.Count)]);
                    pedModel.Request(2000);
                    pedSpawn = car.CreatePedOnSeat(seatPassed, pedModel);
                    pedModel.MarkAsNoLongerNeeded();
                }
                catch
                {
                    return null;
                }

                if (pedSpawn == null || !pedSpawn.Exists())
                    return null;

                PrepareSpawnedPed(pedSpawn);
                return pedSpawn;
            };

            squad.Driver = makeOnSeatPed(VehicleSeat.Driver);
            // A squad without a driver is discarded whole; its vehicle is deleted because nothing
            // could drive it.
            if (squad.Driver == null)
            {
                vehicleModel.MarkAsNoLongerNeeded();
                car.Delete();
                return;
            }

            // The driver is counted in Passengers, so crew counts, the budget and the later exit
            // and release loops all include it.
            squad.Passengers.Add(squad.Driver);

            // Fills passenger seat indices from 0 upward; the limit is one less than the model's
            // count because the driver seat is filled separately. For example, with 4 seats and
            // remaining 3, the driver plus seats 0 and 1 give a crew of 3.
            for (int seat = 0; seat < baseCapacity - 1 && squad.Passengers.Count < capacity; seat++)
            {
                Ped ped = makeOnSeatPed((VehicleSeat)seat);
                if (ped != null)
                    squad.Passengers.Add(ped);
            }

            remaining -= squad.Passengers.Count;

            vehicleModel.MarkAsNoLongerNeeded();

            DriveToDestination(squad, patrol);

            // Seeds the re-route check: LastDistance is compared against later distances, and the
            // first check is delayed by one interval.
            squad.LastDistance = car.Position.DistanceTo(patrol.Destination);
            squad.NextRouteUpdateTime = Game.GameTime + RetargetIntervalMs;

            // This native is called with (true, true) on spawned vehicles and peds and with
            // (false, true) when they are released.
            Function.Call((GTA.Native.Hash)0xAD738C3085FE7E11UL, car.Handle, true, true);
            car.IsPersistent = true;

            patrol.Vehicles.Add(squad);
            DebugUtils.Log(_config,
                string.Format(NAK.bgB(), model, squad.Passengers.Count));
        }

        private void PrepareSpawnedPed(Ped ped)
        {
            // Same call as on the vehicle; ReleasePed reverses it with false.
            Function.Call((GTA.Native.Hash)0xAD738C3085FE7E11UL, ped.Handle, true, true);

            // Events stay blocked while the ped is driven or seated; UpdatePassenger and
            // ReleasePed turn both of these settings back off.
            ped.BlockPermanentEvents = true;
            Function.Call((GTA.Native.Hash)0x9F8AA94D6D97DBF4UL, ped.Handle, true);

            PedUtils.ApplyGangRelationship(ped, _defenderProfile);
            AssignRelationshipGroup(ped);
            PedUtils.ApplyLoadout(ped, _defenderProfile);
            ped.Armor = 100;
        }

        private void DriveToDestination(PatrolVehicle squad, Patrol patrol)
        {
            Ped driver = squad.Driver;
            Vehicle car = squad.Vehicle;
            // Returns silently when either is gone; UpdatePatrolVehicle handles a missing driver
            // by abandoning the squad.
            if (driver == null || !driver.Exists() ||
                car == null || !car.Exists())
            {
                return;
            }

            Function.Call(
                (GTA.Native.Hash)0xB195FFA8042FC5C3UL, driver.Handle, 1.0f);
            Function.Call(
                (GTA.Native.Hash)0xA731F608CA104E3CUL, driver.Handle, 0.8f);

            car.IsEngineRunning = true;

            // MoveRange is passed with the drive order and is also the arrival distance
            // UpdatePatrolVehicle checks, so the two stay consistent.
            Function.Call(
                (GTA.Native.Hash)0xE2A2AA2F659D77A7UL,
                driver.Handle, car.Handle, patrol.Destination.X, patrol.Destination.Y, patrol.Destination.Z,
                25.0f, 0, car.Model.Hash,
                786603, _gangConfig.MoveRange, false);
        }

        private void UpdatePatrols()
        {
            // Iterates backward because TryEndPatrol may remove the current patrol from _patrols.
            for (int squadLoop = _patrols.Count - 1; squadLoop >= 0; squadLoop--)
            {
                Patrol patrol = _patrols[squadLoop];

                // Vehicle updates run before passenger updates, so exit orders issued this call
                // are in place before passengers are checked.
                foreach (PatrolVehicle squad in patrol.Vehicles)
                {
                    UpdatePatrolVehicle(patrol, squad);
                }

                foreach (PatrolVehicle squad in patrol.Vehicles)
                {
                    foreach (Ped ped in squad.Passengers)
                        UpdatePassenger(patrol, ped);
                }

                foreach (PedStateMachine machine in patrol.StateMachines)
                    machine.Update(DebugUtils.IsActive);

                TryEndPatrol(patrol);
            }
        }

        private void UpdatePatrolVehicle(Patrol patrol, PatrolVehicle squad)
        {
            Vehicle car = squad.Vehicle;
            // A destroyed or missing vehicle is nulled; TryEndPatrol counts a null vehicle as
            // finished, and ReleaseVehicle skips it.
            if (car == null || !car.Exists() || car.IsDead)
            {
                squad.Vehicle = null;
                return;
            }

            if (!squad.ReachedTarget && !squad.Abandoned)
            {
                float dist = car.Position.DistanceTo(patrol.Destination);

                // Arrival within MoveRange latches ReachedTarget; from the next call on, this
                // block is skipped and the exit order follows.
                if (dist <= _gangConfig.MoveRange)
                {
                    squad.ReachedTarget = true;
                    DebugUtils.Log(_config,
                        string.Format(NAK.bgb(),
                            car.Handle, dist));
                }
                else
                {
                    Ped driver = squad.Driver;
                    if (driver == null || !driver.Exists() || driver.IsDead)
                    {
                        // A squad whose driver is gone is abandoned rather than re-driven; the
                        // next call falls through and orders its crew out where it stands.
                        squad.Abandoned = true;
                        DebugUtils.Log(_config,
                            string.Format(NAK.bgC(),
                                car.Handle));
                        return;
                    }

                    // The route is re-issued at most once per interval, and only when the vehicle
                    // is nearly stopped or has drifted more than 12 units further than at the last
                    // order; for example, LastDistance 200 and dist 215 trigger it. LastDistance
                    // changes only here.
                    if (Game.GameTime >= squad.NextRouteUpdateTime &&
                        (car.Speed < 0.5f || dist > squad.LastDistance + 12f))
                    {
                        DriveToDestination(squad, patrol);
                        squad.LastDistance = dist;
                        squad.NextRouteUpdateTime = Game.GameTime + RetargetIntervalMs;
                    }

                    return;
                }
            }

            // Exit orders are given once per squad, only to live peds still in a vehicle.
            if (!squad.ExitOrdered)
            {
                squad.ExitOrdered = true;

                for (int peon = 0; peon < squad.Passengers.Count; peon++)
                {
                    Ped ped = squad.Passengers[peon];
                    if (ped == null || !ped.Exists() || ped.IsDead ||
                        !ped.IsInVehicle())
                    {
                        continue;
                    }

                    PedUtils.TaskLeaveVehicle(
                        _config, ped, car, 0, NAK.bgc());
                }
            }
        }

        private void UpdatePassenger(Patrol patrol, Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
                return;

            // Peds that already got a state machine are never re-tasked here.
            if (patrol.TaskedPedHandles.Contains(ped.Handle))
                return;

            // Peds still seated stay in their vehicle.
            if (ped.IsInVehicle())
            {
                return;
            }

            Ped player = Game.Player.Character;

            // Peds outside ScatterDistance are walked back toward the destination; the timer is
            // shared by the whole patrol, so in a given call only the first such ped gets the
            // order.
            if (ped.Position.DistanceTo(patrol.Destination) > _gangConfig.ScatterDistance)
            {
                if (Game.GameTime >= patrol.NextCommandTime)
                {
                    Function.Call((GTA.Native.Hash)0x5BC448CB78FA3E88UL, ped.Handle,
                        patrol.Destination.X, patrol.Destination.Y, patrol.Destination.Z, 6.0f, 0, 0, 786603, 1.0f);
                    patrol.NextCommandTime = Game.GameTime + RetargetIntervalMs;
                }
                return;
            }

            // Targets are gathered once per patrol, the first time any unloaded ped gets within
            // ScatterDistance.
            if (!patrol.TargetsCollected)
                CollectTargets(patrol);

            // With no targets, the ped is left untasked and keeps returning here; TryEndPatrol
            // then ends the patrol once the vehicles are done.
            if (patrol.TargetPeds.Count == 0)
                return;

            // Unblocks events, reversing PrepareSpawnedPed, so the ped reacts normally while
            // engaging.
            ped.BlockPermanentEvents = false;
            Function.Call((GTA.Native.Hash)0x9F8AA94D6D97DBF4UL, ped.Handle, false);

            PedStateMachine machine = new PedStateMachine(
                ped, patrol, NAK.bgD());
            machine.SetState(new ChaseAndEngageTask(
                ped, patrol.TargetPeds, _gangConfig.ScatterDistance, patrol.TargetTracker));
            patrol.StateMachines.Add(machine);
            patrol.TaskedPedHandles.Add(ped.Handle);
            patrol.AssignedCount++;

            // AssignedCount goes to 1 only for the first tasked ped, so this message is logged
            // once per patrol.
            if (player != null && player.Exists() && patrol.AssignedCount == 1)
                DebugUtils.Log(_config, NAK.bgd());
        }

        private void CollectTargets(Patrol patrol)
        {
            // Set before the query, so an empty result still counts as collected and is never
            // retried.
            patrol.TargetsCollected = true;

            GangId rivalGang = GangProfile.MapRefNameToGangId(NAK.qJ());

            // Targets are live peds within ScatterDistance of the destination whose gang id
            // matches the rival gang; any ped that arrives later is not added.
            var survivors = PedQuery.GetNearbyPeds(patrol.Destination, _gangConfig.ScatterDistance)
                .Where(ped => ped != null && ped.Exists() && ped.IsAlive &&
                              PedQuery.GetGangId(_config, ped) == rivalGang)
                .ToList();

            patrol.TargetPeds.AddRange(survivors);

            // The tracker exists only when there are targets; AllTargetsOutOfRange then falls back
            // to the destination.
            if (survivors.Count > 0)
                patrol.TargetTracker = new NearestPedFinder(survivors);

            DebugUtils.Log(_config, string.Format(NAK.bgE(), survivors.Count));
        }

        private bool TryEndPatrol(Patrol patrol)
        {
            // These checks only apply once some ped is engaging; both need at least one state
            // machine.
            if (patrol.StateMachines.Count > 0)
            {
                if (AllTargetsOutOfRange(patrol))
                {
                    EndPatrol(patrol, NAK.bge());
                    return true;
                }

                if (NoPassengersAlive(patrol))
                {
                    EndPatrol(patrol, NAK.bgF());
                    return true;
                }
            }

            Ped player = Game.Player.Character;
            if (player != null && player.Exists())
            {
                // Leaving RetreatRadius from the destination ends the patrol whatever its
                // progress.
                if (player.Position.DistanceTo(patrol.Destination) > _gangConfig.RetreatRadius)
                {
                    EndPatrol(patrol, NAK.bgf());
                    return true;
                }
            }

            // This ends a patrol in which every vehicle is done or gone but no ped was ever
            // tasked, once targets were collected and none found, or no passenger is left alive.
            // The message tells "no targets" apart from other causes.
            if (patrol.Vehicles.All(squad => squad.Vehicle == null || !squad.Vehicle.Exists() || squad.ReachedTarget || squad.Abandoned) &&
                patrol.StateMachines.Count == 0 &&
                (patrol.TargetsCollected || NoPassengersAlive(patrol)))
            {
                // A collected but empty target list gets its own message; every other case gets
                // the generic one.
                string reason = patrol.TargetsCollected && patrol.TargetPeds.Count == 0
                    ? NAK.bgG()
                    : NAK.bgg();
                EndPatrol(patrol, reason);
                return true;
            }

            return false;
        }

        private bool AllTargetsOutOfRange(Patrol patrol)
        {
            if (!patrol.TargetsCollected)
                return false;

            // Dead or missing targets count as out of range, so the patrol also ends when all
            // targets are dead.
            return patrol.TargetPeds.All(ped =>
            {
                if (ped == null || !ped.Exists() || ped.IsDead)
                    return true;

                Vector3 lastPosition;
                if (patrol.TargetTracker != null && patrol.TargetTracker.TryGetLastPosition(ped, out lastPosition))
                    return ped.Position.DistanceTo(lastPosition) > TargetLeashDistance;

                return ped.Position.DistanceTo(patrol.Destination) > TargetLeashDistance;
            });
        }

        private bool NoPassengersAlive(Patrol patrol)
        {
            return !patrol.Vehicles.Any(squad =>
                squad.Passengers.Any(ped => ped != null && ped.Exists() && !ped.IsDead));
        }

        private void EndPatrol(Patrol patrol, string reason)
        {
            // Remove returning false means the patrol has already ended, which stops peds and
            // vehicles from being released twice.
            if (!_patrols.Remove(patrol))
                return;

            DebugUtils.Log(_config, reason);

            // State machines are cleared before the peds are released, so no task is reapplied
            // after the wander order below.
            foreach (PedStateMachine machine in patrol.StateMachines)
                machine?.SetState(null);
            patrol.StateMachines.Clear();
            PedStateRegistry.ClearStatesForOwner(patrol);

            foreach (PatrolVehicle squad in patrol.Vehicles)
            {
                foreach (Ped ped in squad.Passengers)
                    ReleasePed(ped);

                ReleaseVehicle(squad.Vehicle);
            }
        }

        private static void ReleasePed(Ped ped)
        {
            if (ped == null || !ped.Exists())
                return;

            ped.BlockPermanentEvents = false;
            Function.Call((GTA.Native.Hash)0x9F8AA94D6D97DBF4UL, ped.Handle, false);

            // Only idle peds on foot get a fresh wander task; peds already fighting, fleeing,
            // moving or seated keep their current behaviour.
            if (!ped.IsDead && !ped.IsInVehicle() && !ped.IsInCombat &&
                !ped.IsShooting && !ped.IsFleeing &&
                !ped.IsWalking && !ped.IsRunning)
            {
                ped.Task.ClearAll();
                ped.Task.Wander(40000f, false);
            }

            Function.Call((GTA.Native.Hash)0xAD738C3085FE7E11UL, ped.Handle, false, true);
            ped.MarkAsNoLongerNeeded();
        }

        private void ReleaseVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
                return;

            // Persistence is dropped before the vehicle is handed to PedQuery.ReleaseVehicle.
            vehicle.IsPersistent = false;
            Function.Call((GTA.Native.Hash)0xAD738C3085FE7E11UL, vehicle.Handle, false, true);
            PedQuery.ReleaseVehicle(vehicle, _config);
        }

        private void EndAllPatrols(string reason)
        {
            // The reason is logged once here and again by each EndPatrol; iterating backward keeps
            // indices valid while patrols are removed.
            DebugUtils.Log(_config, reason);

            for (int squad = _patrols.Count - 1; squad >= 0; squad--)
            {
                EndPatrol(_patrols[squad], reason);
            }
        }

        private void SetupRelationships()
        {
            if (_relationshipsApplied)
                return;

            GangId defenderId = GangProfile.MapRefNameToGangId(NAK.bGt());
            GangId attackerId = GangProfile.MapRefNameToGangId(NAK.qJ());

            GangProfile defender;
            GangProfile attacker;

            // Returns without latching when either gang has no loadout or no relationship group,
            // so a later spawn tries again.
            if (!_config.GangLoadouts.TryGetValue(defenderId, out defender) ||
                !_config.GangLoadouts.TryGetValue(attackerId, out attacker))
            {
                return;
            }

            if (string.IsNullOrEmpty(defender.RelationshipGroup) ||
                string.IsNullOrEmpty(attacker.RelationshipGroup))
            {
                return;
            }

            _relationshipsApplied = true;
            RelationshipWriter relationGraph =
                new RelationshipWriter(LogMessage);

            // Links the group named by NAK.bGU() with the defender group, reports its relation to
            // the attacker group, and then sets its hostility flag to false; spawned peds join
            // this group through AssignRelationshipGroup.
            relationGraph.LinkGroups(NAK.bGU(), defender.RelationshipGroup);
            relationGraph.ReportRelationship(NAK.bGU(), attacker.RelationshipGroup);
            relationGraph.SetGroupHostility(NAK.bGU(), false);
        }

        private void AssignRelationshipGroup(Ped ped)
        {
            // Hashes the same group name used in SetupRelationships and assigns it to the ped.
            var voltanRelHash = (uint)AtHashValue.FromString(NAK.bGU());
            Function.Call((GTA.Native.Hash)0xC80A74AC829DDD92UL, ped.Handle, voltanRelHash);
        }

        private void LoadGangProfiles()
        {
            // Latched on the defender profile alone; the attacker lookup below repeats on every
            // call until the defender is found.
            if (_defenderProfile != null)
                return;

            var defenderId = GangProfile.MapRefNameToGangId(NAK.bGt());
            // Model hashes are loaded only alongside the defender profile, and SpawnPatrolAt
            // refuses to launch without it.
            if (_config.GangLoadouts.TryGetValue(defenderId, out _defenderProfile))
            {
                _defenderModelHashes = PedUtils.GetModelHashesForGang(
                    _config, defenderId);
            }

            _config.GangLoadouts.TryGetValue(GangProfile.MapRefNameToGangId(NAK.qJ()), out _attackerProfile);
        }
        /// <summary>
        /// Distance a target may move from its tracked position, or from the destination, before
        /// AllTargetsOutOfRange counts it as escaped.
        /// </summary>
        private static readonly float TargetLeashDistance = 120f;

        private void LogMessage(string message)
        {
            DebugUtils.Log(_config, message);
        }

        // ---- state ----

        private sealed class PatrolVehicle
        {
            /// <summary>
            /// Nulled by UpdatePatrolVehicle when the vehicle is destroyed; the Driver and crew
            /// references are kept for release.
            /// </summary>
            public Vehicle Vehicle;
            public Ped Driver;

            public readonly List<Ped> Passengers = new List<Ped>();

            // Latched flags: set once, never cleared.
            public bool ReachedTarget, Abandoned, ExitOrdered;

            public int NextRouteUpdateTime; // re-target cooldown
            public float LastDistance; // last distance (used for re-target logic)
        }

        private sealed class Patrol
        {
            /// <summary>
            /// The territory centroid, used for driving, the on-foot regroup order, target
            /// collection and the end checks.
            /// </summary>
            public Vector3 Destination;
            public NearestPedFinder TargetTracker;

            public readonly List<PatrolVehicle> Vehicles = new List<PatrolVehicle>();

            public readonly List<Ped> TargetPeds = new List<Ped>();
            public readonly List<PedStateMachine> StateMachines = new List<PedStateMachine>();
            /// <summary>
            /// Ped handles that already have a state machine; UpdatePassenger checks this set to
            /// avoid tasking a ped twice.
            /// </summary>
            public readonly HashSet<int> TaskedPedHandles = new HashSet<int>();
            /// <summary>
            /// Number of peds tasked so far; used only to log the first engagement.
            /// </summary>
            public int AssignedCount;
            public bool TargetsCollected;
            public int NextCommandTime; // re-target cooldown
        }
    }
}
