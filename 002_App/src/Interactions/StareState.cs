/*
 * Keeps a ped staring at a target through TargetPursuit for the state's duration. OnEnter checks
 * the target, clears tasks, blocks events and arms the helper. Process steps the helper every tick
 * and ends when the helper reports failure or the time runs out. OnExit releases the ped from the
 * pursuit tasks. The state is passive and non-blocking.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Runtime;
using Localization;
using Support;
using Math = System.Math;

namespace Interactions
{
    [StateAction("STARE")]
    [EditorInfo("Fixer du regard", "Generic")]
    internal class StareState : StateBase
    {
        private readonly TargetPursuit _helper;

        /// <summary>
        /// Set only after OnEnter succeeds, so Process does nothing when the target was invalid at
        /// entry.
        /// </summary>
        private bool _active;

        public override string DisplayName  => StringTable.StareDisplayName();
        public override Color  DebugColor   => Color.LightYellow;
        public override bool   IsPassive    => true;
        public override bool IsBlocking => false; 

        public StareState(Ped ped, int duration, Entity target,Config cfg,bool forceLookAtPlayer = false):base(ped, duration)
        {
            _helper = new TargetPursuit(target, forceLookAtPlayer);
        }

        public override void OnEnter()
        {
            if (!_helper.IsTargetValid()) { IsDone = true; return; }

            Ped.Task.ClearAll();
            BlockPermanentEventsForState();

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);

            _active = true;

            // Resets the helper's cooldown as the stare starts.
            _helper.ResetCooldown();

            Status = StringTable.CachedText12339();
        }

        public override void Process()
        {
            if (!_active) return;

            // A false result from the helper ends the state, with its own status text.
            if (!_helper.PursueTarget(Ped))
            {
                Status = StringTable.CachedText12340();
                IsDone = true;
                return;
            }
            Status = string.Format(StringTable.CachedText12341(), _helper.GetTargetHandle());

            if (Game.GameTime - StartTime > Duration) 
            {
                Status = StringTable.CachedText12342();
                IsDone = true;
            }
        }

        /// <summary>
        /// Reports completion by time even before Process has marked the state done.
        /// </summary>
        public override bool CheckCompletion() =>
            IsDone || Game.GameTime - StartTime > Duration;

        public override void OnExit()
        {
            Status = StringTable.CachedText12343();
            _active = false;
            // Static call on the ped alone; it does not use the helper's target.
            TargetPursuit.ReleaseFromTasks(Ped);
        }
    }
}
