/*
 * Drives the scripted confrontation and reaction steps for a list of suspect entries held by
 * StepRunner, moving ped state machines from one state to the next. UpdateState picks a random
 * subset of idle suspects into a queue and runs them one at a time through a shout, a reply, a
 * melee approach, a pursuit and a release, advancing at most one stage per call and returning
 * early while speech or a state is still running. TryQueuePed and AdvanceTargetAssignment form a
 * second queue: peds that raise the shout event are paired with a follower ally that can be
 * removed, and each pairing counts against a per-handle attempt limit. Other members lock a single
 * target handle, build primary and bystander assignments, stagger start times and finally switch
 * every ped into pursuit. Shared fields such as currentBrawl, pendingBrawls, pendingPeds,
 * ignoredHandles, attemptCounts and lockedHandle carry progress between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActionDispatch;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        /// <summary>
        /// Steps the one-at-a-time confrontation queue, doing at most one stage of work per call,
        /// so it must be called repeatedly until finisherReady becomes true.
        /// </summary>
        private void UpdateState()
        {
            // Runs only in the UnassignedAlt phase, before the finisher is ready, and only once
            // AreAllEntriesDone reports no idle suspect still waiting on a living, unassigned
            // target.
            if (!(phase == TaskPhase.UnassignedAlt) || (finisherReady || !AreAllEntriesDone()))
            {
                return;
            }
            // First pass only: decide once which idle suspects take part, so later calls only
            // drain the queue.
            if (!hasInitialized)
            {
                hasInitialized = true;
                // Percent chance that each idle suspect is selected, clamped to 0..100 with a
                // default of 35; a configured 150 becomes 100 (every idle suspect), and -5 becomes
                // 0 (none).
                int num = System.Math.Max(0, System.Math.Min(100, StepDefinitionLookup.GetIntParameter(stepDefinition, StringTable.TextSlot6767(), 35)));
                enabledTaskTypes = LoadTaskTypes();
                // Suspects are visited in RollChance order, so the queue order follows that key
                // rather than list order.
                foreach (PedTask task in suspects.Where((PedTask xcs) => xcs.state == AllyStance.Idle).OrderBy(new System.Func<PedTask, double>(RollChance)))
                {
                    task.isFlagged = true;
                    // random.Next(100) yields 0..99, so with num 35 the values 0..34 pass, which
                    // is 35 of the 100 outcomes.
                    task.isSettled = random.Next(100) < num;
                    if (task.isSettled)
                    {
                        pendingBrawls.Enqueue(task);
                    }
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6768(), task.targetPed?.Handle ?? 0) + string.Format(StringTable.TextSlot6769(), task.isSettled, num));
                }
                // Nothing was selected, so the step is finished at once and later calls return at
                // the guard above.
                if (pendingBrawls.Count == 0)
                {
                    finisherReady = true;
                    InteractV.Helpers.DebugUtils.Log(config, StringTable.TextSlot6770());
                    return;
                }
            }
            // No confrontation in progress: pull entries until one shout is actually heard,
            // discarding entries that fail on the way.
            if (currentBrawl == null)
            {
                while (pendingBrawls.Count > 0)
                {
                    PedTask nextTask = pendingBrawls.Dequeue();
                    // Entries whose pair became invalid, that left the idle state, or that have no
                    // condition are dropped without being requeued.
                    if (IsPairValid(nextTask) && nextTask.state == AllyStance.Idle && nextTask.condition != null)
                    {
                        currentBrawl = nextTask;
                        nextTask.handler = AllyRank.LowAlt;
                        // The same event name that TryShout uses is the one TryQueuePed listens
                        // for; TryQueuePed skips the shouting target while the handler is still
                        // LowAlt.
                        if (nextTask.condition.TryShout(StringTable.TextSlot1098()))
                        {
                            bool prop = Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, nextTask.targetPed.Handle);
                            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6771(), nextTask.targetPed.Handle) + string.Format(StringTable.TextSlot6772(), nextTask.GetActivePed().Handle, prop));
                            // While the target's speech plays, the entry stays current in LowAlt
                            // and the next call resumes in the switch below.
                            if (prop)
                            {
                                return;
                            }
                            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6773(), nextTask.targetPed.Handle) + StringTable.TextSlot6774());
                            // The shout gave no audible speech, so ReleaseEntry clears
                            // currentBrawl and the loop goes on with the next queued entry.
                            ReleaseEntry(nextTask, StringTable.TextSlot6775());
                        }
                        else
                        {
                            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6773(), nextTask.targetPed?.Handle ?? 0) + StringTable.TextSlot6776());
                            currentBrawl = null;
                        }
                    }
                }
                // Reached only when the queue has been emptied without any shout being heard, so
                // the step ends.
                finisherReady = true;
                return;
            }
            PedTask entry = currentBrawl;
            // Target or partner became invalid mid-sequence; releasing lets the next call pick a
            // new entry from the queue.
            if (!IsPairValid(entry))
            {
                ReleaseEntry(entry, StringTable.TextSlot6730());
                return;
            }
            switch (entry.handler)
            {
                // Stage after the shout: wait for the target to finish talking, then have the
                // active ped reply.
                case AllyRank.LowAlt:
                    if (!Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, entry.targetPed.Handle))
                    {
                        PedSpeech.PlaySpeech(entry.GetActivePed(), StringTable.TextSlot6777(), StringTable.TextSlot1102());
                        bool prop2 = Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, entry.GetActivePed().Handle);
                        InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6778(), entry.GetActivePed().Handle) + string.Format(StringTable.TextSlot6779(), entry.targetPed.Handle, prop2));
                        // If the reply produced no speech, the entry is released instead of
                        // waiting for speech that will never end.
                        if (!prop2)
                        {
                            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6780(), entry.GetActivePed().Handle) + StringTable.TextSlot6781());
                            ReleaseEntry(entry, StringTable.TextSlot6782());
                        }
                        else
                        {
                            entry.handler = AllyRank.Medium;
                        }
                    }
                    break;
                // Wait for the reply to finish, then put the active ped into a melee approach of a
                // randomly chosen kind.
                case AllyRank.Medium:
                    if (!Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, entry.GetActivePed().Handle))
                    {
                        // random.Next(Length) is uniform over the array, so a kind listed twice in
                        // the configuration is picked twice as often.
                        MeleeApproachState.InteractionKind kind = enabledTaskTypes[random.Next(enabledTaskTypes.Length)];
                        entry.condition.SetStatusOverride(StringTable.TextSlot6783());
                        entry.pedGroup = new MeleeApproachState(entry.GetActivePed(), 0, entry.targetPed, config, kind);
                        entry.handler = AllyRank.MediumAlt;
                        InteractV.Runtime.PedStateMachine pedStateMachine = GetStateMachine(entry.GetActivePed());
                        // The running state is marked done before the new one is set, so the state
                        // machine does not keep the old state alive.
                        if (pedStateMachine?.CurrentState != null)
                        {
                            pedStateMachine.CurrentState.IsDone = true;
                        }
                        pedStateMachine?.SetState(entry.pedGroup);
                        InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6784(), entry.GetActivePed().Handle) + string.Format(StringTable.TextSlot6785(), entry.targetPed.Handle, FindTaskTypeName(kind)) + StringTable.TextSlot6786());
                    }
                    break;
                // Wait while the approach state is still the current, unfinished state of the
                // active ped's machine; a missing machine or a replaced state also ends the wait.
                case AllyRank.MediumAlt:
                    {
                        InteractV.Runtime.PedStateMachine pedStateMachine2 = GetStateMachine(entry.GetActivePed());
                        if (pedStateMachine2 != null && pedStateMachine2.CurrentState == entry.pedGroup && !entry.pedGroup.IsDone)
                        {
                            break;
                        }
                        entry.condition.ClearStatusOverride();
                        entry.handler = AllyRank.High;
                        StartEngagement(entry.GetActivePed(), entry.targetPed);
                        InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6787(), entry.targetPed.Handle) + string.Format(StringTable.TextSlot6788(), entry.pedGroup?.IsDone ?? false) + string.Format(StringTable.TextSlot6789(), entry.pedGroup?.IsCompleted ?? false) + StringTable.TextSlot6790());
                        break;
                    }
                // Release only once the target is neither ragdolled nor getting up and its
                // condition reports arrival; until then the entry stays current.
                case AllyRank.High:
                    if (!(entry.targetPed.IsRagdoll || Function.Call<bool>(Hash.IS_PED_GETTING_UP, entry.targetPed.Handle)) && entry.condition?.IsArrived == true)
                    {
                        ReleaseEntry(entry, StringTable.TextSlot6791());
                    }
                    break;
            }
        }

        /// <summary>
        /// Ends the current confrontation: accepts a null entry, resets its handler to Low, clears
        /// currentBrawl, and marks the finisher ready when no queued entries remain.
        /// </summary>
        private void ReleaseEntry(PedTask act, string reason)
        {
            act?.condition?.ClearStatusOverride();
            if (act != null)
            {
                act.handler = AllyRank.Low;
            }
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6792(), act?.targetPed?.Handle ?? 0) + string.Format(StringTable.TextSlot6793(), act?.GetActivePed()?.Handle ?? 0, reason));
            currentBrawl = null;
            if (pendingBrawls.Count == 0)
            {
                finisherReady = true;
            }
        }

        /// <summary>
        /// Queues a ped for pairing with a follower ally when it raises the shout event; the queue
        /// is drained one ped per call by AdvanceTargetAssignment.
        /// </summary>
        private void TryQueuePed(GTA.Ped ped, string eventName)
        {
            // Only the shout event counts, compared ordinal and case-insensitively, so other event
            // names are ignored.
            if (!string.Equals(eventName, StringTable.TextSlot1098(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (ped == null || !ped.Exists() || ped.IsDead)
            {
                return;
            }
            // Skips the shouting target of the current confrontation while its own shout is still
            // in the LowAlt stage.
            if (currentBrawl != null && currentBrawl.targetPed != null && currentBrawl.targetPed.Handle == ped.Handle && currentBrawl.handler == AllyRank.LowAlt)
            {
                return;
            }
            // ignoredHandles holds the handles already queued, so repeated events for one ped add
            // it only once.
            if (this.IsHandleOnCooldown(ped.Handle) || ignoredHandles.Contains(ped.Handle) || (assistantPed != null && assistantPed.Exists() && assistantPed.Handle == ped.Handle))
            {
                return;
            }
            pendingPeds.Enqueue(ped);
            ignoredHandles.Add(ped.Handle);
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6794(), ped.Handle) + StringTable.TextSlot6795());
        }

        /// <summary>
        /// Runs the pairing queue: while a pairing is active it only waits and then tears it down;
        /// otherwise it starts at most one new pairing per call.
        /// </summary>
        private void AdvanceTargetAssignment()
        {
            if (activeTask != null)
            {
                InteractV.Runtime.PedStateMachine pedStateMachine = GetStateMachine(targetPed);
                // Still running on the ally's machine and not done, so nothing changes this call.
                if (pedStateMachine != null && pedStateMachine.CurrentState == activeTask && !activeTask.IsDone)
                {
                    return;
                }
                int handle = assistantPed?.Handle ?? 0;
                if (handle != 0)
                {
                    // Each finished pairing adds one attempt for the queued ped's handle;
                    // IsHandleOnCooldown compares this count with the configured limit.
                    attemptCounts.TryGetValue(handle, out var value);
                    attemptCounts[handle] = value + 1;
                }
                FindEntryForPed(assistantPed)?.condition?.ClearStatusOverride();
                if (pedStateMachine != null && leaderAgent != null)
                {
                    // Restores the follow state that was cloned when the pairing started, putting
                    // the ally back into following.
                    pedStateMachine.SetState(leaderAgent);
                }
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6796(), targetPed?.Handle ?? 0) + string.Format(StringTable.TextSlot6797(), handle, activeTask.IsDone));
                activeTask = null;
                targetPed = null;
                assistantPed = null;
                leaderAgent = null;
                return;
            }
            if (pendingPeds.Count == 0)
            {
                return;
            }
            GTA.Ped ped = pendingPeds.Dequeue();
            if (ped != null)
            {
                // Removing the handle here allows the same ped to be queued again by a later
                // event, even when this pairing fails below.
                ignoredHandles.Remove(ped.Handle);
            }
            if (ped == null || !ped.Exists() || ped.IsDead || this.IsHandleOnCooldown(ped.Handle))
            {
                return;
            }
            GTA.Ped allyPed = null;
            AllyFollowState followState = null;
            // Takes the first nearby living ped whose current state is a follow state that allows
            // removal; the search order is that of GetNearbyPeds.
            foreach (GTA.Ped item in GetNearbyPeds())
            {
                if (!(item == null) && item.Exists() && !item.IsDead && this.GetStateMachine(item)?.CurrentState is AllyFollowState candidateState && candidateState.CanBeRemoved)
                {
                    allyPed = item;
                    followState = candidateState;
                    break;
                }
            }
            if (allyPed == null)
            {
                // No free ally: the dequeued ped is dropped and not requeued, but it has not used
                // an attempt.
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6798(), ped.Handle) + StringTable.TextSlot6799());
                return;
            }
            FindEntryForPed(ped)?.condition?.SetStatusOverride(StringTable.TextSlot6800());
            targetPed = allyPed;
            assistantPed = ped;
            // The clone is taken before the original follow state is marked done, and that clone
            // is what the teardown branch restores.
            leaderAgent = followState.Clone();
            activeTask = new BystanderReaction(allyPed, 0, ped, config, false);
            followState.IsDone = true;
            GetStateMachine(allyPed)?.SetState(activeTask);
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6801(), allyPed.Handle) + string.Format(StringTable.TextSlot6802(), ped.Handle) + string.Format(StringTable.TextSlot6803(), StepDefinitionLookup.GetIntParameter(stepDefinition, StringTable.TextSlot6804(), 1)));
        }

        /// <summary>
        /// With a limit of 1 (the default), a handle that has one finished pairing is on cooldown;
        /// a limit of 0 or below puts every handle on cooldown.
        /// </summary>
        private bool IsHandleOnCooldown(int pedHandle)
        {
            int num = System.Math.Max(0, StepDefinitionLookup.GetIntParameter(stepDefinition, StringTable.TextSlot6804(), 1));
            return num == 0 || (attemptCounts.TryGetValue(pedHandle, out var value) && value >= num);
        }

        /// <summary>
        /// Parses the comma-separated list of approach kinds from the step definition, trimming
        /// each name and looking it up in roleByName.
        /// </summary>
        private MeleeApproachState.InteractionKind[] LoadTaskTypes()
        {
            string[] array = (StepDefinitionLookup.GetStringParameter(stepDefinition, StringTable.TextSlot6805(), StringTable.TextSlot6806()) ?? string.Empty).Split(',');
            List<MeleeApproachState.InteractionKind> list = new List<MeleeApproachState.InteractionKind>();
            foreach (string text in array)
            {
                string key = text.Trim();
                if (!roleByName.TryGetValue(key, out var value))
                {
                    InteractV.Helpers.DebugUtils.Log(config, StringTable.TextSlot6807() + key + StringTable.TextSlot748());
                }
                else if (MeleeApproachState.IsReversedKind(value) || MeleeApproachState.GetProfileKind(value) != 0 || MeleeApproachState.GetOutcomeFor(value) != MeleeApproachState.CompletionMode.Mode1)
                {
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6808(), value) + StringTable.TextSlot6809());
                }
                else
                {
                    list.Add(value);
                }
            }
            // Duplicates are kept, which weights the random pick; when nothing survives the
            // filters, emptyTaskTypes is returned.
            return (list.Count <= 0) ? emptyTaskTypes : list.ToArray();
        }

        /// <summary>
        /// Reverse lookup for logging: returns the first name in roleByName enumeration order that
        /// maps to the kind, or a fallback string.
        /// </summary>
        private static string FindTaskTypeName(MeleeApproachState.InteractionKind value)
        {
            foreach (KeyValuePair<string, MeleeApproachState.InteractionKind> item in roleByName)
            {
                if (item.Value == value)
                {
                    return item.Key;
                }
            }
            return StringTable.TextSlot1103();
        }

        /// <summary>
        /// Finds the suspect entry whose targetPed equals the ped, returning null for a null ped or
        /// when there is no match.
        /// </summary>
        private PedTask FindEntryForPed(GTA.Ped actor)
        {
            return (actor == null) ? null : this.suspects.FirstOrDefault((PedTask xcs) => xcs.targetPed == actor);
        }

        private bool AreAllEntriesDone()
        {
            // An entry counts as done when it is completed, not idle, has no living target, has an
            // assigned target, or its condition has arrived. An empty suspect list counts as done.
            foreach (PedTask entryRow in this.suspects)
            {
                if (entryRow.isCompleted || entryRow.state != AllyStance.Idle || entryRow.targetPed == null || !entryRow.targetPed.Exists() || entryRow.targetPed.IsDead || this.assignedHandles.Contains(entryRow.targetPed.Handle) || entryRow.condition?.IsArrived == true)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs once, guarded by isCooldown, and gives each suspect with a living target a slot
        /// index and a randomized start time.
        /// </summary>
        private void PrepareSchedule()
        {
            if (isCooldown)
            {
                return;
            }
            isCooldown = true;
            List<PedTask> list = this.suspects.Where((PedTask xcs) => xcs.targetPed != null && xcs.targetPed.Exists() && !xcs.targetPed.IsDead).OrderBy(new System.Func<PedTask, double>(this.RollPriority)).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                list[i].attempts = i;
                // The window grows with the slot; random.Next excludes its upper bound, so slot 0
                // waits 400..799, slot 1 waits 1300..1899 and slot 2 waits 2200..2999 added to
                // GameTime.
                int prop = random.Next(400 + i * 900, 800 + i * 1100);
                list[i].retries = Game.GameTime + prop;
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6810(), list[i].targetPed.Handle, i, prop, list[i].retries));
            }
        }

        /// <summary>
        /// Returns false with a countdown prompt until the scheduled time; a retries value of 0 or
        /// less means no scheduled wait, and a true result reports the slot index in the prompt.
        /// </summary>
        private bool TryGetScheduleTime(PedTask item, out string prompt)
        {
            prompt = StringTable.TextSlot6811();
            if (item == null || item.targetPed == null)
            {
                return false;
            }
            if (item.retries > 0 && Game.GameTime < item.retries)
            {
                prompt = string.Format(StringTable.TextSlot6812(), item.retries - Game.GameTime);
                return false;
            }
            prompt = string.Format(StringTable.TextSlot6813(), item.attempts);
            return true;
        }

        /// <summary>
        /// Returns false as soon as an entry that is not completed is in the Idle or IdleAlt state;
        /// an empty list yields true.
        /// </summary>
        private bool HasNoPendingEntries()
        {
            foreach (PedTask entryRow in this.suspects)
            {
                if (!entryRow.isCompleted && entryRow.state != AllyStance.Sitting && entryRow.state != AllyStance.Waiting && entryRow.state != AllyStance.WanderingAlt && entryRow.state != AllyStance.SittingAlt && (entryRow.state == AllyStance.Idle || entryRow.state == AllyStance.IdleAlt))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The string getters below read named step parameters with defaults; ScenarioName and
        /// ScenarioTag are requested as animation dictionaries in Cleanup.
        /// </summary>
        private string ScenarioName()
        {
            return StepDefinitionLookup.GetStringParameter(stepDefinition, StringTable.TextSlot6814(), StringTable.TextSlot6815());
        }

        private string ScenarioGroup()
        {
            return StepDefinitionLookup.GetStringParameter(stepDefinition, StringTable.TextSlot6816(), StringTable.TextSlot6817());
        }

        private string ScenarioTag()
        {
            return StepDefinitionLookup.GetStringParameter(stepDefinition, StringTable.TextSlot6818(), StringTable.TextSlot6819());
        }

        private string ScenarioLabel()
        {
            return StepDefinitionLookup.GetStringParameter(stepDefinition, StringTable.TextSlot6820(), StringTable.TextSlot6821());
        }

        private string ScenarioNote()
        {
            return StepDefinitionLookup.GetStringParameter(stepDefinition, StringTable.TextSlot6822(), StringTable.TextSlot6823());
        }

        private string ScenarioKind()
        {
            return StepDefinitionLookup.GetStringParameter(stepDefinition, StringTable.TextSlot6824(), StringTable.TextSlot6825());
        }

        /// <summary>
        /// Keeps a single target lock in lockedHandle, where 0 means no lock; in the final phase
        /// every claim succeeds without touching the lock.
        /// </summary>
        private bool TryClaimTarget(PedTask act)
        {
            if (isFinalPhase)
            {
                return true;
            }
            if (act.targetPed != null && act.targetPed.Exists() && lockedHandle == act.targetPed.Handle)
            {
                return true;
            }
            if (lockedHandle != 0)
            {
                // Another target holds the lock: the entry that IsTargetHandle selects keeps it
                // unless that entry is in a finished state per IsEntryFinished.
                PedTask holder = suspects.FirstOrDefault(new System.Func<PedTask, bool>(IsTargetHandle));
                if (holder != null && !IsEntryFinished(holder))
                {
                    return false;
                }
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6826(), lockedHandle) + StringTable.TextSlot6827());
                // A missing or finished holder leaves a stale lock, which is cleared before the
                // new claim.
                lockedHandle = 0;
            }
            // Expects act.targetPed to be non-null here; a successful new claim also calls
            // AssignNearbyPeds for the claiming entry's active ped.
            lockedHandle = act.targetPed.Handle;
            AssignNearbyPeds(act.GetActivePed());
            return true;
        }

        /// <summary>
        /// Clears the lock only when this entry's target holds it, so releasing another entry
        /// leaves the lock in place.
        /// </summary>
        private void ReleaseTarget(PedTask act)
        {
            if (act.targetPed == null || lockedHandle != act.targetPed.Handle)
            {
                return;
            }
            lockedHandle = 0;
        }

        /// <summary>
        /// Builds role assignments once while anchorPed2 is alive, using the given entry's owner as
        /// the anchor.
        /// </summary>
        private void AssignTeam(PedTask act)
        {
            if (anchorPed2 != null && anchorPed2.Exists())
            {
                return;
            }
            if (act.owner == null || !act.owner.Exists())
            {
                return;
            }
            anchorPed2 = act.owner;
            isFinalPhase = false;
            // Handles of living owners across all suspects, which are kept out of the candidate
            // list.
            HashSet<int> excludedHandles = new HashSet<int>(suspects.Where((PedTask xcs) => xcs.owner != null && xcs.owner.Exists() && !xcs.owner.IsDead).Select((PedTask xcs) => xcs.owner.Handle));
            List<Ped> list = GetNearbyPeds().Where((Ped xcs) => xcs != null && xcs.Exists() && !xcs.IsDead && !excludedHandles.Contains(xcs.Handle)).OrderBy((Ped xcs) => xcs.Position.DistanceTo(act.owner.Position)).ToList();
            int num = suspects.Count((PedTask xcs) => xcs.isSettled);
            // Living, non-fleeing candidate peds, plus one when a ped is reserved.
            int num2 = candidatePeds.Count((Ped xcs) => xcs != null && xcs.Exists() && !xcs.IsDead && !xcs.IsFleeing) + (hasReservedPed ? 1 : 0);
            // Final-phase case: with, for example, 2 settled entries, 3 living owners and 3
            // available candidates, 3 >= 3 holds and every owner becomes its own entry's primary.
            if (num >= 2 && excludedHandles.Count >= num2)
            {
                isFinalPhase = true;
                hasBackup = true;
                primaryPed = list.FirstOrDefault();
                bystanderPed = null;
                // Only entries without a primaryPed are filled, so earlier assignments are left as
                // they are.
                foreach (PedTask task in suspects.Where((PedTask xcs) => xcs.primaryPed == null))
                {
                    task.primaryPed = task.owner;
                    pedAssignments.Assign(task.primaryPed, Mode2.Rank1, task.targetPed?.Handle ?? 0);
                }
                if (primaryPed != null)
                {
                    pedAssignments.Assign(primaryPed, Mode2.Rank0Alt, 0);
                }
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6828(), num) + string.Format(StringTable.TextSlot6829(), num2, list.Count) + string.Format(StringTable.TextSlot6830(), primaryPed?.Handle ?? 0));
                return;
            }
            // Normal case: nearby peds other than this owner, sorted by distance to the target;
            // with no target every key is float.MaxValue, and OrderBy keeps the original order.
            List<Ped> list2 = GetNearbyPeds().Where((Ped xcs) => xcs != null && xcs.Exists() && !xcs.IsDead && xcs != act.owner).OrderBy((Ped xcs) => act.targetPed != null ? xcs.Position.DistanceTo(act.targetPed.Position) : float.MaxValue).ToList();
            // Zero peds gives no helpers, one gives only a primary, and two or more give a primary
            // plus a bystander, with hasBackup set only for that case.
            switch (list2.Count)
            {
                case 1:
                    primaryPed = list2[0];
                    bystanderPed = null;
                    hasBackup = false;
                    break;
                case 0:
                    primaryPed = null;
                    bystanderPed = null;
                    hasBackup = false;
                    break;
                default:
                    primaryPed = list2[0];
                    bystanderPed = list2[1];
                    hasBackup = true;
                    break;
            }
            pedAssignments.Assign(anchorPed2, Mode2.Rank1, act.targetPed?.Handle ?? 0);
            if (primaryPed != null)
            {
                pedAssignments.Assign(primaryPed, Mode2.Rank0Alt, 0);
            }
            if (bystanderPed != null)
            {
                pedAssignments.Assign(bystanderPed, Mode2.Rank1Alt, 0);
            }
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6831(), anchorPed2.Handle) + string.Format(StringTable.TextSlot6832(), primaryPed?.Handle ?? 0) + string.Format(StringTable.TextSlot6833(), bystanderPed?.Handle ?? 0) + string.Format(StringTable.TextSlot6834(), list2.Count, hasBackup));
        }

        /// <summary>
        /// The bystander must be alive, and at least one suspect must satisfy IsHoldingTarget.
        /// </summary>
        private bool IsSecondaryStillValid()
        {
            if (bystanderPed == null || !bystanderPed.Exists() || bystanderPed.IsDead)
            {
                return false;
            }
            return this.suspects.Any(IsHoldingTarget);
        }

        /// <summary>
        /// Returns true when any entry is marked completed, and false for an empty list.
        /// </summary>
        private bool HasLockedEntry()
        {
            foreach (PedTask item in this.suspects)
            {
                if (item.isCompleted)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The five states listed count as finished; every other state, including Idle, does not.
        /// </summary>
        private static bool IsEntryFinished(PedTask act)
        {
            return act.state == AllyStance.Engaged || act.state == AllyStance.Waiting || act.state == AllyStance.Sitting || act.state == AllyStance.WanderingAlt || act.state == AllyStance.SittingAlt;
        }

        /// <summary>
        /// A ped without a state machine counts as done, so callers do not wait on it.
        /// </summary>
        private bool IsPedStateDone(GTA.Ped ped)
        {
            InteractV.Runtime.PedStateMachine pedStateMachine = GetStateMachine(ped);
            if (pedStateMachine == null)
            {
                return true;
            }
            return pedStateMachine.IsStateDone();
        }

        /// <summary>
        /// Runs once, guarded by isActive, and switches every suspect's active ped and every other
        /// nearby ped into pursuit.
        /// </summary>
        private void Cleanup()
        {
            if (isActive)
            {
                return;
            }
            isActive = true;
            Function.Call(Hash.REQUEST_ANIM_DICT, ScenarioName());
            Function.Call(Hash.REQUEST_ANIM_DICT, ScenarioTag());
            foreach (PedTask item in suspects)
            {
                // Peds that are already pursuing are left alone, so their running pursuit state is
                // not replaced.
                if (!(GetStateMachine(item.GetActivePed())?.CurrentState is PursueTargetState))
                {
                    StartEngagement(item.GetActivePed(), item.targetPed);
                }
            }
            // Handles of suspects' active peds, so the loop below does not engage them a second
            // time.
            HashSet<int> hashSet = new HashSet<int>(suspects.Where((PedTask xcs) => xcs.GetActivePed() != null).Select((PedTask xcs) => xcs.GetActivePed().Handle));
            foreach (GTA.Ped referencePed in GetNearbyPeds())
            {
                if (referencePed == null || !referencePed.Exists() || hashSet.Contains(referencePed.Handle))
                {
                    continue;
                }
                // Each other nearby ped chases the living candidate closest to it; with no
                // candidates the target is null and StartEngagement does nothing.
                GTA.Ped ped = candidatePeds.Where((GTA.Ped xcs) => xcs != null && xcs.Exists() && !xcs.IsDead).OrderBy((GTA.Ped xcs) => xcs.Position.DistanceTo(referencePed.Position)).FirstOrDefault();
                StartEngagement(referencePed, ped);
            }
            InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.TextSlot6835(), GetNearbyPeds().Count, candidatePeds.Count) + StringTable.TextSlot6836() + string.Join(StringTable.TextSlot355(), suspects.OrderBy((PedTask xcs) => xcs.retries).Select((PedTask xcs) => string.Format(StringTable.TextSlot6837(), xcs.targetPed?.Handle ?? 0, xcs.state))));
        }

        /// <summary>
        /// Puts the suspect into a PursueTargetState aimed at the given ped; the suspect must be
        /// alive and present, while the target only needs to exist.
        /// </summary>
        private void StartEngagement(GTA.Ped suspect, GTA.Ped cop)
        {
            if (suspect == null || !suspect.Exists() || suspect.IsDead)
            {
                return;
            }
            if (cop == null || !cop.Exists())
            {
                return;
            }
            PursueTargetState h = new PursueTargetState(suspect, 600000, cop, config, null, null, InteractV.Helpers.TacticalConfig.CopAggressive, true);
            // The candidate list is passed as blocking peds, and the state is set only when the
            // suspect has a state machine.
            h.SetBlockingPeds(candidatePeds);
            GetStateMachine(suspect)?.SetState(h);
        }
    }
}
