/*
 * Drives an emergency vehicle to a stopping point, parks it, holds it there, then takes it away
 * with any crew restrained, as a per-tick state machine with three phases: Approaching, Stopped
 * and Detaining. OnEnter blocks ped events and calls StartApproach, which asks ParkingSpotFinder
 * for a spot and issues the first drive task. Each Process tick then polls native task status,
 * distances and speed, and moves through sidestep, spot approach and parking sub-steps. Stopped
 * waits for an outside caller to set the crew-released flag, and Detaining ends once the vehicle
 * is far enough from the player. Any failure goes through Abort, which sets the ending flag and
 * IsDone once and ignores later calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace AmbulanceStates
{
    internal sealed class PullOverState : StateBase, global::App.PhoneSettings.IVehicleState
    {
        private readonly global::GTA.Vehicle vehicle;
        private readonly global::GTA.Math.Vector3 stopPosition;
        private readonly float stopRadius;
        private readonly float releaseDistance;
        private readonly float driveSpeed;
        private readonly int drivingStyle;
        private readonly global::InteractV.Configuration.Config config;
        /// <summary>
        /// Parallel lists filled only by TryAddCrewPed, so the handle at each index always belongs
        /// to the ped at the same index in the other list; OwnedCrewHandles exposes the handle
        /// list.
        /// </summary>
        private readonly global::System.Collections.Generic.List<global::GTA.Ped> crewPeds = new global::System.Collections.Generic.List<global::GTA.Ped>();
        private readonly global::System.Collections.Generic.List<int> crewHandles = new global::System.Collections.Generic.List<int>();
        /// <summary>
        /// Handles of crew restrained by the latest DetainCrew call. TryFindCrewOutsideVehicle
        /// scans them while in Detaining, and they are cleared when a restrained ped is found
        /// outside the vehicle.
        /// </summary>
        private readonly global::System.Collections.Generic.HashSet<int> detainedHandles = new global::System.Collections.Generic.HashSet<int>();
        private PullOverPhase phase;
        /// <summary>
        /// Set only in ReleaseAndDepart, as the point the driver heads for once the crew are
        /// restrained.
        /// </summary>
        private global::GTA.Math.Vector3 departureTarget;
        /// <summary>
        /// Where the current long-range drive heads: the approach point, or the parking spot when
        /// there is no approach point, or the parking spot once DriveToParkingSpot runs.
        /// RestartDriveIfStalled and UpdateSidestep re-issue drives toward it, and a zero value
        /// stops a restart.
        /// </summary>
        private global::GTA.Math.Vector3 driveTarget;
        private global::GTA.Math.Vector3 sidestepTarget;
        private bool hasParkingSpot;
        private float parkingHeading;
        private global::GTA.Math.Vector3 parkingSpot = global::GTA.Math.Vector3.Zero;
        private string parkingSpotSource;
        /// <summary>
        /// Stays Vector3.Zero when ParkingSpotFinder gives no approach point, and the code treats
        /// that as unset rather than as the world origin.
        /// </summary>
        private global::GTA.Math.Vector3 approachPoint = global::GTA.Math.Vector3.Zero;
        private bool isParking;
        /// <summary>
        /// Becomes true only after GET_IS_TASK_ACTIVE has reported the drive task running, so a
        /// drive that has not yet started is not taken for a stalled one.
        /// </summary>
        private bool driveTaskSeen;
        private bool isSidestepping;
        private bool sidestepTaskSeen;
        /// <summary>
        /// Counts stalls seen while driving. The first stall re-issues the drive and the second
        /// aborts.
        /// </summary>
        private int driveRestartCount;
        private bool approachingSpot;
        private bool spotDriveTaskSeen;
        /// <summary>
        /// Each grace flag lets one tick pass with the task not reported running before it counts
        /// as failed, because a task issued on this tick may not show up in the status query until
        /// later.
        /// </summary>
        private bool spotDriveGraceUsed;
        private bool parkTaskSeen;
        private bool parkGraceUsed;
        /// <summary>
        /// Only one retry is allowed across both the spot drive and the park task; the next failure
        /// aborts.
        /// </summary>
        private bool approachRetried;
        private bool isParked;
        private const float BlockedTimeoutMs = 5000f;
        private const float BlockedMoveTolerance = 1.5f;
        /// <summary>
        /// Block timer state used by IsBlockedTooLong. It is restarted whenever the vehicle moves
        /// 1.5 m or more, and cleared when a sidestep begins.
        /// </summary>
        private bool blockTimerStarted;
        private int blockTimerStart;
        private global::GTA.Math.Vector3 blockTimerPosition = global::GTA.Math.Vector3.Zero;
        private const float SpotApproachDistance = 22f;
        private const float ParkStartDistance = 3f;
        private const float SpotReachedDistance = 6f;
        private const float ParkedDistance = 6f;
        private const float MinSidestepDistance = 2f;
        private const float ParkRadius = 20f;
        private const float ParkedHeadingTolerance = 15f;
        /// <summary>
        /// Script-task hashes passed to GET_SCRIPT_TASK_STATUS, so UpdateSpotApproach and
        /// UpdateParking can check whether their own drive and park tasks are still running.
        /// </summary>
        private static readonly int spotDriveTaskHash = (int)(uint)global::GTA.AtHashValue.FromString(StringTable.byf());
        private static readonly int parkTaskHash = (int)(uint)global::GTA.AtHashValue.FromString(StringTable.byG());
        /// <summary>
        /// Where the vehicle was when it stopped. Zero means no hold point, and the Stopped phase
        /// then skips its drift check.
        /// </summary>
        private global::GTA.Math.Vector3 holdPosition = global::GTA.Math.Vector3.Zero;
        private const float HoldDriftTolerance = 1.5f;
        private const float SpotMarkerSize = 0.5f;
        private const float ArrivalDistance = 6f;
        private const string CuffAnimDict = "mp_arresting";
        private const string CuffAnimName = "sit";
        private const int CuffAnimFlags = 49;
        public const int DriveFlags = 786751;
        /// <summary>
        /// completed marks a normal finish in Detaining, and ending marks an Abort. Abort checks
        /// both flags, so it cannot override a finished state or run twice.
        /// </summary>
        private bool completed;
        private bool crewReleased;
        private bool ending;
        private string lastStatus;

        /// <summary>
        /// Compares handles rather than object references, because wrappers for the same ped can be
        /// separate objects. Target must be non-null before Matches runs; TryAddCrewPed checks
        /// this.
        /// </summary>
        private sealed class PedMatcher
        {
            public global::GTA.Ped Target;

            internal bool Matches(global::GTA.Ped candidate)
            {
                return candidate != null && candidate.Exists() && candidate.Handle == Target.Handle;
            }
        }

        /// <summary>
        /// Each log key is a fixed prefix plus this driver's handle, so DebugUtils keeps separate
        /// hold, approach and restart log state for each driver.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        private string GetHoldLogKey()
        {
            return StringTable.bxW() + Ped.Handle;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        private string GetApproachLogKey()
        {
            return StringTable.bxw() + Ped.Handle;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        private string GetRestartLogKey()
        {
            return StringTable.bxX() + Ped.Handle;
        }

        /// <summary>
        /// Crew peds that are null, gone or repeated are skipped through the local handle set.
        /// TryAddCrewPed keeps at most two, so any further crew passed in are dropped without
        /// notice.
        /// </summary>
        public PullOverState(global::GTA.Ped ped, int id, global::GTA.Vehicle targetVehicle, global::System.Collections.Generic.IEnumerable<global::GTA.Ped> crew, global::GTA.Math.Vector3 stopAt, float stopWithin, float releaseAt, float speed, int style, global::InteractV.Configuration.Config settings)
            : base(ped, id)
        {
            vehicle = targetVehicle;
            global::System.Collections.Generic.HashSet<int> seen = new global::System.Collections.Generic.HashSet<int>();
            if (crew != null)
            {
                foreach (global::GTA.Ped crewPed in crew)
                {
                    if (crewPed != null && crewPed.Exists() && seen.Add(crewPed.Handle))
                    {
                        TryAddCrewPed(crewPed);
                    }
                }
            }

            stopPosition = stopAt;
            stopRadius = stopWithin;
            releaseDistance = releaseAt;
            driveSpeed = speed;
            drivingStyle = style;
            config = settings;
        }

        public override string DisplayName => StringTable.bxx();

        public override global::System.Drawing.Color DebugColor => global::System.Drawing.Color.SlateBlue;

        public override global::System.Collections.Generic.IReadOnlyCollection<int> OwnedCrewHandles => crewHandles;

        [global::System.Runtime.CompilerServices.SpecialName]
        public global::GTA.Vehicle GetVehicle()
        {
            return vehicle;
        }

        /// <summary>
        /// True once the vehicle has stopped, and also while it drives away with restrained crew.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsStoppedOrDetaining()
        {
            return phase == PullOverPhase.Stopped || phase == PullOverPhase.Detaining;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsCompleted()
        {
            return completed;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        private void SetCompleted(bool value)
        {
            completed = value;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsCrewReleased()
        {
            return crewReleased;
        }

        /// <summary>
        /// Public because the Stopped phase only calls ReleaseAndDepart after an outside caller
        /// sets this to true. Detaining resets it to false if a restrained ped gets out.
        /// </summary>
        [global::System.Runtime.CompilerServices.SpecialName]
        public void SetCrewReleased(bool value)
        {
            crewReleased = value;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsEnding()
        {
            return ending;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        private void SetEnding(bool value)
        {
            ending = value;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public string GetLastStatus()
        {
            return lastStatus;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        private void SetLastStatus(string value)
        {
            lastStatus = value;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool HasFinished()
        {
            return IsDone;
        }

        /// <summary>
        /// Returns true when the ped is now in the crew, including when it was already there;
        /// returns false for a null or missing ped or when two crew are already held.
        /// </summary>
        public bool TryAddCrewPed(global::GTA.Ped ped)
        {
            PedMatcher matcher = new PedMatcher();
            matcher.Target = ped;
            if (matcher.Target == null || !matcher.Target.Exists())
            {
                return false;
            }

            if (crewPeds.Exists(new global::System.Predicate<global::GTA.Ped>(matcher.Matches)))
            {
                return true;
            }

            if (crewPeds.Count >= 2)
            {
                return false;
            }

            crewPeds.Add(matcher.Target);
            crewHandles.Add(matcher.Target.Handle);
            return true;
        }

        /// <summary>
        /// Event blocking is set before any drive task is issued, so the driver does not react to
        /// world events while following the pull-over tasks.
        /// </summary>
        public override void OnEnter()
        {
            BlockPermanentEventsForState();
            Function.Call(global::GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            StartApproach();
        }

        /// <summary>
        /// Runs once per tick. The vehicle, ped and in-vehicle checks come first, so the phase code
        /// below can use both entities without null checks.
        /// </summary>
        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead || vehicle == null || !vehicle.Exists() || !vehicle.IsDriveable)
            {
                Abort(StringTable.bxY());
                return;
            }

            if (!Ped.IsInVehicle(vehicle))
            {
                Status = StringTable.bxy();
                DebugUtils.Log(config, string.Format(StringTable.bxZ(), Ped.Handle, vehicle.Handle));
                Abort(StringTable.bxz());
                return;
            }

            switch (phase)
            {
                case PullOverPhase.Approaching:
                    // Order matters here: a sidestep in progress suppresses all other driving, and
                    // the IsEnding checks stop the tick after any step that may have called Abort.
                    DrawDebugMarkers();
                    UpdateSidestep();
                    if (IsEnding())
                    {
                        return;
                    }

                    if (isSidestepping)
                    {
                        Status = StringTable.bYA();
                        return;
                    }

                    // Stall restarts apply only to the first long-range drive; once the spot
                    // approach starts, UpdateSpotApproach and RetryOrAbort handle failures
                    // instead.
                    if (!approachingSpot)
                    {
                        RestartDriveIfStalled();
                    }

                    if (hasParkingSpot && !approachingSpot)
                    {
                        // Coming within 22 m of the spot switches from the long-range drive to a
                        // direct drive onto the spot. The switch happens once, because
                        // DriveToParkingSpot sets approachingSpot.
                        if (vehicle.Position.DistanceTo(parkingSpot) <= 22f)
                        {
                            DriveToParkingSpot(StringTable.bYa());
                        }
                    }

                    if (hasParkingSpot && approachingSpot && !isParking)
                    {
                        UpdateSpotApproach();
                    }

                    if (IsEnding())
                    {
                        return;
                    }

                    if (hasParkingSpot && isParking)
                    {
                        UpdateParking();
                    }

                    if (IsEnding())
                    {
                        return;
                    }

                    float distanceToStop = vehicle.Position.DistanceTo(stopPosition);
                    // With a spot, arrival means within 6 m of the spot; without one, it means
                    // within 6 m of driveTarget or within stopRadius of the stop position.
                    bool nearTarget = hasParkingSpot ? vehicle.Position.DistanceTo(parkingSpot) <= 6f : vehicle.Position.DistanceTo(driveTarget) <= 6f;

                    // With a spot, the vehicle must also be reported parked by UpdateParking and
                    // moving under 1 m/s. For example, with no spot and a stopRadius of 15, a
                    // vehicle 12 m from the stop moving at 0.5 m/s counts as stopped.
                    if ((hasParkingSpot ? isParked && nearTarget && vehicle.Speed < 1f : (distanceToStop <= stopRadius || nearTarget) && vehicle.Speed < 1f))
                    {
                        phase = PullOverPhase.Stopped;
                        vehicle.IsSirenActive = false;
                        // Stopping turns off the siren, issues the hold action and records the
                        // hold point. It also clears the hold and approach log state, so later
                        // messages under those keys start fresh.
                        Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, vehicle.Handle, 27, -1);
                        holdPosition = vehicle.Position;
                        DebugUtils.ForgetState(GetHoldLogKey());
                        Status = StringTable.bYB();
                        DebugUtils.ForgetState(GetApproachLogKey());
                        DebugUtils.Log(config, string.Format(StringTable.bYb(), vehicle.Handle, Ped.Handle, distanceToStop, vehicle.Speed));
                        return;
                    }

                    // The status and progress log show which sub-step is active: the long-range
                    // drive, the drive onto the spot, or the park manoeuvre.
                    if (!approachingSpot)
                    {
                        Status = string.Format(StringTable.bYC(), distanceToStop);
                        LogApproachProgress(distanceToStop, StringTable.bYc());
                        return;
                    }

                    if (!isParking)
                    {
                        Status = string.Format(StringTable.bYD(), vehicle.Position.DistanceTo(parkingSpot));
                        LogApproachProgress(distanceToStop, StringTable.bYd());
                        return;
                    }

                    Status = string.Format(StringTable.bYE(), distanceToStop);
                    LogApproachProgress(distanceToStop, StringTable.bYe());
                    return;

                case PullOverPhase.Stopped:
                    DrawDebugMarkers();
                    if (!IsCrewReleased())
                    {
                        // While waiting for release, a drift over 1.5 m from the hold point issues
                        // the hold action again and moves the hold point to the current position,
                        // so drift is measured from the last correction.
                        if (holdPosition != global::GTA.Math.Vector3.Zero)
                        {
                            float drift = vehicle.Position.DistanceTo(holdPosition);

                            if (drift > 1.5f)
                            {
                                Function.Call(
                                    global::GTA.Native.Hash.TASK_VEHICLE_TEMP_ACTION,
                                    Ped.Handle,
                                    vehicle.Handle,
                                    27,
                                    -1);

                                holdPosition = vehicle.Position;

                                DebugUtils.LogState(
                                    config,
                                    GetHoldLogKey(),
                                    string.Format(StringTable.bYF(), vehicle.Handle)
                                    + string.Format(StringTable.bYf(), drift)
                                    + StringTable.bYG());
                            }
                        }

                        Status = StringTable.bYB();
                        return;
                    }

                    ReleaseAndDepart();
                    return;

                case PullOverPhase.Detaining:
                    global::GTA.Ped escapedPed;
                    // If a restrained ped is found outside the vehicle, the departure is
                    // cancelled: the vehicle holds again and returns to Stopped, and the release
                    // flag and detained set are cleared, so the outside caller must release the
                    // crew again.
                    if (TryFindCrewOutsideVehicle(out escapedPed))
                    {
                        Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, vehicle.Handle, 27, -1);
                        phase = PullOverPhase.Stopped;
                        SetCrewReleased(false);
                        detainedHandles.Clear();
                        Status = StringTable.bYg();
                        DebugUtils.Log(config, string.Format(StringTable.bYH(), vehicle.Handle) + string.Format(StringTable.bYh(), escapedPed.Handle));
                        return;
                    }

                    float departDistance = vehicle.Position.DistanceTo(stopPosition);
                    global::GTA.Ped player = global::GTA.Game.Player?.Character;
                    // Without a player ped, the distance from the stop position is used instead,
                    // so the state can still finish.
                    float playerDistance = (player != null && player.Exists()) ? vehicle.Position.DistanceTo(player.Position) : departDistance;

                    // Finishes once the vehicle is at least releaseDistance away; for example,
                    // with releaseDistance 60, a vehicle 61 m from the player completes.
                    if (playerDistance >= releaseDistance)
                    {
                        SetCompleted(true);
                        IsDone = true;
                        Status = StringTable.bYI();
                        DebugUtils.Log(config, string.Format(StringTable.bYi(), vehicle.Handle, CountOccupants()) + string.Format(StringTable.bYJ(), playerDistance, departDistance));
                        return;
                    }

                    Status = string.Format(StringTable.bYj(), playerDistance, releaseDistance);
                    return;
            }
        }

        /// <summary>
        /// Without a parking spot, the state only continues if the vehicle is already within
        /// stopRadius of the stop and nearly still; in that case it goes straight to Stopped with
        /// no parking. Otherwise the state aborts at once.
        /// </summary>
        private void StartApproach()
        {
            phase = PullOverPhase.Approaching;
            vehicle.IsEngineRunning = true;
            vehicle.IsSirenActive = true;
            if (global::Support.ParkingSpotFinder.FindParkingSpotDetailed(stopPosition, stopRadius, vehicle, config, out parkingSpot, out parkingHeading, out approachPoint, out parkingSpotSource))
            {
                hasParkingSpot = true;
                // The drive goes to the approach point when there is one, so the vehicle reaches
                // the spot from a set direction; otherwise it goes straight to the spot.
                driveTarget = approachPoint != global::GTA.Math.Vector3.Zero ? approachPoint : parkingSpot;
                Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, Ped.Handle, vehicle.Handle, driveTarget.X, driveTarget.Y, driveTarget.Z, driveSpeed, drivingStyle, 5f);
                Status = StringTable.bYK();
                DebugUtils.Log(config, string.Format(StringTable.bYk(), vehicle.Handle, Ped.Handle) + string.Format(StringTable.bYL(), parkingSpot.X, parkingSpot.Y, parkingSpot.Z, parkingHeading)
                    + string.Format(StringTable.bYl(), approachPoint, parkingSpotSource) + string.Format(StringTable.bYM(), vehicle.Position.DistanceTo(stopPosition), stopRadius));
            }
            else if (vehicle.Position.DistanceTo(stopPosition) <= stopRadius && vehicle.Speed < 1f)
            {
                phase = PullOverPhase.Stopped;
                holdPosition = vehicle.Position;
                Status = StringTable.bYm();
                DebugUtils.Log(config, string.Format(StringTable.bYN(), vehicle.Handle));
            }
            else
            {
                Abort(StringTable.bYn());
            }
        }

        /// <summary>
        /// Both distances are rounded down to tens of metres before logging; for example, 57.8 m to
        /// the stop and 13.2 m to the target are logged as 50 and 10.
        /// </summary>
        private void LogApproachProgress(float distanceToStop, string stage)
        {
            int roundedStop = (int)(distanceToStop / 10f) * 10;
            int roundedTarget = (int)(vehicle.Position.DistanceTo(driveTarget) / 10f) * 10;
            DebugUtils.LogState(config, GetApproachLogKey(), string.Format(StringTable.bYO(), vehicle.Handle, stage, roundedStop) + string.Format(StringTable.bYo(), roundedTarget));
        }

        /// <summary>
        /// Resets every spot-drive and parking flag before issuing the drive, so a retry through
        /// RetryOrAbort starts the spot approach from the beginning.
        /// </summary>
        private void DriveToParkingSpot(string reason)
        {
            approachingSpot = true;
            isParking = false;
            spotDriveTaskSeen = false;
            spotDriveGraceUsed = false;
            parkTaskSeen = false;
            parkGraceUsed = false;
            isParked = false;
            driveTarget = parkingSpot;
            Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD, Ped.Handle, vehicle.Handle, parkingSpot.X, parkingSpot.Y, parkingSpot.Z, 6f, 0, vehicle.Model.Hash, drivingStyle, 2f, true);
            DebugUtils.Log(config, string.Format(StringTable.bYP(), vehicle.Handle, Ped.Handle) + string.Format(StringTable.bYp(), parkingSpot.X, parkingSpot.Y, parkingSpot.Z) + string.Format(StringTable.bYQ(), vehicle.Position.DistanceTo(parkingSpot), reason));
        }

        /// <summary>
        /// Parking starts once the vehicle is within 3 m of the spot. If the drive task has run and
        /// ended within 6 m, that is also close enough. Any other end of the task, after the one
        /// grace tick, goes to RetryOrAbort.
        /// </summary>
        private void UpdateSpotApproach()
        {
            float distance = vehicle.Position.DistanceTo(parkingSpot);
            if (distance <= 3f)
            {
                StartParking();
                return;
            }

            if (IsTaskRunning(GetTaskStatus(spotDriveTaskHash)))
            {
                spotDriveTaskSeen = true;
                return;
            }

            if (!spotDriveGraceUsed)
            {
                spotDriveGraceUsed = true;
                return;
            }

            if (spotDriveTaskSeen && distance <= 6f)
            {
                DebugUtils.Log(config, string.Format(StringTable.bYq(), vehicle.Handle) + string.Format(StringTable.bYR(), distance, 6f));
                StartParking();
                return;
            }

            RetryOrAbort(spotDriveTaskSeen ? StringTable.bYS() : StringTable.bYr());
        }

        /// <summary>
        /// Issues the park task for the found spot and heading within 20 m. UpdateParking then
        /// watches for the parked condition on later ticks.
        /// </summary>
        private void StartParking()
        {
            isParking = true;
            parkTaskSeen = false;
            parkGraceUsed = false;
            isParked = false;
            Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_PARK, Ped.Handle, vehicle.Handle, parkingSpot.X, parkingSpot.Y, parkingSpot.Z, parkingHeading, 1, 20f, true);
            DebugUtils.Log(config, string.Format(StringTable.bYs(), Ped.Handle) + string.Format(StringTable.bYT(), vehicle.Handle, parkingSpot.X, parkingSpot.Y, parkingSpot.Z)
                + string.Format(StringTable.bYt(), parkingHeading, 20f) + string.Format(StringTable.bYU(), parkingSpotSource, vehicle.Position.DistanceTo(parkingSpot)));
        }

        /// <summary>
        /// The vehicle counts as parked once it is within 6 m of the spot, moving under 1 m/s and
        /// within 15 degrees of the spot heading. That check comes before the task status, so a
        /// parked vehicle is accepted even after its park task has ended.
        /// </summary>
        private void UpdateParking()
        {
            float distance = vehicle.Position.DistanceTo(parkingSpot);
            float headingError = HeadingDifference(vehicle.Heading, parkingHeading);
            if (distance <= 6f && vehicle.Speed < 1f && headingError <= 15f)
            {
                if (!isParked)
                {
                    isParked = true;
                    DebugUtils.Log(config, string.Format(StringTable.bYu(), vehicle.Handle) + string.Format(StringTable.bYV(), distance, vehicle.Speed) + string.Format(StringTable.bYv(), headingError));
                }

                return;
            }

            if (IsTaskRunning(GetTaskStatus(parkTaskHash)))
            {
                parkTaskSeen = true;
                return;
            }

            if (!parkGraceUsed)
            {
                parkGraceUsed = true;
                return;
            }

            RetryOrAbort(parkTaskSeen ? StringTable.bYw() : StringTable.bYW());
        }

        /// <summary>
        /// Returns the angle between two headings, counting a heading and its reverse as equal. For
        /// example, 10 and 200 differ by 190, which folds to 170, and the result is min(170, 10) =
        /// 10.
        /// </summary>
        private static float HeadingDifference(float first, float second)
        {
            float difference = global::System.Math.Abs(first - second) % 360f;
            if (difference > 180f)
            {
                difference = 360f - difference;
            }

            return global::System.Math.Min(difference, global::System.Math.Abs(180f - difference));
        }

        private void RetryOrAbort(string reason)
        {
            if (approachRetried)
            {
                Abort(reason + StringTable.bYX());
                return;
            }

            approachRetried = true;
            DebugUtils.Log(config, string.Format(StringTable.bYx(), vehicle.Handle, reason) + string.Format(StringTable.bYY(), vehicle.Position.DistanceTo(parkingSpot)));
            DriveToParkingSpot(reason);
        }

        /// <summary>
        /// IsTaskRunning treats status values 0, 1 and 2 as running; any other status counts as not
        /// running.
        /// </summary>
        private int GetTaskStatus(int taskHash)
        {
            return Function.Call<int>(global::GTA.Native.Hash.GET_SCRIPT_TASK_STATUS, Ped.Handle, taskHash);
        }

        private static bool IsTaskRunning(int status)
        {
            return status == 0 || status == 1 || status == 2;
        }

        /// <summary>
        /// Only handles the first long-range drive. It does nothing while sidestepping or parking,
        /// and it does nothing until the drive task has been seen active at least once.
        /// </summary>
        private void RestartDriveIfStalled()
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }

            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle(vehicle))
            {
                return;
            }

            if (isSidestepping)
            {
                return;
            }

            if (!isParking)
            {
                if (Function.Call<bool>(global::GTA.Native.Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 246))
                {
                    driveTaskSeen = true;
                    return;
                }

                if (!driveTaskSeen)
                {
                    return;
                }

                driveRestartCount++;
                if (driveRestartCount >= 2)
                {
                    Abort(StringTable.bYy());
                    return;
                }

                DebugUtils.LogState(config, GetRestartLogKey(), string.Format(StringTable.bYZ(), vehicle.Handle, Ped.Handle) + StringTable.bYz());
            }
            else
            {
                return;
            }

            // driveTaskSeen is cleared on restart, so the new task must show as active again
            // before another stall can be counted.
            if (driveTarget == global::GTA.Math.Vector3.Zero)
            {
                return;
            }

            isParking = false;
            driveTaskSeen = false;
            Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, Ped.Handle, vehicle.Handle, driveTarget.X, driveTarget.Y, driveTarget.Z, driveSpeed, drivingStyle, 5f);
        }

        /// <summary>
        /// While a sidestep is in progress, the vehicle returns to the main drive once it is within
        /// 3 m of the sidestep target, and the state aborts if the sidestep task ends before that.
        /// Otherwise a sidestep starts only when every condition holds: the vehicle is nearly still
        /// outside the stop radius, the drive has been seen, the native flag is set and the raycast
        /// ahead hits something.
        /// </summary>
        private void UpdateSidestep()
        {
            if (isSidestepping)
            {
                if (vehicle.Position.DistanceTo(sidestepTarget) <= 3f)
                {
                    isSidestepping = false;
                    sidestepTaskSeen = false;
                    driveTaskSeen = false;
                    Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, Ped.Handle, vehicle.Handle, driveTarget.X, driveTarget.Y, driveTarget.Z, driveSpeed, drivingStyle, 5f);
                    DebugUtils.Log(config, string.Format(StringTable.byA(), vehicle.Handle));
                    return;
                }

                if (Function.Call<bool>(global::GTA.Native.Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 246))
                {
                    sidestepTaskSeen = true;
                    return;
                }

                if (sidestepTaskSeen)
                {
                    Abort(StringTable.bya());
                }

                return;
            }

            if (approachingSpot || isParking || vehicle.Speed >= 0.15f || vehicle.Position.DistanceTo(stopPosition) <= stopRadius)
            {
                return;
            }

            bool taskActive = Function.Call<bool>(global::GTA.Native.Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 246);
            bool vehicleFlag = Function.Call<bool>(unchecked((global::GTA.Native.Hash)0x8BAD02F0368D9E14UL), vehicle.Handle);

            if (!driveTaskSeen || !vehicleFlag || !IsPathAheadBlocked())
            {
                return;
            }

            // While the drive task is still active, the vehicle must also stay within 1.5 m of one
            // place for 5 seconds before a sidestep starts. If the task is no longer active, the
            // blocked path alone is enough.
            if (taskActive && !IsBlockedTooLong())
            {
                return;
            }

            // The sidestep target is a street point near the spot 8 m to the right and 5 m ahead.
            // The state aborts if no street point is found or the point is under 2 m away.
            global::GTA.Math.Vector3 target = World.GetNextPositionOnStreet(
                vehicle.Position + vehicle.RightVector * 8f + vehicle.ForwardVector * 5f,
                true);

            if (target == global::GTA.Math.Vector3.Zero || target.DistanceTo(vehicle.Position) < 2f)
            {
                Abort(StringTable.byB());
                return;
            }

            isSidestepping = true;
            sidestepTaskSeen = false;
            sidestepTarget = target;
            driveTaskSeen = false;
            blockTimerStarted = false;
            Function.Call(
                global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                Ped.Handle,
                vehicle.Handle,
                target.X,
                target.Y,
                target.Z,
                driveSpeed,
                786751,
                3f);

            DebugUtils.Log(config, string.Format(StringTable.byb(), vehicle.Handle) + string.Format(StringTable.byC(), taskActive, vehicleFlag, target));
        }

        /// <summary>
        /// Game.GameTime is in milliseconds. The first call only starts the timer and returns
        /// false, so a sidestep is triggered at least one tick after the blockage is first seen.
        /// </summary>
        private bool IsBlockedTooLong()
        {
            int now = Game.GameTime;
            if (!blockTimerStarted)
            {
                blockTimerStarted = true;
                blockTimerStart = now;
                blockTimerPosition = vehicle.Position;
                return false;
            }

            if (vehicle.Position.DistanceTo(blockTimerPosition) >= 1.5f)
            {
                blockTimerPosition = vehicle.Position;
                blockTimerStart = now;
                return false;
            }

            return (now - blockTimerStart) >= 5000f;
        }

        /// <summary>
        /// Casts a 7 m ray forward, starting 2 m ahead of the vehicle centre and 0.7 m up, and
        /// ignores the vehicle itself. It hits map geometry, mission entities and objects.
        /// </summary>
        private bool IsPathAheadBlocked()
        {
            global::GTA.Math.Vector3 start = vehicle.Position + global::GTA.Math.Vector3.WorldUp * 0.7f + vehicle.ForwardVector * 2f;
            global::GTA.Math.Vector3 end = start + vehicle.ForwardVector * 7f;

            return World.Raycast(
                start,
                end,
                IntersectFlags.Map |
                IntersectFlags.MissionEntities |
                IntersectFlags.Objects,
                vehicle).DidHit;
        }

        /// <summary>
        /// Logs handle 0 for an entity that no longer exists, because Process also aborts when the
        /// ped or vehicle is gone.
        /// </summary>
        private void Abort(string reason)
        {
            if (IsEnding() || IsCompleted())
            {
                return;
            }

            SetEnding(true);
            SetLastStatus(reason);
            Status = StringTable.byc();
            IsDone = true;
            DebugUtils.Log(
                config,
                string.Format(StringTable.byD(), vehicle != null && vehicle.Exists() ? vehicle.Handle : 0)
                + string.Format(
                    StringTable.bxr(),
                    Ped != null && Ped.Exists() ? Ped.Handle : 0,
                    reason
                ));
        }

        /// <summary>
        /// Drawn only in developer mode with gameplay blips enabled and a spot found. The cyan
        /// marker and post show the spot, the yellow line runs from the vehicle to it, and a grey
        /// marker shows the approach point.
        /// </summary>
        private void DrawDebugMarkers()
        {
            if (config == null || !config.DeveloperMode || !config.ShowGameplayBlips || !hasParkingSpot)
            {
                return;
            }

            DebugUtils.DrawSpot(parkingSpot, Color.Cyan, 0.5f);
            DebugUtils.DrawLine(parkingSpot, parkingSpot + new Vector3(0.0f, 0.0f, 3.0f), Color.Cyan);
            if (vehicle != null && vehicle.Exists())
            {
                DebugUtils.DrawLine(vehicle.Position, parkingSpot, Color.Yellow);
            }

            if (approachPoint != Vector3.Zero)
            {
                DebugUtils.DrawSpot(approachPoint, Color.SlateGray, 0.35f);
            }
        }

        public override void OnExit()
        {
            global::Support.ParkingSpotFinder.ForgetVehicle(vehicle);
            base.OnExit();
        }

        /// <summary>
        /// The departure direction points from the stop position toward the vehicle, flattened to
        /// the ground plane. If the vehicle sits within 0.1 m of the stop, the ped's forward vector
        /// is used instead.
        /// </summary>
        private void ReleaseAndDepart()
        {
            global::Support.ParkingSpotFinder.ForgetVehicle(vehicle);
            Vector3 direction = vehicle.Position - stopPosition;
            direction.Z = 0.0f;

            if (direction.Length() < 0.1f)
            {
                direction = Ped.ForwardVector;
            }
            else
            {
                direction.Normalize();
            }

            // The target lies releaseDistance plus 80 m out, so it is always past the point where
            // Detaining completes. For example, with releaseDistance 50, the point is 130 m from
            // the stop position, snapped to a street when one is found.
            departureTarget = World.GetNextPositionOnStreet(stopPosition + direction * (releaseDistance + 80f), true);
            if (departureTarget == Vector3.Zero)
            {
                departureTarget = stopPosition + direction * (releaseDistance + 80f);
            }

            DetainCrew();
            vehicle.IsSirenActive = true;

            // A zero driving style is replaced by the default, and one specific style value is
            // also swapped for the default before the departure drive.
            int style = drivingStyle != 0 ? drivingStyle : 786751;

            if (style == 786599)
            {
                style = 786751;
            }

            Function.Call(global::GTA.Native.Hash.SET_DRIVE_TASK_DRIVING_STYLE, Ped.Handle, style);
            Function.Call(global::GTA.Native.Hash.SET_DRIVER_ABILITY, Ped.Handle, 1f);
            Function.Call(global::GTA.Native.Hash.SET_DRIVER_AGGRESSIVENESS, Ped.Handle, 0.6f);
            Function.Call(global::GTA.Native.Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, Ped.Handle, vehicle.Handle, departureTarget.X, departureTarget.Y, departureTarget.Z, driveSpeed, style, 8f);

            phase = PullOverPhase.Detaining;
            Status = StringTable.byd();

            DebugUtils.Log(config,
                string.Format(StringTable.byE(),
                    vehicle.Handle,
                    CountOccupants(),
                    style,
                    vehicle.IsSirenActive));
        }

        /// <summary>
        /// Restrains only crew who are alive and still in this vehicle. The detained set is rebuilt
        /// from scratch, so it lists exactly the peds restrained by this call.
        /// </summary>
        private void DetainCrew()
        {
            detainedHandles.Clear();
            foreach (Ped crewPed in crewPeds)
            {
                if (crewPed == null || !crewPed.Exists() || crewPed.IsDead || !crewPed.IsInVehicle(vehicle))
                {
                    continue;
                }

                global::App.PhoneSettings.PassengerSecurity.SecurePassenger(crewPed);
                Function.Call(global::GTA.Native.Hash.SET_ENABLE_HANDCUFFS, crewPed.Handle, true);
                global::Support.HandcuffService.Restrain(crewPed);
                Function.Call(global::GTA.Native.Hash.REQUEST_ANIM_DICT, StringTable.qD());
                Function.Call(
                    global::GTA.Native.Hash.TASK_PLAY_ANIM,
                    crewPed.Handle,
                    StringTable.qD(),
                    StringTable.bVJ(),
                    4f,
                    -4f,
                    -1,
                    49,
                    0f,
                    false,
                    false,
                    false);

                detainedHandles.Add(crewPed.Handle);
            }

            DebugUtils.Log(config,
                string.Format(StringTable.bye(),
                    vehicle.Handle)
                + string.Format(StringTable.byF(),
                    string.Join(StringTable.TextSlot153(), detainedHandles),
                    CountOccupants()));
        }

        /// <summary>
        /// Returns the first restrained ped that still exists, is alive and is no longer in the
        /// vehicle. Peds that died or despawned are skipped, so losing one never cancels the
        /// departure.
        /// </summary>
        private bool TryFindCrewOutsideVehicle(out Ped found)
        {
            foreach (int handle in detainedHandles)
            {
                Ped crewPed = Entity.FromHandle(handle) as Ped;
                if (crewPed == null || !crewPed.Exists() || crewPed.IsDead || crewPed.IsInVehicle(vehicle))
                {
                    continue;
                }

                found = crewPed;
                return true;
            }

            found = null;
            return false;
        }

        /// <summary>
        /// Seat -1 is the driver seat, so the loop checks the driver and then each passenger seat;
        /// for example, a capacity of 3 checks four seats.
        /// </summary>
        private int CountOccupants()
        {
            int count = 0;
            for (int seat = -1; seat < vehicle.PassengerCapacity; seat++)
            {
                Ped occupant = vehicle.GetPedOnSeat((VehicleSeat)seat);
                if (occupant != null && occupant.Exists())
                {
                    count++;
                }
            }

            return count;
        }

        private enum PullOverPhase
        {
            Approaching,
            Stopped,
            Detaining
        }
    }
}
