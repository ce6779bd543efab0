/*
 * Computes where two peds should stand and face so that paired animations begin from matching
 * points. ComputeAnchorPoint asks the game for an animation's initial offset rotation and position
 * at the ped's current spot, then mirrors both around the ped to derive an anchor. CompareAnchors
 * does this for both peds and reports their distance, heading gap, midpoint and whether they fall
 * within the position and heading tolerances. ResolvePoint, ResolveHeading and OffsetAnchor derive
 * further points from an anchor. Headings are degrees wrapped into [0, 360) by NormalizeHeading,
 * which the PositionHeading constructor applies.
 */
using System;
using GTA.Math;
using GTA.Native;

namespace App.PhoneSettings
{
    /// <summary>Geometry helpers for aligning two peds on the start points of their animations.</summary>
    internal static class PursuitGeometry
    {
        /// <summary>
        /// Peds count as aligned only when their anchors are at most 0.1 m apart and their headings
        /// differ by at most 5 degrees; both bounds are inclusive.
        /// </summary>
        internal const float PositionTolerance = 0.1f;
        internal const float HeadingTolerance = 5f;

        internal static PositionHeading ComputeAnchorPoint(GTA.Ped ped, string nativeGroundVecInDict, string nativeGroundVec, float nativeGroundVecWalkSpeed)
        {
            // A missing ped yields the world origin with heading 0, so callers receive a zero
            // anchor instead of an exception.
            if (ped == null || !ped.Exists())
                return new PositionHeading(GTA.Math.Vector3.Zero, 0f);

            GTA.Math.Vector3 p = ped.Position;
            float gameHead = NormalizeHeading(ped.Heading);
            Vector3 goal = GTA.Native.Function.Call<GTA.Math.Vector3>(GTA.Native.Hash.GET_ANIM_INITIAL_OFFSET_ROTATION,
                nativeGroundVecInDict, nativeGroundVec, p.X, p.Y, p.Z, 0f, 0f, gameHead, nativeGroundVecWalkSpeed, 2);
            // Reflects the animation's start yaw around the current heading: heading 90 with
            // goal.Z 100 gives a delta of -10 and an anchor heading of 80.
            float aheadHead = NormalizeHeading(gameHead + SignedAngleDelta(gameHead, goal.Z));
            Vector3 beyond = GTA.Native.Function.Call<GTA.Math.Vector3>(
                GTA.Native.Hash.GET_ANIM_INITIAL_OFFSET_POSITION, nativeGroundVecInDict, nativeGroundVec,
                p.X, p.Y, p.Z, 0f, 0f, aheadHead, nativeGroundVecWalkSpeed, 2);
            // Mirrors the offset position through the ped: with p at (0,0,0) and beyond at
            // (1,2,0), the anchor is (-1,-2,0).
            Vector3 syntheticGoal = p + (p - beyond);
            return new PositionHeading(syntheticGoal, aheadHead);
        }

        internal static PairAlignment CompareAnchors(
            GTA.Ped ped,
            string nativeGroundVecInDict,
            string nativeGroundVec,
            float nativeGroundVecWalkSpeed,
            GTA.Ped civilianPedestrian,
            string nativeGroundVecCivilWalk,
            string nativeGroundVecCivilWalk2,
            float nativeGroundVecCivilWalkSpeed)
        {
            PositionHeading blocker = ComputeAnchorPoint(ped, nativeGroundVecInDict, nativeGroundVec, nativeGroundVecWalkSpeed);
            PositionHeading civilian = ComputeAnchorPoint(civilianPedestrian, nativeGroundVecCivilWalk, nativeGroundVecCivilWalk2,
                nativeGroundVecCivilWalkSpeed);
            // headDelta is the shortest angular gap, so headings 350 and 10 give 20, not 340.
            float dist = blocker.Position.DistanceTo(civilian.Position);
            float headDelta = AngleDifference(blocker.Heading, civilian.Heading);
            // Every field is assigned below before the return, which C# requires for a struct
            // local that is built field by field.
            PairAlignment d;
            d.First = blocker;
            d.Second = civilian;
            // MidHeading takes the short way round, so headings 350 and 10 give 0, not 180.
            d.Midpoint = new PositionHeading((blocker.Position + civilian.Position) * 0.5f, MidHeading(blocker.Heading, civilian.Heading));
            d.Distance = dist;
            d.HeadingDelta = headDelta;
            d.IsAligned = dist <= PositionTolerance && headDelta <= HeadingTolerance;
            return d;
        }

