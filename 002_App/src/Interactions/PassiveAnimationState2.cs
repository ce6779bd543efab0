/*
 * Plays a one-off gesture animation on a ped for a fixed time, with optional speech. OnEnter
 * requests the animation dictionary and blocks the ped's event reactions. Each Process tick first
 * waits for the dictionary to load. It then issues the speech and the animation a single time, and
 * marks the state done once Duration has passed since StartTime. CheckCompletion applies the same
 * time test on its own, so completion does not depend on Process having set IsDone.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace Interactions
{
    /// <summary>
    /// State: Gesture
    /// Perform a gesture animation.
    /// </summary>
    internal class PassiveAnimationState2 : StateBase
    {
        private string voiceGroup;
        /// <summary>
        /// Latches after the first successful play, so later ticks only run the duration check.
        /// </summary>
        private bool played = false;
        public override string DisplayName => StringTable.GetString12057();

        public override Color DebugColor => Color.LightGreen;

        public override bool IsPassive => true;

        public PassiveAnimationState2(Ped ped, int duration, string voiceGroup = null)
            : base(ped, duration)
        {
            this.voiceGroup = voiceGroup;
        }

        public override void OnEnter()
        {
            Status = StringTable.GetString12058();
            AnimUtils.LoadAnimDict(StringTable.Bjd());
            BlockPermanentEventsForState();
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
        }

        public override void Process()
        {
            if (!played)
            {
                // Wait for animation dict to load
                if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, StringTable.Bjd()))
                {
                    // The load request is repeated on every tick until the dictionary reports
                    // loaded, and nothing else happens on those ticks.
                    AnimUtils.LoadAnimDict(StringTable.Bjd());
                    return;
                }

                // Play voice line (fire-and-forget for passive states)
                if (!string.IsNullOrEmpty(this.voiceGroup))
                {
                    PedSpeech.PlaySpeech(Ped, this.voiceGroup, StringTable.kF());
                }

                // Play the gesture animation
                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle, StringTable.Bjd(), StringTable.BjE(), 8.0f, -8.0f, -1, 49, 0f, false, false, false);

                // Set only after the animation is issued, so the speech and the animation are
                // never repeated.
                played = true;
                Status = StringTable.bBa();
            }

            // The timer runs from StartTime, not from when the gesture started. For example, with
            // Duration 3000 and a 500 ms dictionary load, the gesture is visible for about 2500
            // ms.
            if (GTA.Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        public override bool CheckCompletion()
        {
            // Passive: auto-complete after duration
            return IsDone || GTA.Game.GameTime - StartTime > Duration;
        }
    }
}
