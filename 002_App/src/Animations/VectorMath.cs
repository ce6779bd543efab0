/*
 * Computes compass-style angles between two world positions: the bearing from one point to
 * another, and how far a given heading is from facing a target, measured the shorter way round.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;

namespace Animations
{
    internal static class VectorMath
    {
        /// <summary>Graus -180..180 (norte=0) de <paramref name="from" /> para <paramref name="to" />.</summary>
        public static float BearingBetween(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            return (float)(Math.Atan2(-delta.X, delta.Y) * 180.0 / 3.1415926535897931);
        }

        public static float HeadingDifference(Vector3 from, float heading, Vector3 to)
        {
            Vector3 delta = to - from;
            float targetHeading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, delta.X, delta.Y);
            float difference = Math.Abs(heading - targetHeading);
            if (difference > 180f)
            {
                // Folds the raw gap to the shorter way round, so a heading of 350 against a target
                // of 10 gives 340, then 20.
                difference = 360f - difference;
            }

            return difference;
        }
    }
}
