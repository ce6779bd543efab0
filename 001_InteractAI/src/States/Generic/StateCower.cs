/*
 * Puts the actor into a cowering state: on entry it drops current tasks, holsters the weapon and
 * starts cowering for Duration.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Generic
{
    public class StateCower : StateBase<IAgent>
    {
        public override string DisplayName => "COWER";

        public StateCower(IAgent actor, int duration, IGameClock clock)
            : base(actor, duration, clock)
        {
        }

        public override void OnEnter()
        {
            Actor.ExecuteAction("CLEAR_TASKS", null);
            Actor.ExecuteAction("HOLSTER_WEAPON", null);
            Actor.ExecuteAction("COWER", Duration);
            Status = "Cowering in fear";
        }

        public override void Process()
        {
            // Ends on the first tick past Duration (start 1000 with Duration 3000 ends after
            // 4000), or as soon as the actor is dead.
            if (Clock.CurrentTime - StartTime > Duration || !Actor.IsAlive)
            {
                IsDone = true;
            }
        }
    }
}
