/*
 * Spawns armed patrol groups around the player and keeps them running: vehicle patrols, foot
 * patrols and at most one convoy vehicle flown by a plane mission task. Each group is released
 * back to the game when it finishes, dies, drifts too far away or the feature is switched off.
 * Update is the per-tick entry point: it tears everything down when disabled, otherwise advances
 * every group through UpdatePatrols and, on a timer, calls TrySpawn. Each spawn path goes through
 * EnsureGangProfile, which resolves the gang profile and model hashes once and caches them, then
 * picks a position near the player. Each group lives in its own list and is torn down by its
 * matching Remove method, which clears its state machine and blip and hands peds and vehicles back
 * to the game as non-mission entities.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.MilitaryPatrols
{
    internal sealed class MilitaryPatrolManager
    {
        private const string PatrolTag = "patrol";
        private readonly Config config;
        private readonly List<VehiclePatrol> vehiclePatrols;
        private readonly List<FootPatrol> footPatrols;
        private readonly List<Convoy> convoys;
        private readonly Random random;
        /// <summary>
        /// Tuning values loaded once in the constructor; fields such as MaxSearchRadius and
        /// MaxDistance are read below as spawn intervals in milliseconds, so each field's meaning
        /// comes from where it is used rather than from its name.
        /// </summary>
        private PatrolTuning2 tuning;
        /// <summary>
        /// Cached by EnsureGangProfile; it stays null if the lookup fails, and every spawn path
        /// then returns early.
        /// </summary>
        private GangProfile gangProfile;
        /// <summary>
        /// Ped model hashes for the resolved gang. If this is null or empty, GetRandomModelHash
        /// returns 0 and no ped can be spawned.
        /// </summary>
        private List<int> modelHashes;
        /// <summary>
        /// Set on the first EnsureGangProfile call whether or not the lookup succeeds, so a failed
        /// lookup is not retried. Reset does not clear this flag.
        /// </summary>
        private bool profileResolved;
        /// <summary>
        /// Game.GameTime in milliseconds before which no new patrol spawn is attempted; it starts
        /// at 0, so the first enabled tick spawns immediately.
        /// </summary>
        private int nextSpawnTime;
        /// <summary>
        /// Same kind of gate for convoys, checked only inside TrySpawn, so it can only advance on
        /// ticks where nextSpawnTime has already passed.
        /// </summary>
        private int nextConvoyTime;

        public MilitaryPatrolManager(Config config, Random random = null)
        {
            this.config = config;
            // A caller-supplied Random drives every random choice in this class (positions,
            // counts, models, weapons); without one, a fresh instance is created.
            this.random = (random ?? new Random());
            this.tuning = PatrolTuning2.Load(config);
            this.vehiclePatrols = new List<VehiclePatrol>();
            this.footPatrols = new List<FootPatrol>();
            this.convoys = new List<Convoy>();
        }

        public void Update()
        {
            // Both the config switch and the RestrictionGate check must pass. If either fails,
            // every live group is despawned on that tick, and later ticks do nothing while the
            // lists are empty.
            if (!this.config.MilitaryPatrolsEnabled || !global::Animations.RestrictionGate.IsLegacyMode())
            {
                if (this.vehiclePatrols.Count > 0 || this.footPatrols.Count > 0 || this.convoys.Count > 0)
                {
                    this.DespawnAll(StringTable.bgH());
                }
                return;
            }
            // Existing groups are advanced every tick, even while the spawn timer is still
            // running.
            this.UpdatePatrols();
            if (Game.GameTime < this.nextSpawnTime)
            {
                return;
            }
            // The next deadline is set before TrySpawn runs, so a failed spawn still waits the
            // full interval. For example, if GameTime is 60000 and MaxSearchRadius is 8000, the
            // next attempt comes at 68000.
            this.nextSpawnTime = Game.GameTime + this.tuning.MaxSearchRadius;
            this.TrySpawn();
        }

        public void Reset()
        {
            // Only despawns; the spawn timers and the cached gang profile are kept, so spawning
            // resumes on the next due Update.
            if (this.vehiclePatrols.Count > 0 || this.footPatrols.Count > 0 || this.convoys.Count > 0)
            {
                this.DespawnAll(StringTable.bgh());
            }
        }

        private void UpdatePatrols()
        {
            // Each list is walked from the end because the Remove methods delete the current
            // element, and walking backwards keeps the remaining indices valid.
            int vehicleIndex = this.vehiclePatrols.Count - 1;
            while (vehicleIndex >= 0)
            {
                VehiclePatrol vehiclePatrol = this.vehiclePatrols[vehicleIndex];
                // The state machine's ped is the patrol leader. A missing or dead leader removes
                // the whole patrol, even if other members are still alive.
                if (vehiclePatrol.StateMachine == null || !vehiclePatrol.StateMachine.Ped.Exists() || vehiclePatrol.StateMachine.Ped.IsDead)
                {
                    this.RemoveVehiclePatrol(vehiclePatrol);
                }
                else
                {
                    vehiclePatrol.StateMachine.Update(DebugUtils.IsActive);
                    global::Interactions2.VehiclePatrolState vehicleState = vehiclePatrol.StateMachine.CurrentState as global::Interactions2.VehiclePatrolState;
                    bool vehicleDone = vehicleState != null && vehicleState.IsFinished();
                    // The distance check runs only when the state has not already reported
                    // finished. It uses the leader's position, so followers left far away do not
                    // keep the patrol alive.
                    if (!vehicleDone && this.IsFarFromPlayer(vehiclePatrol.StateMachine.Ped.Position))
                    {
                        vehicleDone = true;
                    }
                    if (vehicleDone)
                    {
                        this.RemoveVehiclePatrol(vehiclePatrol);
                    }
                }
                vehicleIndex--;
            }
            int footIndex = this.footPatrols.Count - 1;
            while (footIndex >= 0)
            {
                FootPatrol footPatrol = this.footPatrols[footIndex];
                if (footPatrol.StateMachine == null || !footPatrol.StateMachine.Ped.Exists() || footPatrol.StateMachine.Ped.IsDead)
                {
                    this.RemoveFootPatrol(footPatrol);
                }
                else
                {
                    footPatrol.StateMachine.Update(DebugUtils.IsActive);
                    global::Interactions.FormationEscortState footState = footPatrol.StateMachine.CurrentState as global::Interactions.FormationEscortState;
                    bool footDone = footState != null && footState.Finished;
                    if (!footDone && this.IsFarFromPlayer(footPatrol.StateMachine.Ped.Position))
                    {
                        footDone = true;
                    }
                    if (footDone)
                    {
                        this.RemoveFootPatrol(footPatrol);
                    }
                }
                footIndex--;
            }
            int convoyIndex = this.convoys.Count - 1;
            while (convoyIndex >= 0)
            {
                Convoy convoy = this.convoys[convoyIndex];
                // A convoy is dropped when its vehicle is gone or destroyed, or when it has a
                // driver and that driver is dead.
                if (convoy.Vehicle == null || !convoy.Vehicle.Exists() || convoy.Vehicle.IsDead || (convoy.Driver != null && convoy.Driver.IsDead))
                {
                    this.RemoveConvoy(convoy);
                }
                else
                {
                    bool arrived = convoy.Vehicle.Position.DistanceTo(convoy.Destination) < 100f;
                    bool farAway = this.IsFarFromPlayer(convoy.Vehicle.Position);
                    // A convoy is removed once it is within 100 units of its destination. It is
                    // also removed when it is beyond RetreatDistance and more than 12000 ms have
                    // passed since spawning. The time condition keeps a freshly spawned convoy,
                    // which starts hundreds of units out, from being culled at once.
                    if (arrived || (farAway && Game.GameTime - convoy.StartTime > 12000))
                    {
                        this.RemoveConvoy(convoy);
                    }
                }
                convoyIndex--;
            }
        }

        private bool IsFarFromPlayer(Vector3 position)
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                // With no player ped, nothing counts as far away, so no group is culled by
                // distance on that tick.
                return false;
            }
            return player.Position.DistanceTo(position) > this.tuning.RetreatDistance;
        }

        /// <summary>
        /// Logs the reason, then removes every vehicle patrol, foot patrol and convoy, each list
        /// walked backwards as in UpdatePatrols.
        /// </summary>
        private void DespawnAll(string reason)
        {
            DebugUtils.Log(this.config, reason);
            for (int vehicleIndex = this.vehiclePatrols.Count - 1; vehicleIndex >= 0; vehicleIndex--)
            {
                this.RemoveVehiclePatrol(this.vehiclePatrols[vehicleIndex]);
            }
            for (int footIndex = this.footPatrols.Count - 1; footIndex >= 0; footIndex--)
            {
                this.RemoveFootPatrol(this.footPatrols[footIndex]);
            }
            for (int convoyIndex = this.convoys.Count - 1; convoyIndex >= 0; convoyIndex--)
            {
                this.RemoveConvoy(this.convoys[convoyIndex]);
            }
        }

        private void TrySpawn()
        {
            // At most one convoy exists at a time, and only when UseHeadroom is set. The convoy
            // timer is pushed forward by MaxDistance ms before spawning, so a failed convoy
            // attempt is not retried until that time has passed.
            if (this.tuning.UseHeadroom && this.convoys.Count == 0 && Game.GameTime >= this.nextConvoyTime)
            {
                this.nextConvoyTime = Game.GameTime + this.tuning.MaxDistance;
                this.SpawnConvoy();
            }
            // Vehicle patrols take priority up to tuning.MinGroupSize. A foot patrol is tried in the same
            // tick only when the vehicle spawn failed and the foot limit MaxGroupSize still has
            // room. Once vehicle patrols are at their limit, only foot patrols are tried.
            if (this.vehiclePatrols.Count < this.tuning.MinGroupSize)
            {
                if (this.SpawnVehiclePatrol() || this.footPatrols.Count >= this.tuning.MaxGroupSize)
                {
                    return;
                }
                this.SpawnFootPatrol();
                return;
            }
            if (this.footPatrols.Count >= this.tuning.MaxGroupSize)
            {
                return;
            }
            this.SpawnFootPatrol();
        }

        /// <summary>
        /// Returns whether a gang profile is available. The first call decides it from
        /// tuning.LoadoutModel, or the StringTable fallback when that is empty, and later calls
        /// just return the cached result. A found profile with no model hashes is only logged and
        /// still returns true, so later ped spawns fail one by one instead.
        /// </summary>
        private bool EnsureGangProfile()
        {
            if (this.profileResolved)
            {
                return this.gangProfile != null;
            }
            this.profileResolved = true;
            string refName = (!string.IsNullOrEmpty(this.tuning.LoadoutModel) ? this.tuning.LoadoutModel : StringTable.qJ());
            GangId gangId = GangProfile.MapRefNameToGangId(refName);
            GangProfile profile;
            if (this.config.GangLoadouts.TryGetValue(gangId, out profile) && profile != null)
            {
                this.gangProfile = profile;
                this.modelHashes = PedUtils.GetModelHashesForGang(this.config, gangId);
                if (this.modelHashes == null || this.modelHashes.Count == 0)
                {
                    DebugUtils.Log(this.config, StringTable.bgI() + refName + StringTable.bgi());
                }
                return true;
            }
            DebugUtils.Log(this.config, StringTable.bgJ() + refName + StringTable.bgj() + refName.ToLowerInvariant() + StringTable.bgK());
            return false;
        }

        /// <summary>
        /// Returns 0 when there are no hashes; every caller treats 0 as "no model available".
        /// </summary>
        private int GetRandomModelHash()
        {
            if (this.modelHashes == null || this.modelHashes.Count == 0)
            {
                return 0;
            }
            return this.modelHashes[this.random.Next(this.modelHashes.Count)];
        }

        /// <summary>
        /// Returns true only when the native zone name at the position is one of the names in
        /// tuning.ExcludedGangs. An empty list makes this always false, which blocks every spawn
        /// node and every convoy route.
        /// </summary>
        private bool IsInPatrolZone(Vector3 position)
        {
            if (this.tuning.ExcludedGangs.Count == 0)
            {
                return false;
            }
            string zoneName = Function.Call<string>(Hash.GET_NAME_OF_ZONE, position.X, position.Y, position.Z);
            return zoneName != null && this.tuning.ExcludedGangs.Contains(zoneName);
        }

        /// <summary>
        /// Makes up to 12 random probes in a ring around the player and accepts the first probe
        /// whose nearest vehicle node passes IsInPatrolZone. Returns false with a zero position and
        /// zero heading if none do.
        /// </summary>
        private bool TryFindSpawnNode(out Vector3 nodePosition, out float nodeHeading)
        {
            nodePosition = Vector3.Zero;
            nodeHeading = 0f;
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }
            Vector3 playerPosition = player.Position;
            int attempt = 0;
            while (attempt < 12)
            {
                float angle = (float)(this.random.NextDouble() * 3.1415926535897931 * 2.0);
                // The probe distance is uniform between ChaseDistance and PursuitRange. For
                // example, with 150 and 300 and a random draw of 0.5, the distance is 150 + 0.5 ×
                // 150 = 225.
                float distance = this.tuning.ChaseDistance + (float)this.random.NextDouble() * (this.tuning.PursuitRange - this.tuning.ChaseDistance);
                // The offset uses (sin, cos), so an angle of 0 points along +Y.
                Vector3 probe = playerPosition + new Vector3((float)Math.Sin((double)angle), (float)Math.Cos((double)angle), 0f) * distance;
                OutputArgument positionArg = new OutputArgument();
                OutputArgument headingArg = new OutputArgument();
                // The node's position and heading come back through the two OutputArguments and
                // are read only when the native reports success.
                if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, probe.X, probe.Y, probe.Z, positionArg, headingArg, 1, 5f, 0))
                {
                    Vector3 candidate = positionArg.GetResult<Vector3>();
                    float candidateHeading = headingArg.GetResult<float>();
                    if (this.IsInPatrolZone(candidate))
                    {
                        nodePosition = candidate;
                        nodeHeading = candidateHeading;
                        return true;
                    }
                }
                attempt++;
            }
            return false;
        }

        /// <summary>
        /// Returns the origin followed by three points spread roughly 120 degrees apart. Each angle
        /// is 2π·i/3 plus a jitter in [-0.4, 0.4) radians, so the route loops around the spawn
        /// point.
        /// </summary>
        private List<Vector3> BuildWaypoints(Vector3 origin, bool snapToRoad)
        {
            List<Vector3> waypoints = new List<Vector3>(4) { origin };
            for (int i = 0; i < 3; i++)
            {
                float angle = (float)(6.2831853071795862 * i / 3.0) + (float)(this.random.NextDouble() * 0.80000001192092896 - 0.40000000596046448);
                // The distance runs from 40 up to AttackRange. For example, with AttackRange 100
                // and a draw of 0.25, it is 40 + 0.25 × 60 = 55; an AttackRange of 40 or less
                // gives exactly 40.
                float distance = 40f + (float)this.random.NextDouble() * Math.Max(0f, this.tuning.AttackRange - 40f);
                Vector3 point = origin + new Vector3((float)Math.Sin((double)angle), (float)Math.Cos((double)angle), 0f) * distance;
                if (snapToRoad)
                {
                    Vector3 snapped = global::Support.RoadPositioning.SnapToRoad(point, false);
                    // A zero result from SnapToRoad is treated as "no road found", and the
                    // unsnapped point is kept.
                    if (snapped != Vector3.Zero)
                    {
                        point = snapped;
                    }
                }
                waypoints.Add(point);
            }
            return waypoints;
        }

        /// <summary>
        /// Returns null when gang blips are disabled, and callers store that null as the group's
        /// blip. The colour comes from the cached profile's gang, or from the same reference-name
        /// mapping EnsureGangProfile uses when no profile is cached.
        /// </summary>
        private Blip CreateBlip(Entity entity, string kind)
        {
            if (!global::Support.GangBlips.AreBlipsEnabled(this.config))
            {
                return null;
            }
            Blip blip = entity.AddBlip();
            GangId gangId = ((this.gangProfile != null) ? this.gangProfile.GangId : GangProfile.MapRefNameToGangId(!string.IsNullOrEmpty(this.tuning.LoadoutModel) ? this.tuning.LoadoutModel : StringTable.qJ()));
            blip.Color = GangProfile.ResolveBlipColor(this.config, gangId);
            // The kind passed for convoys gets a larger scale and the jet sprite; every other kind
            // keeps the default sprite at 0.8.
            blip.Scale = ((kind == StringTable.bGR()) ? 0.9f : 0.8f);
            if (kind == StringTable.bGR())
            {
                blip.Sprite = BlipSprite.Jet;
            }
            blip.IsShortRange = true;
            DebugUtils.Log(this.config, string.Format(StringTable.bgk(), new object[]
            {
                kind,
                blip.Color,
                blip.Sprite,
                entity.Handle
            }));
            return blip;
        }

        /// <summary>
        /// Accepts null as a no-op. The patrol is taken out of the list first, then its state is
        /// cleared and unregistered, its blip deleted, its peds released, and each vehicle made
        /// non-persistent and no longer a mission entity before PedQuery.ReleaseVehicle.
        /// </summary>
        private void RemoveVehiclePatrol(VehiclePatrol patrol)
        {
            if (patrol == null)
            {
                return;
            }
            this.vehiclePatrols.Remove(patrol);
            DebugUtils.Log(this.config, string.Format(StringTable.bgL(), patrol.PedVehiclePairs.Count, patrol.Peds.Count, patrol.SpawnPosition));
            if (patrol.StateMachine != null)
            {
                // Clearing the state before unregistering leaves the registry and the state
                // machine with no active state for the leader.
                patrol.StateMachine.SetState(null);
                if (patrol.StateMachine.Ped != null && patrol.StateMachine.Ped.Exists())
                {
                    global::Support.PedStateRegistry.UnregisterState(patrol.StateMachine.Ped, patrol.StateMachine);
                }
            }
            if (patrol.Blip != null && patrol.Blip.Exists())
            {
                patrol.Blip.Delete();
                patrol.Blip = null;
            }
            ReleasePeds(patrol.Peds);
            foreach (Vehicle vehicle in patrol.Vehicles)
            {
                if (!(vehicle == null) && vehicle.Exists())
                {
                    vehicle.IsPersistent = false;
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, false, true);
                    global::Support.PedQuery.ReleaseVehicle(vehicle, this.config, null, false);
                }
            }
        }

        /// <summary>
        /// Same teardown as RemoveVehiclePatrol, without the vehicle step.
        /// </summary>
        private void RemoveFootPatrol(FootPatrol patrol)
        {
            if (patrol == null)
            {
                return;
            }
            this.footPatrols.Remove(patrol);
            DebugUtils.Log(this.config, string.Format(StringTable.bgl(), patrol.Peds.Count, patrol.SpawnPosition));
            if (patrol.StateMachine != null)
            {
                patrol.StateMachine.SetState(null);
                if (patrol.StateMachine.Ped != null && patrol.StateMachine.Ped.Exists())
                {
                    global::Support.PedStateRegistry.UnregisterState(patrol.StateMachine.Ped, patrol.StateMachine);
                }
            }
            if (patrol.Blip != null && patrol.Blip.Exists())
            {
                patrol.Blip.Delete();
                patrol.Blip = null;
            }
            ReleasePeds(patrol.Peds);
        }

        /// <summary>
        /// A convoy's driver is not in any ped list, so the driver and vehicle are each released by
        /// hand here, skipping whichever no longer exists.
        /// </summary>
        private void RemoveConvoy(Convoy convoy)
        {
            if (convoy == null)
            {
                return;
            }
            this.convoys.Remove(convoy);
            DebugUtils.Log(this.config, StringTable.bgM());
            if (convoy.Blip != null && convoy.Blip.Exists())
            {
                convoy.Blip.Delete();
                convoy.Blip = null;
            }
            if (convoy.Driver != null && convoy.Driver.Exists())
            {
                convoy.Driver.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, convoy.Driver.Handle, false, true);
                convoy.Driver.MarkAsNoLongerNeeded();
            }
            if (convoy.Vehicle != null && convoy.Vehicle.Exists())
            {
                convoy.Vehicle.IsPersistent = false;
                Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, convoy.Vehicle.Handle, false, true);
                convoy.Vehicle.MarkAsNoLongerNeeded();
            }
        }

        /// <summary>
        /// Undoes the spawn-time setup on each existing ped: event blocking off, not persistent,
        /// not a mission entity, and marked as no longer needed, so the game is free to clean it
        /// up. Null entries and peds that no longer exist are skipped.
        /// </summary>
        private static void ReleasePeds(IEnumerable<Ped> peds)
        {
            if (peds == null)
            {
                return;
            }
            foreach (Ped ped in peds)
            {
                if (!(ped == null) && ped.Exists())
                {
                    ped.BlockPermanentEvents = false;
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
                    ped.IsPersistent = false;
                    Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, false, true);
                    ped.MarkAsNoLongerNeeded();
                }
            }
        }

        /// <summary>
        /// Returns false, and spawns nothing, when no profile or spawn node is available. Otherwise
        /// it lines up vehicles behind the node, makes the first driver the leader, and starts a
        /// VehiclePatrolState on road-snapped waypoints. The patrol is added to vehiclePatrols only
        /// if at least one vehicle got a driver.
        /// </summary>
        private bool SpawnVehiclePatrol()
        {
            VehicleLeaderFilter leaderFilter = new VehicleLeaderFilter();
            if (!this.EnsureGangProfile())
            {
                return false;
            }
            Vector3 spawnPosition;
            float heading;
            if (!this.TryFindSpawnNode(out spawnPosition, out heading))
            {
                return false;
            }
            // Random.Next has an exclusive upper bound, hence the +1. With a minimum of 1 and a
            // maximum of 3, the count is 1, 2 or 3; a maximum not above the minimum gives exactly
            // the minimum.
            int vehicleCount = (this.tuning.MaxPatrolCount > this.tuning.MinPatrolCount) ? this.random.Next(this.tuning.MinPatrolCount, this.tuning.MaxPatrolCount + 1) : this.tuning.MinPatrolCount;
            VehiclePatrol patrol = new VehiclePatrol();
            patrol.SpawnPosition = spawnPosition;
            float headingRadians = heading * 3.1415927f / 180f;
            // Unit forward vector for a heading in degrees. Vehicle i is placed i × 12 units
            // behind the node, so the third vehicle (i = 2) sits 24 units back.
            Vector3 forward = new Vector3(-(float)Math.Sin((double)headingRadians), (float)Math.Cos((double)headingRadians), 0f);
            for (int i = 0; i < vehicleCount; i++)
            {
                if (patrol.PedVehiclePairs.Count >= this.tuning.MaxPatrolCount)
                {
                    break;
                }
                this.SpawnPatrolVehicle(patrol, spawnPosition - forward * (float)(i * 12), heading);
            }
            if (patrol.PedVehiclePairs.Count == 0)
            {
                DebugUtils.Log(this.config, StringTable.bgm());
                // With no vehicle recorded, any peds already created are released, and the caller
                // may fall back to a foot patrol.
                ReleasePedGroup(patrol.Peds);
                return false;
            }
            leaderFilter.Leader = patrol.PedVehiclePairs[0].Item1;
            List<Vector3> waypoints = this.BuildWaypoints(spawnPosition, true);
            // Where() is lazy and reads leaderFilter.Leader when enumerated, so the followers are
            // every recorded ped except the leader, including the other drivers and all
            // passengers.
            global::Interactions2.VehiclePatrolState newState = new global::Interactions2.VehiclePatrolState(leaderFilter.Leader, patrol.PedVehiclePairs, patrol.Peds.Where(leaderFilter.IsNotLeader), waypoints, this.tuning.MinReactDelay, this.tuning.MaxReactDelay, this.tuning.MaxReactDelay);
            patrol.StateMachine = new PedStateMachine(leaderFilter.Leader, this, StringTable.bgN());
            patrol.StateMachine.SetState(newState);
            patrol.Blip = this.CreateBlip(patrol.PedVehiclePairs[0].Item2, StringTable.bgn());
            this.vehiclePatrols.Add(patrol);
            DebugUtils.Log(this.config, string.Format(StringTable.bgO(), patrol.PedVehiclePairs.Count, patrol.Peds.Count) + string.Format(StringTable.bgo(), spawnPosition, Function.Call<string>(Hash.GET_NAME_OF_ZONE, spawnPosition.X, spawnPosition.Y, spawnPosition.Z)));
            return true;
        }

        /// <summary>
        /// Spawns one vehicle at the given position and seats a driver plus passengers in it. The
        /// vehicle is deleted when the driver cannot be created. Passenger failures are skipped,
        /// and the vehicle still counts toward the patrol.
        /// </summary>
        private bool SpawnPatrolVehicle(VehiclePatrol patrol, Vector3 position, float heading)
        {
            string modelName = this.PickVehicleModel();
            Model model = new Model(modelName);
            if (!model.Request(1500))
            {
                model.MarkAsNoLongerNeeded();
                return false;
            }
            Vehicle vehicle = World.CreateVehicle(model, position, heading);
            model.MarkAsNoLongerNeeded();
            if (vehicle == null || !vehicle.Exists())
            {
                DebugUtils.Log(this.config, StringTable.bgP() + modelName + StringTable.bGq());
                return false;
            }
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
            vehicle.IsPersistent = true;
            vehicle.NeedsToBeHotwired = false;
            int seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, vehicle.Model.Hash);
            // A non-positive seat count from the native falls back to 4.
            if (seatCount <= 0)
            {
                seatCount = 4;
            }
            int passengerTarget = (this.tuning.MaxVehicleCount > this.tuning.MinVehicleCount) ? this.random.Next(this.tuning.MinVehicleCount, this.tuning.MaxVehicleCount + 1) : this.tuning.MinVehicleCount;
            // Passengers are capped at the seats left after the driver. For example, with 4 seats
            // and a target of 5, 3 passengers are spawned; a single-seat vehicle gets 0.
            int passengerCount = Math.Max(0, Math.Min(passengerTarget, seatCount - 1));
            Ped driver = this.SpawnSeatedPed(patrol, vehicle, VehicleSeat.Driver);
            if (driver == null)
            {
                vehicle.Delete();
                return false;
            }
            // SquadSize caps how many passengers in this vehicle can receive the special weapon;
            // each live passenger then rolls ShouldArmSpecial.
            int specialsLeft = this.tuning.SquadSize;
            for (int i = 0; i < passengerCount; i++)
            {
                // The loop index is cast directly to a seat, so passengers fill seat values 0
                // through passengerCount - 1.
                Ped passenger = this.SpawnSeatedPed(patrol, vehicle, (VehicleSeat)i);
                if (!(passenger == null) && specialsLeft > 0 && this.ShouldArmSpecial())
                {
                    this.ApplySpecialWeapon(passenger);
                    specialsLeft--;
                }
            }
            patrol.Vehicles.Add(vehicle);
            patrol.PedVehiclePairs.Add(Tuple.Create<Ped, Vehicle>(driver, vehicle));
            return true;
        }

        /// <summary>
        /// Returns null when no model hash is available, the model fails to load within 1500 ms,
        /// the seat is taken, or creation throws an ArgumentException. The model is released on
        /// every path. Only a ped that was created is added to patrol.Peds.
        /// </summary>
        private Ped SpawnSeatedPed(VehiclePatrol patrol, Vehicle vehicle, VehicleSeat seat)
        {
            int modelHash = this.GetRandomModelHash();
            if (modelHash == 0)
            {
                return null;
            }
            Model model = new Model(modelHash);
            if (!model.Request(1500))
            {
                model.MarkAsNoLongerNeeded();
                return null;
            }
            if (!vehicle.IsSeatFree(seat))
            {
                model.MarkAsNoLongerNeeded();
                return null;
            }
            Ped ped;
            try
            {
                ped = vehicle.CreatePedOnSeat(seat, model);
            }
            catch (ArgumentException)
            {
                model.MarkAsNoLongerNeeded();
                return null;
            }
            model.MarkAsNoLongerNeeded();
            if (ped == null || !ped.Exists())
            {
                return null;
            }
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            // Patrol peds keep reacting to game events, unlike the convoy driver, which has its
            // events blocked.
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            PedUtils.SetupLawPed(ped);
            PedUtils.ApplyGangRelationship(ped, this.gangProfile);
            PedUtils.ApplyLoadout(ped, this.gangProfile, false, null);
            this.EquipWeapon(ped);
            patrol.Peds.Add(ped);
            return ped;
        }

        /// <summary>
        /// Returns false when no profile, spawn node or ped is available. The first ped that spawns
        /// becomes the leader, and the rest follow it in a FormationEscortState over unsnapped
        /// waypoints.
        /// </summary>
        private bool SpawnFootPatrol()
        {
            FootLeaderFilter leaderFilter = new FootLeaderFilter();
            if (!this.EnsureGangProfile())
            {
                return false;
            }
            Vector3 spawn;
            float speed;
            List<Vector3> waypoints;
            global::Interactions.FormationEscortState newState;
            float facing;
            if (!this.TryFindSpawnNode(out spawn, out facing))
            {
                return false;
            }
            // Inclusive range, as with the vehicle count: a minimum of 2 and a maximum of 4 give
            // 2, 3 or 4 attempts. Failed peds are skipped without retry.
            int pedCount = (this.tuning.MaxAmbushCount > this.tuning.MinAmbushCount) ? this.random.Next(this.tuning.MinAmbushCount, this.tuning.MaxAmbushCount + 1) : this.tuning.MinAmbushCount;
            FootPatrol patrol = new FootPatrol();
            patrol.SpawnPosition = spawn;
            leaderFilter.Leader = null;
            for (int i = 0; i < pedCount; i++)
            {
                Ped ped = this.SpawnFootPed(spawn);
                if (!(ped == null))
                {
                    if (leaderFilter.Leader == null)
                    {
                        leaderFilter.Leader = ped;
                    }
                    patrol.Peds.Add(ped);
                }
            }
            if (leaderFilter.Leader == null)
            {
                DebugUtils.Log(this.config, StringTable.bgp());
                ReleasePedGroup(patrol.Peds);
                return false;
            }
            // Walking speed is MinReactDelay / 12, capped at 1.1. For example, 6 gives 0.5, while
            // 24 would give 2 and is capped to 1.1.
            speed = Math.Min(1.1f, this.tuning.MinReactDelay / 12f);
            waypoints = this.BuildWaypoints(spawn, false);
            newState = new global::Interactions.FormationEscortState(leaderFilter.Leader, patrol.Peds.Where(leaderFilter.IsNotLeader), waypoints, speed, (Formation)4, 1.2f);
            patrol.StateMachine = new PedStateMachine(leaderFilter.Leader, this, StringTable.bgN());
            patrol.StateMachine.SetState(newState);
            patrol.Blip = this.CreateBlip(leaderFilter.Leader, StringTable.bgQ());
            this.footPatrols.Add(patrol);
            DebugUtils.Log(this.config, string.Format(StringTable.bgq(), patrol.Peds.Count) + string.Format(StringTable.bgo(), spawn, Function.Call<string>(Hash.GET_NAME_OF_ZONE, spawn.X, spawn.Y, spawn.Z)));
            return true;
        }

        private Ped SpawnFootPed(Vector3 position)
        {
            int modelHash = this.GetRandomModelHash();
            if (modelHash == 0)
            {
                return null;
            }
            Model model = new Model(modelHash);
            if (!model.Request(1500))
            {
                model.MarkAsNoLongerNeeded();
                return null;
            }
            // Each ped is scattered up to 1.8 units on each axis around the node and given a
            // random heading from 0 to 360.
            float offsetX = (float)(this.random.NextDouble() * 2.0 - 1.0) * 1.8f;
            float offsetY = (float)(this.random.NextDouble() * 2.0 - 1.0) * 1.8f;
            Ped ped = World.CreatePed(model, position + new Vector3(offsetX, offsetY, 0f), (float)(this.random.NextDouble() * 360.0));
            model.MarkAsNoLongerNeeded();
            if (ped == null || !ped.Exists())
            {
                return null;
            }
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
            PedUtils.SetupLawPed(ped);
            PedUtils.ApplyGangRelationship(ped, this.gangProfile);
            PedUtils.ApplyLoadout(ped, this.gangProfile, false, null);
            this.EquipWeapon(ped);
            return ped;
        }

        /// <summary>
        /// Tuning models come first, then the gang's vehicle list, then a StringTable default.
        /// gangProfile is non-null here because SpawnVehiclePatrol only reaches this after
        /// EnsureGangProfile succeeds.
        /// </summary>
        private string PickVehicleModel()
        {
            if (this.tuning.PatrolModels.Count > 0)
            {
                return this.tuning.PatrolModels[this.random.Next(this.tuning.PatrolModels.Count)];
            }
            if (this.gangProfile.Vehicles != null && this.gangProfile.Vehicles.Count > 0)
            {
                return this.gangProfile.Vehicles[this.random.Next(this.gangProfile.Vehicles.Count)];
            }
            return StringTable.IQ();
        }

        private bool ShouldArmSpecial()
        {
            // False when no names are configured; otherwise true with probability AccuracyFactor.
            // For example, 0.25 arms about one eligible passenger in four.
            return this.tuning.AmbushGroupNames.Count != 0 && this.random.NextDouble() < this.tuning.AccuracyFactor;
        }

        private void ApplySpecialWeapon(Ped ped)
        {
            string weaponName = this.tuning.AmbushGroupNames[this.random.Next(this.tuning.AmbushGroupNames.Count)];
            // The chosen weapon is given as a one-off loadout item with 10 rounds and no infinite
            // ammo.
            PedUtils.ApplyLoadout(ped, this.gangProfile, false, new LoadoutItem
            {
                Weapon = weaponName,
                Ammo = 10,
                InfiniteAmmo = false
            });
            if (this.tuning.ReactionGroupNames.Count > 0)
            {
                string extraWeaponName = this.tuning.ReactionGroupNames[this.random.Next(this.tuning.ReactionGroupNames.Count)];
                unchecked
                {
                    // The int hash from GET_HASH_KEY is reinterpreted as uint bit-for-bit, so
                    // negative hashes turn into large unsigned values instead of failing. The
                    // extra weapon comes with 3 rounds.
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, (uint)Function.Call<int>(Hash.GET_HASH_KEY, extraWeaponName), 3, false, true);
                }
            }
        }

        private void EquipWeapon(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, ped.Handle, true);
            uint weaponHash = Function.Call<uint>(Hash.GET_SELECTED_PED_WEAPON, ped.Handle);
            // A selected weapon is kept when it is neither zero nor this specific hash; otherwise
            // the primary loadout weapon is used instead.
            if (weaponHash != 0u && weaponHash != 2725352035u)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, weaponHash, true);
                return;
            }
            LoadoutItem loadoutItem = PedUtils.GetPrimaryLoadout(this.gangProfile);
            if (loadoutItem != null && loadoutItem.Hash != 0u)
            {
                if (!Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped.Handle, loadoutItem.Hash, false))
                {
                    // The primary weapon is given only if the ped lacks it, with the loadout's
                    // ammo or 120 when that is not positive. It is then made the current weapon in
                    // either case.
                    int ammoCount = (loadoutItem.Ammo > 0) ? loadoutItem.Ammo : 120;
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, ped.Handle, loadoutItem.Hash, ammoCount, false, true);
                }
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, ped.Handle, loadoutItem.Hash, true);
            }
        }

        /// <summary>
        /// Works only when the player's own position passes IsInPatrolZone. The start is 450 units
        /// from the player in a random direction, raised by FleeRange above the player's Z. The
        /// destination is 700 units out on the opposite side at the same height, so the route
        /// crosses over the player.
        /// </summary>
        private bool TryFindConvoyRoute(out Vector3 start, out Vector3 destination, out float heading)
        {
            start = Vector3.Zero;
            destination = Vector3.Zero;
            heading = 0f;
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists())
            {
                return false;
            }
            Vector3 position = player.Position;
            if (!this.IsInPatrolZone(position))
            {
                return false;
            }
            float angle = (float)(this.random.NextDouble() * 3.1415926535897931 * 2.0);
            float distance = 450f;
            Vector3 direction = new Vector3((float)Math.Cos((double)angle), (float)Math.Sin((double)angle), 0f);
            start = position + direction * distance;
            start.Z = position.Z + this.tuning.FleeRange;
            destination = position - direction * (distance + 250f);
            destination.Z = start.Z;
            // The heading is the route's direction angle in degrees minus 90, wrapped into [0,
            // 360). For example, with a random angle of 0, the route runs from +450 X to -700 X;
            // atan2(0, -1150) gives 180, so the heading is 90.
            heading = (float)(Math.Atan2((double)(destination.Y - start.Y), (double)(destination.X - start.X)) * 180.0 / 3.1415926535897931) - 90f;
            if (heading < 0f)
            {
                heading += 360f;
            }
            return true;
        }

        private bool SpawnConvoy()
        {
            if (!this.tuning.UseHeadroom)
            {
                return false;
            }
            if (!this.EnsureGangProfile())
            {
                return false;
            }
            Vector3 spawn;
            Vector3 destination;
            float facing;
            if (!this.TryFindConvoyRoute(out spawn, out destination, out facing))
            {
                return false;
            }
            // The vehicle model is DefaultFormation when set, otherwise a StringTable default,
            // with a longer 2000 ms load allowance than other models.
            string modelName = (!string.IsNullOrEmpty(this.tuning.DefaultFormation)) ? this.tuning.DefaultFormation : StringTable.bgR();
            Model model = new Model(modelName);
            if (!model.Request(2000))
            {
                model.MarkAsNoLongerNeeded();
                return false;
            }
            Vehicle vehicle = World.CreateVehicle(model, spawn, facing);
            model.MarkAsNoLongerNeeded();
            if (vehicle == null || !vehicle.Exists())
            {
                return false;
            }
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
            vehicle.IsPersistent = true;
            // The vehicle is given forward speed right away, using the same EngageRange value
            // later passed as the mission speed.
            Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, vehicle.Handle, this.tuning.EngageRange);
            Function.Call(unchecked((Hash)(-2522506145329835174L)), vehicle.Handle, 0);
            int driverModelHash = this.GetRandomModelHash();
            if (driverModelHash == 0)
            {
                // When the gang has no model hashes, the driver falls back to a fixed model hash
                // instead of aborting.
                driverModelHash = 1476654013;
            }
            Model driverModel = new Model(driverModelHash);
            Ped ped = driverModel.Request(1500) ? vehicle.CreatePedOnSeat(VehicleSeat.Driver, driverModel) : null;
            driverModel.MarkAsNoLongerNeeded();
            if (ped == null || !ped.Exists())
            {
                vehicle.Delete();
                return false;
            }
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
            // Unlike patrol peds, the convoy driver ignores permanent events, and no loadout or
            // weapon is applied.
            ped.BlockPermanentEvents = true;
            PedUtils.SetupLawPed(ped);
            PedUtils.ApplyGangRelationship(ped, this.gangProfile);
            // Sends the driver toward the destination with the plane mission native. The two
            // trailing integers are derived from the destination's Z (+50 and -30). The heading
            // from TryFindConvoyRoute is reused as the final argument after 40.
            Function.Call(Hash.TASK_PLANE_MISSION, ped.Handle, vehicle.Handle, 0, 0, destination.X, destination.Y, destination.Z, 4, this.tuning.EngageRange, 40f, facing, (int)(destination.Z + 50f), (int)(destination.Z - 30f), false);
            var convoyInfo = new Convoy();
            convoyInfo.Vehicle = vehicle;
            convoyInfo.Driver = ped;
            convoyInfo.Destination = destination;
            // Stored in Game.GameTime milliseconds for the 12000 ms check in UpdatePatrols.
            convoyInfo.StartTime = Game.GameTime;
            convoyInfo.Blip = this.CreateBlip(vehicle, StringTable.bGR());
            var info = convoyInfo;
            this.convoys.Add(info);
            DebugUtils.Log(this.config, string.Format(StringTable.bgr(), new object[]
            {
                modelName,
                spawn,
                destination,
                this.tuning.EngageRange
            }));
            return true;
        }

        /// <summary>
        /// Releases the peds of a patrol whose spawn failed, using the same steps as ReleasePeds.
        /// </summary>
        private static void ReleasePedGroup(IEnumerable<Ped> peds)
        {
            MilitaryPatrolManager.ReleasePeds(peds);
        }

        /// <summary>
        /// PedVehiclePairs pairs each driver with its vehicle; the first pair supplies the leader
        /// and the blip. Peds holds every ped spawned for the patrol, drivers included. Vehicles
        /// lists the same vehicles for release.
        /// </summary>
        private sealed class VehiclePatrol
        {
            public Vector3 SpawnPosition;
            public PedStateMachine StateMachine;
            public Blip Blip;
            public readonly List<Tuple<Ped, Vehicle>> PedVehiclePairs = new List<Tuple<Ped, Vehicle>>();
            public readonly List<Ped> Peds = new List<Ped>();
            public readonly List<Vehicle> Vehicles = new List<Vehicle>();
        }

        private sealed class FootPatrol
        {
            public Vector3 SpawnPosition;
            public PedStateMachine StateMachine;
            public Blip Blip;
            public readonly List<Ped> Peds = new List<Ped>();
        }

        /// <summary>
        /// Holds a single vehicle and its driver. The driver is kept outside any ped list and
        /// released by RemoveConvoy.
        /// </summary>
        private sealed class Convoy
        {
            public Vehicle Vehicle;
            public Ped Driver;
            public Vector3 Destination;
            public int StartTime;
            public Blip Blip;
        }

        /// <summary>
        /// Leader must be set before the predicate runs, because IsNotLeader reads Leader.Handle;
        /// peds are compared by handle.
        /// </summary>
        private sealed class VehicleLeaderFilter
        {
            public Ped Leader;

            internal bool IsNotLeader(Ped ped)
            {
                return ped.Handle != this.Leader.Handle;
            }
        }

        /// <summary>
        /// Same handle comparison as VehicleLeaderFilter, used for foot patrols. SpawnFootPatrol
        /// returns before the predicate can run when no leader was found.
        /// </summary>
        private sealed class FootLeaderFilter
        {
            public Ped Leader;

            internal bool IsNotLeader(Ped ped)
            {
                return ped.Handle != this.Leader.Handle;
            }
        }
    }
}
