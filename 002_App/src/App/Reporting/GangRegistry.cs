/*
 * Runs gang conquest missions and ride-along invitations. For a conquest, the code finds idle peds
 * of one gang near an anchor ped and makes them persistent. It gives each one a per-ped state
 * machine, with the leader's machine kept first in the mission's Machines list. UpdateConquest
 * then moves the group through the Approach, Chat, Rally and Complete assembly phases. It handles
 * hugs and an optional offer for the player to lead, and finally hands off to StartMarch toward
 * the nearest rival spot or ped. Ride-alongs share two timestamps, nextRideAlongMs and
 * nextConquestTick, which gate both the periodic roll and the fight-end trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnimationStates;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.UI;
using Localization;
using Support;

namespace App.Reporting
{
internal sealed partial class GangRegistry
	{
		/// <summary>
		/// Eighteen seconds, the same length HandleHugs passes to HugGuyInteraction.
		/// </summary>
		private const int HugDurationMs = 18000;
		private const float ChatRangeMeters = 4.5f;
		private const float HugRangeFactor = 0.65f;
		private const float ChatSpacingFactor = 1.15f;
		private const float RallyRadiusFactor = 1.6f;
		private const float SpreadFactor = 1.3f;
		private ConquestTracker activeBlip;
		private const int MaxPedSlots = 128;
		private int conquestTick;
		private bool canSpawn;
		private const float ChaseRangeMeters = 70f;
		private const float StopSpeed = 8f;
		private const int ScanIntervalMs = 5000;
		private const float BlipRadiusMeters = 60f;
		private int nextCorpseClearTick;
		private readonly Config config;
		private readonly Random random;
		private readonly InteractV.Runtime.TerritoryEngine territory;
		private readonly CarjackController convoyController;
		private readonly EventTaskPlanner combatTasks;
		private readonly AttackCoordinator driveTasks;
		private readonly PursuitSearch encounterRunner;
		private readonly EventCooldownTracker cooldowns;
		private readonly GangResponseController hugService;
		private readonly ConquestSpawner eventDirector;
		private readonly GangSpawner gangCrowdBuilder;
		/// <summary>
		/// Returns true while any active event or conquest record exists. Otherwise it defers to
		/// the flyover director and returns false when that director is null.
		/// </summary>
		internal bool IsBusy()
		{
			if (this.activeEvents.Count <= 0 && this.conquestRecords.Count <= 0)
			{
				FlyoverSpawner flyovers = this.ambientDirector;
				return flyovers != null && flyovers.HasActiveFlyovers;
			}
			return true;
		}
		private static GangRegistry Instance;
		private readonly FlyoverSpawner ambientDirector;
		private readonly GangOperationManager encounterDispatcher;
		private readonly InteractV.Runtime.FactionBrain factionBrain;
		private readonly InteractV.Runtime.Economy.FactionEconomyService economy;
		private readonly Func<Ped, Ped, GangId, GangId, InteractionDefinition, Interaction> interactionFactory;
		private readonly InteractV.Runtime.Economy.StreetCrowdTracker crowdTracker;
		/// <summary>
		/// Despite the name, TryStartRideAlong treats any positive value from this delegate as a
		/// reason to refuse. A null delegate counts as 0.
		/// </summary>
		private readonly Func<int> gameTimeSource;
		private Func<List<Ped>, Interaction, HashSet<int>> allyPedCollector;
		private Func<Ped, bool> pedFilter;
		/// <summary>
		/// Earliest game time at which TryPlayerLeadProposal may offer leadership to the player.
		/// </summary>
		private int nextLeadProposalMs;
		private ConquestLeadershipMenuController leadershipMenu;
		private Action completionCallback;
		private Func<ConquestVehicleConvoyContext, bool> convoyFilter;
		internal const float MarchSpacingMeters = 40f;
		internal const float FormationSpacingMeters = 28f;
		internal const double FormationSpreadRatio = 0.7;
		private int lastScanMs;
		private const float SquadRadiusMeters = 80f;
		private const int ConquestMaxDurationMs = 60000;
		private const float ApproachRadiusMeters = 80f;
		private const int AssembleTimeoutMs = 60000;
		private int lastAssembleMs;
		private int lastRallyMs;
		/// <summary>
		/// Cooldown end after a successful ride-along. Both the periodic roll and the fight-end
		/// trigger check it.
		/// </summary>
		private int nextRideAlongMs;
		/// <summary>
		/// Time of the next periodic ride-along roll. Only TryPhoneReinforce checks it, and a
		/// successful ride-along pushes it to the same value as nextRideAlongMs.
		/// </summary>
		private int nextConquestTick;
		private readonly int maxConcurrentConquests;
		private const int MarchTimeoutMs = 45000;
		private const int PlayerCooldownMs = 90000;
		internal const int MinPedsToStart = 2000;
		internal const int MaxRoutePlanMs = 120000;
		private const int MinFormationRows = 3;
		internal const int MaxFormationRows = 4;
		private const int ChatMs = 2500;
		private const int RallyMs = 2000;
		private const float RivalSpotRadiusMeters = 45f;
		private const float HugRadiusMeters = 9f;
		private const float ReinforceRadiusMeters = 80f;
		private const int ReinforceCooldownMs = 5000;
		private const float MinimumLeaderDistance = 25f;
		private int lastLeaderCheckMs;
		private const float LeaderSpacingMeters = 8f;
		private const float MemberSpacingMeters = 5f;
		private const float ArrivalPaddingMeters = 3f;
		private const float StopPaddingMeters = 3f;
		private const float SlowdownMeters = 2f;
		private const float WaitRadiusMeters = 10f;
		private const float ThreatRadiusMeters = 30f;
		private const int ProximityScanMs = 8000;
		private const string BlankAvatarName = "CHAR_BLANK_ENTRY";
		private readonly StringJoiner cooldownStore;
		private const int ReinforceCheckMs = 45000;
		private const float SpawnDistanceMeters = 120f;
		private const float DespawnDistanceMeters = 120f;
		private int nextAlertTime;
		private const string PlayerBackupScenario = "player_police_backup";
		private const string ShopkeeperRobberyScenario = "police_response_shopkeeper_robbery";
		private const float ShopRobberyRadiusMeters = 50f;
		private const int MaxShopHelpers = 3;
		private const int MinShopHelpers = 2;
		private const string TopRivalName = "top_rival";
		internal const float HugApproachMeters = 2.5f;
		internal const float HugHoldMeters = 6f;
		private const float MaxHugMeters = 12f;
		private const float MinHugMeters = 10f;
		private const float HugChanceRatio = 0.4f;
		private const float PlayerGreetMeters = 10f;
		private const int IdleSlotIndex = 0;
		private const int LeaderSlotIndex = 1;
		private const float FollowMeters = 15f;
		private const float ExitRadiusMeters = 85f;
		private const float CloseRangeMeters = 2.5f;
		/// <summary>
		/// Periodic ride-along roll. The roll timer is advanced before the chance check, so a
		/// failed roll still waits a full interval. The interval has a floor of 10 s, so a
		/// configured 5000 ms becomes 10000 ms.
		/// </summary>
		private void TryPhoneReinforce(int now)
		{
			if (this.config == null)
			{
				return;
			}
			if (!this.config.PhoneReinforceEnabled)
			{
				return;
			}
			if (now < this.nextRideAlongMs)
			{
				return;
			}
			if (now < this.nextConquestTick)
			{
				return;
			}
			this.nextConquestTick = now + Math.Max(10000, this.config.AutoRideAlongRollIntervalMs);
			// The chance is clamped to 0..100 and compared against Next(100), which gives 0..99.
			// At 25, the values 0..24 pass (25%); 0 never passes and 100 always does.
			if (this.random.Next(100) >= Math.Max(0, Math.Min(100, this.config.AutoRideAlongChancePct)))
			{
				return;
			}
			this.TryStartRideAlong(now, StringTable.Bpg());
		}
		/// <summary>
		/// Fight-end trigger. It fires only when either gang in the finished interaction is one of
		/// the player's affiliations. It respects the ride-along cooldown but not the periodic roll
		/// timer, and it uses its own chance setting.
		/// </summary>
		public void OnFightEnded(Interaction interaction)
		{
			if (this.config == null || interaction == null)
			{
				return;
			}
			if (!this.config.PhoneReinforceEnabled)
			{
				return;
			}
			if (this.config.PlayerGangAffiliations == null || (!this.config.PlayerGangAffiliations.Contains(interaction.GangA) && !this.config.PlayerGangAffiliations.Contains(interaction.GangB)))
			{
				return;
			}
			int gameTime = Game.GameTime;
			if (gameTime < this.nextRideAlongMs)
			{
				return;
			}
			if (this.random.Next(100) >= Math.Max(0, Math.Min(100, this.config.AutoRideAlongOnFightEndChancePct)))
			{
				return;
			}
			this.TryStartRideAlong(gameTime, StringTable.BpH());
		}
		/// <summary>
		/// Applies every gate in order and returns false at the first one that fails, leaving the
		/// timers untouched. Only after StartDriveBy succeeds does it set both cooldowns, send the
		/// invite SMS and log the reason.
		/// </summary>
		private bool TryStartRideAlong(int now, string reason)
		{
			var hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
			if (this.config.AutoRideAlongHourStart >= 0 && this.config.AutoRideAlongHourEnd >= 0)
			{
				int hourStart = this.config.AutoRideAlongHourStart;
				int hourEnd = this.config.AutoRideAlongHourEnd;
				// End-exclusive hour window that may wrap past midnight. With start 22 and end 4,
				// hours 23 and 2 pass but 4 does not. If start equals end, no hour passes. A
				// negative start or end turns the window off.
				bool inWindow = (hourStart <= hourEnd)
					? (hour >= hourStart && hour < hourEnd)
					: (hour >= hourStart || hour < hourEnd);
				if (!inWindow)
				{
					return false;
				}
			}
			if ((this.gameTimeSource?.Invoke() ?? 0) > 0)
			{
				return false;
			}
			Ped character = Game.Player.Character;
			if (character == null || !character.Exists() || character.IsDead)
			{
				return false;
			}
			if (character.IsInVehicle())
			{
				return false;
			}
			if (PedQuery.IsPlayerOccupied())
			{
				return false;
			}
			if (this.HasActiveConquest())
			{
				return false;
			}
			if (this.HasPendingHug())
			{
				return false;
			}
			GangProfile gangProfile = this.GetIntelGangProfile();
			if (gangProfile == null || gangProfile.GangId == GangId.None)
			{
				return false;
			}
			GangTargetState target = this.FindTargetResult(gangProfile.GangId, character.Position);
			if (!target.IsActive)
			{
				return false;
			}
			if (!this.StartDriveBy(gangProfile.GangId, character.Position, true, true, null))
			{
				return false;
			}
			// A negative configured cooldown clamps to 0, so the ride-along can be offered again
			// at once.
			this.nextRideAlongMs = now + Math.Max(0, this.config.AutoRideAlongCooldownMs);
			this.nextConquestTick = this.nextRideAlongMs;
			this.SayPhoneMessage(this.InviteSmsText(), DialogueQueue.MessagePriority.Urgent);
			DebugUtils.Log(this.config, string.Format(StringTable.Bph(), reason, gangProfile.RefName, target.Gang));
			return true;
		}
		/// <summary>
		/// True when any entry in activeEvents passes the live-entry predicate. The delegate is
		/// cached in a static field on first use so repeated calls do not allocate a new one.
		/// </summary>
		private bool HasActiveConquest()
		{
			return this.activeEvents.Any(PredicateCache2.CachedLiveEntryFilter ?? (PredicateCache2.CachedLiveEntryFilter = PredicateCache2.Instance.IsLiveEntry));
		}
		private bool HasPendingHug()
		{
			return this.activeEvents.Any(PredicateCache2.CachedPersistentEntryFilter ?? (PredicateCache2.CachedPersistentEntryFilter = PredicateCache2.Instance.IsPersistentEntry));
		}
		/// <summary>
		/// Picks the English or French invite text according to the configured faction SMS
		/// language.
		/// </summary>
		private string InviteSmsText()
		{
			return LocalizationUtils.Pick(this.config.AutoRideAlongInviteSmsEn, this.config.AutoRideAlongInviteSmsFr, this.config?.EffectiveFactionSmsLanguage);
		}
		/// <summary>
		/// Decline counterpart of InviteSmsText, chosen by the same language setting.
		/// </summary>
		private string DeclinedSmsText()
		{
			return LocalizationUtils.Pick(this.config.AutoRideAlongDeclinedSmsEn, this.config.AutoRideAlongDeclinedSmsFr, this.config?.EffectiveFactionSmsLanguage);
		}
		/// <summary>
		/// Builds a conquest around the anchor for the profile's gang. It requires a territory
		/// engine, a recent attack against that gang within ConquestRequireRecentAttackMs, and a
		/// rival spot within ConquestRequireRivalSpotRadius of the anchor. Each failed requirement
		/// logs and returns null.
		/// </summary>
		private ConquestMission TryStartConquest(EventDefinition definition, GangProfile profile, Ped anchor, int now)
		{
			PedPairDistanceFilter distanceFilter = new PedPairDistanceFilter();
			distanceFilter.Other = anchor;
			if (distanceFilter.Other == null || !distanceFilter.Other.Exists() || profile == null)
			{
				return null;
			}
			GangId gangId = profile.GangId;
			if (this.territory == null)
			{
				return null;
			}
			if (this.territory.GetRecentAggressorAgainst(gangId, this.config.ConquestRequireRecentAttackMs) == GangId.None)
			{
				DebugUtils.Log(this.config, string.Format(StringTable.BpI(), definition.Name, gangId, this.config.ConquestRequireRecentAttackMs / 1000));
				return null;
			}
			GangSpot item;
			Vector3 vector3;
			if (!this.territory.TryGetNearestRivalSpot(gangId, distanceFilter.Other.Position, 0f, this.config.ConquestRequireRivalSpotRadius, out item, out vector3))
			{
				DebugUtils.Log(this.config, string.Format(StringTable.Bpi(), definition.Name, this.config.ConquestRequireRivalSpotRadius));
				return null;
			}
			// FindNearbyRivals returns idle peds belonging to gangId itself, and these become the
			// marchers.
			List<Ped> list = this.FindNearbyRivals(definition, distanceFilter.Other, gangId);
			if (list.Count == 0)
			{
				return null;
			}
			// The marcher cap has a floor of 2. With 7 candidates and a cap of 5, the 5 nearest
			// join and the other 2 go to ManagePedBehaviour.
			int num = Math.Max(2, this.config.ConquestMaxMarchers);
			// Sorting by distance to the anchor makes list3[0], the nearest ped, the leader that
			// StartAssembly picks.
			List<Ped> list2 = list.OrderBy(distanceFilter.DistanceToOtherPed).ToList<Ped>();
			List<Ped> list3 = list2.Take(num).ToList<Ped>();
			foreach (Ped ped2 in list2.Skip(num))
			{
				this.ManagePedBehaviour(ped2, false, true, false);
			}
			ConquestMission mission = this.StartAssembly(definition, profile, distanceFilter.Other, list3, now);
			if (mission != null)
			{
				DebugUtils.Log(this.config, string.Format(StringTable.BpJ(), new object[]
				{
					definition.Name,
					gangId,
					list3.Count,
					mission.Leader?.Handle
				}));
			}
			return mission;
		}
		/// <summary>
		/// The first member becomes leader. The rest are filtered to existing peds and sorted by
		/// distance to the leader, so the leader is at index 0 of both the machines and the slots.
		/// The mission starts in Approach with CombatTask Step7, and each ped is made a persistent
		/// mission entity with the gang's relationships.
		/// </summary>
		private ConquestMission StartAssembly(EventDefinition definition, GangProfile profile, Ped anchor, List<Ped> members, int now)
		{
			ConvoyController.DistanceComparer comparer = new ConvoyController.DistanceComparer();
			if (members == null)
			{
				return null;
			}
			if (members.Count == 0)
			{
				return null;
			}
			// Only the existence of the leader is checked here, against the native entity handle.
			Ped ped2 = members[0];
			if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ped2.Handle))
			{
				return null;
			}
			comparer.Origin = ped2;
			List<Ped> list = new List<Ped>();
			for (int i = 1; i < members.Count; i++)
			{
				Ped ped3 = members[i];
				if (ped3 != null && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, ped3.Handle))
				{
					list.Add(ped3);
				}
			}
			list.Sort(new Comparison<Ped>(comparer.CompareDistance));
			List<Ped> list2 = new List<Ped>();
			list2.Add(ped2);
			list2.AddRange(list);
			GangId gangId = profile.GangId;
			ConquestAssembleSession conquestAssembleSession = new ConquestAssembleSession();
			conquestAssembleSession.Leader = ped2;
			conquestAssembleSession.Members = new List<Ped>(list2);
			conquestAssembleSession.StartedAt = now;
			conquestAssembleSession.PhaseStartedAt = now;
			conquestAssembleSession.Phase = ConquestAssemblePhase.Approach;
			ConquestMission mission = new ConquestMission();
			mission.Event = definition;
			// Step7 marks the assembly stage; RestartIdleState acts only while this value is set.
			mission.CombatTask = Slot.Step7;
			mission.Driver = anchor;
			mission.RallyPoint = anchor.Position;
			mission.LastPosition = anchor.Position;
			mission.RivalGang = gangId;
			mission.TargetGang = gangId;
			mission.AssembleSession = conquestAssembleSession;
			mission.Cooldown = now;
			// Score serves as the assembly deadline, with a 15 s floor: a configured 10000 ms
			// becomes now + 15000. UpdateConquest forces Complete once this time passes.
			mission.Score = now + Math.Max(15000, this.config.ConquestAssembleMs);
			mission.Leader = ped2;
			// Members excludes the leader, while list2 (used for the machines below) includes it.
			mission.Members.AddRange(list);
			for (int num = 0; num < list2.Count; num++)
			{
				Ped ped4 = list2[num];
				Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped4.Handle, true, true);
				ped4.IsPersistent = true;
				PedUtils.ApplyGangRelationship(ped4, profile);
				bool isLeader = false;
				if (ped4.Handle == ped2.Handle)
				{
					isLeader = true;
				}
				// The slot index follows list order, so slots run 0 for the leader, then 1, 2 and
				// so on by distance from the leader.
				int slotIndex = num;
				if (isLeader)
				{
					slotIndex = 0;
				}
				string text = this.PickIdleScenario();
				ConquestGatherState gatherState = new ConquestGatherState(ped4, conquestAssembleSession, this.config, isLeader, slotIndex, text, this.random);
				PedStateMachine pedStateMachine = new PedStateMachine(ped4, mission, StringTable.Bpj());
				pedStateMachine.SetState(gatherState);
				// Machines are added in list2 order, which keeps the leader's machine at index 0.
				// TryPlayerLeadProposal and RestartIdleState both depend on that position.
				mission.Machines.Add(pedStateMachine);
			}
			if (definition.BlipEnabled)
			{
				Blip blip = this.CreateBlip(ped2, definition);
				if (blip != null)
				{
					mission.Blips.Add(blip);
				}
			}
			return mission;
		}
		/// <summary>
		/// Scans a radius 5 m larger than DetectRadius but keeps only peds within DetectRadius of
		/// the origin. Returns an empty list when the origin is missing or the gang is None.
		/// </summary>
		private List<Ped> FindNearbyRivals(EventDefinition definition, Ped origin, GangId gang)
		{
			List<Ped> list = new List<Ped>();
			if (origin == null || !origin.Exists() || gang == GangId.None)
			{
				return list;
			}
			int num = 0;
			string text = null;
			Ped[] array = PedQuery.GetNearbyPeds(origin.Position, definition.DetectRadius + 5f);
			for (int i = 0; i < array.Length; i++)
			{
				PedHandleMatcher matcher = new PedHandleMatcher();
				matcher.Reference = array[i];
				Ped candidate = matcher.Reference;
				// Skips dead peds, players, non-humans, peds in vehicles and peds already engaged.
				if (candidate == null || !candidate.Exists() || candidate.IsDead || !candidate.IsAlive)
				{
					continue;
				}
				if (candidate.IsPlayer || !Function.Call<bool>(Hash.IS_PED_HUMAN, candidate.Handle))
				{
					continue;
				}
				if (candidate.IsInVehicle() || PedQuery.IsPedEngaged(candidate))
				{
					continue;
				}
				string text2;
				// Peds already registered with a state are never recruited. They are only counted,
				// and the first one is described for the debug log.
				if (PedStateRegistry.TryGetStateName(candidate, out text2, null))
				{
					num++;
					if (text == null)
					{
						text = string.Format(StringTable.lS(), candidate.Handle, text2 ?? StringTable.Jl());
					}
				}
				else if (!PedQuery.IsPedMarked(candidate, PedQuery.ClaimedMarker)
					&& !PedQuery.IsHandleReserved(candidate.Handle)
					&& PedQuery.GetPedGang(this.config, candidate) == gang
					&& this.MatchesPedGroup(definition, candidate))
				{
					// The handle matcher keeps the same ped from being added twice.
					if (origin.Position.DistanceTo(candidate.Position) <= definition.DetectRadius && !list.Any(matcher.IsSamePed))
					{
						list.Add(candidate);
					}
				}
			}
			if (num > 0)
			{
				DebugUtils.LogState(this.config, string.Format(StringTable.BpK(), definition.Name, origin.Handle), string.Format(StringTable.Bpk(), definition.Name, num) + string.Format(StringTable.BpL(), origin.Handle, text));
			}
			return list;
		}
		/// <summary>
		/// Clears the state of every machine and then empties the list. Does nothing when there are
		/// no machines.
		/// </summary>
		private void EndSession(ConquestMission mission, string reason)
		{
			if (mission == null || mission.Machines.Count == 0)
			{
				return;
			}
			DebugUtils.Log(this.config, StringTable.Bpl() + ((mission.Event != null) ? mission.Event.Name : StringTable.Jl()) + StringTable.BpM() + reason + StringTable.TextSlot51() + string.Format(StringTable.Bpm(), mission.Machines.Count));
			foreach (PedStateMachine pedStateMachine in mission.Machines)
			{
				if (pedStateMachine != null)
				{
					pedStateMachine.SetState(null);
				}
			}
			mission.Machines.Clear();
		}
		/// <summary>
		/// Random pick from the configured idle scenarios, falling back to a default when the list
		/// is null or empty.
		/// </summary>
		private string PickIdleScenario()
		{
			string[] conquestIdleScenarios = this.config.ConquestIdleScenarios;
			string result;
			if (conquestIdleScenarios != null && conquestIdleScenarios.Length != 0)
			{
				result = conquestIdleScenarios[this.random.Next(conquestIdleScenarios.Length)];
			}
			else
			{
				result = StringTable.aQU();
			}
			return result;
		}
		/// <summary>
		/// Reserves the handle of every existing, living ped in the mission for 4000 ms.
		/// UpdateConquest calls this on every pass, so the reservation keeps renewing while the
		/// mission runs, and FindNearbyRivals skips these peds in the meantime.
		/// </summary>
		private void ReleaseMembers(ConquestMission mission)
		{
			List<Ped> list = mission.EnumeratePeds().ToList();
			foreach (Ped ped in list)
			{
				if (ped != null && ped.Exists())
				{
					bool flag = ped.IsDead;
					if (!flag)
					{
						PedQuery.ReserveHandle(ped.Handle, 4000);
					}
				}
			}
		}
		/// <summary>
		/// One update pass. Without an assembly session it goes straight to StartMarch. Otherwise
		/// it advances the phase, handles the lead proposal, leader idle restart and hugs, then
		/// ticks every machine.
		/// </summary>
		private void UpdateConquest(ConquestMission mission, int now)
		{
			this.ReleaseMembers(mission);
			this.ReleaseEncounter(mission);
			if (mission.AssembleSession == null)
			{
				this.StartMarch(mission, now);
			}
			else
			{
				this.AdvancePhase(mission, now);
				this.TryPlayerLeadProposal(mission, now);
				this.RestartIdleState(mission);
				this.HandleHugs(mission);
				bool flag = true;
				foreach (PedStateMachine pedStateMachine in mission.Machines)
				{
					pedStateMachine.Update(DebugUtils.IsActive);
					if (pedStateMachine.CurrentState != null && !pedStateMachine.CurrentState.IsDone)
					{
						flag = false;
					}
				}
				if (mission.AssembleSession.Phase == ConquestAssemblePhase.Complete && flag)
				{
					this.FinishConquest(mission, now);
				}
				else if (now >= mission.Score)
				{
					mission.AssembleSession.Phase = ConquestAssemblePhase.Complete;
					this.FinishConquest(mission, now);
				}
			}
		}
		/// <summary>
		/// A mission already marked done goes to the convoy path; otherwise it starts its march.
		/// </summary>
		private void FinishConquest(ConquestMission mission, int now)
		{
			if (mission.IsDone)
			{
				this.RunConvoy(mission, now);
			}
			else
			{
				this.StartMarch(mission, now);
			}
		}
		/// <summary>
		/// Purely time-driven transitions, each with a floor. Approach lasts at least 3 s unless
		/// the formation completes first, Chat at least 4 s (2500 configured becomes 4000), and
		/// Rally at least 1.5 s. Each transition restarts the phase clock, and Complete never moves
		/// on.
		/// </summary>
		private void AdvancePhase(ConquestMission mission, int now)
		{
			ConquestAssembleSession session = mission.AssembleSession;
			if (session == null)
			{
				return;
			}
			switch (session.Phase)
			{
			case ConquestAssemblePhase.Approach:
				if (now - session.PhaseStartedAt >= Math.Max(3000, this.config.ConquestAssembleApproachMaxMs) || this.IsFormationComplete(mission))
				{
					session.Phase = ConquestAssemblePhase.Chat;
					session.PhaseStartedAt = now;
					DebugUtils.Log(this.config, StringTable.BpN() + mission.Event.Name + StringTable.Bpn());
					return;
				}
				break;
			case ConquestAssemblePhase.Chat:
				if (now - session.PhaseStartedAt >= Math.Max(4000, this.config.ConquestAssembleChatMs))
				{
					session.Phase = ConquestAssemblePhase.Rally;
					session.PhaseStartedAt = now;
					DebugUtils.Log(this.config, StringTable.BpN() + mission.Event.Name + StringTable.BpO());
					return;
				}
				break;
			case ConquestAssemblePhase.Rally:
				if (now - session.PhaseStartedAt >= Math.Max(1500, this.config.ConquestAssembleRallyMs))
				{
					session.Phase = ConquestAssemblePhase.Complete;
					session.PhaseStartedAt = now;
					DebugUtils.Log(this.config, StringTable.BpN() + mission.Event.Name + StringTable.Bpo());
					return;
				}
				break;
			default:
				return;
			}
		}
		private void TryPlayerLeadProposal(ConquestMission mission, int now)
		{
			// The updater holds the mission and this registry so its MarkActive, MarkFullyActive
			// and StartLeadCooldown methods can serve as callbacks for the assemble state.
			EventCooldownUpdater updater = new EventCooldownUpdater();
			updater.Session = mission;
			updater.Owner = this;
			updater.Definition = updater.Session.Event;
			if (updater.Definition == null)
			{
				return;
			}
			if (!updater.Definition.PlayerLeadProposalEnabled)
			{
				return;
			}
			if (this.leadershipMenu == null)
			{
				return;
			}
			// Offered only for missions whose target gang is one of the player's affiliations,
			// only during Rally, and only when the living player is within the definition's
			// proposal radius of the living leader.
			if (this.config == null || this.config.PlayerGangAffiliations == null || !this.config.PlayerGangAffiliations.Contains(updater.Session.TargetGang))
			{
				return;
			}
			if (updater.Session.IsMarchStarted)
			{
				return;
			}
			if (updater.Session.AssembleSession == null || updater.Session.AssembleSession.Phase != ConquestAssemblePhase.Rally)
			{
				return;
			}
			if (now < this.nextLeadProposalMs)
			{
				return;
			}
			if (updater.Session.Machines.Count == 0)
			{
				return;
			}
			Ped leader = updater.Session.Leader;
			Ped character = Game.Player.Character;
			if (leader == null || !leader.Exists() || leader.IsDead)
			{
				return;
			}
			if (character == null || !character.Exists() || character.IsDead)
			{
				return;
			}
			if (leader.Position.DistanceTo(character.Position) > updater.Definition.PlayerLeadProposalRadius)
			{
				return;
			}
			// If the economy denies capability 3, the faction SMS is sent only the first time,
			// because IsRegrouping stays set afterward.
			if (this.economy != null && !this.economy.CanUsePlayerCapability(updater.Session.TargetGang.Ref, 3))
			{
				if (!updater.Session.IsRegrouping)
				{
					updater.Session.IsRegrouping = true;
					this.NotifyFactionSms(updater.Session.TargetGang, 3);
				}
				return;
			}
			// IsMarchStarted is set before the leader's state is replaced, so the proposal is
			// offered at most once per mission.
			updater.Session.IsMarchStarted = true;
			bool flag = this.GangHasVehicles(updater.Session.TargetGang);
			// Machines[0] is the leader's machine because of the order StartAssembly builds. The
			// flag reports whether the target gang has vehicles.
			updater.Session.Machines[0].SetState(new ConquestAssembleState(leader, updater.Session.AssembleSession, this.leadershipMenu, flag, new Action(updater.MarkActive), new Action(updater.MarkFullyActive), new Action(updater.StartLeadCooldown)));
			DebugUtils.Log(this.config, string.Format(StringTable.BpP(), updater.Definition.Name, leader.Handle, flag));
		}
		/// <summary>
		/// During assembly (Step7), once the leader's ConquestAssembleState reports done, this puts
		/// the leader back into a gather state at slot 0 so it rejoins the idle group.
		/// </summary>
		private void RestartIdleState(ConquestMission mission)
		{
			if (mission.CombatTask != Slot.Step7)
			{
				return;
			}
			if (mission.AssembleSession == null || mission.Machines.Count == 0)
			{
				return;
			}
			PedStateMachine pedStateMachine = mission.Machines[0];
			if (!(pedStateMachine.CurrentState is ConquestAssembleState))
			{
				return;
			}
			if (!pedStateMachine.CurrentState.IsDone)
			{
				return;
			}
			Ped leader = mission.Leader;
			if (leader == null || !leader.Exists() || leader.IsDead)
			{
				return;
			}
			pedStateMachine.SetState(new ConquestGatherState(leader, mission.AssembleSession, this.config, true, 0, this.PickIdleScenario(), this.random));
		}
		/// <summary>
		/// Runs only in the Chat phase. While a hug is in progress, it waits until the hugger's
		/// HugGuyInteraction finishes, then returns that ped to a gather state at HuggerSlotIndex.
		/// Otherwise it starts a pending hug if one is set.
		/// </summary>
		private void HandleHugs(ConquestMission mission)
		{
			PedStateMatcher matcher = new PedStateMatcher();
			ConquestAssembleSession session = mission.AssembleSession;
			if (session == null || session.Phase != ConquestAssemblePhase.Chat)
			{
				return;
			}
			if (session.HugInProgress)
			{
				PedStateHandleMatcher handleMatcher = new PedStateHandleMatcher();
				handleMatcher.Reference = session.PendingHugger;
				PedStateMachine pedStateMachine = ((handleMatcher.Reference != null) && handleMatcher.Reference.Exists()) ? mission.Machines.FirstOrDefault(handleMatcher.HasSameHandlePed) : null;
				if (pedStateMachine != null && pedStateMachine.CurrentState is HugGuyInteraction && !pedStateMachine.CurrentState.IsDone)
				{
					return;
				}
				session.HugInProgress = false;
				if (pedStateMachine != null && pedStateMachine.CurrentState is HugGuyInteraction)
				{
					ConquestGatherState gatherState = new ConquestGatherState(handleMatcher.Reference, session, this.config, false, session.HuggerSlotIndex, this.PickIdleScenario(), this.random);
					pedStateMachine.SetState(gatherState);
					DebugUtils.Log(this.config, string.Format(StringTable.Bpp(), mission.Event.Name, (handleMatcher.Reference != null) ? handleMatcher.Reference.Handle : int.MinValue));
				}
				return;
			}
			matcher.Reference = session.PendingHugger;
			Ped pendingHugTarget = session.PendingHugTarget;
			if (matcher.Reference == null || pendingHugTarget == null)
			{
				return;
			}
			// The pending pair is cleared before validation, so a pair with a dead or missing ped
			// is dropped rather than retried.
			session.PendingHugger = null;
			session.PendingHugTarget = null;
			if (!matcher.Reference.Exists() || matcher.Reference.IsDead || !pendingHugTarget.Exists() || pendingHugTarget.IsDead)
			{
				return;
			}
			PedStateMachine pedStateMachine2 = mission.Machines.FirstOrDefault(matcher.HasSamePed);
			if (pedStateMachine2 == null)
			{
				return;
			}
			// HugInProgress and LastHugAt are set only once a machine for the hugger is found.
			session.HugInProgress = true;
			session.LastHugAt = Game.GameTime;
			pedStateMachine2.SetState(new HugGuyInteraction(matcher.Reference, 18000, pendingHugTarget, this.config));
			DebugUtils.Log(this.config, string.Format(StringTable.BpQ(), mission.Event.Name, (matcher.Reference != null) ? matcher.Reference.Handle : int.MinValue, (pendingHugTarget != null) ? pendingHugTarget.Handle : int.MinValue));
		}
		/// <summary>
		/// Chooses the march destination, either the nearest rival spot of the target gang or the
		/// nearest march target ped, measured from the leader (or the last known position). It then
		/// rebuilds the machines: the leader at slot 0 and living members at slots 1 onward.
		/// </summary>
		private void StartMarch(ConquestMission mission, int now)
		{
			mission.AssembleSession = null;
			Vector3 vector;
			if (mission.Leader != null)
			{
				bool flag = mission.Leader.Exists();
				vector = (flag ? mission.Leader.Position : mission.LastPosition);
			}
			else
			{
				vector = mission.LastPosition;
			}
			float num = Math.Max(0f, this.config.ConquestMinMarchDistance);
			// Uses the configured maximum only when it exceeds the minimum. Otherwise the search
			// is unbounded (float.MaxValue), so the minimum serves only to make this choice.
			float num2 = (this.config.ConquestMaxMarchDistance > num) ? this.config.ConquestMaxMarchDistance : 3.40282347E+38f;
			GangSpot gangSpot;
			Vector3 vector2;
			bool flag2 = this.territory.TryGetNearestRivalSpot(mission.TargetGang, vector, 0f, num2, out gangSpot, out vector2);
			Ped ped = this.FindNearestMarchTarget(mission, vector, num2);
			float num3 = flag2 ? vector.DistanceTo(vector2) : 3.40282347E+38f;
			float num4 = (ped != null) ? vector.DistanceTo(ped.Position) : 3.40282347E+38f;
			// The ped wins ties: with a spot 60 m away and a ped 40 m away, the ped is chosen, and
			// at equal distance the ped is also chosen.
			bool flag3 = ped != null && num4 <= num3;
			bool flag4 = !flag2;
			if (flag4)
			{
				flag4 = ped == null;
			}
			// With neither a spot nor a ped in range, the mission is reset.
			if (flag4)
			{
				DebugUtils.Log(this.config, string.Format(StringTable.Bpq(), mission.Event.Name, num2));
				this.ResetConquest(mission);
				return;
			}
			Vector3 vector3 = flag3 ? ped.Position : vector2;
			mission.Origin = vector3;
			mission.Reason = ((gangSpot != null) ? gangSpot.SpotId : null);
			mission.Driver = (flag3 ? ped : null);
			// For a ped target, the rival gang comes from the ped, or from the player's gang when
			// the ped is the player. For a spot, it comes from the spot owner's ref name.
			mission.RivalGang = (flag3 ? (ped.IsPlayer ? PedQuery.GetPlayerGang(this.config) : PedQuery.GetPedGang(this.config, ped)) : GangProfile.MapRefNameToGangId((gangSpot != null) ? gangSpot.OwnerRefName : null));
			mission.RallyPoint = vector3;
			// Score becomes the march deadline, with a 15 s floor. Step7Alt marks the march stage.
			mission.Score = now + Math.Max(15000, this.config.ConquestMarchTimeoutMs);
			mission.CombatTask = Slot.Step7Alt;
			Ped leader = mission.Leader;
			bool flag5 = leader == null;
			if (!flag5)
			{
				flag5 = !leader.Exists();
			}
			if (!flag5)
			{
				flag5 = leader.IsDead;
			}
			// A missing or dead leader resets the mission after the destination fields above have
			// already been written.
			if (flag5)
			{
				this.ResetConquest(mission);
				return;
			}
			// The arrival distance is never below 3 m.
			float num5 = Math.Max(3f, mission.Event.StopDistance);
			ConquestMarchContext conquestMarchContext = new ConquestMarchContext();
			conquestMarchContext.Leader = leader;
			conquestMarchContext.Destination = vector3;
			conquestMarchContext.ArrivalDistance = num5;
			// Marchers are the mission's valid peds, deduplicated by handle, and every one has its
			// tasks cleared before the new states take over.
			conquestMarchContext.Members = PedExtensions.DistinctByHandle(mission.EnumeratePeds().Where(PredicateCache2.CachedValidTargetFilter ?? (PredicateCache2.CachedValidTargetFilter = PredicateCache2.Instance.IsValidTarget))).ToList<Ped>();
			ConquestMarchContext conquestMarchContext2 = conquestMarchContext;
			mission.MarchContext = conquestMarchContext2;
			foreach (Ped ped2 in conquestMarchContext2.Members)
			{
				ped2.Task.ClearAll();
			}
			// Assembly machines are released before the march machines are built, so no ped runs
			// two state machines at once.
			if (mission.Machines.Count > 0)
			{
				DebugUtils.Log(this.config, string.Format(StringTable.BpR(), mission.Event.Name, mission.Machines.Count));
				foreach (PedStateMachine pedStateMachine in mission.Machines)
				{
					if (pedStateMachine != null)
					{
						pedStateMachine.SetState(null);
					}
				}
				mission.Machines.Clear();
			}
			PedStateMachine pedStateMachine2 = new PedStateMachine(leader, mission, StringTable.Bpj());
			ConquestMarchState marchState = new ConquestMarchState(leader, conquestMarchContext2, this.config, true, 0, this.random);
			pedStateMachine2.SetState(marchState);
			mission.Machines.Add(pedStateMachine2);
			int num6 = 0;
			// num6 increases only for living members, so member slots stay contiguous from 1 even
			// when some members are dead.
			foreach (Ped ped3 in mission.Members)
			{
				bool flag6 = !(ped3 == null);
				if (flag6)
				{
					flag6 = ped3.Exists();
				}
				if (flag6)
				{
					bool flag7 = !ped3.IsDead;
					if (flag7)
					{
						num6++;
						PedStateMachine pedStateMachine3 = new PedStateMachine(ped3, mission, StringTable.Bpj());
						marchState = new ConquestMarchState(ped3, conquestMarchContext2, this.config, false, num6, this.random);
						pedStateMachine3.SetState(marchState);
						mission.Machines.Add(pedStateMachine3);
					}
				}
			}
			DebugUtils.Log(this.config, flag3 ? string.Format(StringTable.BpS(), new object[]
			{
				mission.Event.Name,
				(ped != null) ? ped.Handle : int.MinValue,
				mission.RivalGang,
				vector3
			}) : string.Format(StringTable.Bpr(), mission.Event.Name, vector3, mission.Reason));
		}
	}
}
