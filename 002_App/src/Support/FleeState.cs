/*
 * Adapts StateFlee to the constructor shape the other states use. It passes the fight-enemy status
 * text and fixed numeric settings to the base, in both a timed and an untimed form.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.States;
using InteractV.Runtime;
using Localization;

namespace Support
{
    internal class FleeState : StateFlee
    {
        /// <summary>
        /// Both constructors pass the same fixed arguments; only the presence of a duration
        /// differs.
        /// </summary>
        public FleeState(GTA.Ped ped, int duration, GTA.Ped confrontTarget,InteractV.Configuration.Config cfg = null) :
            base(ped, duration, confrontTarget, StringTable.FightEnemyStatus(), 150f, 80f, true)
        {
        }

        // Le constructeur sans durée est aussi possible
        public FleeState(GTA.Ped ped, GTA.Ped confrontTarget,InteractV.Configuration.Config cfg = null) :
            base(ped, confrontTarget, StringTable.FightEnemyStatus(), 150f, 80f, true)
        {
        }
    }
}
