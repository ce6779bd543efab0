/*
 * Helpers for placing a mission event. They check that a spot has no occupied position or living
 * non-player ped within 2.5 units, check that most of a mission's living peds have gathered near
 * its leader, and move the mission's rally point, origin and march destination to one position
 * together.
 */
namespace App.MilitaryPatrols
{
	internal static class EventPositioning
	{
		public static bool IsAreaClear(GTA.Math.Vector3 center, System.Collections.Generic.HashSet<int> ignoredHandles, System.Collections.Generic.List<GTA.Math.Vector3> occupied)
		{
			if (occupied != null && System.Linq.Enumerable.Any(occupied, position => position.DistanceTo(center) <= 2.5f))
			{
				return false;
			}
			foreach (GTA.Ped ped in global::Support.PedQuery.GetNearbyPeds(center, 2.5f))
			{
				if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer && !ignoredHandles.Contains(ped.Handle))
				{
					return false;
				}
			}
			return true;
		}

		public static bool HasEnoughNearbyPeds(ConquestMission mission)
		{
			GTA.Ped leader = mission.Leader;
			if (leader == null || !leader.Exists())
			{
				return false;
			}
			int nearby = 0;
			int alive = 0;
			foreach (GTA.Ped ped in mission.EnumeratePeds())
			{
				if (ped != null && ped.Exists() && !ped.IsDead && !ped.IsPlayer)
				{
					alive++;
					if (ped.Handle == leader.Handle)
					{
						nearby++;
					}
					else if (ped.Position.DistanceTo(leader.Position) <= 5.5f)
					{
						nearby++;
					}
				}
			}
			// At least 70% of living peds, rounded up and never fewer than two, must be within 5.5
			// units of the leader, who counts himself; e.g. 5 alive needs ceil(3.5) = 4 nearby.
			return alive > 0 && nearby >= System.Math.Max(2, (int)System.Math.Ceiling(alive * 0.7));
		}

		public static void MoveEventTo(ConquestMission mission, GTA.Math.Vector3 position)
		{
			mission.RallyPoint = position;
			mission.Origin = position;
			if (mission.MarchContext != null)
			{
				mission.MarchContext.Destination = position;
			}
		}
	}
}
