/*
 * Drives one ped through a fight as a state in a larger state machine: it arms the ped after a
 * short delay, repeatedly picks a hostile target, moves it tactically, and ends the state when no
 * target is left or the time limit runs out. Process runs every tick and branches three ways: the
 * player free-aiming at this ped, a rare weapon-inspect pause, or ordinary brawling with periodic
 * retargeting and taunts. SelectTarget, GetHostilePeds, IsValidTarget and ShouldDisengage together
 * decide who may be attacked, using the two sides of the Interaction when one is given, or only
 * the initial opponent otherwise. BlockEvents and UnblockEvents toggle the ped's event blocking,
 * tracked by eventsBlocked so each call changes it at most once; OnExit always unblocks. Tactical
 * distances and speeds come from the action's parameters, parsed once in the constructor by
 * BuildTacticalConfig.
 */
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
    /// <summary>
    /// Combat state for a single ped; CurrentTarget, IsDone, Status, StartTime and Duration are
    /// inherited from StateBase and updated here as targets change.
    /// </summary>
    internal class CombatTask : StateBase
    {
        private GTA.Ped initialTarget; // Цільова сторона бою (ворог/учасник)
        
        /// <summary>
        /// The ped currently being fought; it can change on every retarget and becomes null when no
        /// hostile remains.
        /// </summary>
        private GTA.Ped target;
        private Config config;
        private ActorAction action;
        private Interaction interaction;
        private TacticalConfig tactics;
        /// <summary>
        /// Fixed in the constructor; while true the one-percent weapon-inspect pause is never
        /// scheduled.
        /// </summary>
        private readonly bool advMode;
        /// <summary>
        /// Game time in milliseconds at which an unarmed ped first equips its weapon; it is only
        /// read while armed is false.
        /// </summary>
        private int armTime;
        private bool armed;
        /// <summary>
        /// Handed by reference to CombatUtils.ApplyTacticalPositioning; it is set back to 0
        /// whenever the target changes, so the next tick repositions at once instead of waiting.
        /// </summary>
        private int moveTimer;
        /// <summary>
        /// Game time after which SelectTarget runs again; it starts at 0, so the first armed
        /// brawling tick retargets straight away.
        /// </summary>
        private int nextRetargetTime;
        private int nextTauntTime;
        private bool disarmSpoken;
        private bool wantsInspect;
        private bool isAiming;
        private bool inspectDone;
        /// <summary>
        /// End time of the inspect pause, 2200 ms after it starts.
        /// </summary>
        private int aimEndTime;
        private int inspectStartTime;
        /// <summary>
        /// Mirrors whether this task has turned event blocking on, so both toggles stay idempotent
        /// and OnExit can restore the ped.
        /// </summary>
        private bool eventsBlocked;
        /// <summary>
        /// While game time is below this value, event blocking stays off even if the player is
        /// aiming; each time combat is seen nearby it is pushed 1500 ms ahead.
        /// </summary>
        private int blockResumeTime;
        private const float PlayerAlertRadius = 30f;
        /// <summary>
        /// Non-player candidates farther than this many metres are dropped, but only when line of
        /// sight is also lost or they are fleeing.
        /// </summary>
        private const float DisengageDistance = 45f;

        /// <summary>
        /// The label and debug color both follow isAiming, which is true only during the
        /// weapon-inspect pause, not during normal firing.
        /// </summary>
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

        /// <summary>
        /// The ped this task is currently focused on, kept in step with target whenever a new one
        /// is picked or the player takes over.
        /// </summary>
        public GTA.Ped FocusPed { get; private set; }

        /// <summary>
        /// Each task gets its own seed, so tasks created at the same moment do not share a random
        /// sequence.
        /// </summary>
        private Random random = new Random(Guid.NewGuid().GetHashCode());

        /// <summary>
        /// Starts on the given opponent; when an Interaction is passed, later targets come from its
        /// opposing side instead.
        /// </summary>
        public CombatTask(GTA.Ped ped, int duration, GTA.Ped opponent, Config cfg, ActorAction act, Interaction inter = null) : base(ped, duration)
        {
            this.initialTarget = opponent;
            this.target = opponent;
            this.FocusPed = opponent;
            this.config = cfg;
            this.action = act;
            this.interaction = inter;
            this.tactics = this.BuildTacticalConfig(act);
            // advMode is true when the "act" value from GetParam, which is given "adv" as its
            // fallback, equals "adv" ignoring case.
            this.advMode = act != null && string.Equals(act.GetParam("act", "adv"), "adv", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A ped that already holds a weapon is marked armed immediately; an unarmed one waits
        /// until armTime, announces itself and turns toward its first target.
        /// </summary>
        public override void OnEnter()
        {
            bool alreadyArmed = !(this.Ped.Weapons.Current.Hash == WeaponHash.Unarmed);
            // Only an unarmed ped counts as not yet armed; any held weapon, melee included, skips
            // the equip step.
            if (alreadyArmed)
            {
                this.armed = true;
                this.nextTauntTime = GTA.Game.GameTime + this.random.Next(3000, 6000);
                this.disarmSpoken = false;
            }
            else
            {
                // Next's upper bound is exclusive, so the delay is 200 to 2499 ms before Process
                // calls EquipCombatWeapon.
                this.armTime = GTA.Game.GameTime + this.random.Next(200, 2500);
                PedSpeech.SpeakBank(this.Ped, this.config, "ArmSelf");
            }

            // A target is chosen even before arming, so TurnTo below has someone to face; a
            // duration of -1 keeps the turn running until tasks are cleared.
            this.SelectTarget();
            if (!alreadyArmed && this.target != null && this.target.Exists())
            {
                this.Ped.Task.TurnTo(this.target, -1);
            }
        }

        /// <summary>
        /// Gives the ped the weapon named by the action's "strEmptyWeapon" parameter, with a knife
        /// as the fallback, and then rolls the rare inspect pause.
        /// </summary>
        private void EquipCombatWeapon()
        {
            // Clears the indefinite TurnTo started in OnEnter so the ped is free to take tactical
            // movement orders.
            this.Ped.Task.ClearAll();
            string weaponName = "WEAPON_KNIFE";
            if (this.action != null)
            {
                weaponName = this.action.GetParam("strEmptyWeapon", "WEAPON_KNIFE");
            }

            // An empty parameter value falls through to PedUtils.EquipWeapon instead of giving a
            // named weapon.
            if (!string.IsNullOrEmpty(weaponName))
            {
                // GET_HASH_KEY returns a signed int; casting through uint keeps the bit pattern so
                // it matches the unsigned WeaponHash values.
                WeaponHash weaponHash = (WeaponHash)(uint)Function.Call<int>(Hash.GET_HASH_KEY, weaponName);
                this.Ped.Weapons.Give(weaponHash, 9999, true, true);
            }
            else
            {
                PedUtils.EquipWeapon(this.config, this.Ped, false);
            }

            Weapon current = this.Ped.Weapons.Current;
            // Only guns count here: unarmed, melee and thrown groups never take the inspect pause.
            bool hasFirearm = current.Group != WeaponGroup.Unarmed && current.Group != WeaponGroup.Melee && current.Group != WeaponGroup.Thrown;
            // Next(0, 100) < 1 is a 1 in 100 chance; the inspect then begins 0 to 1499 ms later.
            if (!this.advMode && hasFirearm && this.random.Next(0, 100) < 1)
            {
                this.wantsInspect = true;
                this.inspectStartTime = GTA.Game.GameTime + this.random.Next(0, 1500);
            }

            this.armed = true;
        }

        /// <summary>
        /// Called every tick. Until armed it only waits for armTime; once armed it validates the
        /// target, gives priority to a player aiming at this ped, and otherwise runs the inspect
        /// pause or the regular brawl.
        /// </summary>
        public override void Process()
        {
            // While PedQuery.gxn is true the player is dropped as a target and another hostile is
            // picked; with none left the state ends.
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

            // An unarmed ped does nothing else this tick, so no movement or retargeting happens
            // before the weapon is equipped.
            if (!this.armed)
            {
                if (GTA.Game.GameTime >= this.armTime)
                {
                    this.EquipCombatWeapon();
                }
            }
            else
            {
                // A dead-or-gone, self, out-of-interaction or disengaged target is replaced; the
                // state ends when SelectTarget finds nobody.
                if (this.target == null || !this.IsValidTarget(this.target))
                {
                    this.SelectTarget();
                    if (this.target == null)
                    {
                        this.IsDone = true;
                        return;
                    }
                }

                // IsValidTarget above already checks disengagement, so this mainly covers a target
                // set in another way, such as one kept by a previous SelectTarget call.
                if (this.ShouldDisengage(this.target))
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

                // Player detection is skipped entirely while PedQuery.gxn is true, matching the
                // check at the top of Process.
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
                    // With shooting or combat nearby, blocking is dropped and held off for at
                    // least 1500 ms, so the ped can still react to the fight around it.
                    if (this.IsCombatNearby())
                    {
                        this.blockResumeTime = Math.Max(this.blockResumeTime, GTA.Game.GameTime + 1500);
                        this.UnblockEvents();
                    }
                    else if (GTA.Game.GameTime >= this.blockResumeTime)
                    {
                        // Blocking only starts once the hold-off has expired, so a calm moment
                        // right after nearby combat does not block events at once.
                        this.BlockEvents();
                    }

                    // The player replaces the current target; moveTimer is reset so the approach
                    // starts this tick.
                    if (this.target == null || this.target.Handle != p.Handle)
                    {
                        this.target = p;
                        base.CurrentTarget = p;
                        this.FocusPed = p;
                        this.moveTimer = 0;
                    }

                    // A player threat cancels any pending or running inspect for the rest of this
                    // task.
                    this.isAiming = false;
                    this.inspectDone = true;
                    this.wantsInspect = false;
                    CombatUtils.ApplyTacticalPositioning(this.config, this.Ped, p, true, false, ref this.moveTimer, "ApproachTargetPlayer", this.tactics);
                    this.Status = "Угроза игрока";
                    // A Duration of zero or less means no time limit; otherwise the state ends
                    // once the elapsed game time exceeds it.
                    if (this.Duration > 0 && GTA.Game.GameTime - this.StartTime > this.Duration)
                    {
                        this.IsDone = true;
                    }
                }
                else
                {
                    this.UnblockEvents();
                    // Outside a player threat, events are always unblocked, so blocking lasts only
                    // while the player keeps aiming at this ped.
                    if (this.wantsInspect && !this.inspectDone)
                    {
                        // Nothing happens until inspectStartTime; meanwhile the brawl branch below
                        // is also skipped, so the ped stands still during the wait.
                        if (!(GTA.Game.GameTime < this.inspectStartTime))
                        {
                            if (!this.isAiming)
                            {
                                Weapon current = this.Ped.Weapons.Current;
                                if (current.Group != WeaponGroup.Unarmed && current.Group != WeaponGroup.Melee && current.Group != WeaponGroup.Thrown)
                                {
                                    // The inspect loads one round into the clip and forces a
                                    // reload animation, then holds for 2200 ms with isAiming set.
                                    this.Ped.Task.ClearAll();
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
                                // When the hold ends, tasks are cleared and inspectDone keeps this
                                // branch from running again.
                                if (GTA.Game.GameTime > this.aimEndTime)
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
                        // A player target is dropped once farther than the involvement distance,
                        // which is floored at 3 m, or 30 m without a config; for example, a
                        // setting of 2 still gives 3 m.
                        if (this.target != null && this.target.Exists() && this.target.IsPlayer)
                        {
                            float maxPlayerDistance = (this.config != null) ? Math.Max(3f, this.config.PlayerInvolvementDist) : 30f;
                            if (this.Ped.Position.DistanceTo(this.target.Position) > maxPlayerDistance)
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

                        // Retargeting runs every 2000 to 3999 ms; moveTimer is reset only when the
                        // new target differs from the old one, so keeping the same target does not
                        // interrupt movement.
                        if (GTA.Game.GameTime > this.nextRetargetTime)
                        {
                            GTA.Ped oldTarget = this.target;
                            this.SelectTarget();
                            this.nextRetargetTime = GTA.Game.GameTime + this.random.Next(2000, 4000);
                            if (this.target != null && oldTarget != null && this.target.Handle != oldTarget.Handle)
                            {
                                this.moveTimer = 0;
                            }
                        }

                        // Movement is reissued only after ApplyTacticalPositioning's own timer
                        // expires, or at once after a reset to 0.
                        if (GTA.Game.GameTime > this.moveTimer || this.moveTimer == 0)
                        {
                            if (this.target != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, this.target.Handle) && !this.target.IsDead)
                            {
                                CombatUtils.ApplyTacticalPositioning(this.config, this.Ped, this.target, true, false, ref this.moveTimer, "ExecuteCombatMovement" + this.target.Handle.ToString() + "Зовиар пZ", this.tactics);
                            }
                        }

                        // Taunts repeat every 1000 to 1999 ms; an already armed ped's first taunt
                        // was delayed 3000 to 5999 ms in OnEnter.
                        if (GTA.Game.GameTime > this.nextTauntTime)
                        {
                            PedSpeech.SpeakBank(this.Ped, this.config, "TauntHumor");
                            this.nextTauntTime = GTA.Game.GameTime + this.random.Next(1000, 2000);
                        }

                        // Spoken at most once per task, the first time the ped is seen shooting.
                        if (!this.disarmSpoken && this.Ped.IsShooting)
                        {
                            this.disarmSpoken = true;
                            PedSpeech.SpeakBank(this.Ped, this.config, "DisarmBlocked");
                        }

                        string targetLabel = "без цели";
                        if (this.target != null)
                        {
                            targetLabel = this.target.Handle.ToString();
                        }

                        this.Status = "Морда ПЕР " + targetLabel;
                        if (this.Duration > 0 && GTA.Game.GameTime - this.StartTime > this.Duration)
                        {
                            this.IsDone = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always releases event blocking; tasks are cleared only when the state ended without a
        /// target, so a ped still fighting keeps its current orders.
        /// </summary>
        public override void OnExit()
        {
            this.UnblockEvents();
            if (this.target == null && this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead)
            {
                this.Ped.Task.ClearAll();
            }
        }

        /// <summary>
        /// Replaces target, CurrentTarget and FocusPed with a newly chosen hostile, or sets only
        /// target to null when GetHostilePeds returns none. A leader whose opposing leader is still
        /// valid goes for that leader; every other ped scores all hostiles and picks among the top
        /// three at random.
        /// </summary>
        private void SelectTarget()
        {
            List<GTA.Ped> hostiles = this.GetHostilePeds();
            if (hostiles.Count == 0)
            {
                this.target = null;
            }
            else
            {
                GTA.Ped chosen = null;
                bool isLeader = false;
                GTA.Ped oppLeader = null;
                // The ped is a leader when its handle matches LeaderA or LeaderB; its opposing
                // leader counts only if it passes IsValidTarget.
                if (this.interaction != null)
                {
                    if (this.interaction.LeaderA != null && this.interaction.LeaderA.Handle == this.Ped.Handle)
                    {
                        isLeader = true;
                        oppLeader = (this.IsValidTarget(this.interaction.LeaderB) ? this.interaction.LeaderB : null);
                    }
                    else
                    {
                        if (this.interaction.LeaderB != null && this.interaction.LeaderB.Handle == this.Ped.Handle)
                        {
                            isLeader = true;
                            oppLeader = (this.IsValidTarget(this.interaction.LeaderA) ? this.interaction.LeaderA : null);
                        }
                    }
                }

                if (isLeader && oppLeader != null)
                {
                    // Chooses the opposing leader 99 times in 100.
                    if (this.random.Next(0, 100) < 99)
                    {
                        chosen = oppLeader;
                    }
                    else
                    {
                        // In the remaining 1 in 100 case, the nearest hostile strictly within 7 m
                        // is taken, falling back to the opposing leader when none is that close.
                        GTA.Ped nearest = null;
                        float nearestDistance = 7f;
                        foreach (GTA.Ped hostile in hostiles)
                        {
                            float distance = this.Ped.Position.DistanceTo(hostile.Position);
                            if (distance < nearestDistance)
                            {
                                nearestDistance = distance;
                                nearest = hostile;
                            }
                        }

                        chosen = (nearest ?? oppLeader);
                    }
                }
                else
                {
                    // Scores each hostile by distance, line of sight, whether it is in combat with
                    // this ped, whether it is armed, low health, and being the current target.
                    List<Candidate> candidates = new List<Candidate>();
                    foreach (GTA.Ped hostile in hostiles)
                    {
                        float distance = this.Ped.Position.DistanceTo(hostile.Position);
                        float score = 0f;
                        // The distance bands fall off with range: at 8 m the score is 80 - 32 =
                        // 48, at 15 m it is 40 - 30 = 10, and at 25 m it is 20 - 25 = -5, so far
                        // targets can go negative.
                        if (distance < 5f)
                        {
                            score += 100f;
                        }
                        else
                        {
                            if (distance < 10f)
                            {
                                score += 80f - distance * 4f;
                            }
                            else
                            {
                                if (distance < 20f)
                                {
                                    score += 40f - distance * 2f;
                                }
                                else
                                {
                                    score += 20f - distance;
                                }
                            }
                        }

                        // Flag 17 is the same one passed to HAS_ENTITY_CLEAR_LOS_TO_ENTITY in
                        // ShouldDisengage.
                        if (Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, this.Ped.Handle, hostile.Handle, 17))
                        {
                            score += 30f;
                        }

                        if (Function.Call<bool>(Hash.IS_PED_IN_COMBAT, hostile.Handle, this.Ped.Handle))
                        {
                            score += 50f;
                        }

                        if (Function.Call<bool>(Hash.IS_PED_ARMED, hostile.Handle, 7))
                        {
                            score += 20f;
                        }

                        int health = Function.Call<int>(Hash.GET_ENTITY_HEALTH, hostile.Handle);
                        int maxHealth = Function.Call<int>(Hash.GET_ENTITY_MAX_HEALTH, hostile.Handle);
                        // Lower health adds more: below 30% gives +30, below 50% +20, below 70%
                        // +10. Example: an armed hostile at 8 m, in view, fighting this ped, at
                        // 40% health and already targeted scores 48 + 30 + 50 + 20 + 20 + 20 =
                        // 188.
                        float healthRatio = (float)health / (float)maxHealth;
                        if (healthRatio < 0.3f)
                        {
                            score += 30f;
                        }
                        else
                        {
                            if (healthRatio < 0.5f)
                            {
                                score += 20f;
                            }
                            else
                            {
                                if (healthRatio < 0.7f)
                                {
                                    score += 10f;
                                }
                            }
                        }

                        // The +20 for the current target makes switching less likely when scores
                        // are close.
                        if (this.target != null && hostile.Handle == this.target.Handle)
                        {
                            score += 20f;
                        }

                        candidates.Add(new Candidate
                        {
                            Ped = hostile,
                            Score = score,
                            Distance = distance
                        });
                    }

                    // The list is sorted by score, highest first.
                    candidates = candidates.OrderByDescending((Candidate h) => h.Score).ToList<Candidate>();
                    if (candidates.Count > 0)
                    {
                        // The top candidate is picked 70% of the time.
                        if (this.random.Next(0, 100) < 70)
                        {
                            chosen = candidates[0].Ped;
                        }
                        else
                        {
                            // Of the remaining 30%, two thirds of the time (about 20% overall) the
                            // second candidate is picked when there are at least two.
                            if (candidates.Count > 1 && this.random.Next(0, 100) < 66)
                            {
                                chosen = candidates[1].Ped;
                            }
                            else
                            {
                                // Otherwise the third candidate is picked when there are three or
                                // more, or the top one when there are fewer.
                                if (candidates.Count > 2)
                                {
                                    chosen = candidates[2].Ped;
                                }
                                else
                                {
                                    chosen = candidates[0].Ped;
                                }
                            }
                        }
                    }
                    else
                    {
                        chosen = hostiles[this.random.Next(0, hostiles.Count)];
                    }
                }

                // target has already been set to the previous value above, so all three fields
                // change together only when a new choice exists.
                if (chosen != null)
                {
                    this.target = chosen;
                    base.CurrentTarget = chosen;
                    this.FocusPed = chosen;
                }
            }
        }

        /// <summary>
        /// Builds the list of peds this ped may attack: with an Interaction, the valid members of
        /// the opposing side plus, depending on settings, the player; without one, only the initial
        /// opponent if it is still valid.
        /// </summary>
        private List<GTA.Ped> GetHostilePeds()
        {
            List<GTA.Ped> hostiles = new List<GTA.Ped>();
            bool hasInteraction = this.interaction != null;
            if (hasInteraction)
            {
                // Side A means being LeaderA or one of AlliesA; every other ped is treated as side
                // B, including one listed on neither side.
                bool isSideA = false;
                if (this.interaction.LeaderA != null && this.interaction.LeaderA.Handle == this.Ped.Handle)
                {
                    isSideA = true;
                }
                else
                {
                    if (this.interaction.AlliesA.Any(new Func<Ally, bool>(this.IsSelf)))
                    {
                        isSideA = true;
                    }
                }

                if (isSideA)
                {
                    if (this.IsValidTarget(this.interaction.LeaderB))
                    {
                        hostiles.Add(this.interaction.LeaderB);
                    }

                    foreach (Ally ally in this.interaction.AlliesB)
                    {
                        if (this.IsValidTarget(ally.Ped))
                        {
                            hostiles.Add(ally.Ped);
                        }
                    }
                }
                else
                {
                    if (this.IsValidTarget(this.interaction.LeaderA))
                    {
                        hostiles.Add(this.interaction.LeaderA);
                    }

                    foreach (Ally allyA in this.interaction.AlliesA)
                    {
                        if (this.IsValidTarget(allyA.Ped))
                        {
                            hostiles.Add(allyA.Ped);
                        }
                    }
                }

                // Player involvement is considered only when the config enables it and the player
                // is alive and is not this ped.
                if (this.config != null && this.config.EffectivePlayerInvolvement)
                {
                    GTA.Ped player = Game.Player.Character;
                    if (player != null && player.Exists() && !player.IsDead && player.Handle != this.Ped.Handle)
                    {
                        int playerSide = PedQuery.GetInvolvementSide(this.config, this.interaction);
                        // Depending on the value PedQuery.GetInvolvementSide returns for this side, the player is
                        // either left out entirely, added whenever within PlayerInvolvementDist,
                        // or, in any other case, judged by the gang profile below.
                        if (isSideA && playerSide == 1 || (!isSideA && playerSide == 2))
                        {
                            return hostiles;
                        }

                        // This branch is taken when GetInvolvementSide returns neither 1 nor 2;
                        // the other, matching value adds the player whenever within
                        // PlayerInvolvementDist, in the else-if below.
                        if (!((isSideA && playerSide == 2) || (!isSideA && playerSide == 1)))
                        {
                            GangId gangId = PedQuery.GetGangId(this.config, this.Ped);
                            bool hostileToPlayer = true;
                            // A gang without a profile in GangLoadouts is treated as hostile to
                            // the player.
                            if (this.config.GangLoadouts.TryGetValue(gangId, out GangProfile gangProfile))
                            {
                                hostileToPlayer = gangProfile.PlayerHostile;
                            }

                            if (hostileToPlayer)
                            {
                                bool isPlayerClose = this.Ped.Position.DistanceTo(player.Position) < this.config.PlayerInvolvementDist;
                                bool isPlayerAiming = Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, this.Ped.Handle);
                                bool isShooting = player.IsShooting;
                                // A hostile gang adds the player only when within
                                // PlayerInvolvementDist and either aiming at this ped or shooting.
                                if ((isPlayerClose && (isPlayerAiming || isShooting)))
                                {
                                    hostiles.Add(player);
                                }
                            }
                        }
                        else if (this.Ped.Position.DistanceTo(player.Position) < this.config.PlayerInvolvementDist)
                        {
                            hostiles.Add(player);
                        }
                    }
                }
            }
            else
            {
                // Without an Interaction the task can only ever fight its initial opponent, so
                // once that ped is invalid the state ends.
                if (this.IsValidTarget(this.initialTarget))
                {
                    hostiles.Add(this.initialTarget);
                }
            }

            return hostiles;
        }

        /// <summary>
        /// A candidate is valid when it is not null, still exists, is not this ped, is not out of
        /// the interaction per PedQuery.IsOutOfInteraction, and does not meet the disengage rule.
        /// </summary>
        private bool IsValidTarget(GTA.Ped candidate)
        {
            bool noCandidate = candidate == null;
            bool result;
            if (noCandidate)
            {
                result = false;
            }
            else
            {
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, candidate.Handle))
                {
                    result = false;
                }
                else
                {
                    if (candidate.Handle == this.Ped.Handle)
                    {
                        result = false;
                    }
                    else
                    {
                        // Peds for which PedQuery.IsOutOfInteraction is true are never targets.
                        if (PedQuery.IsOutOfInteraction(candidate, this.interaction))
                        {
                            result = false;
                        }
                        else
                        {
                            if (this.ShouldDisengage(candidate))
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

        /// <summary>
        /// Returns true when a non-player candidate is more than 45 m away and either out of line
        /// of sight or fleeing; a close candidate is never disengaged.
        /// </summary>
        private bool ShouldDisengage(GTA.Ped candidate)
        {
            // Null, vanished and player candidates never disengage by this rule; the player is
            // dropped by distance in Process instead.
            bool neverDisengaged = candidate == null || !candidate.Exists() || candidate.IsPlayer;
            return !neverDisengaged && this.Ped.Position.DistanceTo(candidate.Position) > DisengageDistance && (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, this.Ped.Handle, candidate.Handle, 17) || Function.Call<bool>(Hash.IS_PED_FLEEING, candidate.Handle));
        }

        /// <summary>
        /// Turns on both permanent-event and non-temporary-event blocking for this ped; it does
        /// nothing if already blocked or if the ped is gone or dead.
        /// </summary>
        private void BlockEvents()
        {
            if (this.eventsBlocked)
            {
                return;
            }

            // The flag is left false when the ped cannot be changed, so a later call can try
            // again.
            if (this.Ped == null || !this.Ped.Exists() || this.Ped.IsDead)
            {
                return;
            }

            this.Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, this.Ped.Handle, true);
            this.eventsBlocked = true;
        }

        /// <summary>
        /// Reverses BlockEvents only when this task set it, so blocking set elsewhere is not
        /// touched.
        /// </summary>
        private void UnblockEvents()
        {
            if (!this.eventsBlocked)
            {
                return;
            }

            // The flag is cleared even if the ped is gone or dead, so the next BlockEvents starts
            // from a consistent state.
            if (this.Ped != null && this.Ped.Exists() && !this.Ped.IsDead)
            {
                this.Ped.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, this.Ped.Handle, false);
            }

            this.eventsBlocked = false;
        }

        /// <summary>
        /// Returns true on the first sign of a fight: this ped shooting, in combat, stunned or
        /// ragdolled; any shooting in a 40 by 40 by 16 m box around it; the player shooting or in
        /// combat within 30 m; or a listed ped within 35 m shooting, fighting or ragdolled.
        /// </summary>
        private bool IsCombatNearby()
        {
            if (Ped.IsShooting || Ped.IsInCombat || Ped.IsBeingStunned) return true;
            if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, Ped.Handle)) return true;
            
            Vector3 pos = Ped.Position;
            // The box spans 20 m either way on X and Y and 8 m on Z, centered on this ped.
            if (Function.Call<bool>(Hash.IS_ANY_PED_SHOOTING_IN_AREA,
                pos.X - 20f, pos.Y - 20f, pos.Z - 8f,
                pos.X + 20f, pos.Y + 20f, pos.Z + 8f,
                true, true)) return true;
                
            Ped player = GTA.Game.Player.Character;
            if (player != null && player.Exists() && !player.IsDead && pos.DistanceTo(player.Position) <= 30f)
            {
                if (player.IsShooting || player.IsInCombat) return true;
            }

            // Peds that are dead, gone, this ped itself or farther than 35 m are skipped.
            foreach (Ped p in GetNearbyPeds())
            {
                if (p == null || !p.Exists() || p.IsDead || p.Handle == Ped.Handle) continue;
                if (pos.DistanceTo(p.Position) > 35f) continue;
                
                if (p.IsShooting || p.IsInCombat) return true;
                if (Function.Call<bool>(Hash.IS_PED_RAGDOLL, p.Handle)) return true;
            }

            return false;
        }

        /// <summary>
        /// Lazily yields both leaders and all allies with a ped when there is an Interaction,
        /// skipping nulls; otherwise yields this ped and the current target, and IsCombatNearby
        /// skips this ped by handle.
        /// </summary>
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
                yield return this.Ped;
                if (this.target != null) yield return this.target;
            }
        }

        /// <summary>
        /// Starts from TacticalConfig.Default and overrides each field found in the action's
        /// parameters, clamping every value to a floor; missing or unparsable keys keep the
        /// default.
        /// </summary>
        private TacticalConfig BuildTacticalConfig(ActorAction act)
        {
            TacticalConfig tacticalConfig = TacticalConfig.Default;
            // An action with no parameters returns the defaults unchanged.
            bool noParameters = act == null || act.Parameters == null || act.Parameters.Count == 0;
            TacticalConfig result;
            if (noParameters)
            {
                result = tacticalConfig;
            }
            else
            {
                // Distances are floored at 0.1 or 0.5 m and speeds at 0.01, so a value of 0 or a
                // negative one still yields a small positive setting.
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
                // Both cooldowns are floored at 300; for example, a value of 100 becomes 300.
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

        /// <summary>
        /// Looks up key ignoring case and passes its value, parsed as a float, to apply; it does
        /// nothing when any argument is missing.
        /// </summary>
        private void ApplyParam(ActorAction act, string key, Action<float> apply)
        {
            if (!(act == null || act.Parameters == null || string.IsNullOrWhiteSpace(key) || apply == null))
            {
                foreach (KeyValuePair<string, string> keyValuePair in act.Parameters)
                {
                    // Only the first matching key is used; the loop returns after it even when
                    // parsing fails.
                    if (string.Equals(keyValuePair.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        bool parsed;
                        float value;
                        // The invariant culture requires a dot as the decimal separator, so "1.5"
                        // parses while "1,5" fails and leaves the default.
                        parsed = float.TryParse(keyValuePair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                        if (parsed)
                        {
                            apply(value);
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Integer version of the lookup above, with the same first-match and ignore-case rules.
        /// </summary>
        private void ApplyParam(ActorAction act, string key, Action<int> apply)
        {
            if (!(act == null || act.Parameters == null || string.IsNullOrWhiteSpace(key) || apply == null))
            {
                foreach (KeyValuePair<string, string> keyValuePair in act.Parameters)
                {
                    if (string.Equals(keyValuePair.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        bool parsed;
                        int value;
                        // Only plain integers parse; a value such as "1.5" fails and the default
                        // stays.
                        parsed = int.TryParse(keyValuePair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
                        if (parsed)
                        {
                            apply(value);
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Matches an ally entry by handle against this ped; an entry with no ped never matches.
        /// </summary>
        private bool IsSelf(Ally ally)
        {
            return ally.Ped != null && ally.Ped.Handle == this.Ped.Handle;
        }

        /// <summary>
        /// One scored entry in SelectTarget's ranking; the list is sorted only by Score.
        /// </summary>
        private class Candidate
        {
            public GTA.Ped Ped;
            public float Score;
            public float Distance;
        }
    }
}
