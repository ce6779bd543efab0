/*
 * Submissive exit from a confrontation. The actor apologises on entry and starts fleeing from the
 * opponent once 1200 ms have passed; exiting clears its tasks.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    public class StateBackDown : StateBase<IAgent>
    {
        private readonly IAgent _opponent;
        private bool _movingToTarget;
        /// <summary>
        /// Clock time at which fleeing began; the state ends once more than 30000 ms have passed
        /// since then.
        /// </summary>
        private int _moveTimer;

        public override string DisplayName => "BACK DOWN";
        public override bool IsBlocking => true; // Prevent other AI from interrupting

        public StateBackDown(IAgent actor, int duration, IAgent opponent, IGameClock clock)
            : base(actor, duration, clock)
        {
            _opponent = opponent;
        }

        public override void OnEnter()
        {
            // Submissive speech to show cooperation
            Actor.ExecuteAction("PLAY_SPEECH", "APOLOGY_NO_TROUBLE");
            Status = "Apologising...";
        }

        public override void Process()
        {
            // Wait 1.2s then move away
            if (!_movingToTarget)
            {
                // The Duration check below also runs during this wait, so a Duration of 1000 ends
                // the state before the actor ever flees.
                if (Clock.CurrentTime - StartTime > 1200)
                {
                    Actor.ExecuteAction("FLEE_FROM", _opponent);
                    _moveTimer = Clock.CurrentTime;
                    _movingToTarget = true;
                    Status = "Walking away...";
                }
            }
            else
            {
                // Stop checking if they are "safe" eventually
                if (Clock.CurrentTime - _moveTimer > 30000)
                {
                    IsDone = true;
                    return;
                }
            }

            // A Duration of 0 or less disables this cap, leaving the 30 s flee timer as the only
            // end.
            if (Duration > 0 && Clock.CurrentTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        public override void OnExit()
        {
            Actor.ExecuteAction("CLEAR_TASKS", null);
        }
    }
}
