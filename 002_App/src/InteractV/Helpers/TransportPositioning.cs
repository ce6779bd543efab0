/*
 * Finds a parking spot within 25 m of a suspect for a vehicle to stop at, and keeps the vehicle's
 * driver tasked toward it until it arrives. The caller owns the retask deadline and passes it by
 * ref on each call, so repeated calls reissue the drive task at most once every two seconds.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using Support;

namespace InteractV.Helpers
{
    /// <summary>Resolves boarding nodes near a suspect and drives vehicles to them.</summary>
    public static class TransportPositioning
    {
        public const float AtNodeDistance = 8f;
        private const int EnsureNodeRetaskIntervalMs = 2000;
        private const int DriveDrivingStyle = 786484;
        private const float BoardingSearchRadiusMeters = 25f;

        private static Config ActiveConfig => PedUtils.ActiveConfig;

        /// <summary>Returns a drivable node at or near <paramref name="suspectPos"/>.</summary>
        public static bool TryResolveBoardingNode(Vector3 suspectPos, Vector3 vehiclePos, out Vector3 node)
        {
            // Delegates with no vehicle for the spot search.
            return TryResolveBoardingNode(suspectPos, vehiclePos, null, out node);
        }

        public static bool TryResolveBoardingNode(
            Vector3 suspectPos,
            Vector3 vehiclePos,
            Vehicle vehicle,
            out Vector3 node)
        {
            // The failure reason from the search is discarded, so callers learn only success or
            // failure.
            string ignoredFailureReason;

            if (ParkingSpotFinder.FindParkingSpot(
                suspectPos,
                BoardingSearchRadiusMeters,
                vehicle,
                ActiveConfig,
                out node,
                out ignoredFailureReason))
            {
                return true;
            }

            // On failure node is reset to zero, whatever the search wrote into it.
            node = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Re-issues the drive-to-coordinate task every <see cref="EnsureNodeRetaskIntervalMs"/>
        /// until the vehicle is within <see cref="AtNodeDistance"/> of the node and nearly stopped.
        /// </summary>
        public static bool EnsureAtBoardingNode(
            Vehicle vehicle,
            Vector3 node,
            ref int nextRetaskTime,
            Config config = null)
        {
            if (vehicle == null || !vehicle.Exists())
                return false;

            // Arrival is checked before the driver, so a vehicle that is within 8 m and nearly
            // stopped counts as arrived even with no driver.
            float distance = vehicle.Position.DistanceTo(node);
            if (distance <= AtNodeDistance && vehicle.Speed < 1f)
                return true;

            Ped chauffeur = vehicle.Driver;

            if (chauffeur == null || !chauffeur.Exists() ||
                chauffeur.IsDead || !chauffeur.IsInVehicle(vehicle))
            {
                return false;
            }

            // With nextRetaskTime at 0, the first call tasks immediately; after tasking at
            // GameTime 10000, calls before 12000 return false without retasking.
            if (Game.GameTime < nextRetaskTime)
                return false;

            nextRetaskTime = Game.GameTime + EnsureNodeRetaskIntervalMs;

            // Speed 12 and stop range 4 are in the same argument positions SeatPedAtRoadNode uses
            // for speed and stopRange; the 4 m stop range lies inside the 8 m arrival radius.
            Function.Call(
                Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                chauffeur.Handle,
                vehicle.Handle,
                node.X, node.Y, node.Z,
                12f,
                0,
                vehicle.Model.Hash,
                DriveDrivingStyle,
                4f,
                true);

            DebugUtils.LogDetailed(
                config,
                string.Format(
                    "[InteractV] Boarding retask vehicle={0} distToNode={1:F1}",
                    vehicle.Handle,
                    distance));

            // Returns false after tasking, so arrival is only reported by a later call.
            return false;
        }
    }
}
