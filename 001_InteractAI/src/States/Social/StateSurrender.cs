/*
 * Blocking hands-up state. Entry clears tasks, holsters the weapon and raises the hands, and the
 * state ends only when Duration has passed.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    /// <summary>
    /// Plays the 'surrender' animation (Hands Up).
    /// Blocking state.
    /// </summary>
    public class StateSurrender : StateBase<IAgent>
    {
        public override string DisplayName => "SURRENDER";
        public override bool IsBlocking => true;

        public StateSurrender(IAgent actor, int duration, IGameClock clock)
            : base(actor, duration, clock)
        {
        }

        public override void OnEnter()
        {
            Actor.ExecuteAction("CLEAR_TASKS", null);
            Actor.ExecuteAction("HOLSTER_WEAPON", null);
            Actor.ExecuteAction("HANDS_UP", null);
        }

        public override void Process()
        {
            // Only time ends it; unlike the cower state, a dead actor does not end it early.
            if (Clock.CurrentTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }
    }
}
