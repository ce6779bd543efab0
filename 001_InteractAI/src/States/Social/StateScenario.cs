/*
 * Runs a named scenario for Duration. Entry clears tasks and starts the scenario, and the timeout
 * clears tasks again before finishing.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    public class StateScenario : StateBase<IAgent>
    {
        private readonly string _scenarioName;

        public override string DisplayName => "SCENARIO";

        public StateScenario(IAgent actor, int duration, string scenarioName, IGameClock clock)
            : base(actor, duration, clock)
        {
            _scenarioName = scenarioName;
        }

        public override void OnEnter()
        {
            Actor.ExecuteAction("CLEAR_TASKS", null);
            Actor.ExecuteAction("PLAY_SCENARIO", _scenarioName);
            Status = "Playing: " + _scenarioName;
        }

        public override void Process()
        {
            if (Clock.CurrentTime - StartTime > Duration)
            {
                // This is the only place the scenario's tasks are cleared on the way out, since
                // this class does not override OnExit.
                Actor.ExecuteAction("CLEAR_TASKS", null);
                IsDone = true;
            }
        }
    }
}
