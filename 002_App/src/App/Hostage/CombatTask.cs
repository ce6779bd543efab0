using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using System.Drawing;
using Support;

namespace App.Hostage
{
    internal class CombatTask : StateBase
    {
        private GTA.Ped initialTarget; // Цільова сторона бою (ворог/учасник)
        
        private GTA.Ped target;
        private Config config;
        private ActorAction action;
        private Interaction interaction;
        private TacticalConfig tactics;
        private readonly bool advMode;
        private int armTime;
        private bool armed;
        private int moveTimer;
        private int nextRetargetTime;
        private int nextTauntTime;
        private bool disarmSpoken;
        private bool wantsInspect;
        private bool isAiming;
        private bool inspectDone;
        private int aimEndTime;
        private int inspectStartTime;
        private bool eventsBlocked;
        private int blockResumeTime;
        private const float PlayerAlertRadius = 30f;
        private const float DisengageDistance = 45f;

        public override string DisplayName
        {
            get
            {
                if (this.isAiming)
                {
                    return "Aiming";
                }
                return "Brawling";
            }
        }

        public override System.Drawing.Color DebugColor
        {
            get
            {
                if (this.isAiming)
                {
                    return System.Drawing.Color.White;
                }
                return System.Drawing.Color.Orange;
            }
        }

        public GTA.Ped FocusPed { get; private set; }

        private Random random = new Random(Guid.NewGuid().GetHashCode());

        public CombatTask(GTA.Ped ped, int duration, GTA.Ped opponent, Config cfg, ActorAction act, Interaction inter = null) : base(ped, duration)
        {
            this.initialTarget = opponent;
            this.target = opponent;
            this.FocusPed = opponent;
            this.config = cfg;
            this.action = act;
            this.interaction = inter;
            this.tactics = this.BuildTacticalConfig(act);
            // A missing "act" parameter defaults to "adv", so any non-null action without that key
            // runs in adv mode.
            this.advMode = act != null && string.Equals(act.GetParam("act", "adv"), "adv", StringComparison.OrdinalIgnoreCase);
        }

        public override void OnEnter()
        {
            // An already armed ped starts taunting after 3 to 6 s. An unarmed one waits 0.2 to 2.5
            // s before equipping, and meanwhile turns to face its target.
            bool flag = !(this.Ped.Weapons.Current.Hash == WeaponHash.Unarmed);
            if (flag)
            {
                this.armed = true;
                this.nextTauntTime = GTA.Game.GameTime + this.random.Next(3000, 6000);
                this.disarmSpoken = false;
            }
            else
            {
                this.armTime = GTA.Game.GameTime + this.random.Next(200, 2500);
                PedSpeech.SpeakBank(this.Ped, this.config, "ArmSelf");
            }

            this.SelectTarget();
            if (!flag && this.target != null && this.target.Exists())
            {
                this.Ped.Task.TurnTo(this.target, -1);
            }
        }

        private void EquipCombatWeapon()
        {
            this.Ped.Task.ClearAll();
            string text = "WEAPON_KNIFE";
            if (this.action != null)
            {
                text = this.action.GetParam("strEmptyWeapon", "WEAPON_KNIFE");
            }

            if (!string.IsNullOrEmpty(text))
            {
                // The name is turned into a weapon hash via GET_HASH_KEY. An empty name uses the
                // configured loadout instead.
                WeaponHash weaponHash = (WeaponHash)(uint)Function.Call<int>(Hash.GET_HASH_KEY, text);
                this.Ped.Weapons.Give(weaponHash, 9999, true, true);
            }
            else
            {
                PedUtils.EquipWeapon(this.config, this.Ped, false);
            }

            Weapon current = this.Ped.Weapons.Current;
            bool flag = current.Group != WeaponGroup.Unarmed && current.Group != WeaponGroup.Melee && current.Group != WeaponGroup.Thrown;
            // Only a 1% chance, only with a firearm, and never in adv mode. The start is delayed
            // by up to 1.5 s.
            bool flag2 = !this.advMode && flag && this.random.Next(0, 100) < 1;
            if (flag2)
            {
                this.wantsInspect = true;
                this.inspectStartTime = GTA.Game.GameTime + this.random.Next(0, 1500);
            }

            this.armed = true;
        }

