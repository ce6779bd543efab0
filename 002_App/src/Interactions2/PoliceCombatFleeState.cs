/*
 * Drives one police ped through a flee sequence that Process ticks: find or join a vehicle, walk
 * to it, get in, optionally wait for crew mates, then drive toward a road node far from the
 * target. Any failure switches the ped to fleeing on foot. The static _records list is shared by
 * every instance. Peds with the same persona id can therefore take seats in a vehicle another ped
 * already claimed, and FindVehicle skips vehicles listed there. OnEnter must run first, because it
 * sets the phase, the timers and the flee destination that every tick method reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions2
{
    /// <summary>
    /// Flee state for police leaving a fight: the ped walks to a free nearby
    /// vehicle (or joins a crew vehicle claimed by a ped with the same crew tag),
    /// waits for the crew to board while honking, then drives to a road node
    /// far away from the target. When anything fails the ped flees on foot.
    /// </summary>
    internal class PoliceCombatFleeState : StateBase
    {
        private Ped _target;
        private Vehicle _vehicle;
        private readonly string _personaId;
        private readonly InteractV.Configuration.Config _config;
        /// <summary>
        /// Crew record this ped created as driver or joined as passenger; null when the ped started
        /// out already driving or found no vehicle.
        /// </summary>
        private FleeRecord _record;
        private Phase2 _phase;
        /// <summary>
        /// Game time the current phase started; EnterVehicle and DriveAway reset it, and the
        /// approach and enter timeouts are measured from it.
        /// </summary>
        private int _phaseStart;
        /// <summary>
        /// Next game time at which stuck detection samples a position; the approach check (every
        /// 700 ms) and the drive check (every 1000 ms) share it.
        /// </summary>
        private int _nextProgressCheck;
        private int _nextRedriveTime;
        /// <summary>
        /// Last game time the ped or vehicle was seen to move past the progress threshold.
        /// </summary>
        private int _lastProgressTime;
        private Vector3 _fleeDestination;
        /// <summary>
        /// These issued flags keep each task from being re-sent every tick; clearing one makes the
        /// next tick issue that task again.
        /// </summary>
        private bool _approachIssued;
        private bool _enterIssued;
        private bool _driveIssued;
        private bool _fleeIssued;
        /// <summary>
        /// Earliest game time at which the enter task for a two-wheeled vehicle may be sent again.
        /// </summary>
        private int _enterRetryTime;
        private int _nextHornTime;

        private const int ApproachTimeoutMs = 12000;
        private const int EnterTimeoutMs = 7000;
        private const int TwoWheelEnterTimeoutMs = 22000;
        private const int EnterRetryDelayMs = 2500;
        private const int DriveStyleFlags = 786468;

        public override string DisplayName { get { return StringTable.PooledText12909(); } }

        public override Color DebugColor { get { return Color.DarkRed; } }

        /// <summary>
        /// Seat this ped will enter: Driver for a vehicle it claims itself, or the seat ClaimSeat
        /// grants when it joins a crew.
        /// </summary>
        private VehicleSeat _seat = VehicleSeat.Driver;
        private Vector3 _lastPedPosition = Vector3.Zero;
        private Vector3 _lastVehiclePosition = Vector3.Zero;

        /// <summary>
        /// With this constructor the persona id and config stay null, so TryJoinCrew returns false
        /// and the config values fall back to their defaults (25 s crew wait, 2 to 5 s horn
        /// interval).
        /// </summary>
        public PoliceCombatFleeState(Ped creator, int maxDuration, Ped target)
            : base(creator, maxDuration)
        {
            _target = target;
        }

        public PoliceCombatFleeState(Ped creator, int maxDuration, Ped target, string personaId, InteractV.Configuration.Config config)
            : base(creator, maxDuration)
        {
            _target = target;
            _personaId = personaId;
            _config = config;
        }

        public override void OnEnter()
        {
            Status = StringTable.PooledText12910();
            _phase = Phase2.Approach;
            _phaseStart = Game.GameTime;
            _nextProgressCheck = Game.GameTime + 600;
            _lastProgressTime = Game.GameTime;
            _lastPedPosition = Ped.Position;
            _lastVehiclePosition = Vector3.Zero;
            _approachIssued = false;
            _enterIssued = false;
            _driveIssued = false;
            _fleeIssued = false;

            Vector3 away;
            if (_target != null && _target.Exists())
            {
                // Unit vector from the target toward the ped, so the destination lies straight
                // away from the target.
                away = (Ped.Position - _target.Position).Normalized;
            }
            else
            {
                away = Vector3.RandomXY();
            }
            // Example: a ped at (0,0,0) with the target at (10,0,0) gives away = (-1,0,0) and a
            // raw destination of (-500,0,0).
            _fleeDestination = Ped.Position + away * 500f;

            OutputArgument node = new OutputArgument();
            // Snaps the point to the nearest vehicle node so the drive task gets a road
            // destination; if the call returns false, the raw point is kept.
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, _fleeDestination.X, _fleeDestination.Y, _fleeDestination.Z, node, 1, 3f, 0))
            {
                _fleeDestination = node.GetResult<Vector3>();
            }

            // A ped already in the driver seat skips the search and creates no crew record, so it
            // never waits for crew.
            if (Ped.IsInVehicle() && Ped.CurrentVehicle != null && Ped.CurrentVehicle.Exists() && Ped.CurrentVehicle.IsDriveable && Ped.SeatIndex == VehicleSeat.Driver)
            {
                _vehicle = Ped.CurrentVehicle;
                DriveAway();
                return;
            }

            // Stale records are removed before TryJoinCrew and FindVehicle read the shared list.
            PruneRecords();
            if (!TryJoinCrew())
            {
                _vehicle = FindVehicle();
                if (_vehicle != null)
                {
                    _vehicle.LockStatus = VehicleLockStatus.Unlocked;
                    _seat = VehicleSeat.Driver;
                    // Claiming a vehicle publishes it to the shared list: IsClaimed keeps other
                    // fleeing peds from taking it as their own, and ExpiryTime caps how long this
                    // driver waits for crew.
                    _record = new FleeRecord
                    {
                        CrewTag = _personaId,
                        Vehicle = _vehicle,
                        PedHandle = Ped.Handle,
                        ExpiryTime = Game.GameTime + (_config?.PoliceCombatFleeCrewWaitMs ?? 25000)
                    };
                    // Records the driver in the seat map; IsCrewStillBoarding skips the ped's own
                    // handle, so this entry never holds the vehicle.
                    _record.SeatOccupants[(int)VehicleSeat.Driver] = Ped.Handle;
                    _records.Add(_record);
                }
            }

            if (_vehicle == null)
            {
                // End only switches to the on-foot flee phase; the state is not finished until
                // TickEnded sets IsDone.
                End(StringTable.PooledText12911());
                return;
            }

            WalkToVehicle();
        }

        /// <summary>
        /// Phases map to tick methods: Ride is the driver waiting for crew, DriveAwayPhase is the
        /// passenger ride, and Follow is the active drive.
        /// </summary>
        public override void Process()
        {
            switch (_phase)
            {
                case Phase2.Approach:
                    TickApproach();
                    break;
                case Phase2.Enter:
                    TickEnter();
                    break;
                case Phase2.Ride:
                    TickWaitForCrew();
                    break;
                case Phase2.DriveAwayPhase:
                    TickPassenger();
                    break;
                case Phase2.Follow:
                    TickDrive();
                    break;
                case Phase2.Ended:
                    TickEnded();
                    break;
            }
        }

        /// <summary>
        /// Walks the ped to the vehicle and hands over to entry within 4 m. It falls back to the
        /// on-foot flee when no replacement vehicle exists, the vehicle is over 65 m away, progress
        /// stalls, or 12 s pass since _phaseStart.
        /// </summary>
        private void TickApproach()
        {
            // If the ped got into some drivable vehicle on the way, it drives that vehicle from
            // the driver seat. Otherwise it is told to get out unless native task 162 is already
            // active, and the method waits.
            if (Ped.IsInVehicle() && Ped.CurrentVehicle != null && Ped.CurrentVehicle.Exists() && Ped.CurrentVehicle.IsDriveable)
            {
                Vehicle current = Ped.CurrentVehicle;
                if (Ped.SeatIndex == VehicleSeat.Driver)
                {
                    _vehicle = current;
                    DriveAway();
                    return;
                }
                if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 162))
                {
                    Ped.Task.LeaveVehicle(current, LeaveVehicleFlags.None);
                }
                Status = StringTable.PooledText12912();
                return;
            }

            // A replacement vehicle restarts the walk and the stuck timer, but not the phase
            // timeout.
            if (_vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable)
            {
                _vehicle = FindVehicle();
                if (_vehicle == null)
                {
                    End(StringTable.PooledText12913());
                    return;
                }
                _approachIssued = false;
                _enterIssued = false;
                _lastPedPosition = Ped.Position;
                _lastProgressTime = Game.GameTime;
            }

            float distance = Ped.Position.DistanceTo(_vehicle.Position);
            if (distance > 65f)
            {
                End(StringTable.PooledText12914());
                return;
            }
            if (distance <= 4f)
            {
                EnterVehicle();
                return;
            }
            if (!_approachIssued)
            {
                WalkToVehicle();
            }

            // The sample is compared with the position at the last reset, so slow creeping counts
            // once it adds up to 0.8 m; moving less than that for over 4.5 s ends the approach.
            if (Game.GameTime >= _nextProgressCheck)
            {
                _nextProgressCheck = Game.GameTime + 700;
                if (Ped.Position.DistanceTo(_lastPedPosition) > 0.8f)
                {
                    _lastPedPosition = Ped.Position;
                    _lastProgressTime = Game.GameTime;
                }
                else if (Game.GameTime - _lastProgressTime > 4500)
                {
                    End(StringTable.PooledText12915());
                    return;
                }
            }

            if (Game.GameTime - _phaseStart > ApproachTimeoutMs)
            {
                End(StringTable.PooledText12916());
            }
        }

        /// <summary>
        /// Waits for the seat task. A ped seated in the driver seat as intended goes to OnSeated;
        /// any other seating moves it to the passenger phase.
        /// </summary>
        private void TickEnter()
        {
            if (_vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable)
            {
                End(StringTable.PooledText12917());
                return;
            }

            if (Ped.IsInVehicle() && Ped.CurrentVehicle != null && Ped.CurrentVehicle.Exists())
            {
                _vehicle = Ped.CurrentVehicle;
                if (_seat == VehicleSeat.Driver && Ped.SeatIndex == VehicleSeat.Driver)
                {
                    OnSeated();
                    return;
                }
                _phase = Phase2.DriveAwayPhase;
                Status = StringTable.PooledText12918();
                return;
            }

            if (!_enterIssued)
            {
                EnterVehicle();
            }

            // Two-wheeled vehicles get a 22 s limit instead of 7 s, and the enter task is sent
            // again every 2.5 s while the ped is idle, not ragdolling and still outside.
            bool twoWheeled = PedVehicleActions.IsTwoWheeled(_vehicle);
            if (twoWheeled && Game.GameTime >= _enterRetryTime && !PedVehicleActions.IsEnteringVehicle(Ped) && !PedVehicleActions.IsPedRagdolling(Ped) && !Ped.IsInVehicle())
            {
                DebugUtils.Log(null, string.Format(StringTable.PooledText12919(), Ped.Handle, _vehicle.Handle));
                // Clearing the flag is what lets EnterVehicle send the task again.
                _enterIssued = false;
                EnterVehicle();
            }

            int timeout = twoWheeled ? TwoWheelEnterTimeoutMs : EnterTimeoutMs;
            if (Game.GameTime - _phaseStart > timeout)
            {
                End(StringTable.PooledText12920());
            }
        }

        /// <summary>
        /// As driver, holds the vehicle while any claimant is still on the way, honking at random
        /// intervals until the record's ExpiryTime, then drives off. Leaving the driver seat ends
        /// in the on-foot flee.
        /// </summary>
        private void TickWaitForCrew()
        {
            if (!Ped.IsInVehicle(_vehicle) || Ped.SeatIndex != VehicleSeat.Driver)
            {
                End(StringTable.PooledText12921());
                return;
            }

            // IsCrewStillBoarding returns false when _record is null, so a driver with no record
            // drives off on the first tick.
            if (IsCrewStillBoarding() && Game.GameTime < _record.ExpiryTime)
            {
                if (Game.GameTime >= _nextHornTime)
                {
                    _vehicle.SoundHorn(500);
                    int minInterval = _config?.PoliceCombatFleeHornMinIntervalMs ?? 2000;
                    // Random.Next excludes its upper bound and throws when that bound is below the
                    // lower one, so the max is forced to at least min + 1; for example, min 3000
                    // with a configured max of 2000 gives Next(3000, 3001), which is always 3000.
                    int maxInterval = Math.Max(minInterval + 1, _config?.PoliceCombatFleeHornMaxIntervalMs ?? 5000);
                    _nextHornTime = Game.GameTime + _random.Next(minInterval, maxInterval);
                }
                Status = StringTable.PooledText12922();
                return;
            }

            DriveAway();
        }

        /// <summary>
        /// Passengers do no driving of their own. They stay until they are out of the vehicle
        /// (on-foot flee), more than 150 m from the target, or Duration has passed since StartTime.
        /// </summary>
        private void TickPassenger()
        {
            if (!Ped.IsInVehicle(_vehicle))
            {
                End(StringTable.PooledText12923());
                return;
            }

            if (_target != null && _target.Exists() && Ped.Position.DistanceTo(_target.Position) > 150f)
            {
                IsDone = true;
                Status = StringTable.PooledText12924();
                return;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        /// <summary>
        /// Keeps the drive task alive: sends it if it has not been sent yet, and when the vehicle
        /// has moved no more than 1 m for over 5 s, sends it again.
        /// </summary>
        private void TickDrive()
        {
            if (!Ped.IsInVehicle() || _vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable)
            {
                End(StringTable.PooledText12925());
                return;
            }

            if (!_driveIssued)
            {
                DriveAway();
            }

            if (Game.GameTime >= _nextProgressCheck)
            {
                _nextProgressCheck = Game.GameTime + 1000;
                if (_vehicle.Position.DistanceTo(_lastVehiclePosition) > 1f)
                {
                    _lastVehiclePosition = _vehicle.Position;
                    _lastProgressTime = Game.GameTime;
                }
                else if (Game.GameTime - _lastProgressTime > 5000 && Game.GameTime >= _nextRedriveTime)
                {
                    // Throttles these re-sends, so a vehicle that stays stuck gets a fresh drive
                    // task at most every 3.5 s instead of at every check.
                    _nextRedriveTime = Game.GameTime + 3500;
                    _driveIssued = false;
                    DriveAway();
                }
            }

            if (_target != null && _target.Exists() && Ped.Position.DistanceTo(_target.Position) > 150f)
            {
                IsDone = true;
                Status = StringTable.PooledText12926();
                return;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
                Status = StringTable.PooledText12927();
            }
        }

        /// <summary>
        /// Issues the flee task once, then finishes when the ped is more than 100 m from the target
        /// or Duration has passed. With no target, the ped flees from a point 5 m behind itself.
        /// </summary>
        private void TickEnded()
        {
            if (!_fleeIssued)
            {
                if (_target != null && _target.Exists())
                {
                    Ped.Task.ReactAndFlee(_target);
                }
                else
                {
                    Ped.Task.FleeFrom(Ped.Position - Ped.ForwardVector * 5f, -1);
                }
                _fleeIssued = true;
            }

            if (_target != null && _target.Exists() && Ped.Position.DistanceTo(_target.Position) > 100f)
            {
                IsDone = true;
                Status = StringTable.PooledText12928();
                return;
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        private void WalkToVehicle()
        {
            if (_vehicle == null || !_vehicle.Exists())
            {
                return;
            }

            // ClearAll drops any earlier task before the go-to, so calling this also cancels any
            // task still running.
            Ped.Task.ClearAll();
            Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, _vehicle.Handle, -1, 3f, 2f, 1073741824, 0);
            _approachIssued = true;
            Status = StringTable.PooledText12929() + _vehicle.DisplayName;
        }

        /// <summary>
        /// Sends the seat task at most once per _enterIssued cycle, then enters the Enter phase
        /// with a fresh phase timer and a 2.5 s retry delay.
        /// </summary>
        private void EnterVehicle()
        {
            if (_vehicle == null || !_vehicle.Exists())
            {
                return;
            }
            if (_enterIssued)
            {
                return;
            }

            Ped.Task.ClearAll();
            PedVehicleActions.SeatPedInVehicle(Ped, _vehicle, _seat, 60000, 2f);
            _enterIssued = true;
            _approachIssued = true;
            _enterRetryTime = Game.GameTime + EnterRetryDelayMs;
            _phase = Phase2.Enter;
            _phaseStart = Game.GameTime;
            Status = StringTable.PooledText12930() + _vehicle.DisplayName;
        }

        private void OnSeated()
        {
            // Only a driver that holds a crew record and a persona id waits for crew in Ride; any
            // other driver leaves at once.
            if (_record != null && !string.IsNullOrEmpty(_personaId))
            {
                Ped.Task.ClearAll();
                _phase = Phase2.Ride;
                _nextHornTime = Game.GameTime;
                Status = StringTable.PooledText12931();
                return;
            }

            DriveAway();
        }

        /// <summary>
        /// Starts the drive to _fleeDestination at speed 80 with a 5 m stop range, and resets the
        /// stuck-detection timers so TickDrive measures from now. Tasks are cleared before the seat
        /// check, so a ped outside the driver seat is left with no task until TickEnded issues the
        /// flee.
        /// </summary>
        private void DriveAway()
        {
            if (_vehicle == null || !_vehicle.Exists() || !_vehicle.IsDriveable)
            {
                End(StringTable.PooledText12932());
                return;
            }

            Ped.Task.ClearAll();
            if (Ped.SeatIndex != VehicleSeat.Driver)
            {
                End(StringTable.PooledText12933());
                return;
            }

            Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, Ped.Handle, _vehicle.Handle, _fleeDestination.X, _fleeDestination.Y, _fleeDestination.Z, 80f, 0, _vehicle.Model.Hash, DriveStyleFlags, 5f, false);
            _phase = Phase2.Follow;
            _phaseStart = Game.GameTime;
            _driveIssued = true;
            _lastVehiclePosition = _vehicle.Position;
            _lastProgressTime = Game.GameTime;
            _nextProgressCheck = Game.GameTime + 1000;
            _nextRedriveTime = Game.GameTime + 3000;
            Status = StringTable.PooledText12934();
            _vehicle.IsEngineRunning = true;
        }

        /// <summary>
        /// Clearing _fleeIssued makes TickEnded issue the flee on the next tick; the shared record
        /// stays in _records until PruneRecords removes it.
        /// </summary>
        private void End(string status)
        {
            _phase = Phase2.Ended;
            _phaseStart = Game.GameTime;
            _fleeIssued = false;
            _vehicle = null;
            Status = status;
        }

        /// <summary>
        /// Returns the nearest drivable, unclaimed vehicle within 60 m that has a free driver seat.
        /// The first pass also rules out cycles, boats, trains, planes, helicopters and locked
        /// vehicles, and rules out emergency vehicles unless at most 3 vehicles are nearby. If the
        /// first pass finds nothing, a second pass lifts the locked, train, plane and helicopter
        /// limits but still rules out cycles, boats and all emergency vehicles; the result is null
        /// when both passes fail.
        /// </summary>
        private Vehicle FindVehicle()
        {
            Vehicle[] nearby = World.GetNearbyVehicles(Ped.Position, 60f);
            Vehicle best = null;
            // 999 is above the 60 m search radius, so any match replaces it; the second pass runs
            // only when the first found nothing, so it starts from 999 as well.
            float bestDistance = 999f;

            foreach (Vehicle candidate in nearby)
            {
                if (candidate.Exists() && candidate.IsDriveable && !IsClaimed(candidate)
                    && candidate.ClassType != VehicleClass.Cycles
                    && candidate.ClassType != VehicleClass.Boats
                    && candidate.ClassType != VehicleClass.Trains
                    && candidate.ClassType != VehicleClass.Planes
                    && candidate.ClassType != VehicleClass.Helicopters
                    && candidate.IsSeatFree(VehicleSeat.Driver)
                    && (candidate.ClassType != VehicleClass.Emergency || nearby.Length <= 3)
                    && candidate.LockStatus != VehicleLockStatus.Locked
                    && candidate.LockStatus != VehicleLockStatus.LockedForPlayer)
                {
                    float distance = Ped.Position.DistanceTo(candidate.Position);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = candidate;
                    }
                }
            }

            if (best == null)
            {
                foreach (Vehicle candidate in nearby)
                {
                    if (candidate.Exists() && candidate.IsDriveable && !IsClaimed(candidate)
                        && candidate.ClassType != VehicleClass.Cycles
                        && candidate.ClassType != VehicleClass.Boats
                        && candidate.ClassType != VehicleClass.Emergency
                        && candidate.IsSeatFree(VehicleSeat.Driver))
                    {
                        float distance = Ped.Position.DistanceTo(candidate.Position);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = candidate;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Joins the first record whose crew tag equals the persona id ignoring case, whose vehicle
        /// is drivable and within 45 m, and which still has a seat to give; without a persona id it
        /// returns false.
        /// </summary>
        private bool TryJoinCrew()
        {
            if (string.IsNullOrEmpty(_personaId))
            {
                return false;
            }

            foreach (FleeRecord record in _records)
            {
                Vehicle vehicle = record.Vehicle;
                if (string.Equals(record.CrewTag, _personaId, StringComparison.OrdinalIgnoreCase)
                    && vehicle != null && vehicle.Exists() && vehicle.IsDriveable
                    && vehicle.Position.DistanceTo(Ped.Position) <= 45f)
                {
                    VehicleSeat seat = ClaimSeat(record, Ped.Handle);
                    if (seat != VehicleSeat.None)
                    {
                        _record = record;
                        _vehicle = vehicle;
                        _seat = seat;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans seat indices from 0 up to PassengerCapacity - 1 and takes the first one that is
        /// not in SeatOccupants and is free in the vehicle. It records the ped there so later
        /// joiners skip that seat, and returns VehicleSeat.None when no seat qualifies.
        /// </summary>
        private static VehicleSeat ClaimSeat(FleeRecord record, int pedHandle)
        {
            int capacity = record.Vehicle.PassengerCapacity;
            for (int index = 0; index < capacity; index++)
            {
                VehicleSeat seat = (VehicleSeat)index;
                if (!record.SeatOccupants.ContainsKey(index) && record.Vehicle.IsSeatFree(seat))
                {
                    record.SeatOccupants[index] = pedHandle;
                    return seat;
                }
            }

            return VehicleSeat.None;
        }

        /// <summary>
        /// True while some living ped within 45 m of the vehicle, other than this one, holds a seat
        /// claim and is not yet in the vehicle; a claimant who died or is beyond 45 m no longer
        /// makes the driver wait.
        /// </summary>
        private bool IsCrewStillBoarding()
        {
            if (_record == null)
            {
                return false;
            }

            foreach (Ped nearby in World.GetNearbyPeds(_vehicle.Position, 45f))
            {
                if (nearby == null || !nearby.Exists() || nearby.IsDead || nearby.Handle == Ped.Handle)
                {
                    continue;
                }

                foreach (int handle in _record.SeatOccupants.Values)
                {
                    if (handle == nearby.Handle && !nearby.IsInVehicle(_vehicle))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Any record whose vehicle still exists counts, including the record of the ped that is
        /// asking.
        /// </summary>
        private static bool IsClaimed(Vehicle vehicle)
        {
            foreach (FleeRecord record in _records)
            {
                if (record.Vehicle != null && record.Vehicle.Exists() && record.Vehicle.Handle == vehicle.Handle)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip entries. A record stays until its vehicle
        /// is gone or undriveable, or until 60 s after its ExpiryTime.
        /// </summary>
        private static void PruneRecords()
        {
            for (int index = _records.Count - 1; index >= 0; index--)
            {
                FleeRecord record = _records[index];
                if (record.Vehicle == null || !record.Vehicle.Exists() || !record.Vehicle.IsDriveable || Game.GameTime > record.ExpiryTime + 60000)
                {
                    _records.RemoveAt(index);
                }
            }
        }

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists())
            {
                // Only tasks are cleared; the shared record is left for PruneRecords.
                Ped.Task.ClearAll();
            }
        }

        /// <summary>
        /// Shared by all instances of this state, so each fleeing ped sees the others' vehicle and
        /// seat claims.
        /// </summary>
        private static readonly List<FleeRecord> _records = new List<FleeRecord>();
        private static readonly Random _random = new Random();

        /// <summary>
        /// One claimed getaway vehicle: its crew tag, the expiry that limits crew waiting, and a
        /// map from seat index to the handle of the ped that claimed it.
        /// </summary>
        private sealed class FleeRecord
        {
            public string CrewTag;
            public Vehicle Vehicle;
            public int PedHandle;
            public int ExpiryTime;
            public readonly Dictionary<int, int> SeatOccupants = new Dictionary<int, int>();
        }

        private enum Phase2
        {
            Approach = 0,
            Enter = 1,
            Ride = 2,
            DriveAwayPhase = 3,
            Follow = 4,
            Ended = 5
        }
    }
}
