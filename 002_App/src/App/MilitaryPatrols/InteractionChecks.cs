/*
 * Static predicates over two-sided interactions, each side having a leader (LeaderA, LeaderB) and
 * an ally list. They answer whether an interaction has ended, whether a given ped takes part,
 * whether an event definition's interaction-name rule matches, and whether fighting is going on
 * around a point. The scans over PedQuery.gyi count an interaction as near when either leader or
 * any ally is within range. The nested filter classes hold the captured handle, or the center and
 * range, used by the LINQ predicates.
 */
using System;
using System.Linq;
using GTA;
using GTA.Math;
using InteractV.Enums;
using InteractV.Models;
using Localization;
using Support;

namespace App.MilitaryPatrols;

internal static class InteractionChecks
{
	/// <summary>
	/// A null interaction counts as finished, as do the Complete and Departing arrest states; any
	/// other non-None arrest state counts as finished once LeaderB exists and is in a vehicle.
	/// </summary>
	public static bool IsInteractionFinished(Interaction interaction)
	{
		if (interaction == null)
		{
			return true;
		}
		if (interaction.ArrestState == ArrestState.Complete || interaction.ArrestState == ArrestState.Departing)
		{
			return true;
		}
		return interaction.ArrestState != ArrestState.None && interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.IsInVehicle();
	}

	/// <summary>
	/// Matches by handle, so a different Ped wrapper for the same game ped still counts; leaders
	/// are checked first, then both ally lists.
	/// </summary>
	public static bool IsPedInInteraction(Interaction interaction, Ped ped)
	{
		HandleMatchFilter filter = new HandleMatchFilter();
		if (interaction == null || ped == null || !ped.Exists())
		{
			return false;
		}
		filter.targetHandle = ped.Handle;
		if (interaction.LeaderA != null && interaction.LeaderA.Exists() && interaction.LeaderA.Handle == filter.targetHandle)
		{
			return true;
		}
		if (interaction.LeaderB != null && interaction.LeaderB.Exists() && interaction.LeaderB.Handle == filter.targetHandle)
		{
			return true;
		}
		if (interaction.AlliesA.Any(filter.IsTargetAllyOfAlliesA))
		{
			return true;
		}
		return interaction.AlliesB.Any(filter.IsTargetAllyOfAlliesB);
	}

