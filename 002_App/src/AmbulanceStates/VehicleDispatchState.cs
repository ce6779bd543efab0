/*
 * Drives a vehicle and its driver to a destination, gets the crew out on foot, and hands off with
 * group speech. OnEnter picks a street point short of the destination on the vehicle's side and
 * issues a long-range drive task. Process runs each tick: first it waits in the Waiting phase
 * until the vehicle is close and nearly still, then it orders the crew out once and waits until
 * none remain inside. Callers read the outcome through IsDispatched on success, or IsFinished with
 * PendingMessage on failure; both paths set IsDone.
 */
using ActionDispatch;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AmbulanceStates
{
    internal sealed class VehicleDispatchState : StateBase
    {
        private readonly Vehicle _vehicle;
        private readonly List<Ped> _crew;
        private readonly Vector3 _destination;
        private readonly float _arrivalDistance;
        private readonly float _driveSpeed;
        private readonly int _drivingStyle;
        private readonly Config _config;
        private DispatchPhase _phase;
        private bool _crewOrderedOut;
        private bool _dispatched;
        private bool _finished;
        private string _pendingMessage;

        public VehicleDispatchState(Ped ped, int priority, Vehicle vehicle, IEnumerable<Ped> crew, Vector3 destination, float arrivalDistance, float driveSpeed, int drivingStyle, Config config)
            : base(ped, priority)
        {
            _vehicle = vehicle;
            // The crew is snapshotted once here, keeping only non-null peds that exist at
            // construction. A null sequence gives an empty crew.
            _crew = crew != null ? crew.Where(delegate (Ped item) { return item != null && item.Exists(); }).ToList() : new List<Ped>();
            _destination = destination;
            _arrivalDistance = arrivalDistance;
            _driveSpeed = driveSpeed;
            _drivingStyle = drivingStyle;
            _config = config;
        }

        public override string DisplayName
        {
            get
            {
                return StringTable.VehicleDispatchDisplayName();
            }
        }

        public override Color DebugColor
        {
            get
            {
                return Color.RoyalBlue;
            }
        }

        public override IReadOnlyCollection<int> OwnedCrewHandles
        {
            get
            {
                // Computed from the current crew list on every read, not cached.
                return InteractEngine.GTA.Fsm.StateBase.LiveHandles(_crew);
            }
        }

        public bool IsDispatched()
        {
            return _dispatched;
        }

        private void SetDispatched(bool value)
        {
            _dispatched = value;
        }

        public bool IsFinished()
        {
            return _finished;
        }

        private void SetFinished(bool value)
        {
            _finished = value;
        }

        public string PendingMessage()
        {
            return _pendingMessage;
        }

        private void SetPendingMessage(string value)
        {
            _pendingMessage = value;
        }

        public override void OnEnter()
        {
            this.BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            _vehicle.IsEngineRunning = true;
            _vehicle.IsSirenActive = true;

            // The offset points from the destination toward the vehicle in the ground plane. When
            // the vehicle is within 0.1 m of the destination horizontally the direction is
            // undefined, so RelativeRight is used instead.
            var offset = _vehicle.Position - _destination;
            offset.Z = 0f;
            if (offset.Length() < 0.1f)
            {
                offset = Vector3.RelativeRight;
            }
            else
            {
                offset.Normalize();
            }

            // Example: with an arrival distance of 20 and the vehicle due east of the destination,
            // the point is 12 m east of the destination, snapped to the nearest street. Before
            // snapping, that point lies inside the arrival radius that Process checks.
            var driveTarget = World.GetNextPositionOnStreet(
                _destination + (offset * (_arrivalDistance * 0.6f)),
                true);
            // A zero result is taken to mean no street was found. The fallback uses the full
            // arrival distance without street snapping, which is 20 m in the example above.
            if (driveTarget == Vector3.Zero)
            {
                driveTarget = _destination + (offset * _arrivalDistance);
            }

            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, Ped.Handle, _vehicle.Handle, driveTarget.X, driveTarget.Y, driveTarget.Z, _driveSpeed, _drivingStyle, 6.0f);

            this.Status = StringTable.VehicleDispatchDrivingStatus();
        }

        public override void Process()
        {
            // The state fails on any tick, in either phase, if the vehicle is missing, destroyed
            // or undriveable, or if the driver is missing or dead.
            if (_vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable || Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                SetFinished(true);
                SetPendingMessage(StringTable.VehicleDispatchInvalidReason());
                DebugUtils.Log(
                    _config,
                    string.Format(StringTable.VehicleDispatchFailedLogFormat(), _vehicle != null ? _vehicle.Handle : 0) +
                    string.Format(StringTable.VehicleDispatchFailedDetailFormat(), Ped != null ? Ped.Handle : 0, PendingMessage()));
                this.IsDone = true;
                return;
            }

            // Waiting is the en-route phase. It holds until the vehicle is within the arrival
            // distance and below speed 2. The switch to Driving happens once, so the siren and
            // arrival speech are not repeated and the distance check is skipped from then on.
            if (_phase == DispatchPhase.Waiting)
            {
                var distance = _vehicle.Position.DistanceTo(_destination);
                Status = string.Format(StringTable.VehicleDispatchDistanceFormat(), distance);

                if (distance > _arrivalDistance || _vehicle.Speed >= 2f)
                {
                    return;
                }

                _phase = DispatchPhase.Driving;
                CopArrivalSpeech.EnableSiren(_vehicle);
                CopArrivalSpeech.PlayArrivalSpeech(Ped, _config);
                DebugUtils.Log(_config, string.Format(StringTable.VehicleDispatchArrivedLogFormat(), _vehicle.Handle, _crew.Count, distance));
            }

            // Exit orders are issued only once. Crew who are already out, dead or in another
            // vehicle get no order.
            if (!_crewOrderedOut)
            {
                _crewOrderedOut = true;
                foreach (var crewPed in _crew)
                {
                    if (crewPed != null && crewPed.Exists() && !crewPed.IsDead && crewPed.IsInVehicle(_vehicle))
                    {
                        PedUtils.TaskLeaveVehicle(_config, crewPed, _vehicle, 0, StringTable.VehicleDispatchLeaveReason());
                        DebugUtils.Log(_config, string.Format(StringTable.VehicleDispatchLeaveLogFormat(), _vehicle.Handle, crewPed.Handle, crewPed.SeatIndex));
                    }
                }
            }

            // stillInVehicle counts live crew inside this vehicle; onFoot counts live crew in no
            // vehicle at all. Dead or vanished crew count toward neither, but progress shows them
            // as exited: with 3 crew, one dead and one still inside, progress reads 2 of 3.
            var stillInVehicle = _crew.Count(delegate (Ped crewPed) { return crewPed != null && crewPed.Exists() && !crewPed.IsDead && crewPed.IsInVehicle(_vehicle); });
            var onFoot = _crew.Count(delegate (Ped crewPed) { return crewPed != null && crewPed.Exists() && !crewPed.IsDead && !crewPed.IsInVehicle(); });
            Status = string.Format(StringTable.VehicleDispatchExitProgressFormat(), _crew.Count - stillInVehicle, _crew.Count);

            if (stillInVehicle != 0)
            {
                return;
            }

            // All crew are out of this vehicle but none are alive on foot, for example because
            // every crew member died or sits in another vehicle. No one is left to dispatch, so
            // the state fails.
            if (onFoot == 0)
            {
                SetFinished(true);
                SetPendingMessage(StringTable.VehicleDispatchNoCrewReason());
                DebugUtils.Log(_config, string.Format(StringTable.VehicleDispatchNoCrewLogFormat(), _vehicle.Handle, PendingMessage()));
                this.IsDone = true;
                return;
            }

            DebugUtils.Log(_config, string.Format(StringTable.VehicleDispatchDispatchedLogFormat(), _vehicle.Handle, onFoot));

            // The driver joins the speakers unless a crew entry already has the same handle, so
            // nobody is added twice.
            var speakers = new List<Ped>(_crew);
            if (Ped != null && Ped.Exists() && !speakers.Any(delegate (Ped speaker) { return speaker != null && speaker.Exists() && speaker.Handle == Ped.Handle; }))
            {
                speakers.Add(Ped);
            }

            CopArrivalSpeech.PlayGroupSpeech(speakers, _config);
            // Success is signalled only through the dispatched flag; the finished flag stays
            // false.
            SetDispatched(true);
            this.IsDone = true;
        }

        /// <summary>
        /// Waiting covers the drive to the destination, and Driving is set after arrival. Process
        /// only branches on Waiting.
        /// </summary>
        private enum DispatchPhase
        {
            Waiting,
            Driving
        }
    }
}
