/*
 * Drives one ped from one side of an interaction toward the nearest living non-player member of
 * the opposing side, has it stand close and bark, and hands it to a native combat task when
 * shooting is called for. On each Process call it first checks whether the player is free-aiming
 * at the ped, and if so the player becomes the target. Otherwise it re-picks the nearest opponent
 * every two seconds, or sooner when the target is lost. The phase moves between Pursuing (farther
 * than six metres, with a periodically re-issued go-to task) and InRange (look-at plus bark
 * scenario). Engaged is final: the state only waits there for the target to die. The aggressive
 * combat attributes are rewritten only when the charge condition changes, as tracked by the
 * aggressive field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    internal sealed class CombatApproachState : StateBase
    {
        /// <summary>
        /// Starts at Pursuing, the enum's default value, and also supplies the upper-cased suffix
        /// of DisplayName.
        /// </summary>
        private CombatPhase phase;
        private readonly Interaction interaction;
        private readonly bool isLeaderSide;
        private readonly Config config;
        private readonly System.Random rng;
        private Ped target;
        private const float CloseDistance = 6f;
        private const int RetargetIntervalMs = 2000;
        private const int BarkIntervalMs = 3000;
        private const int ApproachRefreshMs = 6000;
        private const float ApproachSpeed = 1.6f;
        private const float ShootChance = 0.4f;
        private const int ChargeAttribute = 20;
        private const int AlwaysFightAttribute = 58;
        /// <summary>
        /// Starts at 0, so the first Process call that has no aiming player re-picks a target at
        /// once.
        /// </summary>
        private int nextRetargetAt;
        private int nextBarkAt;
        /// <summary>
        /// Handle of the ped last given the go-to task; OnTargetChanged resets it to 0, which
        /// forces the next pursuit tick to re-issue the task.
        /// </summary>
        private int approachTargetHandle;
        private int nextApproachAt;
        private bool barkIssued;
        /// <summary>
        /// Mirrors what was last written to the two combat attributes; because it starts false,
        /// ApplyAggressionProfile(false) writes nothing until the charge condition first turns
        /// true.
        /// </summary>
        private bool aggressive;

        public override string DisplayName => StringTable.GetString12221() + phase.ToString().ToUpperInvariant();
        public override Color DebugColor => Color.SandyBrown;

        public CombatApproachState(Ped ped, Interaction inter, bool isLeaderSide, Config config, System.Random rng) : base(ped, 0)
        {
            this.interaction = inter;
            this.isLeaderSide = isLeaderSide;
            this.config = config;
            this.rng = rng ?? new System.Random();
        }

        public override void OnEnter()
        {
            if (!Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // With no living non-player opponent the state ends before Process ever runs.
            target = ChooseTarget();
            if (target == null)
            {
                IsDone = true;
                return;
            }
        }

        public override void Process()
        {
            if (!Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            // Once Engaged, the native combat task runs on its own and this state never issues
            // another order; it ends once that target is dead or gone.
            if (phase == CombatPhase.Engaged)
            {
                if (!IsLiving(target))
                    IsDone = true;
                return;
            }

            // Re-evaluated on every call, so the attributes follow the interaction as it escalates
            // or calms down.
            bool sarge = IsSargeChargePhase();
            ApplyAggressionProfile(sarge);

            // A player aiming at this ped overrides the timed retarget and also blocks the
            // shooting branch below, which requires player == null.
            Ped player = GetLivingPlayerTarget();
            if (player != null)
            {
                if (target != player)
                {
                    target = player;
                    OnTargetChanged();
                }
            }
            else if (Game.GameTime >= nextRetargetAt || target == null || !IsLiving(target))
            {
                // If ChooseTarget finds nobody the state ends even if the current target is still
                // alive; if it returns the same ped, the bark and approach bookkeeping are left
                // untouched.
                nextRetargetAt = Game.GameTime + RetargetIntervalMs;
                Ped fresh = ChooseTarget();
                if (fresh != null && fresh != target)
                {
                    target = fresh;
                    OnTargetChanged();
                }
                else if (fresh == null)
                {
                    IsDone = true;
                    return;
                }
            }

            if (target == null || !target.Exists())
            {
                IsDone = true;
                return;
            }

            // When sarge is false the 40% roll repeats on every call while the target flees, so
            // over ten calls the chance of at least one hit is 1 - 0.6^10, about 99%.
            bool useShooting = sarge || (Function.Call<bool>(Hash.IS_PED_FLEEING, target.Handle) && rng.NextDouble() < ShootChance);
            if (player == null && useShooting)
            {
                // Forces the attributes on even in the fleeing case where sarge is false; the
                // state then becomes Engaged, so they are never switched back.
                ApplyAggressionProfile(true);
                PedUtils.MarkAsEnemy(null, Ped, target, StringTable.CombatApproachSource());
                // Drops any go-to or scenario task this state issued before the combat task is
                // given.
                Ped.Task.ClearAll();
                PedUtils.TaskCombatPed(null, Ped, target, 16, null, StringTable.CombatApproachSource());
                phase = CombatPhase.Engaged;
                Status = StringTable.GetString12222();
                return;
            }

            float dist = Ped.Position.DistanceTo(target.Position);
            if (dist > CloseDistance)
            {
                // Leaving close range after a bark resets the bookkeeping, so the ped barks again
                // right away on return and the approach task is re-issued now.
                if (barkIssued)
                    OnTargetChanged();
                phase = CombatPhase.Pursuing;
                // Re-issued only on a target change or after 6 s; for example, a task given at
                // 10000 ms is repeated at 16000 ms unless the target changes first.
                if (approachTargetHandle != target.Handle || Game.GameTime >= nextApproachAt)
                {
                    Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, target.Handle, -1, 1.5f, ApproachSpeed, 1073741824, 0);
                    approachTargetHandle = target.Handle;
                    nextApproachAt = Game.GameTime + ApproachRefreshMs;
                }
                Status = string.Format(StringTable.GetString12223(), dist);
                return;
            }

            // close: watch the target and bark
            phase = CombatPhase.InRange;
            // Repeated on every in-range call with a 1500 ms duration, so the look is renewed as
            // long as the ped stays close.
            Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, target.Handle, 1500, 2048, 3);

            if (!barkIssued || Game.GameTime >= nextBarkAt)
            {
                bool busy = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, Ped.Handle);
                // The first bark always clears tasks and starts; later ones, every 3 s, start only
                // if the ped has dropped out of its scenario.
                if (!barkIssued || !busy)
                {
                    Ped.Task.ClearAll();
                    Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, target.Handle, -1, 1.5f, ApproachSpeed, 1073741824, 0);
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, PedUtils.GetDogBarkScenario(Ped), 0, false);
                    barkIssued = true;
                }
                // Advanced even when a busy ped skips the bark, so the next check waits a full
                // interval.
                nextBarkAt = Game.GameTime + BarkIntervalMs;
            }

            Status = StringTable.GetString12224();
        }

        public override bool CheckCompletion() => IsDone;

        private void OnTargetChanged()
        {
            barkIssued = false;
            approachTargetHandle = 0;
        }

        /// <summary>
        /// True when the interaction is Aiming or in Combat, when the threat or conflict score is
        /// strictly above 0.5 (exactly 0.5 does not count), or when either leader is fighting or
        /// shooting.
        /// </summary>
        private bool IsSargeChargePhase()
        {
            if (interaction == null) return false;
            Phase phase = interaction.Phase;
            if (phase == Phase.Aiming || phase == Phase.Combat) return true;
            if (interaction.GetScore(StringTable.ThreatScoreKey()) > 0.5f) return true;
            if (interaction.GetScore(StringTable.ConflictScoreKey()) > 0.5f) return true;
            return IsSargeShooting(interaction.LeaderA) || IsSargeShooting(interaction.LeaderB);
        }

        private static bool IsSargeShooting(Ped p)
        {
            return p != null && p.Exists() && !p.IsDead && (p.IsInCombat || p.IsInMeleeCombat || p.IsShooting);
        }

        private void ApplyAggressionProfile(bool sarge)
        {
            if (sarge == aggressive) return;
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Ped.Handle, AlwaysFightAttribute, sarge);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, Ped.Handle, ChargeAttribute, sarge);
            aggressive = sarge;
        }

        private Ped GetLivingPlayerTarget()
        {
            Ped player = Game.Player.Character;
            // The player counts only while free-aiming at this specific ped.
            if (player != null && player.Exists() && !player.IsDead && Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, Ped.Handle))
                return player;
            return null;
        }

        private static bool IsLiving(Ped p) => p != null && p.Exists() && !p.IsDead;

        /// <summary>
        /// Picks the closest living non-player ped of the opposing side by straight-line distance;
        /// on a tie the one evaluated first is kept, with the leader evaluated before the allies.
        /// </summary>
        private Ped ChooseTarget()
        {
            // A leader-side ped targets side B and a non-leader-side ped targets side A.
            Ped leaderTarget = isLeaderSide ? interaction.LeaderB : interaction.LeaderA;
            List<Ally> allies = isLeaderSide ? interaction.AlliesB : interaction.AlliesA;

            float best = float.MaxValue;
            Ped pick = null;
            void Eval(Ped p)
            {
                if (!IsLiving(p) || p.IsPlayer) return;
                float d = Ped.Position.DistanceTo(p.Position);
                if (d < best)
                {
                    best = d;
                    pick = p;
                }
            }

            Eval(leaderTarget);
            // A null ally list or a null Ally entry is simply skipped.
            if (allies != null)
                foreach (Ally a in allies)
                    Eval(a?.Ped);
            return pick;
        }


        private enum CombatPhase
        {
            Pursuing,
            InRange,
            Engaged
        }

    }
}