	/// <summary>
	/// An empty rule accepts every interaction. Otherwise the rule is a comma list of substrings
	/// matched case-insensitively, so "arrest, deal" accepts a name containing "Deal"; blank
	/// entries, as in "a,,b", are skipped.
	/// </summary>
	public static bool MatchesInteractionRule(EventDefinition definition, Interaction interaction)
	{
		if (string.IsNullOrWhiteSpace(definition.RequireInteractionRule))
		{
			return true;
		}
		string name = interaction.InteractionName ?? StringTable.IQ();
		string[] array = definition.RequireInteractionRule.Split(new char[1] { ',' });
		for (int i = 0; i < array.Length; i++)
		{
			string rule = array[i].Trim();
			if (rule.Length != 0 && name.IndexOf(rule, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
		}
		return false;
	}

	public static bool IsThreatNear(ConditionDef condition, Vector3 position, Ped subject)
	{
		// Radius defaults to 15 when the condition does not set it.
		float radius = condition.GetFloat(StringTable.jw(), 15f);
		string anchor = condition.GetString(StringTable.nV(), StringTable.aGe());
		Vector3 center = position;
		// The center moves to the subject only when the anchor setting equals the same string used
		// as its key and the subject exists; otherwise the given position is used.
		if (string.Equals(anchor, StringTable.nV(), StringComparison.OrdinalIgnoreCase) && subject != null && subject.Exists())
		{
			center = subject.Position;
		}
		Ped character = Game.Player.Character;
		// The player counts as a threat only within the radius and while in combat, in melee or
		// shooting.
		if (character != null && character.Exists() && character.Position.DistanceTo(center) <= radius && (character.IsInCombat || character.IsInMeleeCombat || character.IsShooting))
		{
			return true;
		}
		foreach (Ped ped in PedQuery.GetNearbyPeds(center, radius))
		{
			if (!(ped == null) && ped.Exists() && !ped.IsDead && ped.IsAlive && !ped.IsPlayer && (ped.IsInCombat || ped.IsInMeleeCombat || ped.IsShooting))
			{
				return true;
			}
		}
		// With no fighting ped found, an active interaction with someone inside the radius still
		// counts as a threat.
		return HasActiveInteractionNear(center, radius);
	}

	/// <summary>
	/// Returns true on the first interaction that is active and has a leader or ally within range;
	/// interactions with nobody in range are skipped.
	/// </summary>
	public static bool HasActiveInteractionNear(Vector3 center, float range)
	{
		NearbyAllyFilter filter = new NearbyAllyFilter();
		filter.center = center;
		filter.range = range;
		foreach (Interaction interaction in PedQuery.gyi)
		{
			// The ally predicates are created on first use and then reused for later interactions
			// through the filter's fields.
			if (interaction != null && IsInteractionActive(interaction) && !IsPedNear(interaction.LeaderA, filter.center, filter.range) && !IsPedNear(interaction.LeaderB, filter.center, filter.range) && !interaction.AlliesA.Any(filter.alliesAFilter ?? (filter.alliesAFilter = new Func<Ally, bool>(filter.IsAllyNearCenterA))) && !interaction.AlliesB.Any(filter.alliesBFilter ?? (filter.alliesBFilter = new Func<Ally, bool>(filter.IsAllyNearCenterB))))
			{
				continue;
			}
			if (interaction != null && IsInteractionActive(interaction))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Same proximity test as HasActiveInteractionNear but without the activity requirement, so any
	/// interaction with a participant in range returns true.
	/// </summary>
	public static bool HasAnyInteractionNear(Vector3 center, float range)
	{
		NearbyAllyFilterLoose filter = new NearbyAllyFilterLoose();
		filter.center = center;
		filter.range = range;
		foreach (Interaction interaction in PedQuery.gyi)
		{
			if (interaction != null && !IsPedNear(interaction.LeaderA, filter.center, filter.range) && !IsPedNear(interaction.LeaderB, filter.center, filter.range) && !interaction.AlliesA.Any(filter.alliesAFilter ?? (filter.alliesAFilter = new Func<Ally, bool>(filter.IsAllyNearPointA))) && !interaction.AlliesB.Any(filter.alliesBFilter ?? (filter.alliesBFilter = new Func<Ally, bool>(filter.IsAllyNearPointB))))
			{
				continue;
			}
			if (interaction != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Active means an aiming or combat phase, either of the two scores above 0.5, or a living
	/// leader who is in combat, in melee or shooting.
	/// </summary>
	private static bool IsInteractionActive(Interaction interaction)
	{
		if (interaction.Phase == Phase.Aiming || interaction.Phase == Phase.Combat)
		{
			return true;
		}
		if (interaction.GetScore(StringTable.aMK()) > 0.5f || interaction.GetScore(StringTable.aMk()) > 0.5f)
		{
			return true;
		}
		return IsPedFighting(interaction.LeaderA) || IsPedFighting(interaction.LeaderB);
	}

	private static bool IsPedFighting(Ped ped)
	{
		if (ped != null && ped.Exists() && !ped.IsDead)
		{
			if (!ped.IsInCombat && !ped.IsInMeleeCombat)
			{
				return ped.IsShooting;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// A null or missing ped is never near.
	/// </summary>
	private static bool IsPedNear(Ped ped, Vector3 center, float range)
	{
		if (ped != null && ped.Exists())
		{
			return ped.Position.DistanceTo(center) <= range;
		}
		return false;
	}

	private sealed class HandleMatchFilter
	{
		public int targetHandle;

		internal bool IsTargetAllyOfAlliesA(Ally ally)
		{
			if (ally != null && ally.Ped != null && ally.Ped.Exists())
			{
				return ally.Ped.Handle == targetHandle;
			}
			return false;
		}

		internal bool IsTargetAllyOfAlliesB(Ally ally)
		{
			if (ally != null && ally.Ped != null && ally.Ped.Exists())
			{
				return ally.Ped.Handle == targetHandle;
			}
			return false;
		}
	}

	private sealed class NearbyAllyFilter
	{
		public Vector3 center;

		public float range;

		public Func<Ally, bool> alliesAFilter;

		public Func<Ally, bool> alliesBFilter;

		internal bool IsAllyNearCenterA(Ally ally)
		{
			return IsPedNear(ally?.Ped, center, range);
		}

		internal bool IsAllyNearCenterB(Ally ally)
		{
			return IsPedNear(ally?.Ped, center, range);
		}
	}

	private sealed class NearbyAllyFilterLoose
	{
		public Vector3 center;

		public float range;

		public Func<Ally, bool> alliesAFilter;

		public Func<Ally, bool> alliesBFilter;

		internal bool IsAllyNearPointA(Ally ally)
		{
			return IsPedNear(ally?.Ped, center, range);
		}

		internal bool IsAllyNearPointB(Ally ally)
		{
			return IsPedNear(ally?.Ped, center, range);
		}
	}
}
