/*
 * Lazily drops null peds and peds whose Handle was already yielded, keeping first occurrences in
 * their original order.
 */
using System.Collections.Generic;
using GTA;
namespace App.Reporting
{
	internal static class PedExtensions
	{
		public static IEnumerable<Ped> DistinctByHandle(this IEnumerable<Ped> peds)
		{
			HashSet<int> seen = new HashSet<int>();
			foreach (Ped ped in peds)
			{
				if (!(ped == null) && seen.Add(ped.Handle))
				{
					yield return ped;
				}
			}
		}
	}
}
