using System;
using GTA.Math;
using GTA.Native;

namespace App.Reporting
{
    /// <summary>
    /// Finds back lanes for alley parking: drivable nodes that are not part of the main road
    /// network. A point counts as in an alley when it is off the road but a drivable node lies
    /// right beside it.
    /// </summary>
    internal static class AlleyLocator
    {
        private const int NodeSearchCount = 10;
        private const float MaxSearchDistance = 60f;
        private const float AlleyWidth = 8f;
        private const float MaxHeightDelta = 5f;

        /// <summary>
        /// True when the point is off the main road and within an alley's width of a drivable
        /// node.
        /// </summary>
        public static bool IsInAlley(Vector3 position)
        {
            if (IsOnRoad(position))
            {
                return false;
            }

            return TryGetNode(position, 1, out Vector3 node) && node.DistanceTo(position) <= AlleyWidth;
        }

        /// <summary>
        /// The nearest drivable node within 60 m that lies off the main road, at about the same
        /// height. On failure result is the input position.
        /// </summary>
        public static bool TryFindAlleySpot(Vector3 position, out Vector3 result)
        {
            for (int nth = 1; nth <= NodeSearchCount; nth++)
            {
                if (!TryGetNode(position, nth, out Vector3 node))
                {
                    continue;
                }

                if (node.DistanceTo(position) > MaxSearchDistance || Math.Abs(node.Z - position.Z) > MaxHeightDelta)
                {
                    continue;
                }

                if (!IsOnRoad(node))
                {
                    result = node;
                    return true;
                }
            }

            result = position;
            return false;
        }

        private static bool IsOnRoad(Vector3 position)
        {
            return Function.Call<bool>(Hash.IS_POINT_ON_ROAD, position.X, position.Y, position.Z, 0);
        }

        /// <summary>
        /// The nth closest vehicle node, switched-off lanes included.
        /// </summary>
        private static bool TryGetNode(Vector3 position, int nth, out Vector3 node)
        {
            OutputArgument nodeOut = new OutputArgument();
            OutputArgument headingOut = new OutputArgument();
            OutputArgument lanesOut = new OutputArgument();
            if (Function.Call<bool>(Hash.GET_NTH_CLOSEST_VEHICLE_NODE_WITH_HEADING, position.X, position.Y, position.Z, nth, nodeOut, headingOut, lanesOut, 1, 3f, 0f))
            {
                node = nodeOut.GetResult<Vector3>();
                return node != Vector3.Zero;
            }

            node = Vector3.Zero;
            return false;
        }
    }
}
