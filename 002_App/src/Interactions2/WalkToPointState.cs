/*
 * Sends a ped on foot to a standing spot found near a focus entity, or near the ped itself without
 * one, then has it face that entity briefly before finishing. OnEnter asks PedPlacementFinder for
 * a spot, and StartWalking issues a navmesh walk. Process then tracks horizontal distance and
 * counts arrival within 2 units, or within 4 when stalled. It reorders the walk when the ped
 * stalls farther out. The state ends 2000 ms after arrival or when Duration runs out. If no spot
 * is found, the ped is treated as already arrived where it stands.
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
using Support;

namespace Interactions2
{
    internal class WalkToPointState : StateBase
    {
        public override string DisplayName
        {
            get { return StringTable.InvestigateDisplayName(); }
        }

        /// <summary>
        /// Vector3.Zero means no target yet; the debug marker is drawn only once it is set.
        /// </summary>
        private Vector3 targetPosition = Vector3.Zero;
        private bool hasTarget = false;
        private bool hasArrived = false;
        private int arrivalTime = 0;

        private Config config;
        private Entity focusEntity;

        /// <summary>
        /// Time of the last walk order, used to decide when a stalled ped counts as arrived or gets
        /// a new order.
        /// </summary>
        private int lastMoveOrderTime = 0;

        public WalkToPointState(Ped ped, int duration, Entity focus, Config cfg)
          : base(ped, duration)
        {
            config = cfg;
            focusEntity = focus;
        }

        public override Color DebugColor => Color.CadetBlue;

        public override void OnEnter()
        {
            // A missing ped ends the state at once, and Process returns on IsDone.
            if (Ped == null || !Ped.Exists())
            {
                IsDone = true;
                return;
            }

            Status = StringTable.CachedText12370();
            FindTarget();
        }

        public override void Process()
        {
            if (IsDone) return;

            if (Game.GameTime - StartTime > Duration)
            {
                IsDone = true;
                return;
            }

            // Debug aid: a cyan cylinder is drawn every tick 0.5 units above the target while
            // logging is enabled.
            if (config.EnableLogs && targetPosition != Vector3.Zero)
            {
                World.DrawMarker(MarkerType.VerticalCylinder, targetPosition + new Vector3(0, 0, 0.5f), Vector3.Zero, Vector3.Zero, new Vector3(1f, 1f, 2f), Color.Cyan);
            }

            if (!hasTarget)
            {
                FindTarget();
                return;
            }

            // Compares X and Y only, so a height gap between the ped and the grounded target
            // cannot prevent arrival.
            float distToTarget = new Vector2(Ped.Position.X - targetPosition.X, Ped.Position.Y - targetPosition.Y).Length();

            if (!hasArrived)
            {
                int timeSinceRetry = Game.GameTime - lastMoveOrderTime;

                if (distToTarget < 2f)
                {
                    Arrive();
                    return;
                }

                // Between 2 and 4 units, a ped that has barely moved (speed under 0.2) for over
                // 2000 ms since the last order is accepted as arrived.
                if (distToTarget < 4f)
                {
                    if (Ped.Velocity.Length() < 0.2f && timeSinceRetry > 2000)
                    {
                        Arrive();
                        return;
                    }
                }

                if (distToTarget > 4f)
                {
                    // Farther out, a ped stalled for over 3000 ms gets the navmesh order again,
                    // and the retry timer restarts.
                    if (Ped.Velocity.Length() < 0.2f && timeSinceRetry > 3000)
                    {
                        Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                            Ped.Handle,
                            targetPosition.X, targetPosition.Y, targetPosition.Z,
                            1.0f, -1, 0.5f, false, 0f);

                        lastMoveOrderTime = Game.GameTime;
                        Status = string.Format(StringTable.CachedText12371(), distToTarget);
                        return;
                    }
                }

                Status = string.Format(StringTable.CachedText12372(), distToTarget);
            }
            else
            {
                if (focusEntity != null && focusEntity.Exists())
                {
                    Vector3 dirToThreat = focusEntity.Position - Ped.Position;
                    float heading = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, dirToThreat.X, dirToThreat.Y);

                    // Wraps the difference into 0 to 180 degrees. A heading of 350 against 10
                    // gives 340, which becomes 20.
                    float headingDiff = Math.Abs(Ped.Heading - heading);
                    if (headingDiff > 180) headingDiff = 360 - headingDiff;

                    // Extra turns are issued only during the first 1500 ms after arrival. The
                    // look-at continues until the state ends.
                    if (headingDiff > 30f && Game.GameTime - arrivalTime < 1500)
                    {
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, focusEntity.Handle, 1000);
                    }

                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, focusEntity.Handle, -1, 2048, 3);
                }

                if (Game.GameTime - arrivalTime > 2000)
                {
                    Status = StringTable.CachedText12373();
                    IsDone = true;
                }
            }
        }

        /// <summary>
        /// Clears the walk task before turning toward the focus entity, and stamps arrivalTime,
        /// which times both the turn window and the end of the state.
        /// </summary>
        private void Arrive()
        {
            Ped.Task.ClearAll();
            hasArrived = true;
            arrivalTime = Game.GameTime;
            Status = StringTable.CachedText12374();

            if (focusEntity != null && focusEntity.Exists())
            {
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, Ped.Handle, focusEntity.Handle, 1500);
            }
        }

        private void FindTarget()
        {
            Vector3 roadPos;
            string warps;

            // The search centers on the focus entity when it exists, otherwise on the ped's own
            // position.
            Vector3 startRef = (focusEntity != null && focusEntity.Exists()) ? focusEntity.Position : Ped.Position;

            if (PedPlacementFinder.TryFindStandPosition(startRef, Ped.Position, Ped, out roadPos, out warps))
            {
                StartWalking(roadPos, warps);
            }
            else
            {
                // Fallback: the ped stays where it is and goes straight to the arrived phase,
                // which ends the state 2000 ms later.
                DebugUtils.Log(config, string.Format(StringTable.CachedText12375(), Ped.Handle));
                targetPosition = Ped.Position;
                hasTarget = true;
                hasArrived = true;
                arrivalTime = Game.GameTime;
            }
        }

        private void StartWalking(Vector3 rawPos, string warps)
        {
            targetPosition = rawPos;

            float groundZ;
            // Ground height is used only when within 5 units of the found Z. Z 30 with ground at
            // 28 becomes 28; ground at 10 is ignored, keeping Z 30.
            if (World.GetGroundHeight(targetPosition, out groundZ))
            {
                if (Math.Abs(groundZ - targetPosition.Z) < 5.0f)
                {
                    targetPosition.Z = groundZ;
                }
            }

            hasTarget = true;

            Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                Ped.Handle,
                targetPosition.X, targetPosition.Y, targetPosition.Z,
                1.0f,
                -1,
                0.5f,
                false, 0f
            );

            lastMoveOrderTime = Game.GameTime;
            // The warps text returned by the finder is shown ahead of the status text.
            Status = warps + StringTable.CachedText12376();
        }

        public override void OnExit()
        {
            if (Ped != null && Ped.Exists())
            {
                // Clears whatever walk or turn task is still running, but only if the ped still
                // exists.
                Ped.Task.ClearAll();
            }
        }
    }
}
