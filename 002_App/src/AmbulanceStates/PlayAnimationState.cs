/*
 * Makes a follower ped play an animation from a named dictionary while walking toward a carrier
 * ped, and stops once it gets close, the animation ends or the walk ends. OnEnter checks both peds
 * and the dictionary and then requests the dictionary. Process waits for the load, issues both
 * tasks once, and then polls them each tick. Finish records a reason, logs it once and sets
 * IsDone, and OnExit stops the animation.
 */
namespace AmbulanceStates
{
    using System.Drawing;
    using GTA;
    using InteractV.Configuration;
    using InteractV.Helpers;
    using InteractV.Runtime;
    using Localization;

    internal sealed class PlayAnimationState : StateBase
    {
        /// <summary>
        /// Task id passed to GET_IS_TASK_ACTIVE each tick to judge whether the go-to task issued in
        /// Process is still running.
        /// </summary>
        private const int FollowTaskId = 178;
        private const int AnimFlags = 49;

        private readonly Ped _carrier;
        private readonly Config _config;
        private readonly string _dict;
        private readonly string _anim;
        private readonly float _followRange;
        private readonly float _followSpeed;
        private bool _animStarted;
        /// <summary>
        /// These latch on the first tick the animation or the follow task is seen running, so a
        /// task that has not started yet reads as pending rather than ended.
        /// </summary>
        private bool _animSeen;
        private bool _followSeen;
        /// <summary>
        /// Keeps Finish from logging more than once; Status and IsDone are still written on every
        /// call.
        /// </summary>
        private bool _finished;

        public override string DisplayName
        {
            get { return StringTable.PlayAnimationTitle(); }
        }

        public override Color DebugColor
        {
            get { return Color.CornflowerBlue; }
        }

        public PlayAnimationState(Ped follower, int hash, Ped carrier, Config config, string dict, string anim, float followRange, float followSpeed)
            : base(follower, hash)
        {
            _carrier = carrier;
            _config = config;
            _dict = dict ?? string.Empty;
            _anim = anim ?? string.Empty;
            // Values at or below the floor fall back to defaults: a range of 0 becomes 2.5 while
            // 0.3 is kept, and a speed of 0.05 becomes 1.
            _followRange = followRange > 0.25f ? followRange : 2.5f;
            _followSpeed = followSpeed > 0.1f ? followSpeed : 1f;
            CurrentTarget = carrier;
        }

        public override void OnEnter()
        {
            if (!BothAlive())
            {
                Finish(StringTable.PedsUnavailableReason());
                return;
            }

            // Null dictionary or animation names were turned into empty strings in the
            // constructor, so they fail here before any native call gets them.
            if (string.IsNullOrWhiteSpace(_dict) || string.IsNullOrWhiteSpace(_anim) ||
                !GTA.Native.Function.Call<bool>(GTA.Native.Hash.DOES_ANIM_DICT_EXIST, _dict))
            {
                Status = StringTable.MissingAnimationStatus() + _dict + StringTable.AnimationSeparator() + _anim;
                Finish(StringTable.MissingAnimationReason());
                return;
            }

            BlockPermanentEventsForState();
            GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            // The request only starts loading; Process polls HAS_ANIM_DICT_LOADED and issues no
            // task until the dictionary is ready.
            GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, _dict);
            Status = StringTable.LoadingAnimationStatus() + _anim;
            DebugUtils.Log(_config,
                string.Format(StringTable.PlayAnimationStartLog(), Ped.Handle, _carrier.Handle, _dict, _anim) +
                string.Format(StringTable.PlayAnimationRangeLog(), DistanceToCarrier(), _followRange, _followSpeed));
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (!BothAlive())
            {
                Finish(StringTable.PedsLostReason());
                return;
            }

            float distance = DistanceToCarrier();
            // The first phase runs once: it waits for the dictionary, then starts the go-to task
            // and the animation on the same tick.
            if (!_animStarted)
            {
                if (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, _dict))
                {
                    Status = string.Format(StringTable.WaitingForDictionaryStatus(), _anim, distance);
                    return;
                }

