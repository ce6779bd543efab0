/*
 * Searches rings around an anchor for a ground point that is off the road and clear of other peds
 * and reserved spots, and returns the first match with a random heading. Rings grow outward, so
 * nearer points are tried first. Each candidate is dropped to ground level before the road and
 * occupancy checks run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Support;

namespace InteractV.Helpers
{
    /// <summary>
    /// Shared geometry for finding free spawn points on the ground away from roads.
    /// </summary>
    public static class PositionSearchUtils
    {
        /// <summary>
        /// Finds a pavement spawn point off the road by walking outward from an anchor in rings.
        /// Living peds that are not in <paramref name="ownHandles"/> block a candidate.
        /// </summary>
        public static bool TryFindPavementAround(
            Vector3 center,
            Random rnd,
            HashSet<int> ownHandles,
            List<Vector3> reservedPositions,
            out Vector3 pavement,
            out float heading,
            float occupiedRadius = 2.5f,
            float startRadius = 6f,
            float radiusStep = 4f,
            int radiusSteps = 4,
            int candidatesPerRing = 12)
        {
            // A null generator is replaced, so callers can omit one.
            rnd = rnd ?? new Random();

            for (int ring = 0; ring < radiusSteps; ring++)
            {
                // With the defaults the rings are 6, 10, 14 and 18 metres out with 12 points each,
                // so at most 48 candidates are tested.
                float radius = startRadius + (ring * radiusStep);
                // Fix the ring's starting angle once, not per candidate.
                float ringStart = (float)(rnd.NextDouble() * Math.PI * 2);
                for (int i = 0; i < candidatesPerRing; i++)
                {
                    // Points are evenly spaced: 12 per ring puts them 30 degrees apart, starting
                    // from the ring's random angle.
                    float angle = ringStart + (i * ((float)(Math.PI * 2) / candidatesPerRing));
                    Vector3 candidate = center + new Vector3(
                        (float)Math.Cos(angle) * radius,
                        (float)Math.Sin(angle) * radius,
                        0f);

                    // Candidates without a ground height, on a road, or not clear are skipped. The
                    // ground check runs first so the road test uses the ground Z.
                    if (!TryGetGroundPosition(candidate, out candidate) ||
                        Function.Call<bool>(Hash.IS_POINT_ON_ROAD,
                            candidate.X, candidate.Y, candidate.Z, 0) ||
                        !IsPavementSpawnPointClear(candidate, ownHandles, reservedPositions, occupiedRadius))
                    {
                        continue;
                    }

                    pavement = candidate;
                    heading = (float)(rnd.NextDouble() * 360);
                    return true;
                }
            }

            // No candidate passed: the anchor is returned with heading 0 and false, so callers
            // must check the result.
            pavement = center;
            heading = 0f;
            return false;
        }

        private static bool IsPavementSpawnPointClear(Vector3 pos, HashSet<int> ownHandles, List<Vector3> reservedPositions, float radius)
        {
            // Candidates too close to an already reserved position are rejected.
            if (reservedPositions != null && reservedPositions.Any(p => p.DistanceTo(pos) <= radius))
            {
                return false;
            }

            // Dead, player and non-existent peds never block. Any other ped blocks unless its
            // handle is in ownHandles, and when ownHandles is null every such ped blocks.
            foreach (Ped nearby in PedQuery.GetValidPedsInRadius(pos, radius))
            {
                if (nearby == null || !nearby.Exists() || nearby.IsDead || nearby.IsPlayer)
                {
                    continue;
                }

                if (ownHandles == null || !ownHandles.Contains(nearby.Handle))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryGetGroundPosition(Vector3 pos, out Vector3 ground)
        {
            // Height is probed from the candidate's Z, which is the anchor's height. On success
            // the point keeps its X and Y and takes the ground Z.
            if (World.GetGroundHeight(pos, out float z))
            {
                ground = new Vector3(pos.X, pos.Y, z);
                return true;
            }

            ground = pos;
            return false;
        }
    }
}