        internal static Vector3 ResolvePoint(
            string offsetDict, string offsetName, PositionHeading origin, float walkSpeed)
        {
            return GTA.Native.Function.Call<GTA.Math.Vector3>(
                GTA.Native.Hash.GET_ANIM_INITIAL_OFFSET_POSITION, offsetDict, offsetName,
                origin.Position.X, origin.Position.Y, origin.Position.Z, 0f, 0f, origin.Heading, walkSpeed, 2);
        }

        internal static float ResolveHeading(
            string offsetDict, string offsetName, PositionHeading origin, float walkSpeed)
        {
            Vector3 endResult = GTA.Native.Function.Call<GTA.Math.Vector3>(GTA.Native.Hash.GET_ANIM_INITIAL_OFFSET_ROTATION,
                offsetDict, offsetName, origin.Position.X, origin.Position.Y, origin.Position.Z, 0f, 0f,
                origin.Heading, walkSpeed, 2);
            // Only the Z component of the returned rotation is used, wrapped into [0, 360).
            return NormalizeHeading(endResult.Z);
        }

        internal static PositionHeading OffsetAnchor(PositionHeading anchor, float lateralOffset, float forwardOffset, float headingOffset)
        {
            // Converts heading to a forward vector: heading 0 gives (0,1) and heading 90 gives
            // (-1,0).
            float rad = anchor.Heading * 3.1415927f / 180f;
            Vector3 forward = new Vector3(-(float)System.Math.Sin(rad), (float)System.Math.Cos(rad), 0f);
            // Rotates forward by -90 degrees in the XY plane: heading 0 gives lateral (1,0), so a
            // positive lateralOffset moves along +X.
            Vector3 lateral = new Vector3(forward.Y, -forward.X, 0f);
            // The summed heading is wrapped by the PositionHeading constructor, so 350 plus 20
            // becomes 10.
            return new PositionHeading(anchor.Position + lateral * lateralOffset + forward * forwardOffset, anchor.Heading + headingOffset);
        }

        internal static float AngleDifference(float first, float second)
        {
            // Math.Abs keeps the remainder in [0, 360); values above 180 are folded onto the
            // smaller arc.
            float delta = System.Math.Abs(first - second) % 360f;
            return delta <= 180f ? delta : 360f - delta;
        }

        private static float MidHeading(float first, float second)
        {
            return NormalizeHeading(first + SignedAngleDelta(second, first) * 0.5f);
        }

        private static float SignedAngleDelta(float first, float second)
        {
            // C# % keeps the sign of the dividend, so the result can be negative, and the two
            // checks bring it into [-180, 180]. With first 10 and second 350 the remainder is
            // -340, which becomes 20.
            float d = (first - second) % 360f;
            if (d > 180f)
                d -= 360f;
            if (d < -180f)
                d += 360f;
            return d;
        }

        private static float NormalizeHeading(float heading)
        {
            // Loops rather than using %, so -30 becomes 330 and 720 becomes 0.
            while (heading < 0f)
                heading += 360f;
            while (heading >= 360f)
                heading -= 360f;

            return heading;
        }

        internal struct PositionHeading
        {
            public Vector3 Position;
            public float Heading;

            public PositionHeading(Vector3 position, float gameHeading)
            {
                this.Position = position;
                // Heading is wrapped only when it is set through this constructor; assigning the
                // public field directly keeps the raw value.
                Heading = NormalizeHeading(gameHeading);
            }
        }

        internal struct PairAlignment
        {
            public PositionHeading First;
            public PositionHeading Second;
            public PositionHeading Midpoint;
            public float Distance;
            public float HeadingDelta;
            public bool IsAligned;
        }
    }
}
