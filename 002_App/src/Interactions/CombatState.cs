/*
 * Runs one ped's nightstick attack on a target ped in phases that Process advances each tick:
 * Approach walks in until within strike range, Engage starts a swing and judges hit or miss from
 * the target's health, and Finished ends the state. OnEnter must run first, since it loads tuning,
 * computes the health budget and equips the weapon. totalBudget is both a floor that
 * ClampTargetHealth enforces every tick and the line ShouldStop tests, so the target is beaten
 * down to it and no lower. Too many misses in a row, or a reached strike cap, also end the fight.
 */
using System;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using L = Localization.StringTable;

namespace Interactions
{
    // ============================================================
    // RESISTANCE STATE
    // ============================================================
    sealed class CombatState : StateBase
    {
        private readonly Ped targetPed;
        private readonly Config config;

        /// <summary>
        /// Defaults only; OnEnter overwrites these five from StateTuning before any of them is
        /// read.
        /// </summary>
        private float lightStrikeRange = 1.85f;// m — within: swing; outside: close
        private int _cooldownMs = 450;      // min gap between strikes
        private int _comboWindowMs = 2000;  // time a swing has to land before it counts as a miss
        private int _comboStrikeTarget = 3;
        private int _repositionRetaskMs = 600;

        /// <summary>
        /// int.MaxValue means no strike cap; OnEnter checks for exactly this value to choose
        /// health-fraction budgets over the fixed ones.
        /// </summary>
        private readonly int _myMaxStrikes;
        private CombatPhase stage;
        int lethalBudget = 0;
        int nonLethalBudget = 0;
        int totalBudget = 0;
        int comboStep = 0;
        /// <summary>
        /// Target health captured when a swing starts; any later drop below it counts as a landed
        /// hit.
        /// </summary>
        int healthAtSwing = 0;
        /// <summary>
        /// True from StartSwing until the swing is judged a hit or a miss; while it is true
        /// UpdateInRange starts no new swing.
        /// </summary>
        bool inCombo = false;
        /// <summary>
        /// Consecutive misses: reset to zero on every hit and compared against _comboStrikeTarget.
        /// </summary>
        int missedCombos = 0;
        int nextSwingMs = 0;
        int comboStartMs = 0;
        /// <summary>
        /// Zero makes the first Approach tick issue the move task at once.
        /// </summary>
        int nextCombatTaskMs = 0;
        override public string DisplayName => L.ChW();
        override public Color DebugColor => Color.DarkBlue;
        override public bool IsBlocking => true;

        public CombatState(Ped copPed, int duration, Ped targetPed, Config config)
            : base(copPed, duration)
        {
            // targetPed is the ped struck; Ped from the base is the one swinging.
            this.targetPed = targetPed;
            this.config = config;
            // Uncapped, so only the health floor or misses end the fight.
            this._myMaxStrikes = int.MaxValue;
        }

        public CombatState(Ped copPed, int duration, Ped targetPed, Config config, int maxStrikesMin, int maxStrikesMax)
            : base(copPed, duration)
        {
            this.targetPed = targetPed;
            this.config = config;
            // Forces a valid range: min 0, max 2 gives lo 1, hi 2 and a cap of 1 or 2, while min
            // 5, max 3 gives exactly 5.
            int lo = Math.Max(1, maxStrikesMin);
            int hi = Math.Max(lo, maxStrikesMax);
            // Random's upper bound is exclusive, hence hi + 1; seeding with handle XOR game time
            // varies the cap between peds and between runs.
            this._myMaxStrikes = new Random(copPed.Handle ^ Game.GameTime).Next(lo, hi + 1);
        }

