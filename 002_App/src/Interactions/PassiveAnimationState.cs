/*
 * Clears the ped's tasks and plays a passive clip whose dictionary and name come from the string
 * table. It drops the weapon held on entry once the clip is running and more than 500 ms have
 * passed since StartTime, and ends after Duration milliseconds. OnEnter only requests the
 * dictionary; Process starts the clip on the first tick it is loaded.
 */
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Helpers;
using InteractV.Runtime;

namespace Interactions {
    internal class PassiveAnimationState : StateBase {
        private bool animStarted;
        private bool weaponDropped;
        public override string DisplayName => Localization.StringTable.GetString12089();

        public override Color DebugColor => System.Drawing.Color.OrangeRed;

        public override bool IsPassive => true;

        /// <summary>
        /// Both the dictionary and the clip name are read from the string table when the state is
        /// constructed.
        /// </summary>
        private string animDict = Localization.StringTable.PassiveAnimDict();
        private string animName = Localization.StringTable.PassiveAnimName();
        private WeaponHash weaponToDrop = WeaponHash.Unarmed;

        public PassiveAnimationState(Ped ped, int duration)
            : base(ped, duration)
        {
        }

        public override void OnEnter()
        {
            // The weapon is recorded on entry; Unarmed means no drop will happen.
            if (this.Ped.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                this.weaponToDrop = this.Ped.Weapons.Current.Hash;
            }

            // Clears the ped's current tasks so the passive clip can take over.
            this.Ped.Task.ClearAll();
            Function.Call(Hash.REQUEST_ANIM_DICT, new InputArgument[]
            {
                this.animDict
            });
            this.Status = Localization.StringTable.GetString12090();
        }

        public override void Process()
        {
            if (!this.animStarted && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, new InputArgument[]
            {
                this.animDict
            }))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, new InputArgument[]
                {
                    this.Ped.Handle,
                    this.animDict,
                    this.animName,
                    8f,
                    -8f,
                    -1,
                    2,
                    0f,
                    0,
                    0,
                    0
                });
                this.animStarted = true;
                this.Status = Localization.StringTable.GetString12021();
            }

            // The 500 ms are counted from StartTime, not from the clip start. If the dictionary
            // loads late, the drop happens on the first tick after the clip has started.
            if (!this.weaponDropped && this.animStarted && Game.GameTime - this.StartTime > 500)
            {
                if (this.weaponToDrop != WeaponHash.Unarmed)
                {
                    // Re-equips the recorded weapon if the ped has switched, so that this weapon
                    // is the one dropped and registered.
                    if (this.Ped.Weapons.Current.Hash != this.weaponToDrop)
                    {
                        Function.Call(Hash.SET_CURRENT_PED_WEAPON, new InputArgument[]
                        {
                            this.Ped.Handle,
                            (uint)this.weaponToDrop,
                            true
                        });
                    }

                    Function.Call(Hash.SET_PED_DROPS_WEAPON, new InputArgument[]
                    {
                        this.Ped.Handle
                    });
                    WeaponDropRegistry.Register(this.Ped, this.weaponToDrop, null);
                }

                this.weaponDropped = true;
            }

            // Ends on Duration whether or not the clip ever started.
            if (Game.GameTime - this.StartTime > this.Duration)
            {
                this.IsDone = true;
            }
        }

        public override void OnExit()
        {
        }
    }
}
