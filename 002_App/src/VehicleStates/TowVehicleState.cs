/*
 * Has a ped in a tow truck pursue a given vehicle, hook it up and haul it away, using a
 * three-stage machine run from Process. Pursuing drives toward a point 7 m off the target's front,
 * or off its rear after a side flip, and re-sends the drive order or flips sides when progress
 * lags. Attaching waits and then hooks the target. Towing drives toward a road point about 300 m
 * beyond the ped, away from the player; when stuck, it re-sends the drive order or restarts the
 * pursuit from the other side. OnExit detaches any hooked vehicle, turns off the siren and
 * releases the truck, the target and the ped.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Runtime;
using Support;
using System;

namespace VehicleStates
{
    [StateAction("TOW_VEHICLE")]
    [EditorInfo("Tow Vehicle", "Vehicles")]
    class TowVehicleState : StateBase
    {
        /// <summary>
        /// Pursuing is the default enum value, so a new state starts there without being set
        /// explicitly.
        /// </summary>
        private enum TowStage { Pursuing, Attaching, Towing }

        private readonly Vehicle _target;
        private TowStage _phase;
        private int _attachStartTime;
        private int _approachStartTime;
        /// <summary>
        /// _approachPoint is recomputed on each side flip, while _parkPosition is fixed when
        /// attaching begins.
        /// </summary>
        private Vector3 _approachPoint;
        private Vector3 _parkPosition;
        private bool _towAttached;
        /// <summary>
        /// _blockedSinceMs marks when the truck last moved more than 2 m. _cooldownUntilMs holds
        /// off stall checks for 3 s after each tow drive order.
        /// </summary>
        private int _blockedSinceMs;
        private int _cooldownUntilMs;
        /// <summary>
        /// _stallCount is reset only on a restart. _reversesUsed and _takeoverAttempts are never
        /// reset, so they cap side flips and restarts for the life of the state.
        /// </summary>
        private int _stallCount;
        private bool _reversing;
        private int _reissueCount;
        private int _reversesUsed;
        private int _takeoverAttempts;
        /// <summary>
        /// Vector3.Zero doubles as the marker for no position recorded yet.
        /// </summary>
        private Vector3 _lastProgressPosition = Vector3.Zero;

        private const int AttachDelayMs = 3500;
        private const int ApproachTimeoutMs = 12000;
        private const int ApproachReissueMs = 5000;
        private const float StandGateRange = 7f;
        private const float ArrivalRange = 4f;
        private const float AlongsideRange = 14f;
        private const float MaxHeightDifference = 5f;
        private const float MaxSpeedToEngage = 4f;
        private const float ParkDistance = 300f;
        private const float ParkArrivalRange = 30f;
        private const int DrivingFlags = 786477;
        private const int TowStallTimeoutMs = 8000;
        private const int TowStuckGraceMs = 3000;
        private const int MaxStalls = 2;
        private const int MaxTakeoverAttempts = 2;

        public override string DisplayName => "Towing vehicle";
        public override System.Drawing.Color DebugColor => System.Drawing.Color.Orange;

        public TowVehicleState(Ped ped, int reactionDelay, Vehicle target) : base(ped, reactionDelay)
        {
            _target = target;
        }

        // ---- Lifecycle ----

        public override void OnEnter()
        {
            // Existing tasks are dropped before the approach drive order is given, and the
            // approach timer starts here.
            Ped.Task.ClearAll();

            _approachStartTime = Game.GameTime;
            _approachPoint = ComputeApproachPoint();
            EngageFlag();

            Vehicle towTruck = Ped.CurrentVehicle;
            if (towTruck != null && towTruck.Exists())
            {
                towTruck.IsSirenActive = true;
            }
        }

        public override void Process()
        {
            // A target that no longer exists ends the state from any stage.
            if (!_target.Exists()) { IsDone = true; return; }

            switch (_phase)
            {
                case TowStage.Pursuing:
                    Vehicle pursuer = Ped.CurrentVehicle;
                    // Losing or wrecking the truck during pursuit ends the state.
                    if (pursuer == null || !pursuer.Exists() || !pursuer.IsDriveable) { IsDone = true; return; }

                    bool reachedPoint = pursuer.Position.DistanceTo(_approachPoint) < ArrivalRange;
                    bool alongside = IsAlongsideTarget(pursuer);
                    bool timedOut = (Game.GameTime - _approachStartTime) >= ApproachTimeoutMs;

                    // Either test is enough. One is being within 4 m of the approach point. The
                    // other is being within 14 m horizontally and 5 m vertically of the target
                    // itself, at a speed below 4.
                    if (reachedPoint || alongside)
                    {
                        BeginAttach();
                        return;
                    }
                    // At 12 s without arrival, the first timeout flips to the target's other side
                    // and restarts the clock. Once a flip has been used, a timeout attaches from
                    // wherever the truck is.
                    if (timedOut)
                    {
                        if (_reversesUsed < 1)
                        {
                            TriggerBackup();
                            return;
                        }
                        BeginAttach();
                        return;
                    }
                    // The thresholds grow with the count, so the drive order is re-sent 5 s and
                    // then 10 s after the approach started, unless a timeout branch has already
                    // acted.
                    if ((Game.GameTime - _approachStartTime) >= ApproachReissueMs * (_reissueCount + 1))
                    {
                        _reissueCount++;
                        if (_reissueCount >= 3 && _reversesUsed < 1)
                        {
                            TriggerBackup();
                            return;
                        }
                        EngageFlag();
                        return;
                    }
                    break;

                case TowStage.Attaching:
                    // Attaching is a fixed 3.5 s wait after BeginAttach cleared the ped's tasks.
                    // The hook-up and the tow drive order then happen in the same tick.
                    if ((Game.GameTime - _attachStartTime) >= AttachDelayMs)
                    {
                        AttachTow();
                        SetPhase(TowStage.Towing);
                        StartTowDrive();
                        return;
                    }
                    break;

                case TowStage.Towing:
                    // Arrival is judged by the ped being within 30 m of the park spot, the same
                    // range passed as the tow drive's stop range.
                    if (Ped.Position.DistanceTo(_parkPosition) < ParkArrivalRange)
                    {
                        IsDone = true;
                        return;
                    }
                    Vehicle truck = Ped.CurrentVehicle;
                    if (truck == null || !truck.Exists() || !truck.IsDriveable)
                    {
                        IsDone = true;
                        return;
                    }
                    // Any move of more than 2 m counts as progress. It resets the stall timer and
                    // skips the stall check for this tick.
                    if (_lastProgressPosition == Vector3.Zero || truck.Position.DistanceTo(_lastProgressPosition) > 2f)
                    {
                        _lastProgressPosition = truck.Position;
                        _blockedSinceMs = Game.GameTime;
                        return;
                    }
                    // Stuck means no 2 m move for over 8 s, outside the 3 s grace after a drive
                    // order. The first and second stalls re-send the drive order. The third tries
                    // a restart from the other side, and the state ends if that is refused.
                    if ((Game.GameTime - _blockedSinceMs) > TowStallTimeoutMs && Game.GameTime >= _cooldownUntilMs)
                    {
                        _stallCount++;
                        if (_stallCount > MaxStalls)
                        {
                            if (!TryRestartApproach(truck))
                            {
                                IsDone = true;
                            }
                            return;
                        }
                        StartTowDrive();
                    }
                    break;
            }
        }

        public override void OnExit()
        {
            Vehicle towTruck = Ped.CurrentVehicle;
            // Detaching needs both vehicles to exist and is tried only while a hook-up is still
            // recorded.
            if (_towAttached && _target != null && _target.Exists() && towTruck != null && towTruck.Exists())
            {
                Function.Call(Hash.DETACH_VEHICLE_FROM_TOW_TRUCK, towTruck.Handle, _target.Handle);
            }
            if (towTruck != null && towTruck.Exists())
            {
                towTruck.IsSirenActive = false;
                towTruck.MarkAsNoLongerNeeded();
            }
            if (_target != null && _target.Exists())
            {
                _target.MarkAsNoLongerNeeded();
            }
            PedVehicleActions.ReleasePedControl(Ped);
        }

        // ---- Phase helpers ----

        private void SetPhase(TowStage p) { _phase = p; }

        private Vector3 ComputeApproachPoint()
        {
            if (_target == null || !_target.Exists())
            {
                return Ped.Position;
            }
            // The front side is the default, and _reversing puts the point behind. A target at the
            // origin facing north gives a point 7 m north, or 7 m south after a flip.
            Vector3 side = _reversing ? -_target.ForwardVector : _target.ForwardVector;
            return _target.Position + (side * StandGateRange);
        }

        private void EngageFlag()
        {
            Vehicle towTruck = Ped.CurrentVehicle;
            if (towTruck == null || !towTruck.Exists()) return;

            // Drives at speed 8 toward the approach point with a 4 m stop range. The same flag
            // value is used for the tow drive.
            Function.Call(
                Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                Ped.Handle,
                towTruck.Handle,
                _approachPoint.X,
                _approachPoint.Y,
                _approachPoint.Z,
                8f,
                0,
                towTruck.Model.Hash,
                DrivingFlags,
                4f,
                true);
        }

        private void AttachTow()
        {
            if (_target == null || !_target.Exists()) return;
            Vehicle towTruck = Ped.CurrentVehicle;
            if (towTruck == null || !towTruck.Exists()) return;
            // Hooks the target to the truck with zero offsets. _towAttached records the hook-up
            // for detaching later.
            Function.Call(Hash.ATTACH_VEHICLE_TO_TOW_TRUCK, towTruck.Handle, _target.Handle, true, 0f, 0f, 0f);
            _towAttached = true;
        }

        private void StartTowDrive()
        {
            Vehicle towTruck = Ped.CurrentVehicle;
            if (towTruck == null || !towTruck.Exists()) return;

            // This is the same drive call as the approach, but at speed 12 and stopping within
            // ParkArrivalRange of the park spot.
            Function.Call(
                Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                Ped.Handle,
                towTruck.Handle,
                _parkPosition.X,
                _parkPosition.Y,
                _parkPosition.Z,
                12f,
                0,
                towTruck.Model.Hash,
                DrivingFlags,
                ParkArrivalRange,
                false);
            // Each drive order restarts stall tracking from the truck's current position.
            _lastProgressPosition = towTruck.Position;
            _blockedSinceMs = Game.GameTime;
            _cooldownUntilMs = Game.GameTime + TowStuckGraceMs;
        }

        private void TriggerBackup()
        {
            // The side is flipped rather than set, so a second flip returns to the front. The
            // reissue count and the approach timer restart with the new point.
            _reversing = !_reversing;
            _reissueCount = 0;
            _reversesUsed++;
            _approachStartTime = Game.GameTime;
            _approachPoint = ComputeApproachPoint();
            EngageFlag();
        }

        private bool IsAlongsideTarget(Vehicle towTruck)
        {
            if (towTruck == null || !towTruck.Exists() || _target == null || !_target.Exists())
            {
                return false;
            }
            // Height is checked on its own, so a truck within 14 m horizontally but on a different
            // level does not count as alongside.
            if (Math.Abs(towTruck.Position.Z - _target.Position.Z) > MaxHeightDifference)
            {
                return false;
            }
            Vector2 flat = new Vector2(towTruck.Position.X - _target.Position.X, towTruck.Position.Y - _target.Position.Y);
            return flat.Length() <= AlongsideRange && towTruck.Speed < MaxSpeedToEngage;
        }

        private void BeginAttach()
        {
            // Clearing tasks stops the pursuit drive while the attach delay runs. The park spot is
            // chosen now, from the ped's current position.
            Ped.Task.ClearAll();
            _attachStartTime = Game.GameTime;
            _parkPosition = ComputeParkPosition();
            SetPhase(TowStage.Attaching);
        }

        private bool TryRestartApproach(Vehicle towTruck)
        {
            // A restart is refused after two restarts or if either vehicle is gone, and Process
            // then ends the state.
            if (_takeoverAttempts >= MaxTakeoverAttempts || towTruck == null || !towTruck.Exists() || _target == null || !_target.Exists())
            {
                return false;
            }
            // A hooked target is dropped so that the next Attaching stage hooks it again.
            if (_towAttached)
            {
                Function.Call(Hash.DETACH_VEHICLE_FROM_TOW_TRUCK, towTruck.Handle, _target.Handle);
                _towAttached = false;
            }
            _takeoverAttempts++;
            _stallCount = 0;
            // TriggerBackup also adds to _reversesUsed, so a later approach timeout attaches
            // directly instead of flipping again.
            TriggerBackup();
            SetPhase(TowStage.Pursuing);
            Status = _reversing ? Config_en.TowVehicleStatusRetryRear : Config_en.TowVehicleStatusRetryFront;
            return true;
        }

        private Vector3 ComputeParkPosition()
        {
            // Pushes the spot 300 m from the ped, directly away from the player in the horizontal
            // plane. A ped at (0,0) with the player at (-10,0) gives a candidate near (300,0). If
            // the two nearly coincide, a random horizontal direction is used.
            Vector3 origin = Ped.Position;
            Ped player = Game.Player.Character;
            Vector3 away = origin - player.Position;
            away.Z = 0f;
            away = away.Length() > 0.1f ? away.Normalized : Vector3.RandomXY();
            Vector3 candidate = origin + (away * ParkDistance);

            OutputArgument outPos = new OutputArgument();
            // The candidate is snapped to the nearest vehicle node when the lookup succeeds;
            // otherwise the raw point is returned.
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE,
                    candidate.X, candidate.Y, candidate.Z,
                    outPos, 1, 3f, 0))
            {
                return outPos.GetResult<Vector3>();
            }
            return candidate;
        }
    }
}
