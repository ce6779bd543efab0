/*
 * Makes the ped optionally turn toward a target for a limited time, then play a scenario in place
 * for a set duration. OnEnter either begins the turning phase, when pursuit is requested and the
 * target is alive, or starts the scenario at once. While turning, Process re-issues a turn task
 * every 400 ms until the ped faces the target within maxAngle, the target is gone or dead, or
 * pursueMs has elapsed. It then starts the scenario. Once the scenario has started, Process ends
 * the state Duration ms after animStart.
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

namespace Interactions2
{
    internal class PedFollowTargetState : StateBase
    {
        private readonly string animationName;
        private readonly Ped target;
        private readonly bool pursue;
        private readonly int pursueMs;
        private readonly float maxAngle;
        /// <summary>
        /// pursuing covers only the turning phase. started latches when StartScenario first runs
        /// and is not reset anywhere in this class.
        /// </summary>
        private bool pursuing;
        private bool started;
        private int pursueStart;
        private int animStart;
        /// <summary>
        /// Game time before which no new turn task is issued; TurnToTarget sets it 400 ms ahead.
        /// </summary>
        private int nextTurn;
        public override string DisplayName
        {
            get { return StringTable.StateAnimating(); }
        }

        public override Color DebugColor
        {
            get { return Color.SkyBlue; }
        }
        public override bool IsPassive
        {
            get { return true; }
        }

        public PedFollowTargetState(Ped actor, int duration, string animationName, Ped targetPed = null, bool shouldPursueTarget = false, int pursueDurationMs = 1500, float maxFacingAngle = 20f)
            : base(actor, duration)
        {
            this.animationName = animationName;
            target = targetPed;
            pursue = shouldPursueTarget;
            // The pursuit window has a floor of 250 ms, so 100 becomes 250.
            pursueMs = Math.Max(250, pursueDurationMs);
            // Clamped to 1..90 degrees, so 120 becomes 90 and 0 becomes 1.
            maxAngle = Math.Max(1f, Math.Min(90f, maxFacingAngle));
            base.CurrentTarget = targetPed;
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists())
            {
                IsDone = true;
                return;
            }

            Ped.Task.ClearAll();
            // Without a living target, a requested pursuit is skipped and the scenario starts
            // immediately.
            if (pursue && TargetAlive())
            {
                pursuing = true;
                pursueStart = Game.GameTime;
                TurnToTarget();
                Status = StringTable.CachedText12492();
                return;
            }

            StartScenario();
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (Ped == null || !Ped.Exists())
            {
                IsDone = true;
                return;
            }

            // The timer runs from animStart, not from entry, so turning time is added to the
            // total. A 1500 ms turn plus a 5000 ms Duration ends about 6500 ms after entry.
            if (started && Game.GameTime - animStart > Duration)
            {
                Ped.Task.ClearAll();
                IsDone = true;
                return;
            }

            if (pursuing)
            {
                bool pursueTimeUp = Game.GameTime - pursueStart >= pursueMs;
                // Short-circuit evaluation means IsFacingTarget runs only when TargetAlive is
                // true, so it never reads a missing target.
                bool targetLostOrFaced = !TargetAlive() || IsFacingTarget();
                if (targetLostOrFaced || pursueTimeUp)
                {
                    StartScenario();
                    return;
                }

                if (Game.GameTime >= nextTurn)
                {
                    TurnToTarget();
                }
            }
        }

        private void StartScenario()
        {
            // The guard keeps the scenario from being restarted, and animStart from being reset,
            // if this is called again.
            if (started)
            {
                return;
            }

            pursuing = false;
            started = true;
            animStart = Game.GameTime;
            Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, animationName, 0, true);
            Status = StringTable.CachedText12493() + animationName;
        }

        private void TurnToTarget()
        {
            // Remaining pursuit time, floored at 250 ms and then capped at 1000 ms for the task.
            // With pursueMs 1500, elapsed 0 gives 1000 and elapsed 1300 gives 250.
            int remaining = Math.Max(250, pursueMs - (Game.GameTime - pursueStart));
            Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, target.Handle, Math.Min(1000, remaining));
            nextTurn = Game.GameTime + 400;
        }

        private bool TargetAlive()
        {
            return target != null && target.Exists() && !target.IsDead;
        }

        private bool IsFacingTarget()
        {
            Vector3 toTarget = target.Position - Ped.Position;
            // Height is ignored so only the horizontal bearing counts.
            toTarget.Z = 0;

            // Closer than 0.1 units, the bearing is meaningless, so the ped counts as facing.
            if (toTarget.Length() < 0.1f)
            {
                return true;
            }

            // Heading to target
            float headingToTarget = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toTarget.X, toTarget.Y);

            // Current ped heading
            float currentHeading = Ped.Heading;

            // Angular difference
            float headingDif = Math.Abs(currentHeading - headingToTarget);
            // Wraps the difference into 0..180. Heading 350 against bearing 10 gives 340, which
            // becomes 20.
            if (headingDif > 180f)
            {
                headingDif = 360f - headingDif;
            }

            return headingDif <= maxAngle;
        }
    }
}
