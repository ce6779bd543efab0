/*
 * Closing state. On entry it clears tasks and requests the animation dictionary, and the first
 * Process plays the animation and speech. The weapon is holstered from one second after entry. The
 * state ends after Duration, or early when an optional target dies or moves out of range.
 */
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    /// <summary>
    /// Outro state for EndEvent scenarios.
    /// Plays a final animation and speech, holsters weapon, then ends.
    /// </summary>
    public class StateOutro : StateBase<IAgent>
    {
        private readonly string _animDict;
        private readonly string _animName;
        private readonly string _speech;
        private readonly IAgent _target; // Optional: if set, outro only plays while target is alive and nearby

        /// <summary>
        /// Absolute time, set to entry plus 1000. Once it passes, HOLSTER_WEAPON is sent on every
        /// tick rather than once.
        /// </summary>
        private int _hideWeaponTime;
        /// <summary>
        /// Starts at 0, so the first target check runs on the first Process once the clock is past
        /// zero.
        /// </summary>
        private int _nextTargetCheck;
        private const float MaxTargetDistance = 25f;

        public override string DisplayName => "OUTRO";

        public StateOutro(IAgent actor, int duration, string animDict, string animName, string speech, IGameClock clock, IAgent target = null)
            : base(actor, duration, clock)
        {
            _animDict = animDict;
            _animName = animName;
            _speech = speech;
            _target = target;
        }

        public override void OnEnter()
        {
            Actor.ExecuteAction("CLEAR_TASKS", null);
            _hideWeaponTime = Clock.CurrentTime + 1000;
            Status = "Ending";

            if (!string.IsNullOrEmpty(_animDict))
            {
                Actor.ExecuteAction("REQUEST_ANIM", _animDict);
            }
        }

        public override void Process()
        {
            int now = Clock.CurrentTime;

            // Play animation and speech once
            if (Status == "Ending")
            {
                if (!string.IsNullOrEmpty(_animDict) && !string.IsNullOrEmpty(_animName))
                {
                    Actor.ExecuteAction("PLAY_ANIM", new[] { _animDict, _animName });
                }

                if (!string.IsNullOrEmpty(_speech))
                {
                    Actor.ExecuteAction("PLAY_SPEECH", _speech);
                }

                Status = "Playing";
            }

            // Hide weapon
            if (now > _hideWeaponTime)
            {
                Actor.ExecuteAction("HOLSTER_WEAPON", null);
            }

            // If target is set, check if still alive and nearby
            if (_target != null)
            {
                if (now > _nextTargetCheck)
                {
                    // A target checked at 5000 is next checked after 6000, so a target that leaves
                    // range at 5200 is noticed only then.
                    _nextTargetCheck = now + 1000; // Check every 1s

                    if (!_target.IsAlive)
                    {
                        IsDone = true;
                        return;
                    }

                    if (_target.DistanceTo(Actor) > MaxTargetDistance)
                    {
                        IsDone = true;
                        return;
                    }
                }
            }

            // Complete after duration
            if (now > StartTime + Duration)
            {
                IsDone = true;
            }
        }
    }
}