        public override void Process()
        {
            // When PedQuery.gxn is set, a player target is dropped and a target is chosen again.
            // If only the player was available, the task ends.
            if (PedQuery.gxn && this.target != null && this.target.Exists() && this.target.IsPlayer)
            {
                this.UnblockEvents();
                this.target = null;
                base.CurrentTarget = null;
                this.moveTimer = 0;
                this.SelectTarget();
                if (this.target == null)
                {
                    this.IsDone = true;
                    return;
                }
            }

            bool flag = !this.armed;
            if (flag)
            {
                bool flag2 = GTA.Game.GameTime >= this.armTime;
                if (flag2)
                {
                    this.EquipCombatWeapon();
                }
            }
            else
            {
                // A missing or invalid target forces a new pick, and the task ends when no hostile
                // remains.
                bool flag3 = this.target == null || !this.IsValidTarget(this.target);
                if (flag3)
                {
                    this.SelectTarget();
                    if (this.target == null)
                    {
                        this.IsDone = true;
                        return;
                    }
                }

                // Distant non-player targets that are out of sight or fleeing are let go. Another
                // target is sought, and the task ends if none is found.
                bool flag4 = this.ShouldDisengage(this.target);
                if (flag4)
                {
                    this.target = null;
                    base.CurrentTarget = null;
                    this.SelectTarget();
                    if (this.target == null)
                    {
                        this.IsDone = true;
                        return;
                    }
                }

                Ped p = Game.Player.Character;
                bool isPlayerThreat = false;
                if (!PedQuery.gxn && p != null && p.Exists() && !p.IsDead)
                {
                    // The player counts as a threat only while free-aiming at this ped, and only
                    // when PedQuery.IsInPlayerGang is false for this ped. Shooting without aiming at it does
                    // not count here.
                    isPlayerThreat = !PedQuery.IsInPlayerGang(this.config, this.Ped) && Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, this.Ped.Handle);
                }

                if (isPlayerThreat)
                {
                    bool flag5 = this.IsCombatNearby();
                    if (flag5)
                    {
                        // While fighting is going on nearby, events stay unblocked and the
                        // re-block is pushed at least 1.5 s into the future. This keeps the ped
                        // able to react to the fight before it is pinned on the player again.
                        this.blockResumeTime = Math.Max(this.blockResumeTime, GTA.Game.GameTime + 1500);
                        this.UnblockEvents();
                    }
                    else if (GTA.Game.GameTime >= this.blockResumeTime)
                    {
                        this.BlockEvents();
                    }

                    // The target is switched to the player only once. Resetting moveTimer to 0
                    // makes the next positioning call run at once against the new target.
                    bool flag6 = this.target == null || this.target.Handle != p.Handle;
                    if (flag6)
                    {
                        this.target = p;
                        base.CurrentTarget = p;
                        this.FocusPed = p;
                        this.moveTimer = 0;
                    }

                    this.isAiming = false;
                    this.inspectDone = true;
                    this.wantsInspect = false;
                    string text = "ApproachTargetPlayer";
                    CombatUtils.ApplyTacticalPositioning(this.config, this.Ped, p, true, false, ref this.moveTimer, text, this.tactics);
                    this.Status = "Угроза игрока";
                    // A Duration of zero or less means the task has no time limit and ends only
                    // when no target is left.
                    bool flag7 = this.Duration > 0 && GTA.Game.GameTime - this.StartTime > this.Duration;
                    if (flag7)
                    {
                        this.IsDone = true;
                    }
                }
                else
                {
                    this.UnblockEvents();
                    bool flag8 = this.wantsInspect && !this.inspectDone;
                    if (flag8)
                    {
                        bool flag9 = GTA.Game.GameTime < this.inspectStartTime;
                        if (!flag9)
                        {
                            bool flag10 = !this.isAiming;
                            if (flag10)
                            {
                                Weapon current = this.Ped.Weapons.Current;
                                bool flag11 = current.Group != WeaponGroup.Unarmed && current.Group != WeaponGroup.Melee && current.Group != WeaponGroup.Thrown;
                                if (flag11)
                                {
                                    this.Ped.Task.ClearAll();
                                    // The clip is set to one round before the reload so the reload
                                    // is actually played. The inspection then lasts 2.2 s.
                                    Function.Call(Hash.SET_AMMO_IN_CLIP, this.Ped.Handle, (int)current.Hash, 1);
                                    Function.Call(Hash.TASK_RELOAD_WEAPON, this.Ped.Handle, true);
                                    this.isAiming = true;
                                    this.aimEndTime = GTA.Game.GameTime + 2200;
                                    this.Status = "Изучает пистолет";
                                }
                                else
                                {
                                    this.inspectDone = true;
                                }
                            }
                            else
                            {
                                bool flag12 = GTA.Game.GameTime > this.aimEndTime;
                                if (flag12)
                                {
                                    this.isAiming = false;
                                    this.inspectDone = true;
                                    this.Ped.Task.ClearAll();
                                }
                            }
                        }
                    }
                    else
                    {
                        bool flag13 = this.target != null && this.target.Exists() && this.target.IsPlayer;
                        if (flag13)
                        {
                            // Player targets are let go beyond PlayerInvolvementDist, which is
                            // never less than 3 m. Without a config the limit is 30 m.
                            float num = (this.config != null) ? Math.Max(3f, this.config.PlayerInvolvementDist) : 30f;
                            bool flag14 = this.Ped.Position.DistanceTo(this.target.Position) > num;
                            if (flag14)
                            {
                                this.target = null;
                                base.CurrentTarget = null;
                                this.SelectTarget();
                                if (this.target == null)
                                {
                                    this.IsDone = true;
                                    return;
                                }
                            }
                        }

                        bool flag15 = GTA.Game.GameTime > this.nextRetargetTime;
                        if (flag15)
                        {
                            GTA.Ped oldTarget = this.target;
                            this.SelectTarget();
                            // Targets are re-evaluated every 2 to 4 s, not every tick, so the
                            // weighted random pick does not flicker.
                            this.nextRetargetTime = GTA.Game.GameTime + this.random.Next(2000, 4000);
                            bool flag16 = this.target != null && oldTarget != null && this.target.Handle != oldTarget.Handle;
                            if (flag16)
                            {
                                this.moveTimer = 0;
                            }
                        }

                        // A moveTimer of 0 forces an immediate move. The target-change paths set
                        // it to 0 for this reason.
                        bool flag17 = GTA.Game.GameTime > this.moveTimer || this.moveTimer == 0;
                        if (flag17)
                        {
                            bool flag18 = this.target != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, this.target.Handle) && !this.target.IsDead;
                            if (flag18)
                            {
                                string text = "ExecuteCombatMovement" + this.target.Handle.ToString() + "Зовиар пZ";
                                CombatUtils.ApplyTacticalPositioning(this.config, this.Ped, this.target, true, false, ref this.moveTimer, text, this.tactics);
                            }
                        }

                        bool flag19 = GTA.Game.GameTime > this.nextTauntTime;
                        if (flag19)
                        {
                            PedSpeech.SpeakBank(this.Ped, this.config, "TauntHumor");
                            // After the first taunt, taunts repeat every 1 to 2 s.
                            this.nextTauntTime = GTA.Game.GameTime + this.random.Next(1000, 2000);
                        }

                        // This line is spoken at most once per task, on the first shot.
                        bool flag20 = !this.disarmSpoken && this.Ped.IsShooting;
                        if (flag20)
                        {
                            this.disarmSpoken = true;
                            PedSpeech.SpeakBank(this.Ped, this.config, "DisarmBlocked");
                        }

                        string text2 = "без цели";
                        bool flag21 = this.target != null;
                        if (flag21)
                        {
                            text2 = this.target.Handle.ToString();
                        }

                        this.Status = "Морда ПЕР " + text2;
                        bool flag22 = this.Duration > 0 && GTA.Game.GameTime - this.StartTime > this.Duration;
                        if (flag22)
                        {
                            this.IsDone = true;
                        }
                    }
                }
            }
        }

        public override void OnExit()
        {
            this.UnblockEvents();
            // Tasks are cleared on exit only when no target is left, so a ped leaving with a
            // target keeps its current activity.
            bool flag = this.target == null && this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead;
            if (flag)
            {
                this.Ped.Task.ClearAll();
            }
        }

        private void SelectTarget()
        {
            List<GTA.Ped> list = this.GetHostilePeds();
            bool flag = list.Count == 0;
            if (flag)
            {
                this.target = null;
            }
            else
            {
                GTA.Ped ped = null;
                bool flag2 = false;
                GTA.Ped oppLeader = null;
                bool flag3 = this.interaction != null;
                if (flag3)
                {
                    bool flag4 = this.interaction.LeaderA != null && this.interaction.LeaderA.Handle == this.Ped.Handle;
                    if (flag4)
                    {
                        flag2 = true;
                        oppLeader = (this.IsValidTarget(this.interaction.LeaderB) ? this.interaction.LeaderB : null);
                    }
                    else
                    {
                        bool flag5 = this.interaction.LeaderB != null && this.interaction.LeaderB.Handle == this.Ped.Handle;
                        if (flag5)
                        {
                            flag2 = true;
                            oppLeader = (this.IsValidTarget(this.interaction.LeaderA) ? this.interaction.LeaderA : null);
                        }
                    }
                }

                bool flag6 = flag2 && oppLeader != null;
                if (flag6)
                {
                    // A leader whose rival leader is still valid goes after that leader 99% of the
                    // time. In the other 1% it takes the nearest hostile closer than 7 m, and it
                    // falls back to the rival leader when none is that close.
                    bool flag7 = this.random.Next(0, 100) < 99;
                    if (flag7)
                    {
                        ped = oppLeader;
                    }
                    else
                    {
                        GTA.Ped ped2 = null;
                        float num = 7f;
                        foreach (GTA.Ped ped3 in list)
                        {
                            float num2 = this.Ped.Position.DistanceTo(ped3.Position);
                            bool flag8 = num2 < num;
                            if (flag8)
                            {
                                num = num2;
                                ped2 = ped3;
                            }
                        }

                        ped = (ped2 ?? oppLeader);
                    }
                }
                else
                {
                    List<Candidate> list2 = new List<Candidate>();
                    foreach (GTA.Ped ped4 in list)
                    {
                        float num3 = this.Ped.Position.DistanceTo(ped4.Position);
                        float num4 = 0f;
                        // The distance score falls in steps at 5, 10 and 20 m, and it is not
                        // continuous. Under 5 m it is a flat 100, while 5 m gives 60. At 8 m it is
                        // 80 - 32 = 48, 9.9 m gives about 40, and 10 m gives 20. At 15 m it is 40
                        // - 30 = 10, and from 20 m onward it is 20 - d, which goes negative past
                        // 20 m, so far candidates can end up below zero overall.
                        bool flag9 = num3 < 5f;
                        if (flag9)
                        {
                            num4 += 100f;
                        }
                        else
                        {
                            bool flag10 = num3 < 10f;
                            if (flag10)
                            {
                                num4 += 80f - num3 * 4f;
                            }
                            else
                            {
                                bool flag11 = num3 < 20f;
                                if (flag11)
                                {
                                    num4 += 40f - num3 * 2f;
                                }
                                else
                                {
                                    num4 += 20f - num3;
                                }
                            }
                        }

                        bool flag12 = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, this.Ped.Handle, ped4.Handle, 17);
                        if (flag12)
                        {
                            num4 += 30f;
                        }

                        bool flag13 = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, ped4.Handle, this.Ped.Handle);
                        if (flag13)
                        {
                            num4 += 50f;
                        }

                        bool flag14 = Function.Call<bool>(Hash.IS_PED_ARMED, ped4.Handle, 7);
                        if (flag14)
                        {
                            num4 += 20f;
                        }

                        int num5 = Function.Call<int>(Hash.GET_ENTITY_HEALTH, ped4.Handle);
                        int num6 = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, ped4.Handle);
                        // The health ratio adds more weight the weaker the candidate is. For
                        // example, 50 of 200 is 0.25 and adds 30, 90 of 200 is 0.45 and adds 20,
                        // 130 of 200 is 0.65 and adds 10, and 0.7 or more adds nothing. Each
                        // boundary is strict, so exactly 0.3 falls into the +20 band.
                        float num7 = (float)num5 / (float)num6;
                        bool flag15 = num7 < 0.3f;
                        if (flag15)
                        {
                            num4 += 30f;
                        }
                        else
                        {
                            bool flag16 = num7 < 0.5f;
                            if (flag16)
                            {
                                num4 += 20f;
                            }
                            else
                            {
                                bool flag17 = num7 < 0.7f;
                                if (flag17)
                                {
                                    num4 += 10f;
                                }
                            }
                        }

                        // The current target gets a +20 bonus so the ped tends to stay on it.
                        bool flag18 = this.target != null && ped4.Handle == this.target.Handle;
                        if (flag18)
                        {
                            num4 += 20f;
                        }

                        list2.Add(new Candidate
                        {
                            Ped = ped4,
                            Score = num4,
                            Distance = num3
                        });
                    }

                    list2 = list2.OrderByDescending((Candidate h) => h.Score).ToList<Candidate>();
                    bool flag19 = list2.Count > 0;
                    if (flag19)
                    {
                        // A weighted pick, so the choice is not always the top score. The top
                        // candidate is taken 70% of the time. The second is taken in 66% of the
                        // remaining 30%, about 19.8%, when it exists. Otherwise the third is
                        // taken, or the top again when there are only one or two candidates.
                        bool flag20 = this.random.Next(0, 100) < 70;
                        if (flag20)
                        {
                            ped = list2[0].Ped;
                        }
                        else
                        {
                            bool flag21 = list2.Count > 1 && this.random.Next(0, 100) < 66;
                            if (flag21)
                            {
                                ped = list2[1].Ped;
                            }
                            else
                            {
                                bool flag22 = list2.Count > 2;
                                if (flag22)
                                {
                                    ped = list2[2].Ped;
                                }
                                else
                                {
                                    ped = list2[0].Ped;
                                }
                            }
                        }
                    }
                    else
                    {
                        ped = list[this.random.Next(0, list.Count)];
                    }
                }

                bool flag23 = ped != null;
                if (flag23)
                {
                    this.target = ped;
                    base.CurrentTarget = ped;
                    this.FocusPed = ped;
                }
            }
        }

        private List<GTA.Ped> GetHostilePeds()
        {
            List<GTA.Ped> list = new List<GTA.Ped>();
            bool flag = this.interaction != null;
            // With an interaction, the hostiles are the other side's leader and allies. A ped that
            // is neither LeaderA nor in AlliesA is treated as side B.
            if (flag)
            {
                bool flag2 = false;
                bool flag3 = this.interaction.LeaderA != null && this.interaction.LeaderA.Handle == this.Ped.Handle;
                if (flag3)
                {
                    flag2 = true;
                }
                else
                {
                    bool flag4 = this.interaction.AlliesA.Any(new Func<Ally, bool>(this.IsSelf));
                    if (flag4)
                    {
                        flag2 = true;
                    }
                }

                bool flag5 = flag2;
                if (flag5)
                {
                    bool flag6 = this.IsValidTarget(this.interaction.LeaderB);
                    if (flag6)
                    {
                        list.Add(this.interaction.LeaderB);
                    }

                    foreach (Ally ally in this.interaction.AlliesB)
                    {
                        bool flag7 = this.IsValidTarget(ally.Ped);
                        if (flag7)
                        {
                            list.Add(ally.Ped);
                        }
                    }
                }
                else
                {
                    bool flag8 = this.IsValidTarget(this.interaction.LeaderA);
                    if (flag8)
                    {
                        list.Add(this.interaction.LeaderA);
                    }

                    foreach (Ally ally2 in this.interaction.AlliesA)
                    {
                        bool flag9 = this.IsValidTarget(ally2.Ped);
                        if (flag9)
                        {
                            list.Add(ally2.Ped);
                        }
                    }
                }

                bool flag10 = this.config != null && this.config.EffectivePlayerInvolvement;
                if (flag10)
                {
                    GTA.Ped ped = Game.Player.Character;
                    bool flag11 = ped != null && ped.Exists() && !ped.IsDead && ped.Handle != this.Ped.Handle;
                    if (flag11)
                    {
                        int num = PedQuery.GetInvolvementSide(this.config, this.interaction);
                        // Depending on the value PedQuery.GetInvolvementSide returns for this side, the player is
                        // either left out entirely, added whenever within PlayerInvolvementDist,
                        // or, in any other case, judged by the gang profile below.
                        bool flag12 = flag2 && num == 1 || (!flag2 && num == 2);
                        if (flag12)
                        {
                            return list;
                        }

                        bool flag13 = (flag2 && num == 2) || (!flag2 && num == 1);
                        if (!flag13)
                        {
                            GangId gangId = PedQuery.GetGangId(this.config, this.Ped);
                            // Gangs without a loadout entry are treated as hostile to the player
                            // by default.
                            bool flag14 = true;
                            bool flag15 = this.config.GangLoadouts.TryGetValue(gangId, out GangProfile gangProfile);
                            if (flag15)
                            {
                                flag14 = gangProfile.PlayerHostile;
                            }

                            bool flag16 = flag14;
                            if (flag16)
                            {
                                bool flag17 = this.Ped.Position.DistanceTo(ped.Position) < this.config.PlayerInvolvementDist;
                                bool flag18 = Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, this.Ped.Handle);
                                bool isShooting = ped.IsShooting;
                                // In that last case the player is added only when close and either
                                // aiming at this ped or shooting.
                                bool flag19 = (flag17 && (flag18 || isShooting));
                                if (flag19)
                                {
                                    list.Add(ped);
                                }
                            }
                        }
                        else if (this.Ped.Position.DistanceTo(ped.Position) < this.config.PlayerInvolvementDist)
                        {
                            list.Add(ped);
                        }
                    }
                }
            }
            else
            {
                // Without an interaction, the opponent passed in is the only possible hostile.
                bool flag20 = this.IsValidTarget(this.initialTarget);
                if (flag20)
                {
                    list.Add(this.initialTarget);
                }
            }

            return list;
        }

        private bool IsValidTarget(GTA.Ped candidate)
        {
            bool flag = candidate == null;
            bool result;
            if (flag)
            {
                result = false;
            }
            else
            {
                bool flag2 = !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, candidate.Handle);
                if (flag2)
                {
                    result = false;
                }
                else
                {
                    bool flag3 = candidate.Handle == this.Ped.Handle;
                    if (flag3)
                    {
                        result = false;
                    }
                    else
                    {
                        // Peds for which PedQuery.IsOutOfInteraction is true are never targets.
                        bool flag4 = PedQuery.IsOutOfInteraction(candidate, this.interaction);
                        if (flag4)
                        {
                            result = false;
                        }
                        else
                        {
                            bool flag5 = this.ShouldDisengage(candidate);
                            if (flag5)
                            {
                                result = false;
                            }
                            else
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            return result;
        }

        private bool ShouldDisengage(GTA.Ped candidate)
        {
            // Players are never disengaged by distance. Other peds are dropped only beyond 45 m,
            // and only when there is no clear line of sight or they are fleeing.
            bool flag = candidate == null || !candidate.Exists() || candidate.IsPlayer;
            return !flag && this.Ped.Position.DistanceTo(candidate.Position) > 45f && (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, this.Ped.Handle, candidate.Handle, 17) || Function.Call<bool>(Hash.IS_PED_FLEEING, candidate.Handle));
        }

        private void BlockEvents()
        {
            // The flag makes blocking idempotent, so the native is called only on a change.
            bool getPermanentEvents = this.eventsBlocked;
            if (getPermanentEvents)
            {
                return;
            }

            bool flag = this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead;
            if (flag)
            {
                return;
            }

            this.Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, this.Ped.Handle, true);
            this.eventsBlocked = true;
        }

        private void UnblockEvents()
        {
            bool flag = !this.eventsBlocked;
            if (flag)
            {
                return;
            }

            bool flag2 = this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead;
            if (flag2)
            {
                this.Ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, this.Ped.Handle, false);
            }

            // The flag is cleared even when the ped is gone or dead, so a later block is not
            // skipped.
            this.eventsBlocked = false;
        }

        private bool IsCombatNearby()
        {
            if (Ped.IsShooting || Ped.IsInCombat || Ped.IsBeingStunned) return true;
            if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, Ped.Handle)) return true;
            
            Vector3 pos = Ped.Position;
            // The area checked is a 40 x 40 m box, 16 m tall, centred on the ped.
            if (Function.Call<bool>(Hash.IS_ANY_PED_SHOOTING_IN_AREA,
                pos.X - 20f, pos.Y - 20f, pos.Z - 8f,
                pos.X + 20f, pos.Y + 20f, pos.Z + 8f,
                true, true)) return true;
                
            Ped player = GTA.Game.Player.Character;
            if (player != null && player.Exists() && !player.IsDead && pos.DistanceTo(player.Position) <= 30f)
            {
                if (player.IsShooting || player.IsInCombat) return true;
            }

            foreach (Ped p in GetNearbyPeds())
            {
                if (p == null || !p.Exists() || p.IsDead || p.Handle == Ped.Handle) continue;
                // Only peds within 35 m count. Self is skipped here because GetNearbyPeds can
                // yield this ped.
                if (pos.DistanceTo(p.Position) > 35f) continue;
                
                if (p.IsShooting || p.IsInCombat) return true;
                if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, p.Handle)) return true;
            }

            return false;
        }

        private IEnumerable<GTA.Ped> GetNearbyPeds()
        {
            if (this.interaction != null)
            {
                if (this.interaction.LeaderA != null) yield return this.interaction.LeaderA;
                if (this.interaction.LeaderB != null) yield return this.interaction.LeaderB;
                foreach (var ally in this.interaction.AlliesA) if (ally?.Ped != null) yield return ally.Ped;
                foreach (var ally in this.interaction.AlliesB) if (ally?.Ped != null) yield return ally.Ped;
            }
            else
            {
                // Without an interaction, only this ped and its target are examined.
                yield return this.Ped;
                if (this.target != null) yield return this.target;
            }
        }

        private TacticalConfig BuildTacticalConfig(ActorAction act)
        {
            TacticalConfig tacticalConfig = TacticalConfig.Default;
            // With no parameters the defaults are used unchanged. Each override below is clamped
            // to a minimum.
            bool flag = act == null || act.Parameters == null || act.Parameters.Count == 0;
            TacticalConfig result;
            if (flag)
            {
                result = tacticalConfig;
            }
            else
            {
                this.ApplyParam(act, "panicDistance", delegate (float v)
                {
                    tacticalConfig.PanicDistance = Math.Max(0.1f, v);
                });
                this.ApplyParam(act, "attackerEngageDistance", delegate (float v)
                {
                    tacticalConfig.AttackerEngageDistance = Math.Max(0.5f, v);
                });
                this.ApplyParam(act, "attackerStopDistance", delegate (float v)
                {
                    tacticalConfig.AttackerStopDistance = Math.Max(0.5f, v);
                });
                this.ApplyParam(act, "staticTooFarDistance", delegate (float v)
                {
                    tacticalConfig.StaticTooFarDistance = Math.Max(0.5f, v);
                });
                this.ApplyParam(act, "staticTooCloseDistance", delegate (float v)
                {
                    tacticalConfig.StaticTooCloseDistance = Math.Max(0.1f, v);
                });
                this.ApplyParam(act, "staticIdealDistance", delegate (float v)
                {
                    tacticalConfig.StaticIdealDistance = Math.Max(0.5f, v);
                });
                this.ApplyParam(act, "walkSpeed", delegate (float v)
                {
                    tacticalConfig.WalkSpeed = Math.Max(0.01f, v);
                });
                this.ApplyParam(act, "attackerSpeed", delegate (float v)
                {
                    tacticalConfig.AttackerSpeed = Math.Max(0.01f, v);
                });
                this.ApplyParam(act, "panicSpeed", delegate (float v)
                {
                    tacticalConfig.PanicSpeed = Math.Max(0.01f, v);
                });
                this.ApplyParam(act, "attackerCooldown", delegate (int v)
                {
                    tacticalConfig.AttackerCooldown = Math.Max(300, v);
                });
                this.ApplyParam(act, "aimCooldown", delegate (int v)
                {
                    tacticalConfig.AimCooldown = Math.Max(300, v);
                });
                result = tacticalConfig;
            }
            return result;
        }

        private void ApplyParam(ActorAction act, string key, Action<float> apply)
        {
            bool flag = act == null || act.Parameters == null || string.IsNullOrWhiteSpace(key) || apply == null;
            if (!flag)
            {
                foreach (KeyValuePair<string, string> keyValuePair in act.Parameters)
                {
                    bool flag2 = string.Equals(keyValuePair.Key, key, StringComparison.OrdinalIgnoreCase);
                    if (flag2)
                    {
                        bool flag3;
                        float num;
                        flag3 = float.TryParse(keyValuePair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out num);
                        if (flag3)
                        {
                            apply(num);
                        }
                        // Only the first key that matches, ignoring case, is used. A value that
                        // does not parse leaves the default in place.
                        return;
                    }
                }
            }
        }

        private void ApplyParam(ActorAction act, string key, Action<int> apply)
        {
            bool flag = act == null || act.Parameters == null || string.IsNullOrWhiteSpace(key) || apply == null;
            if (!flag)
            {
                foreach (KeyValuePair<string, string> keyValuePair in act.Parameters)
                {
                    bool flag2 = string.Equals(keyValuePair.Key, key, StringComparison.OrdinalIgnoreCase);
                    if (flag2)
                    {
                        bool flag3;
                        int num;
                        // Values are parsed with the invariant culture, so decimal and sign
                        // formats do not depend on the system locale.
                        flag3 = int.TryParse(keyValuePair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out num);
                        if (flag3)
                        {
                            apply(num);
                        }
                        return;
                    }
                }
            }
        }

        private bool IsSelf(Ally ally)
        {
            return ally.Ped != null && ally.Ped.Handle == this.Ped.Handle;
        }

        private class Candidate
        {
            public GTA.Ped Ped;
            public float Score;
            public float Distance;
        }
    }
}
