/*
 * Makes a ped play an investigate animation together with a speech line, and reports whether both
 * actually happened. OnEnter checks the ped, blocks event reactions and requests the animation
 * dictionary. Process is then called each tick: it waits for the dictionary, starts the animation
 * and speech, records whether each was ever seen playing, and allows up to three starts. Success
 * sets IsDone once both have been seen and both have stopped. Failure goes through Fail, which
 * also sets the finished flag and a pending message for the caller.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace AmbulanceStates
{
    internal sealed class InvestigateState : StateBase
    {
        private const string BaseAnimDict = "amb@code_human_police_investigate@idle_a";
        private const string BaseAnimName = "idle_b";
        private const string RequestBackupEntry = "REQUEST_BACKUP";

        private readonly Config _config;

        /// <summary>
        /// The start flag allows one TASK_PLAY_ANIM plus speech per attempt. The two observed flags
        /// latch true on the first tick each is detected and are never reset, so the animation and
        /// the speech may be seen on different ticks or even different attempts.
        /// </summary>
        private bool _animationStarted;
        private bool _animationObserved;
        private bool _speechObserved;
        private int _attemptCount;
        private bool _finished;
        private string _pendingMessage;

        public InvestigateState(Ped ped, Config config)
            : base(ped, 0)
        {
            _config = config;
        }

        /// <summary>
        /// Only Fail sets this flag. It is true after a failure and stays false on normal
        /// completion, where only IsDone is set.
        /// </summary>
        public bool IsFinished()
        {
            return _finished;
        }

        private void SetFinished(bool value)
        {
            _finished = value;
        }

        public string PendingMessage()
        {
            return _pendingMessage;
        }

        private void SetPendingMessage(string value)
        {
            _pendingMessage = value;
        }

        public override string DisplayName
        {
            get { return StringTable.InvestigateDisplayName(); }
        }

        public override Color DebugColor
        {
            get { return Color.Orange; }
        }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                Fail(StringTable.InvestigateInvalidReason());
                return;
            }

            BlockPermanentEventsForState();

            // Alongside the call above, keeps the ped from reacting to ambient non-temporary
            // events that would cancel the animation task.
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            Ped.Weapons.Select(WeaponHash.Unarmed);
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.InvestigateAnimDict());
            Status = StringTable.InvestigateStartingStatus();
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                Fail(StringTable.PedDeadReason());
                return;
            }

            // Dictionary loading is asynchronous. The request is repeated and the tick ends until
            // HAS_ANIM_DICT_LOADED reports it loaded, and these ticks do not count as an attempt.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.InvestigateAnimDict()))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.InvestigateAnimDict());
                return;
            }

            var animationPlaying = Function.Call<bool>(
                Hash.IS_ENTITY_PLAYING_ANIM,
                Ped.Handle,
                StringTable.InvestigateAnimDict(),
                StringTable.InvestigateAnimName(),
                3);

            var speechPlaying = Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, Ped.Handle);
            if (animationPlaying)
            {
                _animationObserved = true;
            }

            if (speechPlaying)
            {
                _speechObserved = true;
            }

            // Starting an attempt returns at once, so detection of the new animation and speech
            // begins on the following tick.
            if (!_animationStarted)
            {
                _animationStarted = true;
                _attemptCount++;
                Function.Call(
                    Hash.TASK_PLAY_ANIM,
                    Ped.Handle,
                    StringTable.InvestigateAnimDict(),
                    StringTable.InvestigateAnimName(),
                    8.0f,
                    -8.0f,
                    -1,
                    48,
                    0.0f,
                    false,
                    false,
                    false);
                PedSpeech.PlaySpeech(Ped, StringTable.InvestigateSpeechName(), StringTable.DefaultSpeechParams());
                Status = StringTable.InvestigatePlayingStatus();
                return;
            }

            if (!_animationObserved || !_speechObserved)
            {
                // When neither is playing and fewer than three starts have been made, clearing the
                // start flag makes the next tick start another attempt. This also happens on the
                // tick right after a start if neither has been detected yet.
                if (!animationPlaying && !speechPlaying && _attemptCount < 3)
                {
                    _animationStarted = false;
                    return;
                }

                // Example: after the third start the animation was seen but the speech never was.
                // Once the animation ends, neither is playing, so the state fails with the
                // observed flags (True, False) in the message. While either is still playing it
                // keeps waiting.
                if (_attemptCount >= 3 && !animationPlaying && !speechPlaying)
                {
                    Fail(string.Format(StringTable.InvestigateIncompleteFormat(), _animationObserved, _speechObserved));
                }

                return;
            }

            // Both have been seen at some point, so completion now only waits until neither is
            // playing.
            if (animationPlaying || speechPlaying)
            {
                return;
            }

            IsDone = true;
            Status = StringTable.InvestigateFinishedStatus();

            DebugUtils.Log(
                _config,
                string.Format(
                    StringTable.InvestigateFinishedLogFormat(),
                    Ped.Handle));
        }

        /// <summary>
        /// Marks the state done and stores the reason for the caller. A handle of 0 is logged when
        /// the ped reference is null.
        /// </summary>
        private void Fail(string reason)
        {
            SetFinished(true);
            SetPendingMessage(reason);
            IsDone = true;
            DebugUtils.Log(_config, string.Format(StringTable.InvestigateFailedLogFormat(), Ped != null ? Ped.Handle : 0, reason));
        }
    }
}
