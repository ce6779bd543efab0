/*
 * Moves a ped to a goal spot and heading over many ticks: the caller invokes Update until it
 * returns Aligned or Failed, then reads FailureReason after a failure. Update recomputes the goal
 * on each call, so in target mode the goal follows the target. Far away it issues navmesh or
 * aim-while-walking tasks on a cooldown; within 1m it steers straight at a point just past the
 * goal; once in range it only turns the ped in place. A watchdog fails the attempt when neither
 * distance nor heading improves for five seconds, and PoseReport formats this state for
 * diagnostics.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace InteractV.Helpers
{
    /// <summary>
    /// Drives a ped onto a spot (a fixed world point, or an offset from a live
    /// target) and turns it to a heading. Arrival needs horizontal distance,
    /// ground-height gap and, when required, heading all within tolerance.
    /// </summary>
    public class PedAligner
    {
        /// <summary>
        /// Minimum gap between far-phase checks for whether to reissue the movement task.
        /// </summary>
        private const int ReissueIntervalMs    = 500;
        /// <summary>
        /// Cooldown between close-range steering tasks; the first one runs as soon as the ped comes
        /// within CloseRange.
        /// </summary>
        private const int StallReissueMs       = 2200;

        /// <summary>
        /// The close phase starts at or below 1m but ends only past CloseExitRange, so a ped
        /// hovering around 1m does not switch task type every tick.
        /// </summary>
        private const float CloseRange             = 1.0f;
        private const float CloseExitRange         = 2.0f;
        /// <summary>
        /// Default arrive distance, used when the constructor gets zero or less.
        /// </summary>
        private const float ArrivedTolerance       = 0.2f;  // metres, horizontal
        /// <summary>
        /// A speed at or below this counts as standing, which forces the far-phase task to be
        /// reissued.
        /// </summary>
        private const float MovingSpeed            = 0.2f;
        private const float DefaultHeadingTolerance = 10f;
        /// <summary>
        /// Without a sprintSpeed, the far phase runs at RunSpeed beyond 10m and walks at WalkSpeed
        /// otherwise.
        /// </summary>
        private const float RunDistance            = 10f;
        private const float WalkSpeed              = 1.2f;
        private const float RunSpeed               = 3f;
        private const float MaxSprintSpeed         = 7f;
        private const float NavStoppingRange       = 0.2f;
        /// <summary>
        /// A moving ped is only retasked once the goal has drifted more than this from the last
        /// issued point.
        /// </summary>
        private const float RetargetDistance       = 0.4f;
        // Once the ped has been inside the arrive band, the heading phase
        // still applies up to this far past it.
        private const float OnTargetMargin         = 0.35f;
        /// <summary>
        /// Maximum ground-height difference between ped and goal that still counts as arrived.
        /// </summary>
        public const float LevelTolerance          = 0.4f;  // metres, vertical
        /// <summary>
        /// How far beyond the goal, along the approach line, the close-range steer aims.
        /// </summary>
        private const float OvershootMetres        = 0.4f;
        /// <summary>
        /// A vehicle whose centre lies within this distance of the straight path makes the close
        /// phase use navmesh instead; it also pads the vehicle search radius.
        /// </summary>
        private const float VehicleClearance       = 2f;

        /// <summary>
        /// The attempt fails after this long without distance improving by more than ProgressMetres
        /// or heading by more than HeadingProgress.
        /// </summary>
        private const int ProgressGiveUpMs      = 5000;
        private const float ProgressMetres      = 0.05f;
        private const float HeadingProgress     = 1.0f;  // deg, new heading-closest this period
        private const int TurnReissueMs         = 1500;

        private readonly Ped     mover;
        /// <summary>
        /// In spot mode this holds the optional aim target instead, and may be null.
        /// </summary>
        private readonly Entity  target;                 // null in spot mode
        private readonly bool    useSpot;
        private readonly Vector3 fixedSpot;
        private readonly float   fixedHeading;
        /// <summary>
        /// Local Y offset passed to GetOffsetPosition, with lateralOffset as the local X;
        /// PoseReport treats negative local Y as behind the target.
        /// </summary>
        private readonly float   behindOffset;
        private readonly float   lateralOffset;
        private readonly bool    aimAtTarget;
        private readonly int     attemptStartTime;
        private readonly float   arriveDistance;
        private readonly bool    requireHeading;
        private readonly float   headingTolerance;
        /// <summary>
        /// Added to the target's heading to get the heading the ped must
        /// end up facing.
        /// </summary>
        private readonly float   targetHeadingOffsetDeg;
        /// <summary>0 = speed picked from distance; otherwise this speed for the whole approach.</summary>
        private readonly float   sprintSpeed;
        /// <summary>Keep aiming at the target during the close-range steer.</summary>
        private readonly bool    keepAimToPose;
        /// <summary>Keep driving to a dead target's spot instead of failing.</summary>
        private readonly bool    allowDeadTarget;

        /// <summary>
        /// Far-phase cooldown deadline in game milliseconds; it starts at 0, so the first check
        /// runs immediately.
        /// </summary>
        private int nextReissueTime;
        private int nextCloseReissueTime;
        /// <summary>
        /// Goal point of the last far-phase task. The close phase clears hasIssuedSpot, so a return
        /// to the far phase issues a new task at its next check.
        /// </summary>
        private Vector3 lastIssuedSpot;
        private bool hasIssuedSpot;
        private int nextTurnTime;
        /// <summary>
        /// Hysteresis flag for the close phase; it is set only when a close-range task is issued
        /// and cleared beyond CloseExitRange.
        /// </summary>
        private bool inCloseRange;
        /// <summary>
        /// True once a heading task has been issued; any movement task clears it, so the next turn
        /// phase issues a fresh one.
        /// </summary>
        private bool isTurning;
        /// <summary>
        /// Latches once the ped is within arriveDistance, and from then on widens the turn-in-place
        /// band by OnTargetMargin.
        /// </summary>
        private bool reachedTargetRange;
        /// <summary>
        /// First goal position seen; lastProgressDelta is how far the live goal has drifted from
        /// it, and only PoseReport reports it.
        /// </summary>
        private Vector3 lastProgressAnchor;
        private bool progressAnchorValid;
        private float lastProgressDelta;
        /// <summary>
        /// Game time of the last distance or heading improvement. It is seeded with the start time,
        /// so the five-second watchdog counts from construction.
        /// </summary>
        private int lastProgressTime;

        public string FailureReason { get; private set; }

        /// <summary>
        /// Builds a one-line snapshot of position, distance, heading error, height gap, speed and
        /// phase; it reads state but changes nothing.
        /// </summary>
        public string PoseReport()
        {
            if (mover == null || !mover.Exists())
                return "Ped missing, dead, or invalid";
            if (!useSpot)
            {
                if (target == null || !target.Exists())
                    return "Target missing, dead, or invalid";
            }

            Vector3 spot = GetTargetWorldPosition();
            float dist = new Vector2(spot.X - mover.Position.X, spot.Y - mover.Position.Y).Length();
            float targetHeading = GetTargetHeading();
            string where;
            if (useSpot)
            {
                where = string.Format("ped ({0:F2}, {1:F2})", mover.Position.X, mover.Position.Y)
                    + string.Format(" -> ({0:F2}, {1:F2})", spot.X, spot.Y);
            }
            else
            {
                // Expresses the ped position in the target's local frame, so it can be compared
                // with the (lateral, behind) goal offset printed after it.
                Vector3 local = Function.Call<Vector3>(Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS, target.Handle,
                    mover.Position.X, mover.Position.Y, mover.Position.Z);
                string side = (local.Y < 0f ? "behind" : "ahead") + "/" + (local.X < 0f ? "left" : "right") + " of target";
                where = string.Format("local ({0:F2}, {1:F2}) {2}", local.X, local.Y, side)
                    + string.Format(" -> ({0:F2}, {1:F2})", lateralOffset, behindOffset);
            }
            // HeightGap is the value stored by the last Update, not recomputed here.
            return where
                + string.Format(", dist {0:F2}m/{1:F2}m", dist, arriveDistance)
                + string.Format(", headingOff {0:F1}°", GetHeadingDelta(mover.Heading, targetHeading))
                + (requireHeading ? string.Format("/{0:F1}°", headingTolerance) : " (heading ignored)")
                + string.Format(", heightGap {0:F2}m, speed {1:F2}", HeightGap, mover.Velocity.Length())
                + ", phase "
                + (inCloseRange ? "close" : "approach")
                + (isTurning ? " turning" : string.Empty)
                + string.Format(", anchorDrift {0:F2}m", lastProgressDelta)
                + (reachedTargetRange ? " reached" : string.Empty);
        }

        /// <summary>smallest distance the ped reached so far</summary>
        private float closestDistToSpot = float.MaxValue;
        /// <summary>smallest heading error the ped reached so far</summary>
        private float closestHeadingError = float.MaxValue;

        /// <summary>
        /// Target mode: the goal is an offset from the target, and the required heading is the
        /// target's heading plus targetHeadingOffsetDeg; both are read live each tick.
        /// </summary>
        public PedAligner(Ped mover, Entity target, float behindOffset,
            bool aimAtTarget = false, float lateralOffset = 0f,
            float arriveDistance = 0f, bool requireHeading = true,
            float headingToleranceDeg = 0f, float targetHeadingOffsetDeg = 0f,
            float sprintSpeed = 0f, bool keepAimToPose = false,
            bool allowDeadTarget = false)
        {
            // Non-positive tolerances fall back to the 10° default.
            headingTolerance    = headingToleranceDeg > 0f ? headingToleranceDeg : DefaultHeadingTolerance; this.targetHeadingOffsetDeg = targetHeadingOffsetDeg;
            this.mover          = mover;
            this.target         = target;
            this.useSpot        = false;
            this.fixedSpot      = Vector3.Zero;
            this.fixedHeading   = 0f;
            this.behindOffset   = behindOffset;
            this.lateralOffset  = lateralOffset;
            this.aimAtTarget    = aimAtTarget;
            this.arriveDistance = arriveDistance > 0f ? arriveDistance : ArrivedTolerance;
            this.requireHeading = requireHeading;
            // Clamped to 0..7; for example, -2 becomes 0 (distance-based speed) and 9 becomes 7.
            this.sprintSpeed    = Math.Min(Math.Max(0f, sprintSpeed), MaxSprintSpeed);
            this.keepAimToPose  = keepAimToPose;
            this.allowDeadTarget= allowDeadTarget;

            attemptStartTime = Game.GameTime;
            lastProgressTime = attemptStartTime;
        }

        /// <summary>
        /// Spot mode — the same approach aimed at a fixed world point + heading
        /// instead of an offset from a live target.
        /// </summary>
        public PedAligner(Ped mover, Vector3 fixedSpot, float fixedHeading,
            Entity aimTarget = null, bool aimAtTarget = false,
            float arriveDistance = 0f,
            float headingToleranceDeg = 0f, float sprintSpeed = 0f,
            bool keepAimToPose = false, bool allowDeadTarget = false)
        {
            headingTolerance    = headingToleranceDeg > 0f ? headingToleranceDeg : DefaultHeadingTolerance; this.targetHeadingOffsetDeg = 0f;
            this.mover          = mover;
            this.target         = aimTarget;
            this.useSpot        = true;
            this.fixedSpot      = fixedSpot;
            this.fixedHeading   = fixedHeading;
            this.behindOffset   = 0f;
            this.lateralOffset  = 0f;
            // Aiming is dropped when there is no aim target, so the aiming branches in Update only
            // run with a target set.
            this.aimAtTarget    = aimAtTarget && aimTarget != null;
            this.arriveDistance = arriveDistance > 0f ? arriveDistance : ArrivedTolerance;
            this.requireHeading = true;
            this.sprintSpeed    = Math.Min(Math.Max(0f, sprintSpeed), MaxSprintSpeed);
            this.keepAimToPose  = keepAimToPose;
            this.allowDeadTarget= allowDeadTarget;

            attemptStartTime = Game.GameTime;
            lastProgressTime = attemptStartTime;
        }

        public float DistanceToSpot { get; private set; } = float.MaxValue;
        public float HeightGap { get; private set; }

        public enum Status { Moving, Aligned, Failed }

        public Status Update()
        {
            // Validity checks run before any position is read, because the goal and heading
            // getters dereference target in target mode.
            if (mover == null || !mover.Exists() || mover.IsDead)
                return Fail("Ped missing, dead, or invalid");
            if (!useSpot)
            {
                if (target == null || !target.Exists() || (!allowDeadTarget && target.IsDead))
                    return Fail("Target missing, dead, or invalid");
            }

            // Spot mode aiming at a target: if the target dies mid-approach we are done.
            if (useSpot && aimAtTarget)
            {
                if (target == null || !target.Exists() || (!allowDeadTarget && target.IsDead))
                    return Fail("Target dead or removed before arrival");
            }

            Vector3 spot = GetTargetWorldPosition();
            if (!progressAnchorValid)
            {
                lastProgressAnchor = spot;
                progressAnchorValid = true;
            }
            lastProgressDelta = new Vector2(spot.X - lastProgressAnchor.X, spot.Y - lastProgressAnchor.Y).Length();
            Vector2 d = new Vector2(spot.X - mover.Position.X, spot.Y - mover.Position.Y);
            float dist = d.Length();
            // Both values are stored for callers. HeightGap is 0 when either ground height is
            // unknown, so missing ground data never blocks arrival.
            HeightGap = GetGroundHeightGap(mover.Position, spot);
            DistanceToSpot = dist;

            float targetHeading = GetTargetHeading();
            float headingErrorDeg = GetHeadingDelta(mover.Heading, targetHeading);
            // Latches even when height or heading still keep the ped from arriving.
            if (dist <= arriveDistance) reachedTargetRange = true;  // turning phase follows
            // Example: arriveDistance 0.2, dist 0.15, heightGap 0.1 and a heading error of 8°
            // against a 10° tolerance return Aligned.
            if (dist <= arriveDistance && HeightGap <= LevelTolerance && (!requireHeading || headingErrorDeg <= headingTolerance))
                return Status.Aligned;

            // An improvement must beat the best so far by a margin, so jitter does not reset the
            // watchdog; for example, a best of 3.00m needs a dist under 2.95m. The first tick
            // counts as an improvement, because both bests start at float.MaxValue.
            bool closer = dist < closestDistToSpot - ProgressMetres;
            bool headingImproved = headingErrorDeg < closestHeadingError - HeadingProgress;
            if (closer || headingImproved)
            {
                if (closer)       closestDistToSpot = dist;
                if (headingImproved) closestHeadingError = headingErrorDeg;
                lastProgressTime = Game.GameTime;
            }
            else
            {
                // nothing has improved for a while → genuinely stuck
                if (Game.GameTime - lastProgressTime > ProgressGiveUpMs)
                    return Fail(HeightGap > LevelTolerance
                        ? string.Format("No horizontal progress for {0}ms (dist {1:F2}m, headingOff {2:F1}°, heightGap {3:F2}m)", ProgressGiveUpMs, dist, headingErrorDeg, HeightGap)
                        : string.Format("No further horizontal progress for {0}ms (dist {1:F2}m, headingOff {2:F1}°)", ProgressGiveUpMs, dist, headingErrorDeg));
            }

            // On the spot with only the heading left: turn in place.
            float arriveBand = reachedTargetRange ? arriveDistance + OnTargetMargin : arriveDistance;
            // Example: an arriveDistance of 0.2 gives a turn band of 0.2m until the ped first
            // reaches it, then 0.55m, so small drift during the turn does not restart walking.
            if (requireHeading && headingErrorDeg > headingTolerance && dist <= arriveBand)
            {
                // Issues the heading task on entering this phase, and again only after 1.5s
                // without any improvement, once the turn cooldown has passed.
                if (!isTurning || (Game.GameTime - lastProgressTime > TurnReissueMs && Game.GameTime >= nextTurnTime))
                {
                    isTurning = true;
                    nextTurnTime = Game.GameTime + TurnReissueMs;
                    Function.Call(Hash.TASK_ACHIEVE_HEADING, mover.Handle, targetHeading, -1);
                }
                return Status.Moving;
            }

            if (dist > CloseExitRange) inCloseRange = false;

            // Far phase: every ReissueIntervalMs, the ped is retasked only when no task is
            // recorded, the goal has moved over 0.4m, or the ped has stopped, so a walking ped is
            // not interrupted.
            if (!inCloseRange && dist > CloseRange)
            {
                isTurning = false;
                if (Game.GameTime >= nextReissueTime)
                {
                    nextReissueTime = Game.GameTime + ReissueIntervalMs;
                    bool moving = mover.Velocity.Length() > MovingSpeed;
                    if (!hasIssuedSpot || lastIssuedSpot.DistanceTo(spot) > RetargetDistance || !moving)
                    {
                        lastIssuedSpot = spot;
                        hasIssuedSpot = true;
                        // Example without sprintSpeed: 15m away runs at 3, and 5m away walks at
                        // 1.2.
                        float speed = this.sprintSpeed > 0f ? this.sprintSpeed : (dist > RunDistance ? RunSpeed : WalkSpeed);
                        if (aimAtTarget)
                        {
                            Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, mover.Handle,
                                spot.X, spot.Y, spot.Z, target.Handle, speed, false, 0.5f, 4f, true, 0, true, 0, -1);
                        }
                        else
                        {
                            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, mover.Handle,
                                spot.X, spot.Y, spot.Z, speed, -1, NavStoppingRange, true, 0f);
                        }
                    }
                }
                return Status.Moving;
            }

            // Close to the spot: periodically steer straight onto it, or path
            // around a vehicle standing in the way.
            if (Game.GameTime >= nextCloseReissueTime)
            {
                isTurning = false;
                inCloseRange = true;
                // Clearing this makes the far phase retask at its next check if the ped drifts
                // back out.
                hasIssuedSpot = false;
                nextCloseReissueTime = Game.GameTime + StallReissueMs;
                // When a vehicle is near the straight line, the ped takes the navmesh route, with
                // arriveDistance as its stopping range, instead of a straight walk.
                if (WouldSpotGoThroughVehicle(mover.Position, spot))
                {
                    // Close moves default to speed 1.0 unless sprintSpeed is set.
                    float runSpeed = this.sprintSpeed > 0f ? this.sprintSpeed : 1.0f;
                    Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, mover.Handle,
                        spot.X, spot.Y, spot.Z, runSpeed, -1, arriveDistance, true, 0f);
                }
                else
                {
                    Vector3 overshoot = GetOvershootPoint(mover.Position, spot);
                    float runSpeed = this.sprintSpeed > 0f ? this.sprintSpeed : 1.0f;
                    // Aims while moving here only when keepAimToPose is set; otherwise it is a
                    // straight walk that ends facing targetHeading.
                    if (keepAimToPose && aimAtTarget && target != null && target.Exists())
                    {
                        Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, mover.Handle,
                            overshoot.X, overshoot.Y, overshoot.Z, target.Handle, runSpeed, false, 0.5f, 4f, true, 0, true, 0, -1);
                    }
                    else
                    {
                        Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, mover.Handle,
                            overshoot.X, overshoot.Y, overshoot.Z, runSpeed, -1, targetHeading, ProgressMetres);
                    }
                }
            }

            return Status.Moving;
        }

        /// <summary>"Where the destination is right now" — either the fixed point (spot mode) or the live target's offset position.</summary>
        Vector3 GetTargetWorldPosition()
        {
            // Target mode dereferences target, so callers must have checked that it exists.
            if (!useSpot)  return target.GetOffsetPosition(new Vector3(lateralOffset, behindOffset, 0f));
            return fixedSpot;
        }

        /// <summary>The facing the ped must end up with — the fixed heading in spot mode, otherwise the target's live heading plus
        /// <c>targetHeadingOffsetDeg</c>.</summary>
        float GetTargetHeading()
        {
            // Not normalised to 0..360; GetHeadingDelta copes with wrap-around.
            if (!useSpot) return target.Heading + targetHeadingOffsetDeg;
            return fixedHeading;
        }

        /// <summary>A point a little past <paramref name="dest"/> along the line from <paramref name="source"/>.</summary>
        private static Vector3 GetOvershootPoint(Vector3 source, Vector3 dest)
        {
            float dx = dest.X - source.X;
            float dy = dest.Y - source.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            // A goal under 0.05m away gives no usable direction, so it is returned unchanged
            // instead of dividing by a tiny length.
            if (length < ProgressMetres)
                return dest;
            // Example: source (0,0) and goal (3,4) give length 5, scale 0.08 and result (3.24,
            // 4.32) at the goal's height.
            float scale = OvershootMetres / length;
            return new Vector3(dest.X + dx * scale, dest.Y + dy * scale, dest.Z);
        }

        /// <summary>True when a vehicle stands close to the straight line between the two points.</summary>
        private static bool WouldSpotGoThroughVehicle(Vector3 source, Vector3 dest)
        {
            float dx = dest.X - source.X;
            float dy = dest.Y - source.Y;
            float lengthSq = dx * dx + dy * dy;
            // 0.04 is 0.2m squared; shorter paths are not checked.
            if (lengthSq < 0.04f)
                return false;
            Vector3 center = (source + dest) * 0.5f;
            // Half the path length plus the clearance, taken around the midpoint, covers every
            // point within VehicleClearance of the segment.
            float radius = (float)Math.Sqrt(lengthSq) * 0.5f + VehicleClearance;
            foreach (Vehicle vehicle in Support.PedQuery.GetNearbyVehicles(center, radius))
            {
                if (vehicle == null || !vehicle.Exists())
                    continue;
                float vx = vehicle.Position.X - source.X;
                float vy = vehicle.Position.Y - source.Y;
                // Projects the vehicle centre onto the path and clamps it to the segment, so
                // vehicles beyond either end are measured from that end point.
                float t = (vx * dx + vy * dy) / lengthSq;
                if (t < 0f) t = 0f;
                else if (t > 1f) t = 1f;
                float px = source.X + dx * t;
                float py = source.Y + dy * t;
                float ox = vehicle.Position.X - px;
                float oy = vehicle.Position.Y - py;
                // Example: for path (0,0)→(4,0) and a vehicle at (2,1.5), t is 0.5 and the nearest
                // point is (2,0); the squared offset 2.25 is under 4, so the path is blocked.
                if (ox * ox + oy * oy < VehicleClearance * VehicleClearance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fail the approach, with a reason the caller can read via <see cref="FailureReason"/>.
        /// </summary>
        private Status Fail(string reason)
        {
            FailureReason = reason;
            return Status.Failed;
        }

        /// <summary>
        /// Difference between the ground heights below the two points, or 0 if either is unknown.
        /// </summary>
        private static float GetGroundHeightGap(Vector3 source, Vector3 dest)
        {
            // Heights are compared on the ground below each point, not at the points' own Z.
            if (World.GetGroundHeight(source, out float srcHeight) && World.GetGroundHeight(dest, out float destHeight))
                return Math.Abs(srcHeight - destHeight);
            return 0f;
        }

        private static float GetHeadingDelta(float a, float b)
        {
            // Example: 350° and 10° give 340, folded to 20; taking Abs first makes the argument
            // order irrelevant.
            float diff = Math.Abs(a - b) % 360f;
            return diff > 180f ? 360f - diff : diff;
        }
    }
}
