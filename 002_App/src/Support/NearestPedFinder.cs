/*
 * Takes a snapshot of candidate peds and their positions at construction, skipping nulls, peds
 * that no longer exist and duplicate handles. It then hands each requesting ped one candidate.
 * TryFindNearest looks only at living candidates within maxDistance, picks the one with the fewest
 * requesters already assigned, breaks ties by distance and records the pairing.
 */
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;

namespace Support
{
    /// <summary>
    /// Keeps a fixed set of peds with their starting positions and assigns each
    /// requesting ped to the nearest living ped in range, preferring the ones
    /// that have the fewest assignments so far.
    /// </summary>
    internal sealed class NearestPedFinder
    {
        private readonly Dictionary<int, Ped> peds = new Dictionary<int, Ped>();
        private readonly Dictionary<int, Vector3> positions = new Dictionary<int, Vector3>();
        private readonly Dictionary<int, int> assignments = new Dictionary<int, int>();

        public NearestPedFinder(IEnumerable<Ped> candidates)
        {
            foreach (var ped in candidates ?? Enumerable.Empty<Ped>())
            {
                if (ped == null || !ped.Exists() || peds.ContainsKey(ped.Handle)) continue;

                peds[ped.Handle] = ped;
                positions[ped.Handle] = ped.Position;
            }
        }

        /// <summary>
        /// Returns the position captured in the constructor, which is never updated afterwards.
        /// </summary>
        public bool TryGetLastPosition(Ped ped, out Vector3 position)
        {
            position = Vector3.Zero;
            return ped != null && positions.TryGetValue(ped.Handle, out position);
        }

        public bool TryFindNearest(Ped ped, float maxDistance, out Ped nearest)
        {
            // Clearing the old pick first keeps it from counting against the load. A failed search
            // therefore leaves the requester with no assignment.
            Unassign(ped);
            nearest = null;
            if (ped == null || !ped.Exists()) return false;

            float bestDistance = float.MaxValue;
            int bestLoad = int.MaxValue;
            foreach (var candidate in peds.Values)
            {
                if (candidate == null || !candidate.Exists() || candidate.IsDead) continue;

                float distance = ped.Position.DistanceTo(candidate.Position);
                if (distance > maxDistance) continue;

                int load = CountAssignments(candidate);
                // Load outranks distance: a candidate 12 m away with no requesters beats one 5 m
                // away with one requester.
                if (load < bestLoad || (load == bestLoad && distance < bestDistance))
                {
                    bestLoad = load;
                    bestDistance = distance;
                    nearest = candidate;
                }
            }

            if (nearest == null) return false;

            assignments[ped.Handle] = nearest.Handle;
            return true;
        }

        public void Unassign(Ped ped)
        {
            if (ped != null) assignments.Remove(ped.Handle);
        }

        private int CountAssignments(Ped ped)
        {
            if (ped == null) return 0;
            return assignments.Values.Count(handle => handle == ped.Handle);
        }
    }
}
