/*
 * Finds peds for configured events and spawns the gang responders that travel to them. Lookups go
 * by event name, case-insensitively, in the configured event list. The finders filter nearby peds
 * by life state, group, vehicle needs and current interactions. FindCorpseForEvent also enforces a
 * density cap. Spawning passes through StartEventWithOptions or SpawnEventScene into
 * TrySpawnEventGroup, which picks a responder gang, strategy, head count and vehicles. It then
 * builds a ConquestMission through SpawnEventGroup (with vehicles) or SpawnGangEvent (on foot) and
 * adds it to activeEvents, which CountActiveSpawns and CollectOccupiedPositions read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.MilitaryPatrols;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using Localization;
using Support;

namespace App.Reporting
{
	internal sealed partial class GangRegistry
	{
		/// <summary>
		/// Returns the first unclaimed corpse near origin that passes the event's group and witness
		/// filters, or null once active spawns reach a cap derived from how many corpses qualified.
		/// </summary>
		private Ped FindCorpseForEvent(EventDefinition definition, Ped origin)
		{
			// The query radius is padded by 50; each ped is then checked against
			// GetPlayerMaxDistance, which decides the real range.
			float radius = definition.DetectRadius + 50f;
			Ped corpse = null;
			int attempts = 0;
			foreach (Ped ped in PedQuery.GetPedsInRange(origin.Position, radius))
			{
				if (!(ped == null) && ped.Exists() && ped.IsDead && !ped.IsPlayer && origin.Position.DistanceTo(ped.Position) <= GetPlayerMaxDistance(definition) && !SceneTargetResolver.WasCorpseEmsDeclaredDead(ped.Handle))
				{
					// The type filter is skipped when DetectGroupType is empty or equals one
					// particular table value.
					bool filterByType = !string.IsNullOrEmpty(definition.DetectGroupType) && !string.Equals(definition.DetectGroupType, StringTable.Oj(), StringComparison.OrdinalIgnoreCase);
					bool filterByRef = !string.IsNullOrEmpty(definition.DetectGroupRef);
					if (filterByType || filterByRef)
					{
						GangId gang = PedQuery.GetGangId(config, ped);
						GangProfile profile = null;
						if (gang != GangId.None)
						{
							config.GangLoadouts.TryGetValue(gang, out profile);
						}
						// A corpse with no gang or no loadout profile is compared using a fallback
						// group type rather than being skipped outright.
						if (filterByType && !string.Equals(profile?.GroupType ?? StringTable.Hi(), definition.DetectGroupType, StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						if (filterByRef && (profile == null || !string.Equals(profile.RefName, definition.DetectGroupRef, StringComparison.OrdinalIgnoreCase)))
						{
							continue;
						}
					}
					if (!definition.DetectRequiresWitness || HasGangWitness(ped.Position, definition.DetectWitnessRadius))
					{
						// attempts counts every corpse that passes the filters, including ones
						// already handled or reserved by EMS, so those still raise the spawn limit
						// below.
						attempts++;
						if (handledCorpses.Contains(ped.Handle) || SceneTargetResolver.IsCorpseEmsReserved(ped.Handle))
						{
							if (SceneTargetResolver.IsCorpseEmsReserved(ped.Handle))
							{
								LogPedStateOnce(definition, ped.Handle, StringTable.BTs());
							}
							continue;
						}
						// Only the first eligible corpse is kept; later ones only add to attempts.
						if (corpse == null)
						{
							corpse = ped;
						}
					}
				}
			}
			// The limit is ceil(attempts / MinUnits), capped at MaxUnits. With 5 corpses, MinUnits
			// 2 and MaxUnits 4, that is ceil(2.5) = 3. With no qualifying corpses the limit is 0,
			// so the method returns null.
			int limit = Math.Min(densityLimits.MaxUnits, (int)Math.Ceiling((double)((float)attempts / (float)Math.Max(1, densityLimits.MinUnits))));
			int active = CountActiveSpawns();
			DebugUtils.LogState(config, StringTable.BTT(), string.Format(StringTable.BTt(), attempts) + string.Format(StringTable.BTU(), densityLimits.MinUnits, active, limit) + StringTable.BTu() + (corpse?.Handle.ToString() ?? StringTable.TextSlot104()));
			if (active >= limit)
			{
				return null;
			}
			return corpse;
		}

		private static bool MatchesEventName(EventDefinition definition)
		{
			return string.Equals(definition?.Name, StringTable.BTV(), StringComparison.OrdinalIgnoreCase);
		}

		private int CountActiveSpawns()
		{
			// Adds up missions whose IsCompleted flag is set and interactions fleeing off-screen;
			// FindCorpseForEvent compares this sum with its limit.
			return activeEvents.Count((ConquestMission c) => c.IsCompleted) + PedQuery.ActiveInteractions.Count((Interaction interaction) => interaction.IsOffScreenFleeing);
		}

		/// <summary>
		/// Scans live, on-foot, non-player peds within radius and returns true as soon as one
		/// passes the gang test; returns false when no ped passes it.
		/// </summary>
		private bool HasGangWitness(Vector3 position, float radius)
		{
			foreach (Ped ped in PedQuery.GetPedsInRange(position, radius))
			{
				if (!(ped == null) && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ped.IsInVehicle() && !(position.DistanceTo(ped.Position) > radius))
				{
					GangId gang = PedQuery.GetGangId(config, ped);
					if (!(gang != GangId.None) || !(gang != GangId.Civil))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the closest living human non-player ped within radius that is not in an
		/// interaction and meets the event's group and vehicle rules. Returns null for an unknown
		/// event or no match.
		/// </summary>
		public Ped FindEventTarget(string eventName, Vector3 position, float radius)
		{
			if (config?.Events == null || string.IsNullOrWhiteSpace(eventName))
			{
				return null;
			}
			EventDefinition eventDefinition = config.Events.Find((EventDefinition e) => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
			if (eventDefinition == null)
			{
				return null;
			}
			Ped result = null;
			float num = float.MaxValue;
			foreach (Ped item in PedQuery.GetPedsInRange(position, radius))
			{
				if (!(item == null) && item.Exists() && !item.IsDead && item.IsAlive && !item.IsPlayer && Function.Call<bool>(Hash.IS_PED_HUMAN, item.Handle) && !PedQuery.IsInInteraction(item, PedQuery.ActiveInteractions) && MatchesPedGroup(eventDefinition, item) && MeetsVehicleRequirements(eventDefinition, item))
				{
					float num2 = position.DistanceTo(item.Position);
					// The comparison is strict, so on equal distances the ped found first is kept.
					if (!(num2 >= num))
					{
						result = item;
						num = num2;
					}
				}
			}
			DebugUtils.Log(config, StringTable.BTv() + eventName + StringTable.BTW() + ((result == null) ? string.Format(StringTable.BTw(), radius) : string.Format(StringTable.BTX(), result.Handle, num, result.CurrentVehicle?.Handle.ToString() ?? StringTable.TextSlot104())) + StringTable.hS());
			return result;
		}

		/// <summary>
		/// Uses the event's ManualTargetRadius as the search radius; returns null when the event
		/// name is not configured.
		/// </summary>
		public Ped FindNearestEventTarget(string eventName, Vector3 position)
		{
			EventDefinition eventDefinition = config?.Events?.Find((EventDefinition e) => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
			if (eventDefinition != null)
			{
				return FindEventTarget(eventName, position, eventDefinition.ManualTargetRadius);
			}
			return null;
		}

		/// <summary>
		/// Collects up to maxCount matching peds, nearest first by 2D distance, inside the event's
		/// ManualTargetRadius. Returns an empty list for bad input or an unknown event.
		/// </summary>
		public List<Ped> FindEventTargets(string eventName, Vector3 origin, int maxCount)
		{
			List<Ped> list = new List<Ped>();
			if (config?.Events == null || string.IsNullOrWhiteSpace(eventName) || maxCount <= 0)
			{
				return list;
			}
			EventDefinition eventDefinition = config.Events.Find((EventDefinition e) => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
			if (eventDefinition == null)
			{
				return list;
			}
			float num = eventDefinition.ManualTargetRadius;
			foreach (Ped item in PedQuery.GetPedsInRange(origin, num).OrderBy<Ped, float>((Ped ped) => ped.Position.DistanceToSquared2D(origin)))
			{
				if (!(item == null) && item.Exists() && !item.IsDead && item.IsAlive && !item.IsPlayer && Function.Call<bool>(Hash.IS_PED_HUMAN, item.Handle) && !PedQuery.IsInInteraction(item, PedQuery.ActiveInteractions) && MatchesPedGroup(eventDefinition, item) && MeetsVehicleRequirements(eventDefinition, item))
				{
					list.Add(item);
					if (list.Count >= maxCount)
					{
						break;
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Applies the same group and vehicle checks as the finders. It does not check
		/// IS_PED_HUMAN, the player, or interaction membership.
		/// </summary>
		public bool IsValidEventTarget(string eventName, Ped ped)
		{
			if (config?.Events == null || string.IsNullOrWhiteSpace(eventName) || ped == null || !ped.Exists() || ped.IsDead)
			{
				return false;
			}
			EventDefinition eventDefinition = config.Events.Find((EventDefinition e) => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
			return eventDefinition != null && MatchesPedGroup(eventDefinition, ped) && MeetsVehicleRequirements(eventDefinition, ped);
		}

		public bool StartEventAt(string eventName, Vector3 position, string responderGroupRef)
		{
			return StartEventAtWithResponder(eventName, position, responderGroupRef, null);
		}

		public bool StartEventAtWithResponder(string eventName, Vector3 position, string responderGroupRef, Ped target)
		{
			return StartEventWithOptions(eventName, position, responderGroupRef, target, false, null, null);
		}

		/// <summary>
		/// Starts a named event at a position on a clone of its definition, so the overrides below
		/// never change the shared config entry.
		/// </summary>
		public bool StartEventWithOptions(string eventName, Vector3 position, string responderGroupRef, Ped target, bool showBlip, string responderSource = null, string arrivalMode = null)
		{
			if (config?.Events == null)
			{
				return false;
			}
			EventDefinition eventDefinition = config.Events.Find((EventDefinition e) => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
			if (eventDefinition == null)
			{
				return false;
			}
			EventDefinition eventDefinition2 = eventDefinition.Clone();
			// The blip can only be switched on here, never off: a definition that already has
			// BlipEnabled keeps it.
			eventDefinition2.BlipEnabled = showBlip || eventDefinition.BlipEnabled;
			if (!string.IsNullOrWhiteSpace(responderGroupRef))
			{
				eventDefinition2.ResponderGroupRef = responderGroupRef;
				eventDefinition2.ResponderSource = StringTable.agc();
				eventDefinition2.ResponderSources = new List<ResponderSourceSpec> { new ResponderSourceSpec { Source = StringTable.agc(), GroupRef = responderGroupRef } };
			}
			// An explicit responderSource replaces the source list built from responderGroupRef
			// just above. ResponderGroupRef itself stays set.
			if (!string.IsNullOrWhiteSpace(responderSource))
			{
				eventDefinition2.ResponderSource = responderSource;
				eventDefinition2.ResponderSources = new List<ResponderSourceSpec> { new ResponderSourceSpec { Source = responderSource } };
			}
			// An arrival-mode override also derives a new Operation from the event name and drops
			// the strategy requirement.
			if (!string.IsNullOrWhiteSpace(arrivalMode))
			{
				eventDefinition2.ArrivalMode = arrivalMode;
				eventDefinition2.Operation = eventDefinition2.Name + StringTable.BTx();
				eventDefinition2.RequireStrategy = false;
			}
			int gameTime = Game.GameTime;
			if (!CanStartEvent(eventDefinition2, gameTime, true))
			{
				DebugUtils.Log(config, string.Format(StringTable.BTY(), eventDefinition2.Name, eventDefinition2.Max));
				return false;
			}
			return TrySpawnEventGroup(eventDefinition2, position, gameTime, target);
		}

		public bool SpawnEventForPed(string arrivalMode, string groupRef, Ped target)
		{
			return SpawnEventScene(arrivalMode, groupRef, target, true);
		}

		/// <summary>
		/// Spawns an ad-hoc event around target with a definition built in place rather than taken
		/// from config. It can attach blips to the new mission afterwards.
		/// </summary>
		internal bool SpawnEventScene(string arrivalMode, string groupRef, Ped target, bool showBlips = false)
		{
			if (config == null || string.IsNullOrWhiteSpace(arrivalMode))
			{
				return false;
			}
			if (target == null || !target.Exists())
			{
				return false;
			}
			if (string.IsNullOrWhiteSpace(groupRef))
			{
				groupRef = StringTable.BTy();
			}
			string text = StringTable.oK();
			// One arrival mode is rewritten to another and given a different scenario file before
			// anything else reads arrivalMode.
			if (string.Equals(arrivalMode, StringTable.Tn(), StringComparison.OrdinalIgnoreCase))
			{
				arrivalMode = StringTable.asH();
				text = StringTable.BTZ();
			}
			// Captured after the rewrite, so the comparison and the definition's ArrivalMode both
			// use the remapped mode.
			string @string = arrivalMode;
			List<SpawnVehicleSpec> list;
			// This arrival mode gets two vehicles, holding 3 and 1 peds. Every other mode gets a
			// single vehicle whose ped count stays at the spec default. All spawn 80 units out.
			if (string.Equals(@string, StringTable.dh(), StringComparison.OrdinalIgnoreCase))
			{
				list = new List<SpawnVehicleSpec>
				{
					new SpawnVehicleSpec
					{
						Count = 1,
						SpawnDistance = 80f,
						PedCount = 3
					},
					new SpawnVehicleSpec
					{
						Count = 1,
						SpawnDistance = 80f,
						PedCount = 1
					}
				};
			}
			else
			{
				list = new List<SpawnVehicleSpec>
				{
					new SpawnVehicleSpec
					{
						Count = 1,
						SpawnDistance = 80f
					}
				};
			}
			List<SpawnVehicleSpec> vehicles = list;
			EventDefinition eventDefinition = new EventDefinition
			{
				Name = StringTable.BTz() + arrivalMode,
				Operation = StringTable.BtA(),
				ArrivalMode = @string,
				ArrivalScenarioFile = text,
				ResponderGroupRef = groupRef,
				InitiatorGangRef = groupRef,
				PedCount = 4,
				BlipEnabled = false,
				Vehicles = vehicles
			};
			// Compares the activeEvents count before and after spawning, because blips go only on
			// a mission that was actually added, taken as the last entry.
			int count = activeEvents.Count;
			bool flag = TrySpawnEventGroup(eventDefinition, target.Position, Game.GameTime, target);
			if (showBlips && flag && activeEvents.Count > count)
			{
				AttachBlips(activeEvents[activeEvents.Count - 1], target);
			}
			DebugUtils.Log(config, StringTable.aKh() + (showBlips ? StringTable.BtB() : StringTable.Bta()) + StringTable.Btb() + @string + StringTable.TextSlot51() + string.Format(StringTable.BtC(), groupRef, target.Handle, flag));
			return flag;
		}

		/// <summary>
		/// Marks the target with a yellow blip and each living mission ped with a red one. Every
		/// created blip is stored in mission.Blips.
		/// </summary>
		private void AttachBlips(ConquestMission mission, Ped target)
		{
			if (mission == null)
			{
				return;
			}
			if (target != null && target.Exists())
			{
				Blip blip = target.AddBlip();
				if (blip != null)
				{
					blip.Sprite = BlipSprite.Standard;
					blip.Color = BlipColor.Yellow;
					blip.Scale = 1.1f;
					blip.IsShortRange = false;
					blip.Name = StringTable.Btc();
					mission.Blips.Add(blip);
				}
			}
			foreach (Ped member in mission.EnumeratePeds())
			{
				if (!(member == null) && member.Exists())
				{
					Blip blip2 = member.AddBlip();
					if (!(blip2 == null))
					{
						blip2.Sprite = (BlipSprite)270;
						blip2.Color = BlipColor.Red;
						blip2.Scale = 0.9f;
						blip2.IsShortRange = false;
						blip2.Name = StringTable.BtD();
						mission.Blips.Add(blip2);
					}
				}
			}
		}

		/// <summary>
		/// Runs the full spawn pipeline and returns true only when a mission was built and added to
		/// activeEvents. On each failure path nothing is added.
		/// </summary>
		private bool TrySpawnEventGroup(EventDefinition definition, Vector3 position, int gameTime, Ped target = null)
		{
			if (!AreStartConditionsMet(definition, position, target))
			{
				return false;
			}
			ResponderSourceSpec responderSourceSpec = null;
			GangProfile gangProfile = FindResponderGang(definition);
			StrategySpec strategySpec = null;
			// When neither a fixed responder ref nor a group type resolves, and a live target
			// exists, the responder is chosen from the target. That path can also yield a source
			// spec and a strategy.
			if (gangProfile == null && target != null && target.Exists())
			{
				gangProfile = ResolveResponder(definition, target, out responderSourceSpec, out strategySpec);
			}
			if (gangProfile == null)
			{
				DebugUtils.Log(config, StringTable.BpN() + definition.Name + StringTable.Btd() + ((target == null || !target.Exists()) && definition.ResponderSources?.Count > 0 ? StringTable.BtE() : string.Empty));
				return false;
			}
			int num;
			if (strategySpec == null)
			{
				strategySpec = PickStrategy(gangProfile, definition, out _);
			}
			// A source with PerDetected set scales the responder count to witnesses: one responder
			// per PerDetected witnesses, rounded up and clamped to [min, max]. Example: 7
			// witnesses, PerDetected 3, min 1, max 4 gives ceil(2.33) = 3.
			if (responderSourceSpec != null && responderSourceSpec.PerDetected > 0)
			{
				int num2 = CountNearbyWitnesses(definition, target);
				// A negative PedCountMin means a minimum of 1; a negative PedCountMax means
				// PedCount is the maximum.
				int num3 = ((definition.PedCountMin >= 0) ? definition.PedCountMin : 1);
				int num4 = ((definition.PedCountMax >= 0) ? definition.PedCountMax : definition.PedCount);
				if (num4 < num3)
				{
					num4 = Math.Max(num3, definition.PedCount);
				}
				int num5 = Math.Max(num3, Math.Min(num4, (int)Math.Ceiling((float)num2 / (float)responderSourceSpec.PerDetected)));
				// The definition is cloned again before the count is forced to one value, so the
				// caller's definition keeps its range.
				definition = definition.Clone();
				definition.PedCount = num5;
				definition.PedCountMin = num5;
				definition.PedCountMax = num5;
				DebugUtils.Log(config, string.Format(StringTable.Bte(), definition.Name, num2, num5) + StringTable.BtF() + (responderSourceSpec.GroupRef ?? responderSourceSpec.Source) + StringTable.aTj());
			}
			// The source's FootChance wins when it is zero or more; otherwise the event's is used.
			// num becomes 1 when a roll of 0–99 falls under that chance.
			int num6 = ((responderSourceSpec != null && responderSourceSpec.FootChance >= 0) ? responderSourceSpec.FootChance : definition.FootChance);
			num = ((num6 > 0 && random.Next(100) < num6) ? 1 : 0);
			// Vehicle choice, in order: strategy-built vehicles, none when on foot, the event's
			// own list, the gang's default spawns when no responder ref is set, otherwise none.
			List<SpawnVehicleSpec> list = BuildVehicles(gangProfile, definition, strategySpec);
			List<SpawnVehicleSpec> vehicles;
			if (list != null)
			{
				vehicles = list;
			}
			else if (num != 0)
			{
				vehicles = new List<SpawnVehicleSpec>();
			}
			else if (definition.Vehicles.Count > 0)
			{
				vehicles = definition.Vehicles;
			}
			else if (string.IsNullOrEmpty(definition.ResponderGroupRef))
			{
				vehicles = BuildVehicleSpawns(gangProfile, false);
			}
			else
			{
				vehicles = new List<SpawnVehicleSpec>();
			}
			// The source's vehicle override applies only to the fallback lists, not to
			// strategy-built vehicles.
			if (list == null && !string.IsNullOrWhiteSpace(responderSourceSpec?.Vehicle) && vehicles.Count > 0)
			{
				vehicles = vehicles.Select((SpawnVehicleSpec v) => v.Resolve(responderSourceSpec.Vehicle, responderSourceSpec.VehicleKind)).ToList();
			}
			if (!ValidateAlleyParking(definition, position, vehicles.Count > 0, out var result))
			{
				return false;
			}
			// With no vehicles the group spawns on foot through SpawnGangEvent; otherwise
			// SpawnEventGroup spawns vehicles at the parking spot chosen by ValidateAlleyParking.
			ConquestMission queuedEvent = ((vehicles.Count <= 0) ? SpawnGangEvent(definition, gangProfile, position, gameTime, null) : SpawnEventGroup(definition, gangProfile, position, gameTime, vehicles, result));
			if (queuedEvent == null)
			{
				return false;
			}
			queuedEvent.Profile = gangProfile;
			ApplyStrategy(queuedEvent, strategySpec);
			queuedEvent.IsCompleted = true;
			queuedEvent.RallyPoint = position;
			queuedEvent.Driver = target;
			if (target != null && target.Exists())
			{
				queuedEvent.RivalGang = PedQuery.GetGangId(config, target);
				// For one trigger mode combined with one arrival mode, the target is made a
				// persistent mission entity.
				if (string.Equals(definition.TriggerMode, StringTable.BrW(), StringComparison.OrdinalIgnoreCase) && string.Equals(GetArrivalMode(queuedEvent), StringTable.asH(), StringComparison.OrdinalIgnoreCase))
				{
					Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, target.Handle, true, true);
					target.IsPersistent = true;
					DebugUtils.Log(config, string.Format(StringTable.Btf(), definition.Name, target.Handle));
				}
			}
			// A fleeing mission is retargeted onto the player character and its IsCompleted flag
			// is cleared. If the player ped is missing, the fleeing flag is dropped instead.
			if (queuedEvent.IsFleeing)
			{
				Ped character = Game.Player.Character;
				if (character == null || !character.Exists())
				{
					queuedEvent.IsFleeing = false;
				}
				else
				{
					queuedEvent.RallyPoint = character.Position;
					queuedEvent.LastPosition = character.Position;
					queuedEvent.Driver = character;
					queuedEvent.RivalGang = PedQuery.GetPlayerGangId(config);
					queuedEvent.IsCompleted = false;
					DebugUtils.Log(config, string.Format(StringTable.BtG(), definition.Name, character.Handle));
				}
			}
			// One arrival mode needs the target assigned to the mission. If that fails, the
			// spawned mission is cleaned up and never added.
			if (string.Equals(GetArrivalMode(queuedEvent), StringTable.di(), StringComparison.OrdinalIgnoreCase) && !TryAssignPed(queuedEvent, target, gameTime))
			{
				DebugUtils.Log(config, StringTable.Btg() + definition.Name + StringTable.BtH());
				CleanUpMission(queuedEvent);
				return false;
			}
			activeEvents.Add(queuedEvent);
			GangProfile gangProfile2 = ((target != null && target.Exists()) ? PedQuery.GetGangProfile(config, target) : null);
			DebugUtils.Log(config, string.Format(StringTable.Bth(), definition.Name, position) + StringTable.mw() + ((target != null && target.Exists()) ? target.Handle.ToString() : StringTable.TextSlot104()) + StringTable.BtI() + ((gangProfile2 != null) ? (gangProfile2.RefName + StringTable.gH() + gangProfile2.GroupType) : StringTable.Jl()) + StringTable.Bti() + (definition.DetectGroupType ?? StringTable.Oj()));
			return true;
		}

		/// <summary>
		/// A set ResponderGroupRef is matched against profile RefNames, taking the first hit in
		/// dictionary order; no match gives null even when a group type is set. Otherwise a random
		/// profile of ResponderGroupType is picked.
		/// </summary>
		private GangProfile FindResponderGang(EventDefinition definition)
		{
			if (!string.IsNullOrEmpty(definition.ResponderGroupRef))
			{
				foreach (KeyValuePair<GangId, GangProfile> item in config.GangLoadouts)
				{
					if (string.Equals(item.Value.RefName, definition.ResponderGroupRef, StringComparison.OrdinalIgnoreCase))
					{
						return item.Value;
					}
				}
				return null;
			}
			if (!string.IsNullOrEmpty(definition.ResponderGroupType))
			{
				List<GangProfile> list = config.GangLoadouts.Values.Where((GangProfile c) => string.Equals(c.GroupType, definition.ResponderGroupType, StringComparison.OrdinalIgnoreCase)).ToList();
				if (list.Count == 0)
				{
					return null;
				}
				return list[random.Next(list.Count)];
			}
			return null;
		}

		/// <summary>
		/// Spawns each vehicle spec's rolled count. The first successful vehicle becomes the
		/// mission's main group, later ones are added as members, and then every leader is sent to
		/// drive to the event position. Returns null and cleans up when no leader spawned.
		/// </summary>
		private ConquestMission SpawnEventGroup(EventDefinition definition, GangProfile profile, Vector3 position, int gameTime, List<SpawnVehicleSpec> specs, Vector3 parkingPosition = default(Vector3))
		{
			// Spawns are laid out along the flat direction from the player to the position, with
			// side as its perpendicular. Positions within 0.1 of the player get a random
			// direction.
			Vector3 direction = position - Game.Player.Character.Position;
			direction.Z = 0f;
			if (direction.Length() < 0.1f)
			{
				direction = Vector3.RandomXY();
			}
			else
			{
				direction.Normalize();
			}
			Vector3 side = new Vector3(0f - direction.Y, direction.X, 0f);
			Vector3 waypoint = parkingPosition;
			// Shop parking is used only when no parking position was passed in and the event asks
			// for it, or has one specific name. The shop search radius is 45.
			if (waypoint == Vector3.Zero && definition != null && (definition.UseShopParking || string.Equals(definition.Name, StringTable.BsC(), StringComparison.OrdinalIgnoreCase)))
			{
				RobberyShop shop = RobberyShopStore.FindNearest(position, 45f);
				if (shop != null && shop.ParkingPositions.Count > 0)
				{
					waypoint = shop.SelectParkingPosition(position);
					DebugUtils.Log(config, string.Format(StringTable.BtJ(), definition.Name, shop.Name, waypoint));
				}
			}
			ConquestMission queuedEvent = new ConquestMission
			{
				Event = definition,
				CombatTask = Slot.Step0,
				RallyPoint = position,
				LastPosition = position,
				Waypoint = waypoint,
				Cooldown = gameTime
			};
			bool flag = false;
			int num = 0;
			List<Vector3> list2 = new List<Vector3>();
			// The occupied-position list is seeded with other missions' spots and grows with each
			// spawn point, so later spawns are kept apart from earlier ones.
			CollectOccupiedPositions(definition, list2);
			foreach (SpawnVehicleSpec item in specs)
			{
				GangProfile spawnGang = ResolveSpawnGang(item, profile);
				// A spec whose gang has no ped models is skipped without counting toward the slot
				// index.
				List<int> modelHashesForGang = PedUtils.GetModelHashesForGang(config, spawnGang.GangId);
				if (modelHashesForGang.Count == 0)
				{
					DebugUtils.Log(config, StringTable.Btj() + (item.Model ?? StringTable.TextSlot356()) + StringTable.BtK() + (item.GroupRef ?? profile.RefName) + StringTable.Btk());
					continue;
				}
				for (int i = Math.Max(0, item.RollCount(random)); i > 0; i--)
				{
					bool flag2 = !flag;
					Vector3 vector2 = FindSpawnPosition(position, direction, side, item.SpawnDistance, num, list2, (definition != null) ? definition.MinPlayerSpawnDistance : (-1f));
					RecordSpawnPoint(list2, vector2);
					ConquestSquad pedVehicleBundle = SpawnGangVehicle(item, spawnGang, modelHashesForGang, vector2, GetSpawnPriority(item, definition), false, false, (LoadoutCursor)null);
					if (pedVehicleBundle == null)
					{
						// num advances on failed spawns too, so the next attempt uses a new slot
						// index instead of retrying the same one.
						num++;
						continue;
					}
					queuedEvent.Positions.Add(vector2);
					if (flag2)
					{
						queuedEvent.GroupVehicle = pedVehicleBundle.Vehicle;
						queuedEvent.Leader = pedVehicleBundle.Leader;
						queuedEvent.Members = pedVehicleBundle.Members;
						queuedEvent.Anchor = vector2;
						queuedEvent.Stage = gameTime;
						flag = true;
					}
					else
					{
						AddGroupMember(queuedEvent, pedVehicleBundle);
					}
					num++;
				}
			}
			if (!flag || queuedEvent.Leader == null)
			{
				CleanUpMission(queuedEvent);
				return null;
			}
			DriveTo(queuedEvent.Leader, queuedEvent.GroupVehicle, GetEventPosition(queuedEvent), definition.StopDistance, definition.DriveSpeed, definition.DrivingStyle, 0f, HasExplicitPosition(queuedEvent));
			foreach (ConquestSquad squad in queuedEvent.Squads)
			{
				// Each extra squad is staggered by 8 units per index, so squad 0 gets 8 and squad
				// 1 gets 16, and each uses its own stop distance.
				DriveTo(squad.Leader, squad.Vehicle, GetEventPosition(queuedEvent), GetMemberStopDistance(queuedEvent, squad.Index), definition.DriveSpeed, definition.DrivingStyle, (float)(squad.Index + 1) * 8f, HasExplicitPosition(queuedEvent));
			}
			queuedEvent.GroupSize = gameTime;
			// Groups of one group type have every spawned ped set up as a law ped.
			if (string.Equals(profile.GroupType, StringTable.Ij(), StringComparison.OrdinalIgnoreCase))
			{
				foreach (Ped item2 in queuedEvent.EnumeratePeds())
				{
					if (item2 != null && item2.Exists())
					{
						PedUtils.SetupLawPed(item2);
					}
				}
			}
			AddEventBlips(queuedEvent, definition);
			return queuedEvent;
		}

		/// <summary>
		/// Only for events with one specific name: gathers the positions and live vehicles of other
		/// active missions with that name, plus the original vehicles of interactions with one
		/// name, into positions.
		/// </summary>
		private void CollectOccupiedPositions(EventDefinition definition, List<Vector3> positions)
		{
			if (!MatchesEventName(definition) || positions == null)
			{
				return;
			}
			foreach (ConquestMission item in activeEvents)
			{
				// Missions in the Step8Alt combat task are left out, so their positions are not
				// treated as taken.
				if (item != null && item.CombatTask != Slot.Step8Alt && MatchesEventName(item.Event))
				{
					foreach (Vector3 item2 in item.Positions)
					{
						RecordSpawnPoint(positions, item2);
					}
					foreach (Vehicle item3 in item.EnumerateVehicles())
					{
						if (item3 != null && item3.Exists())
						{
							RecordSpawnPoint(positions, item3.Position);
						}
					}
				}
			}
			foreach (Interaction interaction in PedQuery.ActiveInteractions)
			{
				if (interaction != null && string.Equals(interaction.InteractionName, StringTable.BtL(), StringComparison.OrdinalIgnoreCase))
				{
					Vehicle leaderAOriginalVehicle = interaction.LeaderAOriginalVehicle;
					if (leaderAOriginalVehicle != null && leaderAOriginalVehicle.Exists())
					{
						RecordSpawnPoint(positions, leaderAOriginalVehicle.Position);
					}
				}
			}
			if (positions.Count > 0)
			{
				DebugUtils.Log(config, string.Format(StringTable.Btl(), positions.Count));
			}
		}

		/// <summary>
		/// True only for one responder source, with the economy enabled and the player on foot,
		/// alive, in a gang and within 50 of position, when the player is closer to target than
		/// position is.
		/// </summary>
		private bool IsPlayerResponderNearer(EventDefinition definition, Vector3 position, Vector3 target)
		{
			if (!string.Equals(definition.ResponderSource, StringTable.BtM(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if (economy == null || !economy.IsEnabled)
			{
				return false;
			}
			Ped character = Game.Player.Character;
			if (character == null || !character.Exists() || character.IsDead || character.IsInVehicle())
			{
				return false;
			}
			if (PedQuery.GetPlayerGangId(config) == GangId.None)
			{
				return false;
			}
			if (character.Position.DistanceTo(position) > 50f)
			{
				return false;
			}
			return character.Position.DistanceTo(target) < position.DistanceTo(target);
		}
	}
}
