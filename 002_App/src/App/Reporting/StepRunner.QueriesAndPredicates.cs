using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using InteractV.Models;
using InteractV.Runtime;
using Interactions;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
    {
        /// <summary>
        /// The scene's state machine for the ped, created on first use. Null for a missing or dead
        /// ped.
        /// </summary>
        private PedStateMachine GetStateMachine(Ped ped)
        {
            return GetOrCreateStateMachine(ped);
        }

        /// <summary>
        /// The officers on scene: the interaction's A side (leader first), living and not
        /// duplicated.
        /// </summary>
        private List<Ped> GetActivePeds()
        {
            return GetSquadPeds();
        }

        /// <summary>
        /// The officers a step can hand work to; the same squad as GetActivePeds.
        /// </summary>
        private List<Ped> GetNearbyPeds()
        {
            return GetSquadPeds();
        }

        /// <summary>
        /// The officers that may lead, board or be picked; the same squad as GetActivePeds.
        /// </summary>
        private List<Ped> GetCandidatePeds()
        {
            return GetSquadPeds();
        }

        /// <summary>
        /// Ends every pair that is still running and lets the suspects out of their hold, so a
        /// reset operation leaves no ped waiting on this runner.
        /// </summary>
        private void StopAllTasks()
        {
            // ReleaseTask marks each released pair, so a pair already released is skipped.
            foreach (PedTask task in suspects.ToList())
            {
                ReleaseTask(task, "operation reset");
            }

            foreach (Ped ped in candidatePeds)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || IsPedAssigned(ped))
                {
                    continue;
                }

                SetPedState(ped, null);
                ped.BlockPermanentEvents = false;
            }
        }

        private sealed partial class AllyHandleFilter
        {
            public int Index;
        }

        /// <summary>
        /// Reused predicates and selectors over pairs, peds and groups.
        /// </summary>
        private sealed class PredicateCache
        {
            public static readonly PredicateCache Shared = new PredicateCache();

            internal bool HasActivePedLive(PedTask task) => task.GetActivePed() != null && task.GetActivePed().Exists() && !task.GetActivePed().IsDead;
            internal int GetActivePedHandleLive(PedTask task) => task.GetActivePed().Handle;
            /// <summary>
            /// The two officers of a pair: the one holding the target and its companion. Either
            /// may be null.
            /// </summary>
            internal IEnumerable<Ped> GetPedPair(PedTask task) => new[] { task.GetActivePed(), task.companionPed };
            internal bool IsExistingPed(Ped ped) => ped != null && ped.Exists();
            internal int GetExistingPedId(Ped ped) => ped.Handle;
            internal string GetPedKey(KeyValuePair<string, PedStateMachine> entry) => entry.Key;
            internal bool IsUnavailablePed(Ped ped) => ped == null || !ped.Exists() || ped.IsDead;
            internal bool IsOnFoot(Ped ped) => !ped.IsInVehicle();
            internal bool IsOnFootAlive(Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle();
            internal bool IsUsableVehicle(Vehicle vehicle) => vehicle != null && vehicle.Exists() && !vehicle.IsDead && vehicle.IsDriveable;
            internal bool IsActiveGroupRun(global::App.Reporting.VehicleGroup group) => group != null && group.Task == Stance.Primary;
            internal bool IsActiveFlag(PedTask task) => task.isActive;
            internal bool IsCompleted(PedTask task) => task.isCompleted;
            internal bool IsNotCompleted(PedTask task) => !task.isCompleted;
            internal bool IsGroupStateFlag(PedTask task) => task.isFlagged;
            internal bool IsEngaged(PedTask task) => task.state == AllyStance.Engaged;
            internal bool IsEngagedAndActive(PedTask task) => task.state == AllyStance.Engaged && task.isActive;
            internal bool IsActiveEngaged(PedTask task) => task.isActive && task.state == AllyStance.Engaged;
            internal bool IsEngagedAndLive(PedTask task) => task.state == AllyStance.Engaged && task.targetPed != null && task.targetPed.Exists() && !task.targetPed.IsDead;
            internal bool IsEngagedAndRequested(PedTask task) => task.state == AllyStance.Engaged && task.isRequested;
            internal bool IsEngagedNotRequested(PedTask task) => task.state == AllyStance.Engaged && !task.isRequested;
            internal bool IsEngagedOrFleeing(PedTask task) => task.state == AllyStance.Engaged || task.state == AllyStance.Fleeing;
            /// <summary>
            /// A pair that has reached Engaged or one of the end states.
            /// </summary>
            internal bool IsInProgressState(PedTask task) => IsEntryFinished(task);
            internal bool IsFinishedState(PedTask task) => IsEntryFinished(task);
            internal bool IsActiveStateGroup(PedTask task) => IsEntryFinished(task);
            /// <summary>
            /// Idle pairs and pairs waiting for a new companion (FollowingAlt).
            /// </summary>
            internal bool IsIdleOrPending(PedTask task) => task.state == AllyStance.Idle || task.state == AllyStance.FollowingAlt;
            internal bool IsTargetActiveState(PedTask task) => task.isActive && !task.isCompleted && task.targetPed != null && task.targetPed.Exists() && !task.targetPed.IsDead;
            /// <summary>
            /// Pairs whose escort is following its suspect to a transport.
            /// </summary>
            internal bool IsFollowingSequence(PedTask task) => task.state == AllyStance.Fleeing && task.sequence != null && task.targetPed != null && task.targetPed.Exists();
            internal bool IsSequenceDone(PedTask task) => task.sequence != null && task.sequence.IsDone;
        }

        /// <summary>
        /// Picks a captor for a pair: a squad ped not already serving another engaged pair,
        /// nearest to the pair's target.
        /// </summary>
        private sealed class PedCandidateFilter
        {
            public PedTask task;
            public StepRunner owner;
            public HashSet<int> excludedSet;

            internal bool IsOtherEngagedTask(PedTask other)
            {
                return other != task && other.state == AllyStance.Engaged;
            }

            internal bool IsCandidatePedForTask(Ped ped)
            {
                return ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle() && !excludedSet.Contains(ped.Handle) && (task.targetPed == null || ped.Handle != task.targetPed.Handle);
            }

            /// <summary>
            /// Distance to the pair's target, or to its destination slot once the target is gone.
            /// </summary>
            internal float GetDistanceToTaskGoal(Ped ped)
            {
                return ped.Position.DistanceTo(task.targetPed != null && task.targetPed.Exists() ? task.targetPed.Position : task.destination);
            }
        }

        /// <summary>
        /// Picks a helper for a pair: a free squad ped on foot, not one of the pair's own peds,
        /// nearest to the pair's line slot.
        /// </summary>
        private sealed class FreePedFilter
        {
            public StepRunner owner;
            public PedTask task;

            internal bool IsFreeCandidate(Ped ped)
            {
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInVehicle() || owner.IsEngaged(ped))
                {
                    return false;
                }

                return ped != task.targetPed && ped != task.GetActivePed() && ped != task.owner && ped != task.companionPed;
            }

            internal float GetDistanceToTaskBase(Ped ped)
            {
                return ped.Position.DistanceTo(task.startPosition);
            }
        }

        /// <summary>
        /// Chooses the arrested pairs that still need a transport and the transports with a free
        /// place.
        /// </summary>
        private sealed class VehicleAssignmentFilter
        {
            public StepRunner owner;
            public int capacity;

            internal bool IsUnassignedTask(PedTask task)
            {
                if (!task.isActive || task.isCompleted || task.targetPed == null || !task.targetPed.Exists() || task.targetPed.IsDead)
                {
                    return false;
                }

                return !owner.jobs.Any(job => job.Members.Contains(task));
            }

            internal bool HasRoom(VehicleGroup job)
            {
                return !job.isHolding && job.Members.Count < capacity;
            }
        }

        private sealed class DriverSeatFilter
        {
            public global::App.Reporting.VehicleGroup vehicleTask;

            internal bool IsDriverOf(Ped ped)
            {
                return ped != null && ped.Exists() && vehicleTask.SeatAssignments.TryGetValue(ped.Handle, out VehicleSeat seat) && seat == VehicleSeat.Driver;
            }
        }

        private sealed class PedHandleMatcher
        {
            public Ped ped;

            internal bool IsSamePed(Ped other)
            {
                return other != null && other.Handle == ped.Handle;
            }
        }

        private sealed class NonNullPedMatcher
        {
            public Ped ped;

            internal bool IsSamePedNonNull(Ped other)
            {
                return other != null && ped != null && other.Handle == ped.Handle;
            }
        }

        private sealed class AllyHandleMatcher
        {
            public Ped ped;

            internal bool IsSameAllyPed(Ally ally)
            {
                return ally?.Ped != null && ally.Ped.Handle == ped.Handle;
            }
        }
    }
}
