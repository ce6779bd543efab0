/*
 * Drives a police ped's vehicle to a standoff point near a target and then has the ped get out.
 * While the ped is the driver, Process issues a drive task toward a point from
 * CalculateStandoffPos every 2500 ms; in any other seat it only watches for progress. Arrival, a
 * 6000 ms stall as a passenger, or 20000 ms overall each call TaskGuardAction once, which clears
 * tasks and makes the ped leave the vehicle. Process ends the state only when the target, the
 * vehicle or the ped's place in it is lost.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Helpers;
using InteractV.Configuration;
using Support;
using System;
using System.Drawing;

namespace Interactions
{
    internal class VehiclePursuitState : StateBase
    {
        private readonly Entity _target;
        private readonly Config _config;
        private readonly float _stopDistance;
        /// <summary>
        /// Game time at which the next drive task may be issued; because it starts at 0, the first
        /// driver tick issues one.
        /// </summary>
        private int _lastTaskTime;
        private bool _exitOrdered;
        private bool _guardTaskActive;
        /// <summary>
        /// Last time the passenger's distance improved by more than 1 m; first set in OnEnter.
        /// </summary>
        private int _blockedTime;
        /// <summary>
        /// Starts at MaxValue so the first passenger tick always counts as progress.
        /// </summary>
        private float _lastDistance = float.MaxValue;

        public override string DisplayName => LanguageManager.Get("STATE_COMBAT_STANDOFF_DISPLAY");
        public override Color DebugColor => Color.Yellow;

        private const int RepathInterval = 2500;
        private const int BlockedResetThreshold = 6000;
        private const int MaxStandoffDuration = 20000;

        public VehiclePursuitState(Ped ped, int duration, Entity target, Config config, float stopDistance = 12.0f) 
            : base(ped, duration)
        {
            _target = target;
            _config = config;
            _stopDistance = stopDistance;
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || !Ped.IsInVehicle())
            {
                IsDone = true;
                return;
            }

            Vehicle v = Ped.CurrentVehicle;
            if (v != null && v.Exists())
            {
                v.IsSirenActive = false;
                v.IsSirenSilent = true;
            }

            _blockedTime = Game.GameTime;
            Status = LanguageManager.Get("STATE_COMBAT_STANDOFF_STATUS");
        }

        public override void Process()
        {
            if (_target == null || !_target.Exists())
            {
                IsDone = true;
                return;
            }

            if (!Ped.IsInVehicle())
            {
                IsDone = true;
                return;
            }

            Vehicle veh = Ped.CurrentVehicle;
            if (veh == null || !veh.Exists())
            {
                IsDone = true;
                return;
            }

            int now = Game.GameTime;
            float dist = Ped.Position.DistanceTo(_target.Position);

            // Counts from the state's StartTime; past 20000 ms every tick returns here after the
            // exit has been ordered once.
            if (now - StartTime > MaxStandoffDuration)
            {
                if (!_guardTaskActive)
                {
                    TaskGuardAction(veh);
                    _guardTaskActive = true;
                }
                return;
            }

            // With the default stop distance of 12 this means within 17 m, or within 25 m while
            // the vehicle's speed is below 1.0.
            if (dist <= _stopDistance + 5.0f || (dist <= 25.0f && veh.Speed < 1.0f))
            {
                if (!_exitOrdered)
                {
                    PedSpeech.PlayLine(Ped, LanguageManager.Get("STATE_COMBAT_STANDOFF_SPEECH", "STP"));
                    _exitOrdered = true;
                }

                if (!_guardTaskActive)
                {
                    TaskGuardAction(veh);
                    _guardTaskActive = true;
                    Status = LanguageManager.Get("STATE_COMBAT_STANDOFF_STATUS_REACHED");
                }
                return;
            }

            // Only the driver plans a new route; a ped in any other seat falls through to the
            // progress check below.
            if (veh.GetPedOnSeat(VehicleSeat.Driver) == Ped)
            {
                if (now >= _lastTaskTime)
                {
                    _lastTaskTime = now + RepathInterval;
                    Vector3 stopPos = CalculateStandoffPos(veh);
                    
                    // Drive to a stopping point near the target
                    Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, Ped.Handle, veh.Handle, 
                        stopPos.X, stopPos.Y, stopPos.Z, 20.0f, 0, veh.Model.Hash, 786484, _stopDistance, true);
                }
                Status = string.Format(LanguageManager.Get("STATE_COMBAT_STANDOFF_TO_TARGET_STATUS"), dist);
            }
            else
            {
                // Only gains of more than 1 m reset the stall timer. Starting from 30 m at 1000,
                // drifting to 29.5 m does not count; with no better reading, the exit is ordered
                // on the first tick after 7000.
                if (dist < _lastDistance - 1.0f)
                {
                    _lastDistance = dist;
                    _blockedTime = now;
                }

                if (now - _blockedTime > BlockedResetThreshold && !_guardTaskActive)
                {
                    TaskGuardAction(veh);
                    _guardTaskActive = true;
                }

                Status = LanguageManager.Get("STATE_COMBAT_STANDOFF_STATUS_BLOCKED");
            }
        }

        private void TaskGuardAction(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return;
            Ped.Task.ClearAll();
            // Clears all tasks, including any drive task issued earlier, before ordering the exit.
            PedUtils.TaskLeaveVehicle(null, Ped, veh, 0, LanguageManager.Get("STATE_COMBAT_STANDOFF_SPEECH", "STP"));
        }

        private Vector3 CalculateStandoffPos(Vehicle positionVeh)
        {
            Vector3 targetPos = _target.Position;
            // Direction from the target to the vehicle, flattened to the ground plane; if they are
            // under 0.1 apart, a random horizontal direction is used instead.
            Vector3 dirNormal = positionVeh.Position - targetPos;
            dirNormal.Z = 0;
            if (dirNormal.Length() > 0.1f) dirNormal.Normalize();
            else dirNormal = Vector3.RandomXY();

            // For example, with the target at (0,0), the vehicle at (30,40) and a stop distance of
            // 12, the direction is (0.6,0.8) and the marker is (7.2,9.6).
            Vector3 marker = targetPos + (dirNormal * _stopDistance);

            OutputArgument outPos = new OutputArgument();
            OutputArgument outHead = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, marker.X, marker.Y, marker.Z, 
                outPos, outHead, 1, 3.0f, 0))
            {
                // Snaps the marker to the nearest vehicle node the native finds; if none is found,
                // the raw marker is used.
                return outPos.GetResult<Vector3>();
            }

            return marker;
        }
    }
}
