/*
 * Runs a ped-handling part of a scripted encounter: it pairs companions with suspect tasks, places
 * peds in surrender or step-in states, gathers nearby gang members as candidates, spawns and
 * tracks backup vehicle groups, and moves arrested suspects into transports. Per-ped behaviour
 * goes through state machines stored in sceneContext.StateMachines, which GetOrCreateStateMachine
 * finds by ped handle or creates. The arrest path starts with a flag (arrestPending).
 * Investigation comes next, with one investigator at a time, until isSpawned is set. Only then are
 * suspect tasks packed into transport jobs. The flags, suspects, jobs, groups, candidatePeds and
 * pedDelays are shared by these methods across calls, and Dispose tears the shared state down
 * once.
 */
using ActionDispatch;
using AmbulanceStates;
using Animations;
using App.PhoneSettings;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Arrest;
using Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        /// <summary>
        /// Detaches the companion from a task. A companion that still exists is moved to
        /// Mode2.Rank1Alt. The task always loses its companion and step behavior, whether or not a
        /// companion was set.
        /// </summary>
        private void ReleaseCompanion(PedTask task, string reason)
        {
            Ped companion = task.companionPed;
            if ((Entity)companion != (Entity)null)
            {
                pedAssignments.SetMode(companion, new Mode2?(Mode2.Rank1Alt));
            }

            task.companionPed = null;
            task.stepBehavior = null;
            // FollowingAlt makes the task eligible for a new companion.
            task.state = AllyStance.FollowingAlt;
            // Missing peds are logged with handle 0, so this also works when the target or
            // companion is null.
            DebugUtils.Log(config, string.Format(Localization.StringTable.BOh(), (object)(((PoolObject)task.targetPed)?.Handle ?? 0)) + string.Format(Localization.StringTable.BOI(), (object)(((PoolObject)companion)?.Handle ?? 0), (object)reason));
        }

        /// <summary>
        /// Picks the mode a companion keeps once its part ends. The checks run in order and the
        /// first match wins: in the final phase, a companion that is also the task owner is bound
        /// in Rank0 to the target's handle. Without backup, a companion that is anchorPed2 gets
        /// Rank1 with handle 0. Otherwise it drops to Rank1Alt. No-op when there is no companion.
        /// </summary>
        private void ReassignCompanion(PedTask task)
        {
            Ped companion = task.companionPed;
            if ((Entity)companion == (Entity)null)
            {
                return;
            }

            if (isFinalPhase && (Entity)task.owner != (Entity)null && ((PoolObject)task.owner).Handle == ((PoolObject)companion).Handle)
            {
                pedAssignments.Assign(companion, Mode2.Rank0, ((PoolObject)task.targetPed)?.Handle ?? 0);
                return;
            }

            if (!hasBackup && (Entity)anchorPed2 != (Entity)null && ((PoolObject)companion).Handle == ((PoolObject)anchorPed2).Handle)
            {
                pedAssignments.Assign(companion, Mode2.Rank1, 0);
                return;
            }

            // When HasLockedEntry is true, the companion's current mode is left untouched.
            if (!HasLockedEntry())
            {
                pedAssignments.SetMode(companion, new Mode2?(Mode2.Rank1Alt));
            }
        }

        /// <summary>
        /// Returns the squad ped that passes the task's candidate filter and lies closest to the
        /// task goal, or null when none passes.
        /// </summary>
        private Ped FindCandidateForTask(PedTask task)
        {
            PedCandidateFilter filter = new PedCandidateFilter();
            filter.task = task;
            filter.owner = this;
            // Gathers the handles of existing peds from the pairs of other engaged tasks into a
            // set on the filter. The filter also holds the task and this runner for its
            // predicates.
            filter.excludedSet = new HashSet<int>(suspects.Where(new Func<PedTask, bool>(filter.IsOtherEngagedTask)).SelectMany(new Func<PedTask, IEnumerable<Ped>>(PredicateCache.Shared.GetPedPair)).Where(new Func<Ped, bool>(PredicateCache.Shared.IsExistingPed)).Select(new Func<Ped, int>(PredicateCache.Shared.GetExistingPedId)));
            return GetSquadPeds().Where(new Func<Ped, bool>(filter.IsCandidatePedForTask)).OrderBy(new Func<Ped, float>(filter.GetDistanceToTaskGoal)).FirstOrDefault();
        }

        /// <summary>
        /// True when any suspect task matches the shared idle-or-pending predicate.
        /// </summary>
        private bool HasIdleOrPendingTask()
        {
            return suspects.Any(new Func<PedTask, bool>(PredicateCache.Shared.IsIdleOrPending));
        }

        /// <summary>
        /// Same nearest-first pick as FindCandidateForTask, but with the free-ped filter and
        /// distance to the task base; null when no squad ped qualifies.
        /// </summary>
        private Ped FindFreeCandidate(PedTask task)
        {
            FreePedFilter filter = new FreePedFilter();
            filter.owner = this;
            filter.task = task;
            return GetSquadPeds().Where(new Func<Ped, bool>(filter.IsFreeCandidate)).OrderBy(new Func<Ped, float>(filter.GetDistanceToTaskBase)).FirstOrDefault();
        }

        /// <summary>
        /// Reports whether the target ped faces the task's active ped within an angle limit. A
        /// missing or dead ped on either side counts as facing, so callers are not held waiting.
        /// </summary>
        private bool IsFacingActivePed(PedTask task)
        {
            if ((Entity)task.targetPed == (Entity)null || !task.targetPed.Exists() || ((Entity)task.targetPed).IsDead || (Entity)task.GetActivePed() == (Entity)null || !task.GetActivePed().Exists() || ((Entity)task.GetActivePed()).IsDead)
            {
                return true;
            }

            // Angle limit read from the step definition, 25 when the parameter is absent.
            float maxAngle = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BOi(), 25f);
            bool facing = VectorMath.HeadingDifference(((Entity)task.targetPed).Position, ((Entity)task.targetPed).Heading, ((Entity)task.GetActivePed()).Position) <= maxAngle;
            // The turn task is throttled by idleTicks: at GameTime 10000 it is issued and
            // idleTicks becomes 10400, so a check at 10200 only returns false without reissuing
            // it.
            if (!facing && Game.GameTime >= idleTicks)
            {
                idleTicks = Game.GameTime + 400;
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, new InputArgument[]
                {
                    ((PoolObject)task.targetPed).Handle,
                    ((PoolObject)task.GetActivePed()).Handle,
                    400
                });
            }

            return facing;
        }

        /// <summary>
        /// Gives a ped a SurrenderState anchored at the given point and returns it, or null when
        /// the ped is missing or dead and has no state machine.
        /// </summary>
        private SurrenderState ApplySurrenderState(Ped ped, Vector3 anchor, bool isCop, bool ignoreHeading = false, bool alternateMode = false)
        {
            PedStateMachine stateMachine = GetOrCreateStateMachine(ped);
            if (stateMachine == null)
            {
                return null;
            }

            // Hands-up animation applies only to non-cops, and only while the step's int parameter
            // is 0 (its default).
            bool handsUp = !isCop && StepDefinitionLookup.GetIntParameter(stepDefinition, Localization.StringTable.BOJ(), 0) == 0;
            SurrenderState current = stateMachine.CurrentState as SurrenderState;
            // An unfinished current state with the same cop flag, the same hands-up flag and an
            // anchor within 0.1 is returned as is, so repeated calls with the same arguments do
            // not restart it.
            if (current != null && !current.IsDone && current.IsCop == isCop && current.HasHandsUpAnim == handsUp)
            {
                if (current.GetAnchorPosition.DistanceTo(anchor) < 0.1f)
                {
                    return current;
                }
            }

            float spacing = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BOj(), 1.6f);
            // -1 is the no-heading value, used only for a cop told to ignore heading;
            // GetHeadingFromTarget returns the same value.
            float heading = (isCop && ignoreHeading) ? -1f : GetHeadingToTarget();
            float startDelay = GetPedDelay(ped);
            float stopDistance = spacing;
            float targetHeading = heading;
            // Stop distance is the spacing parameter (1.6 by default). The start delay comes from
            // GetPedDelay, so only candidate peds get a staggered start.
            SurrenderState state = new SurrenderState(ped, 120000, anchor, isCop, config, startDelay, stopDistance, targetHeading, alternateMode, ignoreHeading, handsUp, new System.Action<Ped, string>(TryQueuePed));
            stateMachine.SetState(state);
            return state;
        }

        /// <summary>
        /// Always installs a fresh non-cop SurrenderState with hands up, no start delay and stop
        /// distance 1.25. It is anchored at a point moved toward the target and faces along the
        /// target-to-ped heading. Returns null when the ped has no state machine.
        /// </summary>
        private SurrenderState ApplyStepInState(Ped ped, Ped target = null)
        {
            PedStateMachine stateMachine = GetOrCreateStateMachine(ped);
            if (stateMachine == null)
            {
                return null;
            }

            float heading = GetHeadingFromTarget(ped, target);
            Vector3 position = GetApproachPosition(ped, target);
            float distance = position.DistanceTo(((Entity)ped).Position);
            SurrenderState state = new SurrenderState(ped, 120000, position, false, config, 0f, 1.25f, heading, false, true, true, new System.Action<Ped, string>(TryQueuePed));
            stateMachine.SetState(state);
            // A heading of 0 or more only comes from GetHeadingFromTarget when the target exists,
            // so target.Handle is read only in that branch. Shifts of 0.25 or less are logged as
            // no movement.
            DebugUtils.Log(config, string.Format(Localization.StringTable.BOK(), (object)((PoolObject)ped).Handle) + ((distance > 0.25f) ? string.Format(Localization.StringTable.BOL(), (object)distance) : Localization.StringTable.BOk()) + ((heading < 0f) ? Localization.StringTable.BOM() : string.Format(Localization.StringTable.BOl(), (object)((PoolObject)target).Handle, (object)heading)));
            return state;
        }

        /// <summary>
        /// Computes where a ped should step toward a target. The move is at most 2 units and never
        /// brings the ped nearer than 2 units horizontally. A missing ped gives Vector3.Zero, a
        /// missing target gives the ped's own position.
        /// </summary>
        private Vector3 GetApproachPosition(Ped ped, Ped target)
        {
            if ((Entity)ped == (Entity)null || !ped.Exists())
            {
                return Vector3.Zero;
            }

            if ((Entity)target == (Entity)null || !target.Exists())
            {
                return ((Entity)ped).Position;
            }

            Vector3 offset = ((Entity)target).Position - ((Entity)ped).Position;
            // Z is cleared, so only horizontal distance counts and the result keeps the ped's own
            // height.
            offset.Z = 0f;
            float length = offset.Length();
            if (length < 0.1f)
            {
                return ((Entity)ped).Position;
            }

            // Example: at length 5 the step is 2. At 3.5 it is 1.5, leaving 2 units. At 2.2 it is
            // 0.2, which is at or below 0.25, so the ped stays put.
            float step = Math.Min(2f, length - 2f);
            if (step <= 0.25f)
            {
                return ((Entity)ped).Position;
            }

            return ((Entity)ped).Position + offset / length * step;
        }

        /// <summary>
        /// Heading of the horizontal vector from the target to the ped. Returns -1 when either ped
        /// is missing or when they are within 0.1 of each other horizontally.
        /// </summary>
        private static float GetHeadingFromTarget(Ped ped, Ped target)
        {
            if ((Entity)ped == (Entity)null || !ped.Exists() || (Entity)target == (Entity)null || !target.Exists())
            {
                return -1f;
            }

            Vector3 offset = ((Entity)ped).Position - ((Entity)target).Position;
            offset.Z = 0f;
            if (offset.Length() < 0.1f)
            {
                return -1f;
            }

            return Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, new InputArgument[]
            {
                offset.X,
                offset.Y
            });
        }

        /// <summary>
        /// Returns a per-ped start delay. Only peds in candidatePeds get a delay; others get 0.
        /// </summary>
        private float GetPedDelay(Ped ped)
        {
            if ((Entity)ped == (Entity)null || !ped.Exists() || candidatePeds.IndexOf(ped) < 0)
            {
                return 0f;
            }

            float delay;
            // A delay is drawn once per handle and cached, so the same ped keeps the same delay
            // across calls.
            if (pedDelays.TryGetValue(((PoolObject)ped).Handle, out delay))
            {
                return delay;
            }

            float maxDelay = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BOm(), 1.5f);
            // Uniform in [0, max) with max 1.5 by default; a draw of 0.4 gives 0.6.
            float newDelay = (float)(random2.NextDouble() * maxDelay);
            pedDelays[((PoolObject)ped).Handle] = newDelay;
            return newDelay;
        }

        /// <summary>
        /// Finds the state machine whose ped has the same handle, scanning all stored machines. If
        /// none is found, it creates one and stores it under the handle as a string. Missing or
        /// dead peds get null, so callers use ?. and then do nothing.
        /// </summary>
        private PedStateMachine GetOrCreateStateMachine(Ped ped)
        {
            if ((Entity)ped == (Entity)null || !ped.Exists() || ((Entity)ped).IsDead)
            {
                return null;
            }

            // The match is by the stored ped's handle, not by the dictionary key, and machines
            // whose ped no longer exists are passed over.
            foreach (PedStateMachine existing in sceneContext.StateMachines.Values)
            {
                if ((Entity)existing?.Ped != (Entity)null && existing.Ped.Exists() && ((PoolObject)existing.Ped).Handle == ((PoolObject)ped).Handle)
                {
                    return existing;
                }
            }

            string key = ((PoolObject)ped).Handle.ToString();
            PedStateMachine stateMachine = new PedStateMachine(ped, sceneContext, Localization.StringTable.BON());
            // The new machine takes the scene executor's audio engine when one is reachable, and
            // the runner's config for speech.
            stateMachine.AudioEngine = interaction?.SceneExecutor?.AudioEngine;
            stateMachine.SpeechConfig = config;
            sceneContext.StateMachines[key] = stateMachine;
            return stateMachine;
        }

        private void SetPedState(Ped ped, StateBase state)
        {
            GetOrCreateStateMachine(ped)?.SetState(state);
        }

        /// <summary>
        /// Builds a new list on each call: leader A first, then allies A in order, without
        /// duplicates or missing peds. Peds flagged by the shared unavailable predicate are then
        /// removed.
        /// </summary>
        private List<Ped> GetSquadPeds()
        {
            List<Ped> peds = new List<Ped>();
            AddPedIfMissing(peds, interaction.LeaderA);
            foreach (Ally ally in interaction.AlliesA)
            {
                AddPedIfMissing(peds, ((ally != null) ? ally.Ped : null));
            }

            peds.RemoveAll(new Predicate<Ped>(PredicateCache.Shared.IsUnavailablePed));
            return peds;
        }

        /// <summary>
        /// Appends the ped unless it is null, no longer exists, or the matcher finds it already in
        /// the list.
        /// </summary>
        private static void AddPedIfMissing(List<Ped> peds, Ped ped)
        {
            PedHandleMatcher matcher = new PedHandleMatcher();
            matcher.ped = ped;
            if ((Entity)matcher.ped == (Entity)null || !matcher.ped.Exists() || peds.Any(new Func<Ped, bool>(matcher.IsSamePed)))
            {
                return;
            }

            peds.Add(matcher.ped);
        }

        /// <summary>
        /// Adds living, on-foot human non-player peds of gang B near a point to candidatePeds. It
        /// does nothing when gang B is None or the point is Vector3.Zero.
        /// </summary>
        private void CollectGangMembersNear(Vector3 center)
        {
            GangId gang = interaction.GangB;
            if (gang == GangId.None || center == Vector3.Zero)
            {
                return;
            }

            // Radius is at least 2, so a parameter of 1 gives 2. The ped query then searches 7,
            // and each hit is checked against the exact radius below.
            float radius = Math.Max(2f, StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BOn(), 15f));
            int added = 0;
            int skipped = 0;
            Ped[] nearby = PedQuery.GetNearbyPeds(center, radius + 5f);
            for (int index = 0; index < nearby.Length; index++)
            {
                NonNullPedMatcher matcher = new NonNullPedMatcher();
                matcher.ped = nearby[index];
                if ((Entity)matcher.ped == (Entity)null || !matcher.ped.Exists() || !((Entity)matcher.ped).IsAlive || ((Entity)matcher.ped).IsDead || matcher.ped.IsPlayer || !Function.Call<bool>(Hash.IS_PED_HUMAN, new InputArgument[]
                {
                    ((PoolObject)matcher.ped).Handle
                }) || matcher.ped.IsInVehicle() || PedQuery.IsExcludedPed(matcher.ped))
                {
                    continue;
                }

                string stateName;
                // Peds that already have a registered state, take part in an interaction or have a
                // reserved handle are counted as skipped rather than added.
                if (PedStateRegistry.TryGetStateName(matcher.ped, out stateName, null) || PedQuery.IsInInteraction(matcher.ped, PedQuery.gyi) || PedQuery.IsHandleReserved(((PoolObject)matcher.ped).Handle))
                {
                    skipped++;
                }
                else if (!(PedQuery.GetGangId(config, matcher.ped) != gang) && !(center.DistanceTo(((Entity)matcher.ped).Position) > radius) && !candidatePeds.Any(new Func<Ped, bool>(matcher.IsSamePedNonNull)))
                {
                    AddPedIfMissing(candidatePeds, matcher.ped);
                    added++;
                }
            }

            // Logs only when this pass added or skipped at least one ped.
            if (added > 0 || skipped > 0)
            {
                DebugUtils.Log(config, string.Format(Localization.StringTable.BOO(), (object)gang, (object)center, (object)radius) + string.Format(Localization.StringTable.BOo(), (object)added, (object)skipped, (object)candidatePeds.Count));
            }
        }

        /// <summary>
        /// Starts one arrest area that covers the line and offset slots of every candidate plus the
        /// current squad positions. debugEnabled marks that an area is running, so a second call
        /// does nothing.
        /// </summary>
        private void BeginArrestArea()
        {
            if (debugEnabled)
            {
                return;
            }

            List<Vector3> points = new List<Vector3>();
            int i;
            for (i = 0; i < candidatePeds.Count; i++)
            {
                points.Add(GetLineSlot(i));
                points.Add(GetOffsetSlot(i));
            }
            foreach (Ped ped in GetSquadPeds())
            {
                points.Add(((Entity)ped).Position);
            }

            Vector3 center;
            float radius;
            bool clamped;
            // When no bounds can be made, the flag stays false and a later call tries again.
            if (!ArrestArea.TryGetAreaBounds(points, out center, out radius, out clamped))
            {
                return;
            }

            // Started under the same string key that EndArrestArea stops, so the two must keep
            // using the same key.
            ArrestArea.StartArrestArea(center, radius, config, Localization.StringTable.BOP(), null);
            debugEnabled = true;
            DebugUtils.Log(config, string.Format(Localization.StringTable.BOp(), (object)candidatePeds.Count, (object)clamped) + string.Format(Localization.StringTable.BOQ(), (object)radius, (object)center));
        }

        /// <summary>
        /// Stops the area only if BeginArrestArea started one. The flag is cleared first, so a
        /// repeated call is a no-op.
        /// </summary>
        private void EndArrestArea()
        {
            if (!debugEnabled)
            {
                return;
            }

            debugEnabled = false;
            ArrestArea.StopArrestArea(config, Localization.StringTable.BOP());
            DebugUtils.Log(config, Localization.StringTable.BOq());
        }

        /// <summary>
        /// Resolves the offer for a task. Only an accepted offer whose 1000 spend goes through
        /// skips FinishCapture. A declined offer, or an accepted one the wallet cannot cover, ends
        /// in FinishCapture with the same reason.
        /// </summary>
        private void HandlePaymentChoice(PedTask task, bool accepted)
        {
            if (accepted)
            {
                if (PlayerWalletUtils.TrySpend(1000))
                {
                    // Speech, notice and pursuit for the companion run only when it still exists;
                    // the spend has already happened either way.
                    if ((Entity)task.companionPed != (Entity)null && task.companionPed.Exists())
                    {
                        PedSpeech.PlaySpeech(task.companionPed, Localization.StringTable.Bmy(), Localization.StringTable.kF());
                        NotificationHelper.ShowLocalizedMessage(config, string.Format(Localization.StringTable.BOR(), (object)1000), string.Format(Localization.StringTable.BOr(), (object)1000), 4000);
                        StartPursuit(task.companionPed);
                    }
                    // The active ped pursues too, unless it is the companion that was already
                    // sent.
                    if ((Entity)task.GetActivePed() != (Entity)null && task.GetActivePed().Exists() && (Entity)task.GetActivePed() != (Entity)task.companionPed)
                    {
                        StartPursuit(task.GetActivePed());
                    }

                    RestorePlayerControl();
                    // Waiting (an end state) is set after control is restored.
                    task.state = AllyStance.Waiting;
                    DebugUtils.Log(config, string.Format(Localization.StringTable.BOS(), (object)1000));
                    return;
                }

                // Spend failed: a notice is shown and control falls through to FinishCapture.
                NotificationHelper.ShowLocalizedMessage(config, Localization.StringTable.BOs(), Localization.StringTable.BOT(), 3500);
                DebugUtils.Log(config, string.Format(Localization.StringTable.BOt(), (object)1000));
            }

            FinishCapture(task, Localization.StringTable.BOU());
        }

        /// <summary>
        /// Runs once; the disposed flag makes later calls no-ops. Teardown order: clear damage
        /// records, stop the arrest area, release all, shut down the formation, clear assignments,
        /// hide both trackers, and restore player control last.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            damageByHandle.Clear();
            EndArrestArea();
            ReleaseAll();
            formation?.Shutdown();
            pedAssignments.Clear();
            attackerTracker.Hide();
            completionHandle.Hide();
            RestorePlayerControl();
        }

        /// <summary>
        /// Spawns backup vehicle groups and adds them to groups. Each group with a driver gets a
        /// VehicleDispatchState as that driver's state. A group without a driver is marked
        /// Secondary, which UpdateGroups skips and AbortGroup treats as already aborted.
        /// </summary>
        private void SpawnBackupGroups(int count)
        {
            // The retry count passed on is at least 1.
            List<App.Reporting.VehicleGroup> spawned = StepDefinitionLookup.SpawnGroup(count, origin, interaction, stepDefinition, config, Math.Max(1, retryCount));
            groups.AddRange(spawned);
            float arrivalDistance = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BOu(), 35f);
            float stopDistance = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BOV(), 18f);
            // Arrival and stop distances default to 35 and 18, and driving style to 786599, when
            // the step does not set them.
            int drivingStyle = StepDefinitionLookup.GetIntParameter(stepDefinition, Localization.StringTable.BOv(), 786599);
            foreach (App.Reporting.VehicleGroup group in spawned)
            {
                DriverSeatFilter filter = new DriverSeatFilter();
                filter.vehicleTask = group;
                Ped driver = filter.vehicleTask.Occupants.FirstOrDefault(new Func<Ped, bool>(filter.IsDriverOf));
                if ((Entity)driver == (Entity)null)
                {
                    filter.vehicleTask.Task = Stance.Secondary;
                    DebugUtils.Log(config, string.Format(Localization.StringTable.BOW(), (object)filter.vehicleTask.Tier, (object)(((PoolObject)filter.vehicleTask.Vehicle)?.Handle ?? 0)) + Localization.StringTable.BOw());
                }
                else
                {
                    filter.vehicleTask.Tactics = new VehicleDispatchState(driver, 180000, filter.vehicleTask.Vehicle, filter.vehicleTask.Occupants, origin, arrivalDistance, stopDistance, drivingStyle, config);
                    GetOrCreateStateMachine(driver)?.SetState(filter.vehicleTask.Tactics);
                }
            }
        }

        /// <summary>
        /// True when any backup group matches the shared active-run predicate.
        /// </summary>
        private bool HasActiveGroup()
        {
            return groups.Any(new Func<App.Reporting.VehicleGroup, bool>(PredicateCache.Shared.IsActiveGroupRun));
        }

        /// <summary>
        /// Advances each Primary backup group once per call, walking a copy of groups. Groups whose
        /// dispatch is still running are left alone until it reports done.
        /// </summary>
        private void UpdateGroups()
        {
            foreach (App.Reporting.VehicleGroup group in groups.ToList())
            {
                if (group == null || group.Task != Stance.Primary)
                {
                    continue;
                }

                VehicleDispatchState dispatch = group.Tactics;
                if (dispatch == null)
                {
                    AbortGroup(group, Localization.StringTable.BOX());
                }
                else if (dispatch.IsDone)
                {
                    // A done dispatch that was never dispatched, or that reports finished, aborts
                    // the group. The reason is the dispatch's pending message or a default text.
                    if (!dispatch.IsDispatched() || dispatch.IsFinished())
                    {
                        AbortGroup(group, dispatch.PendingMessage() ?? Localization.StringTable.BOx());
                    }
                    else
                    {
                        int joined = 0;
                        foreach (Ped occupant in group.Occupants)
                        {
                            AllyHandleMatcher matcher = new AllyHandleMatcher();
                            matcher.ped = occupant;
                            // Only occupants that exist, are alive and are out of the vehicle
                            // join.
                            if ((Entity)matcher.ped == (Entity)null || !matcher.ped.Exists() || ((Entity)matcher.ped).IsDead || matcher.ped.IsInVehicle())
                            {
                                continue;
                            }

                            // An occupant not yet in allies A is added with its vehicle and its
                            // seat from the group's seat map, or VehicleSeat.Any when unmapped.
                            if (interaction.AlliesA.FirstOrDefault(new Func<Ally, bool>(matcher.IsSameAllyPed)) == null)
                            {
                                VehicleSeat seat;
                                Ally ally = new Ally(matcher.ped)
                                {
                                    Vehicle = group.Vehicle,
                                    IsInVehicle = false,
                                    OriginalSeat = group.SeatAssignments.TryGetValue(((PoolObject)matcher.ped).Handle, out seat) ? seat : VehicleSeat.Any
                                };
                                GangBlips.UpdateAllyBlip(ally, true, config);
                                interaction.AlliesA.Add(ally);
                            }

                            StartPursuit(matcher.ped);
                            joined++;
                        }

                        // If no occupant could join, the group is aborted. Otherwise it moves to
                        // PrimaryAlt, so later passes skip it.
                        if (joined == 0)
                        {
                            AbortGroup(group, Localization.StringTable.BOY());
                        }
                        else
                        {
                            group.Task = Stance.PrimaryAlt;
                            DebugUtils.Log(config, string.Format(Localization.StringTable.BOy(), (object)group.Tier) + string.Format(Localization.StringTable.BOZ(), (object)(((PoolObject)group.Vehicle)?.Handle ?? 0), (object)joined, (object)GetSquadPeds().Count));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks a group Secondary and releases its occupants and vehicle. A null group or one
        /// already Secondary is ignored, so the release runs at most once per group.
        /// </summary>
        private void AbortGroup(App.Reporting.VehicleGroup group, string reason)
        {
            if (group == null || group.Task == Stance.Secondary)
            {
                return;
            }

            group.Task = Stance.Secondary;
            foreach (Ped occupant in group.Occupants)
            {
                ReleasePed(occupant);
            }

            ReleaseVehicle(group.Vehicle);
            DebugUtils.Log(config, string.Format(Localization.StringTable.BOz(), (object)group.Tier) + string.Format(Localization.StringTable.BoA(), (object)(((PoolObject)group.Vehicle)?.Handle ?? 0), (object)reason));
        }

        /// <summary>
        /// Only raises the shared arrestPending flag; the task itself is not stored. Inactive or
        /// completed tasks are ignored, and later requests do not log again.
        /// </summary>
        private void RequestArrest(PedTask task)
        {
            if (task == null || !task.isActive || task.isCompleted)
            {
                return;
            }

            if (!arrestPending)
            {
                arrestPending = true;
                DebugUtils.Log(config, string.Format(Localization.StringTable.Boa(), (object)(((PoolObject)task.targetPed)?.Handle ?? 0)) + Localization.StringTable.BoB());
            }
        }

        /// <summary>
        /// Per-call arrest driver. While isSpawned is false it runs one investigation step.
        /// Transports are assigned and updated only once isSpawned is true, which can be the same
        /// call in which investigation sets it.
        /// </summary>
        private void UpdateArrest()
        {
            if (!arrestPending)
            {
                return;
            }

            if (!isSpawned)
            {
                UpdateInvestigation();
                if (!isSpawned)
                {
                    return;
                }
            }

            AssignTransports();
            UpdateTransports();
        }

        /// <summary>
        /// Drives one investigator at a time through an InvestigateState. isSpawned is set only
        /// when a sequence ends without reporting finished. A finished sequence or an interrupted
        /// one excludes that ped and leaves the next call to pick another.
        /// </summary>
        private void UpdateInvestigation()
        {
            if (isSpawned)
            {
                return;
            }

            if (activeSequence != null)
            {
                PedStateMachine stateMachine = GetOrCreateStateMachine(currentPed);
                // The sequence counts as interrupted when the ped's machine shows another state,
                // or no machine at all because the ped is gone or dead. The ped is then excluded
                // and put in Rank2; a null ped adds handle 0.
                if (!activeSequence.IsDone && (object)stateMachine?.CurrentState != (object)activeSequence)
                {
                    excludedHandles.Add(((PoolObject)currentPed)?.Handle ?? 0);
                    pedAssignments.SetMode(currentPed, new Mode2?(Mode2.Rank2));
                    DebugUtils.Log(config, string.Format(Localization.StringTable.Bob(), (object)(((PoolObject)currentPed)?.Handle ?? 0)) + Localization.StringTable.BoC() + (stateMachine?.CurrentState?.DisplayName ?? Localization.StringTable.TextSlot104()) + Localization.StringTable.Boc());
                    currentPed = null;
                    activeSequence = null;
                    return;
                }

                if (!activeSequence.IsDone)
                {
                    return;
                }

                bool finished = activeSequence.IsFinished();
                Ped investigator = currentPed;
                pedAssignments.SetMode(investigator, new Mode2?(Mode2.Rank2));
                currentPed = null;
                activeSequence = null;
                // A finished sequence only excludes the investigator and sends it to pursue;
                // isSpawned stays false, so investigation goes on.
                if (finished)
                {
                    if ((Entity)investigator != (Entity)null)
                    {
                        excludedHandles.Add(((PoolObject)investigator).Handle);
                    }

                    StartPursuit(investigator);
                    return;
                }

                isSpawned = true;
                StartPursuit(investigator);
                DebugUtils.Log(config, Localization.StringTable.BoD());
                return;
            }

            // No sequence is running: the squad ped passing ShouldAssignPed that is nearest to the
            // origin becomes the investigator. The call returns when none qualifies.
            Ped candidate = GetSquadPeds().Where(new Func<Ped, bool>(ShouldAssignPed)).OrderBy(new Func<Ped, float>(DistanceFromOrigin)).FirstOrDefault();
            if ((Entity)candidate == (Entity)null)
            {
                return;
            }

            currentPed = candidate;
            activeSequence = new InvestigateState(candidate, config);
            pedAssignments.Assign(candidate, Mode2.Rank2, 0);
            GetOrCreateStateMachine(candidate)?.SetState(activeSequence);
            DebugUtils.Log(config, string.Format(Localization.StringTable.Bod(), (object)((PoolObject)candidate).Handle));
        }

        /// <summary>
        /// Gives every unassigned suspect task a transport job, walking a snapshot of the matching
        /// tasks.
        /// </summary>
        private void AssignTransports()
        {
            VehicleAssignmentFilter filter = new VehicleAssignmentFilter();
            filter.owner = this;
            // Per-transport capacity clamped to 1..2: a parameter of 5 gives 2, and 0 gives 1.
            filter.capacity = Math.Min(2, Math.Max(1, StepDefinitionLookup.GetIntParameter(stepDefinition, Localization.StringTable.BoE(), 2)));
            foreach (PedTask task in suspects.Where(new Func<PedTask, bool>(filter.IsUnassignedTask)).ToList())
            {
                VehicleGroup transport = null;
                foreach (VehicleGroup candidate in jobs.Where(new Func<VehicleGroup, bool>(filter.HasRoom)))
                {
                    // A job with room but no controller is taken at once, with no seat reservation
                    // at this point.
                    if (candidate.controller == null)
                    {
                        transport = candidate;
                        break;
                    }

                    // For a job with a controller, a seat is reserved first. If the controller
                    // then refuses the ped, the reservation is released and the next job is tried.
                    if (TransportSeatRegistry.Reserve(candidate.vehicle, task.targetPed, config) != VehicleSeat.None)
                    {
                        if (candidate.controller.TryAddCrewPed(task.targetPed))
                        {
                            transport = candidate;
                            break;
                        }

                        TransportSeatRegistry.Release(task.targetPed);
                    }
                }

                if (transport == null)
                {
                    // CreateTransport adds the task as a passenger itself, so only existing jobs
                    // go through AddPassenger here.
                    transport = CreateTransport(task);
                }
                else
                {
                    AddPassenger(transport, task);
                }
            }
        }

        /// <summary>
        /// Builds a new transport job for a task and registers it in jobs, then adds the task as
        /// its first member before ProcessJob runs.
        /// </summary>
        private VehicleGroup CreateTransport(PedTask task)
        {
            Interaction transportInteraction = new Interaction()
            {
                LeaderA = task.owner ?? task.primaryPed,
                LeaderB = task.targetPed,
                GangA = interaction.GangA,
                GangB = interaction.GangB,
                InteractionName = Localization.StringTable.Boe()
            };
            VehicleGroup transport = new VehicleGroup
            {
                Members = new List<PedTask>(),
                interaction = transportInteraction,
                route = new App.PhoneSettings.EncounterTracker(),
                formation = GangProfileResolver.ResolveGangProfile(interaction, stepDefinition),
                capacity = jobs.Count,
                radius = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BoF(), 15f),
                minDistance = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.Bof(), 120f),
                maxDistance = StepDefinitionLookup.GetFloatParameter(stepDefinition, Localization.StringTable.BoG(), 18f),
                passengers = StepDefinitionLookup.GetIntParameter(stepDefinition, Localization.StringTable.Bog(), 786599)
            };
            jobs.Add(transport);
            AddPassenger(transport, task);
            ProcessJob(transport);
            DebugUtils.Log(config, string.Format(Localization.StringTable.BoH(), (object)transport.capacity, (object)transport.formation.GroupName) + string.Format(Localization.StringTable.Boh(), (object)(((PoolObject)task.targetPed)?.Handle ?? 0)));
            return transport;
        }

        /// <summary>
        /// Adds a task to a transport and links the task to the transport's interaction. Null
        /// arguments or a task already in the job are ignored.
        /// </summary>
        private void AddPassenger(VehicleGroup transport, PedTask task)
        {
            if (transport == null || task == null || transport.Members.Contains(task))
            {
                return;
            }

            transport.Members.Add(task);
            task.taskInteraction = transport.interaction;
            KeepAllyInVehicle(task.targetPed);
            // A seat is reserved only when the transport's vehicle exists.
            if ((Entity)transport.vehicle != (Entity)null && transport.vehicle.Exists())
            {
                TransportSeatRegistry.Reserve(transport.vehicle, task.targetPed, config);
            }

            DebugUtils.Log(config, string.Format(Localization.StringTable.BoI(), (object)transport.capacity, (object)(((PoolObject)task.targetPed)?.Handle ?? 0)) + string.Format(Localization.StringTable.Boi(), (object)transport.Members.Count, (object)(((PoolObject)transport.vehicle)?.Handle ?? 0)));
        }

        /// <summary>
        /// Enters the arrest phase. When no suspect task is engaged and alive, the operation resets
        /// instead.
        /// </summary>
        private void BeginArrestPhase()
        {
            if (suspects.Where(new Func<PedTask, bool>(PredicateCache.Shared.IsEngagedAndLive)).ToList().Count == 0)
            {
                ResetOperation();
                return;
            }

            arrestPending = true;
            // Investigation must finish before transports. Until then the phase stays PendingAlt.
            if (!isSpawned)
            {
                phase = TaskPhase.PendingAlt;
                AdvanceInvestigation();
                return;
            }

            BeginTransportPhase();
        }

        /// <summary>
        /// Runs one investigation step.
        /// </summary>
        private void AdvanceInvestigation()
        {
            UpdateInvestigation();
            // The phase moves to Complete only once investigation has set isSpawned.
            if (!isSpawned)
            {
                return;
            }

            // Transports are assigned in the same call that sees investigation end, before the
            // phase becomes Complete.
            AssignTransports();
            phase = TaskPhase.Complete;
            DebugUtils.Log(config, Localization.StringTable.BoJ());
        }

        /// <summary>
        /// Used when investigation is already done: the phase is set to Complete before transports
        /// are assigned.
        /// </summary>
        private void BeginTransportPhase()
        {
            phase = TaskPhase.Complete;
            AssignTransports();
        }
    }
}
