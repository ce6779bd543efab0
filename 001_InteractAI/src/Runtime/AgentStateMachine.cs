/*
 * Runs one active state plus at most one pending state that waits for a clock time. Update, called
 * each tick, promotes a due pending state, then processes the current one and exits it, leaving
 * none, once it reports completion.
 */
using InteractAI.Interfaces;

namespace InteractAI.Runtime
{
    public class AgentStateMachine<TActor> where TActor : class
    {
        private StateBase<TActor> _current;
        public StateBase<TActor> CurrentState => _current;

        private StateBase<TActor> _pending;
        private int _pendingActivationTime;

        public bool HasPendingState => _pending != null;

        public void SetState(StateBase<TActor> state)
        {
            _current?.OnExit();
            _current = state;
            // A state's time runs from its activation, so a delayed state gets its whole Duration.
            if (_current != null) _current.StartTime = _current.Clock.CurrentTime;
            _current?.OnEnter();
            // A direct switch also cancels any pending state.
            _pending = null;
        }

        public void SetStateDelayed(StateBase<TActor> state, int activationTime)
        {
            // There is one slot, so a newer delayed state replaces the older one.
            _pending = state;
            _pendingActivationTime = activationTime;
        }

        public void Update(IGameClock clock)
        {
            if (_pending != null && clock.CurrentTime >= _pendingActivationTime)
            {
                // An activation time of 5000 fires on the first Update at 5000 or later, and the
                // new state is processed in that same call.
                SetState(_pending);
                _pending = null;
            }

            if (_current != null)
            {
                _current.Process();
                if (_current.CheckCompletion())
                {
                    _current.OnExit();
                    _current = null;
                }
            }
        }

        public void Clear()
        {
            _current?.OnExit();
            _current = null;
            _pending = null;
        }
    }
}
