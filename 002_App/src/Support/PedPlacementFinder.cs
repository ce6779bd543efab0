/*
 * Finds a ground point beside the nearest road where a ped can stand, trying the side that faces
 * the target first. The road's heading gives a horizontal perpendicular. TryFindStandPosition
 * first sweeps outward on each side looking for a curb-sized rise, and only if both sweeps fail
 * does it ask the game for the road boundary on each side. Both paths share the same wall offset,
 * downward ground snap and safe-coordinate check. A reason string reports which path succeeded, or
 * the last boundary failure.
 */
using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace Support
{
    internal static class PedPlacementFinder
    {
        private const float MinStepRise = 0.12f;
        private const float MaxStepRise = 0.4f;
        private const float SweepStartDistance = 1.5f;
        private const float MaxCorridorDistance = 9f;
        private const float SweepStepDistance = 0.5f;
        private const float GroundProbeHeight = 1.5f;
        private const float CoverProbeDistance = 3.5f;
        private const float MaxWallOffset = 1f;
        private const float WallClearance = 0.6f;
        private const float MaxWallNormalZ = 0.65f;
        private const float WallProbeHeight = 0.8f;

        public static bool TryFindStandPosition(Vector3 origin, Vector3 target, Ped ped, out Vector3 position, out string reason)
        {
            position = Vector3.Zero;
            string lastFailure = null;
            reason = "FAIL: NONE";

            // Crossing the horizontal road direction with world up gives the axis across the road;
            // a near-zero result stops the search with reason "FAIL: NONE".
            Vector3 side = Vector3.Cross(GetRoadDirection(origin), Vector3.WorldUp);
            if (side.Length() < 0.01f)
                return false;

            side.Normalize();
            // A target lying straight along the road (dot product zero) counts as the positive
            // side.
            bool preferPositive = Vector3.Dot(target - origin, side) >= 0f;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool positiveSide = ((attempt == 0) ? preferPositive : (!preferPositive));
                Vector3 direction = (positiveSide ? side : (-side));


                if (TrySweepPosition(origin, direction, ped, out position))
                {
                    reason = positiveSide ? "Success: Free Corridor (Sweep+Snap)" : "Success: Free Corridor FALLBACK (Sweep+Snap)";
                    return true;
                }
            }
            // Reached only after both sweeps fail; sweeps record no reason, so the reported text
            // comes from the last boundary attempt.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool positiveSide = ((attempt == 0) ? preferPositive : (!preferPositive));
                Vector3 direction = (positiveSide ? side : (-side));

                if (TryFindNodePosition(origin, direction, ped, out position, out string failure))
                {
                    reason = (positiveSide ? "Success: Free Corridor Trench (Cover+Trigonometry)" : "Success: Free Corridor Trench Fallback (Cover+Trigonometry)");
                    return true;
                }
                lastFailure = failure;
            }

            reason = lastFailure == null ? "FAIL: NONE" : "FAIL (Trench): " + lastFailure;
            return false;
        }

        private static bool TryFindNodePosition(Vector3 origin, Vector3 direction, Ped ped, out Vector3 position, out string reason)
        {
            position = Vector3.Zero;
            reason = null;


            OutputArgument boundary = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_ROAD_BOUNDARY_USING_HEADING, origin.X, origin.Y, origin.Z, HeadingFromDirection(direction), boundary))
            {
                reason = "FAIL: Vehicle Nodes in range";
                return false;
            }
            Vector3 node = boundary.GetResult<Vector3>();
            if (node == Vector3.Zero)
            {
                reason = "FAIL: Vehicle Node is 0, 0, 0 (No roads nearby)";
                return false;
            }

            // Projecting onto direction measures how far across the corridor the boundary lies;
            // boundaries behind the origin give negative values and are rejected.
            float distance = Vector3.Dot(node - origin, direction);
            if (distance < 0.5f || distance > 9f)
            {
                reason = $"FAIL: Vehicle Node is out of the corridor (Dist: {distance:F1}m)";
                return false;
            }


            // The offset stops 0.6 m short of a wall, goes at most 1 m out and never below 0.2 m:
            // a wall at 1.0 m gives 0.4, a wall at 0.5 m gives 0.2, and no wall gives 1.
            float offset = Math.Min(1f, MeasureWallDistance(node, direction, ped) - 0.6f);
            if (offset < 0.2f)
                offset = 0.2f;

            Vector3 candidate = node + direction * offset;
            if (!TryGetGroundZ(candidate, out float groundZ))
            {
                reason = $"FAIL: Node sweep Ground SNAP failed (Dist: {distance:F1}m)";
                return false;
            }

            candidate.Z = groundZ;

            // The safe-coordinate check is skipped when no live ped is given, so the snapped point
            // is accepted as it is.
            if (ped != null && ped.Exists() && !IsSafePedCoord(ped, candidate))
            {
                reason = $"FAIL: Node Streaming Volume is unloaded (Dist: {distance:F1}m)";
                return false;
            }

            position = candidate;
            return true;
        }

        private static float HeadingFromDirection(Vector3 direction)
        {
            // Converts a direction to a heading in degrees counter-clockwise from +Y; e.g. (1,0,0)
            // gives atan2(−1,0) = −90, which wraps to 270.
            float heading = (float)(Math.Atan2(0f - direction.X, direction.Y) * 180.0 / Math.PI);
            if (!(heading < 0f))
                return heading;

            return heading + 360f;
        }

        private static bool TrySweepPosition(Vector3 origin, Vector3 direction, Ped ped, out Vector3 position)
        {
            position = Vector3.Zero;


            // Fails at once if the origin has no ground within probe range, since every rise is
            // measured from it.
            if (!TryGetGroundZ(origin, out float previousZ))
                return false;

            // Probes every 0.5 m from 1.5 m to 9 m, 16 samples in all. A probe with no ground is
            // skipped without updating previousZ, so the next rise is measured across the gap.
            for (float step = 1.5f; step <= 9f; step += 0.5f)
            {
                Vector3 probe = origin + direction * step;
                if (!TryGetGroundZ(probe, out float groundZ))
                    continue;

                float rise = groundZ - previousZ;
                previousZ = groundZ;
                // A rise from 0.12 to 0.4 m inclusive counts as a step up; e.g. ground at 10.0 and
                // then 10.2 qualifies, while drops and flat ground do not.
                if (!(rise < 0.12f) && !(rise > 0.4f))
                {
                    Vector3 stepTop = new Vector3(probe.X, probe.Y, groundZ);
                    float offset = Math.Min(1f, MeasureWallDistance(stepTop, direction, ped) - 0.6f);
                    if (offset < 0.2f)
                        offset = 0.2f;

                    Vector3 candidate = stepTop + direction * offset;
                    if (TryGetGroundZ(candidate, out float candidateZ))
                    {
                        candidate.Z = candidateZ;
                        if (ped == null || !ped.Exists() || IsSafePedCoord(ped, candidate))
                        {
                            position = candidate;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static float MeasureWallDistance(Vector3 position, Vector3 direction, Ped ped)
        {
            // A horizontal ray 0.8 m above the point, 3 m long, tested against map geometry only
            // and ignoring ped.
            Vector3 probeStart = position + new Vector3(0f, 0f, 0.8f);
            Vector3 probeEnd = probeStart + direction * 3f;
            RaycastResult hit = World.Raycast(probeStart, probeEnd, IntersectFlags.Map, ped);
            if (!hit.DidHit)
                return float.MaxValue;


            if (Math.Abs(hit.HitPosition.Z - probeStart.Z) > 2f)
                return float.MaxValue;

            // Hits whose normal has |Z| of 0.65 or more face mostly up or down, so they count as
            // no wall.
            if (Math.Abs(hit.SurfaceNormal.Z) >= 0.65f)
                return float.MaxValue;

            return hit.HitPosition.DistanceTo(probeStart);
        }

        private static bool TryGetGroundZ(Vector3 position, out float groundZ)
        {
            groundZ = position.Z;
            // The ray runs from 1.5 m above to 3.5 m below the point; on a miss, groundZ keeps the
            // input Z and the method returns false.
            Vector3 probeStart = position + new Vector3(0f, 0f, 1.5f);
            Vector3 probeEnd = probeStart - new Vector3(0f, 0f, 5f);
            RaycastResult hit = World.Raycast(probeStart, probeEnd, IntersectFlags.Map);
            if (!hit.DidHit)
                return false;

            groundZ = hit.HitPosition.Z;
            return true;
        }

        private static bool IsSafePedCoord(Ped ped, Vector3 position)
        {
            OutputArgument safeCoord = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, position.X, position.Y, position.Z, true, safeCoord, 0))
                return false;

            Vector3 safePosition = safeCoord.GetResult<Vector3>();
            // Rejects a zero result and any safe point more than 2 m from the candidate.
            if (safePosition == Vector3.Zero || safePosition.DistanceTo(position) > 2f)
                return false;


            return true;
        }

        /// <summary>
        /// Returns GetRoadDirection's horizontal unit vector for position.
        /// </summary>
        internal static Vector3 ResolveNavPoint(Vector3 position) => GetRoadDirection(position);

        private static Vector3 GetRoadDirection(Vector3 position)
        {
            OutputArgument nodePosition = new OutputArgument();
            OutputArgument nodeHeading = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, position.X, position.Y, position.Z, nodePosition, nodeHeading, 1, 3f, 0))
            {
                float heading = nodeHeading.GetResult<float>();
                double radians = heading * Math.PI / 180.0;
                // Inverse of HeadingFromDirection: heading 270 gives (−sin 270°, cos 270°) =
                // (1,0,0).
                return new Vector3((float)(0.0 - Math.Sin(radians)), (float)Math.Cos(radians), 0f);
            }

            // When no vehicle node is found, a fixed forward vector is used instead.
            return Vector3.RelativeFront;
        }
    }
}
