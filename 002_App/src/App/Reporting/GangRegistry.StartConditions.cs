/*
 * Decides whether and where gang events may start, and spawns on-foot gang groups for them.
 * SpawnGangEvent builds a ConquestMission at a street point chosen by FindSpawnPosition.
 * CanStartEvent, AreStartConditionsMet and ConflictsWithActiveEvent gate a start against
 * cooldowns, caps, per-condition checks and missions already in activeEvents. FindEventPed,
 * FindAlliedResponder and FindNearestGangPed pick the ped an event centres on. Several checks
 * write their rejection reason into defaultLabel or the debug log instead of throwing.
 */
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions2;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Reporting
{
	internal sealed partial class GangRegistry
	{
		/// <summary>
		/// Returns null when the gang has no model hashes or no leader could be created, so callers
		/// must treat null as "not spawned".
		/// </summary>
		private ConquestMission SpawnGangEvent(EventDefinition definition, GangProfile gang, Vector3 destination, int dispatchedAt, GangLoadout loadout = null)
		{
			List<int> list = PedUtils.GetModelHashesForGang(this.config, gang.GangId);
			if (list.Count == 0)
			{
				return null;
			}
			// The spawn ring radius falls back to twice the stop distance plus 10; for example,
			// StopDistance 5 with no FootSpawnDistance gives 20.
			float num = ((definition.FootSpawnDistance > 0f) ? definition.FootSpawnDistance : (definition.StopDistance * 2f + 10f));
			Vector3 spawnCenter = this.FindSpawnPosition(destination, num);
			ConquestMission dispatchedEvent = new ConquestMission
			{
				Event = definition,
				CombatTask = Slot.Step0Alt,
				RallyPoint = destination,
				LastPosition = destination,
				Cooldown = dispatchedAt,
				Formation = ((loadout != null) ? new LoadoutCursor(loadout) : null)
			};
			// IsFleeing is taken from IsPlayerResponderNearer, which compares the rally point and
			// the chosen spawn centre for this definition.
			dispatchedEvent.IsFleeing = this.IsPlayerResponderNearer(definition, destination, spawnCenter);
			int num2 = definition.RollPedCount(this.random);
			for (int i = 0; i < num2; i++)
			{
				int num3 = list[this.random.Next(list.Count)];
				Model model = new Model(num3);
				// A model that fails to load within 1500 ms is released and that ped slot is
				// skipped, so the group can end up smaller than the rolled count.
				if (!model.Request(1500))
				{
					model.MarkAsNoLongerNeeded();
				}
				else
				{
					// Random.Next has an exclusive upper bound, so each ped is offset by whole
					// metres from -3 to 2 on X and Y around the spawn centre.
					Vector3 position = spawnCenter + new Vector3((float)this.random.Next(-3, 3), (float)this.random.Next(-3, 3), 0f);
					Ped ped = World.CreatePed(model, position, 0f);
					model.MarkAsNoLongerNeeded();
					if (!(ped == null))
					{
						// Marking the ped as a mission entity keeps the game from cleaning it up
						// while the mission still references it.
						Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, new InputArgument[]
						{
							ped.Handle,
							true,
							true
						});
						PedUtils.ApplyGangRelationship(ped, gang);
						PedUtils.ApplyLoadout(ped, gang, false, dispatchedEvent.Formation?.Next());
						// Groups whose GroupType matches the TextSlot851 text get law-ped setup;
						// all others get gang combat stats, loadout boosts and gang combat
						// attributes.
						if (gang.GroupType != null && gang.GroupType.Equals(StringTable.TextSlot851(), StringComparison.OrdinalIgnoreCase))
						{
							PedUtils.SetupLawPed(ped);
						}
						else
						{
							PedUtils.ApplyCombatStats(ped, gang);
							dispatchedEvent.Formation?.Loadout.ApplyBoosts(ped, gang);
							InteractVScript.ApplyGangCombatAttributes(ped);
						}
						PedStateMachine pedStateMachine = new PedStateMachine(ped, null, StringTable.TextSlot7039());
						// Foot speed uses the definition's value when positive; otherwise it is 1
						// for the responder source matching TextSlot7460 and 1.5 for any other.
						float num4 = ((definition.FootSpeed > 0f) ? definition.FootSpeed : (string.Equals(definition.ResponderSource, StringTable.TextSlot7460(), StringComparison.OrdinalIgnoreCase) ? 1f : 1.5f));
						pedStateMachine.SetState(new ApproachState(ped, dispatchedEvent.RallyPoint, definition.StopDistance, num4));
						dispatchedEvent.Machines.Add(pedStateMachine);
						// Only the ped from iteration 0 can become leader. If that first ped fails
						// to load or spawn, the later peds still go to Members and Leader stays
						// null.
						if (i == 0)
						{
							dispatchedEvent.Leader = ped;
						}
						else
						{
							dispatchedEvent.Members.Add(ped);
						}
					}
				}
			}
			// Without a leader the mission is abandoned: every spawned member still present is
			// deleted and null is returned.
			if (dispatchedEvent.Leader == null)
			{
				foreach (Ped member in dispatchedEvent.Members)
				{
					if (member != null && member.Exists())
					{
						member.Delete();
					}
				}
				return null;
			}
			if (definition.BlipEnabled && dispatchedEvent.Leader.Exists())
			{
				Blip blip = this.CreateBlip(dispatchedEvent.Leader, definition);
				if (blip != null)
				{
					dispatchedEvent.Blips.Add(blip);
				}
			}
			return dispatchedEvent;
		}

		/// <summary>
		/// A ped counts as available only if it is on foot, outside any scenario, and currently
		/// walking or running; standing peds fail.
		/// </summary>
		private static bool IsPedAvailable(Ped ped)
		{
			if (ped == null || !ped.Exists() || ped.IsInVehicle())
			{
				return false;
			}
			if (Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, new InputArgument[]
			{
				ped.Handle
			}))
			{
				return false;
			}
			return Function.Call<bool>(Hash.IS_PED_WALKING, new InputArgument[]
			{
				ped.Handle
			}) || Function.Call<bool>(Hash.IS_PED_RUNNING, new InputArgument[]
			{
				ped.Handle
			});
		}

		/// <summary>
		/// Up to 8 random street points are tried at the given radius from the centre. A point
		/// where IsPointClear returns false and that is at least EventMinDistFromPlayer from the
		/// player is returned at once. Otherwise the farthest such point wins, and if none exist
		/// the farthest point tried overall is used.
		/// </summary>
		private Vector3 FindSpawnPosition(Vector3 center, float radius)
		{
			float eventMinDistFromPlayer = this.config.EventMinDistFromPlayer;
			Vector3 position = Game.Player.Character.Position;
			Vector3 vector = center;
			float num = -1f;
			Vector3 zero = Vector3.Zero;
			float num2 = -1f;
			for (int i = 0; i < 8; i++)
			{
				Vector3 vector2 = Vector3.RandomXY() * radius;
				// GetNextPositionOnStreet returns Vector3.Zero when no street is found; the raw
				// offset point is then used instead.
				Vector3 nextPositionOnStreet = World.GetNextPositionOnStreet(center + vector2, true);
				if (nextPositionOnStreet == Vector3.Zero)
				{
					nextPositionOnStreet = center + vector2;
				}
				float num3 = position.DistanceTo(nextPositionOnStreet);
				if (num3 > num)
				{
					num = num3;
					vector = nextPositionOnStreet;
				}
				if (!IsPointClear(nextPositionOnStreet, 6f))
				{
					if (num3 >= eventMinDistFromPlayer)
					{
						return nextPositionOnStreet;
					}
					if (num3 > num2)
					{
						num2 = num3;
						zero = nextPositionOnStreet;
					}
				}
			}
			// num2 stays -1 until some candidate fails IsPointClear, so a non-negative value means
			// such a point was recorded in zero.
			if (!(num2 >= 0f))
			{
				return vector;
			}
			return zero;
		}

		/// <summary>
		/// Returns false with a reason placed in defaultLabel. ignoreLimits skips the cooldown and
		/// the global caps, but the per-definition Max is always enforced.
		/// </summary>
		private bool CanStartEvent(EventDefinition definition, int gameTime, bool ignoreLimits = false)
		{
			EventMatchContext match = new EventMatchContext();
			match.Definition = definition;
			if (!ignoreLimits)
			{
				int num;
				if (this.cooldownUntil.TryGetValue(match.Definition.Name, out num) && gameTime < num)
				{
					// Remaining cooldown is shown in whole seconds by integer division; for
					// example, 4500 ms left shows as 4.
					this.defaultLabel = string.Format(StringTable.TextSlot7461(), (num - gameTime) / 1000);
					return false;
				}
				// Only definitions flagged CountsTowardCap are limited by MaxEvents (live
				// encounters) and MaxPendingEvents (ended encounters).
				if (match.Definition.CountsTowardCap && this.CountLiveEncounters() >= this.config.MaxEvents)
				{
					this.defaultLabel = string.Format(StringTable.TextSlot7462(), this.CountLiveEncounters(), this.config.MaxEvents) + StringTable.TextSlot7463() + this.GetActiveEventSummary();
					return false;
				}
				if (match.Definition.CountsTowardCap && this.CountEndedEncounters() >= this.config.MaxPendingEvents)
				{
					this.defaultLabel = string.Format(StringTable.TextSlot7464(), this.CountEndedEncounters(), this.config.MaxPendingEvents);
					DebugUtils.Log(this.config, string.Format(StringTable.TextSlot7465(), match.Definition.Name, this.CountEndedEncounters(), this.config.MaxPendingEvents));
					return false;
				}
			}
			// Counts active missions the match context treats as the same event; reaching Max
			// blocks another one.
			int num2 = this.activeEvents.Count(match.IsSameEvent);
			if (num2 >= match.Definition.Max)
			{
				this.defaultLabel = string.Format(StringTable.TextSlot7466(), num2, match.Definition.Max);
				return false;
			}
			return true;
		}

		private string GetActiveEventSummary()
		{
			// Builds one label per event name among cap-counting active missions, joined with the
			// TextSlot137 separator; when there are none, the TextSlot7467 text is used.
			List<string> list = this.activeEvents.Where(PredicateCache2.Instance.CountsTowardCap).GroupBy(PredicateCache2.Instance.GetEntryName).Select(PredicateCache2.Instance.BuildGroupLabel).ToList<string>();
			if (list.Count == 0)
			{
				return StringTable.TextSlot7467();
			}
			return string.Join(StringTable.TextSlot137(), list);
		}

		/// <summary>
		/// A definition that is null or has no start conditions always passes. Otherwise conditions
		/// are checked in order and the first failure is logged and stops the check.
		/// </summary>
		private bool AreStartConditionsMet(EventDefinition definition, Vector3 position, Ped leader)
		{
			if (((definition != null) ? definition.StartConditions : null) == null || definition.StartConditions.Count == 0)
			{
				return true;
			}
			foreach (ConditionDef conditionDef in definition.StartConditions)
			{
				if (!this.CheckStartCondition(definition, conditionDef, position, leader))
				{
					DebugUtils.Log(this.config, string.Concat(new string[]
					{
						StringTable.TextSlot7046(),
						definition.Name,
						StringTable.TextSlot7468(),
						conditionDef.Type,
						StringTable.TextSlot7469()
					}));
					return false;
				}
			}
			return true;
		}

		private bool CheckStartCondition(EventDefinition definition, ConditionDef condition, Vector3 position, Ped leader)
		{
			// The type is lowercased before comparison, so matching against the StringTable texts
			// is case-insensitive only if those texts are lowercase.
			string type = condition.Type?.ToLowerInvariant();
			if (type != null)
			{
				if (type == StringTable.TextSlot1465())
				{
					return !this.AreNearbyPedsPresent(condition, position, leader);
				}
				if (type == StringTable.TextSlot7470())
				{
					return this.AreNearbyPedsPresent(condition, position, leader);
				}
				if (type == StringTable.TextSlot7471())
				{
					// EvaluateInteractionCondition and IsLocationClear both return true when
					// something is present, so these two types pass only when nothing is found.
					return !this.EvaluateInteractionCondition(condition, position, leader);
				}
				if (type == StringTable.TextSlot7473())
				{
					return !this.IsLocationClear(condition, position, leader);
				}
				if (type == StringTable.TextSlot7472())
				{
					// The leader is the ped checked here; the position argument is not used for
					// this type.
					return HasPedDiedRecently(condition, leader);
				}
				if (type == StringTable.TextSlot1256())
				{
					return this.HasGangMembersNear(condition, position, null);
				}
				if (type == StringTable.TextSlot4582())
				{
					return !this.HasGangMembersNear(condition, position, null);
				}
				if (type == StringTable.TextSlot7474())
				{
					string text;
					// Passes when poached units within the radius (default 60) reach the required
					// count (default 1). With no economy the count is 0, so the condition fails
					// for any required count above 0.
					return ((this.economy != null) ? this.economy.GetPoachedUnitsNear(position, out text, condition.GetFloat(StringTable.TextSlot1033(), 60f)) : 0) >= (int)condition.GetFloat(StringTable.TextSlot2203(), 1f);
				}
				if (type == StringTable.TextSlot7475())
				{
					// The zone setting defaults to the TextSlot7477 text, which is also the urban
					// branch, so an unset zone checks for an urban zone; an unrecognised zone
					// passes.
					string text2 = condition.GetString(StringTable.TextSlot7476(), StringTable.TextSlot7477()).ToLowerInvariant();
					if (text2 == StringTable.TextSlot7478())
					{
						return PlaceNameUtils.IsRuralZone(position);
					}
					if (text2 == StringTable.TextSlot7479())
					{
						return PlaceNameUtils.IsMilitaryZone(position);
					}
					if (text2 == StringTable.TextSlot7477())
					{
						return PlaceNameUtils.IsUrbanZone(position);
					}
					return true;
				}
			}
			// A null or unrecognised condition type is logged and treated as met, so typos in
			// definitions silently allow the event.
			DebugUtils.Log(this.config, string.Concat(new string[]
			{
				StringTable.TextSlot7046(),
				definition.Name,
				StringTable.TextSlot7480(),
				condition.Type,
				StringTable.TextSlot7481()
			}));
			return true;
		}

		/// <summary>
		/// Despite the name, returns true when the area is occupied: an interaction or hostile ped
		/// is within the radius (default 70), or an active mission not in Slot.Step8Alt has its
		/// rally point there.
		/// </summary>
		private bool IsLocationClear(ConditionDef condition, Vector3 position, Ped leader)
		{
			float @float = condition.GetFloat(StringTable.TextSlot1033(), 70f);
			Vector3 vector = position;
			// The search centre moves to the leader only when the condition's TextSlot1446 setting
			// equals that same key text and the leader exists; otherwise the given position is
			// used.
			if (string.Equals(condition.GetString(StringTable.TextSlot1446(), StringTable.TextSlot3337()), StringTable.TextSlot1446(), StringComparison.OrdinalIgnoreCase) && leader != null && leader.Exists())
			{
				vector = leader.Position;
			}
			if (InteractionChecks.HasAnyInteractionNear(vector, @float))
			{
				return true;
			}
			if (PedStateRegistry.IsHostileNear(vector, @float))
			{
				return true;
			}
			foreach (ConquestMission dispatchedEvent in this.activeEvents)
			{
				if (dispatchedEvent != null && dispatchedEvent.CombatTask != Slot.Step8Alt && dispatchedEvent.Event != null && dispatchedEvent.RallyPoint.DistanceTo(vector) <= @float)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Passes when the ped has been dead for at least the configured seconds (default 20); for
		/// example, 20 s requires 20000 ms since time of death. A duration of 0 or less passes
		/// without checking the ped.
		/// </summary>
		private static bool HasPedDiedRecently(ConditionDef condition, Ped ped)
		{
			float num = condition.GetFloat(StringTable.TextSlot7482(), 20f);
			if (num <= 0f)
			{
				return true;
			}
			if (ped == null || !ped.Exists() || !ped.IsDead)
			{
				return false;
			}
			int num2 = Function.Call<int>(Hash.GET_PED_TIME_OF_DEATH, new InputArgument[]
			{
				ped.Handle
			});
			// A time of death of 0 or less is treated as unknown and fails the check.
			return num2 > 0 && Game.GameTime - num2 >= (int)(num * 1000f);
		}

		/// <summary>
		/// Returns true when any non-player ped within the radius (default 15) is dead or dying;
		/// live peds are ignored. The centre is chosen the same way as in IsLocationClear.
		/// </summary>
		private bool AreNearbyPedsPresent(ConditionDef condition, Vector3 position, Ped leader)
		{
			float @float = condition.GetFloat(StringTable.TextSlot1033(), 15f);
			string @string = condition.GetString(StringTable.TextSlot1446(), StringTable.TextSlot3337());
			Vector3 vector = position;
			if (string.Equals(@string, StringTable.TextSlot1446(), StringComparison.OrdinalIgnoreCase) && leader != null && leader.Exists())
			{
				vector = leader.Position;
			}
			foreach (Ped ped in PedQuery.GetNearbyPeds(vector, @float))
			{
				if (!(ped == null) && ped.Exists() && !ped.IsPlayer && (ped.IsDead || Function.Call<bool>(Hash.IS_PED_DEAD_OR_DYING, new InputArgument[]
				{
					ped.Handle,
					true
				})))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A mission not in Slot.Step8Alt conflicts if it shares the same driver handle, or if it
		/// lies within this definition's search radius and either has the same name
		/// (case-insensitive) or both definitions have named cancel conditions within the smaller
		/// of the two radii.
		/// </summary>
		private bool ConflictsWithActiveEvent(EventDefinition definition, Vector3 position, Ped driver = null)
		{
			float num = GetSearchRadius(definition);
			foreach (ConquestMission dispatchedEvent in this.activeEvents)
			{
				if (dispatchedEvent != null && dispatchedEvent.CombatTask != Slot.Step8Alt && dispatchedEvent.Event != null)
				{
					bool flag = driver != null && driver.Exists() && dispatchedEvent.Driver != null && dispatchedEvent.Driver.Exists() && dispatchedEvent.Driver.Handle == driver.Handle;
					float num2 = dispatchedEvent.RallyPoint.DistanceTo(position);
					if (flag || num2 <= num)
					{
						bool flag2 = string.Equals(dispatchedEvent.Event.Name, definition.Name, StringComparison.OrdinalIgnoreCase);
						bool flag3 = HasCancelConditions(definition) && HasCancelConditions(dispatchedEvent.Event) && num2 <= Math.Min(GetSearchRadius(definition), GetSearchRadius(dispatchedEvent.Event));
						if (flag || flag2 || flag3)
						{
							DebugUtils.Log(this.config, string.Concat(new string[]
							{
								StringTable.TextSlot7046(),
								definition.Name,
								StringTable.TextSlot7483(),
								dispatchedEvent.Event.Name,
								StringTable.TextSlot7484(),
								string.Format(StringTable.TextSlot7485(), num2, flag ? StringTable.TextSlot7486() : StringTable.TextSlot864()),
								flag3 ? StringTable.TextSlot7487() : StringTable.TextSlot864(),
								StringTable.TextSlot4699()
							}));
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// True only when the definition has at least one cancel condition that the
		/// IsNamedCondition predicate accepts.
		/// </summary>
		private static bool HasCancelConditions(EventDefinition definition)
		{
			if (((definition != null) ? definition.CancelConditions : null) != null)
			{
				return definition.CancelConditions.Any(PredicateCache2.Instance.IsNamedCondition);
			}
			return false;
		}

		/// <summary>
		/// Scans peds within DetectRadius plus 50 of origin and keeps those passing every filter.
		/// The counters record where the others were rejected, for the debug log only; num5 counts
		/// both group mismatches and failed movement checks.
		/// </summary>
		private Ped FindEventPed(EventDefinition definition, Ped origin)
		{
			Ped[] nearbyPeds = PedQuery.GetNearbyPeds(origin.Position, definition.DetectRadius + 50f);
			List<Ped> list = new List<Ped>();
			int num = 0;
			int num2 = 0;
			int num3 = 0;
			int num4 = 0;
			int num5 = 0;
			int num6 = 0;
			int num7 = 0;
			foreach (Ped ped in nearbyPeds)
			{
				if (!(ped == null) && ped.Exists() && !ped.IsDead && ped.IsAlive && !ped.IsPlayer && Function.Call<bool>(Hash.IS_PED_HUMAN, new InputArgument[]
				{
					ped.Handle
				}))
				{
					if (PedQuery.IsInAnyInteraction(ped, PedQuery.ActiveInteractions))
					{
						num++;
					}
					else if (PedQuery.IsPedIncapacitated(ped.Handle))
					{
						num2++;
					}
					else
					{
						string text;
						if (PedStateRegistry.TryGetStateName(ped, out text, null))
						{
							num3++;
						}
						else if (definition.DetectRequiresScenario && !Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, new InputArgument[]
						{
							ped.Handle
						}))
						{
							num4++;
						}
						else if (!this.MatchesPedGroup(definition, ped))
						{
							num5++;
						}
						else if (!this.MeetsVehicleRequirements(definition, ped))
						{
							num6++;
						}
						else if (definition.DetectRequiresMoving && !IsPedAvailable(ped))
						{
							num5++;
						}
						else
						{
							Vector3 vector;
							// Definitions that use vehicles also require a road node within 4.5 of
							// the ped.
							if (definition.Vehicles.Count > 0 && !RoadPositioning.TryFindNearbyRoadNode(ped.Position, out vector, 4.5f, 0f))
							{
								num7++;
							}
							else
							{
								list.Add(ped);
							}
						}
					}
				}
			}
			// Alley checking is enabled here, so ParkInAlley definitions only anchor on candidates
			// inside an alley.
			Ped ped2 = this.PickClusterAnchor(definition, origin, list, true);
			if (ped2 != null)
			{
				DebugUtils.Log(this.config, string.Format(StringTable.TextSlot7488(), new object[]
				{
					definition.Name,
					ped2.Handle,
					nearbyPeds.Length,
					list.Count
				}) + string.Format(StringTable.TextSlot7489(), new object[]
				{
					num,
					num2,
					num3,
					num4
				}) + string.Format(StringTable.TextSlot7490(), new object[]
				{
					num5,
					num6,
					num7
				}));
				return ped2;
			}
			DebugUtils.LogState(this.config, StringTable.TextSlot7491() + definition.Name, (list.Count > 0) ? (StringTable.TextSlot7492() + definition.Name + StringTable.TextSlot7494()) : (StringTable.TextSlot7492() + definition.Name + StringTable.TextSlot7493()));
			return null;
		}

		/// <summary>
		/// Returns the first candidate in list order, not the nearest, whose surrounding cluster
		/// fits the definition. The candidate counts itself, since its distance is 0. For example,
		/// with DetectMinCount 3 and DetectRadius 10, a candidate with two other candidates within
		/// 10 is accepted. A DetectMaxCount of 0 or less means no upper limit.
		/// </summary>
		private Ped PickClusterAnchor(EventDefinition definition, Ped origin, List<Ped> candidates, bool checkAlley = true)
		{
			for (int i = 0; i < candidates.Count; i++)
			{
				if (!checkAlley || !definition.ParkInAlley || IsLocationValid(candidates[i].Position))
				{
					Vector3 position = candidates[i].Position;
					if (origin.Position.DistanceTo(position) <= this.GetPlayerMaxDistance(definition))
					{
						// When DetectSameGroup is set, only candidates with the same gang id as
						// this candidate are counted toward its cluster.
						GangId gangId = definition.DetectSameGroup ? PedQuery.GetPedGangId(this.config, candidates[i]) : GangId.None;
						int num = 0;
						foreach (Ped ped in candidates)
						{
							if (position.DistanceTo(ped.Position) <= definition.DetectRadius && (!definition.DetectSameGroup || !(PedQuery.GetPedGangId(this.config, ped) != gangId)))
							{
								num++;
							}
						}
						if (num >= definition.DetectMinCount && (definition.DetectMaxCount <= 0 || num <= definition.DetectMaxCount))
						{
							return candidates[i];
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Finds the closest free ped of the mission's rival gang within DetectRadius plus 60,
		/// measured from the group vehicle if it exists or else from the rally point. Peds in
		/// interactions or with a registered state are skipped. Returns null for GangId.None or
		/// when nothing matches.
		/// </summary>
		private Ped FindNearestGangPed(ConquestMission mission)
		{
			if (mission.RivalGang == GangId.None)
			{
				return null;
			}
			Vector3 origin = ((mission.GroupVehicle != null) && mission.GroupVehicle.Exists()) ? mission.GroupVehicle.Position : mission.RallyPoint;
			Ped ped = null;
			float num = float.MaxValue;
			foreach (Ped ped2 in PedQuery.GetNearbyPeds(origin, mission.Event.DetectRadius + 60f))
			{
				if (!(ped2 == null) && ped2.Exists() && !ped2.IsDead && ped2.IsAlive && !ped2.IsPlayer && Function.Call<bool>(Hash.IS_PED_HUMAN, new InputArgument[]
				{
					ped2.Handle
				}) && !PedQuery.IsInAnyInteraction(ped2, PedQuery.ActiveInteractions))
				{
					string text;
					if (!PedStateRegistry.TryGetStateName(ped2, out text, null))
					{
						if (PedQuery.GetPedGangId(this.config, ped2) == mission.RivalGang)
						{
							float num2 = origin.DistanceTo(ped2.Position);
							if (num2 < num)
							{
								num = num2;
								ped = ped2;
							}
						}
					}
				}
			}
			return ped;
		}

		/// <summary>
		/// Walks active interactions relevant to the definition, skipping those that test finished
		/// and those that already dispatched this event name. Returns from the first interaction
		/// whose eligible participant count fits DetectMinCount and DetectMaxCount. That result is
		/// the first participant passing the fallback predicate, and can be null.
		/// </summary>
		private Ped FindAlliedResponder(EventDefinition definition)
		{
			InteractionSearchContext search = new InteractionSearchContext();
			search.Owner = this;
			search.Definition = definition;
			foreach (Interaction interaction in PedQuery.ActiveInteractions)
			{
				if (interaction != null && IsInteractionRelevant(definition, interaction))
				{
					if (IsInteractionActive(interaction))
					{
						DebugUtils.Log(this.config, string.Concat(new string[]
						{
							StringTable.TextSlot7495(),
							definition.Name,
							StringTable.TextSlot7496(),
							string.Format(StringTable.TextSlot7497(), interaction.InteractionName, interaction.ArrestState),
							string.Format(StringTable.TextSlot7498(), interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.IsInVehicle())
						}));
					}
					else if (!interaction.DispatchedActiveInteractionEvents.Contains(definition.Name))
					{
						List<Ped> list = new List<Ped>();
						if (interaction.LeaderA != null && interaction.LeaderA.Exists())
						{
							list.Add(interaction.LeaderA);
						}
						if (interaction.LeaderB != null && interaction.LeaderB.Exists())
						{
							list.Add(interaction.LeaderB);
						}
						// Allies are added only when the PredicateCache2 filters accept them,
						// after both leaders that still exist.
						list.AddRange(interaction.AlliesA.Where(PredicateCache2.Instance.HasLivingAllyPed).Select(PredicateCache2.Instance.GetAllyPedB));
						list.AddRange(interaction.AlliesB.Where(PredicateCache2.Instance.HasAllyPedC).Select(PredicateCache2.Instance.GetAllyPedC));
						int num = list.Count(search.IsEligible);
						if (num >= definition.DetectMinCount && (definition.DetectMaxCount <= 0 || num <= definition.DetectMaxCount))
						{
							return list.FirstOrDefault(search.IsEligibleFallback);
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first unfinished interaction relevant to the definition that contains the
		/// ped, or null if the definition or ped is missing.
		/// </summary>
		private Interaction FindMatchingInteraction(EventDefinition definition, Ped ped)
		{
			if (definition == null || ped == null || !ped.Exists())
			{
				return null;
			}
			foreach (Interaction interaction in PedQuery.ActiveInteractions)
			{
				if (interaction != null && !IsInteractionActive(interaction) && IsInteractionRelevant(definition, interaction) && IsPedInInteraction(interaction, ped))
				{
					return interaction;
				}
			}
			return null;
		}

		/// <summary>
		/// Forwards to IsInteractionFinished, so "active" here means the interaction has finished,
		/// and callers skip or break on that result.
		/// </summary>
		private static bool IsInteractionActive(Interaction interaction)
		{
			return InteractionChecks.IsInteractionFinished(interaction);
		}

		private static bool IsPedInInteraction(Interaction interaction, Ped ped)
		{
			return InteractionChecks.IsPedInInteraction(interaction, ped);
		}

		private static bool IsInteractionRelevant(EventDefinition definition, Interaction interaction)
		{
			return InteractionChecks.MatchesInteractionRule(definition, interaction);
		}

		private bool EvaluateInteractionCondition(ConditionDef condition, Vector3 position, Ped leader)
		{
			return InteractionChecks.IsThreatNear(condition, position, leader);
		}

		/// <summary>
		/// Definitions whose TriggerMode does not match the TextSlot7400 text, and missions without
		/// an event, always pass. Otherwise, if the driver is in an unfinished relevant
		/// interaction, the mission keeps its target. If that interaction has finished, or none
		/// holds the driver, the driver and rally point move to the leader B of another nearby
		/// unfinished relevant interaction.
		/// </summary>
		private bool TryRedirectToLeader(ConquestMission mission)
		{
			if (((mission != null) ? mission.Event : null) == null || !string.Equals(mission.Event.TriggerMode, StringTable.TextSlot7400(), StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			Ped target = mission.Driver;
			Vector3 vector = (target != null && target.Exists()) ? target.Position : mission.RallyPoint;
			foreach (Interaction interaction in PedQuery.ActiveInteractions)
			{
				if (interaction != null && IsInteractionRelevant(mission.Event, interaction) && IsPedInInteraction(interaction, target))
				{
					if (IsInteractionActive(interaction))
					{
						break;
					}
					return true;
				}
			}
			// The search radius is DetectRadius when positive, else 80, measured from the driver
			// or, if the driver is gone, from the rally point.
			float num = (mission.Event.DetectRadius > 0f) ? mission.Event.DetectRadius : 80f;
			foreach (Interaction interaction2 in PedQuery.ActiveInteractions)
			{
				if (interaction2 != null && !IsInteractionActive(interaction2) && IsInteractionRelevant(mission.Event, interaction2) && interaction2.LeaderB != null && interaction2.LeaderB.Exists() && !interaction2.LeaderB.IsDead && interaction2.LeaderB.Position.DistanceTo(vector) <= num)
				{
					mission.Driver = interaction2.LeaderB;
					mission.RallyPoint = interaction2.LeaderB.Position;
					DebugUtils.Log(this.config, string.Concat(new string[]
					{
						StringTable.TextSlot7046(),
						mission.Event.Name,
						StringTable.TextSlot7499(),
						string.Format(StringTable.TextSlot7500(), interaction2.InteractionName, interaction2.LeaderB.Handle)
					}));
					return true;
				}
			}
			// False means no replacement leader was found within range.
			return false;
		}

		/// <summary>
		/// Checks the gender filter first, then gang affiliation. A DetectGroupRef takes precedence
		/// over DetectGroupType, and a definition with neither set matches no gang ped.
		/// </summary>
		private bool MatchesPedGroup(EventDefinition definition, Ped ped)
		{
			if (!string.IsNullOrEmpty(definition.DetectGender))
			{
				bool flag = definition.DetectGender.Equals(StringTable.TextSlot1458(), StringComparison.OrdinalIgnoreCase);
				// flag is true when DetectGender matches the TextSlot1458 text; the ped is
				// rejected when its being female differs from flag.
				if (ped.Gender == Gender.Female != flag)
				{
					return false;
				}
			}
			GangProfile gangProfile = PedQuery.GetGangProfile(this.config, ped);
			// Peds with no gang profile match only when DetectGroupType equals the TextSlot745
			// text, no group ref is set, and the ped has no gang id.
			if (gangProfile == null && string.Equals(definition.DetectGroupType, StringTable.TextSlot745(), StringComparison.OrdinalIgnoreCase))
			{
				return string.IsNullOrEmpty(definition.DetectGroupRef) && PedQuery.GetPedGangId(this.config, ped) == GangId.None;
			}
			if (gangProfile == null)
			{
				return false;
			}
			if (!string.IsNullOrEmpty(definition.DetectGroupRef))
			{
				return string.Equals(gangProfile.RefName, definition.DetectGroupRef, StringComparison.OrdinalIgnoreCase);
			}
			if (!string.IsNullOrEmpty(definition.DetectGroupType))
			{
				// DetectGroupType may hold a comma-separated list; entries are trimmed and
				// compared case-insensitively, and any single match passes.
				if (definition.DetectGroupType.IndexOf(',') < 0)
				{
					return string.Equals(gangProfile.GroupType, definition.DetectGroupType, StringComparison.OrdinalIgnoreCase);
				}
				foreach (string text in definition.DetectGroupType.Split(new char[]
				{
					','
				}))
				{
					if (string.Equals(gangProfile.GroupType, text.Trim(), StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				return false;
			}
			return false;
		}

		private static bool IsLocationValid(Vector3 position)
		{
			return AlleyLocator.IsInAlley(position);
		}

		private static bool TryGetNearestRoad(Vector3 position, out Vector3 result)
		{
			return AlleyLocator.TryFindAlleySpot(position, out result);
		}

		/// <summary>
		/// Passes with parking left at Vector3.Zero when alley parking does not apply. Otherwise it
		/// passes only if AlleyLocator finds an alley spot, which is returned in parking; failure
		/// is logged.
		/// </summary>
		private bool ValidateAlleyParking(EventDefinition definition, Vector3 position, bool checkAlley, out Vector3 parking)
		{
			parking = Vector3.Zero;
			if (definition == null || !definition.ParkInAlley || !checkAlley)
			{
				return true;
			}
			if (TryGetNearestRoad(position, out parking))
			{
				return true;
			}
			DebugUtils.Log(this.config, string.Concat(new string[]
			{
				StringTable.TextSlot7046(),
				definition.Name,
				StringTable.TextSlot7501()
			}));
			return false;
		}
	}
}