        public override void OnEnter()
        {
            // If either ped is already gone or dead, the state ends before any flag or weapon is
            // touched.
            if (!CopAndTargetAlive())
            {
                IsDone = true;
                return;
            }

            lightStrikeRange = StateTuning.Get(L.Bcg());
            _cooldownMs = StateTuning.GetInt(L.Bcd());
            _comboWindowMs = StateTuning.GetInt(L.BcC());
            _comboStrikeTarget = StateTuning.GetInt(L.BcF());
            _repositionRetaskMs = StateTuning.GetInt(L.BcI());
            float _lethalFrac = StateTuning.Get(L.BCZ());
            float _nonlethalFrac = StateTuning.Get(L.Bca());

            // Example: MaxHealth 200 with fractions 0.1 and 0.05 gives lethal 20, non-lethal 10
            // raised to the minimum 20, so totalBudget is 40.
            if (_myMaxStrikes == int.MaxValue)
            {
                lethalBudget    = Math.Max(1, (int)(targetPed.MaxHealth * _lethalFrac));
                nonLethalBudget = Math.Max(20, (int)(targetPed.MaxHealth * _nonlethalFrac));
            }
            else
            {
                // With a strike cap the floor is a fixed 25.
                lethalBudget    = 25;
                nonLethalBudget = 0;
            }
            totalBudget = lethalBudget + nonLethalBudget;

            // Blocking events on both peds keeps the game's own reactions from overriding the
            // tasks given here.
            Ped.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, Ped.Handle, true);
            targetPed.BlockPermanentEvents = true;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, targetPed.Handle, true);
            Function.Call((Hash)0xF25DF915FA38C5F3, targetPed.Handle, true);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, targetPed.Handle, 0);
            // Weapon switching stays off for the attacker until OnExit turns it back on.
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, Ped.Handle, false);

            // Given only when missing, then selected through both the wrapper and the native so
            // the nightstick is in hand for the first swing.
            if (!Ped.Weapons.HasWeapon(WeaponHash.Nightstick))
                Ped.Weapons.Give(WeaponHash.Nightstick, 1, false, true);
            Ped.Weapons.Select(WeaponHash.Nightstick);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Nightstick, true);

            comboStep = 0;
            missedCombos = 0;
            inCombo = false;
            stage = CombatPhase.Approach;
            nextCombatTaskMs = 0;

            Status = string.Format(L.Chw(), (lethalBudget + nonLethalBudget));
        }

        public override void Process()
        {
            if (!CopAndTargetAlive())
            {
                StopAndFinish();
                return;
            }

            // Clamping before the phase logic means hit detection and ShouldStop both see health
            // no lower than totalBudget.
            ClampTargetHealth();

            switch (stage)
            {
                case CombatPhase.Approach:
                    UpdateMoveToPlayer();
                    break;
                case CombatPhase.Engage:
                    UpdateInRange();
                    break;
                case CombatPhase.Finished:
                    IsDone = true;
                    break;
            }
        }

        void UpdateMoveToPlayer()
        {
            // Re-ragdolls the target whenever it has got up, so it stays down while the attacker
            // closes in.
            KeepTargetDown();

            float dist = Ped.Position.DistanceTo(targetPed.Position);

            // Reaching range swings at once; nextSwingMs is only consulted in Engage.
            if (dist <= lightStrikeRange)
            {
                StartSwing();
                return;
            }

            // Re-issues the move task at most once per _repositionRetaskMs instead of every tick,
            // e.g. every 600 ms with the default.
            if (Game.GameTime >= nextCombatTaskMs)
            {
                nextCombatTaskMs = Game.GameTime + _repositionRetaskMs;
                Function.Call(Hash.TASK_GO_TO_ENTITY,
                    Ped.Handle, targetPed.Handle,
                    -1, 1.15f, 1.35f, 0x40000000, 0);
            }

            Status = string.Format(L.ChX(), dist, targetPed.Health, totalBudget);
        }

        void StartSwing()
        {
            // Checked before every swing, so a target already at the floor or a reached cap ends
            // the fight without another strike.
            if (ShouldStop())
            {
                StopAndFinish();
                return;
            }

            // Re-applied before each swing in case the weapon was lost or changed since OnEnter.
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, Ped.Handle, false);
            if (!Ped.Weapons.HasWeapon(WeaponHash.Nightstick))
                Ped.Weapons.Give(WeaponHash.Nightstick, 1, false, true);
            Ped.Weapons.Select(WeaponHash.Nightstick);
            Function.Call(Hash.SET_CURRENT_PED_WEAPON, Ped.Handle, (uint)WeaponHash.Nightstick, true);

            inCombo = true;
            healthAtSwing = targetPed.Health;
            comboStartMs = Game.GameTime;
            // The combat task performs the swing; this state only judges its outcome through the
            // target's health.
            PedUtils.TaskCombatPed(config, Ped, targetPed, 16, null, L.Chx());
            stage = CombatPhase.Engage;
            Status = string.Format(L.ChY(), targetPed.Health, totalBudget);
        }

        void UpdateInRange()
        {
            KeepTargetDown();

            if (inCombo)
            {
                // Any health loss since StartSwing counts as a hit, whatever caused it.
                if (targetPed.Health < healthAtSwing)
                {
                    // The swing landed.
                    inCombo = false;
                    missedCombos = 0;
                    comboStep++;
                    // Clearing tasks ends the combat task so the next swing waits for the
                    // cooldown.
                    if (Ped != null && Ped.Exists())
                        Ped.Task.ClearAll();
                    nextSwingMs = Game.GameTime + _cooldownMs;
                    // A hit that brought health to the floor ends the fight here; otherwise the
                    // state stays in Engage and swings again once nextSwingMs passes.
                    if (ShouldStop())
                    {
                        StopAndFinish();
                        return;
                    }
                }
                else if (Game.GameTime - comboStartMs >= _comboWindowMs)
                {
                    // The swing missed.
                    inCombo = false;
                    missedCombos++;
                    nextSwingMs = Game.GameTime + _cooldownMs;
                    // With the default of 3, the third miss in a row ends the fight even though
                    // the floor was not reached.
                    if (missedCombos >= _comboStrikeTarget)
                    {
                        StopAndFinish();
                        return;
                    }
                    // After a miss the attacker returns to Approach to close the distance again.
                    stage = CombatPhase.Approach;
                    Status = string.Format(L.Chy(), missedCombos, _comboStrikeTarget);
                }
                // While a swing is pending, no new swing is started.
                return;
            }

            if (Game.GameTime >= nextSwingMs)
                StartSwing();
        }

        bool ShouldStop()
        {
            if (!CopAndTargetAlive()) return true;
            // Equals totalBudget; since ClampTargetHealth keeps health at or above it, this
            // becomes true once a hit lands the target on the floor.
            if (targetPed.Health <= lethalBudget + nonLethalBudget) return true;
            if (comboStep >= _myMaxStrikes) return true;
            return false;
        }

        void KeepTargetDown()
        {
            if (targetPed == null || !targetPed.Exists() || targetPed.IsDead) return;
            // Ragdoll is re-applied only when the target isn't already ragdolling, so a fall in
            // progress is not restarted.
            if (!Function.Call<bool>(Hash.IS_PED_RAGDOLL, targetPed.Handle))
                Function.Call(Hash.SET_PED_TO_RAGDOLL, targetPed.Handle, 1400, 1400, 0, true, true, false);
        }

        void ClampTargetHealth()
        {
            if (targetPed == null || !targetPed.Exists() || targetPed.IsDead) return;
            // Example: totalBudget 40 and health 32 after a hit, so health is set back to 40.
            if (targetPed.Health < totalBudget)
                targetPed.Health = totalBudget;
        }

        bool CopAndTargetAlive()
        {
            if (targetPed == null || !targetPed.Exists()) return false;
            if (targetPed.IsDead) return false;
            if (Ped == null || !Ped.Exists()) return false;
            if (Ped.IsDead) return false;
            return true;
        }

        void StopAndFinish()
        {
            // Guards against finishing twice, since Process and the swing logic can both call
            // this.
            if (stage == CombatPhase.Finished) return;
            KeepTargetDown();
            stage = CombatPhase.Finished;
            IsDone = true;
            Status = string.Format(L.ChZ(), targetPed.Health);
        }

        public override void OnExit()
        {
            // Undoes the weapon-switch block set in OnEnter and StartSwing.
            if (Ped != null && Ped.Exists())
                Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, Ped.Handle, true);
        }

        private enum CombatPhase
        {
            Approach,
            Engage,
            Finished,
        }
    }
}
