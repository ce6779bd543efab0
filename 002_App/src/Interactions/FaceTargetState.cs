/*
 * Keeps a ped unarmed and turned toward a target for a fixed time, optionally saying one speech
 * line. OnEnter selects the unarmed weapon and turns the ped once. Each Process call plays the
 * speech at most once, turns the ped again while the target exists, and ends the state once
 * elapsed game time passes Duration.
 */
using GTA;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Helpers;
using InteractV.Configuration;
using Support;
using System.Drawing;

namespace Interactions
{
    internal class FaceTargetState : StateBase
    {
        private Entity _target;
        private Config _config;
        private string _speech;
        private bool _spoken;

        public override string DisplayName => LanguageManager.Get("STATE_FACE_TARGET_DISPLAY");
        public override Color DebugColor => Color.Cyan;
        public override bool IsPassive => true;

        public FaceTargetState(Ped ped, int duration, Entity target, Config config, string speech = null)
            : base(ped, duration)
        {
            _target = target;
            _config = config;
            _speech = speech;
        }

        public override void OnEnter()
        {
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Unarmed, true);

            if (_target != null && _target.Exists())
            {
                PedUtils.Face(Ped, (Ped)_target);
            }

            Status = LanguageManager.Get("STATE_FACE_TARGET_STATUS");
        }

        public override void Process()
        {
            if (!_spoken && !string.IsNullOrEmpty(_speech))
            {
                PedSpeech.PlaySpeech(Ped, _speech, LanguageManager.Get("STATE_FACE_TARGET_SPEECH_PARAMS"));
                _spoken = true;
            }

            if (_target != null && _target.Exists())
            {
                PedUtils.Face(Ped, (Ped)_target);
            }

            // The check is strictly greater than: with StartTime 10000 and Duration 5000, the tick
            // at 15000 keeps running and the first tick after it finishes.
            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }
    }
}
