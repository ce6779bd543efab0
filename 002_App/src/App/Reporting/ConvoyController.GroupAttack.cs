/*
 * Runs a gang group assault that a leader ped directs. While a recruit sequence is running,
 * followers near a recruit center are sent into combat against a target, handed prop work through
 * GangInteractState tasks, or one of them is made to hold the target hostage. Otherwise, followers
 * walk toward the point the player free-aims at. Start sets up the sequence, UpdateEngagement is
 * the per-tick entry that hands off to ActionFilter while IsRecruiting holds, and Stop tears
 * everything down. The methods share handle sets for combatants, workers and finished peds, plus
 * MaxRetries, RetryCount and PathDirector for the hostage taker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Hostage;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Interactions;
using Interactions2;
using Localization;
using Support;

namespace App.Reporting
{
    internal sealed partial class ConvoyController
	{
		/// <summary>
		/// True while a threat is active or a recruit sequence is running.
		/// </summary>
		public bool IsActive2()
		{
			return IsThreatActive() || IsRecruiting;
		}

		/// <summary>
		/// Both out values are set even when null is returned. A ped with no gang gets no search,
		/// and peds already in nearbyPeds are never candidates.
		/// </summary>
		private Ped FindNearestHostile(Ped ped, out GangId hostileGang, out GangId ownGang)
		{
			hostileGang = GangId.None;
			ownGang = GetPedGangOrDefault(ped);
			bool hasNoGang = ownGang == GangId.None;
			Ped result;
			if (hasNoGang)
			{
				result = null;
			}
			else
			{
				Ped nearest = null;
				// Seeding the best distance with the query radius means only candidates strictly
				// closer than 90 can win, and on a tie the earlier candidate is kept.
				float nearestDistance = 90f;
				TerritoryEngine active = TerritoryEngine.Active;
				foreach (Ped candidate in PedQuery.GetNearbyPeds(ped.Position, 90f))
				{
					bool skip = candidate == null || !candidate.Exists() || candidate.IsDead || candidate.IsPlayer || candidate.IsInVehicle() || nearbyPeds.Contains(candidate);
					if (!skip)
					{
						GangId gangId = PedQuery.GetGangId(config, candidate);
						bool ignoredGang = gangId == GangId.None || gangId == GangId.Civil || gangId == ownGang;
						if (!ignoredGang)
						{
							// With no active TerritoryEngine, no gang counts as allied.
							bool allied = active != null && active.AreAllied(ownGang, gangId);
							if (!allied)
							{
								float distance = candidate.Position.DistanceTo(ped.Position);
								bool closer = distance < nearestDistance;
								if (closer)
								{
									nearestDistance = distance;
									nearest = candidate;
									hostileGang = gangId;
								}
							}
						}
					}
				}
				result = nearest;
			}
			return result;
		}

		private bool IsAvailable(Ped ped)
		{
			return ped != null && ped.Exists() && !ped.IsDead && !ped.IsInVehicle() && !IsPedBusy(ped) && !IsAlreadyAllied(ped) && !IsPedInvolvedInAmbush(ped);
		}

		/// <summary>
		/// Clears the ped's handle state and group membership before the new state is set, so the
		/// old follow behaviour does not compete with it. Recording the handle in TrackedHandles
		/// makes UpdateEngagement skip this ped afterwards.
		/// </summary>
		private void AssignState(Ped ped, StateBase state)
		{
			this.ClearHandleState(ped.Handle);
			this.ReleaseFromGroup(ped);
			TrackedHandles.Add(ped.Handle);
			ExcludedHandles.Add(ped.Handle);
			FollowerActive[ped.Handle] = false;
			// Only a GoToPositionState re-arms the ped and sets its combat mode to Open.
			bool isGoToPosition = state is GoToPositionState;
			if (isGoToPosition)
			{
				this.RestoreWeapon(ped);
				followerData[ped.Handle] = CombatMode.Open;
			}
			this.GetOrCreateStateMachine(ped).SetState(state);
			DebugUtils.Log(config, string.Format(StringTable.BFq(), ped.Handle, (state != null) ? state.GetType().Name : StringTable.TextSlot104()));
		}

		private void ReleaseFromGroup(Ped ped)
		{
			GroupFormationUtils.SetNeverLeavesGroup(ped, false);
			GroupFormationUtils.RemoveMember(Group, ped);
		}

		/// <summary>
		/// ClearScatter runs first so a finished hostage taker can rejoin the leader before
		/// anything else. The robbery-witness check runs only outside a recruit sequence, and
		/// inside one all work is delegated to ActionFilter.
		/// </summary>
		private void UpdateEngagement(Ped leader)
		{
			this.ClearScatter(leader);
			if (!IsRecruiting)
			{
				this.CheckRobberyWitness(leader);
			}
			if (IsRecruiting)
			{
				this.ActionFilter(leader);
				return;
			}
			Vector3 aimPoint;
			// With no followers, or while the player is not free-aiming, there is nothing to
			// redirect.
			if (nearbyPeds.Count == 0 || !TryGetAimPoint(leader, out aimPoint))
			{
				return;
			}
			foreach (Ped follower in nearbyPeds)
			{
				if (follower == null || !follower.Exists() || follower.IsDead || follower.IsInVehicle() || TrackedHandles.Contains(follower.Handle) || IsPedBusy(follower) || IsAlreadyAllied(follower) || IsPedInvolvedInAmbush(follower) || this.HasCommand(follower))
				{
					continue;
				}
				PedStateMachine machine = this.GetOrCreateStateMachine(follower);
				GoToLocationState goTo = machine.CurrentState as GoToLocationState;
				// A follower already walking keeps its state and only gets the new aim point as
				// its destination.
				if (goTo != null && !goTo.IsDone)
				{
					goTo.SetDestination(aimPoint);
				}
				else if (!follower.IsInCombat && !follower.IsInMeleeCombat && !follower.IsShooting)
				{
					// Followers already fighting are left alone. Idle ones are re-armed and given
					// a fresh GoToLocationState toward the aim point.
					FollowerActive[follower.Handle] = false;
					this.RestoreWeapon(follower);
					machine.SetState(new GoToLocationState(follower, leader, aimPoint));
				}
			}
		}

		/// <summary>
		/// Casts a 1000-unit ray from the gameplay camera along its normalized direction, ignoring
		/// the ped, and returns the hit position, or the ray end on a miss. A camera direction
		/// shorter than 0.01 fails instead of normalizing a degenerate vector.
		/// </summary>
		private static bool TryGetAimPoint(Ped ped, out Vector3 aimPoint)
		{
			aimPoint = Vector3.Zero;
			if (ped == null || !ped.Exists() || ped.IsDead || !Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle))
			{
				return false;
			}
			Vector3 direction = GameplayCamera.Direction;
			if (direction.Length() < 0.01f)
			{
				return false;
			}
			direction.Normalize();
			Vector3 origin = GameplayCamera.Position;
			Vector3 end = origin + direction * 1000f;
			RaycastResult hit = World.Raycast(origin, end, (IntersectFlags)511, ped);
			aimPoint = hit.DidHit ? hit.HitPosition : end;
			return true;
		}

		/// <summary>
		/// True only when the ped has a state machine whose current state is an unfinished
		/// GoToLocationState.
		/// </summary>
		private bool HasActiveState(Ped ped)
		{
			PedStateMachine machine;
			if (ped == null || !stateMachines.TryGetValue(ped.Handle, out machine))
			{
				return false;
			}
			GoToLocationState goTo = machine.CurrentState as GoToLocationState;
			return goTo != null && !goTo.IsDone;
		}

		/// <summary>
		/// Same test as HasActiveState, but for an unfinished GangInteractState.
		/// </summary>
		private bool IsInGroupAttack(Ped ped)
		{
			PedStateMachine machine;
			if (ped != null && stateMachines.TryGetValue(ped.Handle, out machine))
			{
				GangInteractState task = machine.CurrentState as GangInteractState;
				if (task != null)
				{
					return !task.IsDone;
				}
			}
			return false;
		}

		/// <summary>
		/// Combatants, prop workers and the ped stored in BoardIndex all count as tracked
		/// attackers.
		/// </summary>
		private bool IsTrackedAttacker(Ped ped)
		{
			return ped != null && (alertedPedHandles.Contains(ped.Handle) || followingHandles.Contains(ped.Handle) || BoardIndex == ped.Handle);
		}

		/// <summary>
		/// Clamps the inputs: Start(c, 5f, 1f, 150) stores LastDistance 10, FollowDistance 3 and
		/// FollowerCountLimit 100. IsSpeaking is set only when PendingCommand is
		/// ApproachMode.Three, which makes ActionFilter target the ped nearest the center and try
		/// prop roles first.
		/// </summary>
		private void Start(Vector3 center, float radius, float followDistance = 12f, int followerLimit = 20)
		{
			IsRecruiting = true;
			RecruitCenter = center;
			LastDistance = Math.Max(10f, radius);
			FollowDistance = Math.Max(3f, followDistance);
			FollowerCountLimit = Math.Max(0, Math.Min(100, followerLimit));
			IsFormationActive = false;
			IsCommandPending = false;
			IsCrowdPaused = false;
			IsWaitingForLeader = false;
			IsSpeaking = PendingCommand == ApproachMode.Three;
			RetryCount = 0;
			alertedPedHandles.Clear();
			followingHandles.Clear();
			this.ResetState();
		}

		/// <summary>
		/// Clears per-sequence assignment data, the Registry and the boarding fields. The combatant
		/// and worker handle sets are cleared separately by Start and Stop.
		/// </summary>
		private void ResetState()
		{
			completedHandles.Clear();
			assignedPropHandles.Clear();
			assaultTasks.Clear();
			queuedAssignments.Clear();
			Registry = null;
			WaveIndex = 0;
			BoardIndex = 0;
			Seats = null;
			OccupiedSeats = 0;
			CurrentState = null;
			IsBoarded = false;
		}

		/// <summary>
		/// Removes only CombatTask and GangInteractState states; any other state a ped holds is
		/// kept. With regroup set and a living leader, on-foot survivors resume following.
		/// </summary>
		private void Stop(Ped leader, bool regroup)
		{
			// Iterating over a copy keeps the enumeration independent of any change the called
			// methods make to the set.
			foreach (int handle in new List<int>(alertedPedHandles))
			{
				Ped ped = Entity.FromHandle(handle) as Ped;
				if (ped == null || !ped.Exists() || ped.IsDead)
				{
					continue;
				}
				PedStateMachine machine = this.GetOrCreateStateMachine(ped);
				if (machine.CurrentState is CombatTask)
				{
					machine.SetState(null);
				}
				if (regroup && leader != null && leader.Exists() && !ped.IsInVehicle())
				{
					this.StartFollowing(ped, leader);
				}
			}
			alertedPedHandles.Clear();
			foreach (int handle in new List<int>(followingHandles))
			{
				Ped ped = Entity.FromHandle(handle) as Ped;
				if (ped == null || !ped.Exists() || ped.IsDead)
				{
					continue;
				}
				PedStateMachine machine = this.GetOrCreateStateMachine(ped);
				if (machine.CurrentState is GangInteractState)
				{
					machine.SetState(null);
				}
				if (regroup && leader != null && leader.Exists() && !ped.IsInVehicle())
				{
					this.StartFollowing(ped, leader);
				}
			}
			followingHandles.Clear();
			// RollScatterOutcome runs before EndSequence and ResetState so that a live hostage
			// hold still gets its resolution request.
			this.RollScatterOutcome();
			this.EndSequence(leader, regroup);
			this.ResetState();
			IsRecruiting = false;
			RecruitCenter = Vector3.Zero;
			LastDistance = 0f;
			FollowDistance = 0f;
			FollowerCountLimit = 0;
			IsFormationActive = false;
			IsCommandPending = false;
			IsCrowdPaused = false;
			IsWaitingForLeader = false;
			IsSpeaking = false;
		}

		/// <summary>
		/// A missing or dead leader stops the sequence without regrouping. A leader more than 20
		/// beyond LastDistance stops it with regrouping; for example, with LastDistance 10 the
		/// cutoff is 30 units from the center.
		/// </summary>
		private void ActionFilter(Ped leader)
		{
			if (leader == null || !leader.Exists() || leader.IsDead)
			{
				this.Stop(leader, false);
				return;
			}
			if (leader.Position.DistanceTo(RecruitCenter) > LastDistance + 20f)
			{
				this.Stop(leader, true);
				DebugUtils.Log(config, StringTable.BFR());
				return;
			}
			// The formation latch is set once, the first time the leader comes within
			// FollowDistance of the center.
			if (!IsFormationActive && leader.Position.DistanceTo(RecruitCenter) <= FollowDistance)
			{
				IsFormationActive = true;
				Ped centerTarget = this.FindNearestPedAt(RecruitCenter);
				bool onRoster = centerTarget != null && Roster != null && Roster.Invoke(centerTarget);
				string handleText = (centerTarget != null) ? centerTarget.Handle.ToString() : null;
				if (handleText == null)
				{
					handleText = StringTable.TextSlot104();
				}
				DebugUtils.Log(config, string.Format(StringTable.BFr(), handleText, onRoster));
			}
			// After workers have been started, losing the ped at the center ends the sequence.
			if (IsWaitingForLeader && this.FindNearestPedAt(RecruitCenter) == null)
			{
				DebugUtils.Log(config, StringTable.BFS());
				this.Stop(leader, true);
				return;
			}
			AdvanceSequence(leader);
			// In speaking mode, prop roles are tried before any combat, and success ends this
			// tick.
			if (IsSpeaking && this.AssignNearestAttackers(leader))
			{
				return;
			}
			Ped target = IsSpeaking ? this.FindNearestPedAt(RecruitCenter) : this.FindPedInRange(leader);
			if (target == null)
			{
				if (IsWaitingForLeader && this.FindNearestPedAt(RecruitCenter) == null)
				{
					DebugUtils.Log(config, StringTable.BFS());
					this.Stop(leader, true);
					return;
				}
				// As a fallback, the ped at the center becomes the target only if combatants
				// already exist, that ped is alive, the leader is within FollowDistance and the
				// native query on the leader returns false. Otherwise combatants are released and,
				// in plain mode, a notice may be shown.
				Ped centerPed = this.FindNearestPedAt(RecruitCenter);
				bool leaderInRange = leader.Position.DistanceTo(RecruitCenter) <= FollowDistance;
				bool leaderBusy = Function.Call<bool>((Hash)0x57E457CD2C0FC168, leader.Handle);
				if (alertedPedHandles.Count > 0 && centerPed != null && centerPed.Exists() && !centerPed.IsDead && leaderInRange && !leaderBusy)
				{
					target = centerPed;
				}
				else
				{
					bool centerPedNear = centerPed != null && centerPed.Exists() && leader.Position.DistanceTo(centerPed.Position) <= FollowDistance;
					if (!IsWaitingForLeader && !IsSpeaking && centerPedNear)
					{
						ShowNotification(LocalizationUtils.Pick(StringTable.BFs(), StringTable.BFT(), config?.Language));
					}
					this.ReleaseAlertedPeds(leader);
					return;
				}
			}
			// A true result from the Pathing callback pauses the crowd; IsCrowdPaused then keeps
			// this block from running on later ticks until Start or Stop resets it.
			if (!IsSpeaking && !IsCrowdPaused)
			{
				Ped gangPed = this.FindGangPedNearby(target);
				GangId playerGang = PedQuery.GetPlayerGang(config);
				if (gangPed != null && Pathing != null && Pathing.Invoke(gangPed, target, playerGang, IsFormationActive))
				{
					IsCrowdPaused = true;
					this.ReleaseAlertedPeds(leader);
					return;
				}
				this.TriggerPedReaction(leader, target);
			}
			// Outside speaking mode, prop roles are tried only after the reaction has been
			// triggered.
			if (!IsSpeaking && this.AssignNearestAttackers(leader))
			{
				return;
			}
			// One action instance is built here and passed to every CombatTask started in this
			// tick.
			ActorAction action = new ActorAction { Type = StringTable.kg() };
			action.Parameters[StringTable.BFt()] = StringTable.BFU();
			action.Parameters[StringTable.BFu()] = StringTable.BFV();
			action.Parameters[StringTable.BFv()] = StringTable.BFW();
			action.Parameters[StringTable.BFw()] = StringTable.BFX();
			action.Parameters[StringTable.BFx()] = StringTable.BFU();
			action.Parameters[StringTable.BFY()] = StringTable.BFy();
			action.Parameters[StringTable.BFZ()] = StringTable.BFz();
			action.Parameters[StringTable.BfA()] = StringTable.BFz();
			// The engagement range is the larger of the two tuning values, and never below 1.
			float range = Math.Max(Math.Max(1f, StateTuning.Get(StringTable.BAP())), StateTuning.Get(StringTable.BAn()));
			foreach (Ped follower in nearbyPeds)
			{
				if (follower == null || !follower.Exists() || follower.IsDead || follower.IsInVehicle() || IsActiveTarget(follower) || IsPedBusy(follower) || IsAlreadyAllied(follower) || this.HasCommand(follower) || follower.IsInCombat || follower.IsInMeleeCombat || follower.IsShooting)
				{
					continue;
				}
				if (follower.Position.DistanceTo(target.Position) > range)
				{
					continue;
				}
				PedStateMachine machine = this.GetOrCreateStateMachine(follower);
				// A combatant already focused on this same target is skipped, so its task is not
				// restarted every tick.
				if (alertedPedHandles.Contains(follower.Handle))
				{
					CombatTask combat = machine.CurrentState as CombatTask;
					if (combat != null && combat.FocusPed != null && combat.FocusPed.Exists() && combat.FocusPed.Handle == target.Handle)
					{
						continue;
					}
				}
				this.RestoreWeapon(follower);
				machine.SetState(new CombatTask(follower, 0, target, config, action, null));
				alertedPedHandles.Add(follower.Handle);
				DebugUtils.Log(config, string.Format(StringTable.Bfa(), follower.Handle, target.Handle));
			}
		}

		/// <summary>
		/// Returns true when workers remain after pruning or new roles were started, which tells
		/// ActionFilter to end the tick.
		/// </summary>
		private bool AssignNearestAttackers(Ped leader)
		{
			NearestTargetClosure scope = new NearestTargetClosure();
			scope.Manager = this;
			this.PruneGroupAttackers();
			bool hadAttackers = followingHandles.Count > 0;
			scope.Ped = this.FindNearestPedAt(RecruitCenter);
			if (scope.Ped == null || !scope.Ped.Exists() || scope.Ped.IsDead)
			{
				return hadAttackers;
			}
			scope.Radius = Math.Max(1f, StateTuning.Get(StringTable.BAP()));
			// Candidates are ordered nearest first, and AssignAttackRoles depends on that order
			// when it picks the hostage-sequence ped and the carriers.
			List<Ped> candidates = nearbyPeds.Where(scope.IsWithinRadius).OrderBy<Ped, float>(scope.DistanceToPedAlternate).ToList();
			if (candidates.Count == 0)
			{
				DebugUtils.LogState(config, StringTable.BfB(), StringTable.Bfb() + string.Format(StringTable.BfC(), scope.Radius) + StringTable.Bfc());
				return hadAttackers;
			}
			return this.AssignAttackRoles(candidates, scope.Ped) | hadAttackers;
		}

		/// <summary>
		/// Sorts each worker into one case. A gone or dead ped, or one with no machine, is dropped
		/// from all three collections. A ped with no recorded task leaves only followingHandles. A
		/// finished task moves the ped to completedHandles. A task displaced by another state has
		/// its remaining work items queued, or is marked completed when none remain.
		/// </summary>
		private void PruneGroupAttackers()
		{
			foreach (int handle in new List<int>(followingHandles))
			{
				Ped ped = Entity.FromHandle(handle) as Ped;
				GangInteractState task;
				assaultTasks.TryGetValue(handle, out task);
				PedStateMachine machine;
				if (ped == null || !ped.Exists() || ped.IsDead || !stateMachines.TryGetValue(handle, out machine))
				{
					followingHandles.Remove(handle);
					assaultTasks.Remove(handle);
					queuedAssignments.Remove(handle);
				}
				else if (task == null)
				{
					followingHandles.Remove(handle);
				}
				else if (task.IsDone)
				{
					followingHandles.Remove(handle);
					assaultTasks.Remove(handle);
					queuedAssignments.Remove(handle);
					completedHandles.Add(handle);
				}
				else if (!ReferenceEquals(machine.CurrentState, task))
				{
					List<PropAttachment> items = task.BuildWorkItems();
					followingHandles.Remove(handle);
					assaultTasks.Remove(handle);
					if (items.Count > 0)
					{
						queuedAssignments[handle] = items;
					}
					else
					{
						completedHandles.Add(handle);
					}
					DebugUtils.Log(config, string.Format(StringTable.BfD(), handle) + StringTable.Bfd() + (machine.CurrentState?.DisplayName ?? StringTable.TextSlot104()) + StringTable.TextSlot51() + string.Format(StringTable.BfE(), items.Count));
				}
			}
		}

		/// <summary>
		/// Rejects current workers, the hostage taker in MaxRetries, the BoardIndex ped, finished
		/// peds, and any ped that is in a vehicle, busy, allied, commanded or fighting.
		/// </summary>
		private bool IsRecruitable(Ped ped)
		{
			if (ped == null || !ped.Exists() || ped.IsDead)
			{
				return false;
			}
			if (followingHandles.Contains(ped.Handle))
			{
				return false;
			}
			if (MaxRetries == ped.Handle)
			{
				return false;
			}
			if (BoardIndex == ped.Handle)
			{
				return false;
			}
			if (completedHandles.Contains(ped.Handle))
			{
				return false;
			}
			if (ped.IsInVehicle() || IsPedBusy(ped))
			{
				return false;
			}
			if (IsAlreadyAllied(ped) || this.HasCommand(ped))
			{
				return false;
			}
			return !ped.IsInCombat && !ped.IsInMeleeCombat && !ped.IsShooting;
		}

		/// <summary>
		/// Fails at once when no props are near the target. When the vendor option is on and more
		/// than one on-foot ped is nearby, the first candidate starts a target sequence, once per
		/// sequence. The item lists are then filled in three passes before any state is started.
		/// </summary>
		private bool AssignAttackRoles(List<Ped> candidates, Ped target)
		{
			NearbyPropCollector collector = new NearbyPropCollector();
			collector.Ped = target;
			collector.Manager = this;
			List<Prop> props = this.FindNearbyProps(collector.Ped, true);
			if (props.Count == 0)
			{
				DebugUtils.LogState(config, StringTable.Bfe(), StringTable.BfF());
				return false;
			}
			bool severalNearby = nearbyPeds.Count(collector.IsNearbyOnFoot) > 1;
			bool useHostage = this.IsVendorEnabled() && severalNearby;
			if (useHostage && BoardIndex == 0 && candidates.Count > 0)
			{
				Ped first = candidates[0];
				candidates = candidates.Skip(1).ToList();
				this.BeginTargetSequence(first, collector.Ped);
			}
			if (candidates.Count == 0)
			{
				return BoardIndex != 0;
			}
			GangId playerGang = PedQuery.GetPlayerGang(config);
			List<Prop> freeProps = this.FindNearbyProps(collector.Ped, false).Where(PredicateCache.Instance.IsPropNotExcluded).ToList();
			collector.PedProps = candidates.ToDictionary<Ped, int, List<PropAttachment>>(PredicateCache.Instance.GetPedHandle, collector.GetPedProps);
			int unassigned = 0;
			List<Prop> targetProps = props.Where(collector.IsNotExcludedProp).ToList();
			// Each carrier takes four props: 9 target props give (9+3)/4 = 3 slots. With only 2
			// candidates and empty starting lists, round-robin dealing gives each carrier 4 props
			// and the ninth is counted as unassigned.
			int carrierSlots = targetProps.Count == 0 ? 0 : (targetProps.Count + 3) / 4;
			int carrierCount = Math.Min(candidates.Count, carrierSlots);
			List<Ped> carriers = candidates.Take(carrierCount).ToList();
			int carrierIndex = 0;
			foreach (Prop prop in targetProps)
			{
				if (carriers.Count == 0)
				{
					unassigned++;
					continue;
				}
				Ped carrier = carriers[carrierIndex++ % carriers.Count];
				if (collector.PedProps[carrier.Handle].Count >= 4)
				{
					unassigned++;
					continue;
				}
				PropAttachment item = new PropAttachment();
				item.SetAttachedProp(prop);
				item.SetSlotIndex(prop.Handle);
				item.SetOffset(prop.Position);
				// Next's upper bound is exclusive, so the timeout falls between 500 and 5000 ms.
				item.SetTimeoutMs(random.Next(500, 5001));
				item.SetRetryCount(this.RollDelay());
				collector.PedProps[carrier.Handle].Add(item);
				assignedPropHandles.Add(prop.Handle);
			}
			int maxItems = Math.Max(1, StateTuning.GetInt(StringTable.avE()));
			foreach (Ped candidate in candidates)
			{
				PropNativeFilter filter = new PropNativeFilter();
				filter.Collector = collector;
				filter.Ped = candidate;
				List<PropAttachment> items = filter.Collector.PedProps[filter.Ped.Handle];
				// The second pass tops each list up from free props visible to the candidate,
				// stopping at maxItems.
				foreach (Prop prop in freeProps.Where(filter.IsPropVisible).OrderBy<Prop, float>(collector.DistanceToProp).ThenBy<Prop, float>(filter.PropDistance))
				{
					if (items.Count >= maxItems)
					{
						break;
					}
					PropAttachment item = new PropAttachment();
					item.SetAttachedProp(prop);
					item.SetSlotIndex(prop.Handle);
					item.SetOffset(prop.Position);
					item.SetRetryCount(this.RollDelay());
					items.Add(item);
					assignedPropHandles.Add(prop.Handle);
				}
				// The third pass adds any target-side prop missing from the list with a zero
				// timeout, without recording it in assignedPropHandles.
				foreach (Prop prop in props)
				{
					AttachedPropMatcher matcher = new AttachedPropMatcher();
					matcher.Prop = prop;
					if (items.Count >= maxItems)
					{
						break;
					}
					if (!items.Any(matcher.IsAttachedToProp))
					{
						PropAttachment item = new PropAttachment();
						item.SetAttachedProp(matcher.Prop);
						item.SetSlotIndex(matcher.Prop.Handle);
						item.SetOffset(matcher.Prop.Position);
						item.SetTimeoutMs(0);
						item.SetRetryCount(this.RollDelay());
						items.Add(item);
					}
				}
			}
			List<Ped> assigned = candidates.Where(collector.HasProps).ToList();
			if (assigned.Count == 0)
			{
				return false;
			}
			// Registry is created once per sequence. A lookout is marked only when no hostage
			// sequence was started and several peds are nearby.
			if (Registry == null)
			{
				Ped lookout = (!useHostage && severalNearby) ? assigned[0] : null;
				SpawnState registry = new SpawnState();
				registry.SetHasTarget(lookout == null);
				registry.SetAttempts(lookout?.Handle ?? 0);
				registry.SetLastIndex(-1);
				Registry = registry;
				if (!useHostage)
				{
					Ped first = assigned.Count > 0 ? assigned[0] : null;
					// Next(100) yields 0 to 99, so a tuning value of 30 gives a 30% chance; 0
					// never triggers and 100 or more always does.
					if (first != null && random.Next(100) < (int)StateTuning.Get(StringTable.BAq()))
					{
						RetryCount = first.Handle;
						DebugUtils.Log(config, string.Format(StringTable.Bff(), first.Handle) + string.Format(StringTable.BfG(), severalNearby));
					}
				}
			}
			int started = 0;
			foreach (Ped ped in assigned)
			{
				List<PropAttachment> items = collector.PedProps[ped.Handle];
				this.RestoreWeapon(ped);
				// The chosen ped starts a hostage hold only while no taker is active. Every other
				// ped gets a GangInteractState that shares the Registry and takes an increasing
				// WaveIndex.
				if (RetryCount == ped.Handle && MaxRetries == 0)
				{
					this.BeginHostageHold(ped, collector.Ped);
					started++;
				}
				else
				{
					bool isLookout = Registry.GetAttempts() == ped.Handle && !Registry.GetHasTarget();
					GangInteractState task = new GangInteractState(ped, items, playerGang, config, collector.Ped, true, isLookout, Registry, WaveIndex++);
					this.GetOrCreateStateMachine(ped).SetState(task);
					assaultTasks[ped.Handle] = task;
					followingHandles.Add(ped.Handle);
					queuedAssignments.Remove(ped.Handle);
					FollowerActive[ped.Handle] = false;
					started++;
				}
			}
			// The flag only latches on here; ActionFilter reads it to stop the sequence once the
			// center ped is gone.
			IsWaitingForLeader |= started > 0;
			int totalItems = collector.PedProps.Values.Sum(PredicateCache.Instance.SumWeights);
			DebugUtils.Log(config, string.Format(StringTable.Bfg(), started, candidates.Count) + string.Format(StringTable.BfH(), maxItems, Registry.GetAttempts()) + string.Format(StringTable.Bfh(), carrierCount, props.Count, targetProps.Count) + string.Format(StringTable.BfI(), unassigned, freeProps.Count) + string.Format(StringTable.Bfi(), totalItems, playerGang.Ref));
			return started > 0;
		}

		/// <summary>
		/// Stores the hold in PathDirector and the taker's handle in MaxRetries, which ClearScatter
		/// and RollScatterOutcome read later. It also stamps the registry's last index with the
		/// game time.
		/// </summary>
		private void BeginHostageHold(Ped taker, Ped victim)
		{
			this.RestoreWeapon(taker);
			HostageState hostage = new HostageState(taker, 0, victim, null, config, null, HostageState.ResolutionKind.None, StringTable.BfJ(), 1000, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false, null, true);
			this.GetOrCreateStateMachine(taker).SetState(hostage);
			PathDirector = hostage;
			MaxRetries = taker.Handle;
			FollowerActive[taker.Handle] = false;
			if (Registry != null)
			{
				Registry.SetHasTarget(true);
				Registry.SetLastIndex(Game.GameTime);
			}
			DebugUtils.Log(config, string.Format(StringTable.Bfj(), taker.Handle, victim.Handle) + StringTable.BfK());
		}

		/// <summary>
		/// Applies only to a live hold. A percent roll against the tuning value chooses Execute
		/// over Release.
		/// </summary>
		private void RollScatterOutcome()
		{
			if (PathDirector == null || PathDirector.IsDone)
			{
				return;
			}
			bool execute = random.Next(100) < (int)StateTuning.Get(StringTable.BAS());
			PathDirector.RequestResolution(execute ? HostageState.ResolutionKind.Execute : HostageState.ResolutionKind.Release);
			DebugUtils.Log(config, string.Format(StringTable.Bfk(), MaxRetries) + StringTable.BfL() + (execute ? StringTable.aEf() : StringTable.Bfl()));
		}

		/// <summary>
		/// Keeps the taker for as long as its machine still runs the same unfinished PathDirector.
		/// Otherwise, a living on-foot taker is sent back to follow the leader, and all three
		/// hostage fields are cleared.
		/// </summary>
		private void ClearScatter(Ped leader)
		{
			if (MaxRetries == 0)
			{
				return;
			}
			Ped taker = Entity.FromHandle(MaxRetries) as Ped;
			PedStateMachine machine;
			bool stillHolding = PathDirector != null && !PathDirector.IsDone && taker != null && taker.Exists() && !taker.IsDead && stateMachines.TryGetValue(MaxRetries, out machine) && ReferenceEquals(machine.CurrentState, PathDirector);
			if (stillHolding)
			{
				return;
			}
			if (taker != null && taker.Exists() && !taker.IsDead && leader != null && leader.Exists() && !taker.IsInVehicle())
			{
				this.StartFollowing(taker, leader);
				DebugUtils.Log(config, string.Format(StringTable.BfM(), MaxRetries) + StringTable.Bfm());
			}
			MaxRetries = 0;
			RetryCount = 0;
			PathDirector = null;
		}

		/// <summary>
		/// Returns a uniform value from min to max inclusive. Min is at least 1, and a lower max is
		/// raised to min, so min 2 with max 1 always yields 2.
		/// </summary>
		private int RollDelay()
		{
			int min = Math.Max(1, StateTuning.GetInt(StringTable.avC()));
			int max = Math.Max(min, StateTuning.GetInt(StringTable.avc()));
			return random.Next(min, max + 1);
		}
	}

}
