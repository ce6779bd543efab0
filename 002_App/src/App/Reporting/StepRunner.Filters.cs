/*
 * Small predicate and helper classes nested in StepRunner. Each holds its comparison value in a
 * public field, so its instance method can be passed as a filter or projection over allies, ped
 * tasks, vehicle groups, vehicles, peds and state-machine entries. The field must be set before
 * the method is used. Most checks compare game handles rather than object references, and some
 * also call Exists() to reject entities that are gone. AllyStance values drive the state checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractAI;
using InteractV.Catalogs;
using InteractV.Models;
using InteractV.Runtime;
using Control = GTA.Control;

namespace App.Reporting
{
    internal sealed partial class StepRunner : IDisposable
	{
		private sealed partial class AllyHandleFilter
		{
			internal bool IsLiveTarget(Ally ally)
			{
				// Only a ped that still exists and whose handle equals Index matches, so a stale
				// ped that reuses the handle is rejected.
				return ally?.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == Index;
			}
		}
		private sealed class AllyTargetFilter
		{
			public int TargetHandle;

			internal bool IsTarget(Ally ally)
			{
				// There is no Exists() check here, so a deleted ped whose handle still equals
				// TargetHandle counts as a match.
				return ally?.Ped != null && ally.Ped.Handle == TargetHandle;
			}
		}
		private sealed class LiveAllyFilter
		{
			public int TargetHandle;

			internal bool IsLiveAlly(Ally ally)
			{
				return ally?.Ped != null && ally.Ped.Exists() && ally.Ped.Handle == TargetHandle;
			}
		}
		private sealed class OtherStateFilter
		{
			public PedTask ExcludedState;

			internal bool IsOtherState(PedTask task)
			{
				// The reference comparison skips the excluded task itself; of the remaining tasks,
				// only those in the Engaged stance pass.
				return task != ExcludedState && task.state == AllyStance.Engaged;
			}
		}
		private sealed class GroupSizeFilter
		{
			public VehicleGroup ReferenceGroup;

			internal bool IsLargerUnfinished(VehicleGroup group)
			{
				// With a reference group of 3 members, a group of 4 whose controller has not
				// finished passes. A group of 3, or one with a null controller, fails.
				return group != ReferenceGroup && group.Members.Count > ReferenceGroup.Members.Count && group.controller != null && !group.controller.HasFinished();
			}
		}
		private sealed class AllyPedFilter
		{
			public Ped TargetPed;

			internal bool IsTargetPed(Ally ally)
			{
				return ally?.Ped != null && ally.Ped.Handle == TargetPed.Handle;
			}
		}
		private sealed class PedStateFilter
		{
			public PedTask ExcludedState;
			public Ped TargetPed;

			internal bool IsOtherPedFState(PedTask task)
			{
				// All of these must hold: the task is a different one, it is Fleeing, and its
				// active ped exists and has the target's handle.
				return task != ExcludedState && task.state == AllyStance.Fleeing && task.GetActivePed() != null && task.GetActivePed().Exists() && task.GetActivePed().Handle == TargetPed.Handle;
			}
		}
		private sealed class NearbyVehicleFilter
		{
			public VehicleHash[] VehicleModels;
			public Vector3 Origin;

			internal bool IsInModelList(Vehicle vehicle)
			{
				// The model hash is cast to VehicleHash for the lookup, which is a linear search
				// of the array.
				return VehicleModels.Contains((VehicleHash)vehicle.Model.Hash);
			}

			internal float DistanceToOrigin(Vehicle vehicle)
			{
				// Returns the straight-line world distance from Origin.
				return vehicle.Position.DistanceTo(Origin);
			}
		}
		private sealed class ExcludedPedFilter
		{
			public HashSet<int> ExcludedHandles;

			internal bool IsNotExcluded(Ped ped)
			{
				return !ExcludedHandles.Contains(ped.Handle);
			}
		}
		private sealed class StateEntryFilter
		{
			public Ped TargetPed;

			internal bool MatchesStateEntry(KeyValuePair<string, PedStateMachine> entry)
			{
				return entry.Value?.Ped != null && entry.Value.Ped.Exists() && entry.Value.Ped.Handle == TargetPed.Handle;
			}
		}
		private sealed class OwnerFilter
		{
			public Ped TargetPed;

			internal bool OwnsTargetPed(PedTask task)
			{
				return task.targetPed != null && task.targetPed.Handle == TargetPed.Handle;
			}
		}
		private sealed class MountFilter
		{
			public Ped TargetPed;

			internal bool HasMountedPed(PedTask task)
			{
				// This matches on the task's owner rather than its targetPed, and the owner must
				// still exist.
				return task.owner != null && task.owner.Exists() && task.owner.Handle == TargetPed.Handle;
			}
		}
		private sealed class OwnerPedFilter
		{
			public Ped TargetPed;

			internal bool IsTargetOwner(PedTask task)
			{
				// This is the same test as OwnerFilter.OwnsTargetPed.
				return task.targetPed != null && task.targetPed.Handle == TargetPed.Handle;
			}
		}
		private sealed class CandidateAttachment
		{
			public PedTask Candidate;
			public StepRunner Owner;

			internal void Attach()
			{
				// Attach and Detach differ only in the flag they pass to HandlePaymentChoice.
				Owner.HandlePaymentChoice(Candidate, true);
			}

			internal void Detach()
			{
				Owner.HandlePaymentChoice(Candidate, false);
			}

			internal bool IsCandidate(PedTask task)
			{
				// Owner.bystanderPed must be non-null, or reading its Handle throws.
				return task != Candidate && task.state == AllyStance.Cover && task.companionPed != null && task.companionPed.Handle == Owner.bystanderPed.Handle;
			}
		}
		private sealed class BlipFilter
		{
			public Ped TargetPed;

			internal bool IsTargetBlip(PedTask task)
			{
				// Unlike OwnerFilter, this also requires the task's target ped to still exist.
				return task.targetPed != null && task.targetPed.Exists() && task.targetPed.Handle == TargetPed.Handle;
			}
		}
		private enum TaskPhase
		{
			Unassigned,
			UnassignedAlt,
			Pending,
			PendingAlt,
			Complete,
			CompleteAlt
		}
		private enum AllyStance
		{
			Idle,
			IdleAlt,
			Patrol,
			PatrolAlt,
			Guard,
			Cover,
			Following,
			FollowingAlt,
			Engaged,
			EngagedAlt,
			Waiting,
			Fleeing,
			Wandering,
			WanderingAlt,
			Sitting,
			SittingAlt,
			Dead
		}
		private enum AllyRank
		{
			Low,
			LowAlt,
			Medium,
			MediumAlt,
			High
		}
	}
}
