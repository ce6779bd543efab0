/*
 * Plays one of three randomly chosen idle animations on a ped until its duration runs out,
 * dropping any held weapon first. OnEnter clears the ped's tasks, re-enables events, picks a
 * dictionary and animation, and starts loading it. Process plays the animation once the dictionary
 * has loaded, waits 1.5 s, and from then on restarts it whenever it stops. With
 * completeRealAnimation set, the start stage is skipped and the duration timeout is ignored, so
 * completion rests on IsDone alone.
 */
using GTA;
using GTA.Native;
using System;
using System.Drawing;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    internal class IdleAnimationState : StateBase
    {
        public override string DisplayName => StringTable.GetString12255();
        public override Color DebugColor => Color.Goldenrod;

        // Instance-safe RNG
        private readonly System.Random _random = new System.Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Begins as Starting, the enum default, unless OnEnter sets Holding.
        /// </summary>
        private AnimStage _state;
        private string _animDict;
        private string _anim;
        private bool _animStarted;
        private int _holdUntilTime;
        private bool _unarmedApplied;
        private readonly bool completeRealAnimationWithoutTimeout;
        public IdleAnimationState(Ped ped, int duration, bool completeRealAnimation = false) : base(ped, duration)
        {
            completeRealAnimationWithoutTimeout = completeRealAnimation;
        }

        public override void OnEnter()
        {
            Ped.Task.ClearAll();
            Ped.BlockPermanentEvents = false;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, false);

            // Next(3) yields 0, 1 or 2; choices 1 and 2 share the animation name but use different
            // dictionaries.
            int animChoice = _random.Next(3);
            switch (animChoice)
            {
                case 0:
                    _animDict = StringTable.GetString12256();
                    _anim = StringTable.GetString12257();
                    break;
                case 1:
                    _animDict = StringTable.GetString12258();
                    _anim = StringTable.IdleAnimName();
                    break;
                default:
                    _animDict = StringTable.IdleAnimDictionary3();
                    _anim = StringTable.IdleAnimName();
                    break;
            }
            AnimUtils.LoadAnimDict(_animDict);

            // Skipping Starting means the first play comes from KeepAnimationPlaying.
            if (completeRealAnimationWithoutTimeout)
            {
                _state = AnimStage.Holding;
            }
        }

        public override bool CheckCompletion()
        {
            // With the flag set, the base timeout check is bypassed and only IsDone ends the
            // state.
            if (completeRealAnimationWithoutTimeout)
            {
                return IsDone;
            }

            return base.CheckCompletion();
        }

        public override void Process()
        {
            // Drop the weapon once at state start
            if (!_unarmedApplied)
            {
                // The weapon is dropped only when something other than unarmed is held, and the
                // flag makes this check run once.
                if (Ped.Weapons.Current.Hash != WeaponHash.Unarmed)
                    Function.Call(Hash.SET_PED_DROPS_WEAPON, Ped.Handle);
                _unarmedApplied = true;
            }

            switch (_state)
            {
                case AnimStage.Starting:
                    // The first play waits for the dictionary, then holds for 1500 ms before the
                    // switch to Holding.
                    if (!_animStarted && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, _animDict))
                    {
                        Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, _animDict, _anim, 8f, -8f, -1, 18, 0f, false, false, false);
                        _animStarted = true;
                        _holdUntilTime = Game.GameTime + 1500;
                        Status = StringTable.IdleAnimStartedText();
                    }

                    if (_animStarted && Game.GameTime >= _holdUntilTime)
                    {
                        _state = AnimStage.Holding;
                    }
                    break;

                case AnimStage.Holding:
                    KeepAnimationPlaying();
                    // Time counts from StartTime, so the 1.5 s start stage is part of Duration.
                    if (!completeRealAnimationWithoutTimeout && Game.GameTime - StartTime > Duration)
                        IsDone = true;
                    break;
            }
        }

        public override void OnExit()
        {
            Ped.BlockPermanentEvents = false;
        }

        private void KeepAnimationPlaying()
        {
            // This runs on every Process call, so roughly one call in four plays speech.
            if (_random.NextDouble() < 0.25)
            {
                PedSpeech.PlaySpeech(Ped, StringTable.IdleSpeechName(), StringTable.IdleSpeechParameter());
            }

            // Nothing is replayed until the dictionary has loaded.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, _animDict))
            {
                return;
            }

            // Restart the looping animation whenever it is no longer playing
            if (!Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, Ped.Handle, _animDict, _anim, 3))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, _animDict, _anim, 8f, -8f, -1, 2, 0f, false, false, false);
                Status = StringTable.GetString12260();
            }
        }

        private enum AnimStage
        {
            Starting,
            Holding
        }
    }
}
