using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    /// <summary>
    /// Plays the 'shove' animation.
    /// Used for physical aggression or pushing past.
    /// </summary>
    public class StateShove : StateBase<IAgent>
    {
        private readonly IAgent _victim;
        private bool _shoved;

        public override string DisplayName => "SHOVE";

        public StateShove(IAgent actor, int duration, IAgent victim, IGameClock clock)
            : base(actor, duration, clock)
        {
            _victim = victim;
        }

        /// <summary>
        /// Turns toward the victim before the shove plays on the first Process tick.
        /// </summary>
        public override void OnEnter()
        {
            if (_victim != null)
            {
                Actor.ExecuteAction("LOOK_AT", _victim);
            }
        }

        public override void Process()
        {
            // Play animation immediately
            if (!_shoved)
            {
                // The animation names are fixed here; Duration should cover the clip length, since
                // nothing else ends the state.
                Actor.ExecuteAction("PLAY_ANIM", new[] {
                    "melee@unarmed@streamed_core",
                    "shove_var_a"
                });

                // If victim, trigger a reaction in the victim
                if (_victim != null)
                {
                    // The reaction is driven through the actor's action, passing the victim as the
                    // argument.
                    Actor.ExecuteAction("REACT_SHOVE", _victim);
                }

                // Set after both actions so the shove and reaction fire exactly once.
                _shoved = true;
            }

            // Just wait for the animation to pass a bit
            if (Clock.CurrentTime - StartTime > Duration)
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
