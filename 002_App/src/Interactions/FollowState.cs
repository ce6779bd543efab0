/*
 * Walks a ped up to a target entity, either a ped or a vehicle, with TASK_GO_TO_ENTITY, and can
 * wait a set delay first. It ends when the ped is inside the stop distance, with a clear line of
 * sight if that is required. It also ends when the target is gone, when the ped is in combat, or
 * when the gap exceeds a cap. OnEnter starts the approach at once when there is no delay.
 * Otherwise Process shows a countdown and starts the approach once StartTime plus the delay has
 * passed. Every later tick, ApplyGotoTask picks a speed tier. GotoWithSpeed is the one place that
 * issues the task; it records the tier and the next time a stuck check may run.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    /// <summary>
    /// Un état pour approcher une cible de manière fluide et naturelle, sans agressivité.
    /// Version sans confrontation - uniquement pour un approche douce/conviviale.
    /// </summary>
    internal class FollowState : StateBase
    {
        private Entity _target;
        private float _arrivalDistance;
        private float _moveSpeedFactor;
        /// <summary>
        /// Holds a future time, not a past one: GotoWithSpeed sets it to now + 2000 ms, and the
        /// stuck restart only runs after it.
        /// </summary>
        private int _lastSpeedAdjustmentTime;
        private bool _requireDirectLineOfSight;
        private readonly bool _isPlayerTarget;
        private readonly Config _config;
        /// <summary>
        /// Holds the next time the follow speech may play, 3500 ms apart. It starts at 0, so the
        /// first approach toward the player speaks.
        /// </summary>
        private int _lastPlayerHelpMsg;
        private int _delayBeforeApproachMs;
        /// <summary>
        /// Switches DisplayName from the initialising text to the progress text. It also ends the
        /// delay branch in Process.
        /// </summary>
        private bool _initialTaskStarted;

        private const float SpeedUpDist = 15f;   // au-delà, on presse le pas
        private const float CloseDist   = 2.5f;  // tolérance supplémentaire quand cible véhicule

        /// <summary>
        /// Gap at which the approach is abandoned: 200 m for a player target, 40 m for any other.
        /// </summary>
        private float _maxAllowedDistance => _isPlayerTarget ? 200f : 40f;

        public override string DisplayName
        {
            get
            {
                if (!_initialTaskStarted)
                    return StringTable.CachedText12344(); // Initialisation
                else
                    return string.Format(
                        StringTable.CachedText12345(),
                        _isPlayerTarget ? StringTable.PlayerTargetLabel() : StringTable.NpcTargetLabel(),
                        _currentMoveSpeed
                    );
            }
        }

        public override Color DebugColor => Color.Orange;

        /// <summary>
        /// Holds the speed tier (1, 1.5 or 3) before _moveSpeedFactor is applied. The first
        /// ApplyGotoTask call is always forced, so the starting value of 1 never suppresses the
        /// first task.
        /// </summary>
        private float _currentMoveSpeed = 1f;

        public FollowState(Ped ped, int duration, Entity target, float arrivalDistance, float moveSpeedFactor,
            int delayBeforeApproachMs = 0, bool requireDirectLineOfSight = false,
            bool isPlayerTarget = false, Config conf = null)
            : base(ped, duration)
        {
            _target = target;
            _arrivalDistance = arrivalDistance;
            _moveSpeedFactor = moveSpeedFactor;
            _delayBeforeApproachMs = delayBeforeApproachMs;
            _requireDirectLineOfSight = requireDirectLineOfSight;
            _isPlayerTarget = isPlayerTarget;
            _config = conf;
        }

        public override void OnEnter()
        {
            // A delay of zero or less starts the approach here. A positive delay leaves the start
            // to Process.
            if (_delayBeforeApproachMs <= 0)
            {
                Ped.Task.ClearAll();
                // Lets the path use climb-overs, ladders and drops, so the ped can follow routes
                // that need them.
                Function.Call(Hash.SET_PED_PATH_CAN_USE_CLIMBOVERS, Ped.Handle, true);
                Function.Call(Hash.SET_PED_PATH_CAN_USE_LADDERS, Ped.Handle, true);
                Function.Call(Hash.SET_PED_PATH_CAN_DROP_FROM_HEIGHT, Ped.Handle, true);

                float dist = Ped.Position.DistanceTo(_target.Position);
                // The start check allows 0.5 m more than the arrival check in Process. With an
                // arrival distance of 1.5 m, a ped already within 2.0 m finishes without moving.
                if (dist <= SafetyDistance() + 0.5f && HasClearLineOfSight())
                {
                    IsDone = true;
                    return;
                }
                _initialTaskStarted = true;
                ApplyGotoTask(dist, true);
            }
        }

        // Méthode privée dédiée au calcul de la distance d'arrêt
        private float SafetyDistance()
        {
            // Si cible véhicule, on tolère + large
            return GetCurrentVehicle() != null
                ? Math.Max(_arrivalDistance, CloseDist)   // 2.5 m
                : _arrivalDistance;                       // cible piéton
        }

        /// <summary>
        /// Returns the target itself when it is a vehicle, or the vehicle a target ped is riding
        /// in. SafetyDistance uses the result to widen the stop distance, and GotoWithSpeed uses it
        /// to pick which entity to approach.
        /// </summary>
        private Vehicle GetCurrentVehicle()
        {
            if (_target == null || !_target.Exists()) return null;

            var v = _target as Vehicle;
            if (v != null) return v;

            var tp = _target as Ped;
            var veh = tp?.CurrentVehicle;
            return veh != null && veh.Exists() ? veh : null;
        }

        /* aide : lance / relance la tâche d'approche */
        private void GotoWithSpeed(float speed)
        {
            // Effective speed is the factor times the tier. For example, 0.8 × 1.5 gives 1.2.
            float moveSpeed = _moveSpeedFactor * speed;
            Vehicle vehicle = GetCurrentVehicle();
            // A target ped riding in a vehicle is approached through the vehicle's handle.
            int targetHandle = vehicle != null ? vehicle.Handle : _target.Handle;

            // Timeout -1 keeps the task running. The stop distance is SafetyDistance, so a vehicle
            // target stops at 2.5 m or more.
            Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, targetHandle,
                        -1, SafetyDistance(), moveSpeed, 1.0f, 0);

            _currentMoveSpeed        = speed;
            // Also spaces out stuck restarts, because each restart runs through this method and
            // pushes the time 2 s further on.
            _lastSpeedAdjustmentTime = Game.GameTime + 2000;   // re-vérif 2 s
        }

        public override void Process()
        {
            if (_target == null || !_target.Exists())
            {
                IsDone = true;
                return;
            }

            // Any combat ends the follow, since this state only covers a calm approach.
            if (Ped.IsInCombat)
            {
                IsDone = true;
                return;
            }

            if (!_initialTaskStarted)
            {
                // The delay is measured from StartTime.
                if (Game.GameTime >= StartTime + _delayBeforeApproachMs)
                {
                    _initialTaskStarted = true;
                    Ped.Task.ClearAll();
                    float startDist = Ped.Position.DistanceTo(_target.Position);
                    if (startDist <= SafetyDistance() + 0.5f && HasClearLineOfSight())
                    {
                        IsDone = true;
                        return;
                    }
                    // Forced, so the task is issued even though the tier may already match
                    // _currentMoveSpeed.
                    ApplyGotoTask(startDist, true);
                }
                else
                {
                    Status = string.Format(StringTable.CachedText12346(),
                        (StartTime + _delayBeforeApproachMs - Game.GameTime) / 1000f);
                    return;
                }
            }
            
            float distToTarget = Ped.Position.DistanceTo(_target.Position);

            Status  = string.Format(StringTable.CachedText12347(), distToTarget, _moveSpeedFactor * _currentMoveSpeed);

            // Logs the ped, the target and both distances before giving up.
            if (distToTarget > _maxAllowedDistance)
            {
                DebugUtils.LogState(
                    _config,
                    string.Format(StringTable.CachedText12348(), Ped.Handle),
                    string.Format(StringTable.CachedText12349(),
                                  Ped.Handle,
                                  _target?.Handle,
                                  distToTarget,
                                  _maxAllowedDistance)
                );
                IsDone = true;
                return;
            }

            /* ───── Arrivée ───── */
            if (distToTarget <= SafetyDistance() && HasClearLineOfSight())
            {
                IsDone = true;
                // IsDone is set first; tasks are then cleared and the ped turns to the target for
                // 1000 ms.
                Ped.Task.ClearAll();
                Ped.Task.TurnTo(_target,1000);
                return;
            }

            // Not forced, so the task is re-issued only when the speed tier changes.
            ApplyGotoTask(distToTarget, false);

            /* dé-bouchage si bloqué < 0,1 m/s pendant 2 s */
            if (Game.GameTime > _lastSpeedAdjustmentTime &&
                Ped.Velocity.Length() < 0.1f)
            {
                // Restarts only after the recheck time set by GotoWithSpeed has passed and while
                // the ped moves slower than 0.1 m/s, so it fires at most about every 2 s.
                GotoWithSpeed(_currentMoveSpeed);   // relance sans changer la vitesse
            }
        }

        private void ApplyGotoTask(float dist, bool force = false)
        {
            /* --------- calcul vitesse dynamique ---------- */
            float desired;

            // A player target always gets tier 3 whatever the distance. Because ApplyGotoTask runs
            // every tick, the speech is kept to once every 3.5 s by _lastPlayerHelpMsg.
            if (_isPlayerTarget)
            {
                desired = 3f;

                if (Game.GameTime >= _lastPlayerHelpMsg)
                {
                    _lastPlayerHelpMsg = Game.GameTime + 3500;
                    PedSpeech.PlaySpeech(Ped, StringTable.FollowPlayerSpeech(), StringTable.FollowPlayerSpeechVoice());
                }

            }
            else if (dist > SpeedUpDist)
            {
                // Farther than 15 m uses tier 1.5, otherwise tier 1. For example, closing from 20
                // m to 14 m drops the tier from 1.5 to 1, and the 0.5 gap triggers a re-issue.
                desired = 1.5f;
            }
            else
            {
                desired = 1f;
            }

            /* ---------- (re)lancement ou ajustement ----------- */
            if (force || Math.Abs(_currentMoveSpeed - desired) > 0.05f)
                GotoWithSpeed(desired);
        }

        // Vérification de visée simple
        private bool HasClearLineOfSight()
        {
            // With line of sight not required, or with a target that is not a ped (such as a
            // vehicle), the check always passes.
            if (!_requireDirectLineOfSight) return true;

            var targetPed = _target as Ped;
            if (targetPed == null) return true;

            return Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                Ped.Handle, targetPed.Handle, 17);
        }

        /// <summary>
        /// Completion depends only on IsDone, which Process sets.
        /// </summary>
        public override bool CheckCompletion()
        {
            return IsDone;
        }
    }
}
