/*
 * Plays one animation with the given flags. The dictionary is requested on entry, the animation
 * starts on the first Process, and the state ends after Duration.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    public class StatePlayAnim : StateBase<IAgent>
    {
        private readonly string _animDict;
        private readonly string _animName;
        private readonly int _flags;
        /// <summary>
        /// Makes PLAY_ANIM go out once; the flag is never reset, so the animation is not restarted.
        /// </summary>
        private bool _started;

        public override string DisplayName => "ANIM";

        public StatePlayAnim(IAgent actor, int duration, string animDict, string animName, int flags, IGameClock clock)
            : base(actor, duration, clock)
        {
            _animDict = animDict;
            _animName = animName;
            _flags = flags;
        }

        public override void OnEnter()
        {
            if (!string.IsNullOrEmpty(_animDict))
            {
                Actor.ExecuteAction("REQUEST_ANIM", _animDict);
            }
        }

        public override void Process()
        {
            if (!_started)
            {
                // Flags are sent as decimal text in the third slot, so 49 goes out as "49".
                Actor.ExecuteAction("PLAY_ANIM", new[] { _animDict, _animName, _flags.ToString() });
                _started = true;
            }

            if (Clock.CurrentTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }
    }
}
