/*
 * Runs a gang convoy encounter each tick. It moves convoy leaders along their waypoint chase
 * states, decides when the encounter engages, settles it through SelectionPolicy and hands peds
 * back to normal AI. Combat targeting scans for a hostile ped near the engagement target every 400
 * ms and either sends the encounter peds to fight it or puts event blocking and the phase
 * behaviour back. A separate takeover holds one watched non-player ped with its events blocked
 * while a menu is shown; Update2 ends it on a timeout, aggression, distance or the ped becoming
 * the player. Entries, ManagedPeds and the handle sets are shared state: ResetState clears them
 * together, and the release methods unregister state machines before handing peds back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Interactions2;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Support;

namespace App.Reporting
{
	internal sealed partial class ConvoyController
	{
		/// <summary>
		/// Returns null when there are no loadouts or none pass context.IsRivalProfile for the
		/// active territory. Otherwise it picks one gang uniformly at random and returns that
		/// gang's first profile.
		/// </summary>
		private GangProfile PickGangProfile(GangId gang)
		{
			GangSearchContext context = new GangSearchContext();
			context.Gang = gang;
			if (config?.GangLoadouts == null)
			{
				return null;
			}
			context.Territory = TerritoryEngine.Active;
			// Grouping by gang id makes each gang count once however many profiles it has. For
			// example, three matching profiles spread over two gangs give a list of two, so each
			// gang has a 1/2 chance.
			var list = config.GangLoadouts.Values.Where(context.IsRivalProfile).GroupBy(PredicateCache.Instance.GetGangId).Select(PredicateCache.Instance.GetFirstProfile)
				.ToList();
			if (list.Count == 0)
			{
				return null;
			}
			return list[random.Next(list.Count)];
		}

		private void UpdateEntries()
		{
			// The loop walks backwards so that RemoveAt does not shift an entry that has not been
			// visited yet.
			for (int num = Entries.Count - 1; num >= 0; num--)
			{
				ConvoyContext entry = Entries[num];
				// The entry is dropped when its leader is missing or dead. A dead leader that
				// still exists first has its state cleared and unregistered and its events
				// unblocked, and is then released, so the registry keeps no stale state for it.
				if ((object)entry?.Leader == null || !entry.Leader.Exists() || entry.Leader.IsDead)
				{
					if ((object)entry?.Leader != null && entry.Leader.Exists())
					{
						entry.StateMachine?.SetState(null);
						if (entry.StateMachine != null)
						{
							PedStateRegistry.UnregisterState(entry.Leader, entry.StateMachine);
						}
						entry.Leader.BlockPermanentEvents = false;
						Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, entry.Leader.Handle, false);
						PedQuery.ReleasePed(entry.Leader, entry.Leader.Position, false, false, config, null, VehicleSeat.None, false, false, false, false, false, false, null, false);
					}
					Entries.RemoveAt(num);
				}
				else
				{
					entry.StateMachine?.Update(DebugUtils.IsActive);
					// When the current state reports done, the entry moves to the next waypoint.
					// For example, WaypointIndex 1 with 3 waypoints gives num2 = 2, which is less
					// than 3, so the state for waypoint 2 is set and the log shows step 3/3. At
					// index 2, num2 = 3 fails the check and the state machine is left empty.
					if (entry.StateMachine?.CurrentState != null && entry.StateMachine.CurrentState.IsDone)
					{
						int num2 = entry.WaypointIndex + 1;
						if (entry.Waypoints != null && num2 < entry.Waypoints.Count)
						{
							entry.WaypointIndex = num2;
							SpawnPoint step = entry.Waypoints[num2];
							entry.StateMachine.SetState(CreateGangChaseState(entry.Leader, step, entry.Progress));
							DebugUtils.Log(config, $"B: ped {entry.Leader.Handle} éªŒè¯é€šè¿‡ï¼Œæ‰§è¡Œ step {num2 + 1}/{entry.Waypoints.Count}");
						}
						else
						{
							entry.StateMachine.SetState(null);
						}
					}
				}
			}
		}

		/// <summary>
		/// The candidates are the active encounter peds plus the player when alive and on foot.
		/// With no candidates it returns false. Otherwise it engages either through the drop-point
		/// shortcut or when any alive convoy leader is within range of a candidate.
		/// </summary>
		private bool ShouldEngage(GTA.Ped player)
		{
			NearbyCheckContext context = new NearbyCheckContext();
			List<GTA.Ped> list = GetActiveEncounterPeds();
			if ((object)player != null && player.Exists() && !player.IsDead && !player.IsInVehicle())
			{
				list.Add(player);
			}
			if (list.Count == 0)
			{
				return false;
			}
			// The player must be on foot within the drop radius plus 8 units. For example, a
			// radius of 5 accepts up to 13 units. This check does not look at IsDead.
			bool flag = (object)player != null && player.Exists() && !player.IsInVehicle() && player.Position.DistanceTo(Coordinator.DropPoint.Position) <= Coordinator.DropPoint.Radius + 8f;
			// LINQ All returns true for an empty sequence, so with no entries this condition
			// holds.
			bool flag2 = Entries.All(PredicateCache.Instance.IsConvoyComplete);
			if (!(Dispatch == GangTactic.SouthAlt) && flag && flag2)
			{
				DebugUtils.Log(config, $"B: åˆå§‹åŒ–å®Œæˆ - å½“å‰æœ‰ {Entries.Count} ä¸ªæˆå‘˜");
				return true;
			}
			// The range source depends on the tactic: SouthAlt uses Coordinator.DistanceToStart,
			// and every other tactic uses the vehicle spawn radius.
			context.Radius = ((Dispatch == GangTactic.SouthAlt) ? Coordinator.DistanceToStart : Coordinator.VehicleSpawn.Radius);
			foreach (ConvoyContext entry in Entries)
			{
				ConvoyRangeMatcher matcher = new ConvoyRangeMatcher();
				matcher.Range = context;
				matcher.Convoy = entry;
				if ((object)matcher.Convoy?.Leader != null && matcher.Convoy.Leader.Exists() && !matcher.Convoy.Leader.IsDead && list.Any(matcher.IsWithinRange))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Ends the encounter by handing one target to SelectionPolicy. Origin is the alive on-foot
		/// convoy ped ranked lowest by context.GetMinDistance, and Exclude is the candidate nearest
		/// to Origin. Returns false when there is no policy, no candidate or no convoy ped, or when
		/// the policy refuses.
		/// </summary>
		private bool TryConclude(GTA.Ped player, GTA.Vehicle vehicle, GTA.Ped triggerTarget)
		{
			EncounterContext context = new EncounterContext();
			if (SelectionPolicy == null)
			{
				return false;
			}
			List<GTA.Ped> list = GetActiveEncounterPeds().Where(PredicateCache.Instance.IsOnFoot).ToList();
			List<GTA.Ped> list2 = Entries.Select(PredicateCache.Instance.GetConvoyPed).Where(PredicateCache.Instance.IsAliveOnFootNonPlayer).ToList();
			context.Candidates = new List<GTA.Ped>(list);
			if ((object)player != null && player.Exists() && !player.IsDead && !player.IsInVehicle())
			{
				context.Candidates.Add(player);
			}
			if (context.Candidates.Count == 0 || list2.Count == 0)
			{
				return false;
			}
			context.Origin = list2.OrderBy(context.GetMinDistance).First();
			context.Exclude = context.Candidates.OrderBy(context.GetDistanceFromOrigin).First();
			// The gang comes from the chosen target. When that gives None, it falls back to the
			// first on-foot encounter ped.
			GangId gangId = (context.Exclude.IsPlayer ? PedQuery.GetPlayerGang(config) : PedQuery.GetPedGang(config, context.Exclude));
			if (gangId == GangId.None && list.Count > 0)
			{
				gangId = PedQuery.GetPedGang(config, list[0]);
			}
			// Entries are unregistered and events unblocked before the policy is asked. The
			// refusal branch therefore starts from peds that have already been detached from their
			// convoy state machines.
			ReleaseEntries();
			SetPermanentEventsBlocked(false);
			foreach (GTA.Ped item in list)
			{
				PedStateMachine value;
				if (stateMachines.TryGetValue(item.Handle, out value))
				{
					value.SetState(null);
				}
			}
			// The policy receives the target, the other on-foot encounter peds, the origin convoy
			// ped, the remaining convoy peds, the resolved gang and the session's Gang.
			if (!SelectionPolicy(context.Exclude, list.Where(context.IsNotExcluded).ToList(), context.Origin, list2.Where(context.IsNotOrigin).ToList(), gangId, Gang))
			{
				DebugUtils.Log(config, "B: Phase 2.5 è¢«é˜»æ­¢ - è¯·æ±‚çš„å¸®æ´¾åœ¨å½“å‰é¢†åœ°ä¸å¯åŠ å…¥æˆ–æ²¡æœ‰æ´»è·ƒåå•");
				Screen.ShowSubtitle(LocalizationUtils.Pick("æˆ‘æš‚æ—¶ä¸æŽ¥ä¸‹ä¸€ä¸ªè¿™ä¸ªçš„åå•ã€‚", "I can't take that branch right now.", config?.Language), 3500);
				GTA.Ped ped2 = list.FirstOrDefault();
				if (ped2 != null)
				{
					PedSpeech.PlaySpeech(ped2, "æˆ‘æš‚æ—¶ä¸æŽ¥è¿™ä¸ªåˆ†æ”¯çš„åå•ã€‚", "I cannot take that branch right now.");
				}
				// On refusal the convoy peds are released with their tasks kept and Entries is
				// emptied. The encounter peds then follow the player under the PrimaryAlt role.
				ReleaseAllPeds(true);
				foreach (GTA.Ped item2 in list)
				{
					StartFollowing(item2, player);
				}
				ConfigState = PedRole.PrimaryAlt;
				return false;
			}
			// On success Entries is only cleared, without ReleasePed, unlike the refusal branch.
			// The encounter peds leave the group and are forgotten before the shared state is
			// reset.
			Entries.Clear();
			foreach (GTA.Ped item3 in list)
			{
				GroupFormationUtils.RemoveMember(Group, item3);
				ForgetPed(item3);
			}
			if ((object)vehicle != null && vehicle.Exists())
			{
				PedQuery.ReleaseVehicle(vehicle, config, null, false);
			}
			// Gang is read before ResetState so the log reports the value the session had.
			GangId gangId2 = Gang;
			ResetState(false);
			DebugUtils.Log(config, $"B: æ´¾é£ {gangId} æˆå‘˜æ‰§è¡Œ {gangId2} ä»ªå¼ - ç›®æ ‡: {context.Exclude.Handle} (isPlayer: {context.Exclude.IsPlayer})");
			return true;
		}

		/// <summary>
		/// Logs the member count, releases the vehicle and resets state with releasePeds false.
		/// Because of that flag, Entries is left untouched here.
		/// </summary>
		private void ReleaseVehicle(GTA.Vehicle vehicle)
		{
			DebugUtils.Log(config, $"B: æ’¤é€€ - æ¢å¤ {Entries.Count} ä¸ªæˆå‘˜");
			if ((object)vehicle != null && vehicle.Exists())
			{
				PedQuery.ReleaseVehicle(vehicle, config, null, false);
			}
			ResetState(false);
		}

		private bool IsBeyondLeashRange(GTA.Ped player)
		{
			// Expects a non-null player; it is read directly without a check.
			return player.Position.DistanceTo(Coordinator.DropPoint.Position) > Coordinator.ViewDistance;
		}

		/// <summary>
		/// Takes a percentage. For example, chance 30 passes when Next(100) returns 0 through 29,
		/// which is 30 of its 100 values. Values of 0 or less and 100 or more skip the roll.
		/// </summary>
		private bool RollChance(int chance)
		{
			if (chance <= 0)
			{
				return false;
			}
			if (chance >= 100)
			{
				return true;
			}
			return random.Next(100) < chance;
		}

		/// <summary>
		/// Unregisters each leader's state machine even when the leader no longer exists, but only
		/// unblocks events on existing leaders. Entries stays in the list and no ped is released.
		/// </summary>
		private void ReleaseEntries()
		{
			foreach (ConvoyContext entry in Entries)
			{
				if ((object)entry?.Leader != null && entry.StateMachine != null)
				{
					entry.StateMachine.SetState(null);
					PedStateRegistry.UnregisterState(entry.Leader, entry.StateMachine);
					if (entry.Leader.Exists())
					{
						entry.Leader.BlockPermanentEvents = false;
						Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, entry.Leader.Handle, false);
					}
				}
			}
		}

		/// <summary>
		/// keepTasks is passed straight through to ReleasePed, and its negation to a later
		/// argument. Entries is cleared at the end, including entries whose leader was null or
		/// gone.
		/// </summary>
		private void ReleaseAllPeds(bool keepTasks)
		{
			foreach (ConvoyContext entry in Entries)
			{
				if ((object)entry?.Leader == null)
				{
					continue;
				}
				GTA.Ped leader = entry.Leader;
				if (leader.Exists())
				{
					entry.StateMachine?.SetState(null);
					if (entry.StateMachine != null)
					{
						PedStateRegistry.UnregisterState(leader, entry.StateMachine);
					}
					leader.BlockPermanentEvents = false;
					Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, leader.Handle, false);
					PedQuery.ReleasePed(leader, leader.Position, false, keepTasks, config, null, VehicleSeat.None, !keepTasks, false, false, false, false, false, null, false);
				}
			}
			Entries.Clear();
		}

		/// <summary>
		/// Event unblocking runs before the collections are cleared. Afterwards the tactic, gang,
		/// target lock, role and menu are set back to their defaults.
		/// </summary>
		private void ResetState(bool releasePeds)
		{
			if (releasePeds)
			{
				ReleaseAllPeds(true);
			}
			SetPermanentEventsBlocked(false);
			ManagedPeds.Clear();
			HandledHandles.Clear();
			ProcessedHandles.Clear();
			lib = false;
			Dispatch = GangTactic.North;
			Gang = GangId.None;
			IsLocked = false;
			CurrentTarget = null;
			ConfigState = PedRole.Default;
			HideSellerMenu();
		}

		private void SetPermanentEventsBlocked(bool blocked)
		{
			foreach (GTA.Ped item in GetActiveEncounterPeds())
			{
				item.BlockPermanentEvents = blocked;
				Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, item.Handle, blocked);
				if (item.IsInVehicle())
				{
					// Peds in vehicles also get combat attribute 52 set to the opposite of
					// blocked: 1 when unblocked and 0 when blocked.
					Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, item.Handle, 52, (!blocked) ? 1 : 0);
				}
			}
		}

		/// <summary>
		/// Between scans this only reasserts event blocking, and only while no target is locked. A
		/// scan that finds a threat locks onto it and assigns combat. A scan that finds nothing
		/// releases any previous lock, clears combat, reapplies the phase behaviour and then blocks
		/// events again.
		/// </summary>
		private void UpdateTargeting(GTA.Ped engagementTarget)
		{
			if (ManagedPeds.Count == 0)
			{
				return;
			}
			// For example, a scan at GameTime 10000 sets ChoiceIndex to 10400, so ticks from 10000
			// through 10399 return early.
			if (Game.GameTime < ChoiceIndex)
			{
				if (!IsLocked)
				{
					SetPermanentEventsBlocked(true);
				}
				return;
			}
			ChoiceIndex = Game.GameTime + 400;
			GTA.Ped ped = FindNearbyThreat(engagementTarget);
			if ((object)ped != null)
			{
				IsLocked = true;
				CurrentTarget = ped;
				AssignCombatTargets(engagementTarget, ped);
			}
			else
			{
				if (IsLocked)
				{
					IsLocked = false;
					CurrentTarget = null;
					ClearCombatTasks();
					HandlePhase(engagementTarget);
				}
				SetPermanentEventsBlocked(true);
			}
		}

		/// <summary>
		/// Checks peds within 40 units of the player, in the order GetNearbyPeds returns them. It
		/// skips players, dead or missing peds, managed peds, peds matched to a convoy entry and
		/// peds not in combat. The first ped fighting the player, or linked to an encounter ped
		/// through IsLinkedPed, wins.
		/// </summary>
		private GTA.Ped FindNearbyThreat(GTA.Ped player)
		{
			if ((object)player == null || !player.Exists() || player.IsDead)
			{
				return null;
			}
			List<GTA.Ped> list = GetActiveEncounterPeds();
			if (list.Count == 0)
			{
				return null;
			}
			GTA.Ped[] array = PedQuery.GetNearbyPeds(player.Position, 40f);
			for (int i = 0; i < array.Length; i++)
			{
				AnchoredPedMatcher matcher = new AnchoredPedMatcher();
				matcher.Anchor = array[i];
				if ((object)matcher.Anchor == null || !matcher.Anchor.Exists() || matcher.Anchor.IsDead || matcher.Anchor.IsPlayer || ManagedPeds.Contains(matcher.Anchor) || Entries.Any(matcher.IsAnchorConvoy) || !IsPedInCombat(matcher.Anchor))
				{
					continue;
				}
				bool flag = Function.Call<bool>(Hash.IS_PED_IN_COMBAT, matcher.Anchor.Handle, player.Handle);
				bool flag2 = list.Any(matcher.IsLinkedPed);
				if (flag || flag2)
				{
					return matcher.Anchor;
				}
			}
			return null;
		}

		/// <summary>
		/// The convoy driver only keeps its events blocked. Peds in vehicles get the combat task
		/// directly. Peds on foot fight through a ChaseAndFightState in their state machine.
		/// </summary>
		private void AssignCombatTargets(GTA.Ped player, GTA.Ped target)
		{
			if ((object)target == null || !target.Exists() || target.IsDead)
			{
				return;
			}
			foreach (GTA.Ped item in GetActiveEncounterPeds())
			{
				if ((object)item == null || !item.Exists() || item.IsDead)
				{
					continue;
				}
				if ((object)convoyDriver != null && item.Handle == convoyDriver.Handle)
				{
					SetBlockPermanentEvents(item, true);
					continue;
				}
				if (item.IsInVehicle())
				{
					item.BlockPermanentEvents = false;
					Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, item.Handle, false);
					Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, item.Handle, 52, 1);
					Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, item.Handle, 3, 0);
					ApplyCombatModeFor(item, player);
					item.Task.Combat(target);
					continue;
				}
				item.BlockPermanentEvents = false;
				Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, item.Handle, false);
				ApplyCombatModeFor(item, player);
				GetOrCreateStateMachine(item).SetState(new ChaseAndFightState(item, player, target));
			}
		}

		private void ClearCombatTasks()
		{
			foreach (GTA.Ped item in GetActiveEncounterPeds())
			{
				if (!((object)item == null) && item.Exists() && !item.IsDead && (!((object)convoyDriver != null) || item.Handle != convoyDriver.Handle))
				{
					if (GetOrCreateStateMachine(item)?.CurrentState is ChaseAndFightState)
					{
						GetOrCreateStateMachine(item).SetState(null);
					}
					item.Task.ClearAllImmediately();
				}
			}
		}

		/// <summary>
		/// With the Primary role the handled set is cleared so SetChaseTasks re-issues chase tasks
		/// to every ped. With PrimaryAlt and an existing player, every encounter ped follows the
		/// player. Any other role does nothing.
		/// </summary>
		private void HandlePhase(GTA.Ped player)
		{
			if (ConfigState == PedRole.Primary)
			{
				HandledHandles.Clear();
				SetChaseTasks();
				return;
			}
			if (ConfigState != PedRole.PrimaryAlt || (object)player == null || !player.Exists())
			{
				return;
			}
			foreach (GTA.Ped item in GetActiveEncounterPeds())
			{
				StartFollowing(item, player);
			}
		}

		private static void SetBlockPermanentEvents(GTA.Ped ped, bool blocked)
		{
			ped.BlockPermanentEvents = blocked;
			Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, blocked);
		}

		/// <summary>
		/// The hold length grows with the text: 1400 ms plus 42 ms per character, clamped to
		/// 1400..4200. For example, 20 characters give 2240 ms and 80 characters give 4760, clamped
		/// to 4200. FailedCount becomes the deadline.
		/// </summary>
		private void BeginTimedHold(GTA.Ped target, string fallbackEnglish)
		{
			PendingAction = null;
			PendingActionTime = 0;
			int num = Math.Min(4200, Math.Max(1400, 1400 + (fallbackEnglish?.Length ?? 0) * 42));
			FailedCount = Game.GameTime + num;
			if (menu != null && menu.IsMenuVisible)
			{
				// The menu is hidden without the normal hide path. IsDisposed marks it so that
				// Update2 shows it again once FailedCount passes.
				menu.HideSilently();
				IsDisposed = true;
			}
			WatchPed(target);
		}

		/// <summary>
		/// The action is scheduled at FailedCount, so it needs BeginTimedHold to have set the
		/// deadline first. A null action is ignored.
		/// </summary>
		private void SetPendingAction(Action executeAction)
		{
			if (executeAction != null)
			{
				PendingAction = executeAction;
				PendingActionTime = FailedCount;
			}
		}

		/// <summary>
		/// Clears the pending action and the re-show flag but leaves FailedCount as it is.
		/// </summary>
		private void CancelPendingAction()
		{
			PendingAction = null;
			IsDisposed = false;
			menu?.Hide();
		}

		private void WatchPed(GTA.Ped ped)
		{
			if ((object)ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
			{
				return;
			}
			// A ped that already has a registered state is left alone. The suppression log is
			// written at most once per 2000 ms.
			if (PedStateRegistry.TryGetStateName(ped, out string stateName, null))
			{
				if (Game.GameTime >= NextFileLogTime)
				{
					DebugUtils.FileLog(config, $"[TravelCamp] intervention suppressed handle={ped.Handle} reason={stateName}");
					NextFileLogTime = Game.GameTime + 2000;
				}
				return;
			}
			// Switching to a new ped first stops the previous watch, which hands that ped back.
			// The scenario flag and position are recorded so StopWatching can send the ped back to
			// them.
			if ((object)TargetPed == null || TargetPed.Handle != ped.Handle)
			{
				StopWatching();
				TargetPed = ped;
				IsRetreating = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, ped.Handle);
				LastKnownPosition = ped.Position;
				ActiveIndex = 0;
				ped.BlockPermanentEvents = true;
				Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, true);
				IsCommandActive = true;
			}
			// Every call, including one for the ped already watched, pushes the loss deadline 8 s
			// ahead.
			LostTicks = Game.GameTime + 8000;
		}

		/// <summary>
		/// The target fields are cleared before the ped is checked, so a missing ped only resets
		/// the flag. The ped is sent back to its recorded position only when it is alive, on foot,
		/// not in combat and not fleeing. Events are unblocked only when this controller blocked
		/// them.
		/// </summary>
		private void StopWatching()
		{
			GTA.Ped ped = TargetPed;
			TargetPed = null;
			LostTicks = 0;
			ActiveIndex = 0;
			if ((object)ped == null || !ped.Exists())
			{
				IsCommandActive = false;
				return;
			}
			bool flag = !ped.IsDead && !ped.IsInVehicle() && !ped.IsInCombat && !ped.IsFleeing;
			bool flag2 = IsRetreating;
			Vector3 position = LastKnownPosition;
			IsRetreating = false;
			DebugUtils.Log(config, $"B: æ¸…ç†çŽ©å®¶å¼ºåŠ¿å¹²é¢„è­¦æˆ’ - ped: {ped.Handle}ï¼Œæ¢å¤AIï¼Œè¿”å›žåŽŸç‚¹ {flag} ({IsCommandActive}) | console: {flag2}, inVeh: {ped.IsInVehicle()}, inCombat: {ped.IsInCombat}, fleeing: {ped.IsFleeing}");
			if (IsCommandActive)
			{
				if (flag)
				{
					ApplyPedBehavior(ped, flag2, position);
				}
				ped.BlockPermanentEvents = false;
				Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
				IsCommandActive = false;
			}
			else if (flag)
			{
				ApplyPedBehavior(ped, flag2, position);
			}
		}

		/// <summary>
		/// Drops the watch only when the ped's handle matches TargetPed, and restores events
		/// without sending the ped back to its original position.
		/// </summary>
		private void ForgetWatchedPed(GTA.Ped ped)
		{
			if ((object)ped == null || TargetPed == null || TargetPed.Handle != ped.Handle)
			{
				return;
			}
			TargetPed = null;
			LostTicks = 0;
			ActiveIndex = 0;
			IsRetreating = false;
			if (IsCommandActive && ped.Exists())
			{
				ped.BlockPermanentEvents = false;
				Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
			}
			IsCommandActive = false;
		}

		private void ApplyPedBehavior(GTA.Ped ped, bool consoleWasActive, Vector3 originalPos)
		{
			PedQuery.ReleasePed(ped, originalPos, consoleWasActive, false, config, null, VehicleSeat.None, true, false, false, false, false, true, null, false);
		}

		/// <summary>
		/// Per-tick order: handoffs, the due pending action, re-showing the menu after a hold, menu
		/// checks, then checks on the watched ped.
		/// </summary>
		public void Update2()
		{
			int gameTime = Game.GameTime;
			UpdateHandoffs();
			if (PendingAction != null && gameTime >= PendingActionTime)
			{
				// The action is cleared before it runs, so any action it schedules through
				// SetPendingAction is kept.
				Action action = PendingAction;
				PendingAction = null;
				IsDisposed = false;
				action();
			}
			if (IsDisposed && gameTime >= FailedCount)
			{
				IsDisposed = false;
				if (TargetPed != null && TargetPed.Exists() && !TargetPed.IsDead)
				{
					menu?.Show();
				}
			}
			if (menu != null && menu.IsMenuVisible)
			{
				if (TryCompleteDeal(gameTime))
				{
					return;
				}
				GTA.Ped ped = menu.GetCurrentPed;
				GTA.Ped ped2 = Game.Player?.Character;
				bool flag = ped2 != null && ped2.Exists() && (ped2.IsInCombat || ped2.IsShooting || ped2.IsInMeleeCombat);
				bool flag2 = ped != null && (!ped.Exists() || ped.IsDead);
				bool flag3 = ped2 != null && ped2.Exists() && ped != null && ped.Exists() && Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, ped.Handle);
				// The menu closes and the watch stops when the player fights, shoots or aims at
				// the menu ped, or when that ped is gone or dead. It also closes when the player
				// moves more than 9 units away.
				if (flag || flag2 || flag3)
				{
					DebugUtils.Log(config, "[Cowering] " + (flag ? "player became aggressive" : (flag3 ? "player entered combat with cowering ped" : $"target {ped.Handle} no longer valid")));
					PendingAction = null;
					IsDisposed = false;
					menu.Hide();
					StopWatching();
					return;
				}
				else if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer)
				{
					if (ped2 != null && ped2.Exists() && ped2.Position.DistanceTo(ped.Position) > 9f)
					{
						DebugUtils.Log(config, $"[Cowering] player distanced from cowering ped {ped.Handle}");
						PendingAction = null;
						IsDisposed = false;
						menu.Hide();
						StopWatching();
						return;
					}
					else
					{
						WatchPed(ped);
					}
				}
			}
			if (TargetPed == null)
			{
				return;
			}
			// If the watched ped has become the player character, its events are unblocked and its
			// tasks cleared without sending it back.
			if (TargetPed.IsPlayer || (Game.Player?.Character != null && Game.Player.Character.Exists() && Game.Player.Character.Handle == TargetPed.Handle))
			{
				DebugUtils.Log(config, $"[ProtectiveCover] ped {TargetPed.Handle} became player - clearing takeover");
				PendingAction = null;
				IsDisposed = false;
				menu?.Hide();
				if (IsCommandActive && TargetPed.Exists())
				{
					TargetPed.BlockPermanentEvents = false;
					Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, TargetPed.Handle, false);
				}
				TargetPed.Task.ClearAll();
				IsCommandActive = false;
				IsRetreating = false;
				TargetPed = null;
				LostTicks = 0;
				ActiveIndex = 0;
				return;
			}
			if (TargetPed.Exists() && (TargetPed.IsInCombat || TargetPed.IsShooting || TargetPed.IsFleeing))
			{
				DebugUtils.Log(config, $"[ProtectiveCover] ped {TargetPed.Handle} became aggressive - clearing takeover");
				PendingAction = null;
				IsDisposed = false;
				menu?.Hide();
				StopWatching();
				return;
			}
			GTA.Ped ped3 = Game.Player?.Character;
			bool flag4 = menu != null && menu.IsMenuVisible;
			bool flag5 = Requests.Count > 0 || Boss != null;
			// The hold has either never started (FailedCount 0 or less) or its deadline has
			// passed.
			bool flag6 = FailedCount <= 0 || gameTime >= FailedCount;
			// The watch ends once nothing keeps it alive: no menu, no re-show, no pending action,
			// the hold over, and no requests or boss.
			bool flag7 = !flag4 && !IsDisposed && PendingAction == null && flag6 && !flag5;
			// LostTicks is extended by WatchPed and while the menu is visible. It expires only
			// when no menu is shown and no action is pending.
			bool flag8 = gameTime >= LostTicks && PendingAction == null && !flag4;
			if ((!TargetPed.Exists() || TargetPed.IsDead) || flag7 || flag8 || ped3 == null || !ped3.Exists())
			{
				StopWatching();
				return;
			}
			if (menu != null && menu.IsMenuVisible)
			{
				LostTicks = gameTime + 8000;
			}
			// While a hold or pending action is running and there are no requests or boss, the ped
			// is turned to face the player every 1500 ms with a 2000 ms task.
			if ((IsDisposed || PendingAction != null || !flag6) && !flag5 && gameTime >= ActiveIndex)
			{
				ActiveIndex = gameTime + 1500;
				Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, TargetPed.Handle, ped3.Handle, 2000);
			}
		}

		public bool RecruitsJoinInteractions
		{
			get
			{
				// Reads true when there is no config, and a set is ignored in that case.
				return config?.RecruitsJoinInteractions ?? true;
			}
			set
			{
				if (config != null)
				{
					config.RecruitsJoinInteractions = value;
				}
			}
		}
	}
}
