/*
 * Keeps the actor looking at a target, re-issuing LOOK_AT on every tick, until the target is null
 * or dead or Duration runs out. Exiting clears the actor's tasks.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Generic
{
    public class StateStare : StateBase<IAgent>
    {
        private readonly IAgent _target;
        /// <summary>
        /// Lets Process run only between OnEnter and OnExit.
        /// </summary>
        private bool _hasStarted;

        public override string DisplayName => "STARE";

        public StateStare(IAgent actor, int duration, IAgent target, IGameClock clock)
            : base(actor, duration, clock)
        {
            _target = target;
        }

        public override void OnEnter()
        {
            _hasStarted = true;
            Status = "Start look";
            if (_target != null && _target.IsAlive)
            {
                Actor.ExecuteAction("LOOK_AT", _target);
            }
        }

        public override void Process()
        {
            if (!_hasStarted) return;

            // A null or dead target ends the state before the timeout test, so a null target
            // finishes on the first tick.
            if (_target != null && _target.IsAlive)
            {
                Actor.ExecuteAction("LOOK_AT", _target);
                Status = $"Looking at {_target.AgentId}";
            }
            else
            {
                Status = "Target lost";
                IsDone = true;
                return;
            }

            if (Clock.CurrentTime - StartTime > Duration)
            {
                Status = "Look ended (timeout)";
                IsDone = true;
            }
        }

        public override void OnExit()
        {
            // Overwrites whatever Status Process left, such as the timeout text.
            Status = "Look ended";
            _hasStarted = false;
            Actor.ExecuteAction("CLEAR_TASKS", null);
        }
    }
}
