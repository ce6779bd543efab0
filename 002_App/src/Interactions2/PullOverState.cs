/*
 * Makes a ped in a vehicle pull over and stop. As the driver it steers to a chosen roadside spot
 * and brakes; as a passenger it only waits for the vehicle to slow. OnEnter records the vehicle
 * and the ped's role, and for a driver it defers the first action to the next Process tick through
 * pendingStart. Process then runs each tick as a small state machine: passenger waiting, driving
 * toward targetPosition with re-issued drive tasks and stall retries, and braking until slow.
 * Finish marks the state done and, on success, shuts the engine and locks the doors; OnExit turns
 * the indicators off.
 */
using System;
using System.Drawing;
using Support;
using Localization;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Runtime;

namespace Interactions2
{
    /// <summary>
    /// The state is done once IsDone is set, either by OnEnter when there is no usable vehicle or
    /// by Finish.
    /// </summary>
    internal class PullOverState : StateBase
    {
        public override string DisplayName => StringTable.afF();

        public override Color DebugColor => Color.Orange;

        private Vehicle vehicle;

        private bool isDriver;
        /// <summary>
        /// Vector3.Zero means "no target": DriveToTarget refuses to drive to it, and the marker is
        /// only drawn for other values.
        /// </summary>
        private Vector3 targetPosition = Vector3.Zero;
        private float targetHeading;
        private bool hasTarget;
        private bool isStopping;
        private int stopStartTime;
        private int startTime;
        /// <summary>
        /// Set only for drivers in OnEnter, so the first Process tick picks a target or brakes
        /// instead of running the normal checks.
        /// </summary>
        private bool pendingStart;
        private const int MinDriveTimeMs = 1500;
        private const int MaxRetries = 3;
        private const float ArrivalDistance = 4f;
        private const float NearDistance = 7f;
        private const int PassengerTimeoutMs = 18000;
        private int lastRetryTime;
        private int retryCount;
        private const int RetryIntervalMs = 2500;
        /// <summary>
        /// Starts at 0, so the first time check in Process passes at once and the task is issued on
        /// that tick.
        /// </summary>
        private int nextReissueTime;

        private Config config;
        private Entity targetEntity;
        private bool stopImmediately;

        public PullOverState(Ped ped, int duration, Config config, Entity targetEntity = null, bool stopImmediately = false)
            : base(ped, duration)
        {
            this.config = config;
            this.targetEntity = targetEntity;
            this.stopImmediately = stopImmediately;
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle())
            {
                IsDone = true;
                return;
            }

            vehicle = Ped.CurrentVehicle;
            if (vehicle == null || !vehicle.Exists())
            {
                IsDone = true;
                return;
            }

            // Handles are compared, so the ped counts as the driver only when it is the vehicle's
            // current driver ped.
            isDriver = vehicle.Driver != null && vehicle.Driver.Exists() && vehicle.Driver.Handle == Ped.Handle;
            startTime = Game.GameTime;

            // Passengers skip pendingStart and event blocking, so Process goes straight to the
            // passenger branch.
            if (!isDriver)
            {
                Status = StringTable.Cvx();
                return;
            }

            pendingStart = true;
            Status = (stopImmediately ? StringTable.Cvy() : StringTable.CvY());
            BlockPermanentEventsForState();
        }

