/*
 * Faces a target and plays a threatening animation. Entry looks at the target and requests the
 * dictionary, and the first Process plays the animation once. The state ends after Duration, and
 * exit releases the dictionary.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    public class StateThreaten : StateBase<IAgent>
    {
        private readonly IAgent _target;
        private readonly string _animDict;
        private readonly string _animName;
        private bool _animStarted;

        public override string DisplayName => "THREATEN";

        public StateThreaten(IAgent actor, int duration, IAgent target, string animDict, string animName, IGameClock clock)
            : base(actor, duration, clock)
        {
            _target = target;
            _animDict = animDict;
            _animName = animName;
        }

        public override void OnEnter()
        {
            if (_target != null)
            {
                // LOOK_AT is issued only here, with no alive check and no repeat in Process.
                Actor.ExecuteAction("LOOK_AT", _target);
            }

            if (!string.IsNullOrEmpty(_animDict))
            {
                Actor.ExecuteAction("REQUEST_ANIM", _animDict);
            }
        }

        public override void Process()
        {
            // Needs both a dictionary and a name; if either is missing, no animation plays and the
            // state simply waits out Duration.
            if (!_animStarted && !string.IsNullOrEmpty(_animDict) && !string.IsNullOrEmpty(_animName))
            {
                Actor.ExecuteAction("PLAY_ANIM", new[] { _animDict, _animName });
                _animStarted = true;
            }

            if (Clock.CurrentTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        public override void OnExit()
        {
            // Uses the same condition as the request in OnEnter, so a dictionary is removed only
            // if it was requested.
            if (!string.IsNullOrEmpty(_animDict))
            {
                Actor.ExecuteAction("REMOVE_ANIM_DICT", _animDict);
            }
        }
    }
}
