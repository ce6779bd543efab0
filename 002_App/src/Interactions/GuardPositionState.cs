/*
 * Holds a ped at the spot where the state begins, using the native guard task with a 5 m radius.
 * The state has no time limit. If the ped drifts more than 30 m from that spot, Process sends it
 * back with a sequence that walks to the spot and then guards again, at most once every 3 s. The
 * state ends only when the ped no longer exists or is dead. OnExit clears the keep-task flag set
 * on entry.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    internal class GuardPositionState : StateBase
    {
        private const float GuardRadius      = 5f;
        private const float GuardMinDistance = 10f;
        private const float LeashDistance    = 30f;     // au-delà, on relance la garde
        private const int   RetaskDelay      = 3000;
        private Vector3 _guardPos;
        /// <summary>
        /// Holds a future time: the next moment a return to the post may be issued.
        /// </summary>
        private int     _lastWanderReset;

        public override string DisplayName =>
            string.Format(StringTable.CachedText12364(), Ped.Position.DistanceTo(_guardPos));

        public override Color DebugColor => Color.MediumSeaGreen;

        public GuardPositionState(Ped ped) : base(ped, 0) { }    // durée illimitée

        public override void OnEnter()
        {
            // Keeps the guard task running even when the ped is marked as no longer needed.
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
            // The post is fixed here and never moved afterwards.
            _guardPos = Ped.Position;
            SetGuardTask();
        }

        public override void Process()
        {
            if (!Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // Requires both conditions: more than 30 m away, and the 3 s wait since the last
            // tasking has passed.
            if (Ped.Position.DistanceTo(_guardPos) > LeashDistance
                && Game.GameTime >= _lastWanderReset)
            {
                ReturnToGuardPos();
            }
        }

        public override void OnExit()
        {
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = false;
        }
        /// <summary>
        /// Completion depends only on IsDone, so only a missing or dead ped ends the state.
        /// </summary>
        public override bool CheckCompletion() => IsDone;
        
        /* --- Outil interne --- */
        private void SetGuardTask()
        {
            Function.Call(
                Hash.TASK_GUARD_CURRENT_POSITION,
                Ped.Handle, GuardRadius, GuardMinDistance, true);
            _lastWanderReset = Game.GameTime + RetaskDelay;
        }

        private void ReturnToGuardPos()
        {
            using (var seq = new TaskSequence())
            {
                seq.AddTask.GoTo(_guardPos);
                // Handle 0 applies the task to the open sequence, so guarding is queued after the
                // GoTo.
                Function.Call(
                    Hash.TASK_GUARD_CURRENT_POSITION,
                    0, GuardRadius, GuardMinDistance, true);
                // The sequence is closed before it is given to the ped.
                seq.Close();
                Ped.Task.PerformSequence(seq);
            }
            _lastWanderReset = Game.GameTime + RetaskDelay;
        }
    }
}
