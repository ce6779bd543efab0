/*
 * Makes a ped give up. It drops its flee and combat behaviour, holsters its weapon, holds its
 * hands up, then walks to the target while playing a held animation and finishes once within 2 m.
 * The phase field steps from 0 to 3, and phaseTime holds the deadline for the current step. OnExit
 * resets the movement clipset that phase 1 applies, so it does not persist if the state ends
 * early.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace Interactions2
{
    internal class DisarmState : StateBase
    {
        public override string DisplayName => StringTable.DisarmDisplayName();
        public override Color DebugColor => Color.Cyan;

        private Ped target = null;
        /// <summary>
        /// phase 0 holsters the weapon, 1 keeps hands up, 2 approaches, and 3 is done; phaseTime is
        /// the deadline that ends the current phase.
        /// </summary>
        private int phase; private int phaseTime;

        public DisarmState(Ped ped, int duration, Ped target) : base(ped, duration)
        {
            this.target = target;
        }

        public override void OnEnter()
        {
            Status = StringTable.CachedText12573();
            Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, Ped.Handle, 0, false);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, Ped.Handle, 0);
            Ped.Task.ClearAll();
            phase = 0;
            // Phase 0 lasts 800 ms from entry.
            phaseTime = Game.GameTime + 800;
        }

        public override void Process()
        {
            switch (phase)
            {
                default:
                    return;

                case 0:
                    // Unarmed is reselected every tick of phase 0 until the hands-up task starts.
                    Ped.Weapons.Select(WeaponHash.Unarmed);
                    Status = StringTable.CachedText12574();
                    if (Game.GameTime > phaseTime)
                    {
                        phase = 1;
                        phaseTime = Game.GameTime + 2500;

                        // Hands stay up with no time limit; phase 1 ends them after 2.5 s by
                        // changing clipset.
                        Function.Call(Hash.TASK_HANDS_UP, Ped.Handle, -1, 0, -1, false);
                    }

                    break;
                case 1:
                    Status = StringTable.CachedText12575();
                    if (Game.GameTime > phaseTime)
                    {
                        phase = 2;
                        // Setting phaseTime to now makes phase 2 issue its first approach on the
                        // very next tick.
                        phaseTime = Game.GameTime;
                        AnimUtils.LoadAnimDict(StringTable.CachedText12576());
                        Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, Ped.Handle, StringTable.CachedText12576(), 0.25f);
                        Status = StringTable.CachedText12577();
                    }
                    break;

                case 2:
                    if (target != null && target.Exists())
                    {
                        var distance_Variation = Ped.Position.DistanceTo(target.Position);

                        if (distance_Variation > 2f)
                        {
                            if (Game.GameTime > phaseTime)
                            {
                                // Beyond 2 m the go-to task and an upper-body looping animation
                                // (flag 49) are reissued every 2 s, so the ped can walk while the
                                // animation plays.
                                Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, target.Handle, -1, 2f, 0.6f, 0, 0);
                                AnimUtils.LoadAnimDict(StringTable.CachedText12578());
                                Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle,
                                     StringTable.CachedText12578(), StringTable.CachedText12579(), 8.0f, -8.0f, -1, 49, 0f, false, false, false);
                                phaseTime = Game.GameTime + 2000;
                            }
                        }
                        else
                        {
                            // Within 2 m, movement stops, the clipset is reset and the same
                            // animation plays as a full-body loop before the state ends.
                            Ped.Task.ClearAll();
                            Function.Call(Hash.RESET_PED_MOVEMENT_CLIPSET, Ped.Handle, 0.25f);
                            AnimUtils.LoadAnimDict(StringTable.CachedText12578());
                            Function.Call(Hash.TASK_PLAY_ANIM, Ped.Handle,
                                 StringTable.CachedText12578(), StringTable.CachedText12579(), 8.0f, -8.0f, -1, 1, 0f, false, false, false);
                            phase = 3;
                            IsDone = true;
                            Status = StringTable.CachedText12580();
                            return;
                        }
                    }
                    else
                    {
                        // A missing target ends the state without the final animation.
                        phase = 3;
                        IsDone = true;
                        return;
                    }
                    break;

                case 3:
                    IsDone = true;
                    break;
            }
        }

        public override void OnExit()
        {
            Function.Call(Hash.RESET_PED_MOVEMENT_CLIPSET, Ped.Handle, 0.25f);
        }
    }
}
