/*
 * Builds and maintains the foot squads that march a gang toward rival territory. CanStartConquest
 * is the gate: it needs a gang, a territory engine and a rival spot at least the configured
 * minimum distance away, and optionally one within a per-event radius and above a rivalry
 * threshold. CreateMarchSquad then spawns gang peds in pairs near the leader, hands the squad to
 * the injected spawnMarchers callback to build the ConquestMission, and adds optional dogs. Each
 * dog is stored at matching indexes in the mission's Escorts and Automata lists. UpdateMarchSquad
 * drives those dog state machines and DisbandMarchSquad tears them down, and both rely on that
 * pairing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Interactions;
using InteractV;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.MilitaryPatrols;

internal sealed class ConquestSpawner
{
	private readonly Config config;

	private readonly Random random;

	private readonly TerritoryEngine territory;

	/// <summary>
	/// Callback that turns the leader and spawned peds into a ConquestMission; a null return makes
	/// CreateMarchSquad release every ped it spawned.
	/// </summary>
	private readonly SpawnMarchersDelegate spawnMarchers;

	private readonly ReleasePedDelegate releasePed;

	/// <summary>
	/// Given an origin and a distance, returns the position where the next pair of marchers is
	/// created.
	/// </summary>
	private readonly Func<Vector3, float, Vector3> pickSpawnPoint;

	private const int MinSquadSize = 2;

	public ConquestSpawner(Config config, Random random, TerritoryEngine territory, SpawnMarchersDelegate spawnMarchers, ReleasePedDelegate releasePed, Func<Vector3, float, Vector3> pickSpawnPoint)
	{
		this.config = config;
		this.random = random;
		this.territory = territory;
		this.spawnMarchers = spawnMarchers;
		this.releasePed = releasePed;
		this.pickSpawnPoint = pickSpawnPoint;
	}

	private ConquestMission SpawnMarchers(EventDefinition definition, GangProfile gang, Ped leader, List<Ped> peds, int index)
	{
		return spawnMarchers.Invoke(definition, gang, leader, peds, index);
	}

	private void ReleasePed(Ped ped, bool option, bool force = false)
	{
		releasePed.Invoke(ped, option, force);
	}

	private Vector3 PickSpawnPoint(Vector3 origin, float distance)
	{
		return pickSpawnPoint.Invoke(origin, distance);
	}

	public bool CanStartConquest(EventDefinition definition, GangId gangId, Ped leader)
	{
		if (gangId == GangId.None || territory == null)
		{
			DebugUtils.LogState(config, StringTable.bHZ() + definition.Name, StringTable.BpN() + definition.Name + StringTable.bHz() + ((gangId == GangId.None) ? StringTable.bha() : StringTable.bhA()));
			return false;
		}
		// Negative config values are clamped to zero so the nearest-spot search never gets a
		// negative minimum.
		float minDistance = Math.Max(0f, config.ConquestMinMarchDistance);
		if (!territory.TryGetNearestRivalSpot(gangId, leader.Position, minDistance, out var spot, out var spotPosition))
		{
			DebugUtils.LogState(config, StringTable.bHZ() + definition.Name, string.Format(StringTable.bhB(), definition.Name, minDistance));
			return false;
		}
		// A RequireRivalSpotWithin of zero or less turns this extra distance check off.
		if (definition.RequireRivalSpotWithin > 0f && leader.Position.DistanceTo(spotPosition) > definition.RequireRivalSpotWithin)
		{
			DebugUtils.LogState(config, StringTable.bHZ() + definition.Name, StringTable.BpN() + definition.Name + StringTable.bhb() + string.Format(StringTable.bhC(), definition.RequireRivalSpotWithin));
			return false;
		}
		// int.MinValue means no rivalry requirement; any other value is compared with the rivalry
		// between this gang and the spot's current owner.
		if (definition.MinRivalry != int.MinValue)
		{
			GangId spotOwner = territory.GetSpotOwner(spot.SpotId);
			if (territory.GetRivalry(gangId, spotOwner) < definition.MinRivalry)
			{
				DebugUtils.LogState(config, StringTable.bHZ() + definition.Name, string.Format(StringTable.bhc(), definition.Name, gangId, spotOwner) + string.Format(StringTable.bhD(), definition.MinRivalry));
				return false;
			}
		}
		DebugUtils.LogState(config, StringTable.bHZ() + definition.Name, StringTable.BpN() + definition.Name + StringTable.bhd());
		return true;
	}

	/// <summary>
	/// Returns null without spawning anything when the leader or gang is unusable, the gang has no
	/// models, or the rolled count is zero; if peds were created but the squad or mission cannot be
	/// formed, they are force-released before returning null.
	/// </summary>
	public ConquestMission CreateMarchSquad(EventDefinition definition, GangProfile gang, Ped leader, int index)
	{
		if (leader == null || !leader.Exists() || leader.IsDead || gang == null)
		{
			return null;
		}
		List<int> modelHashes = PedUtils.GetModelHashesForGang(config, gang.GangId);
		if (modelHashes.Count == 0)
		{
			DebugUtils.Log(config, StringTable.BpN() + definition.Name + StringTable.bhE() + gang.RefName + StringTable.bhe());
			return null;
		}
		// The leader is not counted here, so the whole squad stays within max(2,
		// ConquestMaxMarchers): a setting of 6 allows 5 marchers, while 1 or 2 both allow 1.
		int maxMarchers = Math.Max(1, Math.Max(2, config.ConquestMaxMarchers) - 1);
		int count = Math.Min(definition.RollPedCount(random), maxMarchers);
		if (count <= 0)
		{
			return null;
		}
		// Without an explicit foot distance the squad appears at twice the stop distance plus 10;
		// a StopDistance of 15 gives 40.
		float spawnDistance = ((definition.FootSpawnDistance > 0f) ? definition.FootSpawnDistance : (definition.StopDistance * 2f + 10f));
		List<Ped> squad = new List<Ped> { leader };
		List<Ped> spawned = new List<Ped>();
		Vector3 spawnPoint = Vector3.Zero;
		for (int i = 0; i < count; i++)
		{
			// A new point is chosen only on even indexes, so marchers 0 and 1 share a point, 2 and
			// 3 the next, and so on; SpawnMarcher's random offset keeps the pair apart.
			if (i % 2 == 0)
			{
				spawnPoint = PickSpawnPoint(leader.Position, spawnDistance);
			}
			Ped marcher = SpawnMarcher(gang, modelHashes, spawnPoint);
			if (!(marcher == null))
			{
				spawned.Add(marcher);
				squad.Add(marcher);
			}
		}
		// The squad starts with the leader, so fewer than two members means every spawn attempt
		// failed.
		if (squad.Count < 2)
		{
			foreach (Ped ped in spawned)
			{
				ReleasePed(ped, false, true);
			}
			DebugUtils.Log(config, StringTable.BpN() + definition.Name + StringTable.bhF());
			return null;
		}
		ConquestMission mission = SpawnMarchers(definition, gang, leader, squad, index);
		if (mission == null)
		{
			foreach (Ped ped in spawned)
			{
				ReleasePed(ped, false, true);
			}
			return null;
		}
		int dogCount = SpawnFactionDogs(definition, gang, mission, spawned);
		DebugUtils.Log(config, string.Format(StringTable.bhf(), definition.Name, gang.GangId, leader.Handle) + string.Format(StringTable.bhG(), spawned.Count, dogCount));
		return mission;
	}

	/// <summary>
	/// Returns null if the model does not load within 1500 or the ped cannot be created; the model
	/// request is released on every path.
	/// </summary>
	private Ped SpawnMarcher(GangProfile gang, List<int> modelHashes, Vector3 position)
	{
		int hash = modelHashes[random.Next(modelHashes.Count)];
		Model model = new Model(hash);
		if (!model.Request(1500))
		{
			model.MarkAsNoLongerNeeded();
			return null;
		}
		// random.Next(-3, 4) yields -3 through 3, so each marcher lands up to 3 units off the
		// point on X and Y, with Z unchanged.
		Vector3 offset = new Vector3((float)random.Next(-3, 4), (float)random.Next(-3, 4), 0f);
		Ped ped = World.CreatePed(model, position + offset, 0f);
		model.MarkAsNoLongerNeeded();
		if (ped == null)
		{
			return null;
		}
		// Marked as a mission entity so the game does not clean the ped up on its own while the
		// squad uses it.
		Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, ped.Handle, true, true);
		PedUtils.ApplyGangRelationship(ped, gang);
		PedUtils.ApplyLoadout(ped, gang, false, null);
		PedUtils.ApplyCombatStats(ped, gang);
		InteractVScript.ApplyGangCombatAttributes(ped);
		return ped;
	}

	/// <summary>
	/// Gives at most one dog to each living spawned marcher, with the total also capped by the
	/// gang's rolled dog count; the leader is not in escorts and never gets one. Returns how many
	/// dogs were actually created.
	/// </summary>
	private int SpawnFactionDogs(EventDefinition definition, GangProfile gang, ConquestMission mission, List<Ped> escorts)
	{
		if (!definition.SpawnFactionDogs || gang?.Dogs == null || !gang.Dogs.HasDogs)
		{
			return 0;
		}
		if (escorts == null || escorts.Count == 0)
		{
			return 0;
		}
		int count = Math.Min(gang.Dogs.RollCount(random), escorts.Count);
		if (count <= 0)
		{
			return 0;
		}
		// Ordering by a fresh random number per ped shuffles the living escorts before taking the
		// first count of them, so dead or missing escorts can lower the final number.
		List<Ped> owners = (from ped in escorts
			where ped != null && ped.Exists() && !ped.IsDead
			orderby RandomOrder(ped)
			select ped).Take(count).ToList();
		int spawned = 0;
		foreach (Ped owner in owners)
		{
			string pickModel = gang.Dogs.PickModel(random);
			if (string.IsNullOrWhiteSpace(pickModel))
			{
				continue;
			}
			Model model = new Model(pickModel);
			if (!model.IsValid)
			{
				DebugUtils.Log(config, StringTable.BpN() + definition.Name + StringTable.bhg() + pickModel + StringTable.bhH());
				continue;
			}
			if (!model.Request(1500))
			{
				model.MarkAsNoLongerNeeded();
				continue;
			}
			// The dog starts 1.2 units to its owner's right.
			Vector3 position = owner.Position + owner.RightVector * 1.2f;
			Ped dog = World.CreatePed(model, position, 0f);
			model.MarkAsNoLongerNeeded();
			if (!(dog == null))
			{
				Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, dog.Handle, true, true);
				dog.IsPersistent = true;
				PedUtils.ApplyGangRelationship(dog, gang);
				PedStateMachine machine = new PedStateMachine(dog, null, StringTable.Bpj());
				machine.SetState(new DogFollowState(dog, owner, random));
				// Escorts and Automata are appended together so index i in both lists refers to
				// the same dog and its state machine.
				mission.Escorts.Add(dog);
				mission.Automata.Add(machine);
				spawned++;
			}
		}
		return spawned;
	}

	/// <summary>
	/// A dead or missing dog is released and dropped from both lists. When a dog's follow state
	/// finishes, the dog is reassigned to the first living non-player ped of the mission, or
	/// released if none remains.
	/// </summary>
	public void UpdateMarchSquad(ConquestMission mission)
	{
		if (mission.Automata.Count == 0)
		{
			return;
		}
		// Walks from the end so RemoveAt does not shift entries still to be visited.
		for (int i = mission.Automata.Count - 1; i >= 0; i--)
		{
			PedStateMachine machine = mission.Automata[i];
			Ped dog = mission.Escorts[i];
			if (dog == null || !dog.Exists() || dog.IsDead)
			{
				ReleaseEscort(dog);
				mission.Automata.RemoveAt(i);
				mission.Escorts.RemoveAt(i);
				continue;
			}
			PedQuery.Reserve(dog.Handle, 4000);
			machine.Update(DebugUtils.IsActive);
			if (!machine.IsStateDone())
			{
				continue;
			}
			Ped newLeader = mission.EnumeratePeds().FirstOrDefault((Ped ped) => ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer);
			(machine.CurrentState as DogFollowState)?.ReleaseGroup();
			if (newLeader == null)
			{
				ReleaseEscort(dog);
				mission.Automata.RemoveAt(i);
				mission.Escorts.RemoveAt(i);
				continue;
			}
			// A fresh state machine replaces the finished one at the same index, keeping the
			// pairing with Escorts intact.
			DogFollowState state = new DogFollowState(dog, newLeader, random);
			PedStateMachine replacement = new PedStateMachine(dog, null, StringTable.Bpj());
			replacement.SetState(state);
			mission.Automata[i] = replacement;
		}
	}

	/// <summary>
	/// Releases each dog's follow group and clears its state before releasing the peds, then
	/// empties both lists so a later update finds no dogs.
	/// </summary>
	public void DisbandMarchSquad(ConquestMission mission)
	{
		foreach (PedStateMachine machine in mission.Automata)
		{
			(machine.CurrentState as DogFollowState)?.ReleaseGroup();
			machine.SetState(null);
		}
		foreach (Ped escort in mission.Escorts)
		{
			ReleaseEscort(escort);
		}
		mission.Escorts.Clear();
		mission.Automata.Clear();
	}

	/// <summary>
	/// Hands the ped back to the game with tasks cleared, event blocking lifted and persistence
	/// dropped; any exception is swallowed so the caller can go on releasing the other escorts.
	/// </summary>
	private void ReleaseEscort(Ped ped)
	{
		if (ped == null || !ped.Exists())
		{
			return;
		}
		try
		{
			ped.Task.ClearAll();
			ped.BlockPermanentEvents = false;
			Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped.Handle, false);
			ped.IsPersistent = false;
			ped.MarkAsNoLongerNeeded();
		}
		catch
		{
		}
	}

	/// <summary>
	/// The ped argument is ignored; each call returns a new random key for the shuffle in
	/// SpawnFactionDogs.
	/// </summary>
	private int RandomOrder(Ped ped)
	{
		return random.Next();
	}

	internal delegate ConquestMission SpawnMarchersDelegate(EventDefinition definition, GangProfile gang, Ped leader, List<Ped> peds, int index);

	internal delegate void ReleasePedDelegate(Ped ped, bool option, bool force);
}
