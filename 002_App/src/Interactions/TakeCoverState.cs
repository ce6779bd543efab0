using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;

namespace Interactions
{
    /// <summary>
    /// Sends the ped to the nearest corpse that is not yet covered by enough
    /// agents and plays a work scenario beside it. While every candidate is
    /// claimed by other agents the ped waits in place; with no candidate at
    /// all the state ends.
    /// </summary>
    internal class TakeCoverState : StateBase
    {
        /// <summary>
        /// Selecting picks a corpse, Approaching moves to it, and Holding runs the work scenario.
        /// OnArrived always returns to Selecting.
        /// </summary>
        private enum CoverPhase { Selecting, Approaching, Holding }

        private readonly Config config;
        private readonly string scenarioName;
        private readonly int workDurationMs;
        private readonly float searchRadius;
        private readonly int maxAgents;
        private readonly Ped deathCauseTarget;

        private const float ArrivalDistance = 3f;
        private const float SeekStopRange = 1.5f, WalkSpeed = 1f, RunSpeed = 1.75f, RunDistance = 20f;
        /// <summary>
        /// IdleRetryMs is the wait before asking again while every candidate is claimed.
        /// InitialStallCheckMs gives the first approach 15 s before a stall check runs. Later
        /// checks repeat every ReseekIntervalMs.
        /// </summary>
        private const int IdleRetryMs = 3000, ReseekIntervalMs = 6000, InitialStallCheckMs = 15000;
        private const float StallSpeed = 0.15f, RangePadding = 10f;

        private CoverPhase phase = CoverPhase.Selecting;
        private Ped targetCorpse;
        private int workEndTime;
        private int lastSeekHandle;
        private int nextSeekTime;
        private int stallCheckTime, idleRetryTime;
        private bool isIdling;

        /// <summary>
        /// Handles of corpses this agent has finished with. The set is cleared once no candidate
        /// remains, so those corpses can be chosen again.
        /// </summary>
        private readonly HashSet<int> excludedCorpses = new HashSet<int>();

        public TakeCoverState(Ped ped, int duration, Config config, string animDict, int toolMs, float hitRange, int maxAgents, Ped threat = null) : base(ped, duration)
        {
            this.config = config;
            scenarioName = string.IsNullOrEmpty(animDict) ? StringTable.DefaultWorkScenario() : animDict;
            // A zero or negative value falls back to the default. For example, toolMs 0 gives
            // 30000 ms of work, hitRange 0 gives a 25 m radius, and maxAgents 0 gives 2.
            workDurationMs = toolMs > 0 ? toolMs : 30000;
            searchRadius = hitRange > 0f ? hitRange : 25f;
            this.maxAgents = maxAgents > 0 ? maxAgents : 2;
            deathCauseTarget = threat;
        }

        public override string DisplayName => StringTable.GetString11978();
        public override Color DebugColor => Color.MediumPurple;

        public override void OnEnter()
        {
            Ped.Task.ClearAll();
            phase = CoverPhase.Selecting;
        }

        public override void Process()
        {
            if (Ped == null || !Ped.Exists() || Ped.IsDead)
            {
                IsDone = true;
                return;
            }

            switch (phase)
            {
                // Selecting a corpse to cover
                case CoverPhase.Selecting: SelectTarget(); break;
                // Going to the corpse, starting the scenario on arrival
                case CoverPhase.Approaching: ApproachTarget(); break;
                // Working the scene
                case CoverPhase.Holding: WorkScene(); break;
            }
        }

        /// <summary>
        /// Assignment phase. A claimable death-cause corpse widens the search radius.
        /// </summary>
        private void SelectTarget()
        {
            // The death-cause corpse stays reachable even beyond the normal search radius.
            float range = searchRadius;
            if (IsDeathCauseTargetClaimable())
            {
                // The range only ever grows. For example, a claimable corpse 40 m away with a 25 m
                // radius gives a range of 50 m.
                range = Math.Max(range, Ped.Position.DistanceTo(deathCauseTarget.Position) + 10f);
            }
            bool coveredByOthers;
            Ped candidate = SceneTargetResolver.AcquireCorpseForCoverage(Ped, excludedCorpses, range, maxAgents, out coveredByOthers, true);

            if (candidate == null)
            {
                // Clearing the exclusions and retrying on the next tick lets handled corpses be
                // reconsidered before the state decides nothing is left.
                if (excludedCorpses.Count > 0)
                {
                    excludedCorpses.Clear();
                    return;
                }
                // No candidate exists at all, not even a claimed one, so the state ends.
                if (!coveredByOthers)
                {
                    DebugUtils.LogState(config, string.Format(StringTable.GetString11979(), Ped.Handle),
                        string.Format(StringTable.GetString11980(), Ped.Handle));
                    IsDone = true;
                    return;
                }
                // Every candidate is claimed by other agents: wait in place and retry later.
                if (!isIdling)
                {
                    Ped.Task.ClearAll();
                    Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, StringTable.WaitScenario(), 0, true);
                    isIdling = true;
                    idleRetryTime = Game.GameTime + IdleRetryMs;
                    Status = StringTable.GetString11981();
                    return;
                }
                // When the retry time comes, isIdling resets. The next tick that still finds
                // nothing restarts the wait scenario and sets a new retry time.
                if (Game.GameTime >= idleRetryTime)
                {
                    isIdling = false;
                }
                return;
            }

