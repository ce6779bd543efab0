using GTA;

namespace InteractEngine.GTA.Reactions
{
    /// <summary>
    /// Listener a state machine attaches to its states; it hears each state's activation and end.
    /// </summary>
    public interface IStateReaction
    {
        void OnStateReaction(StateReactionEvent evt);
    }

    /// <summary>
    /// Point in a state's life that an event reports.
    /// </summary>
    public enum StateReactionMoment
    {
        /// <summary>The state became current.</summary>
        StateActivated,
        /// <summary>The state was replaced before it finished.</summary>
        StateStopped,
        /// <summary>The state ran its course.</summary>
        StateExpired
    }

    /// <summary>
    /// How a state ended: on its own, or replaced while it was still running.
    /// </summary>
    public enum StateOutcome
    {
        Success,
        Interrupted
    }

    /// <summary>
    /// One activation or end of a state. Both events of one activation carry the same
    /// ActivationId, and every activation gets a new one.
    /// </summary>
    public sealed class StateReactionEvent
    {
        public StateReactionEvent(Ped actor, Ped target, long activationId, string stateKey, StateReactionMoment moment, string variantKey, string phaseKey, StateOutcome? outcome, string stepName)
        {
            Actor = actor;
            Target = target;
            ActivationId = activationId;
            StateKey = stateKey;
            Moment = moment;
            VariantKey = variantKey;
            PhaseKey = phaseKey;
            Outcome = outcome;
            StepName = stepName;
        }

        /// <summary>The ped running the state.</summary>
        public Ped Actor { get; }

        /// <summary>The state's current target; null when it has none.</summary>
        public Ped Target { get; }

        public long ActivationId { get; }

        /// <summary>Which kind of state this is; listeners pick the states they care about by it.</summary>
        public string StateKey { get; }

        public StateReactionMoment Moment { get; }

        /// <summary>The state's variant, when it has several; null or empty otherwise.</summary>
        public string VariantKey { get; }

        /// <summary>The state's phase at the moment of the event; null or empty when it has none.</summary>
        public string PhaseKey { get; }

        /// <summary>How the state ended; null on activation.</summary>
        public StateOutcome? Outcome { get; }

        /// <summary>Name of the scene step that set the state; null outside scenes.</summary>
        public string StepName { get; }
    }
}
