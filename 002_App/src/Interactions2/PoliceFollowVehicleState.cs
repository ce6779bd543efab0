/*
 * Makes a police ped who is already in a vehicle trail the target, either behind the target's
 * vehicle at a speed-dependent gap or toward a point short of a target on foot. Each tick, Process
 * checks the ped, the vehicle and the target, plans the drive again every 500 ms, toggles the
 * siren every 5 s when enabled, checks the end conditions and rewrites Status. Finish turns off
 * the siren and lights, clears tasks and sets IsDone, and OnExit repeats that cleanup.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using Localization;

namespace Interactions2
{
    /// <summary>
    /// Police driver state: the seated ped follows the target's vehicle (or the
    /// target on foot) at a distance between the minimum and maximum gap,
    /// optionally with a toggling siren and lights. Ends when the target stops
    /// close by, gets too far away, or the own vehicle is badly damaged.
    /// </summary>
    internal class PoliceFollowVehicleState : StateBase
    {
        private Ped _target;
        private Vehicle _vehicle;
        /// <summary>
        /// Siren and lights are set only by the longer constructor; with the short one they stay
        /// off and the default 15 to 30 m band applies.
        /// </summary>
        private bool _useSiren;
        private bool _useLights;
        private int _nextDriveUpdate;
        private bool _targetInVehicle;
        private Vehicle _targetVehicle;
        private int _lastSirenToggle;
        private bool _sirenOn;

        public override string DisplayName { get { return StringTable.FollowVehicleTitle(); } }

        public override Color DebugColor { get { return Color.Blue; } }

        /// <summary>
        /// Distance band in metres; the follow distance is its midpoint, and the defaults already
        /// match: (15 + 30) / 2 = 20.
        /// </summary>
        private float _minDistance = 15f;
        private float _maxDistance = 30f;
        private float _followDistance = 20f;
        /// <summary>
        /// FollowVehicle changes this based on target speed, and the value carries over between
        /// calls.
        /// </summary>
        private float _aggressiveness = 0.8f;

        public PoliceFollowVehicleState(Ped creator, int maxDuration, Ped target, InteractV.Configuration.Config config)
            : base(creator, maxDuration)
        {
            _target = target;
        }

        public PoliceFollowVehicleState(Ped creator, int maxDuration, Ped target, InteractV.Configuration.Config config, bool useSiren, bool useLights, float minDistance, float maxDistance)
            : this(creator, maxDuration, target, config)
        {
            _useSiren = useSiren;
            _useLights = useLights;
            _minDistance = minDistance;
            _maxDistance = maxDistance;
            // Example: min 10 and max 40 give a follow distance of 25.
            _followDistance = (minDistance + maxDistance) / 2f;
        }

        public override void OnEnter()
        {
            Status = StringTable.PooledText12935();
            // A ped on foot cannot drive the pursuit, so the state is done before any setup.
            if (!Ped.IsInVehicle())
            {
                Status = StringTable.PooledText12936();
                IsDone = true;
                return;
            }

            _vehicle = Ped.CurrentVehicle;
            if (_target == null || !_target.Exists())
            {
                Status = StringTable.PooledText12937();
                IsDone = true;
                return;
            }

            _targetInVehicle = _target.IsInVehicle();
            if (_targetInVehicle)
            {
                // Captured at entry; Process only captures it again after the target has been seen
                // on foot, which sets it back to null.
                _targetVehicle = _target.CurrentVehicle;
                Status = string.Format(StringTable.PooledText12938(), _followDistance);
            }
            else
            {
                Status = string.Format(StringTable.PooledText12939(), _followDistance);
            }

            PrepareVehicle();
            // Setting this to now lets the first Process that sees a later game time plan the
            // drive right away.
            _nextDriveUpdate = Game.GameTime;

            if (Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
                Function.Call(Hash.SET_DRIVER_ABILITY, Ped.Handle, 1f);
                Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, Ped.Handle, _aggressiveness);
                // Driver settings start at full ability and 0.8 aggressiveness; FollowVehicle then
                // adjusts the aggressiveness.
                Ped.DrivingStyle = DrivingStyle.AvoidTraffic;
            }
        }

        private void PrepareVehicle()
        {
            if (_vehicle == null || !_vehicle.Exists())
            {
                return;
            }

            if (_useSiren)
            {
                _vehicle.IsSirenActive = true;
                _sirenOn = true;
                _lastSirenToggle = Game.GameTime;
            }
            if (_useLights)
            {
                _vehicle.AreLightsOn = true;
            }

            _vehicle.IsEngineRunning = true;
            // Tyres that cannot burst and strong axles harden the vehicle against damage during
            // the chase.
            _vehicle.CanTiresBurst = false;
            Function.Call(Hash.SET_VEHICLE_HAS_STRONG_AXLES, _vehicle.Handle, true);
        }

        /// <summary>
        /// Each validity check ends the state as a failure before any driving is planned, so the
        /// later steps can assume the ped, vehicle and target exist.
        /// </summary>
        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                Status = StringTable.PooledText12940();
                Finish(false);
                return;
            }
            if (!Ped.IsInVehicle() || _vehicle == null || !_vehicle.Exists())
            {
                Status = StringTable.PooledText12941();
                Finish(false);
                return;
            }
            if (_target == null || !_target.Exists() || _target.IsDead)
            {
                Status = StringTable.PooledText12942();
                Finish(false);
                return;
            }

            _targetInVehicle = _target.IsInVehicle();
            if (_targetInVehicle && _targetVehicle == null)
            {
                _targetVehicle = _target.CurrentVehicle;
            }
            else if (!_targetInVehicle)
            {
                _targetVehicle = null;
            }

            float distance = Ped.Position.DistanceTo(_target.Position);

            UpdateSiren();
            // Drive updates are limited to one per 500 ms, while the end check and the status
            // still run every tick.
            if (Game.GameTime > _nextDriveUpdate)
            {
                UpdateDrive(distance);
                _nextDriveUpdate = Game.GameTime + 500;
            }
            CheckEnd(distance);
            UpdateStatus(distance);
        }

        private void UpdateSiren()
        {
            if (!_useSiren || _vehicle == null)
            {
                return;
            }

            // Toggles every 5 s; with the siren starting on, it is on from 0 to 5 s, off from 5 to
            // 10 s, and so on.
            if (Game.GameTime - _lastSirenToggle > 5000)
            {
                _sirenOn = !_sirenOn;
                _vehicle.IsSirenActive = _sirenOn;
                _lastSirenToggle = Game.GameTime;
            }
        }

        private void UpdateDrive(float distance)
        {
            if (_targetInVehicle && _targetVehicle != null && _targetVehicle.Exists())
            {
                FollowVehicle(distance);
                return;
            }

            FollowOnFoot(distance);
        }

        /// <summary>
        /// Chooses a gap from target speed in m/s: above 20, the max gap at aggressiveness 0.9;
        /// below 5, the min gap at 0.6; otherwise the follow distance with the previous
        /// aggressiveness.
        /// </summary>
        private void FollowVehicle(float distance)
        {
            Vehicle targetVehicle = _targetVehicle;
            float targetSpeed = _targetVehicle.Speed;
            float gap = _followDistance;
            if (targetSpeed > 20f)
            {
                gap = _maxDistance;
                _aggressiveness = 0.9f;
            }
            else if (targetSpeed < 5f)
            {
                gap = _minDistance;
                _aggressiveness = 0.6f;
            }
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, Ped.Handle, _aggressiveness);

            // Aims at a point gap metres behind the target vehicle along its heading, not at the
            // vehicle itself.
            Vector3 destination = targetVehicle.Position - targetVehicle.ForwardVector * gap;

            // When too close, a 1000 ms temp vehicle action replaces the drive task for this
            // update.
            if (distance < _minDistance)
            {
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, _vehicle.Handle, 1, 1000);
                return;
            }

            // Cruise speed is 10% above the target's speed with a floor of 15; for example, a
            // target at 30 m/s gives 33 and one at 3 m/s gives 15.
            Ped.Task.DriveTo(_vehicle, destination, 0f,
                VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SteerAroundObjects | VehicleDrivingFlags.AllowGoingWrongWay,
                Math.Max(targetSpeed * 1.1f, 15f));
        }

        private void FollowOnFoot(float distance)
        {
            Vector3 targetPosition = _target.Position;
            Vector3 direction = targetPosition - Ped.Position;
            direction.Normalize();
            // Example: a target 50 m ahead with a 20 m follow distance gives a destination 30 m
            // ahead on the line toward the target.
            Vector3 destination = targetPosition - direction * _followDistance;

            // Speed is 10 beyond the max distance, 2 inside the min distance, and 5 otherwise.
            float speed = 5f;
            if (distance > _maxDistance)
            {
                speed = 10f;
                Status += StringTable.PooledText12943();
            }
            else if (distance < _minDistance)
            {
                speed = 2f;
                Status += StringTable.PooledText12944();
            }

            Ped.Task.DriveTo(_vehicle, destination, 3f,
                VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SteerAroundObjects,
                speed);
        }

        /// <summary>
        /// Checks in order: Duration elapsed (success), target stopped within min + 5 m (success),
        /// target over 100 m away (failure), own vehicle health below 300 (failure).
        /// </summary>
        private void CheckEnd(float distance)
        {
            if (Game.GameTime - StartTime > Duration)
            {
                Status = StringTable.PooledText12945();
                Finish(true);
                return;
            }

            bool targetStopped;
            if (_targetInVehicle && _targetVehicle != null)
            {
                // Example: with min 15, a target vehicle below 1 m/s within 20 m ends the follow
                // as a success.
                targetStopped = _targetVehicle.Speed < 1f;
            }
            else
            {
                targetStopped = _target.Speed < 0.5f;
            }

            if (targetStopped && distance < _minDistance + 5f)
            {
                Status = StringTable.PooledText12946();
                Finish(true);
                return;
            }
            if (distance > 100f)
            {
                Status = StringTable.PooledText12947();
                Finish(false);
                return;
            }
            if (_vehicle.Health < 300)
            {
                Status = StringTable.PooledText12948();
                Finish(false);
            }
        }

        private void UpdateStatus(float distance)
        {
            string mode = _targetInVehicle ? StringTable.VehicleTargetText() : StringTable.PooledText12949();
            string speedText = StringTable.NoSpeedText();
            if (_targetInVehicle && _targetVehicle != null)
            {
                // Multiplying by 3.6 turns the speed from m/s into km/h.
                speedText = string.Format(StringTable.PooledText12950(), _targetVehicle.Speed * 3.6f);
            }

            Status = string.Format(StringTable.PooledText12951(), mode, distance, speedText);
            if (_useSiren)
            {
                Status += _sirenOn ? StringTable.PooledText12953() : StringTable.PooledText12952();
            }
            if (_useLights)
            {
                Status += StringTable.PooledText12954();
            }
        }

        /// <summary>
        /// Stops the siren and lights, clears tasks and sends a 3000 ms temp vehicle action while
        /// the ped is still in a vehicle, then sets Status by outcome and sets IsDone.
        /// </summary>
        private void Finish(bool success)
        {
            if (_vehicle != null && _vehicle.Exists())
            {
                _vehicle.IsSirenActive = false;
                _vehicle.AreLightsOn = false;
            }

            if (Ped != null && Ped.Exists() && Ped.IsInVehicle())
            {
                Ped.Task.ClearAll();
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, _vehicle.Handle, 27, 3000);
            }

            Status = success ? StringTable.PooledText12956() : StringTable.PooledText12955();
            IsDone = true;
        }

        /// <summary>
        /// Turns the siren and lights off and clears tasks whenever the state is left, including
        /// exits where Finish did not run.
        /// </summary>
        public override void OnExit()
        {
            if (_vehicle != null && _vehicle.Exists())
            {
                _vehicle.IsSirenActive = false;
                _vehicle.AreLightsOn = false;
            }

            if (Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
            }
        }
    }
}
