/*
 * A non-blocking wait that does nothing but count down Duration, reporting the remaining seconds
 * in Status.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Generic
{
    public class StateIdle : StateBase<IAgent>
    {
        public override string DisplayName => "IDLE";
        public override bool IsBlocking => false;

        public StateIdle(IAgent actor, int duration, IGameClock clock)
            : base(actor, duration, clock)
        {
        }

        public override void OnEnter()
        {
            Status = "Idle";
        }

        public override void Process()
        {
            int elapsed = Clock.CurrentTime - StartTime;
            if (elapsed > Duration)
            {
                IsDone = true;
                Status = $"Idle ended (timeout)";
            }
            else
            {
                // A Duration of 5000 with 1500 ms elapsed shows "Idle... 3.5s".
                Status = $"Idle... {((Duration - elapsed) / 1000f):0.0}s";
            }
        }

        /// <summary>
        /// Completion is decided from the clock alone, not from IsDone, so it agrees with the
        /// timeout test in Process.
        /// </summary>
        public override bool CheckCompletion()
        {
            return Clock.CurrentTime - StartTime > Duration;
        }
    }
}
