/*
 * Moves a ped to a spot just ahead of a target vehicle, either on foot or by driving its own
 * vehicle there and parking across the target's path, and can hold the target vehicle's driver in
 * place meanwhile. OnEnter resolves the target vehicle once, reads model sizes and issues the
 * first task. Each Process tick then checks that everything is still usable, decides arrival,
 * reissues tasks on a timer and times out after Duration unless holdOnArrival keeps it running.
 * ComputeDestination is the shared geometry used by both tasking and arrival checks: an offset
 * along the target's forward direction that grows with its speed, an optional road-node snap when
 * driving, and a sideways shift toward the target ped on foot. In own-vehicle mode arrival means
 * parked crosswise in front (IsBlockingPosition); on foot it means within 1.4 m of the spot.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using GTAVector3 = GTA.Math.Vector3;

namespace Interactions2
{
/// <summary>
/// Approach state implementation for reaching the spot in front of the target's vehicle, on foot or with the ped's own vehicle.
/// </summary>
    internal sealed class VehicleApproachState : InteractV.Runtime.StateBase
    {
        private readonly GTA.Ped target;
        /// <summary>
        /// Checked first when resolving the target vehicle; the target ped's current or last
        /// vehicle is used only if this one is unusable.
        /// </summary>
        private readonly GTA.Vehicle preferredVehicle;
        private readonly GTA.Vehicle ownVehicle;
        private readonly InteractV.Configuration.Config config;
        private readonly float speed;
        private readonly float gap;
        private readonly bool holdOnArrival;
        private readonly bool holdTargetDriver;
        private readonly bool snapToRoad;
        private readonly int drivingStyle;
        /// <summary>
        /// Resolved once in OnEnter and never re-resolved; if it becomes unusable the state
        /// finishes.
        /// </summary>
        private GTA.Vehicle targetVehicle;
        /// <summary>
        /// Advanced by 900 ms while driving or walking and by 3000 ms while parking.
        /// </summary>
        private int nextTaskTime;
        private int nextDriverHoldTime;
        private int nextFaceTime;
        private GTA.Math.Vector3 lastDestination;
        private float lastHeading;
        private bool hasTask;
        private bool isParking;
        private const int RetaskIntervalMs = 900;
        private const int ParkRetaskIntervalMs = 3000;
        private const float FootArrivalDistance = 1.4f;
        private const float TightArrivalDistance = 1.6f;
        private const float LooseArrivalDistance = 3.2f;
        private const float LooseTolerance = 2.2f;
        private const float LooseHeadingTolerance = 40f;
        private const float ParkDistance = 10f;
        private const float StoppedSpeed = 1.5f;
        private const int DefaultDrivingStyle = 786484;
        private const int DriverTaskFlags = 262275;
        private bool arrived;

        /// <summary>
        /// Stays at 2.2 until MeasureVehicles replaces it with the model's measured half length.
        /// </summary>
        private float targetHalfLength = 2.2f;
        private float ownHalfWidth = 0.5f;

        public override string DisplayName
        {
            get
            {
                return Localization.StringTable.PooledText12726();
            }
        }

        public override System.Drawing.Color DebugColor
        {
            get
            {
                return System.Drawing.Color.OrangeRed;
            }
        }

        public GTA.Vehicle GetResolvedVehicle()
        {
            return targetVehicle;
        }

        /// <summary>
        /// Creates an approach that sends the ped to the spot in front of the target's vehicle.
        /// When an own vehicle is given the ped drives there and parks across the target's path.
        /// </summary>
        public VehicleApproachState(GTA.Ped ped, int duration, GTA.Ped targetPed, InteractV.Configuration.Config currentConfig, GTA.Vehicle approachVehicle = null, GTA.Vehicle vehicleToReach = null, float approachSpeed = 3f, float approachGap = 4f, bool keepOnArrival = false, bool holdDriver = true, bool useRoadNode = false, int? style = null) : base(ped, duration)
        {
            target = targetPed;
            preferredVehicle = vehicleToReach;
            ownVehicle = approachVehicle;
            config = currentConfig;
            // Speed is clamped to at least 1.5 and gap to at least 0.5, so a gap of 0 becomes 0.5.
            speed = Math.Max(1.5f, approachSpeed);
            gap = Math.Max(0.5f, approachGap);
            holdOnArrival = keepOnArrival;
            holdTargetDriver = holdDriver;
            snapToRoad = useRoadNode;
            // A null style falls back to 786484.
            drivingStyle = style.GetValueOrDefault(786484);
            CurrentTarget = targetPed;
        }

        public override void OnEnter()
        {
            targetVehicle = ResolveTargetVehicle();
            if (!IsUsable(targetVehicle) || Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                Finish(Localization.StringTable.PooledText12727());
                return;
            }
            // Must run before the first task, because ComputeDestination's offset uses the
            // measured half length and half width.
            MeasureVehicles();
            if (holdTargetDriver)
            {
                HoldTargetDriver();
            }
            // Forcing bypasses the retask timer so the first task is issued immediately.
            IssueApproachTask(true);
            DebugUtils.Log(config, string.Format(Localization.StringTable.PooledText12728(), Ped.Handle, targetVehicle.Handle, ownVehicle != null ? Localization.StringTable.TextSlot107() : Localization.StringTable.bgQ(), targetHalfLength, ownHalfWidth, gap));
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }
            if (Ped == null || !Ped.Exists() || Ped.IsDead || !IsUsable(targetVehicle))
            {
                Finish(Localization.StringTable.PooledText12729());
                return;
            }
            if (holdTargetDriver)
            {
                HoldTargetDriver();
            }
            // Distance is measured to the computed spot. With an own vehicle, arrival is judged by
            // IsBlockingPosition.
            GTAVector3 destination = ComputeDestination();
            float distance = GetApproachPosition().DistanceTo(destination);
            if (ownVehicle != null)
            {
                // The own vehicle must exist, not be dead and be driveable; otherwise the approach
                // ends.
                if (!(!ownVehicle.Exists() || ownVehicle.IsDead ? false : ownVehicle.IsDriveable))
                {
                    Finish(Localization.StringTable.CSV());
                    return;
                }
                // Until the ped sits in its own vehicle it is only seated as driver, unless
                // already entering or ragdolling, and the early return keeps arrival from being
                // judged on foot.
                if (!Ped.IsInVehicle(ownVehicle))
                {
                    if (!global::Support.PedVehicleActions.IsEnteringVehicle(Ped) && !global::Support.PedVehicleActions.IsPedRagdolling(Ped))
                    {
                        global::Support.PedVehicleActions.SeatPedInVehicle(Ped, ownVehicle, GTA.VehicleSeat.Driver, 8000, 2f);
                    }
                    Status = Localization.StringTable.PooledText12731();
                    return;
                }
                SetArrived(IsBlockingPosition(destination, distance));
            }
            else
            {
                // On foot, arrival is plain distance to the computed spot; e.g. 1.3 m counts and
                // 1.5 m does not.
                SetArrived(distance <= 1.4f);
            }
            // Arrival is recomputed every tick, so with holdOnArrival a target that moves off
            // clears it again and tasking resumes.
            if (GetArrived())
            {
                FaceTarget();
                if (holdOnArrival)
                {
                    Status = string.Format(Localization.StringTable.PooledText12732(), distance);
                    return;
                }
                Finish(string.Format(Localization.StringTable.PooledText12733(), distance));
                return;
            }
            // With an own vehicle this condition is always true; IssueApproachTask still applies
            // its own timer, so once a task exists a new one is only issued after nextTaskTime.
            if (GTA.Game.GameTime >= nextTaskTime || !hasTask || ownVehicle != null || destination.DistanceTo(lastDestination) > 0.75f)
            {
                IssueApproachTask(false);
            }
            // holdOnArrival disables the timeout entirely; otherwise the state ends once more than
            // Duration ms have passed since StartTime.
            if (holdOnArrival || !(GTA.Game.GameTime - StartTime > Duration))
            {
                return;
            }
            Finish(string.Format(Localization.StringTable.PooledText12734(), distance));
        }

        private void IssueApproachTask(bool force)
        {
            GTAVector3 destination = ComputeDestination();
            // Heading perpendicular to the target vehicle, wrapped into 0 to 360; used as the
            // parking heading.
            float crossHeading = NormalizeHeading(targetVehicle.Heading + 90f);
            if (!force && hasTask && GTA.Game.GameTime < nextTaskTime)
            {
                return;
            }
            if (ownVehicle != null)
            {
                // If the ped is not yet in its own vehicle no call is made, yet hasTask and the
                // timer below are still set.
                if (Ped.IsInVehicle(ownVehicle))
                {
                    ownVehicle.IsEngineRunning = true;
                    float remaining = ownVehicle.Position.DistanceTo(destination);
                    bool targetStopped = targetVehicle.Speed <= 1.5f;
                    // Drive mode is used while more than 10 m from the spot or while the target
                    // moves faster than 1.5; e.g. 8 m away with the target at 1.0 switches to
                    // parking, but at 3.0 it keeps driving.
                    if (remaining > VehicleApproachState.ParkDistance || !targetStopped)
                    {
                        isParking = false;
                        // Passes the ped, own vehicle, destination, clamped speed, own model hash
                        // and drivingStyle.
                        Function.Call(unchecked((Hash)(-2115941754365708377L)), new InputArgument[]
                        {
                            Ped.Handle,
                            ownVehicle.Handle,
                            destination.X,
                            destination.Y,
                            destination.Z,
                            speed,
                            0,
                            ownVehicle.Model.Hash,
                            drivingStyle,
                            2f,
                            true
                        });
                        Status = Localization.StringTable.PooledText12735();
                    }
                    else
                    {
                        isParking = true;
                        // Passes the destination and crossHeading, so the parking call aims the
                        // own vehicle across the target's path.
                        Function.Call((Hash)1098373536217184078L, new InputArgument[]
                        {
                            Ped.Handle,
                            ownVehicle.Handle,
                            destination.X,
                            destination.Y,
                            destination.Z,
                            crossHeading,
                            1,
                            20f,
                            true
                        });
                        Status = Localization.StringTable.PooledText12736();
                    }
                }
            }
            else
            {
                // On foot the call passes the destination, speed and a heading 180 degrees from
                // the target vehicle's.
                Function.Call(unchecked((Hash)(-2924147101113880693L)), new InputArgument[]
                {
                    Ped.Handle,
                    destination.X,
                    destination.Y,
                    destination.Z,
                    speed,
                    -1,
                    targetVehicle.Heading + 180f,
                    0.5f
                });
                Status = Localization.StringTable.PooledText12737();
            }
            hasTask = true;
            lastDestination = destination;
            lastHeading = crossHeading;
            // The interval depends on the mode chosen above: 3000 ms after a parking call, 900 ms
            // otherwise.
            nextTaskTime = GTA.Game.GameTime + (isParking ? 3000 : 900);
            DebugUtils.Log(config, string.Format(Localization.StringTable.PooledText12738(), Ped.Handle, destination, GetApproachPosition().DistanceTo(destination), isParking));
        }

        private void HoldTargetDriver()
        {
            // Throttled to one pass every 1600 ms, as set at the end of this method.
            if (GTA.Game.GameTime < nextDriverHoldTime)
            {
                return;
            }
            // The driver calls run only for a living driver; the vehicle-level call below runs
            // even when there is none.
            GTA.Ped driver = targetVehicle.Driver;
            if (driver != null && driver.Exists() && !driver.IsDead)
            {
                driver.BlockPermanentEvents = true;
                Function.Call(unchecked((Hash)(-6950556924876694540L)), new InputArgument[]
                {
                    driver.Handle,
                    true
                });
                Function.Call(unchecked((Hash)(-6399063077906526660L)), new InputArgument[]
                {
                    driver.Handle,
                    0f
                });
                Function.Call(unchecked((Hash)(-2680174064361230489L)), new InputArgument[]
                {
                    driver.Handle,
                    262275
                });
                Function.Call(unchecked((Hash)(-4311672250463297239L)), new InputArgument[]
                {
                    driver.Handle,
                    targetVehicle.Handle,
                    27,
                    2200
                });
            }
            Function.Call((Hash)2741540918328977952L, new InputArgument[]
            {
                targetVehicle.Handle,
                2f,
                2,
                false
            });
            nextDriverHoldTime = GTA.Game.GameTime + 1600;
        }

        private void FaceTarget()
        {
            if (GTA.Game.GameTime < nextFaceTime)
            {
                return;
            }
            // The timer is advanced before the branch, so even a skipped attempt waits 1200 ms.
            nextFaceTime = GTA.Game.GameTime + 1200;
            if (ownVehicle != null)
            {
                if (ownVehicle.Exists() && Ped.IsInVehicle(ownVehicle))
                {
                    Function.Call(unchecked((Hash)(-4311672250463297239L)), new InputArgument[]
                    {
                        Ped.Handle,
                        ownVehicle.Handle,
                        27,
                        2500
                    });
                }
            }
            else
            {
                Function.Call((Hash)6544360553900626860L, new InputArgument[]
                {
                    Ped.Handle,
                    targetVehicle.Handle,
                    1200
                });
            }
        }

        private GTAVector3 ComputeDestination()
        {
            GTAVector3 forward = targetVehicle.ForwardVector;
            // Flattening to the ground plane keeps a slope from tilting the offset; a
            // near-vertical forward vector falls back to world +Y.
            forward.Z = 0f;
            if (forward.Length() < 0.1f)
            {
                forward = new GTAVector3(0f, 1f, 0f);
            }
            else
            {
                forward.Normalize();
            }
            // Driving needs room for both vehicles, target half length plus own half width plus
            // gap; on foot only the gap is used.
            float offset = ownVehicle != null ? (targetHalfLength + ownHalfWidth + gap) : gap;
            float forwardSpeed = GTAVector3.Dot(targetVehicle.Velocity, forward);
            // Adds a lead of 0.35 s of forward speed, capped at 4 m, and reversing adds none; e.g.
            // half length 2.4, half width 1.0 and gap 4 at 10 m/s give 7.4 + 3.5 = 10.9 m ahead,
            // and at 20 m/s the lead caps for 11.4 m.
            offset += Math.Min(4f, Math.Max(0f, forwardSpeed) * 0.35f);
            GTAVector3 destination = targetVehicle.Position + forward * offset;
            if (snapToRoad && ownVehicle != null)
            {
                // Look-ahead is 1.5 s of forward speed clamped to 6 to 45 m, e.g. 15 m at 10 m/s
                // and 6 m when stopped; a found node replaces the whole destination.
                float lookAhead = Math.Min(45f, Math.Max(6f, forwardSpeed * 1.5f));
                GTAVector3 roadNode;
                if (global::Support.RoadPositioning.TryFindNearbyRoadNode(targetVehicle.Position + forward * (offset + lookAhead), out roadNode, 4.5f, 30f))
                {
                    destination = roadNode;
                }
            }
            // On foot the spot is shifted sideways by the target ped's lateral offset from the
            // vehicle centre, e.g. 1 m to its right when the target stands 1 m right of centre.
            if (ownVehicle == null && target != null && target.Exists())
            {
                GTAVector3 right = targetVehicle.RightVector;
                right.Z = 0f;
                if (right.Length() > 0.1f)
                {
                    right.Normalize();
                    float lateral = GTAVector3.Dot(target.Position - targetVehicle.Position, right);
                    destination += right * lateral;
                }
            }
            return destination;
        }

        private bool IsBlockingPosition(GTAVector3 destination, float distance)
        {
            if (ownVehicle == null || !ownVehicle.Exists())
            {
                return false;
            }
            GTAVector3 forward = targetVehicle.ForwardVector;
            forward.Z = 0f;
            if (forward.Length() < 0.1f)
            {
                return false;
            }
            forward.Normalize();
            GTAVector3 right = targetVehicle.RightVector;
            right.Z = 0f;
            if (right.Length() < 0.1f)
            {
                // A degenerate right vector is rebuilt as the perpendicular of forward in the
                // ground plane.
                right = new GTAVector3(forward.Y, -forward.X, 0f);
            }
            else
            {
                right.Normalize();
            }
            GTAVector3 toOwn = ownVehicle.Position - targetVehicle.Position;
            toOwn.Z = 0f;
            float ahead = GTAVector3.Dot(toOwn, forward);
            float lateral = Math.Abs(GTAVector3.Dot(toOwn, right));
            float crossHeading = NormalizeHeading(targetVehicle.Heading + 90f);
            float oppositeCrossHeading = NormalizeHeading(crossHeading + 180f);
            // Error is measured against both crosswise directions, so being parked across facing
            // either way counts.
            float headingError = Math.Min(HeadingDelta(ownVehicle.Heading, crossHeading), HeadingDelta(ownVehicle.Heading, oppositeCrossHeading));
            // Both vehicles must be nearly stopped: own at most 2, target at most 1.5.
            if (!(ownVehicle.Speed <= 2f && targetVehicle.Speed <= 1.5f))
            {
                return false;
            }
            // The own vehicle's centre must be at least the target's half length minus 0.2 ahead
            // of the target's centre.
            if (ahead < targetHalfLength - 0.2f)
            {
                return false;
            }
            if (distance <= 1.6f && lateral <= 0.9f && headingError <= 20f)
            {
                return true;
            }
            // Tight (1.6 m, 0.9 lateral, 20 degrees) or loose (3.2 m, 2.2 lateral, 40 degrees)
            // tolerances; e.g. 2.5 m, 1.0 lateral and 30 degrees fail tight but pass loose.
            return distance <= 3.2f && lateral <= LooseTolerance && headingError <= VehicleApproachState.LooseHeadingTolerance;
        }

        private void MeasureVehicles()
        {
            // LooseTolerance, 2.2, doubles here as the fallback half length, matching the field's
            // default.
            targetHalfLength = GetHalfLength(targetVehicle, LooseTolerance);
            if (ownVehicle != null && ownVehicle.Exists())
            {
                ownHalfWidth = GetHalfWidth(ownVehicle, 0.5f);
            }
        }

        private static float GetHalfLength(GTA.Vehicle vehicle, float fallback)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return fallback;
            }
            try
            {
                GTA.Native.OutputArgument minimum = new GTA.Native.OutputArgument();
                GTA.Native.OutputArgument maximum = new GTA.Native.OutputArgument();
                GTA.Native.Function.Call((GTA.Native.Hash)281707892607355002uL, new GTA.Native.InputArgument[]
                {
                    vehicle.Model.Hash,
                    minimum,
                    maximum
                });
                GTA.Math.Vector3 maxCorner = maximum.GetResult<GTA.Math.Vector3>();
                // The Y of the returned maximum corner is taken as the half length; 0.5 or less,
                // or any exception, falls back.
                return maxCorner.Y > 0.5f ? maxCorner.Y : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static float GetHalfWidth(GTA.Vehicle vehicle, float fallback)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return fallback;
            }
            try
            {
                GTA.Native.OutputArgument minimum = new GTA.Native.OutputArgument();
                GTA.Native.OutputArgument maximum = new GTA.Native.OutputArgument();
                GTA.Native.Function.Call((GTA.Native.Hash)281707892607355002uL, new GTA.Native.InputArgument[]
                {
                    vehicle.Model.Hash,
                    minimum,
                    maximum
                });
                GTA.Math.Vector3 minCorner = minimum.GetResult<GTA.Math.Vector3>();
                GTA.Math.Vector3 maxCorner = maximum.GetResult<GTA.Math.Vector3>();
                // Uses the larger absolute X of the two corners, so asymmetric bounds still give
                // the wider side; 0.2 or less falls back.
                float halfWidth = Math.Max(Math.Abs(minCorner.X), Math.Abs(maxCorner.X));
                return halfWidth > 0.2f ? halfWidth : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private GTAVector3 GetApproachPosition()
        {
            // Distances are measured from the own vehicle while it exists, otherwise from the ped.
            if (!(ownVehicle != null) || !ownVehicle.Exists())
            {
                return Ped.Position;
            }
            return ownVehicle.Position;
        }

        private GTA.Vehicle ResolveTargetVehicle()
        {
            if (IsUsable(preferredVehicle))
            {
                return preferredVehicle;
            }
            if (target != null && target.Exists())
            {
                if (target.IsInVehicle() && IsUsable(target.CurrentVehicle))
                {
                    return target.CurrentVehicle;
                }
                if (IsUsable(target.LastVehicle))
                {
                    return target.LastVehicle;
                }
            }
            return null;
        }

        private static bool IsUsable(GTA.Vehicle vehicle)
        {
            return vehicle != null && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable;
        }

        private static float NormalizeHeading(float heading)
        {
            // Wraps into 0 to 360, e.g. -30 becomes 330 and 450 becomes 90.
            while (heading >= 360f)
            {
                heading -= 360f;
            }
            while (heading < 0f)
            {
                heading += 360f;
            }
            return heading;
        }

        private static float HeadingDelta(float first, float second)
        {
            // Takes the shorter way round: 350 and 10 differ by 340 raw, giving 20.
            float delta = Math.Abs(NormalizeHeading(first) - NormalizeHeading(second));
            return Math.Min(delta, 360f - delta);
        }

        private void Finish(string reason)
        {
            // Only the first call counts, so the first reason stays as Status and is logged once.
            if (IsDone)
            {
                return;
            }
            Status = reason;
            IsDone = true;
            DebugUtils.Log(config, Localization.StringTable.PooledText12739() + ((Ped != null) ? Ped.Handle.ToString() : Localization.StringTable.TextSlot104()) + Localization.StringTable.PooledText12740() + reason);
        }

        /// <summary>
        /// Leaves anything set on the target driver as it is.
        /// </summary>
        public override void OnExit()
        {
        }

        /// <summary>
        /// Reflects the latest Process tick; it stays false until arrival has been evaluated.
        /// </summary>
        public bool GetArrived()
        {
            return arrived;
        }

        private void SetArrived(bool value)
        {
            arrived = value;
        }
    }
}
