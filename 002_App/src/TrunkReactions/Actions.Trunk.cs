/*
 * Defines two trunk reaction states that differ only in their display name and in the string-table
 * entries they pass to the base as clip and speech names. The shared base runs one flow. It checks
 * the ped, target and loaded dictionary on entry, then pursues the target on every tick. Once the
 * dictionary is ready, it checks once that the clip has a duration, then plays the clip with the
 * upper-body bits added. It ends at 95% progress and replays the clip whenever it stops earlier.
 */
using GTA;
using GTA.Math;
using GTA.Native;

using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;

using Localization;
using Support;

namespace TrunkReactions
{
    /// <summary>
    /// Registered under this action key; adds only a display name and the refusal pair of entries.
    /// </summary>
    [StateAction("TRUNK_NEGATIVE_REACTION")]
    [EditorInfo("Refuse (trunk reaction)", "Social")]
    internal sealed class RefuseTrunkReaction : AnimationStates.TrunkReactionBase
    {
        private const string ClipName = "trunk_negative_reaction";
        private const string SpeechName = "GENERIC_NO";

        public override string DisplayName => StringTable.CxP();

        /// <summary>
        /// The caller's flags go straight through; the base adds UpperBodyFlag to them.
        /// </summary>
        public RefuseTrunkReaction(Ped ped, int playerHandle, Ped target, int flags, InteractV.Configuration.Config config)
            : base(ped, playerHandle, target, StringTable.Cxp(), StringTable.CxQ(), flags, config)
        {
        }
    }

    [StateAction("TRUNK_POSITIVE_REACTION")]
    [EditorInfo("Accept (trunk reaction)", "Social")]
    internal sealed class AcceptTrunkReaction : AnimationStates.TrunkReactionBase
    {
        private const string ClipName = "trunk_positive_reaction";
        private const string SpeechName = "GENERIC_YES";

        public override string DisplayName => StringTable.Cxq();

        public AcceptTrunkReaction(Ped ped, int playerHandle, Ped target, int flags, InteractV.Configuration.Config config)
            : base(ped, playerHandle, target, StringTable.CxR(), StringTable.Cxr(), flags, config)
        {
        }
    }
}

namespace AnimationStates
{
    /// <summary>
    /// Shared flow for trunk reactions; derived classes supply only the clip, the speech and the
    /// caller's flags.
    /// </summary>
    internal abstract class TrunkReactionBase : StateBase
    {
        protected const string TrunkAnimDict = "anim@scripted@cbr3@ig1_vehicle_trunk_reaction@male@";
        /// <summary>
        /// Always ORed into the caller's flags. For example, caller flags 1 become 49, and 0 become
        /// 48.
        /// </summary>
        private const int UpperBodyFlag = 48;
        private const float FinishPhase = 0.95f;
        private readonly string clipName;
        private readonly string speechName;
        private readonly int playFlags;
        private readonly InteractV.Configuration.Config configuration;
        /// <summary>
        /// Drives the approach to the target on each tick; when it reports failure, the state ends.
        /// </summary>
        private readonly TargetPursuit pursuit;
        private bool animStarted;
        /// <summary>
        /// Records that the clip was seen playing, so a stop before the finish counts as a restart.
        /// </summary>
        private bool wasPlaying;
        /// <summary>
        /// Makes the duration check run once, on the first tick after the dictionary is ready.
        /// </summary>
        private bool durationChecked;
        private bool restartLogged;
        private bool spoke;

        protected TrunkReactionBase(Ped ped, int playerHandle, Ped target, string clip, string speech, int animFlags, InteractV.Configuration.Config config)
            : base(ped, playerHandle)
        {
            clipName = clip;
            speechName = speech;
            playFlags = animFlags | UpperBodyFlag;
            configuration = config;
            pursuit = new TargetPursuit(target, false);
        }

        public override void OnEnter()
        {
            // Ends the state before anything is requested when the ped is unusable or the pursuit
            // reports the target invalid.
            if (Ped == null || !Ped.Exists() || Ped.IsDead || !pursuit.IsTargetValid())
            {
                IsDone = true;
                return;
            }

            // The dictionary must already be loaded at entry; otherwise the state logs and ends
            // without playing.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bRd()))
            {
                DebugUtils.Log(configuration, StringTable.bRE());
                IsDone = true;
                return;
            }

            BlockPermanentEventsForState();
            // Resets the pursuit cooldown so the first Process tick pursues right away.
            pursuit.ResetCooldown();
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bRd());
            Status = StringTable.bRe();
        }

        public override void Process()
        {
            if (IsDone)
            {
                return;
            }

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // Runs before any animation step on every tick, so losing the target ends the state
            // even in the middle of the clip.
            if (!pursuit.PursueTarget(Ped))
            {
                Status = StringTable.bRF();
                IsDone = true;
                return;
            }

            if (!AnimUtils.IsDictReady(StringTable.bRd()))
            {
                return;
            }

            if (!durationChecked)
            {
                durationChecked = true;
                // A duration of zero or less is treated as a missing clip, which is logged before
                // the state ends.
                if (Function.Call<float>(Hash.GET_ANIM_DURATION, StringTable.bRd(), clipName) <= 0f)
                {
                    DebugUtils.Log(configuration, StringTable.bRf() + clipName + StringTable.bRG());
                    IsDone = true;
                    return;
                }
            }

            if (!animStarted)
            {
                PlayReaction();
                return;
            }

            // Normalized progress of the clip from 0 to 1; for example, 0.96 meets FinishPhase and
            // ends the state.
            var normalized = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.bRd(), clipName);
            Status = string.Format(StringTable.bRg(), normalized);
            if (normalized >= FinishPhase)
            {
                Status = StringTable.bRH();
                IsDone = true;
                return;
            }

            // While the clip is running, the state only marks it as seen and waits.
            if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.bRd(), clipName, 3))
            {
                wasPlaying = true;
                return;
            }

            // The clip is played again if it stopped short of 95% or has not started yet. Only a
            // replay after it was seen playing is logged, and only the first time.
            if (wasPlaying)
            {
                // The clip stopped before finishing: play it again.
                if (restartLogged == false)
                {
                    restartLogged = true;
                    DebugUtils.Log(configuration, string.Format(StringTable.bRh(), Ped.Handle, clipName));
                }
                wasPlaying = false;
                PlayReaction();
            }
            else
            {
                PlayReaction();
            }
        }

        private void PlayReaction()
        {
            Function.Call(
                Hash.TASK_PLAY_ANIM,
                Ped.Handle,
                StringTable.bRd(),
                clipName,
                8f,
                -8f,
                -1,
                playFlags,
                0f,
                false,
                false,
                false);
            // Speech plays on the first start only, not on replays.
            if (!spoke)
            {
                spoke = true;
                PedSpeech.PlaySpeech(Ped, speechName, StringTable.kF());
            }
            animStarted = true;
            Status = StringTable.bRI();
        }

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists())
            {
                // Stops the clip with a -4 blend-out if the ped still exists, before the pursuit's
                // tasks are released and the dictionary is removed.
                Function.Call(Hash.STOP_ANIM_TASK, Ped.Handle, StringTable.bRd(), clipName, -4f);
            }

            TargetPursuit.ReleaseFromTasks(Ped);
            Function.Call(Hash.REMOVE_ANIM_DICT, StringTable.bRd());
        }
    }
}
