using GTA;
using GTA.Math;
using GTA.Native;

namespace App.Reporting
{
    /// <summary>
    /// The roadway, where an arrest is not made on the spot: a player stopped on or next to the
    /// road is first walked to a nearby sidewalk or safe spot clear of vehicles.
    /// </summary>
    internal static class StopZone
    {
        /// <summary>
        /// True when the position lies on a road, or a road lies within the radius of it.
        /// </summary>
        public static bool Contains(Vector3 position, float radius)
        {
            if (Function.Call<bool>(Hash.IS_POINT_ON_ROAD, position.X, position.Y, position.Z, 0))
            {
                return true;
            }

            Vector3 street = World.GetNextPositionOnStreet(position);
            return street != Vector3.Zero && street.DistanceTo(position) <= radius;
        }

        /// <summary>
        /// Looks for a spot off the road within the search radius of the centre, with no vehicle
        /// within the spot radius of it: the nearest sidewalk first, then the game's safe spot for
        /// a ped on the pavement. The name tells which kind was found.
        /// </summary>
        public static bool TryFindSpot(Ped player, Vector3 center, float searchRadius, float spotRadius, out Vector3 position, out string spotName)
        {
            Vector3 sidewalk = World.GetNextPositionOnSidewalk(center);
            if (IsClearSpot(player, sidewalk, center, searchRadius, spotRadius))
            {
                position = sidewalk;
                spotName = "sidewalk";
                return true;
            }

            OutputArgument safe = new OutputArgument();
            // true keeps the spot on the pavement; flag 16 asks for a spot not in water.
            if (Function.Call<bool>(Hash.GET_SAFE_COORD_FOR_PED, center.X, center.Y, center.Z, true, safe, 16))
            {
                Vector3 safePosition = safe.GetResult<Vector3>();
                if (IsClearSpot(player, safePosition, center, searchRadius, spotRadius))
                {
                    position = safePosition;
                    spotName = "safe spot";
                    return true;
                }
            }

            position = Vector3.Zero;
            spotName = null;
            return false;
        }

        private static bool IsClearSpot(Ped player, Vector3 spot, Vector3 center, float searchRadius, float spotRadius)
        {
            if (spot == Vector3.Zero || spot.DistanceTo(center) > searchRadius)
            {
                return false;
            }

            if (Function.Call<bool>(Hash.IS_POINT_ON_ROAD, spot.X, spot.Y, spot.Z, 0))
            {
                return false;
            }

            Vehicle own = player != null && player.Exists() ? player.CurrentVehicle : null;
            foreach (Vehicle vehicle in World.GetNearbyVehicles(spot, spotRadius))
            {
                if (vehicle != null && vehicle.Exists() && vehicle != own)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
