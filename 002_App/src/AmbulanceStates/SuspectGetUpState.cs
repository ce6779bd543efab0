/*
 * Plays a get-up clip for a ped lying on the ground, choosing the clip from the body's
 * orientation. OnEnter reads bone positions to pick the clip, loads the exit-ratio tuning and the
 * dictionary, and starts the anim at once if the dictionary is ready. Otherwise Process keeps
 * requesting the dictionary until it is. After starting, Process checks that playback began,
 * allowing one tick of grace. It then hands AnimUtils.IsAnimFinished the elapsed time since the
 * start and the exit ratio to decide when the state is done. Event blocking set on enter is undone
 * on exit.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
namespace AmbulanceStates
{
    /// <summary>
    /// Suspect ground getup from mp_arrest_paired; the clip is picked from the ped's lying pose.
    /// </summary>
    [StateAction("SUSPECT_GETUP_STATE")]
    [EditorInfo("Suspect Get Up", "Police")]
    internal class SuspectGetUpState : StateBase
    {
        private readonly Config _config;
        private string _clipName;
        /// <summary>
        /// Game time at which the anim task was issued. Process passes GameTime minus this as
        /// elapsed milliseconds.
        /// </summary>
        private int _timeoutCheckTime;
        private bool _animStarted;
        private bool _readyVerified;
        /// <summary>
        /// Ensures the one-tick wait for unconfirmed playback happens at most once.
        /// </summary>
        private bool _verifyGraceUsed;
        private const string DictName = "mp_arrest_paired";
        private const float BlendIn = 8f;
        private const float BlendOut = -8.0f;
        private const int SKEL_Pelvis = 11816;
        private const int SKEL_Head = 31086;
        private const int SKEL_L_Clavicle = 64729;
        private const int SKEL_R_Clavicle = 10706;
        /// <summary>
        /// Default value only; OnEnter replaces it with the StateTuning value.
        /// </summary>
        private float _exitRatio = 0.92f;

        public SuspectGetUpState(Ped ped, int priority, Config config)
            : base(ped, priority)
        {
            _config = config;
        }

        public override string DisplayName => StringTable.TextSlot13466();
        public override Color DebugColor => Color.Gold;

        public override void OnEnter()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                Status = StringTable.TextSlot13072();
                return;
            }
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            // The clip is chosen before StartAnimation ragdolls and animates the ped, so the bones
            // still show the lying pose.
            _clipName = ResolveGroundGetupClip();
            _exitRatio = StateTuning.Get(StringTable.TextSlot8443());
            AnimUtils.LoadAnimDict(StringTable.TextSlot5911());

            if (!AnimUtils.IsDictReady(StringTable.TextSlot5911()))
            {
                Status = StringTable.TextSlot13467();
                return;
            }
            StartAnimation();
        }

        public override void Process()
        {
            if (IsDone)
                return;

            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                Status = StringTable.TextSlot13072();
                return;
            }
            if (!_animStarted)
            {
                if (AnimUtils.IsDictReady(StringTable.TextSlot5911()))
                {
                    StartAnimation();
                    return;
                }

                AnimUtils.LoadAnimDict(StringTable.TextSlot5911());
                Status = StringTable.TextSlot13467();
                return;
            }

            // The finish check waits one tick for playback to be confirmed, so a task that has not
            // taken hold yet is not read as a finished clip; after that the timeout still applies.
            if (!_readyVerified)
            {
                _readyVerified = VerifyPlaybackStarted();
                Status = StringTable.TextSlot13468() + _clipName + StringTable.TextSlot7();

                if (!_readyVerified && !_verifyGraceUsed)
                {
                    _verifyGraceUsed = true;
                    return;
                }
            }

            // For example, with a start at 30000 and a current time of 31500, 1500 ms elapsed is
            // passed along with _exitRatio.
            if (AnimUtils.IsAnimFinished(Ped, StringTable.TextSlot5911(), _clipName, Game.GameTime - _timeoutCheckTime, _exitRatio))
            {
                IsDone = true;
                Status = StringTable.TextSlot13469();
            }
        }

        private bool VerifyPlaybackStarted()
        {
            bool playing = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, StringTable.TextSlot5911(), _clipName, 3);
            float currentTime = Function.Call<float>(Hash.GET_ENTITY_ANIM_CURRENT_TIME, Ped.Handle, StringTable.TextSlot5911(), _clipName);
            // Either signal is enough: a current time above zero shows the clip has advanced even
            // if the playing check reports false.
            return playing || currentTime > 0f;
        }

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists() && !Ped.IsDead)
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);
        }

        private void StartAnimation()
        {
            Function.Call(
                Hash.SET_PED_TO_RAGDOLL,
                Ped.Handle,
                0,
                0,
                0,
                false,
                false,
                false);
            // Duration -1 lets the clip run its own length, and flag 0 plays it once without
            // looping.
            Function.Call(
                Hash.TASK_PLAY_ANIM,
                Ped.Handle,
                StringTable.TextSlot5911(),
                _clipName,
                SuspectGetUpState.BlendIn,
                SuspectGetUpState.BlendOut,
                -1,
                0,
                1f,
                false,
                false,
                false);
            // The start time is taken after the task is issued, so the elapsed time counts from
            // playback start rather than from state entry.
            _timeoutCheckTime = Game.GameTime;
            _animStarted = true;
            Status = StringTable.TextSlot13468() + _clipName + StringTable.TextSlot7();
            DebugUtils.Log(_config,
                string.Format(StringTable.TextSlot13470(), Ped.Handle, _clipName));
        }

        /// <summary>
        /// The pelvis-to-head axis crossed with the left-to-right clavicle axis gives the chest's
        /// facing direction. For example, body (1,0,0) with shoulders (0,1,0) gives (0,0,1), so Z ≥
        /// 0.45 selects the first clip; shoulders (0,-1,0) give Z = -1 and the second clip. With
        /// |Z| &lt; 0.45 the ped is on its side, and the lower clavicle decides. Degenerate axes or
        /// a tie fall back to the first clip.
        /// </summary>
        private string ResolveGroundGetupClip()
        {
            Vector3 pelvis = BonePos(SKEL_Pelvis);
            Vector3 head = BonePos(SKEL_Head);
            Vector3 leftClavicle = BonePos(SKEL_L_Clavicle);
            Vector3 rightClavicle = BonePos(SKEL_R_Clavicle);

            var bodyAxis = head - pelvis;
            var shoulderAxis = rightClavicle - leftClavicle;
            // Axes shorter than 0.05 mean the bone positions nearly coincide, so no orientation
            // can be read.
            if (bodyAxis.Length() < 0.05f || shoulderAxis.Length() < 0.05f)
                return StringTable.TextSlot13471();

            bodyAxis.Normalize();
            shoulderAxis.Normalize();

            var cross = Vector3.Cross(bodyAxis, shoulderAxis);
            // Nearly parallel body and shoulder axes give no usable normal.
            if (cross.Length() < 0.05f)
                return StringTable.TextSlot13471();

            cross.Normalize();

            if (cross.Z >= 0.45f)
                return StringTable.TextSlot13471();
            if (cross.Z <= -0.45f)
                return StringTable.TextSlot13472();

            if (leftClavicle.Z < rightClavicle.Z)
                return StringTable.TextSlot13473();
            if (rightClavicle.Z < leftClavicle.Z)
                return StringTable.TextSlot12773();

            return StringTable.TextSlot13471();
        }

        private Vector3 BonePos(int boneId)
        {
            // A zero offset returns the bone's own world position.
            return Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, Ped.Handle, boneId, 0f, 0f, 0f);
        }
    }
}