                // The go-to task is issued before the animation. _animStarted then stops both from
                // being issued again, and the early return skips the finish checks on this tick.
                GTA.Native.Function.Call(
                    GTA.Native.Hash.TASK_GO_TO_ENTITY,
                    Ped.Handle, _carrier.Handle, -1,
                    _followRange, _followSpeed, 1073741824, 0);
                GTA.Native.Function.Call(
                    GTA.Native.Hash.TASK_PLAY_ANIM,
                    Ped.Handle, _dict, _anim, 8f, -8f, -1, AnimFlags, 0f, false, false, false);
                _animStarted = true;
                Status = string.Format(StringTable.AnimationStartedStatus(), _anim, distance);
                DebugUtils.Log(_config,
                    string.Format(StringTable.AnimationStartedLog(), Ped.Handle, _anim, AnimFlags) +
                    string.Format(StringTable.DistanceLog(), distance));
                return;
            }

            // The animation and follow states are read fresh each tick and compared with the
            // latches to tell "never started" from "stopped".
            bool animPlaying = AnimUtils.IsAnimPlaying(Ped, _dict, _anim);
            bool followActive = GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_IS_TASK_ACTIVE, Ped.Handle, FollowTaskId);
            if (animPlaying)
            {
                _animSeen = true;
            }

            if (followActive)
            {
                _followSeen = true;
            }

            string animState = animPlaying ? StringTable.PlayingLabel() : _animSeen ? StringTable.EndedLabel() : StringTable.PendingLabel();
            string followState = followActive ? StringTable.FollowingLabel() : _followSeen ? StringTable.EndedLabel() : StringTable.PendingLabel();
            Status = string.Format(StringTable.PlayAnimationProgressStatus(), _anim, distance, animState, followState);

            // Order of the finish checks: reaching the carrier wins over the others, and its
            // reason depends on whether the animation was ever seen. For example, with a 2.5 range
            // and a distance of 2.0, the state finishes even while both tasks are still active.
            if (distance <= _followRange)
            {
                Finish(_animSeen ? StringTable.ReachedAfterAnimationReason() : StringTable.ReachedBeforeAnimationReason());
                return;
            }

            // The state finishes only after the animation has been seen and then stops, so a slow
            // start does not end the state.
            if (_animSeen && !animPlaying)
            {
                Finish(StringTable.AnimationEndedReason());
                return;
            }

            if (_followSeen && !followActive)
            {
                Finish(StringTable.FollowEndedReason());
            }
        }

        public override void OnExit()
        {
            // Runs even if the animation never started, as long as the ped exists and both names
            // are non-empty.
            if (Ped != null && Ped.Exists() && !string.IsNullOrWhiteSpace(_dict) && !string.IsNullOrWhiteSpace(_anim))
            {
                GTA.Native.Function.Call(GTA.Native.Hash.STOP_ANIM_TASK, Ped.Handle, _dict, _anim, -4f);
            }
        }

        private bool BothAlive()
        {
            return Ped != null && Ped.Exists() && !Ped.IsDead &&
                _carrier != null && _carrier.Exists() && !_carrier.IsDead;
        }

        /// <summary>
        /// This reads both peds' positions, so callers check BothAlive first.
        /// </summary>
        private float DistanceToCarrier()
        {
            return Ped.Position.DistanceTo(_carrier.Position);
        }

        private void Finish(string reason)
        {
            if (!_finished)
            {
                _finished = true;
                string pedHandle = Ped != null && Ped.Exists() ? Ped.Handle.ToString() : StringTable.NoHandleLabel();
                string carrierHandle = _carrier != null && _carrier.Exists() ? _carrier.Handle.ToString() : StringTable.NoHandleLabel();
                // Distance is computed only when BothAlive holds, because DistanceToCarrier reads
                // both positions.
                string distance = BothAlive() ? DistanceToCarrier().ToString(StringTable.DistanceNumberFormat()) : StringTable.UnknownDistanceLabel();
                DebugUtils.Log(_config,
                    StringTable.PlayAnimationFinishLog() + reason +
                    StringTable.FinishPedLabel() + pedHandle +
                    StringTable.FinishTargetLabel() + carrierHandle +
                    StringTable.FinishAnimationLabel() + _dict + StringTable.AnimationSeparator() + _anim +
                    StringTable.FinishDistanceLabel() + distance +
                    StringTable.FinishLogSuffix());
            }

            Status = reason;
            IsDone = true;
        }
    }
}
