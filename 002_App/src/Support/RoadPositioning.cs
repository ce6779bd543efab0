/*
 * Finds vehicle road nodes near a position through the game's node queries, filters them by height
 * and distance, and uses them to snap destinations onto the road before tasking a driver there.
 * TryFindNearbyRoadNode walks the 16 nearest nodes in order and takes the first that passes its
 * filters. TryFindRoadNodeFacing does the same with a direction-favouring query and also requires
 * the node's heading to point toward the target. SnapToRoadReport falls back from the nearby
 * search to the single closest node and then to the unchanged position, and SeatPedAtRoadNode
 * drives to whatever that returns.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace Support
{
    internal static class RoadPositioning
    {
        private const float MaxNodeHeightDelta = 4.5f;
        private const int MaxNodeSearchCount = 16;
        private const int NodeFlags = 1;
        private const float NodeFacingMinTargetDistance = 1f;

        /// <summary>
        /// Does nothing for a missing or dead ped; otherwise sets the ped's driver ability and
        /// aggressiveness both to 1.
        /// </summary>
        public static void ApplyPedStability(Ped ped)
        {
            if (ped == null || !ped.Exists() || ped.IsDead)
                return;

            Function.Call(Hash.SET_DRIVER_ABILITY, ped.Handle, 1f);
            Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, ped.Handle, 1f);
        }

        /// <summary>
        /// Tries the 1st through 16th nearest nodes and returns the first non-zero one that lies
        /// within maxHeightDelta vertically and, when maxDistance is above 0, within maxDistance.
        /// Example: from Z 10, a node at Z 16 differs by 6 and is skipped in favour of the next. On
        /// failure node is set to the input position, not zero.
        /// </summary>
        public static bool TryFindNearbyRoadNode(Vector3 position, out Vector3 node, float maxHeightDelta = MaxNodeHeightDelta, float maxDistance = 0f)
        {
            for (int i = 1; i <= MaxNodeSearchCount; i++)
            {
                OutputArgument r1 = new OutputArgument();
                OutputArgument r2 = new OutputArgument();
                OutputArgument r3 = new OutputArgument();
                if (Function.Call<bool>(Hash.GET_NTH_CLOSEST_VEHICLE_NODE_WITH_HEADING, new InputArgument[]
                    {
                        position.X, position.Y, position.Z, i, r1, r2, r3,
                        1, 3f, 0f
                    }))
                {
                    // A zero vector is treated as no result even when the query reports success.
                    Vector3 r = r1.GetResult<Vector3>();
                    if (r != Vector3.Zero &&
                        Math.Abs(r.Z - position.Z) <= maxHeightDelta &&
                        (maxDistance <= 0f || r.DistanceTo(position) <= maxDistance))
                    {
                        node = r;
                        return true;
                    }
                }
            }

            node = position;
            return false;
        }

        /// <summary>
        /// Heading 0 gives (0, 1, 0) and heading 90 gives (-1, 0, 0), so increasing headings turn
        /// from +Y toward -X.
        /// </summary>
        public static Vector3 HeadingToDirection(float heading)
        {
            double radians = heading * Math.PI / 180.0;
            return new Vector3(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0f);
        }
        /// <summary>
        /// Fails when target is less than 1 m from origin horizontally, because no direction can be
        /// taken from that. Unlike TryFindNearbyRoadNode, the height limit here is fixed at
        /// MaxNodeHeightDelta, and maxDistance is applied without treating 0 as no limit.
        /// </summary>
        public static bool TryFindRoadNodeFacing(Vector3 origin, Vector3 target, float maxDistance, out Vector3 node, out float nodeHeading)
        {
            node = Vector3.Zero;
            nodeHeading = 0f;

            Vector3 to = target - origin;
            to.Z = 0f;
            if (to.Length() < NodeFacingMinTargetDistance)
                return false;

            to.Normalize();

            for (int i = 1; i <= MaxNodeSearchCount; i++)
            {
                OutputArgument nodeArg = new OutputArgument();
                OutputArgument headingArg = new OutputArgument();
                if (Function.Call<bool>(
                    Hash.GET_NTH_CLOSEST_VEHICLE_NODE_FAVOUR_DIRECTION,
                    origin.X, origin.Y, origin.Z,
                    target.X, target.Y, target.Z,
                    i,
                    nodeArg,
                    headingArg,
                    1,
                    3f,
                    0f))
                {
                    Vector3 n = nodeArg.GetResult<Vector3>();

                    if (n == Vector3.Zero ||
                        Math.Abs(n.Z - origin.Z) > MaxNodeHeightDelta ||
                        n.DistanceTo(origin) > maxDistance)
                    {
                        continue;
                    }

                    // A node within 1 m of the target horizontally is skipped, because the
                    // direction from the node to the target would be undefined.
                    Vector3 fromNode = target - n;
                    fromNode.Z = 0f;
                    if (fromNode.Length() < NodeFacingMinTargetDistance)
                        continue;

                    fromNode.Normalize();

                    float heading = headingArg.GetResult<float>();
                    // A positive dot product means the node's heading points less than 90 degrees
                    // away from the target. With heading 0 and the target due north the dot is 1
                    // and the node is kept; with the target due south it is -1 and the node is
                    // skipped.
                    if (Vector3.Dot(HeadingToDirection(heading), fromNode) <= 0f)
                        continue;

                    node = n;
                    nodeHeading = heading;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Discards whether the result came from a nearby node.
        /// </summary>
        public static Vector3 SnapToRoad(Vector3 position, bool keepPosition = false)
        {
            bool _;
            return SnapToRoadReport(position, out _, keepPosition);
        }
        /// <summary>
        /// A single closest-node query with no height or distance filter; a zero result counts as
        /// failure and sets node to zero.
        /// </summary>
        private static bool TryFindClosestRoadNode(Vector3 position, out Vector3 node)
        {
            OutputArgument r1 = new OutputArgument();
            OutputArgument r2 = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, new InputArgument[]
                {
                    position.X, position.Y, position.Z, r1, r2,
                    1, 3f, 0
                }))
            {
                Vector3 r = r1.GetResult<Vector3>();
                if (r != Vector3.Zero)
                {
                    node = r;
                    return true;
                }
            }

            node = Vector3.Zero;
            return false;
        }
        /// <summary>
        /// keepPosition returns the input flagged true. Otherwise a filtered nearby node sets the
        /// flag true. Failing that, the unfiltered closest node, or else the input itself, is
        /// returned with the flag false.
        /// </summary>
        public static Vector3 SnapToRoadReport(Vector3 position, out bool onNearbyNode, bool keepPosition = false)
        {
            if (keepPosition)
            {
                onNearbyNode = true;
                return position;
            }

            Vector3 r1;
            if (TryFindNearbyRoadNode(position, out r1, MaxNodeHeightDelta))
            {
                onNearbyNode = true;
                return r1;
            }

            onNearbyNode = false;
            if (TryFindClosestRoadNode(position, out r1))
                return r1;

            return position;
        }
        /// <summary>
        /// Snaps <paramref name="destination"/> to the road (unless <paramref name="keepPosition"/>), tasks
        /// <paramref name="driver"/> to drive <paramref name="vehicle"/> there at <paramref name="speed"/> with
        /// <paramref name="drivingStyle"/>, stopping within <paramref name="stopRange"/>, and returns the target.
        /// </summary>
        public static Vector3 SeatPedAtRoadNode(Ped driver, Vehicle vehicle, Vector3 destination, float stopRange, float speed, int drivingStyle, bool keepPosition = false)
        {
            // Snapping happens before the null checks, so the target is returned even when the
            // driver or vehicle is missing and no task is issued.
            Vector3 target = SnapToRoad(destination, keepPosition);

            if (driver == null || !driver.Exists() || vehicle == null || !vehicle.Exists())
                return target;

            ApplyPedStability(driver);

            Function.Call(
                Hash.TASK_VEHICLE_DRIVE_TO_COORD,
                driver.Handle,
                vehicle.Handle,
                target.X, target.Y, target.Z,
                speed,
                0,
                vehicle.Model.Hash,
                drivingStyle,
                stopRange,
                true);

            return target;
        }
    }
}
