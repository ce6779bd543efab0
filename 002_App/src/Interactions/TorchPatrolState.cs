/*
 * Attaches a torch prop to a ped's right hand and plays three scripted clips in turn (enter, hold,
 * exit), turning a flashlight on partway through. Process runs a small phase machine. Each phase
 * starts its clip once its animation dictionary is ready and stamps _stateStartTime, then hands
 * over to the next phase by resetting that stamp to 0. Every clip is started through a hand-built
 * native argument buffer whose unmanaged memory is kept until disposal. DisposeResources runs on
 * normal completion or through OnExit and is guarded to run once; it turns the light off, removes
 * the flashlight and prop, and frees those buffers.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Helpers;
using InteractV.Configuration;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Interactions
{
    internal class TorchPatrolState : StateBase
    {
        private const string PropModel = "prop_cs_police_torch_02";
        private const string AnimDictEnter = "amb@incar@male@patrol@torch@enter";
        private const string AnimDictIdle = "amb@incar@male@patrol@torch@base";
        private const string AnimDictExit = "amb@incar@male@patrol@torch@exit";
        private const string EntityGlowModel = "FRANKLINS_HOUSE_SECURITY_LIGHT_ON";
        private const string EntityGlowModelDim = "FRANKLINS_HOUSE_SECURITY_LIGHT_OFF";
        private const Bone HandBone = Bone.PH_R_Hand;
        private const string BoneMask = "BONEMASK_HEAD_NECK_AND_R_ARM";
        private const Hash TaskMoveBlendHash = Hash.TASK_SCRIPTED_ANIMATION;
        /// <summary>
        /// The flags combine to 34, 33 and 1048608; all three include 32.
        /// </summary>
        private const int FlagEnter = 2 | 32;
        private const int FlagIdle = 1 | 32;
        private const int FlagExit = 1048576 | 32;

        private Prop _torchProp;
        private int _stateStartTime;
        /// <summary>
        /// Set when the enter clip starts; MonitorDamage does nothing while this is still 0.
        /// </summary>
        private int _lastHeavyDamageTime;
        private bool _cleanedUp;
        /// <summary>
        /// Holds the last glow value that EquipFlashlightLight applied; true means the light is on.
        /// </summary>
        private bool _isEntering;

        private enum TorchPhase { Entering, Holding, Exiting }
        private TorchPhase _shieldSubState = TorchPhase.Entering;

        /// <summary>
        /// Holds every HGlobal block passed to the animation native, three per
        /// PlayFadedTaskAnimation call and so nine for a full run; all are freed in
        /// DisposeResources.
        /// </summary>
        private readonly List<IntPtr> _animMemoryPtrs = new List<IntPtr>();

        public override string DisplayName => LanguageManager.Get("STATE_COMBAT_SHIELD_DISPLAY");
        public override Color DebugColor => Color.Yellow;

        private readonly Config _config;

        public TorchPatrolState(Ped ped, int duration, Config config) : base(ped, duration)
        {
            _config = config;
        }

        public override void OnEnter()
        {
            // These calls only request the dictionaries; each phase polls for readiness later, so
            // OnEnter never waits.
            LoadShieldAnim(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER"));
            LoadShieldAnim(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_IDLE"));
            LoadShieldAnim(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_EXIT"));

            Status = LanguageManager.Get("STATE_COMBAT_SHIELD_STATUS");
        }

        public override void Process()
        {
            // A missing or dead ped ends the state at once; freeing the prop and buffers is left
            // to OnExit.
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            MonitorDamage();

            switch (_shieldSubState)
            {
                case TorchPhase.Entering:
                    ProcessEnteringState();
                    break;
                case TorchPhase.Holding:
                    ProcessIdlingState();
                    break;
                case TorchPhase.Exiting:
                    ProcessExitingState();
                    break;
            }
        }

        private void ProcessEnteringState()
        {
            // A missing enter dictionary ends the state before any prop is created.
            if (!Function.Call<bool>(Hash.DOES_ANIM_DICT_EXIST, LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER")))
            {
                DebugUtils.Log(_config, LanguageManager.Get("STATE_COMBAT_SHIELD_LOG_ENTER_MISSING"));
                IsDone = true;
                return;
            }

            // The prop is created only after the enter dictionary has loaded; until then the
            // method returns and tries again on the next tick.
            if (_torchProp == null || !_torchProp.Exists())
            {
                if (!AnimUtils.IsDictReady(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER")))
                {
                    return;
                }

                AttachProp();

                // AttachProp leaves no usable prop when the model fails to load within its wait or
                // the prop is not created, and that ends the state.
                if (_torchProp == null || !_torchProp.Exists())
                {
                    DebugUtils.Log(_config, LanguageManager.Get("STATE_COMBAT_SHIELD_LOG_ENTER_PROP_FAIL"));
                    IsDone = true;
                    return;
                }
            }

            if (_stateStartTime == 0)
            {
                if (!AnimUtils.IsDictReady(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER")))
                {
                    return;
                }

                PlayFadedTaskAnimation(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER"), LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER_NAME"), 0.125f, FlagEnter);
                _stateStartTime = Game.GameTime;
                // Also arms MonitorDamage, so its interval counts from the start of the enter
                // clip.
                _lastHeavyDamageTime = _stateStartTime;
            }
            else if (AnimUtils.IsAnimFinished(Ped, LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER"), LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_ENTER_NAME"), Game.GameTime - _stateStartTime, 0.95f))
            {
                _shieldSubState = TorchPhase.Holding;
                _stateStartTime = 0;
                Status = LanguageManager.Get("STATE_COMBAT_SHIELD_STATUS_RAISED");
            }
        }

        private void ProcessIdlingState()
        {
            if (_stateStartTime == 0)
            {
                if (!AnimUtils.IsDictReady(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_IDLE")))
                {
                    return;
                }

                PlayFadedTaskAnimation(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_IDLE"), LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_IDLE_NAME"), 0, FlagIdle);
                _stateStartTime = Game.GameTime;
            }
            else
            {
                // The hold lasts Duration from the start of the idle clip: with Duration 8000 and
                // the clip started at 12000, lowering begins on the first tick at or after 20000.
                if (Game.GameTime - _stateStartTime >= Duration)
                {
                    _shieldSubState = TorchPhase.Exiting;
                    _stateStartTime = 0;
                    Status = LanguageManager.Get("STATE_COMBAT_SHIELD_STATUS_LOWERING");
                }
            }
        }

        private void ProcessExitingState()
        {
            if (_stateStartTime == 0)
            {
                if (!AnimUtils.IsDictReady(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_EXIT")))
                {
                    return;
                }

                PlayFadedTaskAnimation(LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_EXIT"), LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_EXIT_NAME"), 0, FlagExit);
                _stateStartTime = Game.GameTime;
            }
            else
            {
                // Uses the same 0.95 check as the enter phase; completion frees resources before
                // the state is marked done.
                if (AnimUtils.IsAnimFinished(Ped, LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_EXIT"), LanguageManager.Get("STATE_COMBAT_SHIELD_ANIM_EXIT_NAME"), Game.GameTime - _stateStartTime, 0.95f))
                {
                    CleanupAndComplete();
                }
            }
        }

        private void PlayFadedTaskAnimation(string dict, string anim, float blendIn, int flags)
        {
            // Zeroes a 1024-byte block, room for 128 eight-byte slots; only the slots written
            // below become non-zero.
            IntPtr memory = Marshal.AllocHGlobal(1024);
            Marshal.Copy(new byte[1024], 0, memory, 1024);

            // The block stores only the addresses of these strings, so they are tracked and freed
            // together with it in DisposeResources, not here.
            IntPtr dictPtr = Marshal.StringToHGlobalAnsi(dict);
            IntPtr animPtr = Marshal.StringToHGlobalAnsi(anim);

            _animMemoryPtrs.Add(memory);
            _animMemoryPtrs.Add(dictPtr);
            _animMemoryPtrs.Add(animPtr);

            // Slot n sits at byte offset n*8, so slot 20, which holds the flags, starts at byte
            // 160.
            WriteMemory(memory, 0, 1);
            WriteMemory(memory, 1, dictPtr.ToInt64());
            WriteMemory(memory, 2, animPtr.ToInt64());
            WriteMemory(memory, 3, FloatToBitInt(blendIn));
            WriteMemory(memory, 4, FloatToBitInt(1f));
            WriteMemory(memory, 5, FloatToBitInt(1f));
            WriteMemory(memory, 9, FloatToBitInt(1f));
            WriteMemory(memory, 10, FloatToBitInt(1f));
            WriteMemory(memory, 14, FloatToBitInt(1f));
            WriteMemory(memory, 15, FloatToBitInt(1f));
            WriteMemory(memory, 16, (int)(uint)AtHashValue.FromString(EntityGlowModel));
            WriteMemory(memory, 17, FloatToBitInt(8.0f));
            WriteMemory(memory, 18, FloatToBitInt(-8.0f));
            WriteMemory(memory, 19, -1);
            WriteMemory(memory, 20, flags);

            // The same buffer is passed for all three pointer arguments.
            Function.Call(TaskMoveBlendHash, Ped.Handle, memory, memory, memory, 0.5f, 0.5f);
        }

        /// <summary>
        /// Writes a 64-bit value at byte offset index*8; the indexes used here run from 0 to 20,
        /// inside the 1024-byte block.
        /// </summary>
        private static void WriteMemory(IntPtr ptr, int index, long value) => Marshal.WriteInt64(ptr, index * 8, value);
        /// <summary>
        /// Returns the float's IEEE 754 bit pattern, e.g. 1f gives 0x3F800000. A negative float
        /// such as -8f gives a negative int, which widens to a long with its upper 32 bits set.
        /// </summary>
        private static long FloatToBitInt(float f) => BitConverter.ToInt32(BitConverter.GetBytes(f), 0);

        private void LoadShieldAnim(string dict)
        {
            // Dictionaries that do not exist are skipped silently; the enter phase catches a
            // missing enter dictionary itself.
            if (!Function.Call<bool>(Hash.DOES_ANIM_DICT_EXIST, dict))
            {
                return;
            }
            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
        }

        private void AttachProp()
        {
            Model propModel = new Model(LanguageManager.Get("STATE_COMBAT_SHIELD_MODEL"));
            // Waits at most 500 ms for the model; on failure the request is released and
            // _torchProp is left unchanged.
            propModel.Request(500);
            if (!propModel.IsLoaded)
            {
                propModel.MarkAsNoLongerNeeded();
                return;
            }

            // Spawned 50 units above the ped, then moved onto the hand by AttachToActiveBone.
            _torchProp = World.CreateProp(propModel, Ped.GetOffsetPosition(new Vector3(0f, 0f, 50f)), false, false);
            propModel.MarkAsNoLongerNeeded();

            if (_torchProp == null || !_torchProp.Exists()) return;

            AttachToActiveBone();
        }

        private void AttachToActiveBone()
        {
            if (_torchProp == null || !_torchProp.Exists()) return;

            Vector3 handPos = new Vector3(StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_X")), StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_Y")), StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_Z")));
            // Offsets come from StateTuning under keys looked up through LanguageManager; only the
            // Z rotation is set.
            _torchProp.AttachTo(Ped.Bones[HandBone], handPos, new Vector3(0f, 0f, StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_FLASH_Z"))));
        }

        private void AttachToDefaultBone()
        {
            if (_torchProp == null || !_torchProp.Exists()) return;

            Vector3 handPosDefault = new Vector3(StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_DEFAULT_X")), StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_DEFAULT_Y")), StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_DEFAULT_Z")));
            // Uses the same hand bone as AttachToActiveBone but the DEFAULT tuning values; this
            // placement is applied while the light is on.
            _torchProp.AttachTo(Ped.Bones[HandBone], handPosDefault, new Vector3(0f, 0f, StateTuning.Get(LanguageManager.Get("STATE_COMBAT_SHIELD_DEFAULT_FLASH_Z"))));
        }

        private void MonitorDamage()
        {
            // Does nothing until the enter clip has started, and again once the light is on.
            if (_isEntering || _lastHeavyDamageTime == 0) return;

            // For example, with the enter clip started at 10000 and a reset of 1500 ms, ticks
            // before 11500 return and the tick at 11500 turns the light on.
            if (Game.GameTime - _lastHeavyDamageTime < StateTuning.GetInt(LanguageManager.Get("STATE_COMBAT_SHIELD_DAMAGE_RESET_MS")))
                return;

            EquipFlashlightLight(true);
        }

        private void EquipFlashlightLight(bool glow)
        {
            if (_torchProp == null || !_torchProp.Exists()) return;
            // Reached only when the prop exists, because the method returns before this line
            // otherwise.
            _isEntering = glow;

            if (glow)
            {
                if (!Ped.Weapons.HasWeapon(WeaponHash.Flashlight))
                {
                    Ped.Weapons.Give(WeaponHash.Flashlight, 1, false, true);
                }
                Ped.Weapons.Select(WeaponHash.Flashlight);
                Function.Call((Hash)0x176CECF6F920D707, Ped.Handle);
                AttachToDefaultBone();
            }
            else
            {
                Ped.Weapons.Select(WeaponHash.Unarmed);
                AttachToActiveBone();
            }

            // The entity lights and the on or off sound both follow glow, using sound and bone
            // values from LanguageManager.
            Function.Call(Hash.SET_ENTITY_LIGHTS, _torchProp.Handle, glow);
            Function.Call(Hash.PLAY_SOUND_FROM_ENTITY, -1, (glow ? LanguageManager.Get("STATE_COMBAT_SHIELD_FX_GLOW") : LanguageManager.Get("STATE_COMBAT_SHIELD_FX_DIM")), _torchProp.Handle, LanguageManager.Get("STATE_COMBAT_SHIELD_BONE_ID"), false, 0);
        }

        private void CleanupAndComplete()
        {
            DisposeResources();
            IsDone = true;
        }

        public override void OnExit()
        {
            DisposeResources();
        }

        private void DisposeResources()
        {
            // CleanupAndComplete and OnExit both call this; the flag turns the second call into a
            // no-op.
            if (_cleanedUp) return;
            _cleanedUp = true;

            // Runs first because EquipFlashlightLight does nothing once the prop is gone. It
            // selects unarmed again and restores the active bone offsets before the prop is
            // deleted.
            EquipFlashlightLight(false);

            if (Ped != null && Ped.Exists())
            {
                Ped.Weapons.Remove(WeaponHash.Flashlight);
            }

            if (_torchProp != null && _torchProp.Exists())
            {
                _torchProp.Detach();
                _torchProp.Delete();
            }
            _torchProp = null;

            // Free the unmanaged animation task buffers
            foreach (var ptr in _animMemoryPtrs)
            {
                Marshal.FreeHGlobal(ptr);
            }
            // Emptied so the list holds no freed pointers.
            _animMemoryPtrs.Clear();
        }
    }
}
