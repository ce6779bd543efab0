/*
 * Has a driver bring a vehicle with up to two crew down at a stop position, hold it there until
 * the crew are released and back aboard, then fly it away until it is far enough from a departure
 * origin. Process runs each tick through three phases. Approaching ends when the vehicle is close,
 * slow and low. Stopped waits for an outside SetCrewReleased call and every live crew member
 * aboard. Exiting completes at the departure distance, or falls back to Approaching if crew leave.
 * While moving, CheckFlightTask watches the driver's script task, allowing one grace tick and one
 * reissue before Fail ends the state.
 */
namespace AmbulanceStates
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using Animations;
    using App.PhoneSettings;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using InteractV.Configuration;
    using InteractV.Helpers;
    using InteractV.Runtime;
    using Localization;

    internal sealed class VehicleStopState : StateBase, IVehicleState
    {
        private enum VehicleStopPhase
        {
            Approaching,
            Stopped,
            Exiting
        }

        /// <summary>
        /// The stop test needs all three on the same tick: within 8 m of the stop position
        /// horizontally, speed at most 0.8, and at most 2.2 above the ground.
        /// </summary>
        private const float StopDistance = 8f;
        private const float MaxStopSpeed = 0.8f;
        private const float MaxStopHeight = 2.2f;

        /// <summary>
        /// Hash of the task name, used to query the driver's script task status. The unsigned hash
        /// is reinterpreted as a signed int for the native call.
        /// </summary>
        private static readonly int FlightTaskHash = (int)(uint)AtHashValue.FromString(StringTable.VehicleStopTaskName());

        private readonly Vehicle _vehicle;
        /// <summary>
        /// TryAddCrewPed keeps the crew peds and their handles in step. Handles stay listed even
        /// after a ped dies or is deleted.
        /// </summary>
        private readonly List<Ped> _crew = new List<Ped>();
        private readonly List<int> _crewHandles = new List<int>();

        private readonly Vector3 _departureOrigin;
        private readonly Vector3 _stopPosition;
        private readonly float _approachRadius;
        private readonly float _departureDistance;
        private readonly float _cruiseSpeed;

        private readonly Config _config;

        private VehicleStopPhase _phase = VehicleStopPhase.Approaching;
        private Vector3 _departureTarget;

        /// <summary>
        /// Task watchdog state. _taskObserved records that the task was seen alive since the last
        /// reset, _graceTickUsed allows one unhealthy tick, and _taskRetried allows one reissue per
        /// phase start.
        /// </summary>
        private bool _taskObserved;
        private bool _graceTickUsed;
        private bool _taskRetried;

        /// <summary>
        /// Completed marks a normal departure and Ending marks a failure. Fail checks both, so it
        /// runs at most once and never after completion.
        /// </summary>
        private bool _crewReleased;
        private bool _completed;
        private bool _ending;
        private string _lastStatus;

        public VehicleStopState(
            Ped ped,
            Vehicle vehicle,
            IEnumerable<Ped> crew,
            Vector3 departureOrigin,
            Vector3 stopPosition,
            float approachRadius,
            float departureDistance,
            float cruiseSpeed,
            Config config)
            : base(ped, 180000)
        {
            _vehicle = vehicle;
            if (crew != null)
            {
                foreach (var crewPed in crew)
                {
                    TryAddCrewPed(crewPed);
                }
            }

            _departureOrigin = departureOrigin;
            _stopPosition = stopPosition;
            _approachRadius = approachRadius;
            _departureDistance = departureDistance;
            _cruiseSpeed = cruiseSpeed;

            _config = config;
        }

        /// <summary>
        /// Per-driver key passed to LogState for task-status logging. It reads Ped.Handle, so it
        /// needs a non-null ped.
        /// </summary>
        private string LogKey
        {
            get
            {
                return StringTable.VehicleStopLogKeyPrefix() + Ped.Handle.ToString();
            }
        }

        public override string DisplayName
        {
            get
            {
                return StringTable.VehicleStopDisplayName();
            }
        }

        public override Color DebugColor
        {
            get
            {
                return Color.MediumPurple;
            }
        }

        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                return _crewHandles;
            }
        }

        public Vehicle GetVehicle()
        {
            return _vehicle;
        }

        /// <summary>
        /// True from the moment the vehicle counts as stopped until the state ends, including the
        /// departure phase.
        /// </summary>
        public bool IsStoppedOrDetaining()
        {
            return _phase == VehicleStopPhase.Stopped || _phase == VehicleStopPhase.Exiting;
        }

        public bool IsCrewReleased()
        {
            return _crewReleased;
        }

        /// <summary>
        /// Public so that outside code can release the crew. Process itself only clears it, when
        /// crew leave during departure.
        /// </summary>
        public void SetCrewReleased(bool value)
        {
            _crewReleased = value;
        }

        public bool IsCompleted()
        {
            return _completed;
        }

        private void SetCompleted(bool value)
        {
            _completed = value;
        }

        public bool IsEnding()
        {
            return _ending;
        }

        private void SetEnding(bool value)
        {
            _ending = value;
        }

        public string GetLastStatus()
        {
            return _lastStatus;
        }

        private void SetLastStatus(string value)
        {
            _lastStatus = value;
        }

        public bool HasFinished()
        {
            return IsDone;
        }

        /// <summary>
        /// Null or non-existing peds are rejected. A ped already in the list by handle returns true
        /// without being added again. Otherwise at most two crew are held, so a third distinct ped
        /// returns false.
        /// </summary>
        public bool TryAddCrewPed(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            if (_crew.Exists(delegate (Ped item) { return item != null && item.Exists() && item.Handle == ped.Handle; }))
            {
                return true;
            }

            if (_crew.Count >= 2)
            {
                return false;
            }

            _crew.Add(ped);
            _crewHandles.Add(ped.Handle);
            return true;
        }

        public override void OnEnter()
        {
            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            PedVehicleTasks.PrepareVehicle(_vehicle);

            // The approach is issued immediately on entry, with the retry allowance reset.
            BeginApproach(StringTable.VehicleStopApproachReason(), false);
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            // The state fails through Fail, whatever the phase, if the driver or vehicle is lost
            // or the driver leaves the vehicle.
            if (Ped == null || !Ped.Exists() || Ped.IsDead || _vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable)
            {
                Fail(StringTable.VehicleStopInvalidReason());
                return;
            }
            if (!Ped.IsInVehicle(_vehicle))
            {
                Fail(StringTable.VehicleStopNotInVehicleReason());
                return;
            }

            DrawStopDebug();

            switch (_phase)
            {
                case VehicleStopPhase.Approaching:
                    Status = StringTable.VehicleStopApproachingStatus();
                    // Example: 6 m from the stop point horizontally, speed 0.5 and 1.8 above the
                    // ground passes. At 2.5 above the ground the vehicle keeps approaching, even
                    // when it is right above the point.
                    var heightAboveGround = Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND, _vehicle.Handle);
                    if (GetPlanarDistance(_vehicle.Position, _stopPosition) <= StopDistance && _vehicle.Speed <= MaxStopSpeed && heightAboveGround <= MaxStopHeight)
                    {
                        _phase = VehicleStopPhase.Stopped;
                        Status = StringTable.VehicleStopStoppedStatus();
                        DebugUtils.Log(_config, string.Format(StringTable.VehicleStopStoppedLogFormat(), _vehicle.Handle) +
                            string.Format(StringTable.VehicleStopStoppedDetailFormat(),
                                _vehicle.Speed,
                                heightAboveGround));
                        return;
                    }

                    // The task is checked only on ticks where the stop test failed.
                    CheckFlightTask(StringTable.VehicleStopApproachTaskReason());
                    return;
                case VehicleStopPhase.Stopped:
                    Status = StringTable.VehicleStopWaitingCrewStatus();
                    // Stopped has no task check. It waits until the crew are released and every
                    // live crew member is in this vehicle. Dead or missing crew are skipped, so an
                    // empty crew passes as soon as it is released.
                    if (IsCrewReleased() && AreCrewAboard())
                    {
                        BeginDeparture();
                        return;
                    }

                    break;
                case VehicleStopPhase.Exiting:
                    // If crew step out mid-departure, the release is cleared and the vehicle goes
                    // back to the stop position, so a new SetCrewReleased call is needed before it
                    // departs again.
                    if (!AreCrewAboard())
                    {
                        SetCrewReleased(false);
                        BeginApproach(StringTable.VehicleStopCrewLeftReason(), false);
                        DebugUtils.Log(_config, string.Format(StringTable.VehicleStopCrewLeftLogFormat(), _vehicle.Handle));
                        return;
                    }

                    var distance = GetPlanarDistance(_vehicle.Position, _departureOrigin);
                    Status = string.Format(StringTable.VehicleStopDepartingStatusFormat(), distance, _departureDistance);

                    // Completion uses horizontal distance from the departure origin, so height
                    // gained does not count.
                    if (distance >= _departureDistance)
                    {
                        SetCompleted(true);
                        IsDone = true;
                        DebugUtils.Log(_config, string.Format(StringTable.VehicleStopDepartedLogFormat(), _vehicle.Handle, distance));
                        return;
                    }

                    CheckFlightTask(StringTable.VehicleStopDepartTaskReason());
                    break;
            }
        }

        private void BeginDeparture()
        {
            // Departure heads away from the origin along the line from the origin to the vehicle.
            // If the vehicle sits within 0.1 m of the origin horizontally, its forward vector is
            // used as is.
            var direction = _vehicle.Position - _departureOrigin;
            direction.Z = 0f;
            if (direction.Length() < 0.1f)
            {
                direction = _vehicle.ForwardVector;
            }
            else
            {
                direction.Normalize();
            }

            // Example: with a departure distance of 300 and the vehicle east of the origin, the
            // target is 480 m east of the origin and 70 m higher. The vehicle is therefore still
            // moving outward when the 300 m check passes.
            _departureTarget = _departureOrigin + (direction * (_departureDistance + 180f)) + (Vector3.WorldUp * 70f);
            _phase = VehicleStopPhase.Exiting;
            PedVehicleTasks.FlyTo(Ped, _vehicle, _departureTarget, _cruiseSpeed, _departureTarget.Z);
            // Keeps the driver on the flight task. The retry flag and the watchdog are reset for
            // the new phase.
            Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
            _taskRetried = false;
            ResetTaskTracking();
            DebugUtils.Log(_config, string.Format(StringTable.VehicleStopDepartStartLogFormat(), _vehicle.Handle, _crew.Count));
        }

        /// <summary>
        /// Sets the approach phase and issues the landing task at no more than speed 10. Only the
        /// watchdog's reissue passes keepRetry true, so the retry already spent stays spent and a
        /// second loss fails.
        /// </summary>
        private void BeginApproach(string reason, bool keepRetry = false)
        {
            _phase = VehicleStopPhase.Approaching;
            PedVehicleTasks.LandAt(Ped, _vehicle, _stopPosition, _approachRadius, Math.Min(_cruiseSpeed, 10f));
            if (!keepRetry)
            {
                _taskRetried = false;
            }

            ResetTaskTracking();
            DebugUtils.Log(_config, string.Format(StringTable.VehicleStopApproachLogFormat(), _vehicle.Handle) +
                string.Format(StringTable.VehicleStopApproachDetailFormat(), _stopPosition, reason));
        }

        private void ResetTaskTracking()
        {
            _taskObserved = false;
            _graceTickUsed = false;
        }

        private void CheckFlightTask(string failReason)
        {
            // Statuses 0, 1 and 2 are treated as the task still being alive.
            var taskStatus = Function.Call<int>(Hash.GET_SCRIPT_TASK_STATUS, Ped.Handle, FlightTaskHash);
            DebugUtils.LogState(_config, LogKey, string.Format(StringTable.VehicleStopTaskLogFormat(), _vehicle.Handle) +
                string.Format(StringTable.VehicleStopTaskDetailFormat(), _phase, taskStatus));

            if (taskStatus == 0 || taskStatus == 1 || taskStatus == 2)
            {
                _taskObserved = true;
                return;
            }

            // Example run of unhealthy ticks: the first uses the grace tick, the second reissues
            // the task and resets the grace, the third uses the new grace tick, and the fourth
            // fails. A healthy tick in between does not restore a grace tick that has been used.
            if (!_graceTickUsed)
            {
                _graceTickUsed = true;
                return;
            }

            if (!_taskRetried)
            {
                _taskRetried = true;
                DebugUtils.Log(_config, string.Format(StringTable.VehicleStopRetryLogFormat(), _vehicle.Handle) +
                    string.Format(StringTable.VehicleStopRetryDetailFormat(), _phase, taskStatus, _taskObserved));

                if (_phase == VehicleStopPhase.Approaching)
                {
                    BeginApproach(StringTable.VehicleStopRetryApproachReason(), true);
                    return;
                }

                // The departure reissue repeats the flight command from BeginDeparture with the
                // stored target, without recomputing it.
                PedVehicleTasks.FlyTo(Ped, _vehicle, _departureTarget, _cruiseSpeed, _departureTarget.Z);
                Function.Call(Hash.SET_PED_KEEP_TASK, Ped.Handle, true);
                ResetTaskTracking();
                return;
            }

            Fail(failReason + string.Format(StringTable.VehicleStopTaskLostFormat(), taskStatus));
        }

        /// <summary>
        /// Returns false only if a live crew member is outside this vehicle, so an empty crew
        /// returns true.
        /// </summary>
        private bool AreCrewAboard()
        {
            foreach (var crewPed in _crew)
            {
                if (crewPed != null && crewPed.Exists() && !crewPed.IsDead && !crewPed.IsInVehicle(_vehicle))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stores the reason in the last-status field for callers, and logs vehicle handle 0 when
        /// the vehicle is gone.
        /// </summary>
        private void Fail(string reason)
        {
            if (IsEnding() || IsCompleted())
            {
                return;
            }

            SetEnding(true);
            SetLastStatus(reason);
            Status = StringTable.VehicleStopFailedStatus();
            IsDone = true;
            DebugUtils.Log(
                _config,
                string.Format(StringTable.VehicleStopFailedLogFormat(), (_vehicle != null && _vehicle.Exists()) ? _vehicle.Handle : 0) +
                StringTable.LogSeparator() + reason);
        }

        /// <summary>
        /// Draws only in developer mode with gameplay blips on. It queries the height and task
        /// status again, separately from Process.
        /// </summary>
        private void DrawStopDebug()
        {
            if (_config == null || !_config.DeveloperMode || !_config.ShowGameplayBlips)
            {
                return;
            }

            DebugUtils.DrawSpot(_stopPosition, Color.MediumPurple, 0.8f);
            DebugUtils.DrawLine(_stopPosition, _stopPosition + Vector3.WorldUp * 6f, Color.MediumPurple);
            DebugUtils.DrawLine(_vehicle.Position, _stopPosition, Color.Yellow);

            var heightAboveGround = Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND, _vehicle.Handle);
            var taskStatus = Function.Call<int>(Hash.GET_SCRIPT_TASK_STATUS, Ped.Handle, FlightTaskHash);

            DebugUtils.DrawDebugText(
                Ped,
                string.Format(StringTable.VehicleStopDebugFormat(), _phase, GetPlanarDistance(_vehicle.Position, _stopPosition)) +
                string.Format(
                    StringTable.VehicleStopDebugDetailFormat(),
                    heightAboveGround,
                    _vehicle.Speed,
                    taskStatus),
                DebugColor,
                0f);
        }

        /// <summary>
        /// Horizontal distance that ignores Z: from (3, 4, 100) to (0, 0, 0) gives 5.
        /// </summary>
        private static float GetPlanarDistance(Vector3 a, Vector3 b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return (float)Math.Sqrt((dx * dx) + (dy * dy));
        }
    }
}
