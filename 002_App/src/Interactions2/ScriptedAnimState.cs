/*
 * Plays an optional animation and speech line on a ped and switches it to unarmed after one
 * second. It ends when a handoff target comes within range or Duration has passed since StartTime.
 * Status doubles as the phase marker: OnEnter sets one table value, and the first Process call
 * after the dictionary loads starts the animation and speech, then moves Status to another value
 * so they start only once.
 */
using GTA;
using GTA.Native;
using System.Drawing;

namespace Interactions2
{
    internal class ScriptedAnimState : InteractV.Runtime.StateBase
    {
        /// <summary>
        /// Distance passed to PedDistanceHelper.IsWithinRange when checking the handoff target.
        /// </summary>
        private const float HandoffRange = 25f;
        private readonly string _animDict;
        private readonly string _animName;
        private readonly string _speechLabel;
        private int _weaponGrantTime;
        private bool _weaponGrantRequested;
        private GTA.Ped _handoffTarget;
        private int _nextHandoffTargetProcessTime;

        public override string DisplayName => Localization.StringTable.ScriptedAnimDisplayName();
        public override System.Drawing.Color DebugColor => System.Drawing.Color.Green;

        public ScriptedAnimState(
            GTA.Ped ped,
            int durationMs,
            string animDict,
            string animName,
            string speechLabel,
            GTA.Ped handoffTarget = null)
            : base(ped, durationMs)
        {
            _animDict = animDict;
            _animName = animName;
            _speechLabel = speechLabel;
            _handoffTarget = handoffTarget;
        }

        public override void OnEnter()
        {
            if (!string.IsNullOrEmpty(_animDict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, _animDict);
            }

            Ped.Task.ClearAll();

            // The unarmed switch and the first handoff check are both held back until one second
            // after entering.
            _weaponGrantTime = Game.GameTime + 1000;
            _nextHandoffTargetProcessTime = _weaponGrantTime;
            Status = Localization.StringTable.CachedText12432();
        }

        public override void Process()
        {
            // Every later step, including the Duration end, waits until the dictionary has loaded.
            // Without a dictionary this check is skipped.
            if (!string.IsNullOrEmpty(_animDict) && !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, _animDict))
            {
                return;
            }

            if (Status == Localization.StringTable.CachedText12432())
            {
                if (!string.IsNullOrEmpty(_animDict) && !string.IsNullOrEmpty(_animName))
                {
                    // The animation is limited to 2800 ms and needs both a dictionary and a name;
                    // speech plays independently of it.
                    Function.Call(
                        Hash.TASK_PLAY_ANIM,
                        Ped.Handle,
                        _animDict,
                        _animName,
                        8.0f,
                        -8.0f,
                        2800,
                        49,
                        0,
                        0,
                        0,
                        0);
                }

                if (!string.IsNullOrEmpty(_speechLabel))
                {
                    Support.PedSpeech.PlaySpeech(Ped, _speechLabel, Localization.StringTable.SpeechParams());
                }

                Status = Localization.StringTable.CachedText12433();
            }

            // This fires once, on the first frame after the one-second delay, and switches the ped
            // to unarmed.
            if (!_weaponGrantRequested && Game.GameTime > _weaponGrantTime)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);
                _weaponGrantRequested = true;
            }

            // The target is polled at most once per second. The state ends as soon as it is within
            // range, even before Duration has passed.
            if (_handoffTarget != null && Game.GameTime > _nextHandoffTargetProcessTime)
            {
                _nextHandoffTargetProcessTime = Game.GameTime + 1000;

                if (Support.PedDistanceHelper.IsWithinRange(Ped, _handoffTarget, HandoffRange))
                {
                    IsDone = true;
                    return;
                }
            }

            if (Game.GameTime > StartTime + Duration)
            {
                IsDone = true;
            }
        }
    }
}
