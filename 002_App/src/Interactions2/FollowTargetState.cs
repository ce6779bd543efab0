/*
 * Keeps a ped trailing a target ped from a spot behind it, or holding beside a companion ped
 * whenever that companion is close. Each Process call takes one of three paths. If the target is
 * gone, a driving ped gets a short vehicle action and the state can time out. Within 8 units of
 * the companion, the ped stops and faces it. Otherwise a follow point is recomputed at most every
 * 3000 ms and the ped walks there by navmesh, or, once within 2 units, faces the companion or the
 * target. Timestamps against Game.GameTime stop tasks being reissued every tick, and isMoving
 * tells OnExit whether a move order still needs clearing.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using System.Drawing;
using Localization;

namespace Interactions2
{
    internal class FollowTargetState : StateBase
    {
        private Ped target;
        private Ped companion;
        private Config config;

        /// <summary>
        /// One throttle shared by the vehicle action, the turn toward the companion and the move
        /// orders, so issuing any of them delays the others.
        /// </summary>
        private int nextTaskTime = 0;
        /// <summary>
        /// Separate throttle for the facing turn at the follow point, which repeats at most every
        /// 4000 ms.
        /// </summary>
        private int nextTurnTime = 0;

        private Random random = new Random();
        /// <summary>
        /// Vector3.Zero marks "not computed yet" and forces a recalculation in Process on the next
        /// tick.
        /// </summary>
        private Vector3 followPoint = Vector3.Zero;

        private int nextRecalcTime = 0;
        private bool isMoving = false;

        public override bool IsBlocking => false;
        public override bool IsPassive => true;

        public FollowTargetState(Ped ped, int duration, Ped followTarget, Ped companionPed, Config cfg)
          : base(ped, duration)
        {
            target = followTarget;
            companion = companionPed;
            config = cfg;
        }

        public override string DisplayName
        {
            get { return StringTable.CachedText12365(); }
        }

        public override Color DebugColor => Color.CadetBlue;

        public override void OnEnter()
        {
            // Set here and cleared in OnExit, so the flag holds only while this state runs.
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = true;
            followPoint = Vector3.Zero;
        }

        public override void OnExit()
        {
            Ped.KeepTaskWhenMarkedAsNoLongerNeeded = false;
            Ped.Task.ClearLookAt();
            if (isMoving)
            {
                Ped.Task.ClearAll();
            }
        }

        public override void Process()
        {
            // With no target to follow, only a ped in the driver seat does anything, and that is
            // throttled to once per 1800 ms.
            if (target == null || !target.Exists())
            {
                if (Ped.IsInVehicle() && Ped.CurrentVehicle != null && Ped.CurrentVehicle.Exists() && Ped.SeatIndex == VehicleSeat.Driver && Game.GameTime >= nextTaskTime)
                {
                    Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, Ped.Handle, Ped.CurrentVehicle.Handle, 27, 2200);
                    nextTaskTime = Game.GameTime + 1800;
                    Status = StringTable.CachedText12366();
                }
                // The Duration > 0 guard means a zero or negative Duration never ends this
                // lost-target branch.
                if (Duration > 0 && Game.GameTime - StartTime > Duration)
                {
                    IsDone = true;
                }
                return;
            }

            // The 999 fallback puts a missing companion beyond the 8-unit check, so the ped
            // follows the target instead.
            float distToCompanion = (companion != null && companion.Exists()) ? Ped.Position.DistanceTo(companion.Position) : 999f;

            if (distToCompanion < 8f)
            {
                isMoving = false;
                // A ped still moving is cleared and held for 1500 ms, so it stops beside the
                // companion instead of finishing an earlier move order.
                if (Ped.IsWalking || Ped.IsRunning || Function.Call<bool>((Hash)0xB0760331C7AA4155, Ped.Handle, 178))
                {
                    Ped.Task.ClearAll();
                    Ped.Task.StandStill(1500);
                }

                if (companion != null && companion.Exists())
                {
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, companion.Handle, -1, 2052, 2);
                    Vector3 dir = companion.Position - Ped.Position;
                    // Turns only when facing more than 20 degrees away, and at most once per 2500
                    // ms.
                    if (Vector3.Angle(Ped.ForwardVector, dir) > 20f && Game.GameTime > nextTaskTime)
                    {
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, companion.Handle, 2000);
                        nextTaskTime = Game.GameTime + 2500;
                    }
                }
                Status = string.Format(StringTable.CachedText12367(), distToCompanion);
                return;
            }

            if (Game.GameTime > nextRecalcTime || followPoint == Vector3.Zero)
            {
                RecalculateFollowPoint();
                nextRecalcTime = Game.GameTime + 3000;
            }

            float distToExpected = Ped.Position.DistanceTo(followPoint);

            // Inside a 2-unit tolerance the ped counts as in place. Outside it, the move order is
            // reissued at most every 2000 ms.
            if (distToExpected > 2f)
            {
                if (Game.GameTime > nextTaskTime)
                {
                    MoveToFollowPoint();
                    nextTaskTime = Game.GameTime + 2000;
                    isMoving = true;
                }
                Status = string.Format(StringTable.CachedText12368(), distToExpected);
            }
            else
            {
                if (isMoving)
                {
                    Ped.Task.ClearAll();
                    isMoving = false;
                }

                // Prefers the companion. The target is the fallback and is known to exist from the
                // check at the top of Process.
                Entity lookTarget = (companion != null && companion.Exists()) ? (Entity)companion : target;

                Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, lookTarget.Handle, -1, 2048, 2);

                if (Game.GameTime > nextTurnTime)
                {
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, lookTarget.Handle, 2000);
                    nextTurnTime = Game.GameTime + 4000;
                }
                Status = StringTable.CachedText12369();
            }

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
            }
        }

        /// <summary>
        /// Places the point 5 units behind the target along its facing, then shifts it sideways by
        /// (Handle % 5 - 2) * 1.5 so peds with different handles take different slots. For example,
        /// handle 7 gives 7 % 5 = 2, an offset of 0, directly behind. Handle 9 gives 4 - 2 = 2, 3
        /// units to the side. Handle 5 gives -2, 3 units to the other side. Non-negative handles
        /// therefore span -3 to +3 units.
        /// </summary>
        private void RecalculateFollowPoint()
        {
            float idealDistance = 5f;
            float offsetIndex = (Ped.Handle % 5 - 2) * 1.5f;

            Vector3 behindTarget = target.Position - target.ForwardVector * idealDistance;
            // The cross product with world up is horizontal and perpendicular to the target's
            // facing, giving the sideways axis.
            Vector3 rightOffset = Vector3.Cross(target.ForwardVector, Vector3.WorldUp);
            behindTarget += rightOffset * offsetIndex;

            followPoint = KeepOffRoad(behindTarget);
        }

        /// <summary>
        /// Off-road points are only grounded. For an on-road point, the native call returns a
        /// nearby position using the target's heading. The point is moved 3 units beyond that
        /// position, continuing the direction from posA. That moved point is used if it is off the
        /// road; otherwise the returned position itself is used. If the call fails, posA is
        /// grounded unchanged.
        /// </summary>
        private Vector3 KeepOffRoad(Vector3 posA)
        {
            if (!Function.Call<bool>(Hash.IS_POINT_ON_ROAD, posA.X, posA.Y, posA.Z, 0))
            {
                return SnapToGround(posA);
            }

            OutputArgument outPos = new OutputArgument();
            if (Function.Call<bool>((Hash)0xA0F8A7517A273C05, posA.X, posA.Y, posA.Z, target.Heading, outPos))
            {
                Vector3 roadNodePos = outPos.GetResult<Vector3>();
                Vector3 directionSipir = Vector3.Normalize(roadNodePos - posA);
                Vector3 shiftedPos = roadNodePos + (directionSipir * 3.0f);

                if (!Function.Call<bool>(Hash.IS_POINT_ON_ROAD, shiftedPos.X, shiftedPos.Y, shiftedPos.Z, 0))
                {
                    return SnapToGround(shiftedPos);
                }

                return SnapToGround(roadNodePos);
            }

            return SnapToGround(posA);
        }

        /// <summary>
        /// Keeps X and Y and replaces Z with the ground height. If no ground is found, the position
        /// is returned as given.
        /// </summary>
        private Vector3 SnapToGround(Vector3 posB)
        {
            float groundZ;
            if (World.GetGroundHeight(posB, out groundZ))
            {
                return new Vector3(posB.X, posB.Y, groundZ);
            }
            return posB;
        }

        private void MoveToFollowPoint()
        {
            // Called only from Process under the 2000 ms throttle, so the navmesh route is
            // refreshed no faster than that.
            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, Ped.Handle, followPoint.X, followPoint.Y, followPoint.Z, 1.0f, -1, 0.5f, 0, 0f);
        }
    }
}