            isIdling = false;
            targetCorpse = candidate;
            phase = CoverPhase.Approaching;
            // A zero here forces the first TASK_GO_TO_ENTITY to go out on the next Approaching
            // tick.
            lastSeekHandle = 0;
            stallCheckTime = Game.GameTime + InitialStallCheckMs;
            Status = string.Format(StringTable.GetString11982(), targetCorpse.Position.DistanceTo(Ped.Position));
        }

        /// <summary>
        /// On-scene phase: go to the corpse, then start the work scenario on arrival.
        /// </summary>
        private void ApproachTarget()
        {
            if (targetCorpse == null || !targetCorpse.Exists())
            {
                OnArrived(false);
                return;
            }

            float distance = Ped.Position.DistanceTo(targetCorpse.Position);
            if (distance <= ArrivalDistance)
            {
                Ped.Task.ClearAll();
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, targetCorpse.Handle, 800);
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, Ped.Handle, scenarioName, 0, true);
                workEndTime = Game.GameTime + workDurationMs;
                phase = CoverPhase.Holding;
                Status = StringTable.GetString11983();
                return;
            }

            // A ped barely moving at check time counts as stuck. The corpse is treated as handled
            // and excluded so the agent won't loop on an unreachable body.
            if (Game.GameTime >= stallCheckTime)
            {
                if (Ped.Velocity.Length() < StallSpeed)
                {
                    OnArrived(true);
                    return;
                }
                stallCheckTime = Game.GameTime + ReseekIntervalMs;
            }

            if (lastSeekHandle != targetCorpse.Handle || Game.GameTime >= nextSeekTime)
            {
                // Sticky same-corpse re-seek: re-issues only on corpse change or
                // every ReseekIntervalMs — never per-tick.
                Function.Call(Hash.TASK_GO_TO_ENTITY, Ped.Handle, targetCorpse.Handle, -1,
                    SeekStopRange, (distance > RunDistance) ? RunSpeed : WalkSpeed, 1073741824, 0);
                lastSeekHandle = targetCorpse.Handle;
                nextSeekTime = Game.GameTime + ReseekIntervalMs;
            }

            Status = string.Format(StringTable.ApproachingTargetStatus(), distance);
        }

        /// <summary>
        /// Working the scene: the scenario runs for workDurationMs.
        /// </summary>
        private void WorkScene()
        {
            if (targetCorpse == null || !targetCorpse.Exists())
            {
                OnArrived(false);
                return;
            }
            if (Game.GameTime >= workEndTime)
            {
                OnArrived(true);
            }
        }

        /// <summary>
        /// Incident complete or corpse gone, back to assignment.
        /// </summary>
        private void OnArrived(bool handled)
        {
            // A corpse that vanished is released but not excluded. Its handle may no longer refer
            // to the same ped.
            if (targetCorpse != null)
            {
                // Handled corpses are excluded from further selection; the
                // coverage slot is freed for other agents.
                if (handled && targetCorpse.Exists())
                {
                    excludedCorpses.Add(targetCorpse.Handle);
                }
                SceneTargetResolver.ReleaseCorpseCoverage(targetCorpse.Handle, Ped.Handle);
            }
            targetCorpse = null;
            phase = CoverPhase.Selecting;
        }

        /// <summary>
        /// Whether the death-cause target is a dead human corpse this agent may claim.
        /// </summary>
        private bool IsDeathCauseTargetClaimable()
        {
            if (deathCauseTarget == null || !deathCauseTarget.Exists() || !deathCauseTarget.IsDead)
            {
                return false;
            }
            if (!Function.Call<bool>(Hash.IS_PED_HUMAN, deathCauseTarget.Handle))
            {
                return false;
            }
            // Excluded, already declared dead or reserved corpses are not claimable.
            if (excludedCorpses.Contains(deathCauseTarget.Handle))
            {
                return false;
            }
            if (SceneTargetResolver.WasCorpseEmsDeclaredDead(deathCauseTarget.Handle))
            {
                return false;
            }
            if (SceneTargetResolver.IsCorpseEmsReserved(deathCauseTarget.Handle))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clear agent coverage on any exit.
        /// </summary>
        public override void OnExit()
        {
            // Runs before the existence check so the coverage claim is released even when the ped
            // is gone.
            SceneTargetResolver.ReleaseAgentCoverage(Ped.Handle);
            if (Ped != null && Ped.Exists())
            {
                Ped.Task.ClearAll();
            }
        }
    }
}
