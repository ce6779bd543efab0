/*
 * Walks a ped to a rear door of the interaction's transport vehicle and boards it there, holding
 * the door as a fallback, then runs an optional completion callback. Each Process tick first syncs
 * with the interaction's vehicle: a different vehicle picks a seat again and restarts at Drive,
 * and losing the vehicle drops back to Await. The steps then wait for a vehicle, walk to the
 * chosen door's position, wait on the suspect and the vehicle, and finally board. Finish runs once
 * the door ratio from the native exceeds DoorOpenRatio, and only then is the callback invoked.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;

namespace AmbulanceStates
{
    [StateAction("COP_PREPARE_TRANSPORT")]
    [EditorInfo("Cop Prepare Transport", "Police")]
    internal class PrepareTransportState : StateBase
    {
        /// <summary>
        /// Process can send any step back to Await, or restart Drive when the vehicle changes.
        /// </summary>
        private enum TransportStep
        {
            Await,
            Drive,
            Halt,
            Board
        }

        private const int LeftRearDoor = 2;

        private const int RightRearDoor = 3;

        /// <summary>
        /// Marks that neither rear door passed its checks; GetBoardPosition then falls back to a
        /// point offset from the vehicle.
        /// </summary>
        private const int NoDoor = 5;

        private const int SuspectTaskFlag = 120;

        /// <summary>
        /// How long Await waits before ending the state with no vehicle and no callback.
        /// </summary>
        private const int VehicleWaitMs = 60000;

        private const int WatchTimeoutMs = 60000;

        /// <summary>
        /// At each reissue PickSeat runs again, so the chosen door can change while the ped is
        /// walking.
        /// </summary>
        private const int MoveRetryMs = 2000;

        /// <summary>
        /// Arrival radius around the board position that ends Drive.
        /// </summary>
        private const float BoardDistance = 1.6f;

        /// <summary>
        /// Drive stops issuing moves while the vehicle is farther than this from the suspect.
        /// </summary>
        private const float MaxVehicleDistance = 40f;

        /// <summary>
        /// Within this distance of the suspect, Halt accepts the vehicle even if it is still
        /// moving.
        /// </summary>
        private const float NearbyDistance = 15f;

        /// <summary>
        /// Passed to the entry native, and also used as the local deadline before falling back to
        /// holding the door.
        /// </summary>
        private const int EntryTimeoutMs = 9000;

        private const float DoorOpenRatio = 0.75f;

        private const float EntrySpeed = 1.6f;

        /// <summary>
        /// Checked on the ped once it is inside the vehicle; while the check is false, the seating
        /// native is called again.
        /// </summary>
        private const int SeatedTaskId = 162;

        private const float LeaveDistance = 2.5f;

        /// <summary>
        /// Drive and Halt share _nextLogTime, so their repeated diagnostics stay at least this far
        /// apart.
        /// </summary>
        private const int LogIntervalMs = 5000;

        private static readonly Hash DoorAccessHash = (Hash)7232582464623474226L;

        /// <summary>
        /// Returns the Vector3 that GetBoardPosition walks the ped to for the chosen door index.
        /// </summary>
        private static readonly Hash DoorPositionHash = unchecked((Hash)(-4587152440445633117L));

        private readonly Ped _suspect;

        private readonly Interaction _interaction;

        private readonly Config _config;

        private readonly float _moveSpeed;

        private TransportStep _step;

        /// <summary>
        /// Compared with the interaction's vehicle by handle on each tick, so a replaced vehicle
        /// triggers a new seat pick.
        /// </summary>
        private Vehicle _vehicle;

        /// <summary>
        /// Door index 2 pairs with seat LeftRear and 3 with RightRear; PickSeat keeps these in step
        /// and GetBoardPosition relies on the pairing.
        /// </summary>
        private int _doorIndex = 2;

        private VehicleSeat _seat = VehicleSeat.LeftRear;

        /// <summary>
        /// Zero when there is no vehicle; recomputed on every PickSeat.
        /// </summary>
        private Vector3 _boardPosition;

        /// <summary>
        /// Start of the current step, used by the Await and Halt timeouts.
        /// </summary>
        private int _stepStartTime;

        private int _nextMoveTime;

        private int _entryStartTime;

        /// <summary>
        /// PickSeat clears both this flag and _holdingDoor, so a seat change restarts boarding from
        /// scratch.
        /// </summary>
        private bool _entryStarted;

        private bool _holdingDoor;

        /// <summary>
        /// Next time HoldDoorOpen may reissue the door native; 0 means immediately.
        /// </summary>
        private int _nextDoorTime;

        private int _nextLogTime;

        /// <summary>
        /// Invoked by Finish only.
        /// </summary>
        private Action _onComplete;

        public override string DisplayName => StringTable.bvT();

        public override Color DebugColor => Color.DarkOliveGreen;

        public override bool IsBlocking => true;

        /// <summary>
        /// moveSpeed is the speed passed to the move native during Drive.
        /// </summary>
        public PrepareTransportState(Ped ped, int priority, Ped suspect, Interaction interaction, Config config, float moveSpeed = 1.5f)
            : base(ped, priority)
        {
            _suspect = suspect;
            _interaction = interaction;
            _config = config;
            _moveSpeed = moveSpeed;
        }

        /// <summary>
        /// Only stamps the start time; the vehicle is picked up on the first Process call.
        /// </summary>
        public override void OnEnter()
        {
            _stepStartTime = Game.GameTime;
            Status = StringTable.bUd();
        }

        public override void Process()
        {
            // A missing or dead ped ends the state without Finish or the callback.
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }
            if (_interaction?.TransportVehicle != null && _interaction.TransportVehicle.Exists())
            {
                // A new or different vehicle resets the seat choice and restarts at Drive, even in
                // the middle of Board.
                if (_vehicle == null || _vehicle.Handle != _interaction.TransportVehicle.Handle)
                {
                    _vehicle = _interaction.TransportVehicle;
                    PickSeat();
                    _step = TransportStep.Drive;
                    _stepStartTime = Game.GameTime;
                }
            }
            else if (_step != TransportStep.Await)
            {
                // Losing the vehicle outside Await drops back to Await and restarts its timer;
                // when already in Await, the existing timer keeps running.
                _vehicle = null;
                _step = TransportStep.Await;
                _stepStartTime = Game.GameTime;
            }
            switch (_step)
            {
                case TransportStep.Await:
                    AwaitVehicle();
                    break;
                case TransportStep.Drive:
                    ApproachVehicle();
                    break;
                case TransportStep.Halt:
                    WatchVehicle();
                    break;
                case TransportStep.Board:
                    BoardSuspect();
                    break;
            }
        }

        /// <summary>
        /// Advances to Drive once a vehicle is held, or gives up after VehicleWaitMs. Example:
        /// entering Await at 10000 times out on the first tick after 70000.
        /// </summary>
        private void AwaitVehicle()
        {
            if (_vehicle != null && _vehicle.Exists())
            {
                PickSeat();
                _step = TransportStep.Drive;
                _stepStartTime = Game.GameTime;
            }
            else if (Game.GameTime - _stepStartTime > VehicleWaitMs)
            {
                DebugUtils.Log(_config, string.Format(StringTable.bvt(), Ped.Handle, VehicleWaitMs));
                IsDone = true;
            }
            else
            {
                Status = StringTable.bUd();
            }
        }

        private void ApproachVehicle()
        {
            // The vehicle is dropped here, but while the interaction still returns it, the next
            // Process reassigns it and goes back to Drive.
            if (!_vehicle.Exists() || !_vehicle.IsDriveable)
            {
                _vehicle = null;
                _step = TransportStep.Await;
                _stepStartTime = Game.GameTime;
            }
            else if (Ped.IsInVehicle())
            {
                // A ped already in any vehicle ends the state here without Finish or the callback.
                IsDone = true;
            }
            else if (_suspect != null && _suspect.Exists() && _vehicle.Position.DistanceTo(_suspect.Position) > MaxVehicleDistance)
            {
                // Only the status and a throttled log update here; no move is issued until the
                // vehicle is within MaxVehicleDistance of the suspect.
                Status = StringTable.bUh();
                if (Game.GameTime >= _nextLogTime)
                {
                    _nextLogTime = Game.GameTime + LogIntervalMs;
                    DebugUtils.Log(_config, string.Format(StringTable.bvU(), Ped.Handle, _vehicle.Handle, _vehicle.Position.DistanceTo(_suspect.Position), MaxVehicleDistance));
                }
            }
            else
            {
                float distance = Ped.Position.DistanceTo(_boardPosition);
                if (distance <= BoardDistance)
                {
                    // Clears the walk task on arrival so that Halt starts with the ped standing.
                    Ped.Task.ClearAll();
                    _step = TransportStep.Halt;
                    _stepStartTime = Game.GameTime;
                    Status = StringTable.bUi();
                }
                else
                {
                    if (Game.GameTime >= _nextMoveTime)
                    {
                        _nextMoveTime = Game.GameTime + MoveRetryMs;
                        // The seat is picked again before each move, so the destination follows
                        // any change in which door passes.
                        PickSeat();
                        Function.Call((Hash)1572784988947265811L, new InputArgument[9]
                        {
                            Ped.Handle,
                            _boardPosition.X,
                            _boardPosition.Y,
                            _boardPosition.Z,
                            _moveSpeed,
                            -1,
                            0.5f,
                            true,
                            0f
                        });
                    }
                    Status = string.Format(StringTable.bvu(), distance);
                }
            }
        }

        /// <summary>
        /// Boards when the suspect is alive and passes the SuspectTaskFlag check, and the vehicle
        /// is either below speed 1 or within NearbyDistance of the suspect. After 60000 ms in Halt
        /// it boards anyway and logs which conditions were still unmet.
        /// </summary>
        private void WatchVehicle()
        {
            if (!_vehicle.Exists())
            {
                _vehicle = null;
                _step = TransportStep.Await;
                _stepStartTime = Game.GameTime;
                return;
            }
            bool stopped = _vehicle.Speed < 1f;
            bool nearby = _suspect != null && _suspect.Exists() && _vehicle.Position.DistanceTo(_suspect.Position) < NearbyDistance;
            bool suspectReady = _suspect != null && _suspect.Exists() && !_suspect.IsDead && Function.Call<bool>((Hash)9143768600959694099L, new InputArgument[3] { _suspect.Handle, SuspectTaskFlag, true });
            if (suspectReady && (stopped || nearby))
            {
                _step = TransportStep.Board;
            }
            else if (Game.GameTime - _stepStartTime > 60000)
            {
                DebugUtils.Log(_config, string.Format(StringTable.bvV(), Ped.Handle, suspectReady, nearby));
                _step = TransportStep.Board;
            }
            else
            {
                Status = (suspectReady ? StringTable.bUh() : StringTable.bvv());
                if (Game.GameTime >= _nextLogTime)
                {
                    _nextLogTime = Game.GameTime + LogIntervalMs;
                    DebugUtils.Log(_config, string.Format(StringTable.bvW(), Ped.Handle, suspectReady, stopped, nearby, _doorIndex, _seat));
                }
            }
        }

        /// <summary>
        /// Checks run in order on each tick: a door past DoorOpenRatio finishes; a door already
        /// held stays held; a usable seat is tried for entry; otherwise the door is held. Once
        /// holding, Board ends only through the ratio check, a missing vehicle, or the vehicle sync
        /// in Process.
        /// </summary>
        private void BoardSuspect()
        {
            if (_vehicle == null || !_vehicle.Exists())
            {
                Ped.Task.ClearAll();
                IsDone = true;
                return;
            }
            if (Function.Call<float>(unchecked((Hash)(-126210560479777835L)), new InputArgument[2] { _vehicle.Handle, _doorIndex }) > DoorOpenRatio)
            {
                Finish();
            }
            else if (_holdingDoor)
            {
                HoldDoorOpen();
            }
            else if (_doorIndex != NoDoor && _seat != VehicleSeat.None)
            {
                // If the ped is more than 2.5 units from the door before entry has started, it
                // holds the door instead of trying to enter.
                if (!_entryStarted && Ped.Position.DistanceTo(_boardPosition) > 2.5f)
                {
                    DebugUtils.Log(_config, string.Format(StringTable.bvw(), Ped.Handle, Ped.Position.DistanceTo(_boardPosition), _doorIndex));
                    HoldDoorOpen();
                }
                else
                {
                    if (!_entryStarted)
                    {
                        _entryStarted = true;
                        _entryStartTime = Game.GameTime;
                        // Issued once per entry attempt with the seat cast to int; PickSeat clears
                        // _entryStarted, so a seat change allows a new attempt.
                        Function.Call(unchecked((Hash)(-7613456487250616222L)), new InputArgument[5]
                        {
                            Ped.Handle,
                            _vehicle.Handle,
                            EntryTimeoutMs,
                            (int)_seat,
                            EntrySpeed
                        });
                        DebugUtils.Log(_config, string.Format(StringTable.bvX(), Ped.Handle, _doorIndex, _seat, _vehicle.Handle));
                    }
                    if (Ped.IsInVehicle(_vehicle))
                    {
                        // Repeats on every tick while the SeatedTaskId check stays false.
                        if (!Function.Call<bool>(unchecked((Hash)(-5731389963444272811L)), new InputArgument[2] { Ped.Handle, SeatedTaskId }))
                        {
                            Function.Call(unchecked((Hash)(-3180721793039024638L)), new InputArgument[3] { Ped.Handle, _vehicle.Handle, 0 });
                            DebugUtils.Log(_config, string.Format(StringTable.bvx(), Ped.Handle));
                        }
                        Status = StringTable.bvY();
                    }
                    else if (Game.GameTime - _entryStartTime > EntryTimeoutMs)
                    {
                        DebugUtils.Log(_config, string.Format(StringTable.bvy(), Ped.Handle, _doorIndex));
                        HoldDoorOpen();
                    }
                    else
                    {
                        Status = StringTable.buA();
                    }
                }
            }
            else
            {
                HoldDoorOpen();
            }
        }

        /// <summary>
        /// The first call clears tasks and zeroes the timer, so the door native fires on that same
        /// tick and then every 500 ms. Example: a first call at 20000 fires again at 20500 or
        /// later.
        /// </summary>
        private void HoldDoorOpen()
        {
            if (!_holdingDoor)
            {
                Ped.Task.ClearAll();
                _holdingDoor = true;
                _nextDoorTime = 0;
            }
            if (_vehicle != null && _vehicle.Exists() && Game.GameTime >= _nextDoorTime)
            {
                _nextDoorTime = Game.GameTime + 500;
                Function.Call((Hash)8963811182594345058L, new InputArgument[4]
                {
                    _vehicle.Handle,
                    _doorIndex,
                    false,
                    true
                });
            }
            Status = StringTable.buA();
        }

        /// <summary>
        /// Calls the door native with a false last flag, where HoldDoorOpen passes true. The
        /// callback is taken and cleared before it is invoked, so a second Finish would find
        /// nothing to run.
        /// </summary>
        private void Finish()
        {
            Ped.Task.ClearAll();
            if (_vehicle != null && _vehicle.Exists())
            {
                Function.Call((Hash)8963811182594345058L, new InputArgument[4]
                {
                    _vehicle.Handle,
                    _doorIndex,
                    false,
                    false
                });
            }
            Status = StringTable.bvZ();
            IsDone = true;
            Action onComplete = GetOnComplete();
            SetOnComplete(null);
            onComplete?.Invoke();
        }

        /// <summary>
        /// Resets the boarding flags first, so a changed seat restarts entry. With no vehicle it
        /// returns early, with seat None, door 1 and a zero board position. Example: if only the
        /// right rear passes both checks, the result is seat RightRear and door 3.
        /// </summary>
        private void PickSeat()
        {
            _entryStarted = false;
            _holdingDoor = false;
            _nextDoorTime = 0;
            if (_vehicle == null || !_vehicle.Exists())
            {
                _seat = VehicleSeat.None;
                _doorIndex = 1;
                _boardPosition = Vector3.Zero;
                return;
            }
            // Seat usability is checked with 1 and 2 while door access uses door indices 2 and 3;
            // left rear is preferred when both pass.
            bool leftRearUsable = Function.Call<bool>((Hash)2498470473267324521L, new InputArgument[2] { _vehicle.Handle, 1 });
            bool rightRearUsable = Function.Call<bool>((Hash)2498470473267324521L, new InputArgument[2] { _vehicle.Handle, 2 });
            if (leftRearUsable && Function.Call<bool>((Hash)7232582464623474226L, new InputArgument[2] { _vehicle.Handle, LeftRearDoor }))
            {
                _seat = VehicleSeat.LeftRear;
                _doorIndex = LeftRearDoor;
            }
            else if (rightRearUsable && Function.Call<bool>((Hash)7232582464623474226L, new InputArgument[2] { _vehicle.Handle, RightRearDoor }))
            {
                _seat = VehicleSeat.RightRear;
                _doorIndex = RightRearDoor;
            }
            else
            {
                _seat = VehicleSeat.None;
                _doorIndex = NoDoor;
            }
            _boardPosition = GetBoardPosition();
        }

        /// <summary>
        /// With NoDoor, falls back to a point 1.8 units back along the vehicle's local Y axis.
        /// </summary>
        private Vector3 GetBoardPosition()
        {
            if (_doorIndex != NoDoor)
            {
                return Function.Call<Vector3>(DoorPositionHash, new InputArgument[2] { _vehicle.Handle, _doorIndex });
            }
            return _vehicle.GetOffsetPosition(new Vector3(0f, -1.8f, 0f));
        }

        /// <summary>
        /// Finish reads the callback through this getter and then clears it with
        /// SetOnComplete(null).
        /// </summary>
        public Action GetOnComplete()
        {
            return _onComplete;
        }

        public void SetOnComplete(Action value)
        {
            _onComplete = value;
        }
    }
}
