/*
 * Forces a reload of the ped's current weapon by cutting its clip to one round and tasking a
 * reload, then finishes after a 2200 ms window. Weapons in the three listed groups end the state
 * at once.
 */
using System.Drawing;
using InteractV.Runtime;
using GTA;
using GTA.Math;
using GTA.Native;

namespace App.Hostage
{
    internal class WeaponSwitch : StateBase
    {
        /// <summary>
        /// Set once the reload is issued, so the reload runs only on the first tick.
        /// </summary>
        private bool _异常冻结检查;
        private int 对接超时时间;
        public override string DisplayName { get { return Localization.StringTable.Cfh(); } }
        public override Color DebugColor => Color.White;

        public WeaponSwitch(Ped ped, int duration) : base(ped, duration) { }

        public override void Process()
        {
            if (!_异常冻结检查)
            {
                Weapon 当前武器 = Ped.Weapons.Current;
                // If the current weapon's group matches any of these three values, no reload is
                // done.
                if ((int)当前武器.Group != -728555052 && (int)当前武器.Group != -1609580060 && (int)当前武器.Group != 1548507267)
                {
                    Function.Call(Hash.SET_AMMO_IN_CLIP, Ped.Handle, (uint)当前武器.Hash, 1);
                    Function.Call(Hash.TASK_RELOAD_WEAPON, Ped.Handle, true);
                    _异常冻结检查 = true;
                    // The state ends 2200 ms after the reload starts.
                    对接超时时间 = Game.GameTime + 2200;
                    Status = Localization.StringTable.CfI();
                }
                else
                {
                    IsDone = true;
                }
            }
            if (_异常冻结检查 && Game.GameTime > 对接超时时间)
            {
                IsDone = true;
            }

            // The overall Duration cap ends the state whether or not the reload window has passed.
            if (Game.GameTime - StartTime > Duration) IsDone = true;
        }
    }
}
