/*
 * Small helpers for ped lists that identify peds by game handle, skip peds that no longer exist,
 * and keep lists free of duplicates.
 */
using System.Collections.Generic;
using GTA;

namespace App.MilitaryPatrols;

internal static class PedListUtils
{
	public static Ped FirstAliveOrFallback(Ped fallback, List<Ped> peds)
	{
		if (peds != null)
		{
			foreach (Ped ped in peds)
			{
				if (!(ped == null) && ped.Exists() && !ped.IsDead)
				{
					return ped;
				}
			}
		}
		return fallback;
	}

	/// <summary>
	/// Order is first, then leader, then others; later copies of a handle are dropped, so a leader
	/// also found in others appears once.
	/// </summary>
	public static List<Ped> BuildPedList(Ped leader, List<Ped> others, Ped first)
	{
		List<Ped> list = new List<Ped>();
		AddUniquePed(list, first);
		AddUniquePed(list, leader);
		if (others != null)
		{
			foreach (Ped ped in others)
			{
				AddUniquePed(list, ped);
			}
		}
		return list;
	}

	public static void AddUniquePed(List<Ped> peds, Ped ped)
	{
		if (peds == null || ped == null || !ped.Exists())
		{
			return;
		}
		foreach (Ped existing in peds)
		{
			if (!(existing == null) && existing.Exists() && existing.Handle == ped.Handle)
			{
				return;
			}
		}
		peds.Add(ped);
	}
}
