/*
 * Turns each state-reaction event passed to OnStateReaction into one debug-log line, through a
 * single shared instance.
 */
using InteractEngine.GTA.Reactions;
using InteractV.Helpers;

namespace Support
{
    /// <summary>
    /// State-reaction hook that writes every state reaction event to the debug log.
    /// </summary>
    internal sealed class StateReactionLogger : IStateReaction
    {
        /// <summary>
        /// The private constructor makes Instance the only object of this type.
        /// </summary>
        private StateReactionLogger() { }

        internal static readonly StateReactionLogger Instance = new StateReactionLogger();

        public void OnStateReaction(StateReactionEvent evt)
        {
            // A ped that is null or no longer exists prints a shared placeholder instead of its
            // handle. Empty variant and phase keys use the same placeholder, so every field stays
            // present in the line.
            string actorTag = evt.Actor != null && evt.Actor.Exists() ? evt.Actor.Handle.ToString() : Names.n218;
            string targetTag = evt.Target != null && evt.Target.Exists() ? evt.Target.Handle.ToString() : Names.n218;
            string variant = string.IsNullOrEmpty(evt.VariantKey) ? Names.n218 : evt.VariantKey;
            string phase = string.IsNullOrEmpty(evt.PhaseKey) ? Names.n218 : evt.PhaseKey;

            // A null StepName uses its own placeholder rather than the one shared by the other
            // fields.
            DebugUtils.Log(null, Names.n276 + evt.StateKey + Names.n279 + variant + Names.n315 + evt.Moment
                + Names.n273 + evt.Outcome + Names.n296 + evt.ActivationId + Names.n85 + actorTag + Names.n175 + targetTag
                + Names.n240 + (evt.StepName ?? Names.n97) + Names.n20 + phase);
        }
    }
}
