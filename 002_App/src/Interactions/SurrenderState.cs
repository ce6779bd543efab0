/*
 * Arrests a suspect by stopping their reactions and flight, opening an arrest area around them and
 * giving the arresting ped the arrest task. Process updates the area every tick and starts the
 * approach on its first call. It fires a second native 3000 ms later and finishes once task 319 is
 * no longer active on the arresting ped. On success it stops the area and hands the suspect to
 * CopPickup. Any other exit leaves the area to OnExit, and _areaActive makes sure it is stopped
 * only once.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Runtime;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Configuration;
using Animations;
using System.Drawing;

namespace Interactions
{
    internal class SurrenderState : StateBase
    {
        private readonly Ped _suspect;
        private readonly Config _config;
        private readonly Interaction _interaction;
        private bool _approachStarted;
        private bool _faceSuspectStarted;
        /// <summary>
        /// Game time at which the arrest task was issued; the 3000 ms delay counts from here, not
        /// from StartTime.
        /// </summary>
        private int _stateStartTime;
        /// <summary>
        /// True from StartArrestArea until the first StopArrestArea, so the area is never stopped
        /// twice.
        /// </summary>
        private bool _areaActive;
        private const int FaceTime = 3000;

        public override string DisplayName => LanguageManager.Get("STATE_COMBAT_ARREST_DISPLAY");
        public override Color DebugColor => Color.DarkOrange;

        public SurrenderState(Ped ped, int duration, Ped suspect, Config config, Interaction interaction = null)
            : base(ped, duration)
        {
            _suspect = suspect;
            _config = config;
            _interaction = interaction;
        }

        public override void OnEnter()
        {
            // A missing or dead suspect ends the state before anything is changed or any area is
            // started, so OnExit finds nothing to stop.
            if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
            {
                IsDone = true;
                return;
            }

            Status = LanguageManager.Get("STATE_COMBAT_ARREST_STATUS");

            // 警员收起武器
            Ped.Weapons.Select(WeaponHash.Unarmed);
            
            // 让嫌疑人忽略外界事件，并禁止逃跑
            _suspect.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, _suspect.Handle, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, _suspect.Handle, 46, true);
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, _suspect.Handle, 0, false);
            
            // 在嫌疑人周围划定交通和通行阻断区域
            ArrestArea.StartArrestArea(_suspect.Position, _config.ArrestAreaBlockRadius, _config, LanguageManager.Get("LOG_ARREST_SUSPECT_IN_ZONE"), null);
            _areaActive = true;

        }

        public override void Process()
        {
            // Runs before the suspect check, so the area is still updated on the tick the suspect
            // is lost.
            ArrestArea.UpdateArrestArea(_config);

            if (_suspect == null || !_suspect.Exists() || _suspect.IsDead)
            {
                IsDone = true;
                return;
            }

            float dist = Ped.Position.DistanceTo(_suspect.Position);

            // The first Process call only issues tasks and then returns; the distance shown is
            // measured before the ped has moved.
            if (!_approachStarted)
            {
                // 仅当嫌疑人尚未执行举手任务时，强制其举起双手
                if (!Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, _suspect.Handle, 0))
                {
                    _suspect.Task.HandsUp(-1);
                }
                
                Function.Call(Hash.TASK_ARREST_PED, Ped.Handle, _suspect.Handle);
                _approachStarted = true;
                _stateStartTime = Game.GameTime;
                Status = string.Format(LanguageManager.Get("STATE_COMBAT_ARREST_STATUS_FACING"), dist);
                return;
            }

            // 3 秒后为嫌疑人戴上手铐
            if (!_faceSuspectStarted && Game.GameTime - _stateStartTime > 3000)
            {
                Function.Call((Hash)0xDF1AF8B5D56542FA, _suspect.Handle, true);
                _faceSuspectStarted = true;
                Status = LanguageManager.Get("STATE_COMBAT_ARREST_STATUS_REACHED");
            }

            // The task is read on the arresting ped (Ped), not on _suspect; completion waits until
            // it is inactive.
            bool suspectInCombat = Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 319);

            if (_faceSuspectStarted && !suspectInCombat)
            {
                Status = LanguageManager.Get("STATE_COMBAT_ARREST_STATUS_DONE");
                IsDone = true;
                
                // The area is stopped here on success. On timeout or a lost suspect it is stopped
                // in OnExit.
                ArrestArea.StopArrestArea(_config, LanguageManager.Get("LOG_ARREST_SUSPECT_IN_ZONE"));
                _areaActive = false;
                CopPickup.TryStartCopPickup(_interaction, _suspect, _config, LanguageManager.Get("LOG_ARREST_SUSPECT_IN_ZONE"), null);
            }
            else
            {
                // Timeout is checked only on ticks that did not complete. It counts from the
                // state's StartTime, so both the approach and the 3000 ms delay count against
                // Duration.
                Status = _faceSuspectStarted ? LanguageManager.Get("STATE_COMBAT_ARREST_STATUS_FINALIZING") : string.Format(LanguageManager.Get("STATE_COMBAT_ARREST_STATUS_APPROACH"), dist);
                
                if (Game.GameTime - StartTime > Duration)
                {
                    Status = LanguageManager.Get("STATE_COMBAT_ARREST_STATUS_TIMEOUT");
                    IsDone = true;
                }
            }
        }

        public override void OnExit()
        {
            // Handles a timeout, a lost suspect or an outside exit; after a successful finish
            // _areaActive is already false.
            if (_areaActive)
            {
                ArrestArea.StopArrestArea(_config, LanguageManager.Get("LOG_ARREST_SUSPECT_IN_ZONE"));
                _areaActive = false;
            }
        }

        public override bool CheckCompletion()
        {
            return IsDone;
        }
    }
}
