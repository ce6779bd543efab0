/*
 * Decides when and how configured gang events start, and moves spawned event groups from driving
 * to resolution. UpdateEvents scans each enabled definition on its own timer and finds a target
 * ped, corpse, vehicle or responder for it. Each target is gated by conflict, cancellation,
 * condition and visibility checks before dispatch or spawn. The public TrySpawnEvent,
 * TryStartEvent, TryTriggerPedEvent and TryDispatchInteraction entry points start single events on
 * demand, reading config and adding to the shared activeEvents list. Spawned groups pass through
 * ProcessSpawnedEvent: drive to the rally point, stop, leave vehicles, then ResolveArrivedEvent
 * pairs event peds with nearby law peds and can raise the wanted level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using App.MilitaryPatrols;
using Support;
using Localization;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Enums;

namespace App.Reporting
{
	internal sealed partial class GangRegistry
	{
		/// <summary>
		/// Spawns one event group at a given position using the cop gang profile and a cloned event
		/// template. Returns false without spawning when config is incomplete, when an active event
		/// already satisfies HasNamedOwner, when the cop profile is missing or its GroupType does
		/// not match the required string, when no template matches, or when SpawnEventGroup returns
		/// null.
		/// </summary>
		public bool TrySpawnEvent(Vector3 position)
		{
			if (this.config?.Events == null || this.config.GangLoadouts == null)
			{
				return false;
			}
			if (this.activeEvents.Any(PredicateCache2.Instance.HasNamedOwner))
			{
				DebugUtils.Log(this.config, StringTable.BTB());
				return false;
			}
			GangProfile copProfile;
			if (!this.config.GangLoadouts.TryGetValue(GangId.Cop, out copProfile) || copProfile == null || !string.Equals(copProfile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
			{
				DebugUtils.Log(this.config, StringTable.BTb());
				return false;
			}
			EventDefinition template = this.config.Events.Find(PredicateCache2.Instance.IsNamedEvent);
			if (template == null)
			{
				DebugUtils.Log(this.config, StringTable.BTC());
				return false;
			}
			// Name and ArrivalMode are set on the value returned by Clone, not on the template
			// found in config.Events.
			EventDefinition definition = template.Clone();
			definition.Name = StringTable.BTc();
			definition.ArrivalMode = StringTable.agd();
			ConquestMission mission = this.SpawnEventGroup(definition, copProfile, position, Game.GameTime, definition.Vehicles, default(Vector3));
			if (mission == null)
			{
				DebugUtils.Log(this.config, StringTable.BTD());
				return false;
			}
			// The mission is registered in activeEvents only after all flags and the response mood
			// are set, so the first check in this method sees it on the next call.
			mission.Profile = copProfile;
			mission.IsCompleted = true;
			mission.IsAborted = true;
			mission.IsSpawned = true;
			mission.ResponseMood = new Mood?(Mood.Primary);
			this.activeEvents.Add(mission);
			DebugUtils.Log(this.config, string.Format(StringTable.BTd(), position, mission.EnumeratePeds().Count<Ped>()));
			return true;
		}

		/// <summary>
		/// Starts an event for the player's current gang assignment and reports the outcome through
		/// result. Shade0Alt means the input or player was unusable, Shade1 means no rival ped was
		/// found, Shade0 means started and Shade2 means a target existed but the scene did not
		/// start. Strategy 0 delegates to TryEngageRivalGang, which sets result itself.
		/// </summary>
		internal bool TryStartEvent(GangAssignment assignment, out Priority result)
		{
			result = Priority.Shade0Alt;
			Ped player = Game.Player?.Character;
			if (assignment == null || player == null || !player.Exists() || player.IsDead || assignment.Gang == GangId.None || assignment.Gang == GangId.Civil || string.IsNullOrWhiteSpace(assignment.Label))
			{
				return false;
			}
			GangProfile profile;
			if (!this.config.GangLoadouts.TryGetValue(assignment.Gang, out profile) || profile == null || string.IsNullOrWhiteSpace(profile.RefName))
			{
				return false;
			}
			if (assignment.Strategy == 0)
			{
				return this.TryEngageRivalGang(profile.RefName, player.Position, out result);
			}
			Ped rival = this.FindNearestRivalPed(assignment.Gang, player.Position);
			if (rival == null)
			{
				result = Priority.Shade1;
				return false;
			}
			bool started = this.SpawnEventScene(assignment.Label, profile.RefName, rival, false);
			result = (started ? Priority.Shade0 : Priority.Shade2);
			return started;
		}

		/// <summary>
		/// Tries the two event names in order, each looking for a target within 140 units of
		/// position, and stops at the first event that starts. Only the first name filters its
		/// target by gang: it skips peds with no gang, civilians, the caller's own gang and gangs
		/// the territory reports as allied. foundTarget separates "a target existed but every start
		/// failed" (Shade2) from "no usable target" (Shade1Alt).
		/// </summary>
		private bool TryEngageRivalGang(string refName, Vector3 position, out Priority result)
		{
			bool foundTarget = false;
			GangId ownGang = GangProfile.MapRefNameToGangId(refName);
			string[] eventNames = new string[]
			{
				StringTable.BTE(),
				StringTable.BTe()
			};
			foreach (string eventName in eventNames)
			{
				Ped target = this.FindEventTarget(eventName, position, 140f);
				if (!(target == null) && target.Exists())
				{
					if (string.Equals(eventName, StringTable.BTE(), StringComparison.OrdinalIgnoreCase))
					{
						GangId targetGang = PedQuery.GetGangId(this.config, target);
						if (targetGang == GangId.None || targetGang == GangId.Civil || targetGang == ownGang)
						{
							continue;
						}
						// A null territory makes this comparison false, so without territory data
						// alliances never block a target.
						if (this.territory?.AreAllied(ownGang, targetGang) == true)
						{
							continue;
						}
					}
					foundTarget = true;
					if (this.StartEventWithOptions(eventName, target.Position, refName, target, false, null, StringTable.di()))
					{
						result = Priority.Shade0;
						return true;
					}
				}
			}
			result = (foundTarget ? Priority.Shade2 : Priority.Shade1Alt);
			return false;
		}

		/// <summary>
		/// Rolls the definition's Chance once for the given ped and, on success, spawns the event
		/// group and its entities there. Chance 0 or below never passes; Chance 40 passes when
		/// Next(100) returns 0 to 39, that is 40 of the 100 possible values.
		/// </summary>
		public bool TryTriggerPedEvent(Ped ped)
		{
			EventOwnerMatcher matcher = new EventOwnerMatcher();
			if (ped == null || !ped.Exists() || ped.IsDead || this.config?.Events == null)
			{
				return false;
			}
			matcher.Definition = this.config.Events.Find(PredicateCache2.Instance.IsNamedEventAlt);
			if (matcher.Definition == null)
			{
				return false;
			}
			bool passed = matcher.Definition.Chance > 0 && this.random.Next(100) < matcher.Definition.Chance;
			DebugUtils.Log(this.config, string.Format(StringTable.BTF(), matcher.Definition.Name, matcher.Definition.Chance, passed));
			if (!passed)
			{
				return false;
			}
			EventDefinition definition = matcher.Definition.Clone();
			definition.TriggerMode = StringTable.BTf();
			// The list count is taken before spawning so that Skip(count) below looks only at
			// missions this call added, and not at older missions with the same event name.
			int count = this.activeEvents.Count;
			int gameTime = Game.GameTime;
			if (!this.TrySpawnEventGroup(definition, ped.Position, gameTime, ped))
			{
				return false;
			}
			ConquestMission spawned = this.activeEvents.Skip(count).LastOrDefault(matcher.HasSameEventName);
			if (spawned != null)
			{
				spawned.IsFinished = true;
			}
			// Entities are spawned whether or not a matching mission was found, but the return
			// value reports only whether such a mission exists.
			this.SpawnEventEntities(definition, ped.Position, gameTime, ped);
			return spawned != null;
		}

		/// <summary>
		/// Advances a spawned group one step: while any squad is still driving or far away it
		/// re-issues drive orders; once stopped it orders every living ped out of its vehicle; and
		/// only when no living ped is in a vehicle does it resolve the arrival. Each call makes at
		/// most one of these moves.
		/// </summary>
		private void ProcessSpawnedEvent(ConquestMission mission, int now)
		{
			if (mission == null)
			{
				return;
			}
			if (!this.AreEventPedsStopped(mission))
			{
				this.DriveEventPedsToTarget(mission, now);
				return;
			}
			bool allOnFoot = true;
			foreach (Ped ped in mission.EnumeratePeds())
			{
				if (!(ped == null) && ped.Exists() && !ped.IsDead && ped.IsInVehicle())
				{
					allOnFoot = false;
					PedUtils.TaskLeaveVehicle(this.config, ped, ped.CurrentVehicle, 0, StringTable.BTG());
				}
			}
			if (!allOnFoot)
			{
				return;
			}
			this.ResolveArrivedEvent(mission);
		}

		/// <summary>
		/// Returns false while any squad with a live vehicle and live driver is farther than the
		/// detect radius from the center or moving at 2.5 or faster. Squads missing either entity
		/// never block, so an empty or wrecked squad list counts as stopped. With DetectRadius 0
		/// the radius falls back to 80, and the center is the mission driver if it exists, else the
		/// rally point.
		/// </summary>
		private bool AreEventPedsStopped(ConquestMission mission)
		{
			float radius = (mission.Event.DetectRadius > 0f) ? mission.Event.DetectRadius : 80f;
			Vector3 center = (mission.Driver != null && mission.Driver.Exists()) ? mission.Driver.Position : mission.RallyPoint;
			foreach (ConquestSquad squad in mission.Squads)
			{
				if (!(squad?.Vehicle == null) && squad.Vehicle.Exists() && !squad.Vehicle.IsDead && !(squad.Driver == null) && squad.Driver.Exists() && !squad.Driver.IsDead && (squad.Vehicle.Position.DistanceTo(center) > radius || squad.Vehicle.Speed >= 2.5f))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Throttled to one round of drive orders every 2000 ms, using GroupSize as the time of the
		/// last round. With GroupSize 10000, a call at 11500 returns at once and a call at 12000
		/// issues orders and stores 12000.
		/// </summary>
		private void DriveEventPedsToTarget(ConquestMission mission, int now)
		{
			if (now - mission.GroupSize < 2000)
			{
				return;
			}
			Vector3 target = mission.RallyPoint;
			Vector3 roadNode;
			// A road node near the rally point is preferred as the drive target; if none is found
			// the rally point itself is used.
			if (TryFindRoadNode(mission.RallyPoint, out roadNode))
			{
				target = roadNode;
			}
			foreach (ConquestSquad squad in mission.Squads)
			{
				if (!(squad?.Vehicle == null) && squad.Vehicle.Exists() && !squad.Vehicle.IsDead && !(squad.Driver == null) && squad.Driver.Exists() && !squad.Driver.IsDead && squad.Driver.IsInVehicle())
				{
					float stopDistance = this.GetMemberStopDistance(mission, squad.Index);
					// Orders are re-sent only to squads not yet within their member-specific stop
					// distance, so squads that have arrived are left alone.
					if (!this.IsVehicleNearTarget(squad.Vehicle, target, stopDistance, false, null))
					{
						this.DriveTo(squad.Driver, squad.Vehicle, target, stopDistance, mission.Event.DriveSpeed, mission.Event.DrivingStyle, 0f, true);
					}
				}
			}
			mission.GroupSize = now;
		}

		/// <summary>
		/// Pairs each free, on-foot law ped near the event with one living event ped through the
		/// interaction factory, counting successful pairings. Event peds that got no pairing are
		/// handed to ManagePedBehaviour. For finished missions the wanted level is raised and the
		/// nearest unpaired event ped is sent to arrest the player. IsRunning ends up true only if
		/// at least one interaction started.
		/// </summary>
		private void ResolveArrivedEvent(ConquestMission mission)
		{
			UntrackedPedPredicate untracked = new UntrackedPedPredicate();
			InteractionDefinition definition = this.FindInteractionDefinition(StringTable.My());
			// Both lists are filtered to living peds and de-duplicated by handle, because
			// CollectEventPeds can return the same ped from several interactions and from the
			// responder scan.
			List<Ped> eventPeds = mission.EnumeratePeds().Where(IsPedAlive).Distinct(new PedHandleComparer()).ToList<Ped>();
			List<Ped> lawPeds = this.CollectEventPeds(mission).Where(IsPedAlive).Where(PredicateCache2.Instance.IsFreeOnFoot).Distinct(new PedHandleComparer()).ToList<Ped>();
			untracked.Handles = new HashSet<int>();
			int started = 0;
			if (definition != null)
			{
				foreach (Ped lawPed in lawPeds)
				{
					Ped partner = eventPeds.FirstOrDefault(untracked.IsUntracked);
					if (partner == null)
					{
						// The loop stops once the predicate accepts no event ped, so extra law
						// peds beyond the available partners are left unpaired.
						break;
					}
					GangId lawGang = PedQuery.GetGangId(this.config, lawPed);
					Interaction interaction = this.interactionFactory(partner, lawPed, PedQuery.GetGangId(this.config, partner), lawGang, definition);
					if (interaction != null)
					{
						// A partner handle is recorded only when the factory returns an
						// interaction; a null result leaves that partner available for the next
						// law ped.
						untracked.Handles.Add(partner.Handle);
						if (mission.CurrentInteraction == null)
						{
							// Only the first successful interaction is kept as CurrentInteraction;
							// later ones are counted but not stored on the mission.
							mission.CurrentInteraction = interaction;
						}
						started++;
						DebugUtils.Log(this.config, string.Format(StringTable.BTg(), partner.Handle, lawPed.Handle));
					}
				}
			}
			if (mission.IsFinished && mission.Event.ArrivalWantedLevel > 0)
			{
				// Math.Max means arrival can only raise the wanted level: a current level of 1
				// with ArrivalWantedLevel 3 becomes 3, while a current level of 4 stays 4.
				int wantedLevel = Math.Max(Game.Player.Wanted.WantedLevel, mission.Event.ArrivalWantedLevel);
				Game.Player.Wanted.SetWantedLevel(wantedLevel, false);
				Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
			}
			foreach (Ped eventPed in eventPeds)
			{
				if (!untracked.Handles.Contains(eventPed.Handle))
				{
					this.ManagePedBehaviour(eventPed, false, false, false);
				}
			}
			if (mission.IsFinished)
			{
				this.SetupPursuers(eventPeds, untracked.Handles);
			}
			mission.IsRunning = (started > 0);
			mission.CombatTask = Slot.Step8Alt;
			DebugUtils.Log(this.config, string.Format(StringTable.BTH(), new object[]
			{
				eventPeds.Count,
				lawPeds.Count,
				started,
				mission.IsFinished
			}));
		}

		/// <summary>
		/// Picks the candidate ped nearest the player, using the filter's IsCandidate and
		/// DistanceToReference, and gives it an arrest task against the player. Nothing happens
		/// when the player ped is missing or dead or when no candidate remains.
		/// </summary>
		private void SetupPursuers(List<Ped> peds, HashSet<int> handles)
		{
			ConditionalPedFilter filter = new ConditionalPedFilter();
			filter.Handles = handles;
			filter.Reference = Game.Player.Character;
			if (filter.Reference == null || !filter.Reference.Exists() || filter.Reference.IsDead)
			{
				return;
			}
			Ped pursuer = peds.Where(filter.IsCandidate).OrderBy(filter.DistanceToReference).FirstOrDefault<Ped>();
			if (pursuer == null)
			{
				return;
			}
			PedUtils.SetupLawPed(pursuer);
			// Both the property and the native call re-enable reaction to non-temporary events, so
			// the arrest task is not suppressed by an earlier block.
			pursuer.BlockPermanentEvents = false;
			Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, new InputArgument[]
			{
				pursuer.Handle,
				false
			});
			Function.Call(Hash.TASK_ARREST_PED, new InputArgument[]
			{
				pursuer.Handle,
				filter.Reference.Handle
			});
			DebugUtils.Log(this.config, string.Format(StringTable.BTh(), pursuer.Handle, Game.Player.Wanted.WantedLevel));
		}

		/// <summary>
		/// Gathers side-A leaders and their ally peds from every interaction with the matching name
		/// whose side-B leader exists within the detect radius of the event center. Radius and
		/// center follow the same fallbacks as AreEventPedsStopped. Finished missions also add
		/// responder peds near the center. The list may hold duplicates and dead peds; the caller
		/// filters them.
		/// </summary>
		private IEnumerable<Ped> CollectEventPeds(ConquestMission mission)
		{
			List<Ped> list = new List<Ped>();
			float radius = (mission.Event.DetectRadius > 0f) ? mission.Event.DetectRadius : 80f;
			Vector3 center = (mission.Driver != null && mission.Driver.Exists()) ? mission.Driver.Position : mission.RallyPoint;
			foreach (Interaction interaction in PedQuery.Interactions)
			{
				if (interaction != null && string.Equals(interaction.InteractionName, StringTable.KC(), StringComparison.OrdinalIgnoreCase) && !(interaction.LeaderB == null) && interaction.LeaderB.Exists())
				{
					if (interaction.LeaderB.Position.DistanceTo(center) <= radius)
					{
						if (interaction.LeaderA != null)
						{
							list.Add(interaction.LeaderA);
						}
						list.AddRange(interaction.AlliesA.Where(PredicateCache2.Instance.HasAllyPed).Select(PredicateCache2.Instance.GetAllyPed));
					}
				}
			}
			if (mission.IsFinished)
			{
				list.AddRange(PedQuery.GetPedsNear(center, radius).Where(PedQuery.IsResponderPed));
			}
			return list;
		}

		private static bool IsPedAlive(Ped ped)
		{
			return ped != null && ped.Exists() && !ped.IsDead;
		}

		/// <summary>
		/// Runs every enabled event definition on its own schedule. Skipped entirely when all
		/// events are disabled or PedQuery reports suspension. When the player is near an
		/// interaction, only definitions whose trigger mode equals the BTI string, or that satisfy
		/// MatchesEventName, are still scanned. The remaining checks are ordered so each skipped
		/// definition logs a single reason, and the trigger mode then selects how the target is
		/// found.
		/// </summary>
		private void UpdateEvents(int now)
		{
			if (this.config.AllEventsDisabled)
			{
				return;
			}
			if (PedQuery.IsSuspended())
			{
				return;
			}
			int currentHour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
			Ped playerPed = Game.Player.Character;
			bool busy = playerPed != null && playerPed.Exists() && this.HasNearbyInteraction(playerPed.Position, false);
			this.PruneCaches(now);
			foreach (EventDefinition definition in this.config.Events)
			{
				if (!this.config.DisabledEventNames.Contains(definition.Name))
				{
					if (string.Equals(definition.Name, StringTable.LA(), StringComparison.OrdinalIgnoreCase))
					{
						// The definition named by this string runs only while an economy exists
						// and reports enabled.
						if (this.economy == null || !this.economy.IsEnabled)
						{
							continue;
						}
					}
					if (!busy || string.Equals(definition.TriggerMode, StringTable.BTI(), StringComparison.OrdinalIgnoreCase) || MatchesEventName(definition))
					{
						int nextRun;
						// lastRunTimes holds the next allowed run time, not the last one. With
						// ScanIntervalMs 5000 and now 10000 the entry becomes 15000; a negative
						// interval is clamped to 0, so that definition runs every call.
						if (!this.lastRunTimes.TryGetValue(definition.Name, out nextRun) || now >= nextRun)
						{
							// The timer is advanced before any check, so a definition that fails
							// its checks still waits a full interval before its next scan.
							this.lastRunTimes[definition.Name] = now + Math.Max(0, definition.ScanIntervalMs);
							string reason;
							if (this.MatchesConquestEvent(definition) && this.CheckProposalCooldown(now, out reason))
							{
								DebugUtils.LogState(this.config, StringTable.BTi(), StringTable.BTJ() + definition.Name + StringTable.BTj() + reason);
							}
							else if (!this.CanStartEvent(definition, now, false))
							{
								DebugUtils.LogState(this.config, StringTable.BTK() + definition.Name, StringTable.BpN() + definition.Name + StringTable.BTk() + this.defaultLabel + StringTable.hS());
							}
							else if (!definition.IsActiveAtHour(currentHour))
							{
								DebugUtils.LogState(this.config, StringTable.BTK() + definition.Name, string.Format(StringTable.BTL(), definition.Name, currentHour));
							}
							else if (string.Equals(definition.TriggerMode, StringTable.agD(), StringComparison.OrdinalIgnoreCase))
							{
								// When there is no player ped, the player-position conflict check
								// is skipped and the search continues.
								if (playerPed == null || !playerPed.Exists() || !this.ConflictsWithActiveEvent(definition, playerPed.Position, null))
								{
									Ped target = this.FindEventPed(definition, playerPed);
									if (target == null)
									{
										DebugUtils.LogState(this.config, StringTable.BTK() + definition.Name, StringTable.BpN() + definition.Name + StringTable.BTl());
										continue;
									}
									if (this.ConflictsWithActiveEvent(definition, target.Position, target))
									{
										DebugUtils.LogState(this.config, StringTable.BTK() + definition.Name, string.Format(StringTable.BTM(), definition.Name, target.Handle));
										continue;
									}
									if (this.IsCancelledNearby(definition, target.Position))
									{
										DebugUtils.LogState(this.config, StringTable.BTK() + definition.Name, string.Format(StringTable.BTm(), definition.Name, target.Handle));
										continue;
									}
									if (!this.AreStartConditionsMet(definition, target.Position, target))
									{
										DebugUtils.LogState(this.config, StringTable.BTK() + definition.Name, string.Format(StringTable.BTN(), definition.Name, target.Handle));
										continue;
									}
									// Definitions that disallow being seen skip targets for which
									// IsPointClear returns true within 6 units.
									if (!definition.AllowInView && IsPointClear(target.Position, 6f))
									{
										DebugUtils.LogState(this.config, StringTable.BTK() + definition.Name, string.Format(StringTable.BTn(), definition.Name, target.Handle));
										continue;
									}
									// Dispatch happens only for definitions that IsEventEligible
									// rejects, but entities are spawned in both cases.
									if (!IsEventEligible(definition))
									{
										this.TryDispatch(definition, target, now);
									}
									this.SpawnEventEntities(definition, target.Position, now, target);
								}
							}
							else if (string.Equals(definition.TriggerMode, StringTable.BTI(), StringComparison.OrdinalIgnoreCase))
							{
								Ped responder = this.FindAlliedResponder(definition);
								if (responder == null || !this.TryPassChance(definition, responder) || this.ConflictsWithActiveEvent(definition, responder.Position, responder) || this.IsCancelledNearby(definition, responder.Position))
								{
									continue;
								}
								if (!this.AreStartConditionsMet(definition, responder.Position, responder))
								{
									continue;
								}
								if (!IsEventEligible(definition))
								{
									this.TryDispatch(definition, responder, now);
								}
								this.SpawnEventEntities(definition, responder.Position, now, responder);
							}
							else if (string.Equals(definition.TriggerMode, StringTable.BrW(), StringComparison.OrdinalIgnoreCase))
							{
								Ped corpse = this.FindCorpse(definition, playerPed);
								if (corpse != null && (MatchesEventName(definition) || !this.ConflictsWithActiveEvent(definition, corpse.Position, corpse)) && this.AreStartConditionsMet(definition, corpse.Position, corpse))
								{
									// The corpse is recorded as handled only when the spawn
									// succeeds and the definition satisfies MatchesEventName;
									// FindCorpse records corpses itself on the other path.
									if (!IsEventEligible(definition) && this.TrySpawnEventGroup(definition, corpse.Position, now, corpse) && MatchesEventName(definition))
									{
										this.handledCorpses.Add(corpse.Handle);
									}
									this.SpawnEventEntities(definition, corpse.Position, now, null);
								}
							}
							else if (string.Equals(definition.TriggerMode, StringTable.BTO(), StringComparison.OrdinalIgnoreCase))
							{
								Vehicle vehicle = this.FindEventVehicle(definition, playerPed);
								if (vehicle != null && !this.ConflictsWithActiveEvent(definition, vehicle.Position, null) && this.AreStartConditionsMet(definition, vehicle.Position, null))
								{
									// Here the visibility rule is the reverse form of the ped
									// branch: the group spawns when the definition allows view or
									// IsPointClear is false.
									if (definition.AllowInView || !IsPointClear(vehicle.Position, 6f))
									{
										this.TrySpawnEventGroup(definition, vehicle.Position, now, null);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Rolls the definition's Chance at most once per interaction and remembers the result in
		/// that interaction's evaluated and approved sets, so later scans get the same answer
		/// without rolling again. Chance 100 or more always passes; when there is no matching
		/// interaction it fails. Chance 25 passes for Next(100) values 0 to 24.
		/// </summary>
		private bool TryPassChance(EventDefinition definition, Ped ped)
		{
			if (definition == null || definition.Chance >= 100)
			{
				return true;
			}
			Interaction interaction = this.FindMatchingInteraction(definition, ped);
			if (interaction == null)
			{
				return false;
			}
			if (interaction.EvaluatedActiveInteractionEvents.Contains(definition.Name))
			{
				return interaction.ApprovedActiveInteractionEvents.Contains(definition.Name);
			}
			interaction.EvaluatedActiveInteractionEvents.Add(definition.Name);
			bool passed = definition.Chance > 0 && this.random.Next(100) < definition.Chance;
			if (passed)
			{
				interaction.ApprovedActiveInteractionEvents.Add(definition.Name);
			}
			DebugUtils.Log(this.config, StringTable.BTo() + definition.Name + StringTable.BTP() + interaction.InteractionName + StringTable.aMF() + string.Format(StringTable.BTp(), definition.Chance, passed));
			return passed;
		}

		/// <summary>
		/// Dispatches the event found by IsNamedEventB at the interaction's side-B leader. Refuses
		/// when events are missing or disabled, when that event name is disabled or already listed
		/// as dispatched for this interaction, when the leader is gone or dead, when the
		/// interaction is active, or when CanStartEvent rejects it. stage and attempt are used only
		/// in the log message.
		/// </summary>
		public bool TryDispatchInteraction(Interaction interaction, int stage, int attempt)
		{
			if (this.config?.Events == null || this.config.AllEventsDisabled || this.config.DisabledEventNames.Contains(StringTable.BTQ()) || interaction == null || interaction.LeaderB == null || !interaction.LeaderB.Exists() || interaction.LeaderB.IsDead || interaction.DispatchedActiveInteractionEvents.Contains(StringTable.BTQ()) || IsInteractionActive(interaction))
			{
				return false;
			}
			EventDefinition eventDefinition = this.config.Events.Find(PredicateCache2.Instance.IsNamedEventB);
			int gameTime = Game.GameTime;
			if (eventDefinition == null || !this.CanStartEvent(eventDefinition, gameTime, false))
			{
				return false;
			}
			bool dispatched = this.TryDispatch(eventDefinition, interaction.LeaderB, gameTime);
			DebugUtils.Log(this.config, string.Format(StringTable.BTq(), stage) + string.Format(StringTable.BTR(), attempt, interaction.LeaderB.Handle, dispatched));
			return dispatched;
		}

		/// <summary>
		/// Returns the first vehicle in query order within the detect radius (80 when unset) of the
		/// origin that is alive, driveable, not a random parked vehicle, has no living driver, does
		/// not hold the player, and is within the player's max distance. Vehicles within 5 units of
		/// the rally point of an active event with the same name are skipped so one vehicle does
		/// not start the event twice.
		/// </summary>
		private Vehicle FindEventVehicle(EventDefinition definition, Ped origin)
		{
			float radius = 80f;
			if (definition.DetectRadius > 0f)
			{
				radius = definition.DetectRadius;
			}
			float maxDistance = this.GetPlayerMaxDistance(definition);
			foreach (Vehicle vehicle in PedQuery.GetVehiclesNear(origin.Position, radius))
			{
				if (!(vehicle == null) && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, new InputArgument[]
				{
					vehicle.Handle
				}) && !vehicle.IsDead && vehicle.IsDriveable && vehicle.PopulationType != EntityPopulationType.RandomParked)
				{
					Ped driver = vehicle.GetPedOnSeat(VehicleSeat.Driver);
					if ((!(driver != null) || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, new InputArgument[]
					{
						driver.Handle
					}) || !driver.IsAlive) && !Game.Player.Character.IsInVehicle(vehicle) && origin.Position.DistanceTo(vehicle.Position) <= maxDistance)
					{
						bool taken = false;
						foreach (ConquestMission queuedEvent in this.activeEvents)
						{
							if (queuedEvent.Event.Name == definition.Name && queuedEvent.RallyPoint.DistanceTo(vehicle.Position) < 5f)
							{
								taken = true;
								break;
							}
						}
						if (!taken)
						{
							return vehicle;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Runs at most once every 30000 ms; lastAssembleMs holds the next allowed time. It drops
		/// handles from the handled-corpse set and the log cache according to the two predicates,
		/// which keeps both collections from growing without limit.
		/// </summary>
		private void PruneCaches(int now)
		{
			if (now < this.lastAssembleMs)
			{
				return;
			}
			this.lastAssembleMs = now + 30000;
			this.handledCorpses.RemoveWhere(PredicateCache2.Instance.IsNotNativeFlaggedAlt);
			foreach (int handle in this.lastLogMessages.Keys.Where(PredicateCache2.Instance.IsNotNativeFlaggedB).ToList<int>())
			{
				this.lastLogMessages.Remove(handle);
			}
		}

		/// <summary>
		/// Logs the formatted state for a ped handle only when it differs from the last message
		/// logged for that handle, so a state repeated on every scan is written once. Because the
		/// message includes the definition name, a switch between definitions logs again.
		/// </summary>
		private void LogPedStateOnce(EventDefinition definition, int handle, string state)
		{
			string message = string.Format(StringTable.BTr(), new object[]
			{
				definition.Name,
				handle,
				state
			});
			string previous;
			if (this.lastLogMessages.TryGetValue(handle, out previous) && previous == message)
			{
				return;
			}
			this.lastLogMessages[handle] = message;
			DebugUtils.Log(this.config, message);
		}

		/// <summary>
		/// Returns the first dead non-player ped within the detect radius plus 50 and within the
		/// player's max distance that has not been handled, is not declared dead or reserved by
		/// EMS, passes any group filters, and has a gang witness when required. With DetectRadius 0
		/// the search radius is 50. The returned corpse is marked handled, so the same body is not
		/// returned again.
		/// </summary>
		private Ped FindCorpse(EventDefinition definition, Ped origin)
		{
			if (MatchesEventName(definition))
			{
				return this.FindCorpseForEvent(definition, origin);
			}
			float radius = definition.DetectRadius + 50f;
			foreach (Ped ped in PedQuery.GetPedsNear(origin.Position, radius))
			{
				if (!(ped == null) && ped.Exists() && ped.IsDead && !ped.IsPlayer)
				{
					if (origin.Position.DistanceTo(ped.Position) <= this.GetPlayerMaxDistance(definition) && !this.handledCorpses.Contains(ped.Handle))
					{
						if (SceneTargetResolver.WasCorpseEmsDeclaredDead(ped.Handle))
						{
							this.LogPedStateOnce(definition, ped.Handle, StringTable.BTS());
							continue;
						}
						if (SceneTargetResolver.IsCorpseEmsReserved(ped.Handle))
						{
							this.LogPedStateOnce(definition, ped.Handle, StringTable.BTs());
							continue;
						}
						// The group-type filter is off when DetectGroupType is empty or equals the
						// Oj string; the group-ref filter is off only when DetectGroupRef is
						// empty.
						bool matchGroupType = !string.IsNullOrEmpty(definition.DetectGroupType) && !string.Equals(definition.DetectGroupType, StringTable.Oj(), StringComparison.OrdinalIgnoreCase);
						bool matchGroupRef = !string.IsNullOrEmpty(definition.DetectGroupRef);
						if (matchGroupType || matchGroupRef)
						{
							GangId gangId = PedQuery.GetGangId(this.config, ped);
							GangProfile gangProfile = null;
							if (gangId != GangId.None)
							{
								this.config.GangLoadouts.TryGetValue(gangId, out gangProfile);
							}
							// A ped with no gang or no profile is compared through the Hi fallback
							// string, so the type filter can still match peds without a profile.
							if (matchGroupType && !string.Equals(gangProfile?.GroupType ?? StringTable.Hi(), definition.DetectGroupType, StringComparison.OrdinalIgnoreCase))
							{
								continue;
							}
							if (matchGroupRef && (gangProfile == null || !string.Equals(gangProfile.RefName, definition.DetectGroupRef, StringComparison.OrdinalIgnoreCase)))
							{
								continue;
							}
						}
						if (!definition.DetectRequiresWitness || this.HasGangWitness(ped.Position, definition.DetectWitnessRadius))
						{
							this.handledCorpses.Add(ped.Handle);
							return ped;
						}
					}
				}
			}
			return null;
		}
	}
}
