/*
 * Attaches a victim ped to a perpetrator ped and keeps the pair animated as one hostage scene. The
 * offset, heading, camera offset, clip flags and speeds are read from live tuning on every call,
 * so a tuning change takes effect on the next tick. The ReactionMode, passed to the constructor or
 * chosen by PickMode, selects the dictionary and clips that every method uses. Each tick, Update
 * revalidates the attachment, keeps the perpetrator clip running, switches the victim between
 * walking and the scene loop, and sets playback speeds. Private flags carry state between ticks so
 * tasks are reissued only when needed, and EndScene undoes the attachment, event blocking and
 * collision changes. SendVictimAway fires a single bullet from the weapon toward a point resolved
 * near the victim's head, adds blood effects and ends the scene.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace ActionDispatch
{
    // Keeps a victim attached in front of a perpetrator and drives the
    // shared hostage animations for both peds.
    internal sealed class HostageController
    {
        public const string HostageAnimDictionary = "anim@gangops@hostage@";
        public const string PerpFailAnimation = "perp_fail";
        public const string PerpIdleAnimation = "perp_idle";
        public const string VictimIdleAnimation = "victim_idle";
        public const string VictimSuccessAnimation = "victim_success";
        public const string MoveActionAnimDictionary = "move_action@generic@core";
        public const string WalkAnimation = "walk";
        public const string OfficeGrabAnimDictionary = "misssagrab_inoffice";
        public const string HostageLoopAnimation = "hostage_loop";
        public const string HostageLoopMarkerAnimation = "hostage_loop_mrk";
        public const string HoldHeadAnimDictionary = "missprologueig_4@hold_head_base";
        public const string GuardHoldHeadAnimation = "hold_head_loop_base_guard";
        public const string PlayerHoldHeadAnimation = "hold_head_loop_base_player0";
        private const int LoopAnimFlag = 1;
        /// <summary>
        /// These are fallbacks for when the tuned perpetrator or victim flag is zero or negative.
        /// UpdateVictimAnimation also passes DefaultVictimAnimFlag directly, without tuning, while
        /// the victim walks.
        /// </summary>
        private const int DefaultVictimAnimFlag = 49;
        private const int DefaultPerpAnimFlag = 50;
        private const int RightHandBone = 57005;
        private const int HeadBone = 31086;
        private const int HoldRetryDelayMs = 250;

        private readonly Ped _perp;
        private readonly Ped _victim;
        private readonly Config _cfg;
        /// <summary>
        /// These hold the offset and heading used at the last attach. ValidateScene compares the
        /// current tuned values with them to decide whether to reattach. Both start at zero.
        /// </summary>
        private Vector3 _activeHoldPos;
        private float _activeHoldHeading;
        /// <summary>
        /// BeginHoldSequence sets this and EndScene clears it. IsSceneActive reports it.
        /// </summary>
        private bool _holdActive;
        /// <summary>
        /// This guards DisableCollisionBetween and RestoreCollision, so each one issues its native
        /// calls only once per disable/restore cycle.
        /// </summary>
        private bool _collisionDisabled;
        /// <summary>
        /// UpdateVictimMovement sets this from the perpetrator's planar speed.
        /// UpdateVictimAnimation branches on it within the same tick.
        /// </summary>
        private bool _victimWalking;
        /// <summary>
        /// This is true once the scene loop has been started with the walking flag. On the first
        /// tick after walking stops, that instance is stopped so it can be restarted with
        /// LoopAnimFlag.
        /// </summary>
        private bool _victimLoopLayered;
        /// <summary>
        /// This becomes true the first time the perpetrator is seen playing the expected clip. In
        /// the frozen-hold path, a missing clip is reissued only after this is set. StartPerpHold
        /// clears it.
        /// </summary>
        private bool _sharedClipsActive;
        /// <summary>
        /// EndStagger stops the walk clip only when ApplyStagger started it, which is recorded
        /// here.
        /// </summary>
        private bool _staggerActive;
        /// <summary>
        /// This is the game time before which ValidateScene will not reattach a victim whose
        /// attachment was lost. Each BeginHoldSequence sets it to now plus HoldRetryDelayMs, which
        /// allows at most one such reattach every 250 ms.
        /// </summary>
        private int _perpIdleRetryAt;
        /// <summary>
        /// This counts the TASK_PLAY_ANIM calls that UpdatePerpAnimation issued to restart a
        /// missing clip.
        /// </summary>
        private int _sharedClipRetryCount;
        private ReactionMode _activeScenario;
        /// <summary>
        /// This caches the random preset, so camera choice 2 picks once per controller and then
        /// stays fixed.
        /// </summary>
        private Vector3? _randomCameraOffset;
        /// <summary>
        /// This is the upper bound on the tuned behind-radius in IsEntityBehind.
        /// </summary>
        private const float MaxBehindRadius = 0.9f;

        /// <summary>
        /// This static switch turns on the debug overlay for every controller, whatever the tuning
        /// says.
        /// </summary>
        public static bool ForceEnabled;

        public HostageController(Ped perp, Ped victim, Config cfg,
            ReactionMode mode = ReactionMode.Standard)
        {
            _perp = perp;
            _victim = victim;
            _cfg = cfg;
            _activeScenario = mode;
        }

        public ReactionMode CurrentMode()
        {
            return _activeScenario;
        }

        public bool IsCautious()
        {
            return _activeScenario == ReactionMode.Cautious;
        }

        public bool IsNonStandard()
        {
            return !(_activeScenario == ReactionMode.Standard);
        }

        /// <summary>
        /// This maps the mode to a scene dictionary. PerpClip and VictimClip below use the same
        /// branch shape, so the dictionary and the clips always belong to the same mode. Standard
        /// and any unlisted value fall through to the innermost return.
        /// </summary>
        private string SceneDictionary()
        {
            if (_activeScenario != ReactionMode.Cautious)
            {
                if (_activeScenario != ReactionMode.Panicked)
                {
                    return StringTable.bEt();
                }
                return StringTable.bEU();
            }
            return StringTable.bEu();
        }

        private string PerpClip()
        {
            if (_activeScenario != ReactionMode.Cautious)
            {
                if (_activeScenario != ReactionMode.Panicked)
                {
                    return StringTable.bEV();
                }
                return StringTable.bEv();
            }
            return StringTable.bEW();
        }

        private string VictimClip()
        {
            if (_activeScenario != ReactionMode.Cautious)
            {
                if (_activeScenario != ReactionMode.Panicked)
                {
                    return StringTable.bEw();
                }
                return StringTable.bEX();
            }
            return StringTable.bEx();
        }

        public bool IsSceneActive()
        {
            return _holdActive;
        }

        /// <summary>
        /// This reads and then resets the counter, so each call returns only the reissues made
        /// since the previous call. For example, three restarts followed by two calls return 3 and
        /// then 0.
        /// </summary>
        public int TakePendingCommandCount()
        {
            int n = _sharedClipRetryCount;
            _sharedClipRetryCount = 0;
            return n;
        }

        /// <summary>
        /// The offset is read fresh from tuning on each call. That is what lets ValidateScene
        /// detect an edited offset and reattach the victim while the scene is running.
        /// </summary>
        public Vector3 GetHoldOffset()
        {
            switch (_activeScenario)
            {
                case ReactionMode.Cautious:
                    return new Vector3(StateTuning.Get(StringTable.aYY()), StateTuning.Get(StringTable.aYz()), StateTuning.Get(StringTable.ayB()));
                case ReactionMode.Panicked:
                    return new Vector3(StateTuning.Get(StringTable.ayi()), StateTuning.Get(StringTable.ayK()), StateTuning.Get(StringTable.ayl()));
                default:
                    return new Vector3(StateTuning.Get(StringTable.axQ()), StateTuning.Get(StringTable.axr()), StateTuning.Get(StringTable.axT()));
            }
        }

        public float GetHoldHeading()
        {
            return StateTuning.Get(_activeScenario == ReactionMode.Cautious ? StringTable.ayH() : _activeScenario == ReactionMode.Panicked ? StringTable.ayr() : StringTable.ayW());
        }

        private Vector3 ConfiguredCameraOffset()
        {
            switch (_activeScenario)
            {
                case ReactionMode.Cautious:
                    return new Vector3(StateTuning.Get(StringTable.ayc()), StateTuning.Get(StringTable.ayE()), StateTuning.Get(StringTable.ayf()));
                case ReactionMode.Panicked:
                    return new Vector3(StateTuning.Get(StringTable.ayN()), StateTuning.Get(StringTable.ayo()), StateTuning.Get(StringTable.ayQ()));
                default:
                    return new Vector3(StateTuning.Get(StringTable.aYq()), StateTuning.Get(StringTable.aYS()), StateTuning.Get(StringTable.aYt()));
            }
        }

        /// <summary>
        /// The tuned choice is rounded first, so 1.4 becomes 1 (low preset) and 1.6 becomes 2
        /// (random). Any other value, including 0 and 3, gives the back preset. For choice 2, a
        /// coin flip is made once and cached in _randomCameraOffset.
        /// </summary>
        private Vector3 SelectCameraOffset()
        {
            int choice = (int)Math.Round(StateTuning.Get(StringTable.Uo()));
            if (choice == 1)
            {
                return PositionHelper.CameraOffsetLow;
            }
            if (choice == 2)
            {
                if (!_randomCameraOffset.HasValue)
                {
                    _randomCameraOffset = new Random(Guid.NewGuid().GetHashCode()).Next(2) == 0 ? PositionHelper.CameraOffsetBack : PositionHelper.CameraOffsetLow;
                }
                return _randomCameraOffset.Value;
            }
            return PositionHelper.CameraOffsetBack;
        }

        /// <summary>
        /// A configured offset that is exactly (0,0,0) counts as unset and falls through to the
        /// preset from SelectCameraOffset. Any non-zero component makes the configured vector win.
        /// </summary>
        private Vector3 ResolvedCameraOffset()
        {
            Vector3 vector = ConfiguredCameraOffset();
            if (vector != Vector3.Zero)
            {
                return vector;
            }
            return SelectCameraOffset();
        }

        private PositionHelper.PlacementMode GetPlacementMode()
        {
            return (PositionHelper.PlacementMode)StateTuning.GetInt(StringTable.UK());
        }

        private float FlatHeightOffset()
        {
            return StateTuning.Get(StringTable.aZu());
        }

        private float FlatForwardOffset()
        {
            return StateTuning.Get(StringTable.aZV());
        }

        /// <summary>
        /// This floors the tuned step length at 0.02. A tuned value of 0 or less gives 0.02, and
        /// 0.5 stays 0.5.
        /// </summary>
        public float GetMinStepLength()
        {
            return Math.Max(0.02f, StateTuning.Get(StringTable.axk()));
        }

        /// <summary>
        /// The blend-in and blend-out speeds are floored at 0.05, so a zero tuning never stops the
        /// scene clips outright.
        /// </summary>
        public float GetBlendInSpeed()
        {
            return Math.Max(0.05f, StateTuning.Get(StringTable.aZy()));
        }

        public float GetBlendOutSpeed()
        {
            return Math.Max(0.05f, StateTuning.Get(StringTable.azA()));
        }

        private float MovementThreshold()
        {
            return Math.Max(0.01f, StateTuning.Get(StringTable.aYn()));
        }

        /// <summary>
        /// The floor of 0.1 also keeps the rate division in UpdateVictimMovement away from zero.
        /// For example, a tuned 0 gives a speed/0.1 rate, which is then clamped.
        /// </summary>
        private float WalkSpeedScale()
        {
            return Math.Max(0.1f, StateTuning.Get(StringTable.aYP()));
        }

        private int PerpAnimFlag()
        {
            // The float cast truncates, so a tuned 49.9 gives flag 49. A tuned value of zero or
            // less returns the default flag instead.
            int num = (int)StateTuning.Get(StringTable.aYa());
            if (num <= 0)
            {
                return DefaultPerpAnimFlag;
            }
            return num;
        }

        private int VictimAnimFlag()
        {
            int num = (int)StateTuning.Get(StringTable.aYw());
            if (num <= 0)
            {
                return DefaultVictimAnimFlag;
            }
            return num;
        }

        /// <summary>
        /// This requests the three per-mode scene dictionaries and the dictionary of the clip that
        /// UpdateVictimMovement and ApplyStagger play. Loading is asynchronous, so callers poll
        /// AreAnimDictsLoaded afterwards.
        /// </summary>
        public static void RequestAnimDictionaries()
        {
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bEt());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bEu());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.bEU());
            Function.Call(Hash.REQUEST_ANIM_DICT, StringTable.aLB());
        }

        // True when the ped stands behind the reference entity within the tuned radius.
        public static bool IsEntityBehind(Ped ped, Entity reference)
        {
            if (ped == null || !ped.Exists() || reference == null || !reference.Exists())
            {
                return false;
            }
            // This converts the ped position into the reference entity's local space, where
            // negative Y lies behind it. For example, with a local point of (0.3, -0.5) the planar
            // distance is about 0.58. A tuned radius of 1.5 is capped to 0.9, so the ped counts as
            // behind. A tuned 0.1 is raised to 0.2.
            Vector3 local = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, reference.Handle, ped.Position.X, ped.Position.Y, ped.Position.Z);
            float planar = new Vector2(local.X, local.Y).Length();
            float radius = Math.Min(MaxBehindRadius, Math.Max(0.2f, StateTuning.Get(StringTable.aXz())));
            return local.Y < 0f && planar <= radius;
        }

        public static ReactionMode PickMode(Ped ped, Entity reference)
        {
            if (ped == null || !ped.Exists() || reference == null || !reference.Exists())
            {
                return ReactionMode.Standard;
            }
            // A forced tuning value of 1, 2 or 3 casts directly to the matching enum member. Any
            // other value falls through to the automatic pick.
            int forced = StateTuning.GetInt(StringTable.ayu());
            if (forced >= 1 && forced <= 3)
            {
                return (ReactionMode)forced;
            }
            // The behind test runs before the random roll, so a ped standing behind the reference
            // always gets Cautious, whatever the panic chance.
            if (IsEntityBehind(ped, reference))
            {
                return ReactionMode.Cautious;
            }
            // The chance is clamped to the range 0..1. With 0.3, a roll below 0.3 gives Panicked
            // and the rest give Standard. A tuned 0 or less never panics, and 1 or more always
            // does.
            double chance = Math.Max(0d, Math.Min(1d, (double)StateTuning.Get(StringTable.ayT())));
            if (!(Rng.NextDouble() < chance))
            {
                return ReactionMode.Standard;
            }
            return ReactionMode.Panicked;
        }

        public static bool AreAnimDictsLoaded()
        {
            return Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bEt()) && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bEu()) && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.bEU());
        }

        /// <summary>
        /// Nothing happens unless both peds are alive. Collision and event blocking are set up
        /// before the victim is attached. The detach-then-attach means a repeat call from
        /// ValidateScene moves the victim to the current tuned offset. Rotation is applied on Z
        /// only.
        /// </summary>
        public void BeginHoldSequence()
        {
            if (!IsAlive(_perp) || !IsAlive(_victim))
            {
                return;
            }
            Vector3 vector = GetHoldOffset();
            float num = GetHoldHeading();
            DisableCollisionBetween();
            BlockVictimEvents();
            Function.Call(Hash.DETACH_ENTITY, _victim.Handle, false, false);
            Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, _victim.Handle, _perp.Handle, -1, vector.X, vector.Y, vector.Z, 0f, 0f, num, false, false, false, true, 2, true);
            _holdActive = true;
            _activeHoldPos = vector;
            _activeHoldHeading = num;
            // Recording the applied pose and arming the retry timer here keeps ValidateScene from
            // reattaching again straight away.
            _perpIdleRetryAt = Game.GameTime + HoldRetryDelayMs;
        }

        public void DisableCollisionBetween()
        {
            if (_collisionDisabled || !IsAlive(_perp) || _victim == null || !_victim.Exists())
            {
                return;
            }
            // Collision is switched off in both directions, victim to perpetrator and perpetrator
            // to victim. RestoreCollision mirrors this.
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _victim.Handle, _perp.Handle, false);
            Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _perp.Handle, _victim.Handle, false);
            _collisionDisabled = true;
        }

        private void RestoreCollision()
        {
            if (!_collisionDisabled)
            {
                return;
            }
            if (_perp != null && _perp.Exists() && _victim != null && _victim.Exists())
            {
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _victim.Handle, _perp.Handle, true);
                Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, _perp.Handle, _victim.Handle, true);
            }
            _collisionDisabled = false;
        }

        // Re-attaches the victim when the tuned offset changed or the attachment was lost.
        public void ValidateScene()
        {
            if (!IsAlive(_perp) || !IsAlive(_victim))
            {
                return;
            }
            // A ragdolling victim is left alone, so no reattach is attempted until the ragdoll
            // ends.
            if (_victim.IsRagdoll || Function.Call<bool>(Hash.IS_PED_RAGDOLL, _victim.Handle))
            {
                return;
            }
            Vector3 vector = GetHoldOffset();
            // Because the stored pose starts at zero, the first call attaches the victim whenever
            // the tuned offset is non-zero, even if BeginHoldSequence has not run. A tuning edit
            // reattaches immediately, without the retry delay. For example, changing the offset Y
            // from 0.30 to 0.35 gives a distance of 0.05, which exceeds 0.001.
            if (vector.DistanceTo(_activeHoldPos) > 0.001f || Math.Abs(GetHoldHeading() - _activeHoldHeading) > 0.01f)
            {
                DebugUtils.Log(_cfg, string.Format(StringTable.bEY(), _perp.Handle, _activeScenario) + string.Format(StringTable.bEy(), vector.X, vector.Y, vector.Z, GetHoldHeading()));
                BeginHoldSequence();
                return;
            }
            if (Function.Call<bool>(Hash.IS_ENTITY_ATTACHED_TO_ENTITY, _victim.Handle, _perp.Handle))
            {
                return;
            }
            // A lost attachment is retried only after the delay armed by the last
            // BeginHoldSequence has passed.
            if (Game.GameTime < _perpIdleRetryAt)
            {
                return;
            }
            DebugUtils.Log(_cfg, string.Format(StringTable.bEZ(), _perp.Handle));
            BeginHoldSequence();
        }

        public void UpdatePerpAnimation(float blend)
        {
            if (!IsAlive(_perp))
            {
                return;
            }
            // The frozen-hold path is used only in Standard mode with a non-negative blend. A
            // negative blend, such as the -1 from ApplyStagger, forces the mode's scene loop even
            // in Standard mode.
            bool flag = _activeScenario == ReactionMode.Standard && blend >= 0f;
            string playbackClip = flag ? StringTable.bEz() : PerpClip();
            int animFlag = flag ? PerpAnimFlag() : VictimAnimFlag();
            string playbackDict = flag ? StringTable.bEt() : SceneDictionary();
            bool flag2 = Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _perp.Handle, playbackDict, playbackClip, 3);
            if (flag2)
            {
                _sharedClipsActive = true;
            }
            // A clip that is not playing is reissued on every tick in the scene-loop path. In the
            // hold path, it is reissued only after the clip has been seen playing once. Each
            // reissue is counted for TakePendingCommandCount.
            if (!flag2 && (!flag || _sharedClipsActive))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _perp.Handle, playbackDict, playbackClip, 8f, -8f, -1, animFlag, 0f, false, false, false);
                _sharedClipRetryCount++;
            }
            if (flag)
            {
                ApplyPerpBlend(blend);
                return;
            }
            // Only the scene-loop path reaches this, and it plays at the floored blend-in speed.
            // The hold path returns above with its speed frozen at zero.
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _perp.Handle, playbackDict, playbackClip, GetBlendInSpeed());
        }

        public void StartPerpHold(float blend)
        {
            if (!IsAlive(_perp))
            {
                return;
            }
            // Clearing the flag means UpdatePerpAnimation will not reissue the hold clip until it
            // has seen this new task playing.
            _sharedClipsActive = false;
            Function.Call(Hash.TASK_PLAY_ANIM, _perp.Handle, StringTable.bEt(), StringTable.bEz(), 8f, -8f, -1, PerpAnimFlag(), 0f, false, false, false);
            ApplyPerpBlend(blend);
        }

        public void ResetPerpIdle()
        {
            if (!IsAlive(_perp))
            {
                return;
            }
            // This restarts the mode's scene loop on the perpetrator with the tuned victim flag.
            // It then sets the blend-in speed, as the scene-loop path of UpdatePerpAnimation does.
            Function.Call(Hash.TASK_PLAY_ANIM, _perp.Handle, SceneDictionary(), PerpClip(), 8f, -8f, -1, VictimAnimFlag(), 0f, false, false, false);
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _perp.Handle, SceneDictionary(), PerpClip(), GetBlendInSpeed());
        }

        // Freezes the perpetrator's hold clip at the given phase.
        public void ApplyPerpBlend(float blend)
        {
            // Only Standard mode uses the frozen clip, so other modes ignore the blend value.
            // Because the speed is then set to 0, the pose changes only when the caller passes a
            // new blend.
            if (_activeScenario != ReactionMode.Standard)
            {
                return;
            }
            Function.Call(Hash.SET_ENTITY_ANIM_CURRENT_TIME, _perp.Handle, StringTable.bEt(), StringTable.bEz(), blend);
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _perp.Handle, StringTable.bEt(), StringTable.bEz(), 0f);
        }

        public void UpdateVictimAnimation()
        {
            if (!IsAlive(_victim))
            {
                return;
            }
            // While the victim walks, the scene loop is kept running at the blend-out speed. If it
            // has stopped, it is started with DefaultVictimAnimFlag and marked as layered.
            if (_victimWalking)
            {
                if (Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _victim.Handle, SceneDictionary(), VictimClip(), 3))
                {
                    Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _victim.Handle, SceneDictionary(), VictimClip(), GetBlendOutSpeed());
                    return;
                }
                Function.Call(Hash.TASK_PLAY_ANIM, _victim.Handle, SceneDictionary(), VictimClip(), 8f, -8f, -1, DefaultVictimAnimFlag, 0f, false, false, false);
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _victim.Handle, SceneDictionary(), VictimClip(), GetBlendOutSpeed());
                _victimLoopLayered = true;
                return;
            }
            // On the first tick after walking ends, the instance started during walking is stopped
            // with a -4 blend. The check below then restarts it with LoopAnimFlag once it is no
            // longer reported as playing.
            if (_victimLoopLayered)
            {
                _victimLoopLayered = false;
                Function.Call(Hash.STOP_ANIM_TASK, _victim.Handle, SceneDictionary(), VictimClip(), -4f);
            }
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _victim.Handle, SceneDictionary(), VictimClip(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _victim.Handle, SceneDictionary(), VictimClip(), 8f, -8f, -1, LoopAnimFlag, 0f, false, false, false);
            }
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _victim.Handle, SceneDictionary(), VictimClip(), GetBlendOutSpeed());
        }

        // Lets the victim walk along while the perpetrator moves.
        public void UpdateVictimMovement()
        {
            if (!IsAlive(_victim) || !IsAlive(_perp))
            {
                return;
            }
            Vector3 velocity = _perp.Velocity;
            // Only horizontal speed is used, so falling or climbing does not start the walk.
            float speed = (float)Math.Sqrt(velocity.X * velocity.X + velocity.Y * velocity.Y);
            if (speed > MovementThreshold())
            {
                if (!_victimWalking)
                {
                    _victimWalking = true;
                    Function.Call(Hash.TASK_PLAY_ANIM, _victim.Handle, StringTable.aLB(), StringTable.@or(), 4f, -4f, -1, LoopAnimFlag, 0f, false, false, false);
                }
                // The walk rate follows the perpetrator's speed, clamped to the range 0.7..1.35.
                // With a scale of 1.0, a speed of 1.2 gives 1.2, a speed of 0.5 gives 0.7, and a
                // speed of 3 gives 1.35.
                float rate = speed / WalkSpeedScale();
                if (rate < 0.7f)
                {
                    rate = 0.7f;
                }
                if (rate > 1.35f)
                {
                    rate = 1.35f;
                }
                Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _victim.Handle, StringTable.aLB(), StringTable.@or(), rate);
                return;
            }
            if (!_victimWalking)
            {
                return;
            }
            _victimWalking = false;
            Function.Call(Hash.STOP_ANIM_TASK, _victim.Handle, StringTable.aLB(), StringTable.@or(), -4f);
        }

        /// <summary>
        /// ValidateScene runs first, so the clips are applied to an attached victim. Movement runs
        /// before the victim animation because UpdateVictimAnimation branches on the _victimWalking
        /// value set in the same tick.
        /// </summary>
        public void Update(float blend)
        {
            ValidateScene();
            UpdatePerpAnimation(blend);
            UpdateVictimMovement();
            UpdateVictimAnimation();
        }

        /// <summary>
        /// This plays the walk clip on the perpetrator in reverse. The sign of rate is dropped, so
        /// both 0.8 and -0.8 give a speed of -0.8. Starting the clip also calls
        /// UpdatePerpAnimation(-1), which forces the scene-loop path.
        /// </summary>
        public void ApplyStagger(float rate)
        {
            if (!IsAlive(_perp))
            {
                return;
            }
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, _perp.Handle, StringTable.aLB(), StringTable.@or(), 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, _perp.Handle, StringTable.aLB(), StringTable.@or(), 4f, -4f, -1, LoopAnimFlag, 0f, false, false, false);
                _staggerActive = true;
                UpdatePerpAnimation(-1f);
            }
            Function.Call(Hash.SET_ENTITY_ANIM_SPEED, _perp.Handle, StringTable.aLB(), StringTable.@or(), -Math.Abs(rate));
        }

        public void EndStagger()
        {
            if (!_staggerActive)
            {
                return;
            }
            _staggerActive = false;
            if (IsAlive(_perp))
            {
                Function.Call(Hash.STOP_ANIM_TASK, _perp.Handle, StringTable.aLB(), StringTable.@or(), -4f);
            }
        }

        /// <summary>
        /// This needs only the victim to exist, not to be alive, so a dead victim is still detached
        /// and released. Besides the walk clip and the current mode's clip, it always stops the
        /// Cautious victim clip as well, whatever the active mode.
        /// </summary>
        public void EndScene(bool playSuccess)
        {
            if (_victim == null || !_victim.Exists())
            {
                return;
            }
            Function.Call(Hash.DETACH_ENTITY, _victim.Handle, false, true);
            Function.Call(Hash.STOP_ANIM_TASK, _victim.Handle, StringTable.aLB(), StringTable.@or(), -4f);
            Function.Call(Hash.STOP_ANIM_TASK, _victim.Handle, SceneDictionary(), VictimClip(), -4f);
            Function.Call(Hash.STOP_ANIM_TASK, _victim.Handle, StringTable.bEu(), StringTable.bEx(), -4f);
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, _victim.Handle, true);
            UnblockVictimEvents();
            RestoreCollision();
            _holdActive = false;
            _victimWalking = false;
            if (playSuccess)
            {
                PlayVictimSuccess();
            }
        }

        private void BlockVictimEvents()
        {
            if (!IsAlive(_victim))
            {
                return;
            }
            _victim.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _victim.Handle, true);
        }

        private void UnblockVictimEvents()
        {
            if (_victim == null || !_victim.Exists())
            {
                return;
            }
            _victim.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _victim.Handle, false);
        }

        /// <summary>
        /// Health is dropped to 1 and ragdoll re-enabled before the shot. The scene then ends
        /// without a success clip, and the log records the IsDead and Health values after all of
        /// these steps.
        /// </summary>
        public void SendVictimAway(uint weaponHash, int damage, out string debug)
        {
            if (!IsAlive(_victim))
            {
                debug = StringTable.beA();
                return;
            }
            _victim.Health = 1;
            Function.Call(Hash.SET_PED_CAN_RAGDOLL, _victim.Handle, true);
            MoveVictimToCover(weaponHash, damage, out debug, true);
            EndScene(false);
            DebugUtils.Log(_cfg, string.Format(StringTable.bea(), _victim.Handle, _victim.IsDead) + string.Format(StringTable.beB(), _victim.Health, debug));
        }

        public void PlayVictimSuccess()
        {
            if (!IsAlive(_victim))
            {
                return;
            }
            // This always plays from the Standard scene dictionary, whatever the active mode.
            Function.Call(Hash.TASK_PLAY_ANIM, _victim.Handle, StringTable.bEt(), StringTable.beb(), 8f, -8f, -1, 0, 0f, false, false, false);
            DebugUtils.Log(_cfg, string.Format(StringTable.beC(), _victim.Handle, StringTable.beb()));
        }

        /// <summary>
        /// The victim is released first. Then both clips the perpetrator may be running, the frozen
        /// hold clip and the mode loop, are stopped before its tasks are cleared. A dead
        /// perpetrator also gets an immediate clear.
        /// </summary>
        public void ReleasePerpetrator()
        {
            EndScene(false);
            if (_perp != null && _perp.Exists())
            {
                Function.Call(Hash.STOP_ANIM_TASK, _perp.Handle, StringTable.bEt(), StringTable.bEz(), -4f);
                Function.Call(Hash.STOP_ANIM_TASK, _perp.Handle, SceneDictionary(), PerpClip(), -4f);
                Function.Call(Hash.CLEAR_PED_TASKS, _perp.Handle);
                if (_perp.IsDead)
                {
                    Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, _perp.Handle);
                }
            }
        }

        /// <summary>
        /// There is no existence check here. ShowSubtitle and SendVictimAway confirm the victim is
        /// alive before reaching this.
        /// </summary>
        public Vector3 GetVictimHeadPosition()
        {
            return Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, _victim.Handle, HeadBone, 0f, 0f, 0f);
        }

        public Vector3 ComputeHoldPosition(Vector3 target, out string debug)
        {
            // All placement inputs come from tuning on each call: the mode, the resolved camera
            // offset and the flat offsets. PositionHelper fills in the debug text.
            return PositionHelper.ResolveTargetPosition(_victim, target, GetPlacementMode(), ResolvedCameraOffset(), FlatHeightOffset(), FlatForwardOffset(), _perp, out debug);
        }

        private Entity GetWeaponEntity()
        {
            // A handle of 0 means no weapon entity, and null sends ClampTargetPosition to the
            // hand-bone fallback.
            int num = Function.Call<int>(Hash.GET_CURRENT_PED_WEAPON_ENTITY_INDEX, _perp.Handle);
            Entity result = (num != 0) ? Entity.FromHandle(num) : null;
            if (result == null || !result.Exists())
            {
                return null;
            }
            return result;
        }

        // Moves the target a short step out from the weapon (or the right hand) toward the given point.
        public Vector3 ClampTargetPosition(Vector3 target)
        {
            Entity entity = GetWeaponEntity();
            Vector3 vector = (entity != null) ? entity.Position : Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, _perp.Handle, RightHandBone, 0.12f, 0.02f, 0f);
            // For example, with the origin at (0,0,0) and the target at (0,0.5,0), the length is
            // 0.5, which exceeds 0.2, so the result is (0,0.1,0). A target within 0.2 returns the
            // origin itself. The result is never more than 0.1 from the origin.
            Vector3 vector2 = target - vector;
            float num = vector2.Length();
            if (!(num > 0.2f))
            {
                return vector;
            }
            return vector + vector2 / num * 0.1f;
        }

        /// <summary>
        /// Data flows from the head position, to the clamped start point, to the resolved target,
        /// to the aim and the single bullet. The return value is always true, and the outcome is
        /// reported through debug.
        /// </summary>
        public bool MoveVictimToCover(uint weaponHash, int damage, out string debug, bool verbose = false)
        {
            Vector3 head = GetVictimHeadPosition();
            Vector3 vector = ClampTargetPosition(head);
            Vector3 target;
            string text;
            target = ComputeHoldPosition(vector, out text);
            Function.Call(Hash.SET_PED_SHOOTS_AT_COORD, _perp.Handle, target.X, target.Y, target.Z, true);
            Vector3 vector2 = target - vector;
            Vector3 origin = vector;
            // When the resolved target lies within 0.25 of the start point, the bullet origin is
            // moved 0.4 back along the perpetrator's forward vector from the target. For example,
            // a target 0.1 away is shot from 0.4 behind it rather than from 0.1.
            if (vector2.Length() < 0.25f)
            {
                origin = target - _perp.ForwardVector * 0.4f;
            }
            Function.Call(Hash.SHOOT_SINGLE_BULLET_BETWEEN_COORDS, origin.X, origin.Y, origin.Z, target.X, target.Y, target.Z, damage, true, weaponHash, _perp.Handle, false, true, -1f);
            ApplyImpactEffects(target);
            debug = string.Format(StringTable.bec(), target.X, target.Y, target.Z, text) + string.Format(StringTable.beD(), weaponHash, damage, verbose, _victim.Health);
            return true;
        }

        private void ApplyImpactEffects(Vector3 position)
        {
            if (_victim == null || !_victim.Exists())
            {
                return;
            }
            // Effects are skipped unless the tuned toggle is at least 0.5.
            if (StateTuning.Get(StringTable.axB()) < 0.5f)
            {
                return;
            }
            Function.Call(Hash.APPLY_PED_BLOOD_DAMAGE_BY_ZONE, _victim.Handle, 0, 100f, 100f, 0);
            Function.Call(Hash.APPLY_PED_DAMAGE_DECAL, _victim.Handle, 1, 0f, 0f, 0f, 1f, 1f, 0, true, StringTable.bed());
            Function.Call(Hash.APPLY_PED_BLOOD, _victim.Handle, 3, 0f, 0f, 0f, StringTable.bed());
            float groundZ;
            OutputArgument groundOut = new OutputArgument();
            // If no ground is found under the impact point, the victim's own Z is used. The decal
            // sits 0.02 above that height.
            if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, position.X, position.Y, position.Z, groundOut, false))
            {
                groundZ = groundOut.GetResult<float>();
            }
            else
            {
                groundZ = _victim.Position.Z;
            }
            Function.Call(Hash.ADD_DECAL, 1010, position.X, position.Y, groundZ + 0.02f, 0f, 0f, -1f, 0f, 1f, 0f, 1.4f, 1.4f, 0.9f, 0f, 0f, 0.9f, -1, 0, 0, 0);
        }

        private static bool IsDebugOverlayEnabled()
        {
            // The overlay is on when ForceEnabled is set or when the tuned toggle is at least 0.5.
            return ForceEnabled || StateTuning.Get(StringTable.aZS()) >= 0.5f;
        }

        // Debug overlay: marks the resolved target and shows the placement settings.
        public void ShowSubtitle()
        {
            if (!IsDebugOverlayEnabled())
            {
                return;
            }
            if (!IsAlive(_perp) || !IsAlive(_victim))
            {
                return;
            }
            // This repeats the chain from MoveVictimToCover, so with unchanged tuning the marker
            // shows where a shot would be aimed.
            Vector3 head = GetVictimHeadPosition();
            Vector3 vector = ClampTargetPosition(head);
            Vector3 target;
            string text;
            target = ComputeHoldPosition(vector, out text);
            Function.Call(Hash.DRAW_MARKER, 28, target.X, target.Y, target.Z, 0f, 0f, 0f, 0f, 0f, 0f, 0.015f, 0.015f, 0.015f, 255, 0, 0, 255, false, false, 2, false, 0, 0, false);
            // The label mapping uses the same rounding as SelectCameraOffset. For choice 2, the
            // label does not show which preset the coin flip picked.
            int num = (int)Math.Round(StateTuning.Get(StringTable.Uo()));
            string offsetLabel;
            switch (num)
            {
                case 2:
                    offsetLabel = StringTable.bee();
                    break;
                case 1:
                    offsetLabel = StringTable.beF();
                    break;
                default:
                    offsetLabel = StringTable.beE();
                    break;
            }
            PositionHelper.PlacementMode mode = GetPlacementMode();
            string detail;
            // Raycast mode reports whether the placement debug text contains a marker string. Flat
            // mode shows the two flat offsets. Any other mode shows the resolved camera offset.
            if (mode == PositionHelper.PlacementMode.Raycast)
            {
                detail = (text != null && text.Contains(StringTable.bef())) ? StringTable.beg() : StringTable.beG();
            }
            else if (mode == PositionHelper.PlacementMode.Flat)
            {
                detail = string.Format(StringTable.beH(), FlatHeightOffset(), FlatForwardOffset());
            }
            else
            {
                Vector3 offset = ResolvedCameraOffset();
                detail = string.Format(StringTable.beh(), offset.X, offset.Y, offset.Z);
            }
            Screen.ShowSubtitle(StringTable.beI() + detail + StringTable.bei() + offsetLabel, 1);
        }

        /// <summary>
        /// This requires existence and not dead. Teardown paths such as EndScene,
        /// UnblockVictimEvents and RestoreCollision check only existence, so they still run on dead
        /// peds.
        /// </summary>
        private static bool IsAlive(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead;
        }

        /// <summary>
        /// This is a shared static generator, seeded from a Guid hash, and PickMode uses it for the
        /// panic roll.
        /// </summary>
        private static readonly Random Rng = new Random(Guid.NewGuid().GetHashCode());

        /// <summary>
        /// The members start at 1, so a forced tuning value of 1 to 3 in PickMode casts directly to
        /// a member, and 0 matches none of them.
        /// </summary>
        public enum ReactionMode : int
        {
            Standard = 1,
            Cautious = 2,
            Panicked = 3,
        }
    }
}
