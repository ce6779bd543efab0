/*
 * Runs a vehicle bomb sequence as a phase machine. The ped drives the rigged vehicle to a target,
 * gets out and boards a second vehicle, and the blast fires at the drop-off once that vehicle, or
 * the ped, is far enough away. OnEnter blocks event reactions for the ped and live accomplices and
 * issues drive tasks for both vehicles; Process then dispatches on _phase each tick. A global
 * timeout, the ped's death after leaving the car, or a missing escape vehicle all trigger the
 * explosion early. _detonatePos, captured when the approach ends, is shared by UpdateDrive's
 * distance check and DoExplode.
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

namespace Interactions
{
    /// <summary>
    /// Le PNJ amène le véhicule piégé près de la cible, en descend, monte dans le véhicule de fuite, puis fait exploser le véhicule piégé une fois assez loin.
    /// </summary>
    [StateAction("VEHICLE_BOMB")]
    [EditorInfo("Voiture piégée (2 véhicules)", "Combat")]
    internal class VehicleBombState : StateBase
    {
        private readonly Vehicle? _vehicle;
        private readonly Vehicle? _escapeVehicle;
        private readonly List<GTA.Ped> _accomplices;
        private readonly Entity? _explodeTarget;
        private readonly Vector3 _explodePosFallback;
        private readonly Vector3 _escapeDestination;
        private readonly Config _config;
        private readonly float _initialDistance;
        private readonly int _maxDuration;

        public override string DisplayName => StringTable.StateVehicleBomb();
        public override Color DebugColor => Color.DarkRed;
        /// <summary>
        /// Phases only move forward. Done is set just after detonation in UpdateDrive.
        /// </summary>
        private enum VehicleBombPhase { Approach, Exit, EnterVehicle, Drive, Done }
        private VehicleBombPhase _phase;
        private int _nextCommandTime;
        private int _phaseStartTime;
        private Vector3 _detonatePos;
        /// <summary>
        /// This is the stop range for the rigged vehicle's drive task. The approach itself ends at
        /// 11 m, in UpdateApproach.
        /// </summary>
        private const float ArrivalStopRange = 7f;
        /// <summary>
        /// Distance from the explosion point at which the escape vehicle is staged, on the side
        /// facing the escape destination.
        /// </summary>
        private const float EscapeOffsetDistance = 22f;
        private const int TaskTimeoutMs = 12000;

        public VehicleBombState(GTA.Ped ped, int duration, Vehicle? vehicle, Vehicle? escapeVehicle, List<GTA.Ped> accomplices, Entity? explodeTarget, Vector3 explodePosFallback, Vector3 escapeDestination, Config config, float initialDistance = 28f, int maxDuration = 40000)
            : base(ped, duration)
        {
            _vehicle = vehicle;
            _escapeVehicle = escapeVehicle;
            _accomplices = accomplices ?? new List<GTA.Ped>();
            _explodeTarget = explodeTarget;
            _explodePosFallback = explodePosFallback;
            _escapeDestination = escapeDestination;
            _config = config;
            // Floors apply: an initialDistance below 15 becomes 15 m, and a maxDuration below
            // 10000 becomes 10 s.
            _initialDistance = Math.Max(15f, initialDistance);
            _maxDuration = Math.Max(10000, maxDuration);
        }

        public override void OnEnter()
        {
            // Without a live ped and an existing rigged vehicle, the state ends at once with no
            // explosion.
            if (Ped == null || !Ped.Exists() || Ped.IsDead || _vehicle == null || !_vehicle.Exists())
            { IsDone = true; return; }

            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            // Each live accomplice is also set to block permanent and non-temporary events; null,
            // missing or dead entries are skipped.
            foreach (var a in _accomplices)
            {
                if (a == null || !a.Exists() || a.IsDead) continue;
                a.BlockPermanentEvents = true;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, a.Handle, true);
            }

            // _phase defaults to Approach, so only the phase start time is set before the drive
            // tasks go out.
            _phaseStartTime = Game.GameTime;
            IssueCommands();
            Status = StringTable.VehBombApproach();
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                // If the ped dies after leaving the rigged vehicle, the bomb still goes off. Death
                // during Approach or Exit ends the state with no explosion.
                if (_phase == VehicleBombPhase.Drive || _phase == VehicleBombPhase.EnterVehicle) DoExplode();
                IsDone = true;
                return;
            }

            int now = Game.GameTime;
            // The effective limit is the smaller of Duration and _maxDuration. For example,
            // Duration 60000 with the default 40000 times out after 40 s, exploding and sending
            // the escape vehicle off whatever the phase.
            if (_phase != VehicleBombPhase.Done && now - StartTime > Math.Min(Duration, _maxDuration))
            {
                DebugUtils.Log(_config, string.Format(StringTable.DebugVehBombTimeout(), _phase));
                DoExplode();
                DriveEscapeVehicleAway();
                IsDone = true;
                return;
            }

            switch (_phase)
            {
                case VehicleBombPhase.Approach:
                    UpdateApproach(now);
                    break;
                case VehicleBombPhase.Exit:
                    UpdateExit(now);
                    break;
                case VehicleBombPhase.EnterVehicle:
                    UpdateEnterVehicle(now);
                    break;
                case VehicleBombPhase.Drive:
                    UpdateDrive(now);
                    break;
            }
        }

        private void IssueCommands()
        {
            // The rigged vehicle drives straight to the resolved explosion point, while the escape
            // driver is sent to a point offset from it.
            var escapeAnchor = ResolveExplodePos();
            if (_vehicle != null && _vehicle.Exists())
            {
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, Ped.Handle, _vehicle.Handle, escapeAnchor.X, escapeAnchor.Y, escapeAnchor.Z, 22f, 0, _vehicle.Model.Hash, 786468, ArrivalStopRange, true);
            }
            // The escape vehicle is tasked only if a live driver or accomplice is already in it.
            // Otherwise it stays where it is.
            var escapeDriver = GetEscapeVehicleDriver();
            if (escapeDriver != null && _escapeVehicle != null && _escapeVehicle.Exists())
            {
                Vector3 otherSide = ComputeEscapePoint(escapeAnchor);
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, escapeDriver.Handle, _escapeVehicle.Handle, otherSide.X, otherSide.Y, otherSide.Z, 22f, 0, _escapeVehicle.Model.Hash, 786468, 6.0f, true);
            }
        }

        private Vector3 ComputeEscapePoint(Vector3 anchor)
        {
            // The direction runs from the explosion point toward the escape destination, or toward
            // the ped when no destination is set. Z is flattened so the offset stays horizontal.
            Vector3 toDest = _escapeDestination != Vector3.Zero ? _escapeDestination - anchor : Ped.Position - anchor;
            toDest.Z = 0f;
            // Under 0.1 m the vector is too short to normalize, so a random XY vector is used. For
            // example, anchor (0,0,0) with destination (30,40,5) gives direction (0.6,0.8,0) and a
            // point at (13.2,17.6,0).
            if (toDest.Length() < 0.1f) toDest = Vector3.RandomXY();
            else toDest.Normalize();
            return anchor + (toDest * EscapeOffsetDistance);
        }

        private Vector3 ResolveExplodePos()
        {
            // Priority: the live target entity's current position, then a non-zero fallback, then
            // 8 m ahead of the ped. The target's position is read on each call, so a moving target
            // moves the point.
            if (_explodeTarget != null && _explodeTarget.Exists()) return _explodeTarget.Position;
            if (_explodePosFallback != Vector3.Zero) return _explodePosFallback;
            return Ped.Position + (Ped.ForwardVector * 8f);
        }

        private void UpdateApproach(int nowMs)
        {
            if (_vehicle == null || !_vehicle.Exists()) { IsDone = true; return; }
            Vector3 target = ResolveExplodePos();
            // Stays in Approach while the rigged vehicle is over 11 m from the target. After 25 s
            // in this phase it proceeds wherever the vehicle is.
            if (_vehicle.Position.DistanceTo(target) > 11f && nowMs - _phaseStartTime <= 25000) return;
            // The detonation point is fixed here at the vehicle's position, so the blast happens
            // at the drop-off, not at the target's later position.
            _detonatePos = _vehicle.Position;

            if (Ped.IsInVehicle(_vehicle))
                PedUtils.TaskLeaveVehicle(null, Ped, _vehicle, 0, StringTable.VehBombLeaveCar());
            _phase = VehicleBombPhase.Exit;
            _phaseStartTime = nowMs;
            Status = StringTable.VehBombExiting();
        }

        private void UpdateExit(int nowMs)
        {
            if (Ped.IsInVehicle())
            {
                // While the ped is in any vehicle the phase does not advance. After 6 s it retries
                // the leave task if the ped is still in the rigged vehicle.
                if (nowMs - _phaseStartTime > 6000 && Ped.IsInVehicle(_vehicle))
                    PedUtils.TaskLeaveVehicle(null, Ped, _vehicle, 0, StringTable.VehBombLeaveCarRetry());
                return;
            }
            if (_vehicle != null && _vehicle.Exists())
                _vehicle.IsEngineRunning = false;
            _phase = VehicleBombPhase.EnterVehicle;
            _phaseStartTime = nowMs;
            // Resetting to 0 lets the first enter-vehicle task go out on the next tick.
            _nextCommandTime = 0;
            Status = StringTable.VehBombToEscapeVehicle();
        }

        private void UpdateEnterVehicle(int nowMs)
        {
            // With no escape vehicle, the bomb fires immediately and the ped gets a flee task
            // built from the escape destination and TaskTimeoutMs.
            if (_escapeVehicle == null || !_escapeVehicle.Exists())
            {
                DoExplode();
                Function.Call(Hash.TASK_SMART_FLEE_COORD, Ped.Handle, _escapeDestination.X, _escapeDestination.Y, _escapeDestination.Z, 100f, TaskTimeoutMs, false, false);
                IsDone = true;
                return;
            }
            if (Ped.IsInVehicle(_escapeVehicle))
            {
                _phase = VehicleBombPhase.Drive;
                _phaseStartTime = nowMs;
                DriveEscapeVehicleAway();
                Status = StringTable.VehBombFleeing();
                return;
            }
            // The enter task is reissued at most every 2 s until the ped is seated. A failed
            // attempt is retried without being restarted every tick.
            if (nowMs < _nextCommandTime) return;
            _nextCommandTime = nowMs + 2000;
            Function.Call(Hash.TASK_ENTER_VEHICLE, Ped.Handle, _escapeVehicle.Handle, TaskTimeoutMs, -2, 2.0f, 1, 0);
        }

        private void UpdateDrive(int nowMs)
        {
            // Distance to the fixed drop-off point is measured from the escape vehicle when it
            // exists, and otherwise from the ped.
            float dist = (_escapeVehicle != null && _escapeVehicle.Exists() ? _escapeVehicle.Position.DistanceTo(_detonatePos) : Ped.Position.DistanceTo(_detonatePos));
            // With the default 28 m, detonation happens on the first tick the distance reaches 28
            // m or more.
            if (dist >= _initialDistance)
            {
                DoExplode();
                DriveEscapeVehicleAway();
                _phase = VehicleBombPhase.Done;
                IsDone = true;
                Status = StringTable.VehBombDetonated();
            }
        }

        private void DoExplode()
        {
            // If the blast fires before the drop-off was recorded, as on a timeout during
            // Approach, the point falls back to the rigged vehicle's position or to
            // ResolveExplodePos.
            if (_detonatePos == Vector3.Zero)
                _detonatePos = _vehicle != null && _vehicle.Exists() ? _vehicle.Position : ResolveExplodePos();
            Function.Call(Hash.ADD_EXPLOSION, _detonatePos.X, _detonatePos.Y, _detonatePos.Z, 7, 10.0f, true, false, 1.0f);
            DebugUtils.Log(_config, string.Format(StringTable.DebugVehBombExploded(), _detonatePos.X, _detonatePos.Y));
        }

        private void DriveEscapeVehicleAway()
        {
            // Without an escape destination, each call picks a random horizontal offset scaled by
            // 150 from the explosion point.
            Vector3 destination = _escapeDestination != Vector3.Zero ? _escapeDestination : ResolveExplodePos() + (Vector3.RandomXY() * 150f);
            var escapeDriver = GetEscapeVehicleDriver();
            // The long-range drive is issued only when the driver is actually seated in the escape
            // vehicle.
            if (escapeDriver != null && _escapeVehicle != null && _escapeVehicle.Exists() && escapeDriver.IsInVehicle(_escapeVehicle))
                Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, escapeDriver.Handle, _escapeVehicle.Handle, destination.X, destination.Y, destination.Z, 50f, 786603, 14f);
        }

        private GTA.Ped? GetEscapeVehicleDriver()
        {
            if (_escapeVehicle == null || !_escapeVehicle.Exists()) return null;
            // Prefers the live ped in the driver seat, then any live accomplice in any seat of the
            // escape vehicle. Returns null when neither is found.
            var driver = _escapeVehicle.GetPedOnSeat(VehicleSeat.Driver);
            if (driver != null && driver.Exists() && !driver.IsDead) return driver;
            foreach (var a in _accomplices)
                if (a != null && a.Exists() && !a.IsDead && a.IsInVehicle(_escapeVehicle)) return a;
            return null;
        }
    }
}
