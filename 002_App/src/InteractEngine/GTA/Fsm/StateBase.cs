using System.Collections.Generic;
using System.Drawing;
using GTA;
using InteractAI.Runtime;
using InteractEngine.GTA.Reactions;

namespace InteractEngine.GTA.Fsm
{
    /// <summary>
    /// Base of every ped state: the AI library's state over a game ped, timed by the game clock.
    /// PedStateMachine attaches its reaction host, reports entry, runs OnEnter and Process, reports
    /// the end and calls ExitState.
    /// </summary>
    public abstract class StateBase : StateBase<Ped>
    {
        private static readonly IReadOnlyCollection<int> NoHandles = new int[0];
        private static long lastActivationId;

        private IStateReaction reaction;
        private long activationId;
        private bool activationOpen;
        private bool blocksPermanentEvents;
        private bool blockedBefore;

        protected StateBase(Ped ped, int duration) : base(ped, duration, GameClock.Instance)
        {
        }

        /// <summary>The ped this state drives.</summary>
        public Ped Ped => Actor;

        /// <summary>The ped the state is aimed at; reported to reactions as the target.</summary>
        public Ped CurrentTarget { get; set; }

        /// <summary>Name of the scene step that set this state; the scene sets it.</summary>
        public string StepName { get; set; }

        /// <summary>Raised by a state to end the whole scene it runs in.</summary>
        public bool RequestEnd { get; set; }

        /// <summary>Colour of the state's debug overlay.</summary>
        public virtual Color DebugColor => Color.White;

        /// <summary>
        /// Handles of other peds this state drives, so other systems leave them alone. None by
        /// default.
        /// </summary>
        public virtual IReadOnlyCollection<int> OwnedCrewHandles => NoHandles;

        /// <summary>
        /// A passive state gives the ped no active task; scene steps do not wait for it.
        /// </summary>
        public virtual bool IsPassive => false;

        /// <summary>
        /// Ends the state once it is done or once Duration has passed since StartTime.
        /// </summary>
        public override bool CheckCompletion()
        {
            return IsDone || Clock.CurrentTime - StartTime > Duration;
        }

        /// <summary>Kind of state reported to reactions; the class name unless a state names its own.</summary>
        protected virtual string ReactionStateKey => GetType().Name;

        /// <summary>Variant reported to reactions; none by default.</summary>
        protected virtual string ReactionVariantKey => null;

        /// <summary>Phase reported to reactions; none by default.</summary>
        protected virtual string ReactionPhaseKey => null;

        /// <summary>
        /// Handles of the peds that still exist, null and removed peds left out.
        /// </summary>
        public static IReadOnlyCollection<int> LiveHandles(IEnumerable<Ped> peds)
        {
            List<int> handles = new List<int>();
            foreach (Ped ped in peds)
            {
                if (ped != null && ped.Exists())
                {
                    handles.Add(ped.Handle);
                }
            }
            return handles;
        }

        /// <summary>
        /// Blocks permanent events on the ped until the state exits, so ambient reactions do not
        /// override its tasks. ExitState puts back the value the ped had before.
        /// </summary>
        protected void BlockPermanentEventsForState()
        {
            if (Ped == null || !Ped.Exists()) return;
            if (!blocksPermanentEvents)
            {
                blockedBefore = Ped.BlockPermanentEvents;
                blocksPermanentEvents = true;
            }
            Ped.BlockPermanentEvents = true;
        }

        /// <summary>
        /// Leaves the state: runs OnExit, then lifts a block BlockPermanentEventsForState set.
        /// </summary>
        public void ExitState()
        {
            OnExit();
            if (blocksPermanentEvents)
            {
                blocksPermanentEvents = false;
                if (Ped != null && Ped.Exists())
                {
                    Ped.BlockPermanentEvents = blockedBefore;
                }
            }
        }

        /// <summary>Sets the listener that hears this state's activation and end; null for none.</summary>
        public void AttachReaction(IStateReaction reactionHost)
        {
            reaction = reactionHost;
        }

        /// <summary>
        /// Reports that the state became current. Each call starts a new activation, and
        /// StartTime is read again so a state queued ahead of time gets its whole Duration.
        /// </summary>
        public void EmitReactionEntered()
        {
            activationId = ++lastActivationId;
            activationOpen = true;
            StartTime = Clock.CurrentTime;
            Emit(StateReactionMoment.StateActivated, null);
        }

        /// <summary>
        /// Reports the end of the current activation: Success as expired, Interrupted as
        /// stopped. Only the first call after an activation reports; later calls do nothing.
        /// </summary>
        public void EmitReactionTerminated(StateOutcome outcome)
        {
            if (!activationOpen) return;
            activationOpen = false;
            Emit(outcome == StateOutcome.Interrupted ? StateReactionMoment.StateStopped : StateReactionMoment.StateExpired, outcome);
        }

        private void Emit(StateReactionMoment moment, StateOutcome? outcome)
        {
            if (reaction == null) return;
            reaction.OnStateReaction(new StateReactionEvent(Ped, CurrentTarget, activationId, ReactionStateKey, moment, ReactionVariantKey, ReactionPhaseKey, outcome, StepName));
        }
    }
}
