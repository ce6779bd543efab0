// Stand-in of the game host's script API (walking), part of the host stand-in written from this tree's callers; not
// the real library. Once a frame (Game.AdvanceFrame) a ped on foot whose current task is one of the go-to or follow
// tasks the tree gives moves in a straight line toward its target (a point, an entity, or an offset of an entity;
// there is no nav mesh) at the speed its move blend ratio reads as (1 walk, 2 run, 3 sprint), its Velocity showing
// the motion. On arrival (within the task's target radius, or a metre where it has none) it stops and the task ends,
// as a cleared task reads; a follow task stands and keeps following; a task's timeout ends it too. A ped in a
// vehicle, dead, ragdolled, frozen or attached does not walk.
using System.Collections.Generic;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    /// <summary>Plays the go-to and follow tasks given to peds.</summary>
    internal static class Movement
    {
        private const float WalkSpeed = 1.5f;
        private const float RunSpeed = 4f;
        private const float SprintSpeed = 7f;
        private const float DefaultRadius = 1f;

        /// <summary>Where a task keeps each argument (index in the arguments after the ped; -1: none).</summary>
        private sealed class Walk
        {
            internal int Coord = -1, Entity = -1, Offset = -1, Speed = -1, Radius = -1, Timeout = -1, Heading = -1, Aim = -1, Persist = -1;
            internal float FixedSpeed;
        }

        private static readonly Dictionary<string, Walk> Walks = new Dictionary<string, Walk>
        {
            { "TASK_FOLLOW_NAV_MESH_TO_COORD", new Walk { Coord = 0, Speed = 3, Timeout = 4, Radius = 5 } },
            { "TASK_GO_STRAIGHT_TO_COORD", new Walk { Coord = 0, Speed = 3, Timeout = 4, Heading = 5, Radius = 6 } },
            { "TASK_GO_TO_COORD_ANY_MEANS", new Walk { Coord = 0, Speed = 3 } },
            { "TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY", new Walk { Coord = 0, Aim = 3, Speed = 4, Radius = 6 } },
            { "TASK_GO_TO_ENTITY", new Walk { Entity = 0, Timeout = 1, Radius = 2, Speed = 3 } },
            { "TASK_GO_TO_ENTITY_WHILE_AIMING_AT_ENTITY", new Walk { Entity = 0, Aim = 1, Speed = 2, Radius = 4 } },
            { "TASK_FOLLOW_TO_OFFSET_OF_ENTITY", new Walk { Entity = 0, Offset = 1, Speed = 4, Timeout = 5, Radius = 6, Persist = 7 } },
            { "FollowToOffsetFromEntity", new Walk { Entity = 0, Offset = 1, Speed = 2, Timeout = 3, Radius = 4, Persist = 5 } },
            { "RunTo", new Walk { Coord = 0, Timeout = 2, FixedSpeed = 2f } },
            { "GoTo", new Walk { Coord = 0, Timeout = 1, FixedSpeed = 1f } },
        };

        /// <summary>Moves each walking ped on by the frame's time (called by Game.AdvanceFrame).</summary>
        internal static void Step()
        {
            foreach (Ped ped in World.GetAllPeds())
            {
                bool moved = ped.Exists() && Move(ped);
                if (!moved && ped.Task.Walking)
                {
                    ped.Velocity = Vector3.Zero;
                }
                ped.Task.Walking = moved;
            }
        }

        /// <summary>Plays the ped's task for a frame; true when the ped is still on its way.</summary>
        private static bool Move(Ped ped)
        {
            GivenTask task = ped.Task.Current;
            if (task == null || !Walks.TryGetValue(task.Name, out Walk walk)
                || ped.IsDead || ped.IsInVehicle() || ped.IsRagdoll || ped.IsPositionFrozen || ped.IsAttached())
            {
                return false;
            }
            int timeout = walk.Timeout < 0 ? -1 : Arg<int>(task, walk.Timeout);
            Entity target = walk.Entity < 0 ? null : Arg<Entity>(task, walk.Entity);
            if ((timeout > 0 && Game.GameTime - task.GameTime >= timeout) || (walk.Entity >= 0 && (target == null || !target.Exists())))
            {
                ped.Task.Clear();
                return false;
            }
            Vector3 point = target == null ? Coord(task, walk.Coord) : walk.Offset < 0 ? target.Position : target.GetOffsetPosition(Coord(task, walk.Offset));
            float radius = walk.Radius < 0 ? DefaultRadius : Arg<float>(task, walk.Radius);
            Vector3 to = point - ped.Position;
            float distance = to.Length();
            bool moved = distance > radius;
            if (moved)
            {
                float speed = MetresPerSecond(walk.Speed < 0 ? walk.FixedSpeed : Arg<float>(task, walk.Speed));
                Vector3 direction = to / distance;
                float step = System.Math.Min(distance, speed * Game.LastFrameTime);
                ped.Position += direction * step;
                distance -= step;
                Entity aim = walk.Aim < 0 ? null : Arg<Entity>(task, walk.Aim);
                ped.Heading = (aim != null ? aim.Position - ped.Position : direction).ToHeading();
                ped.Velocity = direction * speed;
            }
            if (distance > radius)
            {
                return true;
            }
            ped.Velocity = Vector3.Zero;
            if (walk.Heading >= 0)
            {
                ped.Heading = Arg<float>(task, walk.Heading);
            }
            if (!(walk.Persist >= 0 && Arg<bool>(task, walk.Persist)))
            {
                ped.Task.Clear();
            }
            return false;
        }

        /// <summary>Metres per second of a move blend ratio: 1 walks, 2 runs, 3 sprints, in between in proportion.</summary>
        private static float MetresPerSecond(float ratio)
        {
            float r = System.Math.Max(0f, System.Math.Min(3f, ratio));
            return r <= 1f ? r * WalkSpeed : r <= 2f ? WalkSpeed + (r - 1f) * (RunSpeed - WalkSpeed) : RunSpeed + (r - 2f) * (SprintSpeed - RunSpeed);
        }

        /// <summary>A point argument: a Vector3 (TaskInvoker) or three floats (natives).</summary>
        private static Vector3 Coord(GivenTask task, int i)
        {
            return i < task.Arguments.Length && task.Arguments[i] is Vector3 v ? v : new Vector3(Arg<float>(task, i), Arg<float>(task, i + 1), Arg<float>(task, i + 2));
        }

        private static T Arg<T>(GivenTask task, int i) => i < task.Arguments.Length ? Natives.Convert<T>(task.Arguments[i]) : default(T);
    }
}
