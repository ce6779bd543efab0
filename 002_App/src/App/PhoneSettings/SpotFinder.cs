/*
 * Looks for a flat, dry, unobstructed ground spot near the player, plus a heading that points a
 * vehicle back at the player. FindSpotWithExclusions walks outward in rings and directions and
 * drops each candidate to the ground with a downward raycast. It filters candidates by slope, by
 * distance to excluded positions and by water. TryIsAreaLevel then samples a circle around the
 * candidate for height spread and nearby vehicles or props. Of the first ring that has any
 * surviving candidate, the closest one wins.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using Support;
using Strings = Localization2.StringTable;

namespace App.PhoneSettings
{
    internal static class SpotFinder
    {
        internal sealed class SpotSearchSettings
        {
            public float ClearanceRadius = 6f;
            public float MaxHeightSpread = 0.8f;
            /// <summary>
            /// Minimum Z of the ground normal. A value of 1 means perfectly flat, so 0.985 accepts
            /// only gentle slopes.
            /// </summary>
            public float MinSurfaceNormalZ = 0.985f;
            public float StartDistance = 15f;
            public float MaxDistance = 60f;
            public float DistanceStep = 10f;
            public int DirectionCount = 16;
            public float MinSpacing = 10f;
        }

        private static readonly SpotSearchSettings DefaultOptions = new SpotSearchSettings();

        public static bool FindSpot(Vector3 playerPosition, Config config, out Vector3 drivebyPosition, out float vehicleHeading)
        {
            return FindSpotWithExclusions(playerPosition, config, null, DefaultOptions, out drivebyPosition, out vehicleHeading);
        }

        public static bool FindSpotWithExclusions(Vector3 playerPosition, Config config, IReadOnlyList<Vector3> excludedPositions, SpotSearchSettings options, out Vector3 drivebyPosition, out float vehicleHeading)
        {
            options = options ?? DefaultOptions;
            drivebyPosition = Vector3.Zero;
            vehicleHeading = 0f;

            Vector3 best = Vector3.Zero;
            float bestDistance = float.MaxValue;
            float searchRadius = options.MaxDistance + options.ClearanceRadius;
            // Vehicles and props are fetched once for the whole search. The radius is widened by
            // ClearanceRadius so the clearance circles on the outer ring are covered.
            Vehicle[] nearbyVehicles = PedQuery.GetNearbyVehicles(playerPosition, searchRadius);
            Prop[] nearbyProps = World.GetNearbyProps(playerPosition, searchRadius, Array.Empty<Model>());
            // Rings start at StartDistance and grow by DistanceStep while not beyond MaxDistance.
            // With the defaults they are 15, 25, 35, 45 and 55, since 65 exceeds 60.
            for (float radius = options.StartDistance; radius <= options.MaxDistance; radius += options.DistanceStep)
            {
                // Checked before each ring, so the search stops after the first ring that produced
                // a spot. best stays Vector3.Zero until some candidate passes.
                if (best != Vector3.Zero)
                {
                    break;
                }

                for (int i = 0; i < options.DirectionCount; i++)
                {
                    // Directions are evenly spaced, converted to radians and start along +X. With
                    // 16 directions they are 22.5 degrees apart.
                    float angle = i * (360f / options.DirectionCount) * (float)(Math.PI / 180.0);
                    Vector3 offset = new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f);
                    Vector3 candidatePosition;
                    Vector3 surfaceNormal;
                    if (!TryGetGround(playerPosition + (offset * radius), out candidatePosition, out surfaceNormal))
                    {
                        continue;
                    }

                    // The cheap checks run first: slope, excluded positions and water. Only then
                    // does TryIsAreaLevel cast eight more rays and scan entities.
                    if (surfaceNormal.Z < options.MinSurfaceNormalZ)
                    {
                        continue;
                    }

                    if (IsNearPosition(candidatePosition, excludedPositions, options.MinSpacing))
                    {
                        continue;
                    }

                    if (IsBelowWater(candidatePosition))
                    {
                        continue;
                    }

                    if (!TryIsAreaLevel(candidatePosition, options, nearbyVehicles, nearbyProps))
                    {
                        continue;
                    }

                    // Uses the full 3D distance to the player, so height differences count when
                    // choosing between candidates on the same ring.
                    float distance = candidatePosition.DistanceTo(playerPosition);
                    if (distance >= bestDistance)
                    {
                        continue;
                    }

                    bestDistance = distance;
                    best = candidatePosition;
                }
            }

            if (best == Vector3.Zero)
            {
                DebugUtils.Log(config, Strings.SpotSearchFailed());
                return false;
            }

            drivebyPosition = best;
            // Heading from the spot toward the player on the horizontal plane. If the two are
            // within 0.1 units horizontally, the heading is 0.
            Vector3 toPlayer = playerPosition - best;
            toPlayer.Z = 0f;
            vehicleHeading = toPlayer.Length() > 0.1f
                ? Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, toPlayer.X, toPlayer.Y)
                : 0f;
            DebugUtils.Log(config, string.Format(Strings.SpotSearchResultFormat(), best.X, best.Y, best.Z, bestDistance));
            return true;
        }

        private static bool TryGetGround(Vector3 position, out Vector3 groundPosition, out Vector3 surfaceNormal)
        {
            groundPosition = Vector3.Zero;
            surfaceNormal = Vector3.Zero;

            // Vertical ray from 50 units above to 50 units below, against map geometry only, so
            // vehicles and props never count as ground.
            RaycastResult raycast = World.Raycast(
                position + (Vector3.WorldUp * 50f),
                position - (Vector3.WorldUp * 50f),
                IntersectFlags.Map);
            if (!raycast.DidHit)
            {
                return false;
            }

            groundPosition = raycast.HitPosition;
            surfaceNormal = raycast.SurfaceNormal;
            return true;
        }

        private static bool IsBelowWater(Vector3 position)
        {
            OutputArgument waterHeight = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_WATER_HEIGHT, position.X, position.Y, position.Z + 1f, waterHeight))
            {
                return false;
            }

            // Rejects ground less than 0.25 units above the water surface. Example: ground Z 10.0
            // and water 9.8 gives 9.8 >= 9.75, so the spot is rejected. If the native reports no
            // water, the spot counts as dry.
            return waterHeight.GetResult<float>() >= position.Z - 0.25f;
        }

        /// <summary>
        /// Eight samples at 45-degree steps on a ClearanceRadius circle must each hit ground with
        /// an acceptable slope. The height spread of the samples and the center must stay within
        /// MaxHeightSpread. For example, Z from 9.7 to 10.4 gives 0.7, which passes the 0.8
        /// default.
        /// </summary>
        private static bool TryIsAreaLevel(Vector3 position, SpotSearchSettings options, IReadOnlyList<Vehicle> vehicles, IReadOnlyList<Prop> props)
        {
            float minZ = position.Z;
            float maxZ = position.Z;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * (float)(Math.PI / 180.0);
                Vector3 samplePosition;
                Vector3 surfaceNormal;
                if (!TryGetGround(position + new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f) * options.ClearanceRadius, out samplePosition, out surfaceNormal))
                {
                    return false;
                }

                if (surfaceNormal.Z < options.MinSurfaceNormalZ)
                {
                    return false;
                }

                if (samplePosition.Z < minZ)
                {
                    minZ = samplePosition.Z;
                }
                if (samplePosition.Z > maxZ)
                {
                    maxZ = samplePosition.Z;
                }
            }

            if ((maxZ - minZ) > options.MaxHeightSpread)
            {
                return false;
            }

            // The obstruction test uses entity origins. Any existing vehicle or prop positioned
            // within ClearanceRadius, edge included, rejects the spot. A null list skips its
            // check.
            if (vehicles != null)
            {
                foreach (Vehicle vehicle in vehicles)
                {
                    if (vehicle == null || !vehicle.Exists())
                    {
                        continue;
                    }

                    if (vehicle.Position.DistanceTo(position) <= options.ClearanceRadius)
                    {
                        return false;
                    }
                }
            }

            if (props != null)
            {
                foreach (Prop prop in props)
                {
                    if (prop == null || !prop.Exists())
                    {
                        continue;
                    }

                    if (prop.Position.DistanceTo(position) <= options.ClearanceRadius)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A null list means no exclusions, and the radius test is inclusive.
        /// </summary>
        private static bool IsNearPosition(Vector3 position, IReadOnlyList<Vector3> positions, float radius)
        {
            if (positions == null)
            {
                return false;
            }

            for (int i = 0; i < positions.Count; i++)
            {
                if (positions[i].DistanceTo(position) <= radius)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
