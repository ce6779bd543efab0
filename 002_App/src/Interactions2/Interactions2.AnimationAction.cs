/*
 * Drives a ped through a timed confrontation with a target ped. The constructor reads weighted
 * weapon, direction, animation and delay parameters from the action. OnEnter settles which weapon
 * the ped will hold and picks a starting stage, and Process then advances a stage counter each
 * tick once the animation dictionary has loaded. Stage -1 waits for ragdoll recovery, stage 0
 * waits out the initial delay and then approaches or plays the draw clip, stage 1 rolls a backoff
 * move by distance, and stage 2 turns back to the target before the state rests in stage 3. Weapon
 * drawing runs beside the stages, keyed off drawTime, and OnExit releases the dictionary that
 * OnEnter requested.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Configuration;
using InteractV.Runtime;
using Support;

using ts = Localization.StringTable;

namespace Interactions2
{
    internal class ThreatResponseState : StateBase
    {
        public override string DisplayName
        {
            get { return ts.adC(); }
        }
        public override Color DebugColor
        {
            get { return Color.Red; }
        }

        private Ped target;
        private Config config;

        /// <summary>
        /// Starts as the weapon parsed in the constructor, or the enum default if parsing fails.
        /// OnEnter then replaces it with the weapon already in hand, MicroSMG, or Unarmed.
        /// </summary>
        private WeaponHash weapon;
        private string animDict;

        private string animName;

        /// <summary>
        /// Backoff clip names used in stage 1. For non-handgun weapons only whether the left name
        /// was picked matters, because it selects approach versus retreat in MoveRelativeToTarget.
        /// </summary>
        private string leftAnim = null;
        private string rightAnim = null;

        /// <summary>
        /// Milliseconds stage 0 waits before acting. It comes from ParseDuration, so it is either a
        /// random pick from a range or a fixed value, with 500 as the fallback.
        /// </summary>
        private int initialDelay;
        private float moveSpeed;
        /// <summary>
        /// Milliseconds between the end of stage 0 and the weapon being given. The default is 800.
        /// </summary>
        private int drawDelay;
        /// <summary>
        /// Game-time deadline for the current stage. Each stage only advances once Game.GameTime
        /// passes it.
        /// </summary>
        private int nextStageTime;

        /// <summary>
        /// -1 = waiting out ragdoll or falling, 0 = initial wait, 1 = waiting before backoff, 2 =
        /// waiting before turning back, 3 = settled. No branch handles 3, so from then on only
        /// weapon upkeep, bystanders and the duration check run.
        /// </summary>
        private int stage = 0;

        /// <summary>
        /// Zero means no draw is scheduled. It is set only when stage 0 finishes for a ped that was
        /// not already armed.
        /// </summary>
        private int drawTime;

        private bool isClose;

        private bool weaponDrawn;
        /// <summary>
        /// True only when the ped held a weapon on entry. Such a ped skips the stage 0 wait and the
        /// draw animation.
        /// </summary>
        private bool wasArmed;
        private bool isAggressor;
        private bool isHandgun;
        private bool isDefender;


        private System.Random random = new System.Random();

        private readonly BystanderReactionHelper bystanders = new BystanderReactionHelper();

        public ThreatResponseState(Ped ped, int duration, Ped recipient, ActorAction action, StepDefinition step, string cairo, Config config) : base(ped, duration)
        {
            target = recipient;
            this.config = config;

            Random rng = new Random();
            // The weapon string is a weighted rule resolved by PickWeighted. A table string is
            // then stripped out before a case-insensitive parse into WeaponHash.
            string weaponName = action.GetParam(ts.wt(), ts.BfJ());
            string selectedWeapon = this.PickWeighted(weaponName, rng);
            string cleanWeaponName = selectedWeapon.Replace(ts.BHj(), ts.IQ());
            Enum.TryParse<WeaponHash>(cleanWeaponName, true, out weapon);

            string direction = action.GetParam(ts.PooledText12652(), ts.PooledText12653());
            string selectedDirection = this.PickWeighted(direction, rng);
            // Compares cairo with a table string. The direction roll below then assigns aggressor
            // or defender relative to this flag.
            bool isOfficer = cairo == ts.ip();

            // One direction value makes the officer side the aggressor and the other makes it the
            // non-officer side. Any other value leaves both flags false.
            if (selectedDirection == ts.PooledText12654())
            {
                isAggressor = isOfficer;
                isDefender = !isOfficer;
            }
            else if (selectedDirection == ts.PooledText12655())
            {
                isAggressor = !isOfficer;
                isDefender = isOfficer;
            }
            else
            {
                isAggressor = false;
                isDefender = false;
            }

            DebugUtils.FileLog(this.config, ts.PooledText12656() + selectedDirection);

            animDict = action.GetParam(ts.ado(), ts.bDo());
            animName = action.GetParam(ts.PooledText12657(), ts.PooledText12658());
            leftAnim = action.GetParam(ts.PooledText12659(), ts.PooledText12660());
            rightAnim = action.GetParam(ts.PooledText12661(), ts.PooledText12662());
            moveSpeed = action.GetFloat(ts.sP(), 1f);

            string durationParam = action.GetParam(ts.PooledText12663(), ts.PooledText12664());
            // Duration rules use the same Random instance as the weapon and direction picks, so
            // all three are drawn from one seed.
            initialDelay = this.ParseDuration(durationParam, rng);
            drawDelay = action.GetInt(ts.PooledText12665(), 800);
        }

        public override void OnEnter()
        {
            // Weapon choice: a weapon already in hand wins and counts as drawn. Otherwise there is
            // a 25% roll for MicroSMG if the ped owns one. Otherwise the configured weapon is kept
            // only if the ped owns it, falling back to Unarmed.
            if (Ped.Weapons.Current.Hash != WeaponHash.Unarmed)
            {
                weaponDrawn = true;
                wasArmed = true;

                weapon = Ped.Weapons.Current.Hash;
            }
            else if (random.Next(0, 100) < 25 && Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, Ped.Handle, (uint)WeaponHash.MicroSMG, false))
            {
                weapon = WeaponHash.MicroSMG;
            }
            else if (!Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, Ped.Handle, (uint)weapon, false))
            {
                weapon = WeaponHash.Unarmed;
            }

            // isHandgun is fixed here, after the final weapon choice. It decides whether stages 0
            // and 1 use clips or movement tasks.
            isHandgun = IsHandgun(weapon);
            DebugUtils.FileLog(config, string.Format(ts.PooledText12666(), Ped.Handle, weapon, wasArmed, isHandgun, Ped.Weapons.Current.Hash));



            // The dictionary loads asynchronously. Process returns early every tick until
            // HAS_ANIM_DICT_LOADED reports it ready.
            Function.Call(Hash.REQUEST_ANIM_DICT, animDict);

            // A ped that is ragdolled, falling or getting up cannot take tasks yet. It parks in
            // stage -1 with an 8000 ms limit for recovery.
            if (Ped.IsRagdoll || Function.Call<bool>(Hash.IS_PED_FALLING, Ped.Handle)
                || Function.Call<bool>(Hash.IS_PED_GETTING_UP, Ped.Handle))
            {
                stage = -1;
                nextStageTime = Game.GameTime + 8000;
                Status = ts.PooledText12667();
                return;
            }
            // A ped that is already armed skips the initial delay and the draw. It goes straight
            // to stage 1 after 800 to 1999 ms.
            if (wasArmed)
            {
                Ped.Task.ClearAll();
                Ped.Task.TurnTo(target, -1);
                PedSpeech.SpeakBank(Ped, config, ts.adb());
                stage = 1;
                nextStageTime = Game.GameTime + random.Next(800, 2000);
                Status = ts.PooledText12668();
            }
            else
            {
                Ped.Task.ClearAll();
                Ped.Task.TurnTo(target, -1);


                nextStageTime = Game.GameTime + initialDelay;


                stage = 0;
                Status = string.Format(ts.PooledText12669(), initialDelay);
            }

        }

        public override void Process()
        {
            // Until the dictionary loads, nothing below runs, including the weapon draw, bystander
            // updates and the duration check. The log is suppressed during stage -1.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
            {
                if (stage >= 0)
                {
                    DebugUtils.FileLog(config, string.Format(ts.PooledText12670(), Ped.Handle, stage, animDict));
                }
                return;
            }

            if (stage == -1)
            {
                 // Once the ped is upright it gets the same setup as the unarmed path in OnEnter
                 // and restarts at stage 0. If it is still down when the 8000 ms deadline passes,
                 // the state ends instead.
                 if (!Ped.IsRagdoll && !Function.Call<bool>(Hash.IS_PED_FALLING, Ped.Handle)
                    && !Function.Call<bool>(Hash.IS_PED_GETTING_UP, Ped.Handle))
                {
                    Ped.Task.ClearAll();
                    Ped.Task.TurnTo(target, -1);

                    nextStageTime = Game.GameTime + initialDelay;

                    stage = 0;
                    Status = string.Format(ts.PooledText12669(), initialDelay);
                }
                else if (Game.GameTime > nextStageTime)
                {
                    Status = ts.PooledText12671();
                    IsDone = true;
                }
                return;

            }

            // Gives the chosen weapon once drawTime passes. weaponDrawn then latches, so this
            // happens at most once.
            if (!weaponDrawn && drawTime > 0 && Game.GameTime > drawTime)
            {
                if (weapon != WeaponHash.Unarmed)
                {
                    Ped.Weapons.Give(weapon, 1, true, true);
                }
                weaponDrawn = true;
            }


            // Reasserted every tick so the drawn weapon stays equipped even if something switches
            // it.
            if (weaponDrawn && weapon != WeaponHash.Unarmed)
            {
                Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)weapon, true);
            }

            if (stage == 0 && Game.GameTime > nextStageTime)
            {


                if (!wasArmed)
                {
                    // Schedules the draw drawDelay ms after this point. With the default 800, a
                    // stage 0 ending at game time 10000 gives the weapon after 10800.
                    drawTime = Game.GameTime + drawDelay;
                }

                // A missing target counts as 100 units away, so it is never treated as close.
                float distance = target != null ? Ped.Position.DistanceTo(target.Position) : 100f;
                isClose = distance < 2.5f;

                // Armed peds and non-handgun weapons just walk to within 2.5 units. Unarmed peds
                // with a handgun play the draw clip for 2800 ms, with flags 48 while walking and
                // flags 0 when already close.
                if (wasArmed || !isHandgun)
                {
                    if (!isClose && target != null)
                    {
                        Function.Call(
                            Hash.TASK_GO_TO_ENTITY,
                            Ped.Handle,
                            target.Handle,
                            -1,
                            2.5f,
                            moveSpeed,
                            1073741824,
                            0
                        );
                    }
                }
                else
                {
                    if (!isClose)
                    {
                        this.PlayAnimation(animName, 2800, 48);


                        if (target != null)
                        Function.Call(
                            Hash.TASK_GO_TO_ENTITY,
                            Ped.Handle,
                            target.Handle,
                            -1,
                            2.5f,
                            moveSpeed,
                            1073741824,
                            0
                        );
                    }
                    else
                    {
                        this.PlayAnimation(animName, 2800, 0);
                    }
                }

                PedSpeech.SpeakBank(Ped, config, ts.adb());


                stage = 1;
                // Armed peds wait 1500 to 2999 ms before the backoff roll. Others wait a fixed
                // 5000 ms, which covers the draw clip and the drawDelay.
                nextStageTime = Game.GameTime + (wasArmed ? random.Next(1500, 3000) : 5000);
                Status = isAggressor ? ts.PooledText12673() : ts.PooledText12672();

            }
            else if (stage == 1 && Game.GameTime > nextStageTime)
            {
                // Unlike stage 0, this also treats a target that no longer exists as 100 units
                // away.
                float distance = (target != null && target.Exists()) ? Ped.Position.DistanceTo(target.Position) : 100f;

                int roll = random.Next(0, 100);
                string selectedBackoff = null;


                // Odds by distance: under 2.5 gives right 60%, left 25%, none 15%. Over 5.0 gives
                // left 70%, right 15%, none 15%. Between those gives left 40%, right 40%, none
                // 20%. For example, roll 72 at 3 units picks right.
                if (distance < 2.5f)
                {
                    if (roll < 60)
                    {
                        selectedBackoff = rightAnim;
                    }
                    else if (roll < 85)
                    {
                        selectedBackoff = leftAnim;

                    }
                }
                else if (distance > 5.0f)
                {
                    if (roll < 70)
                    {
                        selectedBackoff = leftAnim;
                    }
                    else if (roll < 85)
                    {
                        selectedBackoff = rightAnim;
                    }
                }
                else
                {
                    if (roll < 40)
                    {
                        selectedBackoff = leftAnim;
                    }
                    else if (roll < 80)
                    {
                        selectedBackoff = rightAnim;
                    }
                }

                PedSpeech.SpeakBank(Ped, config, ts.adb());

                if (!string.IsNullOrEmpty(selectedBackoff))
                {
                    // If leftAnim and rightAnim hold the same name, this is true whichever branch
                    // picked it.
                    bool isLeft = selectedBackoff == leftAnim;

                    if (isHandgun)
                    {
                        this.PlayAnimation(selectedBackoff, -1, 0);
                    }
                    else
                    {
                        this.MoveRelativeToTarget(isLeft);
                    }

                    Status = isLeft ? ts.PooledText12675() : ts.PooledText12674();
                    stage = 2;
                    // Handguns wait for the clip's real length, through GetAnimationEndTime. Other
                    // weapons wait 1500 to 2499 ms for the movement task.
                    nextStageTime = isHandgun ? this.GetAnimationEndTime(selectedBackoff) : Game.GameTime + random.Next(1500, 2500);
                }
                else
                {
                    Status = ts.PooledText12676();
                    stage = 2;
                    // With no backoff picked, stage 2 still runs after a fixed 2700 ms.
                    nextStageTime = Game.GameTime + 2700;
                }
            }
            else if (stage == 2 && Game.GameTime > nextStageTime)
            {
                if (target != null && target.Exists())
                {
                    Ped.Task.TurnTo(target, -1);
                }

                stage = 3;
                Status = ts.PooledText12677();
            }

            bystanders.Update();

            // Duration is measured from StartTime, so the state can end during any stage, not only
            // after stage 3.
            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }

        }

        /// <summary>
        /// approach true walks to within 1.8 units of the target. False walks 2 units straight away
        /// from it on the horizontal plane, keeping the current heading. Nothing happens if the
        /// target is gone.
        /// </summary>
        private void MoveRelativeToTarget(bool approach)
        {
            if (target == null || !target.Exists())
            {
                return;
            }

            if (approach)
            {
                Function.Call(
                    Hash.TASK_GO_TO_ENTITY,
                    Ped.Handle,
                    target.Handle,
                    -1,
                    1.8f,
                    moveSpeed,
                    1073741824,
                    0
                );
                return;
            }

            Vector3 away = Ped.Position - target.Position;
            // Zeroing Z keeps the retreat level, so height differences do not tilt the direction.
            away.Z = 0f;

            // When the two peds nearly overlap the direction is undefined, so no retreat is
            // issued.
            if (away.Length() < 0.1f)
            {
                return;
            }

            away.Normalize();
            Vector3 retreatPoint = Ped.Position + away * 2f;

            Function.Call(
                Hash.TASK_GO_STRAIGHT_TO_COORD,
                Ped.Handle,
                retreatPoint.X,
                retreatPoint.Y,
                retreatPoint.Z,
                moveSpeed,
                2000,
                Ped.Heading,
                0.5f
            );
        }

        /// <summary>
        /// Returns true for the twelve listed pistols, SMGs and PDW, and false for every other
        /// weapon, including Unarmed.
        /// </summary>
        private static bool IsHandgun(WeaponHash hash)
        {
            switch (hash)
            {
                case WeaponHash.VintagePistol:
                case WeaponHash.CombatPDW:
                case WeaponHash.MicroSMG:
                case WeaponHash.Pistol:
                case WeaponHash.APPistol:
                case WeaponHash.SMG:
                case WeaponHash.CombatPistol:
                case WeaponHash.Pistol50:
                case WeaponHash.SNSPistol:
                case WeaponHash.HeavyPistol:
                case WeaponHash.MachinePistol:
                case WeaponHash.AssaultSMG:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Skips silently when the dictionary or clip name is empty. Each call that plays a clip
        /// also triggers a bystander reaction around the target within 25 units.
        /// </summary>
        private void PlayAnimation(string name, int duration = -1, int flags = 0)
        {
            if (string.IsNullOrEmpty(animDict) || string.IsNullOrEmpty(name))
            {
                return;
            }

            DebugUtils.FileLog(config, string.Format(ts.PooledText12678(), Ped.Handle, animDict, name, flags, duration));

            bystanders.TriggerReaction(target, Ped, 116, 25.0f);

            Function.Call(
                Hash.TASK_PLAY_ANIM,
                Ped.Handle,
                animDict,
                name,
                8.0f,
                -8.0f,
                duration,
                flags,
                0,
                false,
                false,
                false
            );

            DebugUtils.FileLog(config, string.Format(ts.PooledText12679(), Ped.Handle));
        }

        /// <summary>
        /// GET_ENTITY_ANIM_TOTAL_TIME is read as seconds and converted to ms. Results under 500 ms
        /// become 1500, so 0.3 s gives 1500 and 2.4 s gives 2400. The return value is an absolute
        /// game time.
        /// </summary>
        private int GetAnimationEndTime(string name)
        {
            float duration = Function.Call<float>(
                Hash.GET_ENTITY_ANIM_TOTAL_TIME,
                Ped.Handle,
                animDict,
                name
            );

            int durationMs = (int)(duration * 1000f);

            if (durationMs < 500)
            {
                durationMs = 1500;
            }

            DebugUtils.FileLog(config, string.Format(ts.PooledText12680(), name, duration, durationMs));

            return Game.GameTime + durationMs;
        }

        /// <summary>
        /// A rule without the marker is returned unchanged. Otherwise entries are split on ',' and
        /// ':' and weighted by their integer part: a:3,b:1 totals 4, and a roll of 0 to 2 gives a
        /// while 3 gives b. Entries whose weight does not parse are skipped.
        /// </summary>
        private string PickWeighted(string rule, Random random)
        {
            if (!rule.Contains(ts.FA()))
            {
                return rule;
            }

            string[] options = rule.Split(',');


            int totalWeight = 0;
            foreach (string option in options)
            {
                string[] parts = option.Split(':');
                if (parts.Length == 2)
                {
                    int weight;
                    if (int.TryParse(parts[1], out weight))
                    {
                        totalWeight += weight;
                    }
                }
            }


            int roll = random.Next(0, totalWeight);
            int current = 0;

            foreach (string option in options)
            {
                string[] parts = option.Split(':');
                if (parts.Length == 2)
                {
                    int weight;
                    if (int.TryParse(parts[1], out weight))
                    {
                        current += weight;

                        if (roll < current)
                        {
                            return parts[0].Trim();
                        }
                    }
                }
            }

            // Reached only when no entry matched, for example when every weight failed to parse.
            // It returns the first entry's name.
            return options[0].Split(':')[0].Trim();
        }

        /// <summary>
        /// A range rule a-b yields Random.Next(a, b), with b exclusive, so 1000-2000 gives 1000 to
        /// 1999. A plain integer is used as is, and anything else gives 500.
        /// </summary>
        private int ParseDuration(string durationRule, Random random)
        {
            if (durationRule.Contains(ts.TextSlot116()))
            {
                string[] range = durationRule.Split('-');

                int min;
                int max;
                if (range.Length == 2 && int.TryParse(range[0], out min) && int.TryParse(range[1], out max))
                {
                    return random.Next(min, max);
                }
            }

            int exactDuration;
            if (int.TryParse(durationRule, out exactDuration))
            {
                return exactDuration;
            }

            return 500;
        }

        public override void OnExit()
        {
            // Reverts any bystander reactions triggered through PlayAnimation.
            bystanders.Cleanup();
            Function.Call(Hash.REMOVE_ANIM_DICT, animDict);
        }
    }
}
