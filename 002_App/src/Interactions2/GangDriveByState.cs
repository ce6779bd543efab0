/*
 * Runs a gang vehicle pickup for the ped as a per-tick state. On entry it picks a ground stand
 * point for the ped and spawns a gang vehicle with a driver on a road some distance away. Process
 * then moves a phase value from walking, to waiting for the vehicle, to boarding, and ends with
 * the vehicle cruising. Every tick first runs the combat checks, and any failure or combat goes
 * through Abort, which hands the ped to a flee state if this state is still the current one. The
 * driver is kept in crew and the vehicle in a field so OnExit can release both, at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using Support;
using Localization;
using Animations;

namespace Interactions2
{
    // FSM state for a gang drive-by pickup: walk the ped to a stand point, spawn a gang vehicle with a driver on a nearby road, bring it to the ped, board it as a passenger and send the vehicle cruising. Combat aborts into a flee state.
    internal class GangDriveByState : InteractV.Runtime.StateBase
    {
        /// <summary>
        /// Only its EverInCombat flag is read, as an abort trigger; a null interaction skips that
        /// check.
        /// </summary>
        private readonly InteractV.Models.Interaction interaction;
        private readonly InteractV.Configuration.Config config;

        /// <summary>
        /// Created on the spawned vehicle's driver seat and also added to crew, so OnExit releases
        /// it along with the rest.
        /// </summary>
        private GTA.Ped driver;
        private readonly List<GTA.Ped> crew = new List<GTA.Ped>();
        /// <summary>
        /// Stays null when every create attempt fails, and the spawn then returns false.
        /// </summary>
        private GTA.Vehicle vehicle;
        /// <summary>
        /// Road-snapped point near the ped that the vehicle is sent toward; Zero means unset and
        /// forces a re-snap on the next wait-phase check.
        /// </summary>
        private GTA.Math.Vector3 pickupPoint = GTA.Math.Vector3.Zero;
        /// <summary>
        /// Game time of the last pickup re-snap; set to 0 on entry so the first wait-phase check
        /// runs without waiting out the interval.
        /// </summary>
        private int lastRetaskTime;
        /// <summary>
        /// Game time of the last walk re-issue, which spaces out re-issues during the walk phase.
        /// </summary>
        private int lastNudgeTime;

        // Ground point near the ped where it waits for the vehicle; the ped walks there first when one is found.
        private GTA.Math.Vector3 standPoint = GTA.Math.Vector3.Zero;
        private bool walkingToStandPoint;

        private Phase2 phase;
        /// <summary>
        /// Guards OnExit so the crew and the vehicle are released only once.
        /// </summary>
        private bool exited;

        private enum Phase2
        {
            MoveToApproach,
            WaitForVehicle,
            BoardVehicle,
            Done
        }

        /// <summary>
        /// Shared by all instances and used only to pick the driver model.
        /// </summary>
        private static readonly Random random = new Random();

        private const float PickupMinDistance = 9f;
        private const float SpawnRadius = 80f;
        private const float PickupMaxDistance = 15f;
        private const float CruiseSpeed = 20f;
        private const float ArriveDistance = 2f;

        // Reposition cadence ms.
        private const int RetaskIntervalMs = 2500;
        // Walk re-task cooldown ms.
        private const int NudgeCooldownMs = 3000;
        private const int DrivingFlags = 786477;

        public override string DisplayName => StringTable.PooledText12770();
        public override System.Drawing.Color DebugColor => System.Drawing.Color.SandyBrown;
        public override bool IsBlocking => true;
        // Handles of the spawned crew that are still alive.
        public override System.Collections.Generic.IReadOnlyCollection<int> OwnedCrewHandles => InteractEngine.GTA.Fsm.StateBase.LiveHandles(crew);

        public GangDriveByState(GTA.Ped ped, int duration, InteractV.Models.Interaction interaction, InteractV.Configuration.Config config) : base(ped, duration)
        {
            this.interaction = interaction;
            this.config = config;
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // A ped already in a driveable vehicle skips the pickup. No driver was spawned, so
            // StartCruise only tasks the ped itself, and only when it holds the driver seat.
            if (Ped.IsInVehicle() && Ped.CurrentVehicle != null && Ped.CurrentVehicle.Exists() && Ped.CurrentVehicle.IsDriveable)
            {
                phase = Phase2.Done;
                StartCruise(Ped.CurrentVehicle);
                IsDone = true;
                return;
            }

            DebugUtils.Log(config, string.Format(StringTable.PooledText12771(), Ped.Handle));

            // Find a stand point for the ped and start walking there before the vehicle spawns.
            if (PedPlacementFinder.TryFindStandPosition(Ped.Position, Ped.Position, Ped, out Vector3 standPosition, out string placementNote))
            {
                standPoint = standPosition;
                // The stand height snaps to the ground only within 5 m. For example, a point at Z
                // 32 over ground at 30 becomes 30, while a point 8 m above the ground keeps its
                // height.
                if (GTA.World.GetGroundHeight(standPoint, out float groundHeight))
                {
                    var heightOffset = standPoint.Z - groundHeight;
                    if (System.Math.Abs(heightOffset) < 5f)
                    {
                        standPoint.Z = groundHeight;
                    }
                }
                walkingToStandPoint = true;
                IssueWalkTask();
                DebugUtils.Log(config, string.Format(StringTable.PooledText12772(), Ped.Handle, placementNote));
            }
            else
            {
                DebugUtils.Log(config, string.Format(StringTable.PooledText12773(), Ped.Handle));
            }

            // The phase starts at MoveToApproach even without a stand point. walkingToStandPoint
            // then stays false, so the first Process tick moves straight to WaitForVehicle.
            phase = Phase2.MoveToApproach;
            Status = StringTable.PooledText12774();
            lastNudgeTime = Game.GameTime;

            // The vehicle spawns while the ped is still walking, so the two approach at the same
            // time.
            if (!SpawnVehicleAndDriver())
            {
                Abort(StringTable.PooledText12775());
                return;
            }

            // Snapped from where the ped stands now; the wait phase re-snaps it as the ped moves.
            pickupPoint = RoadPositioning.SnapToRoad(Ped.Position, false);
            RouteVehicleToPickup();
            lastRetaskTime = 0;
            DebugUtils.Log(config, string.Format(StringTable.PooledText12776(), Ped.Handle, vehicle?.Handle ?? 0, driver?.Handle ?? 0));
        }

        public override void Process()
        {
            if (IsDone) return;

            // Combat checks run before the phase dispatch on every tick, whatever the phase; Done
            // has no case and does nothing.
            if (ShouldAbort())
            {
                Abort(StringTable.PooledText12777());
                return;
            }

            switch (phase)
            {
                case Phase2.MoveToApproach:
                    UpdateMoveToApproach();
                    break;
                case Phase2.WaitForVehicle:
                    UpdateWaitForVehicle();
                    break;
                case Phase2.BoardVehicle:
                    UpdateBoardVehicle();
                    break;
            }
        }

        // Walks the ped to the stand point before waiting for the vehicle. Finished once within 2 m; a ped still more than 4 m away and barely moving gets the walk task re-issued, at most every 3 s.
        private void UpdateMoveToApproach()
        {
            if (!walkingToStandPoint)
            {
                phase = Phase2.WaitForVehicle;
                Status = StringTable.PooledText12778();
                return;
            }

            // Only horizontal distance counts, so a stand point whose height was not snapped to
            // the ground still registers arrival.
            var distance = new Vector2(Ped.Position.X - standPoint.X, Ped.Position.Y - standPoint.Y).Length();
            if (distance < 2f)
            {
                walkingToStandPoint = false;
                phase = Phase2.WaitForVehicle;
                Status = StringTable.PooledText12779();
                DebugUtils.Log(config, string.Format(StringTable.PooledText12780(), Ped.Handle));
                return;
            }

            // For example, a ped 6 m away moving at 0.1 m/s with 3.5 s since the last nudge is
            // re-tasked. At 3 m away it is not, because it is close enough to keep walking.
            if (distance > 4f &&
                Ped.Velocity.Length() < 0.2f &&
                Game.GameTime - lastNudgeTime > 3000)
            {
                IssueWalkTask();
                lastNudgeTime = Game.GameTime;
                Status = string.Format(StringTable.PooledText12781(), distance);
                return;
            }

            Status = string.Format(StringTable.PooledText12782(), distance);
        }

        // Sends the ped along the navmesh to the stand point.
        private void IssueWalkTask()
        {
            if (!walkingToStandPoint)
            {
                return;
            }

            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, standPoint.X, standPoint.Y, standPoint.Z, 1.0f, -1, 0.5f, false, 0f);
        }

        private void UpdateWaitForVehicle()
        {
            // Losing the vehicle or the driver while waiting ends the pickup through Abort.
            if (!IsUsable(vehicle) || driver == null || !driver.Exists() || driver.IsDead)
            {
                Abort(StringTable.PooledText12783());
                return;
            }

            if (Game.GameTime - lastRetaskTime > RetaskIntervalMs)
            {
                // The point is re-snapped at most every 2500 ms, and the vehicle is re-routed only
                // when the snapped point moved more than 2 m. This keeps the route from being
                // reissued while the ped stands still.
                var snapped = RoadPositioning.SnapToRoad(Ped.Position, false);
                if (pickupPoint == Vector3.Zero || snapped.DistanceTo(pickupPoint) > 2f)
                {
                    pickupPoint = snapped;
                    RouteVehicleToPickup();
                }
                lastRetaskTime = Game.GameTime;
            }

            var vehicleDistance = vehicle.Position.DistanceTo(pickupPoint);
            // Boarding starts only when the vehicle is within 12 m of the pickup point and below 2
            // m/s. A vehicle passing 10 m away at speed keeps the state waiting.
            if (vehicleDistance <= 12f && vehicle.Speed < 2f)
            {
                phase = Phase2.BoardVehicle;
                Status = StringTable.PooledText12784();
                DebugUtils.Log(config, string.Format(StringTable.PooledText12785(), vehicleDistance, vehicle.Handle));
            }
        }

        private void RouteVehicleToPickup()
        {
            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
            {
                return;
            }

            // Passes the ped's live position, not pickupPoint. The literals 9, 15 and 786477 equal
            // PickupMinDistance, PickupMaxDistance and DrivingFlags.
            RoadPositioning.SeatPedAtRoadNode(driver, vehicle, Ped.Position, 9f, 15f, 786477, false);
        }

        private void UpdateBoardVehicle()
        {
            if (!IsUsable(vehicle))
            {
                Abort(StringTable.PooledText12786());
                return;
            }

            // Being seated is checked before death, so a ped that has got in finishes normally and
            // starts the cruise.
            if (Ped.IsInVehicle(vehicle))
            {
                phase = Phase2.Done;
                Status = StringTable.PooledText12787();
                DebugUtils.Log(config, string.Format(StringTable.PooledText12788(), vehicle.Handle));
                StartCruise(vehicle);
                IsDone = true;
                return;
            }

            if (Ped.IsDead)
            {
                Abort(StringTable.PooledText12789());
                return;
            }

            // A vehicle that drifted more than 15 m from the pickup point is sent back while the
            // ped tries to board.
            if (vehicle.Position.DistanceTo(pickupPoint) > 15f)
            {
                RouteVehicleToPickup();
            }

            var seat = FindFreePassengerSeat();
            // The enter task is issued only when the ped is not already entering, so each tick
            // does not restart the boarding. A full vehicle gives None and the ped just keeps
            // waiting.
            if (seat != VehicleSeat.None && !PedVehicleActions.IsEnteringVehicle(Ped))
            {
                PedVehicleActions.SeatPedInVehicle(Ped, vehicle, seat, 20000, 2f);
            }
        }

        private VehicleSeat FindFreePassengerSeat()
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return VehicleSeat.None;
            }

            var capacity = vehicle.PassengerCapacity;
            // Passenger seats are indexed 0 to PassengerCapacity - 1; the first empty one or one
            // whose occupant no longer exists is taken.
            for (var index = 0; index < capacity; index++)
            {
                var seat = (VehicleSeat)index;
                var occupant = vehicle.GetPedOnSeat(seat);
                if (occupant == null || !occupant.Exists())
                {
                    return seat;
                }
            }

            return VehicleSeat.None;
        }

        private void StartCruise(GTA.Vehicle target)
        {
            if (target == null || !target.Exists())
            {
                return;
            }

            // The spawned driver is preferred. The ped drives only when no driver exists and the
            // ped itself sits in the driver seat; otherwise nothing is tasked. The 20 equals
            // CruiseSpeed.
            if (driver != null && driver.Exists())
            {
                driver.Task.CruiseWithVehicle(target, 20f, (VehicleDrivingFlags)DrivingFlags);
            }
            else if (Ped != null && Ped.Exists() && Ped.IsInVehicle(target) && Ped.SeatIndex == GTA.VehicleSeat.Driver)
            {
                Ped.Task.CruiseWithVehicle(target, 20f, (VehicleDrivingFlags)DrivingFlags);
            }
        }

        private void Abort(string reason)
        {
            DebugUtils.Log(config, string.Format(StringTable.PooledText12790(), reason, Ped?.Handle));
            Status = StringTable.AbortedStatusText();

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            var player = Game.Player.Character;
            // The player becomes the flee threat only while shooting, in combat or aiming;
            // otherwise the flee state gets null.
            var threat = player != null && player.Exists() && (player.IsShooting || player.IsInCombat || player.IsAiming) ? player : null;
            var stateMachine = PedStateRegistry.GetStateMachine(Ped);

            // The flee state replaces this one only if this is still the ped's current state, so a
            // state that has already been superseded is not overridden. Both branches mark this
            // state done.
            if (stateMachine != null && stateMachine.CurrentState == this)
            {
                stateMachine.SetState(new PoliceCombatFleeState(Ped, 0, threat, null, config));
                IsDone = true;
            }
            else
            {
                IsDone = true;
            }
        }

        private bool SpawnVehicleAndDriver()
        {
            var gang = PedQuery.ResolveGangProfile(config, Ped);
            // Without a gang profile listing vehicles, no spawn is attempted and OnEnter aborts.
            if (gang == null || gang.Vehicles == null || gang.Vehicles.Count == 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.PooledText12791(), Ped.Handle));
                return false;
            }

            if (!TryFindSpawnPoint(out Vector3 spawnPosition, out float spawnHeading))
            {
                DebugUtils.Log(config, string.Format(StringTable.PooledText12792(), Ped.Handle));
                return false;
            }

            var modelHashes = InteractV.Helpers.PedUtils.GetModelHashesForGang(config, gang.GangId);
            if (modelHashes.Count == 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.PooledText12793(), gang.GangId));
                return false;
            }

            var vehicleModel = default(Model);
            // The first loaded model with two or more seats wins; if none has two, the last loaded
            // model is used. For the list "", a (fails to load), b (1 seat), c (4 seats), the
            // blank entry and a are skipped, b is held, then c replaces it and the loop stops.
            foreach (var vehicleName in gang.Vehicles)
            {
                if (string.IsNullOrWhiteSpace(vehicleName))
                {
                    continue;
                }

                var candidate = new Model(Function.Call<int>(Hash.GET_HASH_KEY, vehicleName));
                var loaded = false;
                // Up to three requests of 2000 ms each before the name is skipped.
                for (var attempt = 0; attempt < 3 && !loaded; attempt++)
                {
                    loaded = candidate.Request(2000);
                }
                if (!loaded)
                {
                    candidate.MarkAsNoLongerNeeded();
                    continue;
                }

                int seatCount;
                seatCount = Function.Call<int>(Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS, candidate.Hash);
                // A zero or negative seat count is treated as 4, which passes the two-seat test.
                if (seatCount <= 0)
                {
                    seatCount = 4;
                }
                vehicleModel = candidate;
                if (seatCount >= 2)
                {
                    break;
                }
            }

            if (!vehicleModel.IsValid)
            {
                DebugUtils.Log(config, string.Format(StringTable.PooledText12794(), gang.GangId));
                return false;
            }

            // Creation is retried up to three times; the model is released afterwards whether or
            // not a vehicle was made.
            for (var attempt = 0; attempt < 3 && vehicle == null; attempt++)
            {
                vehicle = GTA.World.CreateVehicle(vehicleModel, spawnPosition, spawnHeading);
            }
            vehicleModel.MarkAsNoLongerNeeded();

            if (vehicle == null)
            {
                DebugUtils.Log(config, string.Format(StringTable.PooledText12795(), vehicleModel));
                return false;
            }

            vehicle.IsEngineRunning = true;
            // Made a mission entity and tracked so it is not removed while in use; OnExit later
            // hands it to ReleaseVehicle.
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, vehicle.Handle, true, true);
            PedQuery.TrackSpawnedVehicle(vehicle);
            var color = gang.ResolveVehicleColor();
            // A negative gang colour leaves the vehicle's own colours in place.
            if (color >= 0)
            {
                Function.Call(Hash.SET_VEHICLE_COLOURS, vehicle.Handle, color, color);
            }

            // The driver model is picked at random from the gang's models; the count was checked
            // to be nonzero above.
            var driverHash = modelHashes[RandomIndex(modelHashes.Count)];
            var driverModel = new Model(driverHash);
            if (!driverModel.Request(1500))
            {
                driverModel.MarkAsNoLongerNeeded();
                return false;
            }

            try
            {
                // A failed seat creation throws ArgumentException, which is caught so the spawn
                // returns false instead of crashing the tick.
                driver = vehicle.CreatePedOnSeat(GTA.VehicleSeat.Driver, driverModel);
            }
            catch (ArgumentException)
            {
                driverModel.MarkAsNoLongerNeeded();
                return false;
            }
            driverModel.MarkAsNoLongerNeeded();

            if (driver == null)
            {
                return false;
            }

            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, driver.Handle, true, true);
            // The driver ignores ambient events while the pickup runs; OnExit turns this back on.
            driver.BlockPermanentEvents = true;
            Function.Call((Hash)0x9F8AA94D6D97DBF4, driver.Handle, true);
            InteractV.Helpers.PedUtils.ApplyGangRelationship(driver, gang);
            InteractV.Helpers.PedUtils.ApplyLoadout(driver, gang, false, null);
            crew.Add(driver);
            return true;
        }

        private bool TryFindSpawnPoint(out GTA.Math.Vector3 position, out float heading)
        {
            position = GTA.Math.Vector3.Zero;
            heading = 0f;

            // Probes 8 points 80 m out at 45° steps, with degrees turned into radians. For
            // example, step 2 gives 90°, a probe 80 m along +Y. A road node found there is taken
            // only if it lies 40 to 144 m from the ped.
            for (var step = 0; step < 8; step++)
            {
                var angle = step * 45f * 0.017453292f;
                var probe = Ped.Position + new Vector3((float)System.Math.Cos(angle), (float)System.Math.Sin(angle), 0f) * 80f;
                if (RoadPositioning.TryFindRoadNodeFacing(probe, Ped.Position, 144f, out Vector3 nodePosition, out float nodeHeading))
                {
                    var distance = nodePosition.DistanceTo(Ped.Position);
                    if (!(distance < 40f) && !(distance > 144f))
                    {
                        position = nodePosition;
                        heading = nodeHeading;
                        return true;
                    }
                }
            }

            // If no probe lands in that band, the fallback is any facing node within 200 m of the
            // ped, even a very close one.
            if (RoadPositioning.TryFindRoadNodeFacing(Ped.Position, Ped.Position, 200f, out position, out heading))
            {
                return true;
            }

            if (!RoadPositioning.TryFindNearbyRoadNode(Ped.Position, out position, 4.5f, 0f))
            {
                return false;
            }

            // The last fallback has no heading of its own, so the vehicle is pointed at the ped.
            heading = VectorMath.BearingBetween(position, Ped.Position);
            return true;
        }

        private static int RandomIndex(int count)
        {
            // Counts of 0 and 1 both give 0; callers must not pass an empty list.
            if (count <= 1)
            {
                return 0;
            }

            return random.Next(count);
        }

        private bool ShouldAbort()
        {
            var player = Game.Player.Character;
            if (player != null && player.Exists())
            {
                if (player.IsShooting || player.IsInCombat)
                {
                    return true;
                }
            }

            // Any recorded combat on the interaction aborts the pickup, even if the player has
            // since calmed down.
            if (interaction != null && interaction.EverInCombat)
            {
                return true;
            }

            // The ped's own death, combat or shooting also aborts.
            return Ped.IsDead || Ped.IsInCombat || Ped.IsShooting;
        }

        private static bool IsUsable(GTA.Vehicle target)
        {
            return target != null && target.Exists() && !target.IsDead && target.IsDriveable;
        }

        public override void OnExit()
        {
            if (exited)
            {
                return;
            }

            exited = true;

            // Members that no longer exist are skipped; the rest get their event handling back.
            foreach (var member in crew)
            {
                if (member == null || !member.Exists())
                {
                    continue;
                }

                member.BlockPermanentEvents = false;
                Function.Call((Hash)0x9F8AA94D6D97DBF4, member.Handle, false);
                // Keeping the task after release lets a driver that is cruising carry on driving
                // instead of stopping when the script lets go of it.
                member.KeepTaskWhenMarkedAsNoLongerNeeded = true;
                member.MarkAsNoLongerNeeded();
            }

            // The vehicle is released even when the ped never boarded, so an aborted pickup does
            // not leave it behind as a mission entity.
            if (vehicle != null && vehicle.Exists())
            {
                PedQuery.ReleaseVehicle(vehicle, config, null, false);
            }
        }
    }
}
