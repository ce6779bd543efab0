/*
 * Gets a target ped out of a vehicle and escorts it to a guard destination, moving through the
 * stages SeatCheck, Approach, Seated, Align and Arrive, one step per Process call. The follower
 * first leaves any vehicle it is in, then walks to a rear entry point of the target's vehicle and
 * keeps tasking the target to leave. When the target is out, it lines up with it through
 * AlignmentController and PedAligner and walks to the destination, finishing when both peds are
 * close to it. Time fields gate re-tasking to once every 2 to 2.5 seconds. The state ends early if
 * either ped is gone or dead.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace AmbulanceStates
{
    internal class VehicleEntryState : StateBase
    {
        /// <summary>
        /// Native hashes called on the vehicle handle: the first returns a world position for an
        /// entry index, the second a bool for a door index.
        /// </summary>
        private static readonly GTA.Native.Hash EntryPointPositionHash = (GTA.Native.Hash)0xC0572928C0ABFDA3;
        private static readonly GTA.Native.Hash DoorValidHash = (GTA.Native.Hash)0x645F4B6E8499F632;
        /// <summary>
        /// Offset from the follower passed to TASK_FOLLOW_TO_OFFSET_OF_ENTITY when alignment fails,
        /// so the target trails the follower.
        /// </summary>
        private static readonly Vector3 RearLeftSeatGetInSynthesisOffset = new Vector3(0.35f, -0.9f, 0f);

        private const int RearLeftDoor = 2;
        private const int FallbackEntryPoint = 1;
        private const int RearRightDoor = 3;
        private const int TrunkDoor = 5;
        /// <summary>
        /// In vehicle-local space, X below -0.2 counts as the left side and above 0.2 as the right
        /// side; entry points inside that band are rejected.
        /// </summary>
        private const float SideThreshold = 0.2f;
        private const float SideOffsetX = 1.2f;
        private const float SideOffsetY = -0.5f;
        private const float RearOffsetY = -1.8f;
        private const float ArriveRadius = 1.8f;
        /// <summary>
        /// The next allowed game times for re-tasking are stored in _approachTimer, _arriveTimer
        /// and _exitRequestTimer. They start at 0, so the first check in each stage fires at once.
        /// </summary>
        private const int ApproachRetaskMs = 2500;
        private const int ArriveRetaskMs = 2500;
        private const int ExitRequestMs = 2000;
        private const float MoveSpeed = 1f;
        private const float FollowSpeed = 1.2f;
        private const float DoorReachRadius = 1.6f;
        private const float StoppedSpeed = 0.1f;

        /// <summary>
        /// Starts at SeatCheck as the default enum value. Align can send the flow back to Seated if
        /// the target is in the vehicle again.
        /// </summary>
        private enum Stage
        {
            SeatCheck,
            Approach,
            Seated,
            Align,
            Arrive
        }

        private readonly Ped _target;
        private readonly Vehicle _vehicle;
        private readonly Vector3 _guardDestination;
        private readonly float _guardHeading;
        private readonly Config _config;
        private Stage _currentState;
        /// <summary>
        /// Defaults to the left rear seat. It is replaced by the target's actual seat only when
        /// OnEnter finds the target inside the given vehicle.
        /// </summary>
        private VehicleSeat _targetSeat = VehicleSeat.LeftRear;
        private int _approachTimer;
        private int _exitRequestTimer;
        private int _arriveTimer;
        private bool _exitRequestLogged;
        private AlignmentController _alignment;
        private PedAligner _aligner;
        /// <summary>
        /// Set when the aligner reports failure. Escorting then also tasks the target to follow the
        /// follower, and the controller is no longer reset each tick.
        /// </summary>
        private bool _alignFailed;

        public override string DisplayName
        {
            get { return StringTable.VehicleEntryTitle(); }
        }

        public override Color DebugColor
        {
            get { return Color.CornflowerBlue; }
        }

        private bool HasVehicle()
        {
            return _vehicle != null && _vehicle.Exists();
        }

        public VehicleEntryState(Ped follower, int hash, Ped target, Vehicle vehicle, Vector3 guardDestination, float guardHeading, Config config)
            : base(follower, hash)
        {
            _target = target;
            _vehicle = vehicle;
            _guardDestination = guardDestination;
            _guardHeading = guardHeading;
            _config = config;
        }

        public override void OnEnter()
        {
            BlockPermanentEventsForState();
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);

            // The seat is read once on entry. TryGetDoorPosition uses it to choose the right or
            // left rear door.
            if (_target != null && _target.Exists() && HasVehicle() && _target.IsInVehicle(_vehicle))
            {
                _targetSeat = _target.SeatIndex;
            }

            // Only the leave request is issued here; SeatCheck waits in Process until the ped is
            // actually out.
            if (Ped.IsInVehicle())
            {
                Ped.Task.LeaveVehicle(LeaveVehicleFlags.None);
                Status = StringTable.LeavingVehicleStatus();
            }

            DebugUtils.Log(
                _config,
                string.Format(StringTable.VehicleEntryStartLog(), Ped.Handle, _target?.Handle) +
                StringTable.VehicleEntryVehicleLabel() +
                (HasVehicle() ? ((VehicleHash)_vehicle.Model.Hash).ToString() : StringTable.TextSlot104()) +
                StringTable.TextSlot137() +
                string.Format(StringTable.VehicleEntrySeatLog(), _targetSeat, _guardDestination.X, _guardDestination.Y));
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            // Either ped missing or dead ends the state without setting a status or writing a log.
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                IsDone = true;
                return;
            }

            switch (_currentState)
            {
                case Stage.SeatCheck:
                    CheckOwnSeat();
                    break;
                case Stage.Approach:
                    ApproachDoor();
                    break;
                case Stage.Seated:
                    RequestTargetExit();
                    break;
                case Stage.Align:
                    AlignWithTarget();
                    break;
                case Stage.Arrive:
                    EscortToDestination();
                    break;
            }
        }

        private void CheckOwnSeat()
        {
            // The stage stays here while the ped is in any vehicle or task 162 reports active for
            // it, and moves to Approach only when neither holds.
            bool exitTaskActive = GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 162);
            if (Ped.IsInVehicle() || exitTaskActive)
            {
                Status = StringTable.LeavingVehicleStatus();
                LogProgress(string.Format(StringTable.StillLeavingVehicleFormat(), Ped.IsInVehicle(), exitTaskActive));
                return;
            }

            _currentState = Stage.Approach;
        }

        private void ApproachDoor()
        {
            // If the target is already out, or the vehicle is gone, the state skips the door walk
            // and goes straight to alignment.
            if (!HasVehicle() || !_target.IsInVehicle(_vehicle))
            {
                BeginAlignment();
                return;
            }

            Vector3 doorPosition;
            string doorSource;
            if (!TryGetDoorPosition(out doorPosition, out doorSource))
            {
                DebugUtils.Log(_config, string.Format(StringTable.NoDoorPositionLog(), Ped.Handle));
                _currentState = Stage.Seated;
                return;
            }

            float distance = Ped.Position.DistanceTo(doorPosition);
            bool stopped = Ped.Speed <= StoppedSpeed;
            // The door counts as reached only when the ped is within 1.6 m and nearly still (speed
            // at most 0.1). Being within 1.6 m while still walking keeps the stage.
            if (distance <= DoorReachRadius && stopped)
            {
                DebugUtils.Log(
                    _config,
                    string.Format(StringTable.DoorReachedLog(), Ped.Handle, doorSource) +
                    string.Format(StringTable.DistanceSpeedLog(), distance, Ped.Speed));
                _currentState = Stage.Seated;
                return;
            }

            if (Game.GameTime >= _approachTimer)
            {
                _approachTimer = Game.GameTime + ApproachRetaskMs;
                // The heading comes from the vector from the door to the vehicle, so the ped ends
                // up facing the vehicle.
                float heading = GTA.Native.Function.Call<float>(
                    GTA.Native.Hash.GET_HEADING_FROM_VECTOR_2D,
                    _vehicle.Position.X - doorPosition.X,
                    _vehicle.Position.Y - doorPosition.Y);
                GTA.Native.Function.Call(
                    GTA.Native.Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    Ped.Handle, doorPosition.X, doorPosition.Y, doorPosition.Z,
                    MoveSpeed, -1, DoorReachRadius, 0, heading);
                Status = StringTable.MovingToDoorStatus();
            }

            LogProgress(string.Format(StringTable.ApproachDoorProgress(), doorSource, distance, Ped.Speed));
        }

        /// <summary>
        /// Picks the walk target in fallback order: the spot 1.8 m behind the vehicle if the side
        /// door is invalid but the trunk door is valid, then the entry point matching the door,
        /// then entry index 1 (left side only), and finally a fixed side offset. Once the vehicle
        /// exists, every path returns true.
        /// </summary>
        private bool TryGetDoorPosition(out Vector3 position, out string source)
        {
            position = Vector3.Zero;
            source = StringTable.TextSlot104();
            if (!HasVehicle())
            {
                return false;
            }

            // The right rear seat maps to door 3, and any other seat to door 2.
            int door = _targetSeat == VehicleSeat.RightRear ? RearRightDoor : RearLeftDoor;
            bool hasSideDoor = GTA.Native.Function.Call<bool>(DoorValidHash, _vehicle.Handle, door);
            bool hasTrunkDoor = GTA.Native.Function.Call<bool>(DoorValidHash, _vehicle.Handle, TrunkDoor);
            if (!hasSideDoor && hasTrunkDoor)
            {
                position = _vehicle.GetOffsetPosition(new Vector3(0f, RearOffsetY, 0f));
                source = StringTable.RearDoorSource();
                return true;
            }

            bool leftSide = door == RearLeftDoor;
            if (TryGetEntryPoint(door, leftSide, out position))
            {
                source = StringTable.EntryPointSource();
                return true;
            }

            if (leftSide && TryGetEntryPoint(FallbackEntryPoint, true, out position))
            {
                source = StringTable.FallbackEntryPointSource();
                return true;
            }

            // This last fallback is 1.2 m out to the chosen side and 0.5 m back from the vehicle
            // origin, e.g. (-1.2, -0.5, 0) for the left.
            position = _vehicle.GetOffsetPosition(new Vector3(leftSide ? -SideOffsetX : SideOffsetX, SideOffsetY, 0f));
            source = StringTable.SideOffsetSource();
            return true;
        }

        /// <summary>
        /// The entry point is accepted only when it is non-zero and lies on the expected side. For
        /// example, a local X of -0.9 passes for the left side, while 0.1 fails for the right side
        /// because it is not above 0.2.
        /// </summary>
        private bool TryGetEntryPoint(int entryIndex, bool leftSide, out Vector3 position)
        {
            position = GTA.Native.Function.Call<Vector3>(EntryPointPositionHash, _vehicle.Handle, entryIndex);
            if (position == Vector3.Zero)
            {
                return false;
            }

            // The world position is converted back into vehicle-local coordinates so the side test
            // works whatever the vehicle's heading.
            Vector3 local = GTA.Native.Function.Call<Vector3>(
                GTA.Native.Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS,
                _vehicle.Handle, position.X, position.Y, position.Z);
            if (!leftSide)
            {
                return local.X > SideThreshold;
            }

            return local.X < -SideThreshold;
        }

        private void RequestTargetExit()
        {
            if (!HasVehicle() || !_target.IsInVehicle(_vehicle))
            {
                BeginAlignment();
                return;
            }

            // The leave request is re-sent every 2 s until the target is out of the vehicle, and
            // it is logged only the first time.
            if (Game.GameTime >= _exitRequestTimer)
            {
                _exitRequestTimer = Game.GameTime + ExitRequestMs;
                GTA.Native.Function.Call(GTA.Native.Hash.TASK_LEAVE_VEHICLE, _target.Handle, _vehicle.Handle, 0);
                Status = StringTable.RequestingExitStatus();
                if (!_exitRequestLogged)
                {
                    _exitRequestLogged = true;
                    DebugUtils.Log(
                        _config,
                        string.Format(StringTable.ExitRequestLog(), Ped.Handle, _target.Handle) +
                        string.Format(StringTable.ExitRequestDetailLog(), _target.IsPlayer, _targetSeat));
                }
            }

            bool exitTaskActive = GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_IS_TASK_ACTIVE, _target.Handle, 162);
            LogProgress(string.Format(StringTable.ExitRequestProgress(), _targetSeat, exitTaskActive));
        }

        /// <summary>
        /// A new controller is built on each entry into Align, because leaving Align drops the old
        /// one.
        /// </summary>
        private void BeginAlignment()
        {
            _alignment = new AlignmentController(Ped, _target);
            _aligner = _alignment.GetAligner();
            _currentState = Stage.Align;
            Status = StringTable.AligningStatus();
        }

        private void AlignWithTarget()
        {
            // If the target is in the vehicle again, the current controller is advanced and
            // dropped, and the flow returns to Seated to request the exit again.
            if (HasVehicle() && _target.IsInVehicle(_vehicle))
            {
                _alignment?.Advance();
                _alignment = null;
                _aligner = null;
                _currentState = Stage.Seated;
                return;
            }

            // A Moving result only reports distance. Failed switches to an unaligned escort. Any
            // other result resets the controller and waits until IsAligned holds.
            PedAligner.Status alignStatus = _aligner.Update();
            if (alignStatus == PedAligner.Status.Moving)
            {
                Status = string.Format(StringTable.AlignDistanceStatus(), _aligner.DistanceToSpot);
                LogProgress(string.Format(StringTable.AlignDistanceProgress(), _aligner.DistanceToSpot));
                return;
            }

            if (alignStatus == PedAligner.Status.Failed)
            {
                _alignFailed = true;
                _alignment.Advance();
                GTA.UI.Screen.ShowSubtitle(
                    LocalizationUtils.Pick(StringTable.AlignFailedSubtitle(), StringTable.AlignFailedSubtitleAlternate(), _config?.Language),
                    2500);
                DebugUtils.Log(
                    _config,
                    string.Format(StringTable.AlignFailedLog(), Ped.Handle, _target.Handle) +
                    _aligner.FailureReason +
                    StringTable.AlignFailedLogSuffix());
                _currentState = Stage.Arrive;
                // Resetting the timer to 0 makes the first Arrive tick issue the walk task at
                // once.
                _arriveTimer = 0;
                return;
            }

            _alignment.Reset();
            if (!_alignment.IsAligned())
            {
                Status = StringTable.AligningStatus();
                LogProgress(StringTable.WaitingForAlignmentProgress());
                return;
            }

            DebugUtils.Log(_config, string.Format(StringTable.AlignedLog(), Ped.Handle, _target.Handle));
            _currentState = Stage.Arrive;
            _arriveTimer = 0;
        }

        private void EscortToDestination()
        {
            float distance = Ped.Position.DistanceTo(_guardDestination);
            // After a failure, the controller was already advanced in AlignWithTarget, so it is no
            // longer reset here.
            if (!_alignFailed)
            {
                _alignment?.Reset();
            }

            // Both peds must be near the destination: the follower within 1.8 m and the target
            // within 3.3 m. With the follower at 1.0 m and the target at 4 m, the escort goes on
            // and is re-tasked.
            if (distance <= ArriveRadius)
            {
                if (_target.Position.DistanceTo(_guardDestination) <= 3.3f)
                {
                    Status = StringTable.ArrivedStatus();
                    DebugUtils.Log(_config, string.Format(StringTable.ArrivedLog(), Ped.Handle, _target.Handle));
                    IsDone = true;
                    return;
                }
            }

            if (Game.GameTime >= _arriveTimer)
            {
                _arriveTimer = Game.GameTime + ArriveRetaskMs;
                GTA.Native.Function.Call(
                    GTA.Native.Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    Ped.Handle, _guardDestination.X, _guardDestination.Y, _guardDestination.Z,
                    MoveSpeed, -1, ArriveRadius, 0, _guardHeading);
                // In the failure case the target is also re-tasked every 2.5 s to follow the
                // follower at the synthesis offset at speed 1.2.
                if (_alignFailed)
                {
                    GTA.Native.Function.Call(
                        GTA.Native.Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY,
                        _target.Handle, Ped.Handle,
                        RearLeftSeatGetInSynthesisOffset.X, RearLeftSeatGetInSynthesisOffset.Y, RearLeftSeatGetInSynthesisOffset.Z,
                        FollowSpeed, -1, 1f, true);
                }
            }

            Status = string.Format(StringTable.EscortDistanceStatus(), distance);
            LogProgress(string.Format(StringTable.EscortProgress(), distance, _target.Position.DistanceTo(Ped.Position)));
        }

        public override void OnExit()
        {
            // Advancing a controller still held here covers exits from Align or Arrive. The ped's
            // temporary event blocking is turned off only if the ped still exists.
            _alignment?.Advance();
            if (Ped != null && Ped.Exists())
            {
                GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
            }
        }

        /// <summary>
        /// Builds a key from the follower's handle and passes it to DebugUtils.LogState with the
        /// current stage and the detail text.
        /// </summary>
        private void LogProgress(string detail)
        {
            DebugUtils.LogState(
                _config,
                string.Format(StringTable.VehicleEntryStateKey(), Ped.Handle),
                string.Format(StringTable.VehicleEntryStateLog(), Ped.Handle, _currentState, detail));
        }
    }
}