        public override void Process()
        {
            if (IsDone) return;

            if (pendingStart)
            {
                pendingStart = false;
                if (stopImmediately)
                    BeginStop();
                else
                    BeginPullOver();
                return;
            }

            // Runs after the pendingStart branch, so the first driver tick never fails here even
            // if the vehicle is already gone.
            if (Ped == null || !Ped.Exists() || Ped.IsDead || vehicle == null || !vehicle.Exists() || vehicle.IsDead)
            {
                Finish(false);
                return;
            }

            if (!isDriver)
            {
                Ped driver = vehicle.Driver;
                // The passenger repeatedly gives the vehicle's living driver a two-second temp
                // action while the vehicle moves faster than 1.5.
                if (driver != null && driver.Exists() && driver.IsAlive && vehicle.Speed > 1.5f)
                {
                    Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver.Handle, vehicle.Handle, 27, 2000);
                }
                float speed = vehicle.Speed;
                int elapsed = Game.GameTime - startTime;
                // Both outcomes count as success: the vehicle slowing below 0.8, or 18000 ms
                // passing since OnEnter.
                if (speed < 0.8f || elapsed > PassengerTimeoutMs)
                {
                    Finish(true);
                    return;
                }
                Status = StringTable.CvZ();
            }
            else if (!hasTarget && !isStopping)
            {
                // A driver reaches this point when BeginPullOver found no spot, so the vehicle
                // brakes where it is on the next tick.
                BeginStop();
            }
            else if (isStopping)
            {
                if (stopImmediately)
                {
                    // Speed is read before it is forced to 0, so Finish follows on a later tick
                    // once the vehicle itself reports under 0.3.
                    bool stopped = vehicle.Speed < 0.3f;
                    if (Game.GameTime >= nextReissueTime)
                    {
                        nextReissueTime = Game.GameTime + RetryIntervalMs;
                        BrakeHard();
                    }
                    vehicle.Speed = 0f;
                    if (stopped)
                    {
                        Finish(true);
                    }
                }
                else
                {
                    // A normal stop finishes at under 0.1 speed or 2500 ms after BeginStop,
                    // whichever comes first.
                    if (vehicle.Speed < 0.1f || Game.GameTime - stopStartTime > RetryIntervalMs)
                    {
                        Finish(true);
                    }
                }
            }
            else
            {
                float distance = vehicle.Position.DistanceTo(targetPosition);
                int elapsed = Game.GameTime - startTime;
                if (distance < 4f)
                {
                    // Within 4 units of the target counts as arrival.
                    BeginStop();
                }
                else if (distance < 7f && vehicle.Speed < 0.3f && elapsed > 1500)
                {
                    // A vehicle stalled within 7 units after 1500 ms of the state is also treated
                    // as arrived.
                    BeginStop();
                }
                else
                {
                    // While farther than 7 units, the drive task is re-issued every 2500 ms, even
                    // when the vehicle is moving.
                    if (distance > 7f && Game.GameTime >= nextReissueTime)
                    {
                        nextReissueTime = Game.GameTime + RetryIntervalMs;
                        DriveToTarget();
                    }
                    // Stall handling: each stall at least 2500 ms after the last one raises
                    // retryCount. At values 1 to 3 the drive task is re-issued; on the fourth
                    // stall the vehicle stops where it is.
                    if (distance > 7f && vehicle.Speed < 0.3f && elapsed > 1500 && Game.GameTime - lastRetryTime > RetryIntervalMs)
                    {
                        lastRetryTime = Game.GameTime;
                        retryCount++;
                        if (retryCount <= 3)
                        {
                            DriveToTarget();
                        }
                        else
                        {
                            BeginStop();
                        }
                    }
                    // Real movement clears the count, so only consecutive stalls lead to giving
                    // up.
                    if (vehicle.Speed > 1f)
                    {
                        retryCount = 0;
                    }
                    if (targetPosition != Vector3.Zero)
                    {
                        World.DrawMarker(MarkerType.VerticalCylinder, targetPosition, Vector3.Zero, Vector3.Zero, new Vector3(2f, 2f, 1f), Color.FromArgb(150, 0, 255, 0));
                    }
                    Status = string.Format(StringTable.Cvz(), distance);
                }
            }
        }

        private void BeginPullOver()
        {
            // Spots are searched around targetEntity when it still exists, otherwise around the
            // vehicle itself.
            Vector3 origin = (targetEntity != null && targetEntity.Exists()) ? targetEntity.Position : vehicle.Position;
            if (TryParkNearVehicle(origin)) return;
            if (TryParkAtRoadEdge(origin)) return;

            OutputArgument nodeOut = new OutputArgument();
            OutputArgument headingOut = new OutputArgument();
            // Last fallback, reached when neither parking helper succeeded. If no node is found,
            // hasTarget stays false and Process brakes on the next tick.
            bool found = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, origin.X, origin.Y, origin.Z, nodeOut, headingOut, 1, 3.0f, 0);

            if (found)
            {
                float nodeHeading = headingOut.GetResult<float>();
                Vector3 nodePosition = nodeOut.GetResult<Vector3>();
                // The node is shifted 2.5 units along (cos, -sin). For example, heading 90 gives
                // sin 1 and cos 0, so the offset is (0, -2.5, 0).
                float radians = (float)(nodeHeading * Math.PI / 180.0);
                float sin = (float)Math.Sin(radians);
                float cos = (float)Math.Cos(radians);
                Vector3 offset = new Vector3(cos, -sin, 0f);
                targetPosition = nodePosition + offset * 2.5f;
                targetHeading = nodeHeading;
                SnapTargetToGround();
                hasTarget = true;
                DriveToTarget();
                Status = StringTable.CWA();
            }
        }

        private bool TryParkNearVehicle(Vector3 origin)
        {
            // Candidates are stationary (speed at most 0.5), driveable, empty vehicles standing on
            // road within 30 units, other than this one. The nearest to origin wins.
            Vehicle[] nearby = World.GetNearbyVehicles(origin, 30f);
            Vehicle nearest = null;
            float nearestDistance = float.MaxValue;

            foreach (Vehicle candidate in nearby)
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead || candidate.Handle == vehicle.Handle || candidate.Speed > 0.5f || !candidate.IsDriveable || candidate.Occupants.Length > 0 || !Function.Call<bool>(Hash.IS_POINT_ON_ROAD, candidate.Position.X, candidate.Position.Y, candidate.Position.Z, 0))
                    continue;

                float distance = candidate.Position.DistanceTo(origin);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }

            if (nearest == null) return false;

            Vector3 forward = nearest.ForwardVector;
            forward.Z = 0;
            if (forward.Length() < 0.1f) return false;
            forward.Normalize();

            // Rotates forward a quarter turn in the plane: forward (0,1) gives side (1,0).
            Vector3 side = new Vector3(forward.Y, -forward.X, 0);
            float backOffset = 6.0f;
            float sideOffset = 3.0f;

            // Tried in order: 6 units behind the parked vehicle, then 3 units to each side. The
            // first spot that passes the checks is used.
            Vector3[] spots = new[] {
                nearest.Position - forward * backOffset,
                nearest.Position + side * sideOffset,
                nearest.Position - side * sideOffset
            };

            foreach (Vector3 spot in spots)
            {
                // Spots more than 3 units above or below the vehicle are rejected.
                if (Math.Abs(spot.Z - vehicle.Position.Z) > 3f) continue;
                if (!Function.Call<bool>(Hash.IS_POINT_ON_ROAD, spot.X, spot.Y, spot.Z, 0)) continue;

                // A spot is taken only if nothing occupies a 2.5 radius around it. The heading is
                // copied from the parked vehicle.
                if (!Function.Call<bool>(Hash.IS_POSITION_OCCUPIED, spot.X, spot.Y, spot.Z, 2.5f, false, true, true, false, false, 0, false))
                {
                    targetPosition = spot;
                    targetHeading = nearest.Heading;
                    SnapTargetToGround();
                    hasTarget = true;
                    DriveToTarget();
                    Status = StringTable.CWa();
                    return true;
                }
            }
            return false;
        }

        private bool TryParkAtRoadEdge(Vector3 origin)
        {
            OutputArgument nodeOut = new OutputArgument();
            OutputArgument headingOut = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, origin.X, origin.Y, origin.Z, nodeOut, headingOut, 1, 3.0f, 0))
                return false;

            Vector3 nodePosition = nodeOut.GetResult<Vector3>();
            float nodeHeading = headingOut.GetResult<float>();
            Vector3 edge = Vector3.Zero;
            float bestDistance = float.MaxValue;

            // Both directions of the road are probed, e.g. heading 270 gives (270+180)%360 = 90.
            float[] headings = new float[2] { nodeHeading, (nodeHeading + 180.0f) % 360.0f };

            foreach (float heading in headings)
            {
                OutputArgument boundaryOut = new OutputArgument();
                if (!Function.Call<bool>(Hash.GET_ROAD_BOUNDARY_USING_HEADING, nodePosition.X, nodePosition.Y, nodePosition.Z, heading, boundaryOut))
                    continue;

                Vector3 boundary = boundaryOut.GetResult<Vector3>();
                // Boundaries more than 5 units off the vehicle's height are skipped. Of the rest,
                // the one nearest to origin is kept.
                if (Math.Abs(boundary.Z - vehicle.Position.Z) > 5f) continue;

                float distance = boundary.DistanceTo(origin);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    edge = boundary;
                }
            }

            // Still zero means no boundary was accepted.
            if (edge == Vector3.Zero) return false;

            // The target is pulled 1.5 units from the edge toward the node. For example, a node at
            // (10,0) and an edge at (14,0) give an inward direction of (-1,0) and a target of
            // (12.5,0).
            Vector3 inward = nodePosition - edge;
            inward.Z = 0;
            if (inward.Length() > 0.1f)
            {
                inward.Normalize();
                targetPosition = edge + inward * 1.5f;
            }
            else
            {
                targetPosition = edge;
            }

            targetHeading = nodeHeading;
            SnapTargetToGround();
            hasTarget = true;
            DriveToTarget();
            Status = StringTable.CWB();
            return true;
        }

        private void SnapTargetToGround()
        {
            float groundZ;
            bool hit = World.GetGroundHeight(targetPosition, out groundZ);
            // Ground hits more than 5 units from the current Z are ignored, and the original
            // height is kept.
            if (hit && Math.Abs(groundZ - targetPosition.Z) < 5f)
            {
                targetPosition.Z = groundZ;
            }
        }

        private void DriveToTarget()
        {
            if (vehicle == null || !vehicle.Exists()) return;
            if (targetPosition == Vector3.Zero) return;

            Function.Call(Hash.SET_DRIVER_ABILITY, Ped.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, Ped.Handle, 0f);
            vehicle.IsLeftIndicatorLightOn = true;
            vehicle.IsRightIndicatorLightOn = true;
            vehicle.IsSirenActive = true;
            // Existing tasks are cleared so the drive task below is the only one running.
            Ped.Task.ClearAll();

            int drivingStyle = 786603;
            RoadPositioning.ApplyPedStability(Ped);
            // Drives at speed 8 with a 1.5 stop range toward targetPosition. This runs both on the
            // first issue and on every re-issue from Process.
            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, Ped.Handle, vehicle.Handle, targetPosition.X, targetPosition.Y, targetPosition.Z, 8.0f, 0, vehicle.Model.Hash, drivingStyle, 1.5f, true);
        }

        private void BeginStop()
        {
            // Repeat calls are ignored once braking has begun, so stopStartTime is not reset.
            if (isStopping) return;

            // Passengers never brake themselves; reaching a stop simply ends the state as a
            // success.
            if (!isDriver)
            {
                Finish(true);
                return;
            }

            BrakeHard();
            vehicle.IsLeftIndicatorLightOn = true;
            vehicle.IsRightIndicatorLightOn = true;
            isStopping = true;
            // Starts the 2500 ms timeout that Process checks for normal stops.
            stopStartTime = Game.GameTime;
            Status = StringTable.CWb();
        }

        private void BrakeHard()
        {
            // Tasks are cleared first so the three-second brake action is not overridden.
            // BeginStop calls this once, and immediate stops repeat it every 2500 ms.
            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, vehicle.Handle, 27, 3000);
        }

        private void Finish(bool success)
        {
            // Clearing this keeps the braking branches of Process from acting again, alongside the
            // IsDone check.
            isStopping = false;

            if (success && vehicle != null && vehicle.Exists())
            {
                vehicle.IsEngineRunning = false;
                vehicle.IsLeftIndicatorLightOn = true;
                vehicle.IsRightIndicatorLightOn = true;
                Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, vehicle.Handle, 2);
                PedSpeech.PlayRandomIdle(Ped);
            }

            // The status text differs by outcome, and IsDone makes every later Process call return
            // at once.
            Status = success ? StringTable.CWc() : StringTable.CWC();
            IsDone = true;
        }

        public override void OnExit()
        {
            if (vehicle != null && vehicle.Exists())
            {
                vehicle.IsLeftIndicatorLightOn = false;
                vehicle.IsRightIndicatorLightOn = false;
            }
            // Only a driver's tasks are cleared; a passenger's tasks are left untouched.
            if (isDriver && Ped != null && Ped.Exists()) Ped.Task.ClearAll();
        }
    }
}
