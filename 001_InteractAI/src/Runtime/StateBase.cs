using InteractAI.Interfaces;

namespace InteractAI.Runtime
{
    /// <summary>
    /// Base of every state an <see cref="AgentStateMachine{TActor}"/> runs. The start time is read
    /// from the clock when the state is built, and again when a machine activates it after a delay;
    /// Duration is measured from it.
    /// </summary>
    public abstract class StateBase<TActor> where TActor : class
    {
        protected StateBase(TActor actor, int duration, IGameClock clock)
        {
            Actor = actor;
            Duration = duration;
            Clock = clock;
            StartTime = clock.CurrentTime;
        }

        public TActor Actor { get; }
        public IGameClock Clock { get; }
        public int Duration { get; }
        public int StartTime { get; protected internal set; }

        public string Status { get; set; } = "";
        public bool IsDone { get; set; }

        public abstract string DisplayName { get; }

        /// <summary>
        /// Blocking states keep other orders from replacing them until they end.
        /// </summary>
        public virtual bool IsBlocking => true;

        public virtual void OnEnter() { }
        public abstract void Process();
        public virtual void OnExit() { }

        /// <summary>
        /// The machine ends the state when this returns true; by default once it is done.
        /// </summary>
        public virtual bool CheckCompletion() => IsDone;
    }
}
