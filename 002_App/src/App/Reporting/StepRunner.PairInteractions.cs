/*
 * Coordinates squad peds with the candidate peds of a step. UpdateInteractions runs on a 7 s
 * game-time throttle: it picks a shared target for a leader in PursueTargetState and spreads the
 * other pursuers over the remaining targets. ProcessApproach runs a separate single-slot flow in
 * which one free squad ped is sent after a ped moving toward focusPoint. That flow's state lives
 * in anchorPed, currentTarget, activeBehavior and pursuitState, and EndApproach clears all four
 * together. The per-task helpers work on the suspects list of PedTask. They test eligibility, keep
 * an active ped 2.6–3.5 m from its target with at most three tries counted in task.group, and
 * start, capture or release pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using InteractV.Models;
using ActionDispatch;
using AmbulanceStates;
using Interactions;
using Interactions2;
using Support;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        /// <summary>
        /// Does nothing while inactive or before engageTicks. Otherwise it gathers eligible
        /// candidates and the squad peds in PursueTargetState, then sets the leader's target and a
        /// round-robin target for each follower.
        /// </summary>
        private void UpdateInteractions()
        {
            if (!this.isActive || Game.GameTime < this.engageTicks)
            {
                return;
            }

            // The throttle is pushed forward before any work, so the early returns below also wait
            // the full 7000 ms. For example, a run at game time 10000 blocks further runs until
            // 17000.
            this.engageTicks = Game.GameTime + 7000;
            List<Ped> eligible = this.candidatePeds.Where(delegate (Ped p)
            {
                return this.IsEligibleForInteraction(p);
            }).ToList<Ped>();
            if (eligible.Count == 0)
            {
                // This fallback only yields peds when a handle is locked: every candidate except
                // the locked one, with no eligibility checks. With lockedHandle 0 the list stays
                // empty.
                eligible = this.candidatePeds.Where(delegate (Ped p)
                {
                    return this.lockedHandle != 0 && p.Handle != this.lockedHandle;
                }).ToList<Ped>();
            }

            if (eligible.Count == 0)
            {
                // With no target at all, idle pursuers are switched to the follow state only in
                // the Complete or PendingAlt phase. In any other phase they are left as they are.
                if (this.phase == TaskPhase.Complete || this.phase == TaskPhase.PendingAlt)
                {
                    foreach (Ped ped in this.GetSquadPeds())
                    {
                        if (!(ped == null) && ped.Exists() && !ped.IsDead && !this.IsEngaged(ped))
                        {
                            PedStateMachine pedStateMachine = this.GetStateMachine(ped);
                            if (((pedStateMachine != null) ? pedStateMachine.CurrentState : null) is PursueTargetState)
                            {
                                this.StartPursuit(ped);
                            }
                        }
                    }

                    DebugUtils.Log(this.config, "[StuntFSM] \u672a\u627e\u5230\u6495\u5012\u76ee\u6807 \u2192 \u79fb\u9664ServerTask \u56de\u5f52StuntFsm\u63a7\u5236");
                }

                return;
            }

            // Pursuers are the living, non-engaged squad peds whose machine is currently in
            // PursueTargetState; this is the only set the code below retargets.
            List<Ped> pursuers = new List<Ped>();
            foreach (Ped squadPed in this.GetSquadPeds())
            {
                if (!(squadPed == null) && squadPed.Exists() && !squadPed.IsDead && !this.IsEngaged(squadPed))
                {
                    PedStateMachine squadMachine = this.GetStateMachine(squadPed);
                    if (((squadMachine != null) ? squadMachine.CurrentState : null) is PursueTargetState)
                    {
                        pursuers.Add(squadPed);
                    }
                }
            }

            if (pursuers.Count == 0)
            {
                return;
            }

            foreach (Ped pursuer in pursuers)
            {
                PedStateMachine pursuerMachine = this.GetStateMachine(pursuer);
                PursueTargetState pursueState = (pursuerMachine != null) ? (pursuerMachine.CurrentState as PursueTargetState) : null;
                if (pursueState != null)
                {
                    // Each pursuer gets the whole candidate list as blocking peds and the pursuer
                    // list as its nearby peds. Both lists are refreshed on every cycle that gets
                    // this far.
                    pursueState.SetBlockingPeds(this.candidatePeds);
                    pursueState.SetNearbyPeds(pursuers);
                }
            }

            // The leader is primaryPed when it is one of the pursuers, otherwise the first pursuer
            // in GetSquadPeds order. Despite the variable name, it is a squad ped, not a target.
            Ped primaryTarget = (this.primaryPed != null && this.primaryPed.Exists() && pursuers.Contains(this.primaryPed)) ? this.primaryPed : pursuers[0];
            Ped fleeTarget = null;
            // Shared-target order: the candidate with the locked handle, then the target of the
            // first suspect task matching IsTargetActiveState, then the eligible in-vehicle ped
            // nearest the leader, then the nearest eligible ped.
            if (this.lockedHandle != 0)
            {
                fleeTarget = this.candidatePeds.FirstOrDefault((Ped p) => p.Handle == this.lockedHandle);
            }

            if (fleeTarget == null)
            {
                PedTask activeTask = this.suspects.FirstOrDefault(PredicateCache.Shared.IsTargetActiveState);
                if (activeTask != null)
                {
                    fleeTarget = activeTask.targetPed;
                }
            }

            Ped sharedTarget = fleeTarget;
            if (sharedTarget == null)
            {
                List<Ped> vehiclePeds = eligible.Where((Ped p) => p.IsInVehicle()).ToList<Ped>();
                // eligible has at least one ped by this point, so First always returns a ped in
                // either branch.
                sharedTarget = ((vehiclePeds.Count > 0) ? vehiclePeds.OrderBy((Ped p) => p.Position.DistanceTo(primaryTarget.Position)).First<Ped>() : eligible.OrderBy((Ped p) => p.Position.DistanceTo(primaryTarget.Position)).First<Ped>());
            }

            PursueTargetState leaderState = this.GetStateMachine(primaryTarget)?.CurrentState as PursueTargetState;
            // The leader is reassigned only when its current target handle differs, so a leader
            // already chasing sharedTarget keeps its running pursuit.
            if (leaderState != null && sharedTarget != null && leaderState.GetTargetHandle() != sharedTarget.Handle)
            {
                leaderState.AssignTarget(sharedTarget);
                DebugUtils.LogState(this.config, string.Format("Staggered[{0}]", primaryTarget.Handle), string.Format("[{0}] \u5171\u4eab\u76ee\u6807 \u2192 {1} (ped={2})", primaryTarget.Handle, sharedTarget.Handle, (fleeTarget != null) ? fleeTarget.Handle : 0));
            }

            // Followers exclude the leader and any pursuer sitting in a vehicle.
            List<Ped> followers = pursuers.Where((Ped ped) => ped != primaryTarget && !ped.IsInVehicle()).ToList<Ped>();
            if (followers.Count > 0)
            {
                List<Ped> targets = eligible.Where((Ped p) => p.IsInVehicle()).ToList<Ped>();
                if (targets.Count == 0)
                {
                    targets = eligible.ToList<Ped>();
                }

                // Targets are sorted by handle so the same follower order maps to the same targets
                // on each cycle. With 5 followers and 2 targets, i % 2 gives targets 0,1,0,1,0.
                // In-vehicle targets are used alone whenever there are any.
                targets = targets.OrderBy((Ped p) => p.Handle).ToList<Ped>();
                for (int i = 0; i < followers.Count; i++)
                {
                    Ped follower = followers[i];
                    Ped followerTarget = targets[i % targets.Count];
                    PursueTargetState followerState = this.GetStateMachine(follower)?.CurrentState as PursueTargetState;
                    if (followerState != null && followerTarget != null && followerState.GetTargetHandle() != followerTarget.Handle)
                    {
                        followerState.AssignTarget(followerTarget);
                        DebugUtils.LogState(this.config, string.Format("Staggered[{0}]", follower.Handle), string.Format("[{0}] \u5206\u6563\u76ee\u6807 \u2192 {1} (\u7b2c{2}\u4e2a/\u5171{3}\u4eba, \u8f66{4}\u4eba)", new object[]{follower.Handle, followerTarget.Handle, i, followers.Count, targets.Count}));
                    }
                }
            }
        }

        private bool IsPrimaryPed(Ped p)
        {
            // Matches by handle, and both peds must still exist.
            return p != null && p.Exists() && this.primaryPed != null && this.primaryPed.Exists() && p.Handle == this.primaryPed.Handle;
        }
        /// <summary>
        /// Returns the eligible candidate closest to anchor, or null when none qualifies. Callers
        /// pass that null on as-is.
        /// </summary>
        private Ped FindNearestCandidate(Ped anchor)
        {
            return this.candidatePeds.Where(delegate (Ped p)
            {
                return this.IsEligibleForInteraction(p);
            }).OrderBy((Ped p) => p.Position.DistanceTo(anchor.Position)).FirstOrDefault<Ped>();
        }

        /// <summary>
        /// A ped is eligible when it is alive and not in assignedHandles. If no suspect task
        /// targets it, it is eligible outright; otherwise the first matching task's state decides.
        /// Following passes unless restrained. Any other state passes only when its numeric value
        /// is outside 7..15: values 6 or 16 pass, while 7 or 15 fail.
        /// </summary>
        private bool IsEligibleForInteraction(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return false;
            }

            if (this.assignedHandles.Contains(ped.Handle))
            {
                return false;
            }

            // Only the first task whose targetPed is this ped is consulted, even if several tasks
            // point at it.
            PedTask task = this.suspects.FirstOrDefault((PedTask p) => p.targetPed == ped);
            if (task == null)
            {
                return true;
            }

            AllyStance state = task.state;
            if (state == AllyStance.Following)
            {
                // A following target stays eligible unless its directive has it restrained. A
                // null directive counts as not restrained.
                return !(task.directive?.IsRestrained ?? false);
            }

            int stateValue = (int)state;
            return stateValue < 7 || stateValue > 15;
        }

        private bool IsInActiveInteraction(Ped ped)
        {
            // The task is matched by primaryPed, not targetPed. The result is true only in the
            // five listed states.
            PedTask task = this.suspects.FirstOrDefault((PedTask p) => p.primaryPed == ped);
            return task != null && (task.state == AllyStance.WanderingAlt || task.state == AllyStance.Wandering || task.state == AllyStance.SittingAlt || task.state == AllyStance.Waiting || task.state == AllyStance.Sitting);
        }

        private bool IsWaiting(Ped ped)
        {
            // True only when the first task targeting this ped is in the Fleeing state.
            PedTask task = this.suspects.FirstOrDefault((PedTask p) => p.targetPed == ped);
            return task != null && task.state == AllyStance.Fleeing;
        }

        private void AssignNearbyPeds(Ped target)
        {
            // Skipped in the Complete and PendingAlt phases, and whenever any suspect task matches
            // IsActiveEngaged.
            if (this.phase == TaskPhase.Complete || this.phase == TaskPhase.PendingAlt || this.suspects.Any(PredicateCache.Shared.IsActiveEngaged))
            {
                return;
            }

            foreach (Ped squadPed in this.GetSquadPeds())
            {
                // Each living squad ped other than target is considered. While hasBackup is set
                // outside the final phase, anchorPed2 and bystanderPed are also left out.
                if (!(squadPed == null) && squadPed.Exists() && !squadPed.IsDead && (!(target != null) || !target.Exists() || squadPed.Handle != target.Handle) && (!this.hasBackup || this.isFinalPhase || ((!(this.anchorPed2 != null) || !this.anchorPed2.Exists() || squadPed.Handle != this.anchorPed2.Handle) && (!(this.bystanderPed != null) || !this.bystanderPed.Exists() || squadPed.Handle != this.bystanderPed.Handle))))
                {
                    if (this.IsPrimaryPed(squadPed))
                    {
                        // The primary ped starts an engagement with its nearest eligible candidate
                        // unless it is already pursuing. Other unassigned squad peds are put into
                        // the follow state.
                        if (!(this.GetStateMachine(squadPed)?.CurrentState is PursueTargetState))
                        {
                            this.StartEngagement(squadPed, this.FindNearestCandidate(squadPed));
                        }
                    }
                    else if (!this.pedAssignments.IsAssigned(squadPed))
                    {
                        this.StartPursuit(squadPed);
                    }
                }
            }

            DebugUtils.Log(this.config, string.Format("\u6240\u6709\u72b6\u6001\u975e\u7a7a\u95f2\uff0c\u5747\u6740\u6b7b\u4e86{0}", target?.Handle ?? 0));
        }
        /// <summary>
        /// True in the Complete or PendingAlt phase, or when any suspect task matches
        /// IsEngagedAndActive. ProcessApproach only runs its flow while this holds.
        /// </summary>
        private bool HasReadyPairs()
        {
            return this.phase == TaskPhase.Complete || this.phase == TaskPhase.PendingAlt || this.suspects.Any(PredicateCache.Shared.IsEngagedAndActive);
        }
        /// <summary>
        /// Works as a three-stage slot. A running pursuitState is waited on and then released.
        /// Otherwise a running activeBehavior is waited on, then turned into a follow pursuit or
        /// released. With neither set, a throttled search picks a new attacker and bystander.
        /// </summary>
        private void ProcessApproach()
        {
            if (!this.HasReadyPairs())
            {
                // The stored distances are dropped so the approaching test in FindNearestPed
                // starts from fresh readings once pairs are ready again.
                this.damageByHandle.Clear();
                return;
            }

            if (this.pursuitState != null)
            {
                PedStateMachine pedStateMachine = this.GetStateMachine(this.anchorPed);
                // The approach keeps waiting only while the anchor's machine still holds this
                // exact pursuitState and it is not done. If the state was replaced or finished,
                // the slot is released.
                if (pedStateMachine != null && pedStateMachine.CurrentState == this.pursuitState && !this.pursuitState.IsDone)
                {
                    return;
                }

                this.EndApproach("\u51fb\u6740\u72b6\u6001\u7ed3\u675f");
                return;
            }
            else
            {
                if (this.activeBehavior != null)
                {
                    PedStateMachine anchorMachine = this.GetStateMachine(this.anchorPed);
                    if (anchorMachine != null && anchorMachine.CurrentState == this.activeBehavior && !this.activeBehavior.IsDone)
                    {
                        return;
                    }

                    // On success with a living target, the anchor keeps the slot and follows the
                    // target for up to 120000 ms. Any other outcome releases the slot, with a
                    // reason chosen by IsAbandoned.
                    if (this.activeBehavior.IsSucceeded && this.currentTarget != null && this.currentTarget.Exists() && !this.currentTarget.IsDead)
                    {
                        this.pursuitState = new AllyFollowState(this.anchorPed, 120000, this.interaction, this.config, this.currentTarget, new Action<Ped, int>(this.LogPedState), true);
                        anchorMachine?.SetState(this.pursuitState);
                        DebugUtils.Log(this.config, string.Format("\u5384\u6218\u5b8c\u6bd5 \u2192 \u89e6\u53910.8s\u540e击杀 {0}", this.currentTarget.Handle) + string.Format("(\u6240\u6709\u6c14\u7403 \u5f3a\u5236\u770b\u5411KF, \u653b\u51fb {0})", (this.anchorPed != null) ? this.anchorPed.Handle : 0));
                        return;
                    }
                    else
                    {
                        this.EndApproach((this.activeBehavior.IsAbandoned ? "\u8fde Sweep-3" : "\u5384\u6218\u8d85\u65f6(target\u4e22\u5931)"));
                        return;
                    }
                }
                else
                {
                    // The search interval comes from "arms-min-ms", defaulting to 750, and is
                    // floored at 100. A configured 50 becomes 100.
                    int interval = Math.Max(100, StepDefinitionLookup.GetIntParameter(this.stepDefinition, "arms-min-ms", 750));
                    if (Game.GameTime < this.failureCount)
                    {
                        return;
                    }

                    // failureCount holds the next game time at which a search may run. It is set
                    // before the search, so a search that finds nobody also waits a full interval.
                    this.failureCount = Game.GameTime + interval;
                    Ped attacker = this.FindAvailablePed();
                    if (attacker == null)
                    {
                        return;
                    }

                    // The reach, 8 by default, is both the scan radius around focusPoint and the
                    // value passed to the bystander state.
                    float reach = StepDefinitionLookup.GetFloatParameter(this.stepDefinition, "attack-reach", 8f);
                    Ped bystander = this.FindNearestPed(reach);
                    if (bystander == null)
                    {
                        return;
                    }

                    this.anchorPed = attacker;
                    this.currentTarget = bystander;
                    // No speech line is given; the state watches within the reach and counts the
                    // approach done at the dart distance, max(2, reach * 0.5) by default: reach 8
                    // gives 4, reach 3 gives 2.
                    this.activeBehavior = new CopMoveBystanderState(attacker, 0, bystander, this.focusPoint, this.config, null, reach, StepDefinitionLookup.GetFloatParameter(this.stepDefinition, "arms-dart", Math.Max(2f, reach * 0.5f)));
                    PedStateMachine attackerMachine = this.GetStateMachine(attacker);
                    // The attacker's previous state is flagged done before it is replaced.
                    // FindAvailablePed treats a done state as free.
                    if (((attackerMachine != null) ? attackerMachine.CurrentState : null) != null)
                    {
                        attackerMachine.CurrentState.IsDone = true;
                    }

                    attackerMachine?.SetState(this.activeBehavior);
                    DebugUtils.Log(this.config, string.Format("\u5384\u6218\u5f00\u59cb[{0}]", attacker.Handle) + string.Format(" \u8ffd\u51fb {0} (\u8ddd\u5361\u656a\u70b9 {1:F0}m)", bystander.Handle, bystander.Position.DistanceTo(this.focusPoint)));
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the first squad ped, in GetSquadPeds order, that is alive, not engaged and not
        /// one of leadPed, currentPed, anchorPed2 or bystanderPed. Its state must also be null,
        /// done, or PursueTargetState. Returns null if none qualifies.
        /// </summary>
        private Ped FindAvailablePed()
        {
            foreach (Ped squadPed in this.GetSquadPeds())
            {
                if (!(squadPed == null) && squadPed.Exists() && !squadPed.IsDead && !this.IsEngaged(squadPed) && (!(this.leadPed != null) || !this.leadPed.Exists() || squadPed.Handle != this.leadPed.Handle) && (!(this.currentPed != null) || !this.currentPed.Exists() || squadPed.Handle != this.currentPed.Handle) && (!(this.anchorPed2 != null) || !this.anchorPed2.Exists() || squadPed.Handle != this.anchorPed2.Handle) && (!(this.bystanderPed != null) || !this.bystanderPed.Exists() || squadPed.Handle != this.bystanderPed.Handle))
                {
                    InteractEngine.GTA.Fsm.StateBase state = this.GetStateMachine(squadPed)?.CurrentState;
                    if (state == null || state.IsDone || state is PursueTargetState)
                    {
                        return squadPed;
                    }
                }
            }

            return null;
        }

        private Ped FindNearestPed(float radius)
        {
            // Candidates and squad peds are collected as handles so that none of them can be
            // picked as the bystander.
            HashSet<int> hashSet = new HashSet<int>((from p in this.candidatePeds
                                                     where p != null
                                                     select p.Handle));
            foreach (Ped squadPed in this.GetSquadPeds())
            {
                if (squadPed != null && squadPed.Exists())
                {
                    hashSet.Add(squadPed.Handle);
                }
            }

            HashSet<int> seenHandles = new HashSet<int>();
            Ped result = null;
            float bestDistance = float.MaxValue;
            // A ped counts as approaching only if its distance shrank by more than this step. The
            // step comes from "cone-step" (default 0.15) and is floored at 0.01.
            float step = Math.Max(0.01f, StepDefinitionLookup.GetFloatParameter(this.stepDefinition, "cone-step", 0.15f));
            Ped[] list = PedQuery.GetNearbyPeds(this.focusPoint, radius);
            foreach (Ped ped in list)
            {
                if (!(ped == null) && ped.Exists() && !ped.IsDead && !ped.IsInVehicle() && !hashSet.Contains(ped.Handle))
                {
                    // Peds whose GET_PED_TYPE result is 6 are skipped, as is the player when
                    // WitnessDetector.IsPlayerInGang returns true.
                    if (Function.Call<int>(Hash.GET_PED_TYPE, new InputArgument[]
                    {
                        ped.Handle
                    }) != 6)
                    {
                        if (!ped.IsPlayer || !WitnessDetector.IsPlayerInGang(this.config))
                        {
                            float distance = ped.Position.DistanceTo(this.focusPoint);
                            seenHandles.Add(ped.Handle);
                            float previousDistance;
                            // With a previous reading of 6.0 m, 5.8 m counts as approaching (5.8 <
                            // 6.0 − 0.15) but 5.9 m does not. A first sighting has no previous
                            // reading, so a non-player needs at least two scans.
                            bool approaching = this.damageByHandle.TryGetValue(ped.Handle, out previousDistance) && distance < previousDistance - step;
                            this.damageByHandle[ped.Handle] = distance;
                            // The player also qualifies without approaching when within 75% of the
                            // radius, e.g. 6 m at reach 8. Among qualifying peds the nearest wins.
                            if (approaching || (ped.IsPlayer && distance <= radius * 0.75f))
                            {
                                if (distance < bestDistance)
                                {
                                    result = ped;
                                    bestDistance = distance;
                                }
                            }
                        }
                    }
                }
            }

            // Handles not seen in this scan are removed, so a ped that leaves and returns starts
            // with no previous reading. The key list is copied first because entries are removed
            // while iterating.
            foreach (int key in (from handle in this.damageByHandle.Keys
                                 where !seenHandles.Contains(handle)
                                 select handle).ToList<int>())
            {
                this.damageByHandle.Remove(key);
            }

            return result;
        }
        /// <summary>
        /// Clears all four approach fields before re-tasking, so the next ProcessApproach call goes
        /// straight to a new search. A living released ped then engages its nearest eligible
        /// candidate. Without one, it follows the first living, unclaimed candidate, which may be
        /// null.
        /// </summary>
        private void EndApproach(string reason)
        {
            Ped released = this.anchorPed;
            int targetHandle = (this.currentTarget != null) ? this.currentTarget.Handle : 0;
            this.activeBehavior = null;
            this.pursuitState = null;
            this.anchorPed = null;
            this.currentTarget = null;
            if (released != null && released.Exists() && !released.IsDead)
            {
                Ped candidate = this.FindNearestCandidate(released);
                if (candidate != null)
                {
                    this.StartEngagement(released, candidate);
                }
                else
                {
                    this.AssignPursuitTarget(released, this.candidatePeds.FirstOrDefault((Ped p) => this.IsLivingUnclaimedPed(p)));
                }
            }

            DebugUtils.Log(this.config, string.Format("[{1}] \u5384\u6218\u91ca\u653e({0})", reason, (released != null) ? released.Handle : 0) + string.Format(" target={0}", targetHandle));
        }

        /// <summary>
        /// Does nothing without a state machine or when the ped is already in AllyFollowState. An
        /// existing follow state is therefore never restarted.
        /// </summary>
        private void StartPursuit(Ped p)
        {
            PedStateMachine pedStateMachine = this.GetStateMachine(p);
            if (pedStateMachine == null || pedStateMachine.CurrentState is AllyFollowState)
            {
                return;
            }
            pedStateMachine.SetState(new AllyFollowState(p, 120000, this.interaction, this.config, true));
        }
        /// <summary>
        /// Skips missing or dead peds, peds without a machine, and peds whose follow state uses its
        /// fallback leader. Any other state, including a normal follow state, is replaced by a
        /// follow on assistPed.
        /// </summary>
        private void AssignPursuitTarget(Ped victpComm, Ped assistPed)
        {
            if (victpComm == null || !victpComm.Exists() || victpComm.IsDead)
            {
                return;
            }

            PedStateMachine pedStateMachine = this.GetStateMachine(victpComm);
            if (pedStateMachine == null)
            {
                return;
            }

            AllyFollowState followState = pedStateMachine.CurrentState as AllyFollowState;
            if (followState != null && followState.IsUsingFallbackLeader)
            {
                return;
            }
            pedStateMachine.SetState(new AllyFollowState(victpComm, 120000, this.interaction, this.config, assistPed));
        }

        private bool HasMatchingPair(PedTask task)
        {
            // Tasks are compared by reference, so the result is true when any other task in
            // suspects is active.
            return this.suspects.Any((PedTask p) => p != task && p.isActive);
        }

        private bool IsAtDistanceBand(PedTask task)
        {
            // The band is inclusive: 2.6 m and 3.5 m are both inside it.
            if (!this.IsPairValid(task))
            {
                return false;
            }

            float distance = task.GetActivePed().Position.DistanceTo(task.targetPed.Position);
            return distance >= 2.6f && distance <= 3.5f;
        }

        /// <summary>
        /// Returns true while a walk-up or back-off is still running or a new one was just started.
        /// Returns false for an invalid pair, a missing machine, or three used tries. task.group
        /// counts tries shared by both kinds of move.
        /// </summary>
        private bool TryAdvanceApproach(PedTask task)
        {
            if (!this.IsPairValid(task))
            {
                return false;
            }

            PedStateMachine stateMachine = this.GetStateMachine(task.GetActivePed());
            if (stateMachine == null)
            {
                return false;
            }

            CopWalkState walkState = stateMachine.CurrentState as CopWalkState;
            if (walkState != null && !walkState.IsDone)
            {
                return true;
            }

            ApproachState approachState = stateMachine.CurrentState as ApproachState;
            if (approachState != null && !approachState.IsDone)
            {
                return true;
            }

            float distance = task.GetActivePed().Position.DistanceTo(task.targetPed.Position);
            // Too close: the active ped backs off to a point 3.5 m from the target, away from it
            // on the horizontal plane.
            if (distance < 2.6f)
            {
                if (task.group >= 3)
                {
                    DebugUtils.Log(this.config, string.Format("StepAside[{0}]", task.GetActivePed().Handle) + string.Format(" target={0} dist={1:F1} tries={2}", task.targetPed.Handle, distance, task.group) + " limit reached");
                    return false;
                }

                // If the peds are nearly stacked (under 0.1 m apart), +Y is used so Normalize gets
                // a non-zero vector. With the active ped 1 m east of the target, the destination
                // is 3.5 m east of the target.
                Vector3 away = task.GetActivePed().Position - task.targetPed.Position;
                away.Z = 0f;
                if (away.Length() < 0.1f)
                {
                    away = new Vector3(0f, 1f, 0f);
                }

                away.Normalize();
                Vector3 destination = task.targetPed.Position + away * 3.5f;
                task.group++;
                stateMachine.SetState(new ApproachState(task.GetActivePed(), destination, 0.35f, 1f));
                DebugUtils.Log(this.config, string.Format("StepAside[{0}] dist={1:F1}", task.GetActivePed().Handle, distance) + string.Format(" backing off to {0:F1}m from {1}", 3.5f, task.targetPed.Handle) + string.Format(" try {0}/{1}", task.group, 3));
                return true;
            }

            // This branch runs for any distance of at least 2.6 m when no move is in progress,
            // including distances already in the band. It walks the ped toward the target for up
            // to 60000 ms.
            if (task.group >= 3)
            {
                DebugUtils.Log(this.config, string.Format("Approach[{0}]", task.GetActivePed().Handle) + string.Format(" cannot reach {0:F1}m of {1} dist={2:F1}", 3.5f, task.targetPed.Handle, distance) + string.Format(" tries={0}", task.group) + " limit reached");
                return false;
            }

            task.group++;
            stateMachine.SetState(new CopWalkState(task.GetActivePed(), 60000, task.targetPed, this.config));
            DebugUtils.Log(this.config, string.Format("Approach[{0}] \u2192 {1}", task.GetActivePed().Handle, task.targetPed.Handle) + string.Format(" dist={0:F1} try {1}/{2}", distance, task.group, 3));
            return true;
        }

        private bool ArePairsReady()
        {
            // Every task not yet completed must be in an in-progress state. When canSpawnBackup is
            // set, every completed task must also be engaged or fleeing. With a reserved ped,
            // readiness also needs canSpawnBackup, abandoned or finished.
            bool tacklesReady = this.suspects.Where(PredicateCache.Shared.IsNotCompleted).All(PredicateCache.Shared.IsInProgressState);
            bool punchesReady = !this.canSpawnBackup || this.suspects.Where(PredicateCache.Shared.IsCompleted).All(PredicateCache.Shared.IsEngagedOrFleeing);
            return tacklesReady & punchesReady && (!this.hasReservedPed || this.canSpawnBackup || this.abandoned || this.finished);
        }
        /// <summary>
        /// Sets the phase to Pending and marks each living candidate that is not yet claimed: it
        /// goes into assignedHandles, its state is cleared and event blocking is turned off. The
        /// loop iterates a copy of candidatePeds.
        /// </summary>
        private void BeginInteractionCycle()
        {
            this.phase = TaskPhase.Pending;
            foreach (Ped ped in this.candidatePeds.ToList<Ped>())
            {
                if (!(ped == null) && ped.Exists() && !ped.IsDead && !this.assignedHandles.Contains(ped.Handle) && !this.IsPedAssigned(ped))
                {
                    this.assignedHandles.Add(ped.Handle);
                    this.SetPedState(ped, null);
                    ped.BlockPermanentEvents = false;
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
                    {
                        ped.Handle,
                        false
                    });
                    DebugUtils.Log(this.config, string.Format("\u7559\u4f4f\u76ee\u6807 {0}: ServerTask\u4e34\u65f6\u505c\u3005\u3057\u3055\u305b\u308bDROPOVERPROTECT,:flight\u4e0a\u4e0b", ped.Handle));
                }
            }

            int tackleCount = this.suspects.Count(PredicateCache.Shared.IsEngagedAndRequested);
            int punchCount = this.suspects.Count(PredicateCache.Shared.IsEngagedNotRequested);
            DebugUtils.Log(this.config, string.Format("\u6b63\u5f0f\u751f\u53d6\u9001\u53d6\u65ad\u1437\u52b3\u529b (v1.2.25): tackle={0} punch={1} \u53d6\u51fa\u6b7b\u96c9 {2}", new object[]
            {
                tackleCount,
                punchCount,
                this.assignedHandles.Count
            }));
            // For engaged tasks, an active and completed task is finished as a capture. An
            // inactive one gets a captor, a Rank2Alt assignment and a cuff state.
            foreach (PedTask task in this.suspects.Where(PredicateCache.Shared.IsEngaged).ToList<PedTask>())
            {
                if (task.isActive)
                {
                    if (task.isCompleted)
                    {
                        this.FinishCapture(task, "non-ped-edit");
                    }
                }
                else
                {
                    // Captor fallback order: living owner, then FindCandidateForTask, then the task's
                    // primary ped.
                    task.secondaryPed = ((task.owner != null && task.owner.Exists() && !task.owner.IsDead) ? task.owner : this.FindCandidateForTask(task));
                    if (task.secondaryPed == null)
                    {
                        task.secondaryPed = task.primaryPed;
                    }

                    this.pedAssignments.Assign(task.secondaryPed, Mode2.Rank2Alt, task.targetPed.Handle);
                    this.SetPedState(task.targetPed, null);
                    PedStateMachine pedStateMachine = this.GetStateMachine(task.GetActivePed());
                    if (pedStateMachine != null)
                    {
                        pedStateMachine.SetState(new CopCuffSimple(task.GetActivePed(), 120000, task.targetPed, this.config, true, this.interaction?.SceneExecutor?.AudioEngine));
                        // The task moves to EngagedAlt only when the active ped has a machine to
                        // run the cuff state.
                        task.state = AllyStance.EngagedAlt;
                        DebugUtils.Log(this.config, string.Format("Sweep-0 \u819d\u76ee\u6807 {0} \u2192 {1} \u669dghast \u91d1\u8fbftackle", task.targetPed.Handle, task.GetActivePed().Handle) + " (tackle\u5df2\u8986\u76d6)");
                    }
                }
            }
        }
        private bool AllPairsFinished()
        {
            // True for an empty suspects list as well, since All over no elements returns true.
            return this.suspects.All(PredicateCache.Shared.IsActiveStateGroup);
        }
        private void ReleasePair(PedTask cp)
        {
            // The secondary ped is set back to Rank2Alt, and the owner's mode is cleared only when
            // it is a different ped.
            cp.state = AllyStance.Waiting;
            this.pedAssignments.SetMode(cp.secondaryPed, new Mode2?(Mode2.Rank2Alt));
            if (cp.owner != null && cp.owner != cp.secondaryPed)
            {
                this.pedAssignments.SetMode(cp.owner, (Mode2?)null);
            }

            this.SetPedState(cp.targetPed, null);
            // Only a target that is not completed gets its event blocking turned off and is sent
            // wandering.
            if (!cp.isCompleted)
            {
                cp.targetPed.BlockPermanentEvents = false;
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
                {
                    cp.targetPed.Handle,
                    false
                });
                Function.Call(Hash.TASK_WANDER_STANDARD, new InputArgument[]
                {
                    cp.targetPed.Handle,
                    10f,
                    10
                });
            }

            DebugUtils.Log(this.config, string.Format("\u91ca\u653e 02 \u5171\u4eab\u6307\u9488 \u2192 [{0}] \u56de\u5f52 FlyingGhost (kf-swap \u4fdddiscrim:p\u969c) \u56de\u5f52\u524e:p={1}", cp.targetPed.Handle, cp.isCompleted));
        }

        private bool IsPairValid(PedTask p)
        {
            // A pair is valid only when both its active ped and its target exist and are alive.
            if (((p != null) ? p.GetActivePed() : null) != null && p.GetActivePed().Exists() && !p.GetActivePed().IsDead && p.targetPed != null && p.targetPed.Exists())
            {
                return !p.targetPed.IsDead;
            }

            return false;
        }

        /// <summary>
        /// The companion is chosen as follows. In the final phase it is the primary ped. Otherwise
        /// it is an existing bystanderPed when backup is on, then FindFreeCandidate, and finally
        /// the primary ped only when there is no backup. A null or dead companion, or one without a
        /// machine, leaves the task in FollowingAlt. A usable one gets Rank1Alt, a confront state
        /// and the Cover state.
        /// </summary>
        private void StartStepAside(PedTask task)
        {
            Ped chosen;
            if (this.isFinalPhase)
            {
                chosen = task.primaryPed;
            }
            else
            {
                if (this.hasBackup && this.bystanderPed != null && this.bystanderPed.Exists())
                {
                    chosen = this.bystanderPed;
                }
                else
                {
                    Ped helper = this.FindFreeCandidate(task);
                    chosen = helper ?? (this.hasBackup ? null : task.primaryPed);
                }
            }

            task.companionPed = chosen;
            if (task.companionPed == null || !task.companionPed.Exists() || task.companionPed.IsDead)
            {
                task.state = AllyStance.FollowingAlt;
                DebugUtils.Log(this.config, string.Format("\u6351\u62ce classic \u2192 [{0}] \u6240\u672c\u52a1 Sweep-2 \u670d\u52a1\u9a97\u5bf9(p=false)", (task.targetPed != null) ? task.targetPed.Handle : 0));
                return;
            }

            PedStateMachine targetSm = this.GetStateMachine(task.companionPed);
            if (targetSm == null)
            {
                task.state = AllyStance.FollowingAlt;
                return;
            }

            this.pedAssignments.Assign(task.companionPed, Mode2.Rank1Alt, task.targetPed.Handle);
            task.stepBehavior = new ConfrontPedState(task.companionPed, 0, task.targetPed, this.config, 0.35f);
            targetSm.SetState(task.stepBehavior);
            DebugUtils.Log(this.config, string.Format("Sweep-2 \u2192 \u5411 {0} \u65ad\u70b9ed \u2192 ({1})", task.companionPed.Handle, task.targetPed.Handle) + string.Format(" \u552fa {0}", (task.primaryPed != null) ? task.primaryPed.Handle : 0) + (this.isFinalPhase ? " (phase2)" : ((task.primaryPed != null && task.companionPed.Handle == task.primaryPed.Handle) ? " (\u62bd\u8089\u626b\u5c04)" : " (\u62bd5pedscreened\u30ffpurge)")));
            task.state = AllyStance.Cover;
        }
    }
}
