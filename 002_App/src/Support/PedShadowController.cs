/*
 * Keeps a second ped, _owner, physically attached to _drunk and animated with it. Each Tick, while
 * both peds exist and are alive, it requests the needed dictionaries, starts the looping clips of
 * both peds, refreshes the attachment and re-aims an IK target from _drunk onto _owner. The
 * Options value switches the owner between the Follow set (idle and walk clips) and the ambush set
 * (a movement clipset plus one looping clip). Loads are only requested and never awaited, so each
 * clip starts on the first Tick after its dictionary is in, and Tick has to be called repeatedly.
 * Release undoes the attachment, the clips and the registration.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using Localization;

namespace Support
{
    internal sealed class PedShadowController
    {
        /// <summary>
        /// Passed to SET_IK_TARGET in AlignHandsBeforeHandoff together with MoveFollowDistance and
        /// MoveFollowStopRange.
        /// </summary>
        private const int MoveFollowMode = 61163;
        private const int MoveFollowDistance = 4;
        private const int MoveFollowStopRange = 4;
        /// <summary>
        /// FollowSpeed, FollowStartHeading and FollowTargetHeading are used only as arguments of
        /// the attach call in UpdateAttachment.
        /// </summary>
        private const float FollowSpeed = 0.6f;
        private const float FollowStartHeading = -0.5f;
        private const float FollowTargetHeading = -1.0f;
        /// <summary>
        /// UpdateAttachment re-issues the attach call at least every 250 ms, or sooner when the
        /// ground delta moves by more than 0.1.
        /// </summary>
        private const int FollowHeadingIntervalMs = 250;
        private const float FollowHeadingDeltaThreshold = 0.1f;
        private const int TaskWalkToPedTimeoutMs = 49;
        private const float WalkToPedStopRange = 4.0f;
        private const float WalkToPedMoveBlendRatio = -4.0f;
        /// <summary>
        /// Arrive distance and facing angle handed to the PedAligner built in CreateAligner.
        /// </summary>
        private const float WalkToPedArriveDistance = 0.85f;
        private const float WalkToPedFacingDegrees = 35f;
        private const string DrunkClipsetMale = "amb@code_human_wander_drinking@male@base";
        private const string DrunkClipsetFemale = "amb@code_human_wander_drinking_fat@female@base";
        private const string DrunkBaseClip = "static";
        private const string ArrestingDict = "mp_arresting";
        private const string ArrestingIdleClip = "idle";
        private const string ArrestingFollowDict = "move_action@generic@core";
        private const string ArrestingFollowClip = "walk";
        private const string InjuredClipset = "move_m@injured";
        private const string TiredDict = "rcmfanatic1out_of_breath";
        private const string TiredClip = "p_zero_tired_01";

        /// <summary>
        /// _drunk is the anchor. Its gender picks the dictionary and IK offset, and its heading and
        /// velocity drive the owner.
        /// </summary>
        private readonly Ped _drunk;
        private readonly Ped _owner;
        private readonly Options _scenario;

        /// <summary>
        /// Gender-specific offsets handed to SET_IK_TARGET in AlignHandsBeforeHandoff.
        /// </summary>
        private static readonly Vector3 MaleGiftAlignOffset = new Vector3(0f, 0.04f, 0.1f);
        private static readonly Vector3 FemaleGiftAlignOffset = new Vector3(0f, 0.05f, 0.08f);
        /// <summary>
        /// Game time after which UpdateAttachment re-attaches even if the ground delta has not
        /// changed.
        /// </summary>
        private int _nextFollowHeadingLogTime;
        /// <summary>
        /// Ground delta used in the last attach call. A jump of more than 0.1 from it forces an
        /// early re-attach.
        /// </summary>
        private float _lastFollowHeadingDelta;
        /// <summary>
        /// False until the first attach and again after Release, which forces an attach on the next
        /// Tick.
        /// </summary>
        private bool _followStarted;
        /// <summary>
        /// Stops the ambush movement clipset from being re-applied every tick. Release clears it.
        /// </summary>
        private bool _ambushFollowActive;

        /// <summary>
        /// Re-evaluated on every access, so the dictionary always follows _drunk.Gender.
        /// </summary>
        private string DrunkSyncDataDict
        {
            get
            {
                return _drunk.Gender == Gender.Male
                    ? StringTable.DrunkDictMale()
                    : StringTable.DrunkDictFemale();
            }
        }

        /// <summary>
        /// Offset from the drunk at which the aligner places the other ped.
        /// </summary>
        public static readonly Vector3 AlignOffset = new Vector3(0.6f, 0.5f, 0f);

        public PedShadowController(Ped drunk, Ped owner, Options scenario)
        {
            _drunk = drunk;
            _owner = owner;
            _scenario = scenario;
        }

        public PedAligner CreateAligner()
        {
            // Both AlignOffset components are negated, so the aligner receives -0.5 and -0.6, with
            // arrive distance 0.85 and a 35° facing angle.
            return new PedAligner(
                _drunk,
                _owner,
                -AlignOffset.Y,
                false,
                -AlignOffset.X,
                WalkToPedArriveDistance,
                true,
                WalkToPedFacingDegrees,
                0f,
                0f,
                false,
                false);
        }

        /// <summary>
        /// True while the owner is attached to the drunk and both play their animations.
        /// </summary>
        public bool ShouldStayActive
        {
            get
            {
                if (!IsAlive) return false;

                // In the Ambusher scenario the owner idle clip is not required, because
                // PlayOwnerAnim never starts it there. Every other scenario needs that clip
                // playing.
                bool isAttached = Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, _owner.Handle, _drunk.Handle);
                bool stanceReady = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _drunk.Handle, DrunkSyncDataDict, StringTable.DrunkBaseClip(), 3);
                bool followReady = _scenario == Options.Ambusher
                    || Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _owner.Handle, StringTable.OwnerIdleDict(), StringTable.OwnerIdleClip(), 3);
                return isAttached && stanceReady && followReady;
            }
        }

        private bool IsAlive
        {
            get
            {
                return _drunk != null && _drunk.Exists() && !_drunk.IsDead
                    && _owner != null && _owner.Exists() && !_owner.IsDead;
            }
        }

        public void Tick()
        {
            if (!IsAlive) return;

            // Dictionaries are only requested, so on the first ticks the play steps find them
            // unloaded and do nothing. The attach and IK steps run regardless of load state.
            RequestAnims();
            PlayFollowAnim();
            PlayOwnerAnim();
            UpdateAttachment();
            AlignHandsBeforeHandoff();
        }

        private void RequestAnims()
        {
            RequestAnimDict(DrunkSyncDataDict);

            // Follow needs the idle and walk dictionaries. Every other scenario loads the ambush
            // clipset and dictionary instead.
            if (_scenario == Options.Follow)
            {
                RequestAnimDict(StringTable.OwnerIdleDict());
                RequestAnimDict(StringTable.OwnerWalkDict());
            }
            else
            {
                // A clipset has its own load check and request, separate from animation
                // dictionaries.
                if (!Function.Call<bool>(Hash.HAS_ANIM_SET_LOADED, StringTable.OwnerAmbushClipset()))
                {
                    Function.Call(Hash.REQUEST_ANIM_SET, StringTable.OwnerAmbushClipset());
                }

                RequestAnimDict(StringTable.OwnerAmbushDict());
            }
        }

        private static void RequestAnimDict(string dict)
        {
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            }
        }

        private void PlayFollowAnim()
        {
            bool followActive = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _drunk.Handle,
                DrunkSyncDataDict, StringTable.DrunkBaseClip(), 3);

            // The clip is started (blend 4, flags 49) only when it is not playing and the
            // dictionary is loaded, so a running loop is never restarted.
            if (!followActive && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, DrunkSyncDataDict))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _drunk.Handle,
                    DrunkSyncDataDict, StringTable.DrunkBaseClip(), 4f, -4f, -1, 49, 0f, false, false, false);
            }
        }

        private void PlayOwnerAnim()
        {
            if (_scenario == Options.Ambusher)
            {
                // The movement clipset is applied once per activation.
                if (!_ambushFollowActive && Function.Call<bool>(Hash.HAS_ANIM_SET_LOADED, StringTable.OwnerAmbushClipset()))
                {
                    Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, _owner.Handle, StringTable.OwnerAmbushClipset(), 0.35f);
                    _ambushFollowActive = true;
                }

                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.OwnerAmbushDict())
                    && !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _owner.Handle,
                        StringTable.OwnerAmbushDict(), StringTable.OwnerAmbushClip(), 3))
                {
                    Function.Call(Hash.TASK_PLAY_ANIM, _owner.Handle,
                        StringTable.OwnerAmbushDict(), StringTable.OwnerAmbushClip(), 4f, -4f, -1, 49, 0f, false, false, false);
                }

                return;
            }

            // Follow path: the idle loop is re-issued only after it has stopped playing.
            if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.OwnerIdleDict())
                && !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _owner.Handle,
                    StringTable.OwnerIdleDict(), StringTable.OwnerIdleClip(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _owner.Handle,
                    StringTable.OwnerIdleDict(), StringTable.OwnerIdleClip(), 4f, -4f, -1, 49, 0f, false, false, false);
            }
        }

        private void UpdateAttachment()
        {
            float groundDelta = GetGroundDelta();
            // A refresh happens on the first tick, after the interval, or on a delta jump. For
            // example, last 0.20 and now 0.35 differ by 0.15, which exceeds 0.1, so the owner is
            // re-attached at once.
            bool refresh = !_followStarted
                || Game.GameTime >= _nextFollowHeadingLogTime
                || Math.Abs(groundDelta - _lastFollowHeadingDelta) > FollowHeadingDeltaThreshold;

            if (!refresh)
            {
                return;
            }

            // The interval restarts from every refresh, including refreshes triggered by the
            // delta.
            _nextFollowHeadingLogTime = Game.GameTime + FollowHeadingIntervalMs;
            _lastFollowHeadingDelta = groundDelta;

            // The ground delta goes into the attach call between the FollowSpeed and
            // FollowStartHeading constants.
            Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY_PHYSICALLY,
                _owner.Handle,
                _drunk.Handle,
                -1, -1,
                FollowSpeed, groundDelta, FollowStartHeading,
                0f, 0f, 0f,
                0f, 0f, 0f,
                FollowTargetHeading,
                false, false, false, false,
                2);

            _followStarted = true;
            // The owner is registered on every refresh, not only the first. Release unregisters
            // it.
            PedRegistry.Register(_owner);
        }

        private void AlignHandsBeforeHandoff()
        {
            // Copied every tick, so the owner turns with _drunk.
            _owner.Heading = _drunk.Heading;

            Vector3 align = _drunk.Gender == Gender.Male
                ? MaleGiftAlignOffset
                : FemaleGiftAlignOffset;

            Function.Call(Hash.SET_IK_TARGET,
                _drunk.Handle,
                MoveFollowDistance,
                _owner.Handle,
                MoveFollowMode,
                align.X, align.Y, align.Z,
                MoveFollowStopRange, 0, -1);

            // Only the Follow scenario switches the owner between the walk and idle clips.
            if (_scenario != Options.Follow)
            {
                return;
            }

            // A speed above 0.1 counts as moving.
            bool moving = _drunk.Velocity.Length() > 0.1f;
            bool walking = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _owner.Handle,
                StringTable.OwnerWalkDict(), StringTable.OwnerWalkClip(), 3);

            // When _drunk starts moving, the walk loop (flag 1) starts. PlayOwnerAnim then
            // re-issues the idle clip if it is no longer playing.
            if (moving && !walking && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.OwnerWalkDict()))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _owner.Handle,
                    StringTable.OwnerWalkDict(), StringTable.OwnerWalkClip(), 4f, -4f, -1, 1, 0f, false, false, false);
                PlayOwnerAnim();
                return;
            }

            // Once _drunk stops, the walk clip is stopped with a -4 blend.
            if (!moving && walking)
            {
                Function.Call(Hash.STOP_ANIM_TASK, _owner.Handle,
                    StringTable.OwnerWalkDict(), StringTable.OwnerWalkClip(), -4.0f);
            }
        }

        private float GetGroundDelta()
        {
            float drunkGround;
            float ownerGround;
            if (World.GetGroundHeight(_drunk.Position, out drunkGround, GetGroundHeightMode.Normal)
                && World.GetGroundHeight(_owner.Position, out ownerGround, GetGroundHeightMode.Normal))
            {
                // Positive when the owner stands higher. A drunk ground of 30.0 and an owner
                // ground of 30.4 give 0.4.
                return ownerGround - drunkGround;
            }

            // If either ground probe fails, the delta is 0.
            return 0f;
        }

        /// <summary>
        /// Detach the owner from the drunk and stop the animations of both peds.
        /// </summary>
        public void Release()
        {
            PedRegistry.Unregister(_owner);

            if (_owner != null && _owner.Exists())
            {
                Function.Call(Hash.DETACH_ENTITY, _owner.Handle, false, true);

                // Stops the clips of the matching scenario. The ambush path also resets the
                // movement clipset and clears _ambushFollowActive, so a later Tick applies the
                // clipset again.
                if (_scenario == Options.Follow)
                {
                    Function.Call(Hash.STOP_ANIM_TASK, _owner.Handle,
                        StringTable.OwnerWalkDict(), StringTable.OwnerWalkClip(), -4.0f);
                    Function.Call(Hash.STOP_ANIM_TASK, _owner.Handle,
                        StringTable.OwnerIdleDict(), StringTable.OwnerIdleClip(), -4.0f);
                }
                else
                {
                    Function.Call(Hash.STOP_ANIM_TASK, _owner.Handle,
                        StringTable.OwnerAmbushDict(), StringTable.OwnerAmbushClip(), -4.0f);
                    Function.Call(Hash.RESET_PED_MOVEMENT_CLIPSET, _owner.Handle, 0.25f);
                    _ambushFollowActive = false;
                }
            }

            if (_drunk != null && _drunk.Exists())
            {
                Function.Call(Hash.STOP_ANIM_TASK, _drunk.Handle,
                    DrunkSyncDataDict, StringTable.DrunkBaseClip(), -4.0f);
            }

            // Cleared so the next Tick re-attaches at once instead of waiting for the interval.
            _followStarted = false;
        }
    }
}
